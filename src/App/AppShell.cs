using System.IO.Pipes;
using System.Windows;
using MideVio.Components;
using MideVio.Core.SIP;
using MideVio.Models;

namespace MideVio.App;

/// <summary>
/// Window-management actions shared between the tray icon, the tray menu and
/// the shutdown guard, plus the single-instance activation.
/// </summary>
public static class AppShell
{
    // Per-session pipe name, so instances in other user sessions don't
    // accept each other's "reopen" signal.
    private static readonly string PipeName =
        "MideVio.Windows.Activate." + System.Diagnostics.Process.GetCurrentProcess().SessionId;

    /// <summary>Bring the existing window forward — used by tray left-click,
    /// "Abrir MideVio", and when a second launch is detected.</summary>
    public static void ShowMainWindow()
    {
        var win = Application.Current?.MainWindow;
        if (win is null) return;

        if (!win.IsVisible) win.Show();
        if (win.WindowState == WindowState.Minimized)
            win.WindowState = WindowState.Normal;
        // Windows blocks foreground-stealing for background processes; toggling
        // Topmost helps bring the already-running window to the front.
        win.Activate();
        // Setting and clearing Topmost in a row raises the window without leaving it pinned above
        // others.
        win.Topmost = true;
        win.Topmost = false;
        win.Focus();
    }

    /// <summary>Exit, with an in-call warning if a call is live — quitting would
    /// drop the call.</summary>
    public static void Quit()
    {
        var call = SIPManager.Shared.ActiveCall;
        // An active call in the Ended state does not count as live, so quitting proceeds without
        // the prompt.
        if (call is not null && call.State != ActiveCallState.Ended)
        {
            ShowMainWindow();
            // An empty or null remote name falls back to the remote number.
            var who = call.RemoteName is { Length: > 0 } n ? n : call.RemoteNumber;
            MacAlert.Show(
                "Hay una llamada en curso",
                $"Si sales de MideVio se cortará la llamada con {who}.",
                new[]
                {
                    new AlertButton("Seguir en la llamada", AlertRole.Cancel, null),
                    new AlertButton("Salir y colgar", AlertRole.Destructive, ShutdownNow),
                });
            return;
        }
        ShutdownNow();
    }

    private static void ShutdownNow()
    {
        // Close the PBX session on the way out so it frees immediately instead
        // of lingering until Expires.
        SIPManager.Shared.Unregister();
        // Unregister is called first so the registration is released before the dispatcher stops.
        Application.Current.Shutdown();
    }

    /// <summary>Second-instance side: ask the running primary to show itself.
    /// Fire-and-forget with a short timeout; failure (pipe gone) is silent.</summary>
    public static void SignalExistingInstance()
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out,
                PipeOptions.None, System.Security.Principal.TokenImpersonationLevel.Identification);
            // The 500 ms connect timeout bounds how long a second launch can hang when the primary
            // is not listening.
            pipe.Connect(500);
            // The byte's value is never read; the connection itself is the signal.
            pipe.WriteByte(1);
        }
        catch { /* primary busy or gone — nothing useful to do here */ }
    }

    /// <summary>Primary side: loop a named-pipe server on a background task;
    /// every connection (= reopen request) raises the window on the UI thread.</summary>
    public static void ListenForSecondInstance()
    {
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    // One server instance per loop pass: each accepted connection is disposed at
                    // the end of the iteration and a new one is created for the next launch.
                    await using var server = new NamedPipeServerStream(PipeName,
                        PipeDirection.In, 1, PipeTransmissionMode.Byte,
                        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync();
                    // The pipe loop runs on a pool thread, so the window is raised via the
                    // dispatcher.
                    Application.Current?.Dispatcher.BeginInvoke(ShowMainWindow);
                }
                catch { await System.Threading.Tasks.Task.Delay(1000); }
            }
        });
    }
}
