/*
 * Builds a tabbed settings sheet for one extension that reads and writes all its values through a
 * view model it creates and owns. The view model's PropertyChanged events drive the redraws:
 * loading, data and on/off switches rebuild the current tab's body, the saving flag toggles
 * spinners and rebuilds it, and error or success text rebuilds the bottom banner. Tab clicks set
 * the selected index and rebuild both the tab bar and the body. Each tab is built fresh from
 * current view-model state and ends with a save button that calls that tab's own save method on
 * the view model.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MideVio.Components;
using MideVio.Models;
using MideVio.Theme;

namespace MideVio.Features.Settings;

/// <summary>
/// Panel for an extension's voicemail, recording, and SIP
/// settings. Tabbed General / Voicemail / Recording / SIP.
/// </summary>
public sealed class ExtensionSettingsView : UserControl
{
    /// <summary>
    /// Order matters: RenderContent maps index 0 to General, 1 to voicemail, 2 to recording, and
    /// any other index to SIP, so reordering this array without changing that switch shows the
    /// wrong body under a tab.
    /// </summary>
    private static readonly (string Title, string Icon)[] Tabs =
    {
        ("General", "slider.horizontal.3"),
        ("Buzón", "recordingtape"),
        ("Grabación", "circle.fill"),
        ("SIP", "antenna.radiowaves.left.and.right"),
    };

    /// <summary>
    /// Created with the view and subscribed in the constructor; every rendered control reads from
    /// or binds to this instance.
    /// </summary>
    private readonly ExtensionSettingsViewModel _vm = new();
    /// <summary>
    /// Defaults to 0, so the sheet opens on the General tab.
    /// </summary>
    private int _selectedTab;

    /// <summary>
    /// Emptied and refilled on each RenderTabs call, so it never holds stale pills.
    /// </summary>
    private readonly StackPanel _tabBar = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Fills the space the docked rows leave; its Content is swapped wholesale by RenderContent.
    /// </summary>
    private readonly ContentControl _content = new() { Focusable = false };
    /// <summary>
    /// Holds an error or success banner, or null when there is neither.
    /// </summary>
    private readonly ContentControl _banner = new() { Focusable = false };
    /// <summary>
    /// Starts collapsed; OnVm shows it only while IsSaving is true.
    /// </summary>
    private readonly Spinner _savingSpinner = new() { Size = 14, Visibility = Visibility.Collapsed };

    public ExtensionSettingsView()
    {
        // Layout: header, tab bar and divider stack at the top, the banner sits at the bottom, and
        // the tab body fills the rest.
        Background = AppTheme.BackgroundBrush;

        var header = Ui.SheetHeader("Ajustes Extensión", "Cerrar", () => Sheet.Dismiss(this),
            new Thickness(16, 12, 16, 4));

        // The null entry leaves a gap, as in the other rows, which keeps the saving spinner at the
        // trailing end of the tab bar.
        var tabBarRow = Ui.HStack(4, _tabBar, null, _savingSpinner);
        var tabSection = new Border
        {
            Background = AppTheme.SurfaceBrush,
            Padding = new Thickness(16, 8, 16, 8),
            Child = tabBarRow,
        };

        var dock = new DockPanel();
        // DockPanel places children in the order they are added, so the top items appear in this
        // sequence.
        DockPanel.SetDock(header, Dock.Top);                dock.Children.Add(header);
        DockPanel.SetDock(tabSection, Dock.Top);            dock.Children.Add(tabSection);
        var divider = Ui.Divider();
        DockPanel.SetDock(divider, Dock.Top);               dock.Children.Add(divider);
        DockPanel.SetDock(_banner, Dock.Bottom);            dock.Children.Add(_banner);
        // Added last and undocked so that, with DockPanel's default LastChildFill, it takes all
        // remaining space between the top rows and the banner.
        dock.Children.Add(_content);
        Content = dock;

        // Subscribed before the first render so changes raised by the load below are picked up.
        _vm.PropertyChanged += OnVm;
        RenderTabs();
        // The first render happens before any data arrives, so it reflects whatever initial state
        // the view model has, such as a loading placeholder or empty fields.
        RenderContent();

        // WPF can raise Loaded more than once, for example when the control is re-attached, and
        // each time this starts another load.
        Loaded += async (_, _) => await _vm.LoadSettings();
    }

    /// <summary>
    /// Routes view-model changes to the part of the view that depends on them; any property name
    /// not listed here causes no redraw.
    /// </summary>
    private void OnVm(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // These values decide what a tab shows, such as the voicemail and recording fields
            // that appear only while their switch is on, so the whole body is rebuilt.
            case nameof(ExtensionSettingsViewModel.IsLoading):
            case nameof(ExtensionSettingsViewModel.Extension_):
            case nameof(ExtensionSettingsViewModel.Settings):
            case nameof(ExtensionSettingsViewModel.RecActive):
            case nameof(ExtensionSettingsViewModel.VmActive):
                RenderContent();
                break;
            case nameof(ExtensionSettingsViewModel.IsSaving):
                _savingSpinner.Visibility = _vm.IsSaving ? Visibility.Visible : Visibility.Collapsed;
                RenderContent(); // the save button swaps its check icon for a spinner
                break;
            // Only the banner depends on these, so the tab body is left alone.
            case nameof(ExtensionSettingsViewModel.Error):
            case nameof(ExtensionSettingsViewModel.SuccessMessage):
                RenderBanner();
                break;
        }
    }

    // MARK: Tabs

    private void RenderTabs()
    {
        // Rebuilds every pill so the selection highlight moves to the newly chosen tab.
        _tabBar.Children.Clear();
        for (var index = 0; index < Tabs.Length; index++)
        {
            // The for-loop variable is shared across iterations, so the click closure captures
            // this per-iteration copy; without it every pill would select index 4.
            var i = index;
            var selected = _selectedTab == i;
            var color = selected ? AppTheme.PrimaryBrush : AppTheme.TextSecondaryBrush;
            var label = Ui.HStack(6,
                Ui.Icon(Tabs[i].Icon, 11, color),
                Ui.Text(Tabs[i].Title, "Caption1", color, FontWeights.SemiBold));
            // The selected pill gets a 12% tint of the primary colour; the others are transparent,
            // and every pill after the first gets a 4-unit left gap.
            var pill = new Border
            {
                Padding = new Thickness(12, 7, 12, 7),
                CornerRadius = new CornerRadius(100),
                Background = selected ? AppTheme.Brush(AppTheme.Primary, 0.12) : Brushes.Transparent,
                Child = label,
                Margin = new Thickness(i > 0 ? 4 : 0, 0, 0, 0),
            };
            // A click records the index and redraws the pills and the body; clicking the current
            // tab still rebuilds both.
            _tabBar.Children.Add(Ui.Plain(pill, () =>
            {
                _selectedTab = i;
                RenderTabs();
                RenderContent();
            }));
        }
    }

    // MARK: Content

    private void RenderContent()
    {
        // While loading, a centred spinner and text replace any tab body, and the method returns
        // before building tabs.
        if (_vm.IsLoading)
        {
            var loading = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            loading.Children.Add(new Spinner { Size = 20 });
            loading.Children.Add(new TextBlock
            {
                Text = "Cargando ajustes...", FontFamily = AppTypography.System, FontSize = 13,
                Foreground = AppTheme.TextSecondaryBrush, Margin = new Thickness(0, 8, 0, 0),
            });
            _content.Content = loading;
            return;
        }

        // The default arm catches index 3 and any out-of-range value.
        StackPanel body = _selectedTab switch
        {
            0 => GeneralTab(),
            1 => VoicemailTab(),
            2 => RecordingTab(),
            _ => SipTab(),
        };
        body.Margin = new Thickness(20);
        // A new ScrollViewer is built each time, so scroll position resets whenever the body is
        // rebuilt.
        _content.Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = body,
        };
    }

    /// <summary>
    /// Error wins over success when both are set; with neither set the banner area is cleared.
    /// </summary>
    private void RenderBanner()
    {
        if (_vm.Error is { } error)
            _banner.Content = MessageBanner(error, AppTheme.Error, "exclamationmark.triangle.fill");
        else if (_vm.SuccessMessage is { } success)
            _banner.Content = MessageBanner(success, AppTheme.Success, "checkmark.circle.fill");
        else
            _banner.Content = null;
    }

    /// <summary>
    /// Tints the background at 8% of the given colour and draws the icon and text in the full
    /// colour.
    /// </summary>
    private static Border MessageBanner(string text, Color color, string icon) => new()
    {
        Padding = new Thickness(10),
        Background = AppTheme.Brush(color, 0.08),
        Child = Ui.HStack(10,
            Ui.Icon(icon, 13, AppTheme.Brush(color)),
            Ui.Text(text, "Footnote", AppTheme.Brush(color))),
    };

    // MARK: General tab

    private StackPanel GeneralTab()
    {
        // Offers fixed timeouts of 5 to 60 seconds; each option shows, say, "15s" but stores the
        // integer 15 in NoAnswerTimeout.
        var timeoutRow = Ui.HStack(8,
            Ui.Text("Segundos antes de acción:"),
            null, // pushes the picker to trailing.
            Ui.Picker(new[] { 5, 10, 15, 20, 25, 30, 45, 60 }.Select(s => new Ui.Opt($"{s}s", s)),
                _vm, nameof(ExtensionSettingsViewModel.NoAnswerTimeout), 100));

        var timeoutSection = Ui.VStack(8, HorizontalAlignment.Stretch, new UIElement[]
        {
            Pad(Ui.Text("Tiempo sin respuesta", "Caption1", AppTheme.TextSecondaryBrush,
                FontWeights.SemiBold), new Thickness(4, 0, 4, 0)),
            Ui.Card(timeoutRow, new Thickness(14), 10),
        });

        // The extension and registration cards are null entries until the view model supplies the
        // extension and the terminal settings.
        return Ui.VStack(16, HorizontalAlignment.Stretch, new UIElement?[]
        {
            _vm.Extension_ is { } ext ? ExtensionInfoCard(ext) : null,
            _vm.Settings?.Terminal is { } terminal ? RegistrationCard(terminal) : null,
            ToggleCard("moon.fill", AppTheme.Warning, "No molestar (DND)",
                "Rechaza todas las llamadas entrantes", nameof(ExtensionSettingsViewModel.DndEnabled)),
            ToggleCard("pause.circle.fill", AppTheme.Info, "Llamada en espera",
                "Recibir otra llamada mientras está en línea", nameof(ExtensionSettingsViewModel.CallWaitingEnabled)),
            timeoutSection,
            SaveButton(_vm.SaveGeneral),
        });
    }

    private static Border ExtensionInfoCard(PBXExtension ext) => Ui.Card(
        Ui.HStack(14,
            Ui.IconCircle(Ui.Icon("phone.fill", 20, AppTheme.PrimaryBrush), AppTheme.Primary, 48, 0.15),
            Ui.VStack(4, HorizontalAlignment.Left,
                Ui.Text(ext.Name, "Title3"),
                Ui.Text("Extensión " + ext.ExtensionNumber, "Footnote", AppTheme.TextSecondaryBrush))),
        new Thickness(16), 10);

    /// <summary>
    /// Shows green Wi-Fi when registered and red Wi-Fi-slash otherwise.
    /// </summary>
    private static Border RegistrationCard(TerminalSettings terminal)
    {
        var color = terminal.IsRegistered ? AppTheme.Success : AppTheme.Error;
        // The IP line is left out when the IP is null or empty, so the card shows only the status
        // text.
        var stack = Ui.VStack(2, HorizontalAlignment.Left,
            Ui.Text(terminal.IsRegistered ? "Registrada" : "Desconectada", "BodyMedium"),
            string.IsNullOrEmpty(terminal.Ip)
                ? null
                : Ui.Text("IP: " + terminal.Ip, "Caption1", AppTheme.TextSecondaryBrush));
        return Ui.Card(
            Ui.HStack(14,
                Ui.IconCircle(
                    Ui.Icon(terminal.IsRegistered ? "wifi" : "wifi.slash", 16, AppTheme.Brush(color)),
                    color, 40, 0.15),
                stack),
            new Thickness(14), 10);
    }

    // MARK: Voicemail tab

    private StackPanel VoicemailTab()
    {
        UIElement? fieldsCard = null;
        UIElement? optionsCard = null;

        // VmActive gates the detail cards; flipping its switch raises VmActive, and OnVm rebuilds
        // the tab so the cards appear or vanish.
        if (_vm.VmActive)
        {
            var fields = Ui.VStack(0, HorizontalAlignment.Stretch, new UIElement[]
            {
                TextFieldRow("PIN del buzón", nameof(ExtensionSettingsViewModel.VmPin), "3-12 dígitos"),
                Ui.Divider(16),
                TextFieldRow("Extensión operador (tecla 0)", nameof(ExtensionSettingsViewModel.VmExitOperator), "Ej: 100"),
                Ui.Divider(16),
                TextFieldRow("Borrar mensajes tras (días)", nameof(ExtensionSettingsViewModel.VmAutoDelDays), "Sin límite"),
            });
            fieldsCard = Ui.Card(fields, new Thickness(0), 10);

            // Shows readable labels but stores "message" or "alert" in VmNotify.
            var notify = Ui.HStack(8,
                Ui.Text("Notificación email"),
                null,
                Ui.Picker(new[] { new Ui.Opt("Con adjunto", "message"), new Ui.Opt("Solo alerta", "alert") },
                    _vm, nameof(ExtensionSettingsViewModel.VmNotify), 130));
            notify.Margin = new Thickness(16, 10, 16, 10);

            var options = Ui.VStack(0, HorizontalAlignment.Stretch, new UIElement[]
            {
                notify,
                Ui.Divider(16),
                ToggleRow("Directorio de empresa", nameof(ExtensionSettingsViewModel.VmDirectory)),
                Ui.Divider(16),
                ToggleRow("Leer sobre del mensaje", nameof(ExtensionSettingsViewModel.VmEnvelope)),
            });
            optionsCard = Ui.Card(options, new Thickness(0), 10);
        }

        // The on/off card and save button always show; the two detail cards are null while
        // voicemail is off.
        return Ui.VStack(16, HorizontalAlignment.Stretch, new UIElement?[]
        {
            ToggleCard("recordingtape", AppTheme.Success, "Buzón de voz",
                "Los llamantes pueden dejar mensajes", nameof(ExtensionSettingsViewModel.VmActive)),
            fieldsCard,
            optionsCard,
            SaveButton(_vm.SaveVoicemail),
        });
    }

    // MARK: Recording tab

    private StackPanel RecordingTab()
    {
        UIElement? fieldsCard = null;
        UIElement? notice = null;

        // As with voicemail, the mode, retention and legal notice appear only while RecActive is
        // on.
        if (_vm.RecActive)
        {
            // Stores the integer 0 to 3 in RecTrigger; for example, choosing "Automática" stores
            // 2.
            var triggerRow = Ui.HStack(8,
                Ui.Text("Modo de grabación"),
                null,
                Ui.Picker(new[]
                {
                    new Ui.Opt("Nunca", 0),
                    new Ui.Opt("Manual (*1)", 1),
                    new Ui.Opt("Automática", 2),
                    new Ui.Opt("Conferencias", 3),
                }, _vm, nameof(ExtensionSettingsViewModel.RecTrigger), 140));
            triggerRow.Margin = new Thickness(16, 10, 16, 10);

            var fields = Ui.VStack(0, HorizontalAlignment.Stretch, new UIElement[]
            {
                triggerRow,
                Ui.Divider(16),
                TextFieldRow("Borrar grabaciones tras (días)", nameof(ExtensionSettingsViewModel.RecAutoDelDays), "Sin límite"),
            });
            fieldsCard = Ui.Card(fields, new Thickness(0), 10);
            notice = Notice("exclamationmark.triangle.fill", AppTheme.Warning,
                "La grabación puede estar sujeta a regulaciones legales (RGPD/LOPD).");
        }

        // The save button calls SaveRecording even when recording is off, so turning it off can be
        // saved.
        return Ui.VStack(16, HorizontalAlignment.Stretch, new UIElement?[]
        {
            ToggleCard("circle.fill", AppTheme.Error, "Grabación de llamadas",
                "Grabar las conversaciones telefónicas", nameof(ExtensionSettingsViewModel.RecActive)),
            fieldsCard,
            notice,
            SaveButton(_vm.SaveRecording),
        });
    }

    // MARK: SIP tab

    private StackPanel SipTab()
    {
        // Each picker stores the value string, not the label; for example, "SDES+DTLS" stores
        // "SDES/DTLS-SRTP", and encryption values keep their mixed case while DTMF and transport
        // values are lower case.
        var protocols = Ui.Card(
            Ui.VStack(0, HorizontalAlignment.Stretch, new UIElement[]
            {
                PickerRow("DTMF", nameof(ExtensionSettingsViewModel.SipDtmf),
                    new[] { new Ui.Opt("RFC 2833", "rfc2833"), new Ui.Opt("In-band", "inband"),
                            new Ui.Opt("SIP INFO", "info"), new Ui.Opt("Auto", "auto") }),
                Ui.Divider(16),
                PickerRow("Transporte", nameof(ExtensionSettingsViewModel.SipTransport),
                    new[] { new Ui.Opt("UDP", "udp"), new Ui.Opt("TCP", "tcp"), new Ui.Opt("TLS", "tls") }),
                Ui.Divider(16),
                PickerRow("Encriptación", nameof(ExtensionSettingsViewModel.SipEncryption),
                    new[] { new Ui.Opt("Ninguna", "None"), new Ui.Opt("SDES", "SDES"),
                            new Ui.Opt("DTLS-SRTP", "DTLS-SRTP"), new Ui.Opt("SDES+DTLS", "SDES/DTLS-SRTP") }),
            }),
            new Thickness(0), 10);

        var options = Ui.Card(
            Ui.VStack(0, HorizontalAlignment.Stretch, new UIElement[]
            {
                ToggleRow("Qualify (NAT keep-alive)", nameof(ExtensionSettingsViewModel.SipQualify)),
                Ui.Divider(16),
                ToggleRow("Publicar estado (BLF)", nameof(ExtensionSettingsViewModel.SipPublishStatus)),
                Ui.Divider(16),
                ToggleRow("Permitir Re-INVITE", nameof(ExtensionSettingsViewModel.SipAllowReInvite)),
                Ui.Divider(16),
                ToggleRow("Forzar MWI", nameof(ExtensionSettingsViewModel.SipForceMWI)),
            }),
            new Thickness(0), 10);

        var restrict = Ui.Card(
            TextFieldRow("Restringir IP de registro", nameof(ExtensionSettingsViewModel.SipLimitIP), "Ej: 192.168.1.0/24"),
            new Thickness(0), 10);

        // Unlike the other tabs, nothing here depends on an on/off switch, so every section always
        // shows.
        return Ui.VStack(16, HorizontalAlignment.Stretch, new UIElement[]
        {
            Pad(Ui.Text("Protocolo SIP", "Caption1", AppTheme.TextSecondaryBrush, FontWeights.SemiBold),
                new Thickness(4, 0, 4, 0)),
            protocols,
            restrict,
            Pad(Ui.Text("Opciones avanzadas", "Caption1", AppTheme.TextSecondaryBrush, FontWeights.SemiBold),
                new Thickness(4, 0, 4, 0)),
            options,
            Notice("shield.fill", AppTheme.Info,
                "Para máxima seguridad: TLS + SDES/DTLS-SRTP. Si usa NAT, active Qualify."),
            SaveButton(_vm.SaveSIP),
        });
    }

    // MARK: Building blocks

    private static T Pad<T>(T el, Thickness margin) where T : FrameworkElement
    {
        // Returns the same element so a margin can be set inline inside an array initializer.
        el.Margin = margin;
        return el;
    }

    /// <summary>
    /// path names the view-model property the switch is tied to; the icon sits in a 34-unit circle
    /// tinted at 12% of iconColor.
    /// </summary>
    private Border ToggleCard(string icon, Color iconColor, string title, string subtitle, string path)
    {
        var row = Ui.HStack(14,
            Ui.IconCircle(Ui.Icon(icon, 16, AppTheme.Brush(iconColor)), iconColor, 34, 0.12),
            Ui.VStack(2, HorizontalAlignment.Left,
                Ui.Text(title, "BodyMedium"),
                Ui.Text(subtitle, "Caption1", AppTheme.TextSecondaryBrush)),
            null,
            Ui.Switch(_vm, path, AppTheme.PrimaryBrush));
        return Ui.Card(row, new Thickness(14), 10);
    }

    /// <summary>
    /// A compact switch row for use inside a shared card between dividers, with the same inner
    /// margins as the text and picker rows.
    /// </summary>
    private DockPanel ToggleRow(string title, string path)
    {
        var row = Ui.HStack(8,
            Ui.Text(title),
            null,
            Ui.Switch(_vm, path, AppTheme.PrimaryBrush));
        row.Margin = new Thickness(16, 10, 16, 10);
        return row;
    }

    /// <summary>
    /// The text box is fixed at 160 wide and right-aligned so values line up across rows; the
    /// placeholder shows when the field is empty.
    /// </summary>
    private DockPanel TextFieldRow(string title, string path, string placeholder)
    {
        var field = Ui.Field(_vm, path, placeholder, "PlainTextBox");
        field.TextAlignment = TextAlignment.Right;
        field.Foreground = AppTheme.TextSecondaryBrush;
        field.Width = 160;

        var row = Ui.HStack(8, Ui.Text(title), null, field);
        row.Margin = new Thickness(16, 10, 16, 10);
        return row;
    }

    /// <summary>
    /// The picker is fixed at 140 wide; rows use 8-unit vertical margins, slightly tighter than
    /// toggle and text rows.
    /// </summary>
    private DockPanel PickerRow(string title, string path, Ui.Opt[] options)
    {
        var row = Ui.HStack(8,
            Ui.Text(title),
            null,
            Ui.Picker(options, _vm, path, 140));
        row.Margin = new Thickness(16, 8, 16, 8);
        return row;
    }

    /// <summary>
    /// Text wraps at 420 units instead of trimming, so long warnings show in full.
    /// </summary>
    private static Border Notice(string icon, Color color, string text) => new()
    {
        Padding = new Thickness(12),
        CornerRadius = new CornerRadius(10),
        Background = AppTheme.Brush(color, 0.08),
        Child = Ui.HStack(10,
            Ui.Icon(icon, 13, AppTheme.Brush(color)),
            new TextBlock
            {
                Text = text, Style = Ui.S("Caption1"),
                Foreground = AppTheme.TextSecondaryBrush, TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.None, MaxWidth = 420,
            }),
    };

    /// <summary>
    /// Reads IsSaving when the button is built, which is why OnVm rebuilds the body whenever
    /// IsSaving changes.
    /// </summary>
    private Button SaveButton(Func<Task> action)
    {
        // While saving, the check icon is replaced by a spinner.
        UIElement leading = _vm.IsSaving
            ? new Spinner { Size = 14, Color = Brushes.White }
            : Ui.Icon("checkmark.circle.fill", 14, Brushes.White);

        var content = Ui.HStack(8,
            leading,
            Ui.Text("Guardar cambios", "BodyMedium", Brushes.White));
        content.HorizontalAlignment = HorizontalAlignment.Center;

        // Fixed 44-unit height with the theme's medium radius and primary gradient.
        var bg = new Border
        {
            Height = 44,
            CornerRadius = new CornerRadius(AppTheme.RadiusMD),
            Background = AppTheme.PrimaryGradient,
            Child = content,
        };
        // The action is the tab's save method on the view model; the button awaits it.
        var button = Ui.Plain(bg, async () => await action());
        // Disabled while a save is running, so a second click cannot start another save until the
        // rebuild after IsSaving turns false.
        button.IsEnabled = !_vm.IsSaving;
        button.Margin = new Thickness(0, 8, 0, 0);
        return button;
    }
}
