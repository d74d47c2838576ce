/*
 * Lays out the main content as a stack: a row of section buttons, a row of tab buttons for
 * sections with more than one tab, a call panel shown only during a call, and the chosen
 * destination with a notice layer over it. _selected records what is shown. Show sets it, swaps
 * the content and calls RenderBar, which rebuilds both button rows from _selected and the unread
 * count. Changes in operator mode or app module run Show again with the same item, so a
 * destination that has just become hidden falls back to the first visible one.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MideVio.Components;
using MideVio.Core.Conversations;
using MideVio.Core.Network;
using MideVio.Core.SIP;
using MideVio.Features.Calls;
using MideVio.Features.Operator;
using MideVio.Theme;

namespace MideVio.Navigation;

/// <summary>
/// La vista principal: barra de categorías arriba, las pestañas de la categoría, el destino
/// elegido, los avisos flotantes y, mientras hay una llamada, el panel de llamada.
/// </summary>
public sealed class MainSidebarView : UserControl
{
    /// <summary>True while the last move between sections or tabs came from the keyboard, so the
    /// destination does not steal the focus from the bar.</summary>
    public static bool KeyboardNavigating { get; private set; }

    /// <summary>
    /// These are shared singletons; the handlers added on Loaded are removed on Unloaded, so an
    /// unloaded view stops reacting to them.
    /// </summary>
    private readonly ProvisioningManager _provisioning = ProvisioningManager.Shared;
    private readonly SIPManager _sip = SIPManager.Shared;
    private readonly ConversationsService _conversations = ConversationsService.Shared;
    private readonly StackPanel _sections = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly StackPanel _tabs = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
    private readonly ContentControl _content = new() { Focusable = false };
    private readonly ContentControl _callPanel = new() { Focusable = false };
    /// <summary>
    /// Assigned by Show in the constructor, so RenderBar and OnModeChanged always have a current
    /// destination to work from.
    /// </summary>
    private SidebarItem _selected;

    public MainSidebarView()
    {
        var bar = new StackPanel { Children = { _sections, _tabs } };
        var barHost = new Border { Background = AppTheme.SidebarBackgroundBrush, Padding = new Thickness(12, 10, 12, 10), Child = bar };
        var divider = new Border { Style = OpUI.S("Divider") };
        var root = new DockPanel();
        // The three Dock.Top children stack in this order. The Grid added last fills the rest, and
        // because NoticeHost is its later child it draws over _content.
        foreach (var top in new UIElement[] { barHost, divider, _callPanel })
        {
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);
        }
        root.Children.Add(new Grid { Children = { _content, new NoticeHost() } });
        Content = root;

        Loaded += (_, _) =>
        {
            _provisioning.OperatorModeChanged += OnModeChanged;
            _provisioning.AppModuleChanged += OnModeChanged;
            _sip.PropertyChanged += OnSipChanged;
            _conversations.PropertyChanged += OnConversationsChanged;
            // Replays an ActiveCall change so that a call already in progress when the view loads
            // gets its panel at once.
            OnSipChanged(null, new PropertyChangedEventArgs(nameof(SIPManager.ActiveCall)));
            RenderBar();
        };
        Unloaded += (_, _) =>
        {
            _provisioning.OperatorModeChanged -= OnModeChanged;
            _provisioning.AppModuleChanged -= OnModeChanged;
            _sip.PropertyChanged -= OnSipChanged;
            _conversations.PropertyChanged -= OnConversationsChanged;
        };
        // This runs before the view is in a window, so RenderBar cannot set the title yet; the
        // RenderBar on Loaded does. It relies on at least one section being visible.
        Show(VisibleSections().First().Tabs()[0]);
    }

    /// <summary>Shows a destination, switching to its section (Ctrl+, opens Settings).</summary>
    public void Select(SidebarItem item)
    {
        // Only Select updates this flag; the Show calls made on mode changes leave it as it was.
        KeyboardNavigating = InputManager.Current.MostRecentInputDevice is KeyboardDevice;
        Show(item);
    }

    /// <summary>
    /// Sections keep the order of AllCases. Operator-only ones are dropped while operator mode is
    /// off.
    /// </summary>
    private AppSection[] VisibleSections() => AppSectionExtensions.AllCases
        .Where(s => !s.IsOperatorOnly() || _provisioning.OperatorEnabled).ToArray();

    private void Show(SidebarItem item)
    {
        // An operator-only destination is not reachable while operator mode is off.
        if (!VisibleSections().Contains(item.Section())) item = VisibleSections().First().Tabs()[0];
        // For example, if operator mode is switched off while an operator-only tab is open, this
        // lands on the first tab of the first visible section.
        _selected = item;
        _content.Content = item.Destination();
        // The Conversaciones badge counts from the start, not only once that tab has been opened.
        if (_provisioning.OperatorEnabled) _conversations.Start();
        RenderBar();
    }

    /// <summary>
    /// The change is handled later on the dispatcher, and Show runs with the current item so that
    /// visibility is checked again.
    /// </summary>
    private void OnModeChanged() => Dispatcher.BeginInvoke(() => Show(_selected));

    private void OnConversationsChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only UnreadTotal matters here, because RenderBar uses nothing else from the service.
        if (e.PropertyName == nameof(ConversationsService.UnreadTotal)) RenderBar();
    }

    // The call panel is there only while a call exists.
    private void OnSipChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SIPManager.ActiveCall)) return;
        if (_sip.ActiveCall == null) _callPanel.Content = null;
        else _callPanel.Content ??= new CallBarView();
    }

    private void RenderBar()
    {
        var current = _selected.Section();
        // The title is set only once the view belongs to a window.
        if (Window.GetWindow(this) is { } window) window.Title = $"MideVio — {current.Title()}";
        _sections.Children.Clear();
        foreach (var section in VisibleSections())
        {
            var selected = section == current;
            var fg = selected ? AppTheme.PrimaryBrush : AppTheme.TextSecondaryBrush;
            // Only the Conversations section carries a badge; a count of 0 passes null in place of
            // the badge, so none is drawn.
            var unread = section == AppSection.Conversations ? _conversations.UnreadTotal : 0;
            var button = OpUI.Plain(OpUI.V(3,
                    OpUI.I(section.Icon(), 18, fg),
                    OpUI.H(4, OpUI.T(section.Title(), "Caption1", fg, selected ? FontWeights.SemiBold : null),
                        unread > 0 ? OpUI.Box(OpUI.T($"{unread}", "Caption2", AppTheme.WhiteBrush), AppTheme.ErrorBrush, 100, new Thickness(5, 0, 5, 0)) : null)),
                () => Select(section.Tabs()[0]), section.Title());
            // Centres the icon and the title row within the vertical stack of each section button.
            foreach (var child in ((StackPanel)button.Content).Children.OfType<FrameworkElement>())
                child.HorizontalAlignment = HorizontalAlignment.Center;
            button.Margin = new Thickness(14, 0, 14, 0);
            _sections.Children.Add(button);
        }

        _tabs.Children.Clear();
        var tabs = current.Tabs();
        // A single-tab section hides the row, though its one button is still built.
        _tabs.Visibility = tabs.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var tab in tabs)
        {
            var selected = tab == _selected;
            var label = OpUI.T(tab.TabTitle(), "Footnote", selected ? AppTheme.WhiteBrush : AppTheme.TextPrimaryBrush);
            var button = OpUI.Plain(OpUI.Box(label, selected ? AppTheme.PrimaryBrush : AppTheme.SurfaceBrush, 6, new Thickness(14, 4, 14, 4)),
                () => Select(tab), tab.TabTitle());
            button.Margin = new Thickness(2, 0, 2, 0);
            // A call dragged over another tab opens it, so it can be dropped there (Extensiones ↔ Aparcadas).
            button.AllowDrop = true;
            // Selecting calls RenderBar, which rebuilds the whole tab row, including the button
            // under the drag. The check skips the tab that is already selected, so entering it
            // does not rebuild the row again.
            button.DragEnter += (_, _) => { if (tab != _selected) Select(tab); };
            _tabs.Children.Add(button);
        }
    }
}
