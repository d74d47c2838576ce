// Stand-in for the Linphone SDK's factory and logging service.
namespace Linphone;

public sealed class Factory
{
    public static Factory Instance { get; } = new();

    public string? TopResourcesDir { get; set; }
    public string? MspluginsDir { get; set; }
    public string? DataDir { get; set; }
    public string? ConfigDir { get; set; }

    /// <summary>The engine writes no log files here.</summary>
    public void EnableLogCollection(LogCollectionState state) { }

    /// <summary>
    /// The config paths and system context are ignored here; the SDK reads its settings from those
    /// files.
    /// </summary>
    public Core CreateCore(string? configPath, string? factoryConfigPath, IntPtr systemContext) => new();

    /// <summary>
    /// Only the username is kept; password, hash, realm and domain are dropped.
    /// </summary>
    public AuthInfo CreateAuthInfo(string username, string? userid, string? passwd, string? ha1, string? realm,
        string? domain) => new(username);

    /// <summary>Parses "sip:user@host[:port]"; anything else gives null.</summary>
    public Address? CreateAddress(string uri) => Address.Parse(uri);
}

public sealed class LoggingService
{
    public static LoggingService Instance { get; } = new();
    public LogLevel LogLevel { get; set; }
}

/// <summary>Credentials for one user; with no server there is no password to check.</summary>
public sealed class AuthInfo(string username)
{
    internal string Username { get; } = username;
}

public sealed class Address
{
    public string? Username { get; private init; }
    public string? DisplayName { get; set; }
    public TransportType Transport { get; set; }

    internal static Address? Parse(string uri)
    {
        if (!uri.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) return null;
        var rest = uri[4..];
        var at = rest.IndexOf('@');
        var user = at >= 0 ? rest[..at] : null;
        var host = at >= 0 ? rest[(at + 1)..] : rest;
        var colon = host.LastIndexOf(':');
        if (colon >= 0 && !int.TryParse(host[(colon + 1)..], out _)) return null;
        if (colon >= 0) host = host[..colon];
        if (host.Length == 0 || user == "") return null;
        return new Address { Username = user };
    }
}
