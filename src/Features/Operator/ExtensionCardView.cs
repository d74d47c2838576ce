/*
 * Shows one extension as a card whose persistent layers (background with shadow, stroke, accent
 * bar, content border and drop highlight) are added once in the constructor, while Render replaces
 * only the content border's child. Update stores the extension and view options and calls Render,
 * which builds a signature from every displayed value and skips the rebuild when it matches the
 * last one. Clicks, keys, drops, buttons and menu items hand their action to the
 * IExtensionCardHost, passing the current Ext. Tick refreshes the call timer label that the most
 * recent render created, and arrow keys search the window's visual tree for other cards to move
 * focus to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using MideVio.Components;
using MideVio.Core.Extensions;
using MideVio.Core.Operator;
using MideVio.Models;
using MideVio.Models.Operator;
using MideVio.Theme;

namespace MideVio.Features.Operator
{
    /// <summary>
    /// One extension's card on the operator panel. The chrome, the hover shadow
    /// and the pulse animation persist; the content is rebuilt on
    /// <see cref="Update"/> only when something it shows has changed.
    /// </summary>
    internal sealed class ExtensionCardView : Grid
    {
        /// <summary>
        /// Receives the card's actions: select, call, pickup, transfer, hold, park, supervise,
        /// favorite, do-not-disturb, hide and group changes.
        /// </summary>
        private readonly IExtensionCardHost _host;
        /// <summary>
        /// Carries the fill and the drop shadow; the stroke is a separate layer so its border can
        /// change without touching the shadowed background.
        /// </summary>
        private readonly Border _bg = new() { CornerRadius = new CornerRadius(14) };
        private readonly Border _stroke = new() { CornerRadius = new CornerRadius(14), Background = Brushes.Transparent };
        /// <summary>
        /// Left edge strip coloured by presence; Render dims it for offline extensions.
        /// </summary>
        private readonly Rectangle _accentBar = new()
        {
            Width = 4,
            RadiusX = 2,
            RadiusY = 2,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 10, 0, 10),
        };
        /// <summary>
        /// The only layer whose child Render replaces; its padding depends on density.
        /// </summary>
        private readonly Border _content = new();
        /// <summary>
        /// Attached to _bg in the constructor; ApplyShadow sets its blur and depth, and a direction
        /// of 270 casts it straight down.
        /// </summary>
        private readonly DropShadowEffect _shadow = new()
        {
            Color = Colors.Black,
            Opacity = 0.06,
            Direction = 270,
        };
        /// <summary>
        /// One transform shared by every status dot that Render creates, so the ringing pulse
        /// belongs to the card rather than to a particular dot instance.
        /// </summary>
        private readonly ScaleTransform _pulse = new(1, 1);
        private readonly Border _dropHighlight;
        /// <summary>
        /// Set by LiveTimer and cleared at the start of each StatusArea, so Tick only writes to a
        /// label that is in the current content.
        /// </summary>
        private TextBlock? _timerText;
        private DateTime? _timerStart;
        /// <summary>
        /// Hover state read by ApplyShadow, which Render also calls, so a rebuild keeps the raised
        /// shadow while the pointer is over the card.
        /// </summary>
        private bool _hovering;
        private bool _dropTargeted;

        /// <summary>
        /// Signature of the last rendered state; Render compares a fresh one against it to decide
        /// whether to rebuild.
        /// </summary>
        private string _signature = "";
        private bool _isFavorite;
        private bool _isSelected;
        private PanelDensity _density;
        private string? _customGroup;
        /// <summary>
        /// Held by reference from Update and read only when the group submenu is built, so it does
        /// not take part in the render signature.
        /// </summary>
        private List<string> _customGroupNames = new();

        /// <summary>
        /// Replaced on each Update; the event handlers read it when they fire, so they act on the
        /// latest extension.
        /// </summary>
        public OperatorExtensionDTO Ext { get; private set; } = new();

        public ExtensionCardView(IExtensionCardHost host)
        {
            // Hooks the shadow up before the layers are added; everything that follows assumes it
            // is in place.
            _host = host;
            _bg.Effect = _shadow;
            _dropHighlight = BuildDropHighlight();

            // Insertion order is the z-order: background, stroke, accent bar, content, and the
            // drop highlight on top of everything.
            Children.Add(_bg);
            Children.Add(_stroke);
            Children.Add(_accentBar);
            Children.Add(_content);
            Children.Add(_dropHighlight);

            // A transparent background makes the whole card hit-testable.
            Background = Brushes.Transparent;

            // Hover only changes the shadow; the content is not rebuilt.
            MouseEnter += (_, _) =>
            {
                _hovering = true;
                ApplyShadow();
            };
            MouseLeave += (_, _) =>
            {
                _hovering = false;
                ApplyShadow();
            };

            // One drag source per card, not per render.
            var drag = new DragSource(this, DragPayload);
            // The drag source is created before this handler so it can report whether the press
            // turned into a drag.
            MouseLeftButtonUp += (_, e) =>
            {
                // A button release that ended a drag must not also select the card.
                if (drag.Dragged) return;
                _host.Select(Ext);
            };

            // The card accepts drops of calls dragged from other cards; DragEnter and DragOver
            // share one handler so the highlight appears on entry.
            AllowDrop = true;
            DragEnter += OnDragOver;
            DragOver += OnDragOver;
            // Leaving the card hides the highlight; a drop also hides it before handling the data.
            DragLeave += (_, _) => SetDropTargeted(false);
            Drop += (_, e) =>
            {
                SetDropTargeted(false);
                // The transfer runs only when the data decodes to a call that came from a
                // different extension, so dropping a card's own call back on it does nothing; the
                // event is marked handled either way.
                var call = DraggableCall.From(e.Data);
                if (call is not null && call.FromNumber != Ext.Number)
                    _host.TransferDrop(Ext, call);
                e.Handled = true;
            };

            // The same menu as the "..." button, built fresh on each right click.
            ContextMenu = new ContextMenu();
            // The menu is replaced each time it opens so that favorite, do-not-disturb, call state
            // and transfer targets reflect the moment of the right click.
            ContextMenuOpening += (_, _) => ContextMenu = BuildContextMenu();
            // Keyboard activation selects the card, the same action as a left click.
            KeyboardActivation.Make(this, () => _host.Select(Ext), null);
            // Arrow keys are taken only when the card itself has focus, so the buttons inside it
            // keep their own key handling.
            KeyDown += (_, e) =>
            {
                if (ReferenceEquals(e.OriginalSource, this)
                    && e.Key is Key.Up or Key.Down or Key.Left or Key.Right)
                {
                    MoveToNeighbour(e.Key);
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Exposes the card to UI automation with the Button control type, passing the select
        /// action that a click also performs.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
            => new ActionPeer(
                this,
                () => AutomationControlType.Button,
                () => () => _host.Select(Ext));

        private void ApplyShadow()
        {
            // Hovering gives blur 20 and depth 5; at rest it is blur 10 and depth 2.
            _shadow.BlurRadius = (_hovering ? 10 : 5) * 2;
            _shadow.ShadowDepth = _hovering ? 5 : 2;
        }

        /// <summary>
        /// Opens the action menu from the "..." button: below the card when
        /// reached by keyboard, at the pointer otherwise.
        /// </summary>
        private void OpenMenu()
        {
            // Built fresh, like the right-click menu, so it shows the current state.
            var menu = BuildContextMenu();
            menu.PlacementTarget = this;
            // A keyboard-opened menu appears below the card, since the pointer may be anywhere;
            // otherwise it opens at the pointer.
            menu.Placement = InputManager.Current.MostRecentInputDevice is KeyboardDevice
                ? PlacementMode.Bottom
                : PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Moves focus with the arrow keys to the nearest visible card in that
        /// direction.
        /// </summary>
        private void MoveToNeighbour(Key key)
        {
            // The window is the shared coordinate space for all card centres; a card not in a
            // window has no neighbours.
            var root = Window.GetWindow(this);
            if (root is null) return;
            var here = Center(this, root);

            // Tracks the lowest-scoring candidate found so far; stays null when no card lies
            // ahead.
            ExtensionCardView? best = null;
            double bestScore = double.MaxValue;
            foreach (var card in Cards(root))
            {
                // Collapsed or hidden cards are skipped because they cannot take focus.
                if (ReferenceEquals(card, this) || !card.IsVisible) continue;
                var there = Center(card, root);
                double along, across;
                // along is the distance ahead in the pressed direction and must exceed 4 units;
                // across is the sideways offset, counted double. Pressing Right at (100,100): a
                // card at (300,130) scores 200+60=260, one at (180,250) scores 80+300=380, so the
                // first wins. The default branch handles Up.
                switch (key)
                {
                    case Key.Right: along = there.X - here.X; across = Math.Abs(there.Y - here.Y); break;
                    case Key.Left: along = here.X - there.X; across = Math.Abs(there.Y - here.Y); break;
                    case Key.Down: along = there.Y - here.Y; across = Math.Abs(there.X - here.X); break;
                    default: along = here.Y - there.Y; across = Math.Abs(there.X - here.X); break;
                }

                // Not ahead in the pressed direction.
                if (along <= 4) continue;

                // Distance across the direction of travel weighs double.
                double score = along + across * 2;
                // Only a strictly lower score replaces the best, so on a tie the card met first in
                // tree order is kept.
                if (score < bestScore) { bestScore = score; best = card; }
            }
            if (best is null) return;
            // Focus moves first, then the focused card is scrolled into view within any scrolling
            // parent.
            best.Focus();
            best.BringIntoView();
        }

        private static Point Center(FrameworkElement e, Visual root)
        {
            // Maps the card's centre into the window's coordinates; TransformToAncestor throws if
            // the element is not a descendant of root, which Cards guarantees here.
            return e.TransformToAncestor(root).Transform(new Point(e.ActualWidth / 2, e.ActualHeight / 2));
        }

        /// <summary>
        /// Depth-first walk of the visual tree in child order; once a card is found, its own
        /// children are not searched.
        /// </summary>
        private static IEnumerable<ExtensionCardView> Cards(DependencyObject root)
        {
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is ExtensionCardView c) yield return c;
                else foreach (var inner in Cards(child)) yield return inner;
            }
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // Same acceptance rule as the Drop handler, so the Move cursor and the highlight
            // appear only where a drop would transfer.
            var call = DraggableCall.From(e.Data);
            bool ok = call is not null && call.FromNumber != Ext.Number;
            e.Effects = ok ? DragDropEffects.Move : DragDropEffects.None;
            SetDropTargeted(ok);
            e.Handled = true;
        }

        private void SetDropTargeted(bool on)
        {
            _dropTargeted = on;
            // The highlight starts collapsed; it is shown only while an acceptable call is dragged
            // over the card.
            _dropHighlight.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }

        // ===== Update =====

        public void Update(
            OperatorExtensionDTO ext,
            bool isFavorite,
            bool isSelected,
            PanelDensity density,
            string? customGroup,
            List<string> customGroupNames)
        {
            // All inputs are stored before Render so the signature and the built content see a
            // consistent state.
            Ext = ext;
            _isFavorite = isFavorite;
            _isSelected = isSelected;
            _density = density;
            // The custom group and the group names are not in the signature; changing only them
            // does not rebuild anything, and the next menu opened picks them up.
            _customGroup = customGroup;
            _customGroupNames = customGroupNames;
            Render(force: false);
        }

        /// <summary>
        /// Re-evaluates without new data, for instance when the BLF presence read by Presence has
        /// changed; presence is in the signature, so such a change causes a rebuild.
        /// </summary>
        public void Refresh() => Render(force: false);

        /// <summary>Advances the running call timer label; a no-op when no call
        /// timer is on this card.</summary>
        public void Tick()
        {
            // Uses the start time captured by the last LiveTimer; the signature omits elapsed
            // time, so this label updates without a rebuild.
            if (_timerText is not null) _timerText.Text = Formatting.Elapsed(_timerStart, DateTime.Now);
        }

        private PresenceState Presence
        {
            get
            {
                // Effective presence, with the BLF state ahead of it; the first
                // call-active state by priority wins, otherwise the effective one.
                var p = Ext.EffectivePresence;
                // Offline is final; a BLF state cannot override it.
                if (p == PresenceState.Offline) return p;
                var states = new List<PresenceState> { p };
                // The BLF state is inserted at the front, and OrderBy is stable, so when both
                // states are call-active with equal priority the BLF state wins. If neither is
                // call-active, the effective presence is returned.
                if (OperatorBLFManager.Shared.Presence(Ext.Number) is { } blf)
                    states.Insert(0, blf);
                var best = states.Where(s => s.IsCallActive()).OrderBy(s => s.SortPriority()).ToList();
                return best.Count > 0 ? best[0] : p;
            }
        }

        /// <summary>
        /// Colour of the accent bar, status dot, avatar background and selection tints, all driven
        /// by the combined presence.
        /// </summary>
        private Color Accent => AppTheme.Hex(Presence.ColorHex());

        /// <summary>
        /// Ringing by either the combined presence or the extension's own flag starts the pulse.
        /// </summary>
        private bool IsCardRinging => Presence == PresenceState.Ringing || Ext.IsRinging;

        /// <summary>
        /// Compact is 32, Comfortable is 42 and any other density is 52.
        /// </summary>
        private double AvatarSize => _density switch
        {
            PanelDensity.Compact => 32,
            PanelDensity.Comfortable => 42,
            _ => 52,
        };

        private bool ShowsDepartment => _density != PanelDensity.Compact;

        /// <summary>
        /// Only an extension on a call has something to drag.
        /// </summary>
        private DraggableCall? DragPayload()
        {
            var call = Ext.CurrentCall;
            // Carries the call id, the origin number, the extension name and the displayed peer; a
            // null result means there is nothing to drag.
            return call is null ? null : new DraggableCall(call.Id, Ext.Number, Ext.Name, call.DisplayPeer);
        }

        private void Render(bool force)
        {
            var call = Ext.CurrentCall;
            var presence = Presence;

            // Every value the content shows goes into the signature; string.Join writes null as an
            // empty string, so an extension with no call has empty call fields.
            var sig = string.Join("|", new object?[]
            {
                Ext.Name, Ext.Number, Ext.DisplayDepartment, Ext.Type, Ext.Dnd, Ext.AvatarUrl,
                presence, Ext.IsRinging, _isFavorite, _isSelected, _density,
                call?.Id, call?.State, call?.DisplayPeer, call?.Direction, call?.StartedAt,
            });
            // Skipping here leaves the existing elements, the timer label and the pulse untouched.
            if (!force && sig == _signature) return;
            _signature = sig;

            var accent = Accent;
            var accentBrush = AppTheme.Brush(accent);
            // Selected cards get an 8% accent fill, a 60% accent border and a 1.5 stroke;
            // unselected cards use the theme surface, the theme border and a 1 stroke.
            _bg.Background = _isSelected ? AppTheme.Brush(accent, 0.08) : AppTheme.SurfaceBrush;
            _stroke.BorderBrush = _isSelected ? AppTheme.Brush(accent, 0.6) : AppTheme.BorderBrush;
            _stroke.BorderThickness = new Thickness(_isSelected ? 1.5 : 1);
            _accentBar.Fill = accentBrush;
            // Offline extensions keep their bar at a quarter opacity.
            _accentBar.Opacity = presence == PresenceState.Offline ? 0.25 : 1;
            ApplyShadow();
            _content.Padding = new Thickness(_density == PanelDensity.Compact ? 10 : 12);

            // The accessible name says whether the extension is on a call with someone or gives
            // the presence label, and that Enter opens the details.
            ToolTip = Ext.Name + " · Ext. " + Ext.ShortNumber;
            AutomationProperties.SetName(this,
                $"{Ext.Name}, extensión {Ext.ShortNumber}, " +
                (call is not null ? "en llamada con " + call.DisplayPeer : presence.Label()) +
                ". Intro abre la ficha");
            // A stable automation id per extension number.
            AutomationProperties.SetAutomationId(this, "tarjeta:" + Ext.Number);

            // Replacing _content.Child discards the old elements, including one that may hold
            // keyboard focus; the delegate returned here is invoked once the new tree is attached.
            var remember = FocusKeeper.Remember(this);

            var stack = new StackPanel();
            stack.Children.Add(Header(accent, accentBrush));
            var status = StatusArea(call, presence, accent, accentBrush);
            // The gap under the header is 8 in Compact density and 10 otherwise.
            status.Margin = new Thickness(0, _density == PanelDensity.Compact ? 8 : 10, 0, 0);
            stack.Children.Add(status);
            _content.Child = stack;

            remember();
        }

        // ===== Header =====

        private FrameworkElement Header(Color accent, Brush accentBrush)
        {
            var name = OpUI.T(Ext.Name, "Subheadline");

            // Compact density drops the department and its separator, passing null in their place.
            var sub = OpUI.H(4,
                OpUI.T("Ext. " + Ext.ShortNumber, "Caption1", AppTheme.TextSecondaryBrush),
                ShowsDepartment ? OpUI.T("·", "Caption1", AppTheme.TextTertiaryBrush) : null,
                ShowsDepartment ? OpUI.T(Ext.DisplayDepartment, "Caption1", AppTheme.TextTertiaryBrush) : null);

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
            text.Children.Add(name);
            sub.Margin = new Thickness(0, 1, 0, 0);
            text.Children.Add(sub);

            // Auto, star, auto: the name column takes whatever width the avatar and the trailing
            // icons leave.
            var row = new Grid();
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

            var avatar = Avatar(accent, accentBrush);
            avatar.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(avatar, 0);

            text.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(text, 1);

            var trailing = TrailingIcons();
            Grid.SetColumn(trailing, 2);

            row.Children.Add(avatar);
            row.Children.Add(text);
            row.Children.Add(trailing);
            return row;
        }

        private FrameworkElement Avatar(Color accent, Brush accentBrush)
        {
            double size = AvatarSize;

            var grid = new Grid { Width = size, Height = size };
            grid.Children.Add(new AvatarView
            {
                NameText = Ext.Name,
                ImageUrl = Ext.AvatarUrl,
                Size = size,
                BackgroundColor = accent,
            });

            // The status dot is 30% of the avatar, for example 12.6 for a 42 avatar, and uses the
            // shared pulse transform scaled about its centre.
            double dotSize = size * 0.3;
            var dot = new Ellipse
            {
                Width = dotSize,
                Height = dotSize,
                Fill = accentBrush,
                Stroke = AppTheme.SurfaceBrush,
                StrokeThickness = 2,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = _pulse,
            };
            grid.Children.Add(dot);

            // Runs on each rebuild; starting it again restarts the animation from its From value.
            if (IsCardRinging) StartPulse();
            else StopPulse();

            // Extensions that are not users get a type badge at the top-left, offset 4 outside the
            // avatar, with an icon at 26% of the avatar size.
            if (!Ext.IsUser)
            {
                grid.Children.Add(new Border
                {
                    Background = AppTheme.SurfaceBrush,
                    CornerRadius = new CornerRadius(100),
                    Padding = new Thickness(3),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(-4, -4, 0, 0),
                    Child = OpUI.I(Ext.Type.Icon(), size * 0.26, accentBrush),
                });
            }

            return grid;
        }

        private void StartPulse()
        {
            // Scales from 1 to 1.25 in 0.6 seconds and back, a 1.2-second cycle that repeats until
            // StopPulse.
            var anim = new DoubleAnimation
            {
                From = 1.0,
                To = 1.25,
                Duration = TimeSpan.FromSeconds(0.6),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            };
            _pulse.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
            // Both axes run the same animation.
            _pulse.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
        }

        private void StopPulse()
        {
            // Passing null removes the animation, so the scale returns to its base value of 1.
            _pulse.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            _pulse.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        }

        private FrameworkElement TrailingIcons()
        {
            var stack = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
            };

            // The "..." button opens the same menu as a right click through OpenMenu.
            var more = OpUI.Plain(
                OpUI.Box(
                    OpUI.I("ellipsis", 12, AppTheme.TextSecondaryBrush),
                    AppTheme.SurfaceSecondaryBrush,
                    8,
                    new Thickness(6, 3, 6, 3)),
                OpenMenu,
                "Más acciones");
            more.HorizontalAlignment = HorizontalAlignment.Right;
            AutomationProperties.SetName(more, "Más acciones de " + Ext.Name);

            // Favorite and do-not-disturb indicators, each with its own tooltip; either can be
            // absent.
            var indicators = OpUI.H(6,
                _isFavorite
                    ? Tip(OpUI.I("star.fill", 11, AppTheme.WarningBrush), "Favorito")
                    : null,
                Ext.Dnd
                    ? Tip(OpUI.I("minus.circle.fill", 11,
                        AppTheme.Brush(PresenceStateExtensions.ColorHex(PresenceState.Dnd))), "No molestar activo")
                    : null);
            indicators.HorizontalAlignment = HorizontalAlignment.Right;
            indicators.Margin = new Thickness(0, 4, 2, 0);

            stack.Children.Add(more);
            // The indicator row is added only when it has children, so a card with no indicators
            // gets no extra space.
            if (indicators.Children.Count > 0) stack.Children.Add(indicators);
            return stack;
        }

        private static FrameworkElement Tip(FrameworkElement e, string tip)
        {
            e.ToolTip = tip;
            return e;
        }

        // ===== Status area =====

        private FrameworkElement StatusArea(
            LiveCall? call,
            PresenceState presence,
            Color accent,
            Brush accentBrush)
        {
            // Cleared first so that a card without a running call timer leaves Tick with nothing
            // to update.
            _timerText = null;

            // A live call replaces the presence row entirely.
            if (call is not null) return CallRow(call, accent, accentBrush);

            var dot = OpUI.Dot(7, accentBrush);
            var label = OpUI.T(presence.Label(), "Caption1", AppTheme.TextSecondaryBrush);
            // The call button appears only for Available extensions.
            var right = presence == PresenceState.Available ? CallButton() : null;

            var row = OpUI.Row(6, new UIElement[] { dot, label }, new UIElement[] { right });
            // A minimum of 22 matches the compact call button's height, so the row does not jump
            // when the button appears.
            row.MinHeight = 22;
            return row;
        }

        private FrameworkElement CallRow(LiveCall call, Color accent, Brush accentBrush)
        {
            // A held call shows a pause icon; otherwise the icon comes from the call direction.
            var icon = OpUI.I(
                call.State == LiveCallState.Held ? "pause.fill" : call.Direction.Icon(),
                10,
                accentBrush);
            icon.FontWeight = FontWeights.SemiBold;

            var peer = OpUI.T(call.DisplayPeer, "Caption1", AppTheme.TextPrimaryBrush);
            // A ringing call offers pickup; any other call state shows the running timer, which
            // also sets _timerText.
            var right = call.State == LiveCallState.Ringing
                ? PickupButton(accentBrush)
                : (FrameworkElement)LiveTimer(call, accentBrush);

            var row = OpUI.Row(6, new UIElement[] { icon, peer }, new UIElement[] { right });
            row.Height = 20;
            return OpUI.Box(row, AppTheme.Brush(accent, 0.1), 7, new Thickness(8, 5, 8, 5));
        }

        private FrameworkElement CallButton()
        {
            FrameworkElement body;
            // Outside Compact density the button is a labelled pill; in Compact it is a 22 circle,
            // since a corner radius of 11 is half its size.
            if (_density != PanelDensity.Compact)
            {
                body = OpUI.Box(OpUI.H(4,
                    OpUI.I("phone.fill", 9, Brushes.White),
                    OpUI.T("Llamar", "Caption2", Brushes.White, FontWeights.SemiBold)),
                AppTheme.SuccessBrush, 100, new Thickness(8, 3, 9, 3));
            }
            else
            {
                body = new Border
                {
                    Width = 22,
                    Height = 22,
                    CornerRadius = new CornerRadius(11),
                    Background = AppTheme.SuccessBrush,
                    Child = OpUI.I("phone.fill", 10, Brushes.White),
                };
            }

            // The tooltip warns that the operator's own phone rings first.
            var btn = OpUI.Plain(body, () => _host.Call(Ext), "Llamar a " + Ext.Name + ": primero sonará tu teléfono");
            AutomationProperties.SetName(btn, "Llamar a " + Ext.Name);
            return btn;
        }

        private FrameworkElement PickupButton(Brush accentBrush)
        {
            var btn = OpUI.Plain(
                OpUI.Box(OpUI.H(4,
                    OpUI.I("hand.raised.fill", 9, Brushes.White),
                    OpUI.T("Capturar", "Caption2", Brushes.White, FontWeights.SemiBold)),
                accentBrush, 100, new Thickness(8, 3, 9, 3)),
                () => _host.Pickup(Ext),
                "Capturar: la llamada sonará en tu teléfono");
            AutomationProperties.SetName(btn, "Capturar la llamada de " + Ext.Name);
            return btn;
        }

        /// <summary>
        /// The running call timer; <see cref="Tick"/> advances it.
        /// </summary>
        private FrameworkElement LiveTimer(LiveCall call, Brush accentBrush)
        {
            // Stored so that Tick can recompute the elapsed time without a rebuild.
            _timerStart = call.StartedAt;
            _timerText = OpUI.Mono(Formatting.Elapsed(call.StartedAt, DateTime.Now), 11, FontWeights.Medium, accentBrush);
            return _timerText;
        }

        // ===== Drop highlight =====

        private Border BuildDropHighlight()
        {
            // Dashed ring of 3-unit dashes and gaps, with a corner radius of 14 that matches the
            // card's corners.
            var ring = new Rectangle
            {
                RadiusX = 14,
                RadiusY = 14,
                Stroke = AppTheme.PrimaryBrush,
                StrokeThickness = 2,
                StrokeDashArray = new DoubleCollection { 3, 3 },
                Fill = AppTheme.Brush(AppTheme.Primary, 0.06),
            };

            var label = OpUI.H(4,
                OpUI.I("arrow.right.circle.fill", 10, AppTheme.PrimaryBrush),
                OpUI.T("Transferir aquí", "Caption2", AppTheme.PrimaryBrush));
            label.HorizontalAlignment = HorizontalAlignment.Center;

            var inner = new Grid { Children = { ring, label } };

            // Not hit-testable, so it does not take mouse input from the content beneath it.
            var root = new Border
            {
                Child = inner,
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed,
            };
            return root;
        }

        // ===== Action menu =====

        private ContextMenu BuildContextMenu()
        {
            // Captured when the menu is built, so its actions target the extension shown at that
            // moment even if Update replaces Ext before a click.
            var ext = Ext;
            var menu = new ContextMenu();

            void Item(string title, string icon, Action run)
            {
                menu.Items.Add(OpUI.MI(title, icon, run, false, false));
            }

            Item("Llamar", "phone.fill", () => _host.Call(ext));
            // Pickup is offered only from the extension's own ringing flag, not from BLF presence.
            if (ext.IsRinging) Item("Capturar", "hand.raised.fill", () => _host.Pickup(ext));

            // Call controls appear only for Talking or Held calls; a ringing call gets only the
            // pickup item above.
            if (ext.CurrentCall is { State: LiveCallState.Talking or LiveCallState.Held } call)
            {
                menu.Items.Add(new Separator());

                var transfer = OpUI.Sub("Transferir a", "arrow.left.arrow.right");
                var targets = _host.TransferTargets(ext);
                // An empty target list still shows the submenu, with one disabled explanatory
                // item.
                if (targets.Count == 0)
                    transfer.Items.Add(OpUI.Disabled("No hay extensiones disponibles"));

                foreach (var target in targets)
                    transfer.Items.Add(OpUI.MI(
                        $"{target.Name} ({target.ShortNumber}) · {target.EffectivePresence.Label()}",
                        target.EffectivePresence.SfSymbol(),
                        () => _host.TransferTo(ext, target.Number)));
                menu.Items.Add(transfer);

                // Label and icon swap with the hold state; the action toggles it either way.
                Item(
                    call.State == LiveCallState.Held ? "Reanudar" : "Retener",
                    call.State == LiveCallState.Held ? "play.fill" : "pause.fill",
                    () => _host.ToggleHold(ext));

                Item("Aparcar", "parkingsign", () => _host.Park(ext));

                // Listening and whispering are offered only while talking, not while held.
                if (call.State == LiveCallState.Talking)
                {
                    Item("Escuchar", SupervisorMode.Listen.SfSymbol(), () => _host.Supervise(ext, SupervisorMode.Listen));
                    Item("Susurrar", SupervisorMode.Whisper.SfSymbol(), () => _host.Supervise(ext, SupervisorMode.Whisper));
                }

                // Hanging up and barging in are reached through the details view, so this item
                // selects the card.
                Item("Colgar o irrumpir: abrir la ficha…", "phone.down.fill", () => _host.Select(ext));
            }

            menu.Items.Add(new Separator());
            Item("Ver ficha e historial", "info.circle", () => _host.Select(ext));
            menu.Items.Add(new Separator());
            Item(_isFavorite ? "Quitar de favoritos" : "Marcar favorito", _isFavorite ? "star.slash" : "star", () => _host.ToggleFavorite(ext));
            Item(ext.Dnd ? "Desactivar No molestar" : "Activar No molestar", ext.Dnd ? "bell" : "minus.circle", () => _host.ToggleDND(ext));

            // The group submenu is built for every card, whether or not it has a call.
            menu.Items.Add(GroupSubmenu(ext));

            menu.Items.Add(new Separator());
            Item("Ocultar del panel", "eye.slash", () => _host.Hide(ext));

            return menu;
        }

        /// <summary>
        /// The per-extension custom group selector.
        /// </summary>
        private MenuItem GroupSubmenu(OperatorExtensionDTO ext)
        {
            // The title shows the current group when there is one.
            var sub = OpUI.Sub(_customGroup is not null ? "Grupo: " + _customGroup : "Grupo propio", "folder");
            foreach (var g in _customGroupNames)
                sub.Items.Add(OpUI.MI(g, _customGroup == g ? "checkmark" : "folder", () => _host.AssignGroup(ext, g)));
            // The separator appears only when there are existing groups to separate from the
            // new-group item.
            if (_customGroupNames.Count > 0) sub.Items.Add(new Separator());
            sub.Items.Add(OpUI.MI("Nuevo grupo…", "folder.badge.plus", () => _host.RequestNewGroup(ext)));
            // Removing is offered only when the extension belongs to a group, and it clears the
            // group by passing null.
            if (_customGroup is not null)
            {
                sub.Items.Add(new Separator());
                sub.Items.Add(OpUI.MI("Quitar del grupo", "folder.badge.minus", () => _host.AssignGroup(ext, null), true, false));
            }
            return sub;
        }
    }
}
