using System;
using System.Net.Http;
using System.Text.Json;

namespace MideVio.Core.Network;

/// <summary>SIP account configuration for an extension.</summary>
public sealed record ProvisionSIPConfig
{
    /// <summary>
    /// Non-nullable string with no initializer: stays null unless deserialized input sets it, so
    /// null checks are still needed.
    /// </summary>
    public string ExtensionNumber { get; init; }   // e.g. "100"
    public string Username { get; init; }          // SIP REGISTER auth username (may differ from extension number)
    public string Password { get; init; }
    public string Domain { get; init; }            // SIP realm / domain (e.g. "sip.example")
    /// <summary>
    /// Nullable because the reply may omit it; callers choose the default port.
    /// </summary>
    public int? Port { get; init; }                // SIP registrar port
    public string? Transport { get; init; }        // "TLS" | "UDP" | "TCP"
    public string? DisplayName { get; init; }
}

/// <summary>Server-level provisioning configuration.</summary>
public sealed record ProvisionServerConfig
{
    public string BaseUrl { get; init; }
    public string ApiUrl { get; init; }
    public string WsUrl { get; init; }
    public string? Slug { get; init; }
}

/// <summary>Single tenant entry.</summary>
public sealed record ProvisionTenantConfig
{
    public int? Id { get; init; }
    public string? Name { get; init; }
    public string? Slug { get; init; }
}

/// <summary>Response to a device code request.</summary>
public sealed record CodeRequestResponse
{
    /// <summary>
    /// When false, Error explains why and the other fields may be null.
    /// </summary>
    public bool Success { get; init; }
    public string? Error { get; init; }
    public string? Code { get; init; }
    public string? CodeFormatted { get; init; }
    public string? CodeSecret { get; init; }
    public string? ExpiresAt { get; init; }
    /// <summary>
    /// ExpiresAt is kept as a raw string; ExpiresSeconds gives the same window as a count of
    /// seconds.
    /// </summary>
    public int? ExpiresSeconds { get; init; }
    /// <summary>
    /// Interval between polls while waiting for the code to be paired.
    /// </summary>
    public int? PollInterval { get; init; }
}

/// <summary>Response to a token refresh.</summary>
public sealed record TokenRefreshResponse
{
    public bool Success { get; init; }
    public string? Error { get; init; }
    public string? AuthToken { get; init; }
    public string? RefreshToken { get; init; }
    /// <summary>
    /// Separate from Error; carries the reason text the server sends with a failed refresh.
    /// </summary>
    public string? Reason { get; init; }
}

/// <summary>Reply to a code poll or a config sync: status, server, SIP account, user and tokens.</summary>
public sealed record ProvisionResponse
{
    public bool Success { get; init; }
    /// <summary>"waiting" or "activated" while a code is polled.</summary>
    public string? Status { get; init; }
    public int? RemainingSeconds { get; init; }
    public ProvisionServerConfig? Server { get; init; }
    public ProvisionSIPConfig? Sip { get; init; }
    public MideVio.Models.User? User { get; init; }
    public string? AuthToken { get; init; }
    public string? RefreshToken { get; init; }
    /// <summary>Only an explicit false means the device was unlinked.</summary>
    public bool? Provisioned { get; init; }
    public string? AppModule { get; init; }
    public bool? OperatorEnabled { get; init; }
}
