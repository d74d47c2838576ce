using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MideVio.Models;

/// <summary>
/// Raw forwarding rule record.
/// </summary>
public sealed record ForwardingRuleData
{
    /// <summary>
    /// Missing in the JSON leaves an empty string rather than null.
    /// </summary>
    [JsonPropertyName("type")]        public string Type        { get; init; } = "";
    [JsonPropertyName("enabled")]     public int    Enabled     { get; init; }
    [JsonPropertyName("destination")] public string Destination { get; init; }
    [JsonPropertyName("timeout")]     public int?   Timeout     { get; init; }

    /// <summary>
    /// Any nonzero value counts as enabled, matching the integer flag on the wire.
    /// </summary>
    [JsonIgnore] public bool IsEnabled => Enabled != 0;
}

/// <summary>
/// One extension's status and forwarding configuration.
/// </summary>
public sealed record BridgeStatusData
{
    public string ExtensionNumber { get; init; } = "";
    public string ExtensionName   { get; init; } = "";

    /// <summary>0 = off, any other value = on.</summary>
    [JsonPropertyName("dnd")]
    public int DndRaw { get; init; }

    /// <summary>
    /// The converter keeps the rest of the list when one rule entry fails to decode.
    /// </summary>
    [JsonConverter(typeof(SkippingListConverter<ForwardingRule>))]
    public List<ForwardingRule> Rules { get; init; } = new();

    public string? TerminalWarning { get; init; }

    [JsonIgnore] public bool Dnd => DndRaw != 0;
}

/// <summary>
/// User profile.
/// </summary>
public sealed record User
{
    public int         Id              { get; init; }
    public int?        TenantId        { get; init; }
    public string      Email           { get; init; } = "";
    public string      Name            { get; init; } = "";
    public UserRole    Role            { get; init; }
    public string?     ExtensionNumber { get; init; }
    public string?     AvatarUrl       { get; init; }
    public UserStatus? Status          { get; init; }

    /// <summary>Avatar fallback: initials of the first two words.</summary>
    [JsonIgnore]
    public string Initials
    {
        get
        {
            // Splitting on spaces with empty entries dropped means repeated or leading spaces
            // never yield an empty part, so parts[i][0] always exists.
            string[] parts = Name.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            // "ana maria lopez" gives "AM"; a single word "bob" gives "BO"; a word of two or fewer
            // characters is used whole, and an empty name gives "".
            return parts.Length >= 2
                ? $"{parts[0][0]}{parts[1][0]}".ToUpperInvariant()
                : (parts.Length == 1 && parts[0].Length > 2 ? parts[0][..2] : string.Concat(parts)).ToUpperInvariant();
        }
    }
}

public static class UserEnumExtensions
{
    /// <summary>
    /// Values outside the declared members map to an empty label.
    /// </summary>
    public static string DisplayName(this UserStatus s) => s switch
    {
        UserStatus.Online  => "Disponible",
        UserStatus.Offline => "Desconectado",
        UserStatus.Busy    => "Ocupado",
        UserStatus.Away    => "Ausente",
        UserStatus.Dnd     => "No molestar",
        _                  => "",
    };
}
