/*
 * Hosts the app's top-level window and swaps its root content between the code-provisioning screen
 * and the main sidebar view as ProvisioningManager's IsProvisioned changes. Moves, resizes and
 * state changes arm a timer that saves the frame to UserDefaults. At construction, the saved frame
 * is restored if its title strip would still land on the virtual screen. A Win32 hook watches
 * device-node changes and schedules a delayed audio-device refresh through SIPManager. Closing
 * only hides the window.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using MideVio.Navigation;
using MideVio.Features.Auth;
using MideVio.Core.Network;
using MideVio.Core.SIP;
using MideVio.Core.Storage;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace MideVio.App;

public partial class MainWindow : System.Windows.Window
{
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    private readonly ProvisioningManager _provision = ProvisioningManager.Shared;
    /// <summary>
    /// Null until the first ApplyRoot, so that first call always builds content; afterwards it
    /// records which view is shown, so repeated notifications change nothing.
    /// </summary>
    private bool? _showingMain;

    /// <summary>
    /// UserDefaults key holding the frame as five semicolon-separated fields: left, top, width and
    /// height in invariant culture, then max or normal.
    /// </summary>
    private const string FrameKey = "mainWindowFrame";
    private readonly DispatcherTimer _saveFrameTimer = new() { Interval = TimeSpan.FromMilliseconds(600) };
    /// <summary>
    /// Holds the audio-device refresh until device-change messages have stopped for 1.5 s; WndProc
    /// restarts it on each message.
    /// </summary>
    private readonly DispatcherTimer _audioDevicesTimer = new() { Interval = TimeSpan.FromMilliseconds(1500) };

    public MainWindow()
    {
        InitializeComponent();

        RestoreFrame();
        ApplyRoot(animated: false);
        _provision.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ProvisioningManager.IsProvisioned))
                ApplyRoot(animated: true);
        };

        SourceInitialized += (_, _) =>
        {
            UseLightTitleBar();
            // The hook is attached here because the HWND exists only from SourceInitialized on.
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
        };

        // The remembered frame is in virtual-screen (DIP) coordinates, negatives included.
        // Debounced during the drag, resize and state changes.
        _saveFrameTimer.Tick += (_, _) => { _saveFrameTimer.Stop(); SaveFrame(); };
        LocationChanged += (_, _) => _saveFrameTimer.Start();
        SizeChanged += (_, _) => _saveFrameTimer.Start();
        StateChanged += (_, _) => _saveFrameTimer.Start();

        _audioDevicesTimer.Tick += (_, _) => { _audioDevicesTimer.Stop(); SIPManager.Shared.RefreshAudioDevices(); };

        // Ctrl+Q quits, Ctrl+, opens Settings.
        InputBindings.Add(new KeyBinding(new RelayCommand(AppShell.Quit), Key.Q, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new RelayCommand(() =>
        {
            if (Root.Content is MainSidebarView main) main.Select(SidebarItem.Settings);
        }), Key.OemComma, ModifierKeys.Control));

        // Creates the HWND now, which raises SourceInitialized and installs the hook attached
        // above, so device changes are caught before the window is first shown and while it is
        // hidden.
        new WindowInteropHelper(this).EnsureHandle();
    }

    /// Device changes come in bursts; one deferred audio-device refresh per burst.
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        const int wmDeviceChange = 0x0219;
        const int dbtDevNodesChanged = 0x0007;

        // WM_DEVICECHANGE with DBT_DEVNODES_CHANGED; Stop then Start restarts the full interval,
        // pushing the refresh past the latest message.
        if (msg == wmDeviceChange && wParam.ToInt32() == dbtDevNodesChanged)
        {
            _audioDevicesTimer.Stop();
            _audioDevicesTimer.Start();
        }
        return IntPtr.Zero;
    }

    private void RestoreFrame()
    {
        var raw = UserDefaults.GetString(FrameKey);
        if (raw is null) return;

        var parts = raw.Split(';');
        // Any missing or unparsable field leaves the XAML-defined position and size untouched.
        if (parts.Length != 5
            || !double.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var left)
            || !double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var top)
            || !double.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var width)
            || !double.TryParse(parts[3], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var height))
            return;

        // A dock that was unplugged must not strand the window off every display.
        var visible = new System.Windows.Rect(
            System.Windows.SystemParameters.VirtualScreenLeft,
            System.Windows.SystemParameters.VirtualScreenTop,
            System.Windows.SystemParameters.VirtualScreenWidth,
            System.Windows.SystemParameters.VirtualScreenHeight);
        // Tests a 40-DIP strip along the top edge, inset 40 on each side: left 100 and width 800
        // give x 140 and width 720, while a width of 81 or less shrinks the strip to 1.
        if (!visible.IntersectsWith(new System.Windows.Rect(left + 40, top, Math.Max(1, width - 80), 40))) return;

        WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
        Left = left;
        Top = top;
        Width = Math.Max(MinWidth, width);
        Height = Math.Max(MinHeight, height);
        // Left, Top, Width and Height, set first, become the restore bounds; any value other than
        // max keeps the normal state.
        if (parts[4] == "max") WindowState = System.Windows.WindowState.Maximized;
    }

    private void SaveFrame()
    {
        // A minimized state is never saved, so the last normal or maximized frame survives a
        // minimize.
        if (!IsLoaded || WindowState == System.Windows.WindowState.Minimized) return;

        // A maximized window's restore rectangle is where it wants to come back to.
        var rect = WindowState == System.Windows.WindowState.Normal
            ? new System.Windows.Rect(Left, Top, ActualWidth, ActualHeight)
            : RestoreBounds;
        if (rect.IsEmpty || rect.Width <= 0) return;

        // Invariant culture matches RestoreFrame's parsing, so the saved numbers parse regardless
        // of the user's locale.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        UserDefaults.SetString(FrameKey, string.Join(";",
            rect.Left.ToString(inv),
            rect.Top.ToString(inv),
            rect.Width.ToString(inv),
            rect.Height.ToString(inv),
            WindowState == System.Windows.WindowState.Maximized ? "max" : "normal"));
    }

    private void ApplyRoot(bool animated)
    {
        var provisioned = _provision.IsProvisioned;
        if (_showingMain == provisioned) return;
        _showingMain = provisioned;

        if (provisioned)
        {
            AuthManager.Shared.SyncWithProvisioning();
            Root.Content = new MainSidebarView();
        }
        else
        {
            Root.Content = new Features.Auth.CodeProvisionView();
            Title = "MideVio";
        }

        if (animated)
        {
            Root.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.3)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut } });
        }
    }

    // X hides the window instead of closing it.
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Cancelling keeps the window and its device hook alive; the close never completes from
        // here, so quitting goes through another path such as the Ctrl+Q command.
        e.Cancel = true;
        Hide();
        base.OnClosing(e);
    }

    // Light title bar: DWMWA_USE_IMMERSIVE_DARK_MODE (20) off,
    // DWMWA_WINDOW_CORNER_PREFERENCE (33) set to rounded corners.
    private void UseLightTitleBar()
    {
        try
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var darkMode = 0;
            // Results are ignored and any exception is swallowed, so title-bar styling never stops
            // window setup.
            DwmSetWindowAttribute(hwnd, 20, ref darkMode, sizeof(int));
            var roundCorners = 2;
            DwmSetWindowAttribute(hwnd, 33, ref roundCorners, sizeof(int));
        }
        catch { }
    }
}
