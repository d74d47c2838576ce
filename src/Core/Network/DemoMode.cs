using MideVio.Core.Storage;

namespace MideVio.Core.Network;

/// <summary>
/// Demo mode: the API client answers from the in-app demo worlds instead of a server. The flag is
/// kept across launches, so a demo session starts again in demo.
/// </summary>
public sealed class DemoMode
{
    private const string FlagKey = "demo_mode";

    public static DemoMode Shared { get; } = new();

    private DemoMode() { }

    public bool IsActive { get; private set; } = UserDefaults.GetString(FlagKey) == "1";

    public void Activate() { IsActive = true; UserDefaults.SetString(FlagKey, "1"); }

    public void Deactivate() { IsActive = false; UserDefaults.SetString(FlagKey, "0"); }
}
