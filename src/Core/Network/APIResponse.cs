/*
 * Envelope holding a success flag, typed payload, message text and error text.
 */
namespace MideVio.Core.Network;

public sealed record APIResponse<T>
{
    public bool    Success { get; init; }
    public T       Data    { get; init; }
    public string  Message { get; init; }
    public string  Error   { get; init; }
}
