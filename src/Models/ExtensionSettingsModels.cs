/*
 * Records that System.Text.Json fills from camel-case JSON for an extension's terminal, SIP,
 * voicemail, recording and forwarding settings. Each stored property keeps the payload value as a
 * nullable int or string. The JsonIgnore properties read those values as booleans or fill in
 * defaults, and they are never serialized back.
 */
namespace MideVio.Models;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Per-endpoint terminal settings.
/// </summary>
public sealed record TerminalSettings
{
    [JsonPropertyName("registered")]
    public int? Registered { get; init; }

    [JsonPropertyName("ip")]
    public string? Ip { get; init; }

    [JsonPropertyName("terminal")]
    public string? Terminal { get; init; }

    [JsonPropertyName("state")]
    public string? State { get; init; }

    [JsonPropertyName("dnd")]
    public int? Dnd { get; init; }

    [JsonPropertyName("callWaiting")]
    public int? CallWaiting { get; init; }

    [JsonPropertyName("noAnswer")]
    public int? NoAnswer { get; init; }

    [JsonPropertyName("mohFolder")]
    public string? MohFolder { get; init; }

    /// <summary>
    /// Only an exact 1 counts as registered. Null, 0 and 2 all give false.
    /// </summary>
    [JsonIgnore]
    public bool IsRegistered => Registered == 1;

    [JsonIgnore]
    public bool IsDND => Dnd == 1;

    /// <summary>
    /// This test differs from the other flags: it checks for anything other than 0. A missing value
    /// (null) therefore reads as call waiting on, and only an explicit 0 turns it off.
    /// </summary>
    [JsonIgnore]
    public bool HasCallWaiting => CallWaiting != 0;

    /// <summary>
    /// The 30 applies only when the value is null. An explicit 0 stays 0.
    /// </summary>
    [JsonIgnore]
    public int NoAnswerTimeout => NoAnswer ?? 30;
}

/// <summary>
/// Phone-level SIP preferences.
/// </summary>
public sealed record SIPPreferences
{
    [JsonPropertyName("dtmf")]
    public string? Dtmf { get; init; }

    [JsonPropertyName("encryption")]
    public string? Encryption { get; init; }

    [JsonPropertyName("sipTransport")]
    public string? SipTransport { get; init; }

    [JsonPropertyName("qualify")]
    public int? Qualify { get; init; }

    [JsonPropertyName("publishStatus")]
    public int? PublishStatus { get; init; }

    [JsonPropertyName("allowReInvite")]
    public int? AllowReInvite { get; init; }

    [JsonPropertyName("forceMWI")]
    public int? ForceMWI { get; init; }

    [JsonPropertyName("limitIP")]
    public string? LimitIP { get; init; }

    /// <summary>
    /// Each fallback replaces only a null value. Any string the payload does carry, such as "tls"
    /// for the transport, is passed through unchanged.
    /// </summary>
    [JsonIgnore]
    public string DtmfMode => Dtmf ?? "rfc2833";

    [JsonIgnore]
    public string TransportMode => SipTransport ?? "udp";

    [JsonIgnore]
    public string EncryptionMode => Encryption ?? "None";
}

/// <summary>
/// Voicemail settings.
/// </summary>
public sealed record VoicemailSettings
{
    [JsonPropertyName("status")]
    public int? Status { get; init; }

    [JsonPropertyName("notify")]
    public string? Notify { get; init; }

    [JsonPropertyName("directory")]
    public int? Directory { get; init; }

    [JsonPropertyName("envelope")]
    public int? Envelope { get; init; }

    [JsonPropertyName("autoDelDays")]
    public int? AutoDelDays { get; init; }

    [JsonPropertyName("exitToOperator")]
    public string? ExitToOperator { get; init; }

    /// <summary>
    /// Active only when Status is exactly 1. A null or any other number reads as inactive.
    /// </summary>
    [JsonIgnore]
    public bool IsActive => Status == 1;

    [JsonIgnore]
    public string NotifyMode => Notify ?? "message";
}

/// <summary>
/// Per-terminal recording settings.
/// </summary>
public sealed record RecordingSettings
{
    [JsonPropertyName("status")]
    public int? Status { get; init; }

    [JsonPropertyName("trigger")]
    public int? Trigger { get; init; }

    [JsonPropertyName("autoDelDays")]
    public int? AutoDelDays { get; init; }

    [JsonIgnore]
    public bool IsActive => Status == 1;
}

/// <summary>
/// Call-forwarding rule list.
/// </summary>
public sealed record ForwardingData
{
    /// <summary>
    /// Stays null when the payload has no "rules" key, so callers must check it before enumerating.
    /// </summary>
    [JsonPropertyName("rules")]
    public List<ForwardingRuleData>? Rules { get; init; }

    [JsonPropertyName("dnd")]
    public int? Dnd { get; init; }
}
