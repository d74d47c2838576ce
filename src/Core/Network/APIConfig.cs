using MideVio.Core.Storage;

namespace MideVio.Core.Network;

public static class APIConfig
{
    /// <summary>https base of the paired server, without a trailing slash.</summary>
    public static string BaseURL =>
        $"https://{(KeychainManager.Shared.Get(KeychainManager.Key.ProvisionedServer) ?? "").TrimEnd('/')}";
}
