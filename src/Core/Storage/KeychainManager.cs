using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MideVio.Core.Storage;

/// <summary>
/// Per-user secrets (tokens, SIP credentials, provisioning): one file in the data folder,
/// encrypted at rest with DPAPI for the current user.
/// </summary>
public sealed class KeychainManager
{
    public enum Key
    {
        AuthToken, RefreshToken, TokenRefreshedAt, IsProvisioned, ProvisionedServer, TenantSubdomain,
        UserEmail, SipUsername, SipPassword, SipDomain, SipPort, SipTransport, SipDisplayName,
        SipExtensionShort, AppModule, OperatorEnabled,
    }

    public static KeychainManager Shared { get; } = new();

    private readonly object _lock = new();
    private Dictionary<string, string>? _values;

    private static string FilePath => Path.Combine(AppPaths.DataDir, "keychain.dat");
    private static string DeviceIdPath => Path.Combine(AppPaths.DataDir, "device_id");

    private KeychainManager() { }

    public string? Get(Key key)
    {
        lock (_lock) return Values.GetValueOrDefault(key.ToString());
    }

    public void Save(string value, Key key)
    {
        lock (_lock) { Values[key.ToString()] = value; Persist(); }
    }

    public void Delete(Key key)
    {
        lock (_lock) { if (Values.Remove(key.ToString())) Persist(); }
    }

    /// <summary>Forgets every secret; the device id stays.</summary>
    public void ClearAll()
    {
        lock (_lock) { Values.Clear(); Persist(); }
    }

    /// <summary>Stable id of this install, sent as device_id when pairing.</summary>
    public string DeviceId()
    {
        lock (_lock)
        {
            if (File.Exists(DeviceIdPath) && File.ReadAllText(DeviceIdPath).Trim() is { Length: > 0 } id) return id;
            id = Guid.NewGuid().ToString("N");
            File.WriteAllText(DeviceIdPath, id);
            return id;
        }
    }

    private Dictionary<string, string> Values
    {
        get
        {
            if (_values != null) return _values;
            try { if (File.Exists(FilePath)) _values = Unprotect(File.ReadAllBytes(FilePath)); }
            catch { }
            return _values ??= new();
        }
    }

    private void Persist()
    {
        try { File.WriteAllBytes(FilePath, Protect(Values)); }
        catch { }
    }

    private static byte[] Protect(Dictionary<string, string> values) =>
        ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(values), null, DataProtectionScope.CurrentUser);

    private static Dictionary<string, string>? Unprotect(byte[] blob) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(
            Encoding.UTF8.GetString(ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser)));
}
