/*
 * Shows the current SIP call and lets the user act on it: caller name, state, elapsed timer, and
 * buttons for answer, reject or hang up, mute, hold, a DTMF keypad and transfer. The view
 * subscribes to change notifications from the shared SIP manager, the contact matcher, the active
 * call and a clock only while loaded. It removes those subscriptions on unload. Every notification
 * funnels into Render, which rebuilds all visible text and button content from the manager's
 * current ActiveCall. A transfer picker sheet is tracked by the call id it was opened for, so it
 * can be closed when that call goes away.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MideVio.Components;
using MideVio.Core.Extensions;
using MideVio.Core.Operator;
using MideVio.Core.SIP;
using MideVio.Models;
using MideVio.Theme;

namespace MideVio.Features.Calls
{
    /// <summary>
    /// Call controls + DTMF keypad. Mute/hold are driven by real SIPManager
    /// calls; answer / reject / hang-up / transfer.
    /// </summary>
    public partial class ActiveCallView : UserControl
    {
        /// <summary>
        /// Icon colour for action buttons in their active (filled white) state, so the glyph stays
        /// visible against the white circle.
        /// </summary>
        private static readonly Color Dark = AppTheme.Hex("2D3436");

        private readonly SIPManager _sipManager = SIPManager.Shared;
        private readonly ContactMatcher _contactMatcher = ContactMatcher.Shared;

        /// <summary>
        /// The call whose PropertyChanged is currently hooked; kept so Observe can unhook it before
        /// switching to a new call.
        /// </summary>
        private ActiveCall _observed;
        private Window _window;
        /// <summary>
        /// The open transfer picker and the id of the call it was opened for; OnSipChanged compares
        /// that id with the current call to decide whether the picker must close.
        /// </summary>
        private FrameworkElement _transferSheet;
        private Guid? _transferCallId;

        public ActiveCallView()
        {
            InitializeComponent();
            BuildDtmf();

            // Subscriptions are made on Loaded and mirrored on Unloaded, so a view that is removed
            // from the tree stops reacting to the shared singletons.
            Loaded += (_, _) =>
            {
                _sipManager.PropertyChanged += OnSipChanged;
                _contactMatcher.PropertyChanged += OnContactsChanged;
                Clock.Tick += OnTick;
                // The window is stored so that Unloaded detaches the same instance it attached to,
                // even if GetWindow would return something else by then.
                _window = Window.GetWindow(this);
                if (_window != null) _window.PreviewKeyDown += OnWindowKeyDown;
                Observe(_sipManager.ActiveCall);
                Render();
            };
            Unloaded += (_, _) =>
            {
                _sipManager.PropertyChanged -= OnSipChanged;
                _contactMatcher.PropertyChanged -= OnContactsChanged;
                Clock.Tick -= OnTick;
                if (_window != null) _window.PreviewKeyDown -= OnWindowKeyDown;
                Observe(null);
            };
        }

        private void OnSipChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change in the pending-incoming flag alters the header and buttons but not the call
            // itself, so it only re-renders.
            if (e.PropertyName == "IncomingCallPending") Render();
            if (e.PropertyName != "ActiveCall") return;
            // A call that went away while the transfer target picker was
            // open took the DataContext with it — close the picker
            // instead of leaving it sitting on top of a Render()-blanked
            // panel.
            if (_transferSheet != null
                && _sipManager.ActiveCall?.Id != _transferCallId)
            {
                // The field is cleared before Dismiss so any later ActiveCall change finds no open
                // picker and does not dismiss it a second time.
                var closing = _transferSheet;
                _transferSheet = null;
                Sheet.Dismiss(closing);
            }
            // Rebinding to the new call (or to null) keeps per-call changes such as mute and hold
            // flowing into Render.
            Observe(_sipManager.ActiveCall);
            Render();
        }

        private void OnContactsChanged(object sender, PropertyChangedEventArgs e)
        {
            // The render is queued on the control's Dispatcher rather than run inline, so UI
            // elements are touched on the UI thread whatever thread raised the change.
            if (e.PropertyName == nameof(ContactMatcher.ResolvedNames)) Dispatcher.BeginInvoke(new Action(Render));
        }

        /// <summary>
        /// Passing null only detaches. Unhooking first means a call is never subscribed twice and
        /// an old call never keeps triggering renders.
        /// </summary>
        private void Observe(ActiveCall call)
        {
            if (_observed != null) _observed.PropertyChanged -= OnCallChanged;
            _observed = call;
            if (_observed != null) _observed.PropertyChanged += OnCallChanged;
        }

        private void OnCallChanged(object sender, PropertyChangedEventArgs e) => Render();
        private void OnTick() => UpdateTimer();

        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            var call = _sipManager.ActiveCall;
            // Keys are ignored when there is no call or when this view's window is not the active
            // one.
            if (call == null || Window.GetWindow(this)?.IsActive != true) return;
            // Enter answers only a ringing inbound call, and not while a text box has focus, so
            // pressing Enter in an input field never picks up the call.
            if (e.Key == Key.Enter && IsRingingIncoming && !(Keyboard.FocusedElement is TextBoxBase))
            {
                ActivityLogManager.Shared.Log("Usuario contestó la llamada (Intro)", LogLevel.Info, "CALL");
                _sipManager.AnswerCall();
                e.Handled = true;
            }
        }

        private void Render()
        {
            var call = _sipManager.ActiveCall;
            // A null call (no call at all) falls through to the generic phone icon.
            DirectionIcon.Symbol = call?.Direction switch
            {
                CallDirection.Inbound => "phone.arrow.down.left",
                CallDirection.Outbound => "phone.arrow.up.right",
                _ => "phone.fill"
            };
            // Contacts name outranks both the extension directory and the
            // carrier's caller ID — see ContactMatcher.
            CallerName.Text = ResolvedCallerName(call);
            CallerNumber.Text = call?.RemoteNumber ?? "";
            CallerNumber.Visibility = call != null ? Visibility.Visible : Visibility.Collapsed;
            // Unlisted states and a null call leave the state line empty.
            StateText.Text = call?.State switch
            {
                ActiveCallState.Connecting => "Conectando...",
                ActiveCallState.Ringing => "Llamando...",
                ActiveCallState.Active => "En llamada",
                ActiveCallState.OnHold => "En espera",
                ActiveCallState.Ended => "Llamada finalizada",
                _ => ""
            };
            UpdateTimer();

            bool ringingIncoming = IsRingingIncoming;
            HeaderText.Text = ringingIncoming ? "Llamada entrante" : "Llamada activa";
            AnswerButton.Visibility = ringingIncoming ? Visibility.Visible : Visibility.Collapsed;
            HangupButton.ToolTip = ringingIncoming ? "Rechazar" : "Colgar";
            AutomationProperties.SetName(HangupButton, ringingIncoming ? "Rechazar llamada" : "Colgar");
            // Hide both the controls panel and the DTMF keypad while an
            // incoming call is ringing.
            if (ringingIncoming)
            {
                DtmfSection.Visibility = Visibility.Collapsed;
                ActionsSection.Visibility = Visibility.Collapsed;
            }
            else if (DtmfSection.Visibility != Visibility.Visible)
            {
                // Show the controls panel unless the keypad is already visible.
                ActionsSection.Visibility = Visibility.Visible;
            }

            // The mute and hold buttons are rebuilt on every render so their icon, label and
            // filled look follow the call's current flags.
            MuteButton.Content = ActionContent(call?.IsMuted == true ? "mic.slash.fill" : "mic.fill", "Silenciar", call?.IsMuted ?? false);
            KeypadButton.Content = ActionContent("number", "Teclado", false);
            bool onHold = call?.IsOnHold ?? false;
            HoldButton.Content = ActionContent(onHold ? "play.fill" : "pause.fill", onHold ? "Reanudar" : "Retener", onHold);
            AutomationProperties.SetName(HoldButton, onHold ? "Reanudar" : "Retener");
            TransferButton.Content = ActionContent("arrow.left.arrow.right", "Transferir", false);
            SpeakerButton.Visibility = Visibility.Collapsed;
            TransferButton.Margin = new Thickness(0);
        }

        /// <summary>
        /// Name precedence: contact name, then the name sent with the call, then a non-empty
        /// extension directory name, then DisplayName. With no call the text is "Desconocido".
        /// </summary>
        private string ResolvedCallerName(ActiveCall call) =>
            call == null ? "Desconocido" :
            _contactMatcher.ResolvedName(call.RemoteNumber) ?? call.RemoteName ?? (OperatorService.Shared.Ext(call.RemoteNumber)?.Name is { Length: > 0 } extName ? extName : null) ?? call.DisplayName;

        private void UpdateTimer()
        {
            var call = _sipManager.ActiveCall;
            bool visible = call?.State is ActiveCallState.Active or ActiveCallState.OnHold;
            TimerText.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // The timer shows only for Active or OnHold calls with a start time. Otherwise it is
            // hidden and reset to 00:00.
            if (!visible || call?.StartTime is not { } start)
            {
                TimerText.Text = "00:00";
                return;
            }
            // Negative spans are clamped to zero. For example, 3725 s gives h=1, m=2, s=5 and
            // shows "1:02:05", while 125 s has h=0 and shows "02:05".
            var elapsed = Math.Max(0, (int)(DateTime.Now - start).TotalSeconds);
            int h = elapsed / 3600, m = elapsed % 3600 / 60, s = elapsed % 60;
            TimerText.Text = h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m:00}:{s:00}";
        }

        /// <summary>
        /// Builds a 46×46 round button with a caption underneath. The active flag inverts the look
        /// to a white circle with a dark icon instead of a translucent circle with a white icon.
        /// </summary>
        private static StackPanel ActionContent(string icon, string label, bool active)
        {
            var button = new Grid { Width = 46, Height = 46 };
            button.Children.Add(new System.Windows.Shapes.Ellipse { Fill = active ? Brushes.White : AppTheme.Brush(Colors.White, 0.1) });
            button.Children.Add(new SfIcon { Symbol = icon, FontSize = 16, Foreground = active ? AppTheme.Brush(Dark) : Brushes.White });
            return new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    button,
                    new TextBlock { Text = label, Style = (Style)Application.Current.FindResource("Caption2"), Foreground = AppTheme.Brush(Colors.White, 0.6), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) }
                }
            };
        }

        private void BuildDtmf()
        {
            // Standard telephone layout: four rows of three keys, each row becoming a centred
            // horizontal panel inside DtmfRows.
            string[][] rows = [["1", "2", "3"], ["4", "5", "6"], ["7", "8", "9"], ["*", "0", "#"]];
            foreach (var keys in rows)
            {
                var stack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
                for (int i = 0; i < keys.Length; i++)
                {
                    // The digit is copied into a per-iteration local, so each Click closure sends
                    // its own key rather than a shared loop value.
                    string digit = keys[i];
                    var circle = new Border
                    {
                        Width = 50,
                        Height = 40,
                        CornerRadius = new CornerRadius(8),
                        Background = AppTheme.Brush(Colors.White, 0.1),
                        Child = new TextBlock { Text = digit, FontFamily = AppTypography.Rounded, FontWeight = FontWeights.Light, FontSize = 18, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                    };
                    // Only the first key in a row has no left margin; each later key is spaced 12
                    // from its neighbour.
                    var button = new Button { Style = (Style)FindResource("PlainButton"), Content = circle, Margin = new Thickness(i == 0 ? 0 : 12, 0, 0, 0) };
                    button.Click += (_, _) =>
                    {
                        _sipManager.SendDTMF(digit);
                    };
                    stack.Children.Add(button);
                }
                DtmfRows.Children.Add(stack);
            }
        }

        private void Mute_Click(object sender, RoutedEventArgs e) => _sipManager.ToggleMute();
        private void Hold_Click(object sender, RoutedEventArgs e) => _sipManager.ToggleHold();
        private void Keypad_Click(object sender, RoutedEventArgs e)
        {
            ActionsSection.Visibility = Visibility.Collapsed;
            DtmfSection.Visibility = Visibility.Visible;
        }
        private void CloseDtmf_Click(object sender, RoutedEventArgs e)
        {
            DtmfSection.Visibility = Visibility.Collapsed;
            ActionsSection.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Both conditions are required: a pending-incoming flag alone, or an inbound call that has
        /// already been answered, does not count as ringing.
        /// </summary>
        private bool IsRingingIncoming => _sipManager.IncomingCallPending && _sipManager.ActiveCall?.Direction == CallDirection.Inbound;

        private void Hangup_Click(object sender, RoutedEventArgs e)
        {
            // The same button rejects a ringing inbound call and hangs up any other call, matching
            // the tooltip and automation name set in Render.
            if (IsRingingIncoming) _sipManager.RejectCall(); else _sipManager.HangupCall();
        }

        private void Answer_Click(object sender, RoutedEventArgs e)
        {
            // Guards against a stale click after the call has stopped ringing.
            if (!IsRingingIncoming) return;
            ActivityLogManager.Shared.Log("Usuario contestó la llamada (panel)", LogLevel.Info, "CALL");
            _sipManager.AnswerCall();
        }

        private void Transfer_Click(object sender, RoutedEventArgs e)
        {
            // Pick the transfer target in a sheet; a successful transfer
            // closes it.
            var sheet = new StackPanel { Width = 300, Margin = new Thickness(24) };
            sheet.Children.Add(new TextBlock { Text = "Transferir llamada", Style = (Style)FindResource("Title3"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 20) });
            sheet.Children.Add(new TransferCallView(number =>
            {
                // When TransferCall returns false the sheet stays open, so the user can pick
                // another target.
                if (!_sipManager.TransferCall(number)) return;
                // Clearing the field first stops OnSipChanged, which fires as the call leaves,
                // from dismissing this sheet again.
                _transferSheet = null; // transfer completed, not an external close
                Sheet.Dismiss(sheet, true);
            }));
            _transferSheet = sheet;
            // Records which call the picker belongs to; a null id (no call) makes any later call
            // change close the picker.
            _transferCallId = _sipManager.ActiveCall?.Id;
            Sheet.Show(sheet, 348, 0);
            // Cleared once Show returns so a stale reference is not compared against later calls.
            _transferSheet = null;
        }
    }
}
