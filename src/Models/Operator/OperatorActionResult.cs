namespace MideVio.Models.Operator;

/// <summary>Result of an operator action.</summary>
public sealed record OperatorActionResult
{
    /// <summary>
    /// Text describing the outcome; null when the action returned no message.
    /// </summary>
    public string? Message { get; init; }

    /// <summary>
    /// Identifier of the call the action concerned; null when none applies.
    /// </summary>
    public string? CallId { get; init; }
}
