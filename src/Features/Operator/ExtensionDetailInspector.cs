/*
 * Builds the right-hand WPF inspector panel for one extension: a fixed header, then a scrolling
 * column with a status card and live-call controls, a copilot view while talking, action tiles, a
 * custom-group picker, the operator note and the call history. Render joins the extension's
 * visible fields, layout-store state and the armed confirm key into a signature string, and
 * rebuilds the header and both volatile panels only when that string differs from the last one.
 * Clearing _signature forces the next Render to rebuild. Update swaps the extension DTO and
 * reloads the note and history only when the number changes. Tick refreshes the call timer that
 * the latest CallBlock created. Irreversible actions use an arm-then-confirm button that disarms
 * itself after four seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Threading;
using WpfButton = System.Windows.Controls.Button;
using MideVio.Components;
using MideVio.Models.Operator;
using MideVio.Core.Operator;
using MideVio.Core.Extensions;
using MideVio.Theme;
using MideVio.Models;

namespace MideVio.Features.Operator
{
    // Inspector (derecho) de una extensión. Estado, acción en curso y supervisión arriba;
    // nota + historial abajo.
    internal sealed class ExtensionDetailInspector : Border
    {
        /// <summary>
        /// Call control, transfer targets and history loading all go through this shared service
        /// instance.
        /// </summary>
        private readonly OperatorService _service = OperatorService.Shared;
        /// <summary>
        /// Per-extension note, favourite flag and custom group live here; the last two are also
        /// part of the render signature.
        /// </summary>
        private readonly OperatorLayoutStore _layoutStore = OperatorLayoutStore.Shared;
        private readonly Action _onClose;
        /// <summary>
        /// Replaced by LoadExt. Click lambdas that read Ext.Number read it when clicked, not when
        /// the control was built.
        /// </summary>
        public OperatorExtensionDTO Ext { get; private set; }

        private readonly Border _header = new Border { Padding = new Thickness(16), Background = AppTheme.SurfaceBrush };
        /// <summary>
        /// Rebuilt on every signature change; it holds the status card and, while talking, the
        /// copilot host.
        /// </summary>
        private readonly StackPanel _volatile = new StackPanel();
        /// <summary>
        /// Kept across renders so a CopilotView for the same call id survives rebuilds instead of
        /// being recreated.
        /// </summary>
        private readonly Border _copilotHost = new Border();
        private readonly StackPanel _volatileBottom = new StackPanel();
        private readonly TextBox _note = new TextBox();
        private readonly StackPanel _history = new StackPanel();
        /// <summary>
        /// Last rendered signature. A built signature joins fifteen values with "|", so it is never
        /// empty; setting this to "" therefore always forces the next Render to rebuild.
        /// </summary>
        private string _signature = "";
        /// <summary>
        /// Set by CallBlock for a held or talking call, and null otherwise, so Tick does nothing
        /// when there is no running timer.
        /// </summary>
        private TextBlock _callTimer;
        private DateTime? _callTimerStart;
        /// <summary>
        /// True only while LoadExt loads a stored note, so the TextChanged handler does not write
        /// that note straight back.
        /// </summary>
        private bool _suppressNote;
        /// <summary>
        /// Key of the confirm button currently armed, such as "hangup:" plus the call id. It is
        /// part of the signature, so arming and disarming rebuild the button.
        /// </summary>
        private string _armed;
        private DispatcherTimer _disarmTimer;
        private DateTime _armedAt;
        /// <summary>
        /// Arming a key replaces any earlier armed key and restarts the countdown. The forced
        /// Render swaps the button to its confirm face.
        /// </summary>
        private void Arm(string key)
        {
            _armed = key;
            _armedAt = DateTime.Now;
            _signature = "";
            Render();
            _disarmTimer?.Stop();
            _disarmTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            // The tick stops its own timer, so it fires once. After 4 s it clears the key and
            // rerenders, which returns the button to its normal face.
            _disarmTimer.Tick += (_, _) => { _disarmTimer?.Stop(); _armed = null; _signature = ""; Render(); };
            _disarmTimer.Start();
        }
        /// <summary>
        /// Unlike the timer tick, this does not call Render. Clearing _signature only guarantees
        /// that the next Render call rebuilds.
        /// </summary>
        private void Disarm() { _disarmTimer?.Stop(); _armed = null; _signature = ""; }

        private Color Accent => AppTheme.Hex(Ext.EffectivePresence.ColorHex());

        /// <summary>
        /// Starts true, so the first RenderHistory shows the spinner rather than "Sin llamadas
        /// registradas".
        /// </summary>
        private List<CallRecord> _historyItems = new List<CallRecord>();
        private bool _loadingHistory = true;

        /// <summary>
        /// Builds the fixed layout once. From here on, only the header child, the two volatile
        /// panels and the history panel are replaced.
        /// </summary>
        public ExtensionDetailInspector(OperatorExtensionDTO ext, Action onClose)
        {
            Ext = ext;
            _onClose = onClose;
            Background = AppTheme.SurfaceBrush;

            _note.Style = OpUI.S("PlainTextBox");
            _note.FontSize = 14;
            _note.TextWrapping = TextWrapping.Wrap;
            _note.AcceptsReturn = true;
            _note.MaxLines = 3;
            _note.VerticalContentAlignment = VerticalAlignment.Top;
            Mac.SetPlaceholder(_note, "p. ej. comiendo hasta las 15:00…");
            // The note is stored under whichever extension is shown when the text changes, so
            // typing always saves to the current Ext.Number.
            _note.TextChanged += (_, _) => { if (!_suppressNote) _layoutStore.SetNote(_note.Text, Ext.Number); };

            var noteSection = OpUI.V(6,
                OpUI.T("NOTA DEL OPERADOR", "SectionCaps"),
                OpUI.Box(_note, AppTheme.SurfaceSecondaryBrush, 9, new Thickness(10)));

            var content = new StackPanel { Margin = new Thickness(16) };
            content.Children.Add(_volatile);
            _volatileBottom.Margin = new Thickness(0, 16, 0, 0);
            content.Children.Add(_volatileBottom);
            noteSection.Margin = new Thickness(0, 16, 0, 0);
            content.Children.Add(noteSection);
            _history.Margin = new Thickness(0, 16, 0, 0);
            content.Children.Add(_history);

            // The DockPanel docks the header at the top, and the ScrollViewer, as the last child,
            // fills the rest. The header stays put while the content below it scrolls.
            var column = new DockPanel();
            var headerColumn = new StackPanel { Children = { _header, OpUI.Divider() } };
            DockPanel.SetDock(headerColumn, Dock.Top);
            column.Children.Add(headerColumn);
            column.Children.Add(new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = content,
            });
            Child = column;

            // Ext already equals ext at this point, so reloadHistory: true is what makes LoadExt
            // load the note and history on first show.
            LoadExt(ext, reloadHistory: true);
        }

        /// <summary>
        /// An update for the same number only rerenders, and the history list is kept. A different
        /// number reloads the note and the history.
        /// </summary>
        public void Update(OperatorExtensionDTO ext)
        {
            bool clearDraftFirst = ext.Number != Ext.Number;
            LoadExt(ext, reloadHistory: clearDraftFirst);
        }

        public void Tick()
        {
            if (_callTimer != null) _callTimer.Text = Formatting.Elapsed(_callTimerStart, DateTime.Now);
        }

        private void LoadExt(OperatorExtensionDTO ext, bool reloadHistory)
        {
            // The number comparison alone is false in the constructor, because Ext was just set to
            // ext, so a requested reload also counts as a change.
            bool changedNumber = ext.Number != Ext.Number || reloadHistory;
            Ext = ext;
            if (changedNumber)
            {
                // Assigning Text raises TextChanged; the flag keeps that handler from storing the
                // loaded note again.
                _suppressNote = true;
                _note.Text = _layoutStore.Note(ext.Number);
                _suppressNote = false;
                _signature = "";
            }
            Render();
            // ReloadHistory is async void, so this returns after the spinner is shown and the list
            // fills in later.
            if (reloadHistory) ReloadHistory();
        }

        /// <summary>
        /// Forces a rebuild even when none of the layout-store values in the signature changed.
        /// </summary>
        public void LayoutChanged()
        {
            _signature = "";
            Render();
        }

        private void Render()
        {
            var call = Ext.CurrentCall;
            // string.Join treats null items as empty. With no call, the five call fields become
            // empty segments, and the same holds for an unassigned group and no armed key. The
            // elapsed call time is not included; Tick updates it in place.
            var signature = string.Join("|",
                Ext.Number, Ext.Name, Ext.DisplayDepartment, Ext.EffectivePresence, Ext.Dnd, Ext.IsRinging,
                call?.Id, call?.State, call?.DisplayPeer, call?.Direction, call?.StartedAt,
                _layoutStore.IsFavorite(Ext.Number), _layoutStore.CustomGroup(Ext.Number),
                string.Join(",", _layoutStore.CustomGroupNames), _armed);
            // An unchanged signature leaves the existing controls in place, including any focused
            // element and the CopilotView.
            if (signature == _signature) return;
            _signature = signature;
            // FocusKeeper.Remember runs before any children are replaced, and its returned
            // delegate runs once the rebuild is done.
            var restoreFocus = FocusKeeper.Remember(this);
            _header.Child = Header();
            _volatile.Children.Clear();
            _volatile.Children.Add(StatusCard());
            // The copilot is shown only in the Talking state. A held or ringing call clears the
            // host, so resuming a call later creates a new CopilotView.
            if (call != null && call.State == LiveCallState.Talking)
            {
                // A new view is created only when the call id differs. A transfer picked in the
                // copilot is a blind transfer of the call captured here.
                if (!(_copilotHost.Child is CopilotView cv) || cv.CallId != call.Id)
                {
                    var c = call;
                    _copilotHost.Child = new CopilotView(call.Id, number =>
                        _service.Transfer(c, number, TransferType.Blind));
                }
                _copilotHost.Margin = new Thickness(0, 16, 0, 0);
                _volatile.Children.Add(_copilotHost);
            }
            else
            {
                _copilotHost.Child = null;
            }
            // The quick-action tiles and the group picker are rebuilt together so they reflect the
            // favourite and group values read for the signature.
            _volatileBottom.Children.Clear();
            _volatileBottom.Children.Add(QuickActions());
            var group = GroupSection();
            group.Margin = new Thickness(0, 16, 0, 0);
            _volatileBottom.Children.Add(group);
            restoreFocus();
        }

        // ---- Cabecera ----

        private static T Id<T>(T e, string id) where T : DependencyObject
        { AutomationProperties.SetAutomationId(e, id); return e; }

        /// <summary>
        /// The avatar grid layers a 15 px presence dot over the bottom-right of the 52 px
        /// AvatarView. The surface-coloured stroke separates the dot from the picture.
        /// </summary>
        private FrameworkElement Header()
        {
            var accent = Accent;
            var avatar = new Grid { Width = 52, Height = 52 };
            avatar.Children.Add(new AvatarView
            {
                NameText = Ext.Name,
                ImageUrl = Ext.AvatarUrl,
                Size = 52,
                BackgroundColor = accent,
            });
            avatar.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 15, Height = 15, Fill = AppTheme.Brush(accent), Stroke = AppTheme.SurfaceBrush, StrokeThickness = 2.5,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            });
            var id = OpUI.V(2,
                OpUI.T(Ext.Name, "Title3"),
                OpUI.T("Ext. " + Ext.ShortNumber + " · " + Ext.DisplayDepartment, "Caption1", AppTheme.TextSecondaryBrush));
            // Closing is delegated to the owner through the callback given to the constructor.
            var close = OpUI.Plain(OpUI.I("xmark.circle.fill", 18, AppTheme.TextTertiaryBrush), _onClose, "Cerrar");
            return OpUI.Row(12, new UIElement[] { avatar, id }, close);
        }

        // ---- Estado ----

        private FrameworkElement StatusCard()
        {
            var accent = Accent;
            var accentBrush = AppTheme.Brush(accent);
            var stack = new StackPanel();
            // The "No molestar" badge is passed as the row's trailing element only when Dnd is
            // set, and null otherwise.
            stack.Children.Add(OpUI.Row(8,
                new UIElement[] { OpUI.I(Ext.EffectivePresence.SfSymbol(), 15, accentBrush), OpUI.T(Ext.EffectivePresence.Label(), "Headline") },
                Ext.Dnd ? new StatusBadgeView
                {
                    Text = "No molestar",
                    Color = AppTheme.Hex(PresenceState.Dnd.ColorHex()),
                } : null));
            // The field is reset before building so a stale TextBlock from the previous render is
            // not updated by Tick; CallBlock sets it again when the call has a timer.
            _callTimer = null;
            var call = Ext.CurrentCall;
            if (call != null)
            {
                var divider = OpUI.Divider();
                divider.Margin = new Thickness(0, 10, 0, 0);
                stack.Children.Add(divider);
                var block = CallBlock(call, accent, accentBrush);
                block.Margin = new Thickness(0, 10, 0, 0);
                stack.Children.Add(block);
            }
            return new Border
            {
                Child = stack,
                Padding = new Thickness(14),
                CornerRadius = new CornerRadius(12),
                Background = AppTheme.Brush(accent, 0.06),
                BorderBrush = AppTheme.Brush(accent, 0.2),
                BorderThickness = new Thickness(1),
            };
        }

        /// <summary>
        /// Stacks the peer row, the hold/park/hangup buttons, the transfer menu and, while talking,
        /// the supervision buttons. Each action receives the LiveCall object captured at render
        /// time.
        /// </summary>
        private FrameworkElement CallBlock(LiveCall call, Color accent, Brush accentBrush)
        {
            var stack = new StackPanel();
            var dir = call.Direction.Icon();
            var peer = OpUI.V(1,
                OpUI.T(call.DisplayPeer, "Subheadline"),
                OpUI.T(call.State == LiveCallState.Held ? "En espera" : call.State == LiveCallState.Ringing ? "Sonando" : "En conversación", "Caption2", AppTheme.TextSecondaryBrush));
            UIElement timer = null;
            // Ringing calls get no timer. Otherwise the start time is stored so that Tick computes
            // elapsed time from the same StartedAt value as this initial text.
            if (call.State != LiveCallState.Ringing)
            {
                _callTimerStart = call.StartedAt;
                _callTimer = new TextBlock
                {
                    Style = OpUI.S("CallTimer"), Foreground = accentBrush,
                    Text = Formatting.Elapsed(call.StartedAt, DateTime.Now),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                timer = _callTimer;
            }
            stack.Children.Add(OpUI.Row(8,
                new UIElement[] { OpUI.I(dir, 12, accentBrush), peer },
                timer));

            var grid = new UniformGrid3();
            // One slot toggles between resume and hold depending on state, and keeps the same
            // automation id in both cases.
            if (call.State == LiveCallState.Held)
                grid.Children.Add(Id(ControlButton("Reanudar", "play.fill", AppTheme.Success, () => _service.Resume(call)), "ficha:retener"));
            else
                grid.Children.Add(Id(ControlButton("Retener", "pause.fill", AppTheme.Warning, () => _service.Hold(call)), "ficha:retener"));
            grid.Children.Add(Id(ControlButton("Aparcar", "parkingsign", AppTheme.Info, () => _service.Park(call)), "ficha:aparcar"));
            // The key includes the call id, so arming is per call. When a new call arrives, the
            // old armed key no longer matches and the button shows its normal face.
            grid.Children.Add(ConfirmButton("Colgar", "Confirmar", "phone.down.fill", AppTheme.Error, "hangup:" + call.Id, () => _service.Hangup(call), "Colgar la llamada de " + Ext.Name));
            grid.Margin = new Thickness(-4, 10, -4, 0);
            stack.Children.Add(grid);

            var transfer = TransferMenu(call);
            transfer.Margin = new Thickness(0, 10, 0, 0);
            stack.Children.Add(transfer);

            // Supervision acts on the extension number, not the call. Only barge, which joins the
            // call audibly, asks for confirmation.
            if (call.State == LiveCallState.Talking)
            {
                var monitor = new UniformGrid3();
                monitor.Children.Add(ControlButton("Escuchar", SupervisorMode.Listen.SfSymbol(), AppTheme.AccentOrange,
                    () => _service.Monitor(Ext.Number, SupervisorMode.Listen)));
                monitor.Children.Add(ControlButton("Susurrar", SupervisorMode.Whisper.SfSymbol(), AppTheme.AccentOrange,
                    () => _service.Monitor(Ext.Number, SupervisorMode.Whisper)));
                monitor.Children.Add(ConfirmButton("Irrumpir", "Confirmar", SupervisorMode.Barge.SfSymbol(), AppTheme.AccentOrange, "barge:" + call.Id,
                    () => _service.Monitor(Ext.Number, SupervisorMode.Barge), "Irrumpir en la llamada de " + Ext.Name));
                monitor.Margin = new Thickness(-4, 10, -4, 0);
                stack.Children.Add(OpUI.T("SUPERVISAR (sonará tu teléfono)", "SectionCaps"));
                (stack.Children[^1] as FrameworkElement).Margin = new Thickness(0, 14, 0, 0);
                stack.Children.Add(monitor);
            }
            return stack;
        }

        // Dos toques: cualquier acción que no se pueda deshacer pide confirmación.
        private FrameworkElement ConfirmButton(string title, string confirmTitle, string icon, Color color,
            string key, Func<Task> action, string automationName)
        {
            // The armed face is a solid button in the action colour with white text. The unarmed
            // face is a normal ControlButton whose press only arms the key.
            FrameworkElement button;
            if (_armed == key)
            {
                var content = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children = { OpUI.I(icon, 13, Brushes.White) },
                };
                var label = OpUI.T(confirmTitle, "Caption2", Brushes.White, FontWeights.SemiBold);
                label.Margin = new Thickness(0, 3, 0, 0);
                label.HorizontalAlignment = HorizontalAlignment.Center;
                content.Children.Add(label);
                var box = OpUI.Box(content, AppTheme.Brush(color), 9, new Thickness(0, 8, 0, 8));
                box.Margin = new Thickness(4, 0, 4, 0);
                button = Stretch(OpUI.Plain(box, () =>
                {
                    // Anti-accidente: la confirmación tarda medio segundo en abrirse.
                    if ((DateTime.Now - _armedAt).TotalMilliseconds < 500) return;
                    Disarm();
                    // The action's task is started and not awaited.
                    _ = action();
                }, "Pulsa otra vez para " + title.ToLowerInvariant()));
                AutomationProperties.SetName(button, "Confirmar: " + automationName.ToLowerInvariant());
            }
            else
            {
                // Arming returns a completed task so it fits ControlButton's Func<Task> parameter.
                button = ControlButton(title, icon, color, () => { Arm(key); return Task.CompletedTask; });
                button.ToolTip = automationName + " (pide confirmación)";
                // This overrides the title that ControlButton set as the automation name.
                AutomationProperties.SetName(button, automationName);
            }
            // The automation id is built from the title, so the same button keeps the same id in
            // both faces, for example "ficha:Colgar".
            return Id(button, "ficha:" + title);
        }

        private FrameworkElement TransferMenu(LiveCall call)
        {
            var label = MenuLabel("Transferir a…", "arrow.uturn.right", AppTheme.Primary);
            // The list of transfer targets is read inside the callback handed to MenuButton, not
            // when the inspector renders. An empty list shows a single disabled entry.
            return Stretch(OpUI.MenuButton(label, () =>
            {
                var menu = new ContextMenu();
                var targets = TransferTargets;
                if (targets.Count == 0)
                    menu.Items.Add(OpUI.Disabled("No hay extensiones disponibles"));
                else
                    foreach (var e in targets)
                    {
                        var t = e;
                        menu.Items.Add(OpUI.MI(t.Name + " · Ext. " + t.ShortNumber, t.EffectivePresence.SfSymbol(),
                            () => _service.Transfer(call, t.Number, TransferType.Blind)));
                    }
                return menu;
            }));
        }

        private static Border MenuLabel(string title, string icon, Color color)
        {
            var b = AppTheme.Brush(color);
            var label = OpUI.H(6, OpUI.I(icon, 11, b), OpUI.T(title, "Caption1", b, FontWeights.SemiBold));
            label.HorizontalAlignment = HorizontalAlignment.Center;
            return OpUI.Box(label, AppTheme.Brush(color, 0.10), 9, new Thickness(0, 8, 0, 8));
        }

        /// <summary>
        /// Returns the same button so calls can be chained around OpUI.Plain results.
        /// </summary>
        private static WpfButton Stretch(WpfButton b) { b.HorizontalAlignment = HorizontalAlignment.Stretch; b.HorizontalContentAlignment = HorizontalAlignment.Stretch; return b; }

        /// <summary>
        /// Excludes the shown extension and sorts by presence priority, then by name. Ordinal
        /// comparison puts uppercase first: at equal priority, "Zoe" sorts before "ana" because 'Z'
        /// (90) is less than 'a' (97).
        /// </summary>
        private List<OperatorExtensionDTO> TransferTargets =>
            _service.UserExtensions.Where(e => e.Number != Ext.Number)
                .OrderBy(e => e.EffectivePresence.SortPriority()).ThenBy(e => e.Name, StringComparer.Ordinal).ToList();

        /// <summary>
        /// Shows an icon over a caption, both in the given colour, on a background brush made from
        /// the same colour. The title becomes the automation name unless the caller overrides it.
        /// </summary>
        private static FrameworkElement ControlButton(string title, string icon, Color color, Func<Task> action)
        {
            var b = AppTheme.Brush(color);
            var content = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Children = { OpUI.I(icon, 13, b) },
            };
            var label = OpUI.T(title, "Caption2", b);
            label.Margin = new Thickness(0, 3, 0, 0);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            content.Children.Add(label);
            var box = OpUI.Box(content, AppTheme.Brush(color, 0.12), 9, new Thickness(0, 8, 0, 8));
            box.Margin = new Thickness(4, 0, 4, 0);
            var button = Stretch(OpUI.Plain(box, () => action()));
            AutomationProperties.SetName(button, title);
            return button;
        }

        // ---- Rejilla de acciones: tiles iguales con icono + texto ----

        private FrameworkElement QuickActions()
        {
            // With Rows = 1, the columns equal the number of tiles: three normally, or four when
            // Capturar is added while ringing. All tiles get equal width.
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1 };
            grid.Children.Add(ActionTile("Llamar", "phone.fill", AppTheme.Success, () => _service.Originate(Ext.Number)));
            if (Ext.IsRinging) grid.Children.Add(ActionTile("Capturar", "hand.raised.fill", AppTheme.Primary, () => _service.Pickup(Ext.Number)));
            // The DnD state is captured at render time, so a click requests the opposite of what
            // the tile shows.
            var dnd = Ext.Dnd;
            grid.Children.Add(Id(ActionTile(dnd ? "Quitar No molestar" : "No molestar", dnd ? "bell.fill" : "minus.circle.fill",
                AppTheme.Hex(PresenceState.Dnd.ColorHex()), () => _service.SetDND(Ext.Number, !dnd)), "ficha:dnd"));
            grid.Children.Add(Id(FavoriteTile(), "ficha:favorito"));
            return grid;
        }

        /// <summary>
        /// Builds a 38 px tinted circle with the icon and a caption under it. The action is
        /// synchronous, so async callers go through ActionTile.
        /// </summary>
        private static FrameworkElement Tile(string title, string icon, Color color, Action action)
        {
            var circle = new Border
            {
                Width = 38, Height = 38, CornerRadius = new CornerRadius(19),
                Background = AppTheme.Brush(color, 0.12),
                Child = OpUI.I(icon, 15, AppTheme.Brush(color)),
            };
            var content = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Children = { circle },
            };
            var caption = OpUI.T(title, "Caption2", AppTheme.TextSecondaryBrush);
            caption.HorizontalAlignment = HorizontalAlignment.Center;
            caption.Margin = new Thickness(0, 5, 0, 0);
            content.Children.Add(caption);
            var button = OpUI.Plain(content, action);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.Margin = new Thickness(4, 0, 4, 0);
            AutomationProperties.SetName(button, title);
            return button;
        }

        /// <summary>
        /// Adapts an async action to Tile's Action by starting the task and discarding it.
        /// </summary>
        private static FrameworkElement ActionTile(string title, string icon, Color color, Func<Task> action)
            => Tile(title, icon, color, () => _ = action());

        /// <summary>
        /// The favourite flag is part of the signature, so the caption and star switch on the next
        /// Render.
        /// </summary>
        private FrameworkElement FavoriteTile()
        {
            var fav = _layoutStore.IsFavorite(Ext.Number);
            return Tile(fav ? "Quitar" : "Favorito", fav ? "star.fill" : "star", AppTheme.Warning,
                () => _layoutStore.ToggleFavorite(Ext.Number));
        }

        // ---- Grupo propio ----

        private FrameworkElement GroupSection()
        {
            // A null group shows "Sin grupo". The value is captured, so the checkmark and the
            // remove item reflect the state at render time.
            var current = _layoutStore.CustomGroup(Ext.Number);
            var label = OpUI.Box(
                OpUI.Row(8,
                    new UIElement[]
                    {
                        OpUI.I("folder", 13, AppTheme.TextSecondaryBrush),
                        OpUI.T(current ?? "Sin grupo", "Body"),
                    },
                    OpUI.I("chevron.up.chevron.down", 10, AppTheme.TextTertiaryBrush)),
                AppTheme.SurfaceSecondaryBrush, 9, new Thickness(10));
            var button = Stretch(OpUI.MenuButton(label, () =>
            {
                var menu = new ContextMenu();
                var names = _layoutStore.CustomGroupNames;
                foreach (var gname in names)
                {
                    var name = gname;
                    // The current group is marked with a checkmark. Picking it calls
                    // SetCustomGroup again with the same name.
                    menu.Items.Add(OpUI.MI(name, current == name ? "checkmark" : "folder", () => _layoutStore.SetCustomGroup(name, Ext.Number)));
                }
                // The separator appears only when there are existing groups to set apart from
                // "Nuevo grupo…".
                if (names.Count > 0) menu.Items.Add(new Separator());
                // The prompt's callback receives the entered name and assigns the extension to it.
                menu.Items.Add(OpUI.MI("Nuevo grupo…", "folder.badge.plus", () => MacAlert.Prompt(
                    "Nuevo grupo propio", "Nombre del grupo", "Crear", "", f => _layoutStore.SetCustomGroup(f, Ext.Number))));
                if (current != null)
                {
                    menu.Items.Add(new Separator());
                    // Passing null removes the extension from its group; this entry appears only
                    // when a group is assigned.
                    menu.Items.Add(OpUI.MI("Quitar del grupo", "folder.badge.minus", () => _layoutStore.SetCustomGroup(null, Ext.Number), true));
                }
                return menu;
            }));
            return OpUI.V(6, OpUI.T("GRUPO PROPIO", "SectionCaps"), button);
        }

        // ---- Historial ----

        private static readonly System.Globalization.CultureInfo Es = System.Globalization.CultureInfo.GetCultureInfo("es-ES");

        /// <summary>
        /// Shows one of three states: a spinner with no count while loading, a centred empty
        /// message, or a list. Three records produce row, divider, row, divider, row, which is five
        /// children.
        /// </summary>
        private void RenderHistory()
        {
            _history.Children.Clear();
            // The record count appears in the header only once loading has finished.
            _history.Children.Add(OpUI.Row(0, new UIElement[] { OpUI.T("HISTORIAL DE LLAMADAS", "SectionCaps") }, _loadingHistory ? null : OpUI.T($"{_historyItems.Count}", "SectionCaps")));
            if (_loadingHistory)
            {
                _history.Children.Add(new Spinner { Size = 14, Margin = new Thickness(0, 20, 0, 20) });
                return;
            }
            if (_historyItems.Count == 0)
            {
                var empty = OpUI.T("Sin llamadas registradas", "Caption1", AppTheme.TextTertiaryBrush);
                empty.HorizontalAlignment = HorizontalAlignment.Center;
                empty.Margin = new Thickness(0, 16, 0, 16);
                _history.Children.Add(empty);
                return;
            }
            var list = new StackPanel();
            for (int idx = 0; idx < _historyItems.Count; idx++)
            {
                list.Children.Add(HistoryRow(_historyItems[idx]));
                if (idx < _historyItems.Count - 1) list.Children.Add(OpUI.Divider());
            }
            var box = OpUI.Box(list, AppTheme.SurfaceSecondaryBrush, 10, new Thickness(0));
            box.Margin = new Thickness(0, 8, 0, 0);
            _history.Children.Add(box);
        }

        /// <summary>
        /// The direction icon sits on a circle tinted with the status colour. The time uses the "d
        /// MMM · HH:mm" pattern in Spanish culture. The optional icons mark a recording, a
        /// transcription and a sentiment.
        /// </summary>
        private static FrameworkElement HistoryRow(CallRecord call)
        {
            var s = call.Status.Color();
            var dir = call.Direction.Icon();
            var c = AppTheme.Hex(s);
            var b = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(11),
                Background = AppTheme.Brush(c, 0.12),
                Child = OpUI.I(dir, 11, AppTheme.Brush(c)),
            };
            var date = OpUI.T(call.StartTime.ToString("d MMM · HH:mm", Es), "Caption2", AppTheme.TextTertiaryBrush);
            var flags = OpUI.H(5,
                date,
                call.RecordingUrl != null ? OpUI.I("waveform", 9, AppTheme.PrimaryBrush) : null,
                call.Transcription != null ? OpUI.I("text.bubble", 9, AppTheme.PrimaryLightBrush) : null,
                call.Sentiment == null ? null : OpUI.I("circle.fill", 7, call.Sentiment switch
                {
                    "positive" => AppTheme.SuccessBrush,
                    "negative" => AppTheme.ErrorBrush,
                    _ => AppTheme.WarningBrush,
                }));
            var column = OpUI.V(1,
                OpUI.T(call.DisplayName, "Callout"),
                flags);
            // Missed calls show "Perdida" in the error colour instead of a duration.
            var missed = call.Status == CallStatus.Missed;
            var duration = OpUI.T(missed ? "Perdida" : call.FormattedDuration, "Caption1",
                missed ? AppTheme.ErrorBrush : AppTheme.TextSecondaryBrush);
            var row = OpUI.Row(10, new UIElement[] { b, column }, duration);
            row.Margin = new Thickness(10, 8, 10, 8);
            return row;
        }

        /// <summary>
        /// The number is captured before awaiting. If another extension was loaded meanwhile, the
        /// late result is dropped, and the newer reload fills the list.
        /// </summary>
        private async void ReloadHistory()
        {
            _loadingHistory = true;
            RenderHistory();
            var number = Ext.Number;
            var loaded = await _service.History(number);
            if (number != Ext.Number) return;
            _historyItems = loaded;
            _loadingHistory = false;
            RenderHistory();
        }

        /// <summary>
        /// A one-row grid whose -4 horizontal margin offsets the 4 px side margins of its buttons,
        /// so the outer edges line up with the content. CallBlock then replaces the margin to add
        /// top spacing.
        /// </summary>
        private sealed class UniformGrid3 : System.Windows.Controls.Primitives.UniformGrid
        {
            public UniformGrid3() { Rows = 1; Margin = new Thickness(-4, 0, -4, 0); }
        }
    }
}
