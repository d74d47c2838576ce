/*
 * Shows a tray icon whose picture, tooltip and menu status line follow the SIP registration state.
 * Setup loads the app icon, creates the NotifyIcon, makes a left-click raise the main window,
 * builds the right-click menu, then applies the current state and applies it again on every
 * RegistrationState change. UpdateStatus does nothing until Setup has created the icon, and again
 * after Dispose clears it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using MideVio.Core.SIP;

namespace MideVio.App;

/// <summary>
/// System-tray icon: a registration-state cue (green / amber / red dot) plus a
/// persistent "Open" entry, so the window has a way back once it's hidden
/// (--minimized launch).
/// </summary>
public sealed class TrayIconManager : IDisposable
{
    /// <summary>
    /// Single shared instance; the private constructor keeps other code from creating a second tray
    /// icon.
    /// </summary>
    public static TrayIconManager Shared { get; } = new();

    private System.Windows.Forms.NotifyIcon? _icon;
    private System.Windows.Forms.ToolStripMenuItem? _statusItem;
    private System.Drawing.Icon? _baseIcon;
    /// <summary>
    /// The badged variants are drawn on first need in UpdateStatus and reused after that.
    /// </summary>
    private System.Drawing.Icon? _registeringIcon;
    private System.Drawing.Icon? _errorIcon;
    private TrayIconManager() { }

    public void Setup()
    {
        var stream = System.Windows.Application
            .GetResourceStream(new Uri("pack://application:,,,/Resources/Images/AppIcon.ico"))?.Stream;
        // If the embedded icon resource can't be found, the stock application icon is used
        // instead.
        _baseIcon = stream is null
            ? System.Drawing.SystemIcons.Application
            : new System.Drawing.Icon(stream, System.Windows.Forms.SystemInformation.SmallIconSize);

        _icon = new System.Windows.Forms.NotifyIcon
        {
            Icon = _baseIcon,
            Text = "MideVio",
            Visible = true,
        };
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left) AppShell.ShowMainWindow();
        };
        // The menu starts with "Desconectado"; the UpdateStatus call just below corrects it to the
        // real state.
        BuildStatusMenu(false);

        UpdateStatus(SIPManager.Shared.RegistrationState);
        SIPManager.Shared.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SIPManager.RegistrationState))
                UpdateStatus(SIPManager.Shared.RegistrationState);
        };
    }

    private void UpdateStatus(SIPRegistrationState state)
    {
        if (_icon is null) return;
        var label = "MideVio — " + state.DisplayName;
        // A label longer than 63 characters is cut to its first 63, so setting Text can't fail on
        // long state names.
        _icon.Text = label.Length > 63 ? label[..63] : label; // NotifyIcon.Text caps at 64

        // Registering gets an amber badge and Registered the plain icon. Every other kind gets a
        // red badge.
        _icon.Icon = state.Kind switch
        {
            SIPRegistrationKind.Registering => _registeringIcon ??= WithBadge(System.Drawing.Color.FromArgb(0xF3, 0x9C, 0x12)),
            SIPRegistrationKind.Registered => _baseIcon!,
            _ => _errorIcon ??= WithBadge(System.Drawing.Color.FromArgb(0xE7, 0x4C, 0x3C)),
        };
        if (_statusItem is not null)
            _statusItem.Text = state.IsRegistered ? "● Conectado" : "● Desconectado";
    }

    private void BuildStatusMenu(bool registered)
    {
        if (_icon is null) return;
        var menu = new System.Windows.Forms.ContextMenuStrip { ShowImageMargin = false };
        menu.Items.Add(new System.Windows.Forms.ToolStripMenuItem("MideVio") { Enabled = false });
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        // Kept in a field so UpdateStatus can rewrite its text without rebuilding the menu.
        _statusItem = new System.Windows.Forms.ToolStripMenuItem(registered ? "● Conectado" : "● Desconectado") { Enabled = false };
        menu.Items.Add(_statusItem);
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

        var open = new System.Windows.Forms.ToolStripMenuItem("Abrir MideVio");
        // WinForms raises the click on its own loop, so the window work is queued onto the WPF
        // dispatcher.
        open.Click += (_, _) => System.Windows.Application.Current.Dispatcher.BeginInvoke(AppShell.ShowMainWindow);
        menu.Items.Add(open);

        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());

        var quit = new System.Windows.Forms.ToolStripMenuItem("Salir");
        quit.Click += (_, _) => System.Windows.Application.Current.Dispatcher.BeginInvoke(AppShell.Quit);
        menu.Items.Add(quit);

        // Right-click shows the menu.
        _icon.ContextMenuStrip = menu;
    }

    private System.Drawing.Icon WithBadge(System.Drawing.Color color)
    {
        var size = System.Windows.Forms.SystemInformation.SmallIconSize;
        using var bmp = new System.Drawing.Bitmap(size.Width, size.Height);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            if (_baseIcon is not null) g.DrawIcon(_baseIcon, new System.Drawing.Rectangle(0, 0, size.Width, size.Height));
            // The badge is half the icon width and sits 1px in from the bottom-right corner. For a
            // 16px icon, d is 8 and the circle is drawn at (7,7) with a size of 8.
            var d = size.Width / 2;
            using var brush = new System.Drawing.SolidBrush(color);
            using var ring = new System.Drawing.Pen(System.Drawing.Color.White, 1.5f);
            g.FillEllipse(brush, size.Width - d - 1, size.Height - d - 1, d, d);
            g.DrawEllipse(ring, size.Width - d - 1, size.Height - d - 1, d, d);
        }
        // The icon is built from a handle taken before the using block disposes the bitmap.
        return System.Drawing.Icon.FromHandle(bmp.GetHicon());
    }

    public void Dispose()
    {
        // Hiding first removes the icon from the tray. Nulling the field makes later state changes
        // return early in UpdateStatus.
        if (_icon is not null) { _icon.Visible = false; _icon.Dispose(); _icon = null; }
    }
}
