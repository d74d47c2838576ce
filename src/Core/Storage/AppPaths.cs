using System;
using System.IO;

namespace MideVio.Core.Storage;

/// <summary>Where the app keeps its files: per-user data, the exe folder, the SIP engine's folder
/// and the temp folder for opened media.</summary>
public static class AppPaths
{
    /// <summary>Per-user data folder (created on use); files are written straight into it.</summary>
    public static string DataDir => Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MideVio")).FullName;

    /// <summary>Folder of the executable, where the native SIP engine files sit.</summary>
    public static string ExeDir => AppContext.BaseDirectory;

    /// <summary>Data and configuration folder of the SIP engine.</summary>
    public static string LinphoneDir => Directory.CreateDirectory(Path.Combine(DataDir, "linphone")).FullName;

    /// <summary>Downloaded attachments opened or played from the conversations view.</summary>
    public static string MediaTempDir => Directory.CreateDirectory(MediaTempPath).FullName;

    private static string MediaTempPath => Path.Combine(Path.GetTempPath(), "MideVio", "media");

    /// <summary>Deletes the media temp folder; files still open are left.</summary>
    public static void CleanMediaTemp()
    {
        try { Directory.Delete(MediaTempPath, recursive: true); }
        catch { }
    }
}
