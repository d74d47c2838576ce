namespace MideVio.Core.Network;

/// <summary>The signed-in user, kept in step with the device's provisioning.</summary>
public sealed class AuthManager
{
    public static AuthManager Shared { get; } = new();

    private AuthManager() { }

    /// <summary>A provisioned device without a loaded user profile fetches it.</summary>
    public void SyncWithProvisioning()
    {
        var provisioning = ProvisioningManager.Shared;
        if (provisioning.IsProvisioned && provisioning.CurrentUser == null)
            _ = provisioning.FetchCurrentUser();
    }
}
