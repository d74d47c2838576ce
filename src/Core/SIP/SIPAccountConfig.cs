using Linphone;

namespace MideVio.Core.SIP;

public enum SIPTransport
{
    Udp,
    Tcp,
    Tls
}

public static class SIPTransportExtensions
{
    public static readonly SIPTransport[] AllCases =
        [SIPTransport.Udp, SIPTransport.Tcp, SIPTransport.Tls];

    /// <summary>
    /// Any value outside the switch falls back to "UDP", matching the record's default transport.
    /// </summary>
    public static string Raw(this SIPTransport t) => t switch
    {
        SIPTransport.Tcp => "TCP",
        SIPTransport.Tls => "TLS",
        _                => "UDP",
    };

    /// <summary>
    /// Case-insensitive; null or an unknown name gives null rather than a default, so callers
    /// choose the fallback.
    /// </summary>
    public static SIPTransport? Parse(string? raw) => raw?.ToUpperInvariant() switch
    {
        "UDP" => SIPTransport.Udp,
        "TCP" => SIPTransport.Tcp,
        "TLS" => SIPTransport.Tls,
        _     => null,
    };

    /// <summary>
    /// Same fallback as Raw: anything not Tcp or Tls becomes UDP.
    /// </summary>
    public static TransportType LinphoneTransport(this SIPTransport t) => t switch
    {
        SIPTransport.Tcp => TransportType.Tcp,
        SIPTransport.Tls => TransportType.Tls,
        _                => TransportType.Udp,
    };
}

/// <summary>
/// Configuración necesaria para registrar una cuenta SIP.
/// En un caso real los campos vienen de tu backend / del operador VoIP.
/// </summary>
public sealed record SIPAccountConfig(
    string Username,
    string Password,
    string Domain,
    int Port = 5060,
    SIPTransport Transport = SIPTransport.Udp,
    string? StunServer = null     // opcional, ej. "stun.l.google.com:19302"
);
