using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MideVio.Components;
using MideVio.Core.Extensions;
using MideVio.Core.Network;
using MideVio.Core.SIP;
using MideVio.Core.Storage;
using MideVio.Models;
using MideVio.Theme;

namespace MideVio.App;

/// <summary>
/// MideVio — WPF single-instance application.
/// </summary>
public partial class MideVioApp : Application
{
    private static Mutex? _singleInstance;
    private static bool _isPrimary;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Single-instance gate. When a second copy is launched we ask the first
        // one to show its window and exit — this is what makes the Start Menu /
        // taskbar pin act as "reopen" instead of silently spawning a duplicate.
        _singleInstance = new Mutex(true, AppConfig.IsSandbox ? "MideVio.Windows.Sandbox" : "MideVio.Windows.SingleInstance", out bool isPrimary);
        if (!isPrimary)
        {
            // Signal before Shutdown: the pipe write happens synchronously here, and nothing else
            // has been initialised in this process.
            AppShell.SignalExistingInstance();
            Shutdown();
            return;
        }

        _isPrimary = true;
        base.OnStartup(e);

        KeyboardFocusPolicy.Register();
        // Poppins + 14pt as the app-wide default.
        System.Windows.Documents.TextElement.FontFamilyProperty.OverrideMetadata(
            typeof(System.Windows.Window),
            new FrameworkPropertyMetadata(AppTypography.Poppins));
        System.Windows.Documents.TextElement.FontSizeProperty.OverrideMetadata(
            typeof(System.Windows.Window),
            new FrameworkPropertyMetadata(14.0));
        Capsule.Register();

        // Crash logger — writes crash.log into the app data directory.
        DispatcherUnhandledException += OnUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            WriteCrashLog("AppDomain", args.ExceptionObject as Exception);
        // SetObserved keeps a faulted, never-awaited task from escalating once it has been logged.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            WriteCrashLog("Task", args.Exception);
            args.SetObserved();
        };

        _log.Log("MideVio Windows arrancando...", LogLevel.Info, "APP");

        // Warm up core singletons.
        _ = CallManager.Shared;
        _ = ProvisioningManager.Shared;
        _ = AuthManager.Shared;
        // Runs after the other singletons are touched so SIP restore happens with them already
        // constructed.
        bool restored = SIPManager.Shared.RestoreFromKeychain();
        _log.Log($"SIP keychain restore: {(restored ? "OK" : "sin credenciales")}", LogLevel.Info, "APP");

        // Pre-warm ContactMatcher
        _ = PreloadContactMatcher();

        // Tray icon — registration-state cue + persistent "Open" entry (the app
        // can be hidden with --minimized, so the tray must be the way back up).
        TrayIconManager.Shared.Setup();
        // Reopen-on-second-launch listener. Sandbox builds must not share the
        // production app's activation pipe.
        if (!AppConfig.IsSandbox) AppShell.ListenForSecondInstance();
        // Reclaim leftover decrypted-attachment temp files from previous sessions.
        AppPaths.CleanMediaTemp();

        // Show the main window immediately; data loads in-window
        var win = new MainWindow();
        MainWindow = win;
        // With --minimized the window exists but stays hidden; the tray entry and second-launch
        // signal are the only ways to show it.
        if (!e.Args.Contains("--minimized", StringComparer.OrdinalIgnoreCase))
            win.Show();
    }

    /// <summary>Cortes limpios: tray, SIP y media temp.</summary>
    protected override void OnExit(ExitEventArgs e)
    {
        // A second instance exits through Shutdown in OnStartup without creating the tray or SIP
        // state, so cleanup must be skipped for it.
        if (_isPrimary)
        {
            TrayIconManager.Shared.Dispose();
            try { SIPManager.Shared.Shutdown(); } catch { }
            MideVio.Features.Conversations.AttachmentPlayer.StopAll();
            // Stop writes the conversations cache before the memory is let go (only if it was started).
            Core.Conversations.ConversationsService.Shared.Stop();
            AppPaths.CleanMediaTemp();
        }
        base.OnExit(e);
    }

    private async Task PreloadContactMatcher()
    {
        var appContacts = new System.Collections.Generic.List<Contact>();
        // Without a token or demo mode, the matcher is still refreshed, just with an empty app
        // contact list.
        if (KeychainManager.Shared.Get(KeychainManager.Key.AuthToken) is not null || DemoMode.Shared.IsActive)
        {
            try
            {
                var r = await APIClient.Shared.Get<APIResponse<System.Collections.Generic.List<Contact>>>(APIEndpoint.Contacts, null);
                appContacts = r.Data ?? new();
            }
            catch (Exception ex)
            {
                _log.Log($"Preload contactos API falló (non-fatal): {ex.Message}", LogLevel.Warning, "APP");
            }
        }

        await ContactMatcher.Shared.RefreshIfNeeded(appContacts);
        _log.Log($"ContactMatcher precargado: {ContactMatcher.Shared.ResolvedNames.Count} contactos", LogLevel.Info, "APP");
    }

    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        _log.Log($"Excepción no controlada: {e.Exception.Message}", LogLevel.Error, "APP");
        WriteCrashLog("UI", e.Exception);
        // Marking handled keeps the UI thread alive after any dispatcher exception, so the app
        // continues in whatever state the failing code left.
        e.Handled = true; // prevent crash
    }

    private static void WriteCrashLog(string origen, Exception? ex)
    {
        if (ex is null) return;
        try
        {
            var path = System.IO.Path.Combine(AppPaths.DataDir, "crash.log");
            var fi = new System.IO.FileInfo(path);
            // The log is deleted, not trimmed, once past 1,000,000 bytes; the next entry starts a
            // fresh file.
            if (fi.Exists && fi.Length > 1_000_000) fi.Delete(); // cap at 1 MB
            var entry = $"[{System.DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{origen}] v{AppConfig.AppVersion}\n{ex}\n\n";
            System.IO.File.AppendAllText(path, entry);
        }
        catch { /* never let the logger itself crash the app */ }
    }

    private readonly ActivityLogManager _log = ActivityLogManager.Shared;
}
