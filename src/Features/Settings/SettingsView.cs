/*
 * Builds a scrolling form whose controls call straight into the shared SIPManager, and keeps the
 * registration status, the connect button's label and the calibrate button in step with it. The
 * sliders and the echo switch take their starting values from SIPManager when the view is built,
 * and push every later change back through its setters. PropertyChanged is subscribed only while
 * the view is loaded. Any change re-reads the few status values in Render, so the view keeps no
 * copy of SIP state between events.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MideVio.App;
using MideVio.Components;
using MideVio.Core.Network;
using MideVio.Core.SIP;
using MideVio.Features.Forwarding;
using MideVio.Theme;

namespace MideVio.Features.Settings;

/// <summary>
/// Ajustes: la cuenta SIP y su registro, los ajustes de la extensión en la centralita, los
/// desvíos y «No molestar», el audio, desvincular este ordenador y la versión.
/// </summary>
public sealed class SettingsView : UserControl
{
    private readonly SIPManager _sip = SIPManager.Shared;
    private readonly TextBlock _registration = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _connection;
    /// <summary>
    /// Both gain sliders span -15 to +6 dB in whole-decibel steps, and snapping means only integers
    /// reach the setters: a drag to 2.4 lands on 2 and sends 2f.
    /// </summary>
    private readonly Slider _mic = new() { Minimum = -15, Maximum = 6, TickFrequency = 1, IsSnapToTickEnabled = true };
    private readonly Slider _playback = new() { Minimum = -15, Maximum = 6, TickFrequency = 1, IsSnapToTickEnabled = true };
    private readonly Button _calibrate;

    public SettingsView()
    {
        Background = AppTheme.BackgroundBrush;
        _mic.Style = _playback.Style = Ui.S("MacSlider");
        // The values are set before the ValueChanged handlers are attached, so loading them does
        // not write back into SIPManager; a stored gain outside -15..6 is shown clamped but stays
        // as stored.
        _mic.Value = _sip.MicGainDb;
        _playback.Value = _sip.PlaybackGainDb;
        _mic.ValueChanged += (_, e) => _sip.SetMicGain((float)e.NewValue);
        _playback.ValueChanged += (_, e) => _sip.SetPlaybackGain((float)e.NewValue);
        var echo = new System.Windows.Controls.Primitives.ToggleButton { Style = Ui.S("MacSwitch"), IsChecked = _sip.EchoCancellationEnabled };
        echo.Checked += (_, _) => _sip.SetEchoCancellation(true);
        echo.Unchecked += (_, _) => _sip.SetEchoCancellation(false);
        _calibrate = Ui.MacButton("Calibrar", _sip.CalibrateEchoCanceller);
        // The button toggles on the same Registered-or-Registering test that Render uses for its
        // label, so the label always names the action a click will take; it starts with an empty
        // label until the first Render.
        _connection = Ui.MacButton("", () =>
        {
            if (_sip.RegistrationState.Kind is SIPRegistrationKind.Registered or SIPRegistrationKind.Registering) _sip.DisconnectByUser();
            else if (!_sip.RestoreFromKeychain()) Notices.Error("No hay una cuenta SIP guardada: configúrala primero");
        });

        var form = new StackPanel { Margin = new Thickness(24, 20, 24, 20), MaxWidth = 640 };
        form.Children.Add(Ui.Text("Ajustes", "Title2"));
        form.Children.Add(new Border { Height = 16 });
        form.Children.Add(Ui.FormSection("CUENTA SIP",
            Ui.FormRow("Estado", _registration),
            Ui.FormRow("Conexión", _connection, 140),
            Ui.FormRow("Credenciales", Ui.MacButton("Editar…", () => Sheet.Show(new SIPConfigSheet(), 440, 420)), 140)));
        form.Children.Add(Ui.FormSection("EXTENSIÓN",
            Ui.FormRow("Buzón, grabación y preferencias SIP",
                Ui.MacButton("Abrir…", () => Sheet.Show(new ExtensionSettingsView(), 560, 600)), 140)));
        form.Children.Add(Ui.FormSection("DESVÍOS Y NO MOLESTAR", new ForwardingView()));
        form.Children.Add(Ui.FormSection("AUDIO",
            Ui.FormRow("Micrófono (dB)", _mic),
            Ui.FormRow("Altavoz (dB)", _playback),
            Ui.FormRow("Cancelación de eco", echo, 44),
            Ui.FormRow("Calibrar el cancelador de eco", _calibrate, 140)));
        form.Children.Add(Ui.FormSection("ESTE ORDENADOR",
            Ui.FormRow("Desvincular", Ui.MacButton("Desvincular…", ConfirmUnlink), 140),
            Ui.FormRow("Versión", Ui.Text($"{AppConfig.AppVersion} ({AppConfig.BuildNumber})", "Callout", AppTheme.TextSecondaryBrush), 140)));
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = form };

        // Render runs on every load because registration may have changed while the view was
        // unloaded; removing the handler on Unloaded keeps the shared manager from holding this
        // view.
        Loaded += (_, _) => { _sip.PropertyChanged += OnSipChanged; Render(); };
        Unloaded += (_, _) => _sip.PropertyChanged -= OnSipChanged;
    }

    /// <summary>
    /// The property name is ignored, so any SIP change redraws all the status controls.
    /// </summary>
    private void OnSipChanged(object? sender, PropertyChangedEventArgs e) => Render();

    private void Render()
    {
        var state = _sip.RegistrationState;
        _registration.Text = state.DisplayName;
        _registration.Foreground = AppTheme.Brush(state.StatusColor);
        _connection.Content = state.Kind is SIPRegistrationKind.Registered or SIPRegistrationKind.Registering ? "Desconectar" : "Conectar";
        // While calibration runs, the button is disabled and relabelled, so a second calibration
        // cannot be started from here.
        _calibrate.IsEnabled = !_sip.EchoCalibrating;
        _calibrate.Content = _sip.EchoCalibrating ? "Calibrando…" : "Calibrar";
    }

    /// <summary>
    /// Nothing is removed unless the destructive button is chosen, which calls Deprovision; Cancel
    /// has no action.
    /// </summary>
    private static void ConfirmUnlink() => MacAlert.Show("¿Desvincular este ordenador?",
        "Se borran las credenciales y habrá que vincularlo de nuevo con un código.",
        new AlertButton("Cancelar", AlertRole.Cancel),
        new AlertButton("Desvincular", AlertRole.Destructive, ProvisioningManager.Shared.Deprovision));
}
