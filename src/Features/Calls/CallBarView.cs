/*
 * Shows the current call from the shared SIP manager in a bar whose look and buttons depend on
 * whether an inbound call is ringing or a call is in progress. It listens to the SIP manager, the
 * contact matcher, the observed call and a clock tick, and each of these leads to Render or
 * UpdateDetail. Render clears and rebuilds every action button on each pass, so the tone popup and
 * the transfer sheet are kept in fields and re-linked to the new buttons. Window-level key
 * handlers add Enter to answer, Escape to close the tone popup, and typed digits sent as tones.
 * Every subscription is made in Loaded and removed in Unloaded.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using MideVio.Components;
using Clock = MideVio.Components.Clock;
using MideVio.Core.Extensions;
using MideVio.Core.SIP;
using MideVio.Features.Operator;
using MideVio.Models;
using MideVio.Theme;
using static MideVio.Features.Operator.OpUI;
using Brushes = System.Windows.Media.Brushes;

namespace MideVio.Features.Calls;

/// <summary>Panel de llamada del softphone: contestar/rechazar mientras suena, y en llamada
/// silenciar/retener/tonos/transferir/colgar. Se redibuja cada vez que cambia la llamada activa y
/// refresca el tiempo transcurrido con cada tic del reloj.</summary>
public sealed class CallBarView : Border
{
    /// <summary>
    /// Used both as the ringing panel background and as the answer pill's foreground, so the pill
    /// reads as an inverted white capsule on the same green.
    /// </summary>
    private static readonly SolidColorBrush RingingBackground = AppTheme.Brush(AppTheme.Hex("0E6B56"));
    private static readonly System.Windows.Media.Color Dark = AppTheme.Hex("2D3436");
    /// <summary>
    /// Both singletons outlive this view, so their handlers must be detached in Unloaded or the
    /// view would stay referenced and keep rendering.
    /// </summary>
    private readonly SIPManager _sip = SIPManager.Shared;
    private readonly ContactMatcher _contacts = ContactMatcher.Shared;
    /// <summary>
    /// The only call whose PropertyChanged is hooked; Observe swaps it so at most one call is
    /// subscribed at a time.
    /// </summary>
    private ActiveCall? _observed;
    /// <summary>
    /// The window found at load time, kept so Unloaded detaches the key handlers from that same
    /// window.
    /// </summary>
    private Window? _window;
    private readonly SfIcon _direction = new() { FontSize = 16, Foreground = Brushes.White,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _name = new()
    {
        FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
        TextTrimming = TextTrimming.CharacterEllipsis
    };
    private readonly TextBlock _detail = new()
    {
        FontSize = 12, Foreground = AppTheme.Brush(Colors.White, 0.65),
        TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0)
    };
    private readonly StackPanel _actions = new()
    {
        Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center
    };
    private readonly TextBlock _kicker = new()
    {
        Text = "LLAMADA ENTRANTE", FontSize = 10.5, FontWeight = FontWeights.Bold,
        Foreground = AppTheme.Brush(Colors.White, 0.85),
        Margin = new Thickness(0, 0, 0, 2), Visibility = Visibility.Collapsed
    };
    private readonly Ellipse _avatarCircle = new() { Fill = AppTheme.PrimaryBrush };
    private readonly Ellipse _pulse = new() { Fill = AppTheme.Brush(Colors.White, 0.35), Opacity = 0 };
    /// <summary>
    /// Mirrors whether the pulse animation is running, so repeated Render calls with the same
    /// ringing state do not restart it.
    /// </summary>
    private bool _pulsing;
    /// <summary>
    /// Created lazily on the first toggle and then reused; null until the keypad is first opened.
    /// </summary>
    private Popup? _dtmf;
    private TextBlock? _dtmfSent;
    // La hoja de transferir abierta y la llamada para la que se abrió: si cambia la llamada
    // activa, la hoja se cierra.
    private FrameworkElement? _transferSheet;
    private Guid? _transferCallId;
    // Para el debounce del botón teclado (al cerrar el popup el toggle rearmaría la apertura).
    private DateTime _dtmfClosedAt = DateTime.MinValue;

    public CallBarView()
    {
        Background = AppTheme.CallPanelBackgroundBrush;
        Padding = new Thickness(20, 12, 20, 12);
        AutomationProperties.SetName(this, "Llamada en curso");

        var avatar = new Grid { Width = 42, Height = 42, VerticalAlignment = VerticalAlignment.Center };
        // The scale centre (21, 21) is half the 42 px avatar, so the halo grows outward from the
        // icon's centre.
        _pulse.RenderTransform = new ScaleTransform(1, 1, 21, 21);
        avatar.Children.Add(_pulse);
        avatar.Children.Add(_avatarCircle);
        avatar.Children.Add(_direction);
        var info = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 0, 0)
        };
        info.Children.Add(_kicker);
        info.Children.Add(_name);
        info.Children.Add(_detail);

        DockPanel.SetDock(_actions, Dock.Right);
        var row = new DockPanel { LastChildFill = true };
        row.Children.Add(_actions);
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        left.Children.Add(avatar);
        left.Children.Add(info);
        row.Children.Add(left);
        Child = row;

        // Loaded can fire again after Unloaded, which is why every subscription here has a
        // matching removal below; it ends by observing the current call and drawing it at once.
        Loaded += (_, _) =>
        {
            _sip.PropertyChanged += OnSipChanged;
            _contacts.PropertyChanged += OnContactsChanged;
            Clock.Tick += UpdateDetail;
            _window = Window.GetWindow(this);
            if (_window != null)
            {
                _window.PreviewKeyDown += OnWindowKeyDown;
                _window.PreviewTextInput += OnWindowTextInput;
            }
            Observe(_sip.ActiveCall);
            Render();
        };
        // Closes the tone popup and drops the call subscription, so an unloaded bar neither sends
        // tones nor reacts to call changes.
        Unloaded += (_, _) =>
        {
            _sip.PropertyChanged -= OnSipChanged;
            _contacts.PropertyChanged -= OnContactsChanged;
            Clock.Tick -= UpdateDetail;
            if (_window != null)
            {
                _window.PreviewKeyDown -= OnWindowKeyDown;
                _window.PreviewTextInput -= OnWindowTextInput;
            }
            if (_dtmf != null) _dtmf.IsOpen = false;
            Observe(null);
        };
    }

    /// <summary>
    /// True only while an incoming call is pending and the active call is inbound; an outbound call
    /// in Ringing state does not count.
    /// </summary>
    private bool IsRingingIncoming => _sip.IncomingCallPending
        && _sip.ActiveCall?.Direction == CallDirection.Inbound;

    /// <summary>
    /// Only two SIP properties matter: a pending-incoming change just redraws, and an active-call
    /// change also moves the call subscription before redrawing.
    /// </summary>
    private void OnSipChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SIPManager.IncomingCallPending)) { Render(); return; }
        if (e.PropertyName != nameof(SIPManager.ActiveCall)) return;
        // Cambio de llamada con la hoja abierta: cerrarla sin resultado para que la
        // próxima vez se construya con el llamador correcto.
        if (_transferSheet != null && _sip.ActiveCall?.Id != _transferCallId)
        {
            // The field is cleared before Dismiss so the reference is already gone when the sheet
            // closes.
            var sheet = _transferSheet; _transferSheet = null;
            Sheet.Dismiss(sheet);
        }
        Observe(_sip.ActiveCall);
        Render();
    }

    /// <summary>
    /// Redraws through the Dispatcher queue when contact names are resolved, so a number shown
    /// earlier can be replaced by its name.
    /// </summary>
    private void OnContactsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ContactMatcher.ResolvedNames))
            Dispatcher.BeginInvoke(Render);
    }

    /// <summary>
    /// Detaches from the previous call before attaching to the new one; passing null simply
    /// detaches.
    /// </summary>
    private void Observe(ActiveCall? call)
    {
        if (_observed != null) _observed.PropertyChanged -= OnCallChanged;
        _observed = call;
        if (_observed != null) _observed.PropertyChanged += OnCallChanged;
    }

    /// <summary>
    /// Queued with BeginInvoke rather than rendered inline, so Render runs on this view's
    /// Dispatcher after the call's change notification returns.
    /// </summary>
    private void OnCallChanged(object? sender, PropertyChangedEventArgs e) =>
        Dispatcher.BeginInvoke(Render);

    // Intro contesta una llamada entrante y Escape cierra el teclado de tonos abierto. Se escucha
    // a nivel de ventana en preview. No roba Intro a textbox/botón: quien tiene el foco se lo queda.
    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Escape is checked first and works even when the window is not active, as long as the
        // tone popup is open.
        if (e.Key == Key.Escape && _dtmf?.IsOpen == true)
        {
            _dtmf.IsOpen = false; e.Handled = true; return;
        }
        // Solo con esta ventana activa, con Intro y con una llamada entrante sonando.
        bool forOther = _window?.IsActive != true || e.Key != Key.Enter || !IsRingingIncoming;
        // Focus is checked only once the other conditions pass; with focus on a text box or a
        // button, Enter is left to that element and the call is not answered.
        if (!forOther)
        {
            // Keyboard.FocusedElement can be null, and the pattern test then gives false, so Enter
            // answers.
            var focused = Keyboard.FocusedElement;
            forOther = focused is TextBoxBase or ButtonBase;
        }
        if (forOther) return;
        ActivityLogManager.Shared.Log("Usuario contestó la llamada (Intro)", category: "CALL");
        _sip.AnswerCall();
        e.Handled = true;
    }

    // Teclado numérico tecleado con el popup de tonos abierto (dígitos, *, #).
    private void OnWindowTextInput(object sender, TextCompositionEventArgs e)
    {
        // Typed characters become tones only while the popup is open and focus is not in a text
        // box.
        if (_dtmf?.IsOpen != true) return;
        if (Keyboard.FocusedElement is TextBoxBase) return;
        var t = e.Text;
        // Exactly one character from the keypad set is accepted: "5" or "#" sends a tone, while
        // "55" or "a" is ignored and not handled.
        if (!string.IsNullOrEmpty(t) && t.Length == 1
            && "0123456789*#".IndexOf(t, StringComparison.Ordinal) >= 0)
        {
            SendTone(t);
            e.Handled = true;
        }
    }

    // =============================================================== Render

    private void Render()
    {
        // With no active call the bar keeps whatever it last showed; nothing is cleared here.
        if (_sip.ActiveCall is not { } call) return;

        _direction.Symbol = call.Direction == CallDirection.Inbound
            ? "phone.arrow.down.left" : "phone.arrow.up.right";
        _name.Text = ResolvedName(call);
        UpdateDetail();

        // Remember is called before the buttons are cleared, and the returned callback runs after
        // they are rebuilt, on both the ringing and the in-call path.
        var refocus = FocusKeeper.Remember(_actions);
        _actions.Children.Clear();
        // Read once so background, padding, kicker, avatar, font size, pulse and buttons all
        // follow the same ringing state within one pass.
        var ringing = IsRingingIncoming;
        Background = ringing ? RingingBackground : AppTheme.CallPanelBackgroundBrush;
        Padding = ringing ? new Thickness(20, 16, 20, 16) : new Thickness(20, 12, 20, 12);
        _kicker.Visibility = ringing ? Visibility.Visible : Visibility.Collapsed;
        _avatarCircle.Fill = ringing
            ? AppTheme.Brush(Colors.White, 0.22) : AppTheme.PrimaryBrush;
        _name.FontSize = ringing ? 17 : 15;
        SetPulse(ringing);

        if (ringing)
        {
            // Answer and reject check IsRingingIncoming again on click, because the buttons can be
            // clicked after the state has moved on but before the next Render.
            var answer = Pill("phone.fill", "Contestar", Brushes.White, "Contestar (Intro)", () =>
            {
                if (!IsRingingIncoming) return;
                ActivityLogManager.Shared.Log("Usuario contestó la llamada (barra)", category: "CALL");
                _sip.AnswerCall();
            }, RingingBackground);
            AutomationProperties.SetAutomationId(answer, "llamada:contestar");
            _actions.Children.Add(answer);
            var reject = Pill("phone.down.fill", "Rechazar", AppTheme.ErrorBrush, "Rechazar la llamada",
                () => { if (IsRingingIncoming) _sip.RejectCall(); });
            reject.Margin = new Thickness(10, 0, 0, 0);
            AutomationProperties.SetName(reject, "Rechazar llamada");
            AutomationProperties.SetAutomationId(reject, "llamada:rechazar");
            _actions.Children.Add(reject);
            refocus();
            return;
        }

        // In the in-call branch an ended call keeps its buttons visible but disabled; Action also
        // dims them to 0.4 opacity, while the hang-up pill keeps full opacity.
        var ended = call.State == ActiveCallState.Ended;
        var muted = call.IsMuted;
        var held = call.IsOnHold;
        _actions.Children.Add(Id(Action(muted ? "mic.slash.fill" : "mic.fill", muted ? "Activar micro" : "Silenciar",
            active: muted, enabled: !ended, _sip.ToggleMute), "llamada:micro"));
        _actions.Children.Add(Id(Action(held ? "play.fill" : "pause.fill", held ? "Reanudar" : "Retener",
            active: held, enabled: !ended, _sip.ToggleHold), "llamada:retener"));
        // The keypad button's highlighted state mirrors the popup, which is why ToggleDtmf and the
        // popup's Closed handler both call Render.
        var dtmfBtn = Id(Action("number", "Teclado", active: _dtmf?.IsOpen == true, enabled: !ended,
            onClick: ToggleDtmf), "llamada:tonos");
        AutomationProperties.SetName(dtmfBtn, "Teclado de tonos");
        _actions.Children.Add(dtmfBtn);
        _actions.Children.Add(Id(Action("arrow.left.arrow.right", "Transferir", active: false, enabled: !ended,
            OpenTransfer), "llamada:transferir"));
        var hangup = Id(Pill("phone.down.fill", "Colgar", AppTheme.ErrorBrush, "Colgar la llamada",
            () => _sip.HangupCall()), "llamada:colgar");
        hangup.Margin = new Thickness(18, 0, 0, 0);
        hangup.IsEnabled = !ended;
        _actions.Children.Add(hangup);
        // The old keypad button was removed by Clear, so the popup is re-anchored to the new one
        // to stay above the button that is shown.
        if (_dtmf != null) _dtmf.PlacementTarget = dtmfBtn;
        refocus();
    }

    private static Button Id(Button b, string automationId)
    {
        AutomationProperties.SetAutomationId(b, automationId);
        return b;
    }

    // Latido de la llamada entrante: un halo blanco que se expande desde el icono y
    // se funde (ciclo de 1,1 s en bucle: escala 1,0→1,6 y opacidad 0,9→0).
    private void SetPulse(bool on)
    {
        // The guard makes this a no-op unless the ringing state flips; without it every call
        // change would restart the animation from scale 1.0.
        if (on == _pulsing) return;
        _pulsing = on;
        // RenderTransform was set to a ScaleTransform in the constructor, so this cast holds for
        // the view's lifetime.
        var scale = (ScaleTransform)_pulse.RenderTransform;
        if (!on)
        {
            // Passing null removes each animation, and Opacity is then set to 0 so the halo stays
            // hidden once its animated value no longer applies.
            _pulse.BeginAnimation(OpacityProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            _pulse.Opacity = 0;
            return;
        }
        // One animation object drives both ScaleX and ScaleY, so the halo stays circular while it
        // runs in step with the fade.
        var grow = new DoubleAnimation(1.0, 1.6, TimeSpan.FromSeconds(1.1))
            { RepeatBehavior = RepeatBehavior.Forever };
        var fade = new DoubleAnimation(0.9, 0.0, TimeSpan.FromSeconds(1.1))
            { RepeatBehavior = RepeatBehavior.Forever };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        _pulse.BeginAnimation(OpacityProperty, fade);
    }

    private void UpdateDetail()
    {
        if (_sip.ActiveCall is not { } call) return;
        var number = call.RemoteNumber;
        // While ringing, the detail line shows the number only when a name was resolved; if the
        // name is just the number, it shows "Sonando…" instead of repeating it.
        if (IsRingingIncoming)
        {
            _detail.Text = _name.Text == number ? "Sonando…" : number;
            return;
        }
        var status = IsRingingIncoming ? "Llamada entrante" : call.State switch
        {
            ActiveCallState.Connecting => "Conectando…",
            ActiveCallState.Ringing => "Llamando…",
            ActiveCallState.OnHold => "En espera",
            ActiveCallState.Ended => "Llamada finalizada",
            _ => "En llamada"
        };
        var elapsed = "";
        // Elapsed time is added only for Active or OnHold calls that have a StartTime; connecting,
        // ringing and ended calls show only the status.
        if (call.State is ActiveCallState.Active or ActiveCallState.OnHold
            && call.StartTime is { } start)
        {
            // Clamped at 0 so a StartTime later than the local clock never gives a negative
            // duration.
            var secs = Math.Max(0, (int)(DateTime.Now - start).TotalSeconds);
            // For example, 3725 s gives h=1, m=2, s=5 and "1:02:05", while 65 s gives h=0 and
            // "01:05", so hours appear only after the first hour.
            var h = secs / 3600; var m = secs % 3600 / 60; var s = secs % 60;
            elapsed = " · " + (h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m:00}:{s:00}");
        }
        // With number "100", no resolved name and 65 s active, this gives "En llamada · 01:05";
        // with a different resolved name it gives "100 · En llamada · 01:05".
        _detail.Text = (_name.Text == number ? "" : number + " · ") + status + elapsed;
    }

    private string ResolvedName(ActiveCall call)
    {
        // Tries, in order, a matched contact, the name the remote side sent, the operator
        // extension's name if it is not empty, and finally the call's display name.
        return _contacts.ResolvedName(call.RemoteNumber)
            ?? call.RemoteName
            ?? (MideVio.Core.Operator.OperatorService.Shared.Ext(call.RemoteNumber)?.Name is { Length: > 0 } opName
                ? opName
                : null)
            ?? call.DisplayName;
    }

    // =============================================================== Botones

    // Icono encima del texto, en vertical: icono centrado en un disco de 40 px
    // (blanco con icono oscuro si está activo, traslúcido con icono blanco si no),
    // etiqueta debajo a ancho fijo de 74 para que todos los botones midan igual.
    private static Button Action(string icon, string label, bool active, bool enabled, Action onClick)
    {
        // The fixed 74 px width lets every action button measure the same whatever its label
        // length.
        var content = new StackPanel { Width = 74 };
        var discWrap = new Grid { Width = 40, Height = 40, HorizontalAlignment = HorizontalAlignment.Center };
        discWrap.Children.Add(new Ellipse
        {
            Fill = active ? Brushes.White : AppTheme.Brush(Colors.White, 0.12)
        });
        discWrap.Children.Add(new SfIcon
        {
            Symbol = icon, FontSize = 15, Foreground = active ? AppTheme.Brush(Dark) : Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        });
        content.Children.Add(discWrap);
        content.Children.Add(new TextBlock
        {
            Text = label, FontSize = 11, Foreground = AppTheme.Brush(Colors.White, 0.75),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0)
        });

        // Disabled buttons are also faded to 0.4, because the plain style may not show the
        // disabled state by itself.
        var button = new Button
        {
            Style = S("PlainButton"),
            Content = content,
            Cursor = Cursors.Hand,
            IsEnabled = enabled,
            Opacity = enabled ? 1 : 0.4
        };
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => onClick();
        return button;
    }

    // El CTA del softphone imita la cápsula de los sistemas de llamada: coloreada y
    // con etiqueta, no un redondel de solo icono.
    private static Button Pill(string icon, string label, System.Windows.Media.Brush bg, string? help, Action onClick,
        System.Windows.Media.Brush? fg = null)
    {
        // Defaults to white text and icon; the answer pill passes the green instead, to contrast
        // with its white face.
        fg ??= Brushes.White;
        Border face = new()
        {
            Background = bg,
            CornerRadius = new CornerRadius(22),
            Padding = new Thickness(18, 10, 20, 10),
            Child = H(8, new SfIcon { Symbol = icon, FontSize = 14, Foreground = fg },
                new TextBlock
                {
                    Text = label, FontSize = 14, FontWeight = FontWeights.SemiBold,
                    Foreground = fg
                })
        };
        // Only the pill sets a tooltip, which is where the Enter shortcut for answering is
        // mentioned.
        var button = new Button
        {
            Style = S("PlainButton"),
            Content = face,
            Cursor = Cursors.Hand,
            ToolTip = help,
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => onClick.Invoke();
        return button;
    }

    // =============================================================== Teclado de tonos

    // Popup Placement=Top contra el propio botón. Teclear con él abierto manda tonos.
    private void ToggleDtmf()
    {
        // Built on first use; after that the same popup and the same sent-digits text block are
        // reused for every open.
        _dtmf ??= BuildDtmf();
        // Debounce: el clic que acaba de cerrar el popup no debe volver a abrirlo.
        if (!_dtmf.IsOpen && (DateTime.Now - _dtmfClosedAt).TotalMilliseconds < 250) return;
        // The popup has StaysOpen false, so a click outside it (including one on the keypad
        // button) closes it first and sets _dtmfClosedAt; a toggle within 250 ms of that is
        // ignored by the check above.
        _dtmf.IsOpen = !_dtmf.IsOpen;
        // Each opening resets the sent-digits line to its prompt, so SendTone starts a fresh
        // sequence.
        if (_dtmf.IsOpen && _dtmfSent != null) _dtmfSent.Text = "Pulsa las teclas o escribe las cifras";
        Render();
    }

    private void SendTone(string digit)
    {
        // The tone is sent before the display check, so a digit still goes out even if the popup
        // has not been built.
        _sip.SendDTMF(digit);
        if (_dtmfSent == null) return;
        // The first digit after the prompt replaces it, and later ones are appended: the prompt
        // then "1" shows "1", and then "2" shows "12".
        _dtmfSent.Text = _dtmfSent.Text.StartsWith("Pulsa", StringComparison.Ordinal) ? digit : _dtmfSent.Text + digit;
    }

    private Popup BuildDtmf()
    {
        var grid = new StackPanel();
        _dtmfSent = new TextBlock
        {
            FontSize = 12, Foreground = AppTheme.Brush(Colors.White, 0.7),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 6)
        };
        grid.Children.Add(_dtmfSent);
        // Four rows of three keys make the usual phone keypad layout, with * and # on either side
        // of 0.
        foreach (var row in new[] { new[] { "1", "2", "3" }, new[] { "4", "5", "6" }, new[] { "7", "8", "9" }, new[] { "*", "0", "#" } })
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            foreach (var key in row)
            {
                var chip = new Border
                {
                    Width = 54, Height = 40, CornerRadius = new CornerRadius(8),
                    Margin = new Thickness(4, 0, 4, 0),
                    Background = AppTheme.Brush(Colors.White, 0.12),
                    Child = new TextBlock
                    {
                        Text = key, FontSize = 18, Foreground = Brushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                    }
                };
                var button = new Button { Style = S("PlainButton"), Content = chip, Cursor = Cursors.Hand };
                AutomationProperties.SetName(button, "Tono " + key);
                var digit = key;
                button.Click += (_, _) => SendTone(digit);
                line.Children.Add(button);
            }
            grid.Children.Add(line);
        }

        // It opens above its PlacementTarget with an 8 px gap, and it closes itself on outside
        // clicks because StaysOpen is false.
        var popup = new Popup
        {
            Placement = PlacementMode.Top, StaysOpen = false, AllowsTransparency = true,
            VerticalOffset = -8,
        };
        popup.Child = new Border
        {
            Background = AppTheme.CallPanelBackgroundBrush, CornerRadius = new CornerRadius(12), Padding = new Thickness(12),
            Child = grid,
            Effect = new DropShadowEffect { BlurRadius = 20, ShadowDepth = 4, Direction = 270, Opacity = 0.35 }
        };
        // Records when the popup closed for the toggle's 250 ms check and redraws so the keypad
        // button loses its highlight.
        popup.Closed += (_, _) => { _dtmfClosedAt = DateTime.Now; Render(); };
        return popup;
    }

    // =============================================================== Transferir (sheet)

    // Hoja modal con el selector de destino (`Sheet.Show`). Se cierra al transferir con éxito
    // o, desde OnSipChanged, si cambia la llamada activa.
    private void OpenTransfer()
    {
        var sheet = new StackPanel { Width = 400, Margin = new Thickness(24) };
        sheet.Children.Add(new TextBlock
        {
            Text = "Transferir llamada", Style = S("Title3"),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 20)
        });
        // The sheet is dismissed only when TransferCall reports success; if it fails, the sheet
        // stays open so another destination can be chosen.
        sheet.Children.Add(new TransferCallView(number =>
        {
            if (!_sip.TransferCall(number)) return;
            // Limpiar la referencia antes de cerrar la hoja.
            _transferSheet = null;
            Sheet.Dismiss(sheet, true);
        }));
        // Stores the sheet and the call it was opened for, which OnSipChanged compares to decide
        // whether a change of active call must close it.
        _transferSheet = sheet;
        _transferCallId = _sip.ActiveCall?.Id;
        Sheet.Show(sheet, 448, 0, null);
        _transferSheet = null;
    }
}
