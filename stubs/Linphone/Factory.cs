// Stand-in for the Linphone SDK's factory and logging service.
namespace Linphone;

public sealed class Factory
{
    public static Factory Instance { get; } = new();

    public string? TopResourcesDir { get; set; }
    public string? MspluginsDir { get; set; }
    public string? DataDir { get; set; }
    public string? ConfigDir { get; set; }
    public LogCollectionState LogCollection { get; private set; }

    public void EnableLogCollection(LogCollectionState state) => LogCollection = state;

    public Core CreateCore(string? configPath, string? factoryConfigPath, IntPtr systemContext) => new();

    public AuthInfo CreateAuthInfo(string username, string? userid, string? passwd, string? ha1, string? realm,
        string? domain) => new(username, passwd, domain);

    /// <summary>Parses "sip:user@host[:port]"; anything else gives null.</summary>
    public Address? CreateAddress(string uri) => Address.Parse(uri);
}

public sealed class LoggingService
{
    public static LoggingService Instance { get; } = new();
    public LogLevel LogLevel { get; set; } = LogLevel.Message;
}

public sealed class AuthInfo(string username, string? password, string? domain)
{
    public string Username { get; } = username;
    public string? Password { get; } = password;
    public string? Domain { get; } = domain;
}

public sealed class Address
{
    public string? Username { get; private init; }
    public string Domain { get; private init; } = "";
    public int Port { get; private init; }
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
        var port = 0;
        if (colon >= 0 && !int.TryParse(host[(colon + 1)..], out port)) return null;
        if (colon >= 0) host = host[..colon];
        if (host.Length == 0 || user == "") return null;
        return new Address { Username = user, Domain = host, Port = port };
    }
}
