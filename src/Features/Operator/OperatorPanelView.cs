/*
 * Shows a live panel of phone extensions, grouped into sections of cards, with a header, search,
 * filter chips and a slide-in detail inspector. The constructor and BuildLayout create the fixed
 * controls once. OnLoaded subscribes to service snapshots, layout-store changes, BLF state changes
 * and clock ticks, then starts the service; OnUnloaded stops it and removes the same handlers.
 * Snapshots, search, filters, selection and layout edits all lead to RenderContent, which shows a
 * loading, error or empty view, or reconciles cached section and card views keyed by section id
 * and extension number, then opens, updates or closes the inspector. Cards call back through
 * IExtensionCardHost, whose methods either send call actions to the service or edit the layout
 * store, whose PropertyChanged re-renders the toolbar and content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MideVio.Components;
using Clock = MideVio.Components.Clock;
using MideVio.Core.Operator;
using MideVio.Models.Operator;
using MideVio.Theme;

namespace MideVio.Features.Operator
{
    /// <summary>
    /// Operations an extension card asks of its host; OperatorPanelView implements them by sending
    /// call actions to OperatorService or by editing OperatorLayoutStore.
    /// </summary>
    public interface IExtensionCardHost
    {
        void Select(OperatorExtensionDTO ext);
        void ToggleFavorite(OperatorExtensionDTO ext);
        void ToggleHold(OperatorExtensionDTO ext);
        void Park(OperatorExtensionDTO ext);
        void TransferTo(OperatorExtensionDTO ext, string targetNumber);
        /// <summary>
        /// Supplies the list a card offers as transfer destinations for the given extension.
        /// </summary>
        IReadOnlyList<OperatorExtensionDTO> TransferTargets(OperatorExtensionDTO ext);
        void Call(OperatorExtensionDTO ext);
        void ToggleDND(OperatorExtensionDTO ext);
        void Pickup(OperatorExtensionDTO ext);
        void Hide(OperatorExtensionDTO ext);
        void TransferDrop(OperatorExtensionDTO ext, DraggableCall drag);
        void Supervise(OperatorExtensionDTO ext, SupervisorMode mode);
        void AssignGroup(OperatorExtensionDTO ext, string group);
        void RequestNewGroup(OperatorExtensionDTO ext);
    }

    /// <summary>Live panel of the PBX extensions: statuses, calls, actions.</summary>
    public partial class OperatorPanelView : UserControl, IExtensionCardHost
    {
        /// <summary>
        /// Shared instances: the subscriptions made in OnLoaded on these must be undone in
        /// OnUnloaded, or a removed view keeps receiving events.
        /// </summary>
        private readonly OperatorService _service = OperatorService.Shared;
        private readonly OperatorLayoutStore _layoutStore = OperatorLayoutStore.Shared;
        /// <summary>
        /// Holds the search text, status filter and selected extension number that RenderContent
        /// and Sections read on every render.
        /// </summary>
        private readonly OperatorPanelViewModel _vm = new OperatorPanelViewModel();
        private OperatorLayout Layout => _layoutStore.Layout;

        private readonly StackPanel _connectionLabel = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly StackPanel _statPills = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        private readonly StackPanel _toolbarMenus = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly StackPanel _chips = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly TextBox _search = new TextBox();
        private readonly Button _clearSearch;
        private readonly Grid _content = new Grid();
        private readonly ScrollViewer _scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        private readonly StackPanel _sectionsPanel = new StackPanel { Margin = new Thickness(0, 16, 0, 16) };
        /// <summary>
        /// Section views cached by section id so Reconcile can reuse them between renders instead
        /// of rebuilding them.
        /// </summary>
        private readonly Dictionary<string, SectionView> _sections = new Dictionary<string, SectionView>();
        /// <summary>
        /// Card views cached by extension number; a card keeps its instance while its extension
        /// stays in any section, even if it moves between sections.
        /// </summary>
        private readonly Dictionary<string, ExtensionCardView> _cards = new Dictionary<string, ExtensionCardView>();
        private readonly Border _inspectorDivider = new Border { Visibility = Visibility.Collapsed };
        /// <summary>
        /// The width of 360 matches the 360 offset used by the slide animations in UpdateInspector,
        /// and ClipToBounds hides the part of the inspector that is shifted outside the host.
        /// </summary>
        private readonly Grid _inspectorHost = new Grid { Width = 360, ClipToBounds = true, Visibility = Visibility.Collapsed };
        private readonly TranslateTransform _inspectorShift = new TranslateTransform();
        /// <summary>
        /// Non-null exactly while an extension is selected and shown; set to null as soon as the
        /// slide-out starts.
        /// </summary>
        private ExtensionDetailInspector? _inspector;

        public OperatorPanelView()
        {
            InitializeComponent();
            _inspectorDivider.Style = OpUI.S("VDivider");
            _inspectorHost.RenderTransform = _inspectorShift;

            _search.Style = OpUI.S("PlainTextBox");
            _search.FontSize = 14;
            Mac.SetPlaceholder(_search, "Buscar por nombre, número o departamento…");
            // The lambda reads _clearSearch when the event fires, so assigning the button on the
            // next line is enough. Each edit stores the text in the view model, shows the clear
            // button only for non-empty text and re-renders the cards.
            _search.TextChanged += (_, _) => { _vm.SearchText = _search.Text; _clearSearch.Visibility = _search.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed; RenderContent(); };
            // Setting Text to empty raises TextChanged, which clears the view-model search, hides
            // this button and re-renders.
            _clearSearch = OpUI.Plain(OpUI.I("xmark.circle.fill", 13, AppTheme.TextTertiaryBrush), () => _search.Text = "");
            _clearSearch.Visibility = Visibility.Collapsed;
            _scroll.Content = _sectionsPanel;
            // Scrolling moves every section, so each visible header's pinned offset is recomputed.
            _scroll.ScrollChanged += (_, _) => UpdatePinnedHeaders();

            // With Once, Tab enters the card area a single time instead of stepping through every
            // card before leaving it.
            KeyboardNavigation.SetTabNavigation(_sectionsPanel, KeyboardNavigationMode.Once);
            KeyboardNavigation.SetTabNavigation(_scroll, KeyboardNavigationMode.Once);

            // Must run after _clearSearch is created, because HeaderBar docks and adds that
            // button.
            BuildLayout();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        // ── Lifecycle ─────────────────────────────────────────────────────

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Handlers are attached before the first render and before Start, so no snapshot
            // raised after start is missed.
            _service.SnapshotUpdated += OnSnapshot;
            _layoutStore.PropertyChanged += OnLayoutChanged;
            OperatorBLFManager.Shared.StatesChanged += OnBlfChanged;
            Clock.Tick += OnTick;
            // Renders immediately; until the service has loaded once, RenderContent shows the
            // loading view.
            RenderHeaderLive(); RenderToolbar(); RenderChips(); RenderContent();
            _service.Start(1.5);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Stops the service first, then detaches every handler attached in OnLoaded, so a
            // reloaded view re-subscribes exactly once.
            _service.Stop();
            _service.SnapshotUpdated -= OnSnapshot;
            _layoutStore.PropertyChanged -= OnLayoutChanged;
            OperatorBLFManager.Shared.StatesChanged -= OnBlfChanged;
            Clock.Tick -= OnTick;
        }

        private void OnSnapshot() { RenderHeaderLive(); RenderContent(); }
        /// <summary>
        /// Layout changes can alter grouping, sorting, density, favorites and hidden extensions, so
        /// the toolbar, the content and the open inspector all refresh.
        /// </summary>
        private void OnLayoutChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) { RenderToolbar(); RenderContent(); _inspector?.LayoutChanged(); }
        /// <summary>
        /// BLF changes only refresh the existing cards; sections and order stay as they are.
        /// </summary>
        private void OnBlfChanged() { foreach (var card in _cards.Values) card.Refresh(); }
        /// <summary>
        /// Each clock tick lets every card and the inspector advance their time-based displays
        /// without a full render.
        /// </summary>
        private void OnTick() { foreach (var card in _cards.Values) card.Tick(); _inspector?.Tick(); }

        // ── Build ─────────────────────────────────────────────────────────

        private void BuildLayout()
        {
            // The star column holds the main area. The two auto columns hold the divider and the
            // inspector, and they take no width while those are collapsed.
            Root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var main = new DockPanel();
            var top = new StackPanel();
            top.Children.Add(HeaderBar());
            top.Children.Add(OpUI.Divider());
            DockPanel.SetDock(top, Dock.Top);
            main.Children.Add(top);
            main.Children.Add(_content);
            Grid.SetColumn(main, 0);
            Grid.SetColumn(_inspectorDivider, 1);
            Grid.SetColumn(_inspectorHost, 2);
            Root.Children.Add(main);
            Root.Children.Add(_inspectorDivider);
            Root.Children.Add(_inspectorHost);
        }

        private FrameworkElement HeaderBar()
        {
            // Declared ahead as null! because the local function resizeSearch captures them before
            // they are assigned.
            FrameworkElement searchBox = null!;
            DockPanel row2 = null!;
            var titleCol = OpUI.V(2, OpUI.T("Extensiones", "Title2"), _connectionLabel);
            var statsArea = new DockPanel();
            // The pills dock right and are added before the title, so the title, as the last
            // child, fills the remaining width.
            DockPanel.SetDock(_statPills, Dock.Right);
            statsArea.Children.Add(_statPills);
            statsArea.Children.Add(titleCol);
            var searchRow = new DockPanel { LastChildFill = true };
            var searchIcon = OpUI.I("magnifyingglass", 12, AppTheme.TextTertiaryBrush);
            searchIcon.Margin = new Thickness(0, 0, 6, 0); searchIcon.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(searchIcon, Dock.Left);
            _clearSearch.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(_clearSearch, Dock.Right);
            searchRow.Children.Add(searchIcon);
            searchRow.Children.Add(_clearSearch);
            searchRow.Children.Add(_search);
            searchBox = OpUI.Box(searchRow, AppTheme.SurfaceSecondaryBrush, 9, new Thickness(10, 7, 10, 7));
            searchBox.HorizontalAlignment = HorizontalAlignment.Left;

            // Search and the layout menus share one row. The menus keep their measured width and
            // the field takes the rest of the row, clamped between 0 and 360 px.
            row2 = new DockPanel();
            _toolbarMenus.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(_toolbarMenus, Dock.Right);
            row2.Children.Add(_toolbarMenus);
            row2.Children.Add(searchBox);

            // Worked example: row 900, menus 300, margin 8 gives 592, clamped to 360; row 250
            // gives -58, clamped to 0.
            void resizeSearch()
            {
                searchBox.Width = Math.Clamp(
                    row2.ActualWidth - _toolbarMenus.ActualWidth - _toolbarMenus.Margin.Left, 0, 360);
            }
            // The width is recomputed when the row resizes and when the menus resize, for example
            // when the hidden-extensions button appears after a rebuild.
            row2.SizeChanged += (_, _) => resizeSearch();
            _toolbarMenus.SizeChanged += (_, _) => resizeSearch();
            // Chips scroll horizontally without a visible bar, and vertical scrolling is disabled
            // so the row keeps one line.
            var chips = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = _chips };
            var stack = OpUI.V(12, statsArea, row2, chips);
            return new Border { Child = stack, Padding = new Thickness(16), Background = AppTheme.SurfaceBrush };
        }

        private void RenderHeaderLive()
        {
            _connectionLabel.Children.Clear();
            // Rebuilt on each snapshot: a green or red dot, the online text, the user extension
            // count, and a parked count only when at least one call is parked (null is passed
            // otherwise).
            _connectionLabel.Children.Add(OpUI.H(6, OpUI.Dot(7, _service.IsOnline ? AppTheme.SuccessBrush : AppTheme.ErrorBrush), OpUI.T(_service.IsOnline ? "En vivo" : "Sin conexión", "Caption1", AppTheme.TextSecondaryBrush), OpUI.T($"· {_service.UserExtensions.Count} extensiones", "Caption1", AppTheme.TextTertiaryBrush), _service.Parked.Count > 0 ? OpUI.T($"· {_service.Parked.Count} aparcadas", "Caption1", AppTheme.InfoBrush) : null));
            // The last error is offered as a tooltip only while offline.
            _connectionLabel.ToolTip = _service.IsOnline ? null : _service.LastError;
            _statPills.Children.Clear();
            var exts = _service.UserExtensions;
            // Available and offline come from the service's Count; ringing and busy are counted
            // with predicates over UserExtensions.
            AddPill("Disponibles", _service.Count(PresenceState.Available), PresenceState.Available.ColorHex());
            AddPill("Sonando", exts.Count(e => e.IsRinging), PresenceState.Ringing.ColorHex());
            AddPill("En llamada", exts.Count(e => e.Presence.IsBusy()), PresenceState.Talking.ColorHex());
            AddPill("Desconect.", _service.Count(PresenceState.Offline), PresenceState.Offline.ColorHex());
        }

        private void AddPill(string title, int value, string hex)
        {
            var pill = OpUI.Box(OpUI.H(6, OpUI.Dot(8, AppTheme.Brush(hex)), OpUI.Sys($"{value}", 15, FontWeights.Bold, AppTheme.TextPrimaryBrush), OpUI.T(title, "Caption1", AppTheme.TextSecondaryBrush)), AppTheme.SurfaceSecondaryBrush, 9, new Thickness(10, 6, 10, 6));
            // Every pill after the first gets a left gap, so the row starts flush.
            if (_statPills.Children.Count > 0) pill.Margin = new Thickness(8, 0, 0, 0);
            _statPills.Children.Add(pill);
        }

        private void RenderToolbar()
        {
            // The focus inside the menus is remembered before they are rebuilt, and the returned
            // delegate restores it in finally even if building throws.
            var keep = FocusKeeper.Remember(_toolbarMenus);
            try { BuildToolbar(); } finally { keep(); }
        }

        private void BuildToolbar()
        {
            _toolbarMenus.Children.Clear();
            var layout = Layout;
            // The menu is created lazily when opened, so the check mark reads Layout at that
            // moment and reflects the current group mode.
            _toolbarMenus.Children.Add(OpUI.MenuButton(ToolbarLabel(layout.GroupMode.SfSymbol(), "Agrupar"), () =>
            {
                var cm = new ContextMenu();
                foreach (var mode in PanelPreferenceExtensions.GroupModes) cm.Items.Add(OpUI.MI(mode.Label(), mode.SfSymbol(), () => _layoutStore.SetGroupMode(mode), false, Layout.GroupMode == mode));
                return cm;
            }));
            var sortBtn = OpUI.MenuButton(ToolbarLabel(layout.SortMode.SfSymbol(), "Ordenar"), () =>
            {
                var cm = new ContextMenu();
                foreach (var mode in PanelPreferenceExtensions.SortModes) cm.Items.Add(OpUI.MI(mode.Label(), mode.SfSymbol(), () => _layoutStore.SetSortMode(mode), false, Layout.SortMode == mode));
                return cm;
            });
            sortBtn.Margin = new Thickness(10, 0, 0, 0);
            _toolbarMenus.Children.Add(sortBtn);
            var sizeBtn = OpUI.MenuButton(ToolbarLabel(layout.Density.SfSymbol(), "Tamaño"), () =>
            {
                var cm = new ContextMenu();
                foreach (var d in PanelPreferenceExtensions.Densities) cm.Items.Add(OpUI.MI(d.Label(), d.SfSymbol(), () => _layoutStore.SetDensity(d), false, Layout.Density == d));
                return cm;
            });
            sizeBtn.Margin = new Thickness(10, 0, 0, 0);
            _toolbarMenus.Children.Add(sizeBtn);
            // A snapshot of the hidden numbers taken when the toolbar is built; OnLayoutChanged
            // rebuilds the toolbar, so the count and menu follow later changes.
            var hidden = Layout.Hidden.ToList();
            if (hidden.Count > 0)
            {
                var hb = OpUI.MenuButton(ToolbarLabel("eye", $"Ocultas ({hidden.Count})"), () =>
                {
                    var cm = new ContextMenu();
                    foreach (var number in hidden.OrderBy(n => n))
                    {
                        var name = _service.DisplayName(number);
                        // Checks IsHidden first because ToggleHidden flips the state, and an
                        // extension already shown by another action would otherwise be hidden
                        // again.
                        cm.Items.Add(OpUI.MI("Mostrar " + name, "eye", () => { if (_layoutStore.IsHidden(number)) _layoutStore.ToggleHidden(number); }));
                    }
                    // "Show all" is offered only when more than one extension is hidden.
                    if (hidden.Count > 1)
                    {
                        cm.Items.Add(new Separator());
                        cm.Items.Add(OpUI.MI("Mostrar todas", "eye", () => { foreach (var number in hidden) if (_layoutStore.IsHidden(number)) _layoutStore.ToggleHidden(number); }));
                    }
                    return cm;
                });
                hb.Margin = new Thickness(10, 0, 0, 0);
                AutomationProperties.SetName(hb, $"Ocultas ({hidden.Count})");
                _toolbarMenus.Children.Add(hb);
            }
        }

        /// <summary>
        /// With null text the label shows only the icon.
        /// </summary>
        private static Border ToolbarLabel(string icon, string? text) => OpUI.Box(OpUI.H(5, OpUI.I(icon, 12, AppTheme.TextSecondaryBrush), text != null ? OpUI.T(text, "Caption1", AppTheme.TextSecondaryBrush) : null), AppTheme.SurfaceSecondaryBrush, 9, new Thickness(10, 7, 10, 7));

        private void RenderChips()
        {
            var keep = FocusKeeper.Remember(_chips);
            _chips.Children.Clear();
            foreach (var filter in OperatorPanelViewModel.AllFilters)
            {
                // The selected filter is drawn white on the primary brush and the others in
                // secondary colors.
                bool selected = _vm.StatusFilter == filter;
                var fg = selected ? (System.Windows.Media.Brush)Brushes.White : AppTheme.TextSecondaryBrush;
                var content = OpUI.H(5, OpUI.I(OperatorPanelViewModel.SfSymbol(filter), 10, fg), OpUI.T(OperatorPanelViewModel.Label(filter), "Caption1", fg));
                var pill = OpUI.Box(content, selected ? (System.Windows.Media.Brush)AppTheme.PrimaryBrush : AppTheme.SurfaceSecondaryBrush, 100, new Thickness(11, 6, 11, 6));
                // The click lambda captures this copy of the filter for its own chip.
                var f = filter;
                // Clicking rebuilds the chips to move the highlight, then re-renders the content
                // with the new filter.
                var chip = OpUI.Plain(pill, () => { _vm.StatusFilter = f; RenderChips(); RenderContent(); });
                if (_chips.Children.Count > 0) chip.Margin = new Thickness(8, 0, 0, 0);
                AutomationProperties.SetName(chip, "Filtro " + OperatorPanelViewModel.Label(filter) + (selected ? ", elegido" : ""));
                // The automation id embeds the filter's string form, giving each chip a stable id.
                AutomationProperties.SetAutomationId(chip, "filtroPanel:" + filter);
                _chips.Children.Add(chip);
            }
            keep();
        }

        // ── Content render ────────────────────────────────────────────────

        private void RenderContent()
        {
            // Until the first load finishes, only the loading view is shown, and the inspector is
            // still updated.
            if (!_service.HasLoadedOnce) { ShowOnly(new LoadingView { Message = "Conectando con la centralita…" }); UpdateInspector(); return; }
            // The error view is used only when offline, with no extensions at all and a non-empty
            // error; otherwise any data already received stays visible.
            if (!_service.IsOnline && _service.Extensions.Count == 0 && !string.IsNullOrEmpty(_service.LastError))
            {
                ShowOnly(new EmptyStateView { Icon = "exclamationmark.triangle", Title = "No se puede cargar el panel", Subtitle = _service.LastError });
                UpdateInspector(); return;
            }
            // Sections applies search, status filter, hidden set, grouping and sorting from the
            // view model and layout.
            var sections = _vm.Sections(_service.Extensions, Layout);
            if (sections.Count == 0)
            {
                // The empty message names the search text when there is one, and otherwise
                // mentions the filter.
                ShowOnly(new EmptyStateView { Icon = "person.crop.circle.badge.questionmark", Title = "Sin extensiones", Subtitle = _vm.SearchText.Length == 0 ? "No hay extensiones que coincidan con el filtro actual." : "Ninguna extensión coincide con «" + _vm.SearchText + "»." });
            }
            else
            {
                // The scroll viewer is swapped in only if it is not already the sole child, which
                // keeps its scroll position and the cached cards.
                if (_content.Children.Count != 1 || !ReferenceEquals(_content.Children[0], _scroll)) ShowOnly(_scroll);
                Reconcile(sections);
            }
            // Every path that renders content ends by syncing the inspector with the current
            // selection.
            UpdateInspector();
        }

        private void ShowOnly(UIElement element) { _content.Children.Clear(); _content.Children.Add(element); }

        /// <summary>Updates live cards in place. Card identity follows the extension number across rebuilds.</summary>
        private void Reconcile(List<OperatorPanelViewModel.PanelSection> sections)
        {
            var layout = Layout;
            var customNames = _layoutStore.CustomGroupNames;
            var seenCards = new HashSet<string>();
            var orderedSections = new List<SectionView>();

            foreach (var section in sections)
            {
                // The first time a section id appears, a SectionView is created and cached; later
                // renders update the same instance.
                if (!_sections.TryGetValue(section.Id, out var view)) { view = new SectionView(this); _sections[section.Id] = view; }
                // The custom flag decides whether the header's context menu offers rename and
                // delete.
                view.Update(section, layout.GroupMode == GroupMode.Custom);
                view.Grid.MinItemWidth = layout.Density.CardMinWidth();

                var desired = new List<UIElement>();
                foreach (var ext in section.Items)
                {
                    // Cards are found by extension number, so an extension that changes section
                    // keeps its card; SetChildren moves it out of its old grid.
                    if (!_cards.TryGetValue(ext.Number, out var card)) { card = new ExtensionCardView(this); _cards[ext.Number] = card; }
                    // Passes favorite state, selection, density, the extension's custom group and
                    // all custom group names, so the card can draw its state and build its menus.
                    card.Update(ext, layout.Favorites.Contains(ext.Number), _vm.SelectedNumber == ext.Number, layout.Density, _layoutStore.CustomGroup(ext.Number), customNames);
                    seenCards.Add(ext.Number);
                    desired.Add(card);
                }
                SetChildren(view.Grid, desired);
                orderedSections.Add(view);
            }

            // Order: remove all then add in order
            var currentOrder = _sectionsPanel.Children.Cast<UIElement>().ToList();
            // The panel is rebuilt only when the section order differs. The first section gets no
            // top margin and each later one gets 18.
            if (!currentOrder.SequenceEqual(orderedSections))
            {
                _sectionsPanel.Children.Clear();
                for (int i = 0; i < orderedSections.Count; i++) { orderedSections[i].Margin = new Thickness(0, i == 0 ? 0 : 18, 0, 0); _sectionsPanel.Children.Add(orderedSections[i]); }
            }
            // Views for sections absent from this render are dropped from the cache; a changed
            // section list also changed the order above, so they are already out of the panel.
            foreach (var key in _sections.Keys.Where(k => !sections.Any(s => s.Id == k)).ToList()) _sections.Remove(key);
            // A card for an extension not shown anymore is detached from its grid and forgotten,
            // so if it returns it gets a new card.
            foreach (var gone in _cards.Keys.Where(k => !seenCards.Contains(k)).ToList()) { if (_cards[gone].Parent is Panel p) p.Children.Remove(_cards[gone]); _cards.Remove(gone); }
            // Deferred to Loaded priority so the new layout is measured before header positions
            // are read.
            Dispatcher.BeginInvoke(new Action(UpdatePinnedHeaders), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void UpdatePinnedHeaders()
        {
            // TranslatePoint needs the scroll viewer in the visual tree, so nothing is done before
            // it loads.
            if (!_scroll.IsLoaded) return;
            foreach (var section in _sectionsPanel.Children.OfType<SectionView>())
            {
                if (!section.IsVisible) continue;
                // The section's top edge relative to the viewport; it becomes negative once the
                // section scrolls above the top.
                var top = section.TranslatePoint(new Point(0, 0), _scroll).Y;
                // A section whose top is at -120 gets Pin(120), which moves its header down to
                // stay at the viewport top.
                section.Pin(-top);
            }
        }

        private static void SetChildren(Panel panel, List<UIElement> desired)
        {
            // An unchanged child sequence is left alone, avoiding needless removal and re-adding
            // of the cards.
            if (panel.Children.Cast<UIElement>().SequenceEqual(desired)) return;
            panel.Children.Clear();
            foreach (var element in desired)
            {
                // A WPF element can have only one parent, so a card still in another section's
                // grid is removed from it before being added here.
                if (element is FrameworkElement fe && fe.Parent is Panel sourcePanel && !ReferenceEquals(sourcePanel, panel)) sourcePanel.Children.Remove(element);
                panel.Children.Add(element);
            }
        }

        // ── Inspector ─────────────────────────────────────────────────────

        private void UpdateInspector()
        {
            var number = _vm.SelectedNumber;
            // The extension is looked up again on each render; if the selected number is gone from
            // the service, the inspector closes.
            var ext = number != null ? _service.Ext(number) : null;
            if (ext != null)
            {
                // On the first selection the inspector is created with Deselect as its close
                // action. It slides in from its own width, 360, to 0 with a slight overshoot and
                // fades in.
                if (_inspector == null)
                {
                    _inspector = new ExtensionDetailInspector(ext, () => Deselect());
                    _inspectorHost.Children.Clear();
                    _inspectorHost.Children.Add(_inspector);
                    _inspectorHost.Visibility = Visibility.Visible;
                    _inspectorDivider.Visibility = Visibility.Visible;
                    var slideIn = new DoubleAnimation(360, 0, TimeSpan.FromSeconds(0.35))
                    {
                        EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.2 }
                    };
                    _inspectorShift.BeginAnimation(TranslateTransform.XProperty, slideIn);
                    _inspectorHost.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.25)));
                    return;
                }
                // While it stays open, a new selection or snapshot only updates the existing
                // inspector and does not animate it again.
                _inspector.Update(ext);
                return;
            }
            if (_inspector != null)
            {
                // The field is cleared before the animation, so a new selection during the
                // slide-out creates a fresh inspector.
                _inspector = null;
                var slideOut = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.25))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                };
                slideOut.Completed += (_, _) =>
                {
                    // If a new inspector opened during the slide-out, the host and divider are
                    // left as they are instead of being cleared.
                    if (_inspector != null) return;
                    _inspectorHost.Children.Clear();
                    _inspectorHost.Visibility = Visibility.Collapsed;
                    _inspectorDivider.Visibility = Visibility.Collapsed;
                };
                _inspectorShift.BeginAnimation(TranslateTransform.XProperty, slideOut);
                _inspectorHost.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.25)));
            }
        }

        /// <summary>
        /// Clearing the selection makes the next render close the inspector and unmark the card.
        /// </summary>
        private void Deselect()
        {
            _vm.SelectedNumber = null;
            RenderContent();
        }

        // ── IExtensionCardHost ────────────────────────────────────────────

        public void Select(OperatorExtensionDTO ext)
        {
            // The re-render marks the card as selected and opens or updates the inspector.
            _vm.SelectedNumber = ext.Number;
            RenderContent();
        }

        public void ToggleFavorite(OperatorExtensionDTO ext) => _layoutStore.ToggleFavorite(ext.Number);

        /// <summary>
        /// Puts the current call on hold when it is in any state other than Held, resumes it when
        /// it is held, and does nothing when there is no current call.
        /// </summary>
        public void ToggleHold(OperatorExtensionDTO ext)
        {
            var call = ext.CurrentCall;
            if (call == null) return;
            if (call.State != LiveCallState.Held) { _service.Hold(call); return; }
            _service.Resume(call);
        }

        public void Park(OperatorExtensionDTO ext)
        {
            var call = ext.CurrentCall;
            if (call != null) _service.Park(call);
        }

        public void TransferTo(OperatorExtensionDTO ext, string targetNumber)
        {
            var call = ext.CurrentCall;
            // Sends the extension's current call to the target as a blind transfer; with no
            // current call nothing happens.
            if (call != null) _service.Transfer(call, targetNumber, TransferType.Blind);
        }

        /// <summary>
        /// Lists every user extension except this one, ordered by presence priority and then by
        /// name in the current culture.
        /// </summary>
        public IReadOnlyList<OperatorExtensionDTO> TransferTargets(OperatorExtensionDTO ext) =>
            _service.UserExtensions
                .Where(e => e.Number != ext.Number)
                .OrderBy(e => e.EffectivePresence.SortPriority())
                .ThenBy(e => e.Name, StringComparer.CurrentCulture)
                .ToList();

        public void Call(OperatorExtensionDTO ext) => _service.Originate(ext.Number, null);

        /// <summary>
        /// Sends the opposite of the extension's current DND flag.
        /// </summary>
        public void ToggleDND(OperatorExtensionDTO ext) => _service.SetDND(ext.Number, !ext.Dnd);

        public void Pickup(OperatorExtensionDTO ext) => _service.Pickup(ext.Number);

        public void Hide(OperatorExtensionDTO ext)
        {
            // An already hidden extension is ignored, so no second notice appears. The undo action
            // checks again so it can only unhide the extension.
            if (_layoutStore.IsHidden(ext.Number)) return;
            _layoutStore.ToggleHidden(ext.Number);
            Notices.Success(ext.Name + " (" + ext.ShortNumber + ") oculta del panel", "Deshacer", () =>
            {
                if (_layoutStore.IsHidden(ext.Number)) _layoutStore.ToggleHidden(ext.Number);
            });
        }

        // A parked call's card carries its park id: dropped on an extension it is retrieved there.
        public void TransferDrop(OperatorExtensionDTO ext, DraggableCall drag)
        {
            // Otherwise the dragged id is treated as a live call and blind-transferred to this
            // extension.
            if (_service.Parked.FirstOrDefault(p => p.Id == drag.CallId) is { } parked) _service.Retrieve(parked, ext.Number);
            else _service.Transfer(drag.CallId, ext.Number, TransferType.Blind);
        }

        public void Supervise(OperatorExtensionDTO ext, SupervisorMode mode) => _service.Monitor(ext.Number, mode);

        public void AssignGroup(OperatorExtensionDTO ext, string group) => _layoutStore.SetCustomGroup(group, ext.Number);

        public void RequestNewGroup(OperatorExtensionDTO ext)
        {
            // The prompt starts empty; the value entered becomes the group that this extension is
            // assigned to.
            MacAlert.Prompt("Nuevo grupo propio", "Nombre del grupo", "Crear", "", value => _layoutStore.SetCustomGroup(value, ext.Number));
        }

        /// <summary>
        /// A section is a header above an adaptive grid of cards. The header has z-index 1 so it
        /// draws over the cards while Pin shifts it down.
        /// </summary>
        private class SectionView : StackPanel
        {
            private readonly Border _header = new Border { Padding = new Thickness(16, 6, 16, 6), Background = AppTheme.Brush(AppTheme.Background, 0.96) };
            public AdaptiveGrid Grid { get; } = new AdaptiveGrid { Margin = new Thickness(16, 0, 16, 0) };
            private string _title = "";
            private bool _customMode;
            private readonly OperatorPanelView _owner;
            private readonly TranslateTransform _pin = new TranslateTransform();

            public SectionView(OperatorPanelView owner)
            {
                _owner = owner;
                _header.RenderTransform = _pin;
                Panel.SetZIndex(_header, 1);
                Children.Add(_header);
                Children.Add(Grid);
                // The menu is rebuilt on every opening, so it uses the section's title and mode at
                // that time.
                _header.ContextMenuOpening += (_, e) =>
                {
                    // The menu appears only for custom groups; any other section prevents the menu from opening.
                    if (!_customMode || _title == "Sin grupo") { e.Handled = true; return; }
                    // Copied so rename and delete act on the group named when the menu opened,
                    // even if a later Update changes _title.
                    var title = _title;
                    var cm = new ContextMenu();
                    cm.Items.Add(OpUI.MI("Renombrar grupo…", "pencil", () => MacAlert.Prompt("Renombrar grupo", "Nombre del grupo", "Renombrar", title, value => OperatorLayoutStore.Shared.RenameGroup(title, value))));
                    cm.Items.Add(OpUI.MI("Eliminar grupo", "trash", () => OperatorLayoutStore.Shared.DeleteGroup(title), true));
                    _header.ContextMenu = cm;
                };
                _header.ContextMenu = new ContextMenu();
            }

            public void Pin(double y)
            {
                // Keeps the header inside its own section. With section height 400 and header 30:
                // y 120 stays 120, y 500 becomes 370, and y -50 becomes 0.
                y = Math.Max(0, Math.Min(y, ActualHeight - _header.ActualHeight));
                // Changes of 0.1 or less are ignored, so repeated scroll events do not reassign
                // the transform for no visible change.
                if (Math.Abs(_pin.Y - y) > 0.1) _pin.Y = y;
            }

            /// <summary>
            /// Rebuilds the header content on each render: title, item count pill, and an
            /// active-call count only when it is above zero.
            /// </summary>
            public void Update(OperatorPanelViewModel.PanelSection section, bool customMode)
            {
                _title = section.Title;
                _customMode = customMode;
                var countPill = OpUI.Box(OpUI.T($"{section.Items.Count}", "Caption1", AppTheme.TextSecondaryBrush), AppTheme.SurfaceSecondaryBrush, 100, new Thickness(7, 1, 7, 1));
                var content = OpUI.H(8, OpUI.T(section.Title, "Headline"), countPill, section.ActiveCount > 0 ? OpUI.T($"{section.ActiveCount} activas", "Caption2", AppTheme.ErrorBrush) : null);
                _header.Child = content;
                Grid.Margin = new Thickness(16, 0, 16, 0);
            }
        }
    }
}
