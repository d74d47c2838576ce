/*
 * Shows call-forwarding settings as a column of cards built from a ForwardingViewModel: extension
 * info, do-not-disturb, forward-always and the conditional rules. Any view-model property change
 * other than StatusMessage throws away and rebuilds every card, while a status change only redraws
 * the status panel inside a host that is reused across rebuilds. Toggles write straight back
 * through SetDND and SetRuleEnabled, and clicking a rule card opens an editor sheet for that
 * forwarding type. The first Render runs before data exists, and Load starts once the control is
 * loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MideVio.Components;
using MideVio.Features.Settings;
using MideVio.Models;
using MideVio.Theme;
namespace MideVio.Features.Forwarding;
public sealed class ForwardingView : UserControl
{
    private readonly ForwardingViewModel _vm;
    private readonly StackPanel _stack = new() { Margin = new Thickness(20) };
    /// <summary>
    /// Created once and re-added on every Render, so the current status panel survives full
    /// rebuilds of the other cards.
    /// </summary>
    private readonly ContentControl _statusHost = new() { Focusable = false };
    public ForwardingView()
    {
        _vm = new ForwardingViewModel();
        Background = AppTheme.BackgroundBrush;
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _stack };
        // Toggles and cards are recreated on each full Render, so handlers captured by old
        // controls are discarded with them.
        _vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ForwardingViewModel.StatusMessage)) RenderStatus(); else Render(); };
        Render();
        // The async lambda is awaited inside the handler; Render has already drawn the empty or
        // loading state before any data arrives.
        Loaded += async (_, _) => await _vm.Load();
    }
    private void Render()
    {
        _stack.Children.Clear();
        var cards = new List<UIElement>
        { ExtensionCard(), DndCard(), ForwardAlwaysCard(), ConditionalRulesSection(), _statusHost };
        var first = true;
        foreach (var c in cards)
        {
            // Null entries fail this pattern and are skipped, e.g. ForwardAlwaysCard when no
            // Always rule exists; first stays true, so the next real card still gets no top
            // margin.
            if (c is not FrameworkElement fe) continue;
            // WPF rejects adding an element that still has a Panel parent, so any such parent is
            // detached first.
            if (fe.Parent is Panel p) p.Children.Remove(fe);
            fe.Margin = new Thickness(0, first ? 0 : 16, 0, 0);
            _stack.Children.Add(fe);
            first = false;
        }
    }
    private Border ExtensionCard()
    {
        var info = Ui.VStack(4, HorizontalAlignment.Left,
            Ui.Text("Desvíos de llamada", "Title3"),
            _vm.ExtensionNumber is { } n ? Ui.Text("Ext. " + n + (_vm.ExtensionName is { } nm ? " - " + nm : ""), "Footnote", AppTheme.TextSecondaryBrush) : null);
        UIElement? statusPill = null;
        if (_vm.IsLoading) statusPill = new Spinner { Size = 14 };
        else if (_vm.Rules.Count(r => r.Enabled) is { } active && active > 0)
        {
            statusPill = new Border { Padding = new Thickness(10,4,10,4), CornerRadius = new CornerRadius(100),
                Background = AppTheme.Brush(AppTheme.Success, 0.12), VerticalAlignment = VerticalAlignment.Center,
                Child = Ui.Text($"{active} activo{(active > 1 ? "s" : "")}", "Caption1", AppTheme.SuccessBrush, FontWeights.SemiBold) };
        }
        return Ui.Card(Ui.HStack(14,
            Ui.IconCircle(Ui.Icon("arrow.uturn.forward.circle.fill", 22, AppTheme.ForwardingColorBrush), AppTheme.ForwardingColor, 44, 0.15),
            info, null, statusPill ?? new Border()), new Thickness(16), 12);
    }
    private Border DndCard()
    {
        var toggle = new System.Windows.Controls.Primitives.ToggleButton { Style = Ui.S("MacSwitch"), IsChecked = _vm.DndEnabled };
        Mac.SetTint(toggle, AppTheme.WarningBrush);
        // Click reads IsChecked after the user has flipped it; setting IsChecked in code does not
        // raise Click, so the initial value does not call SetDND.
        toggle.Click += (_, _) => _vm.SetDND(toggle.IsChecked == true);
        return Ui.Card(Ui.HStack(14,
            Ui.IconCircle(Ui.Icon("moon.fill", 16, AppTheme.WarningBrush), AppTheme.Warning, 34, 0.12),
            Ui.VStack(2, HorizontalAlignment.Left,
                Ui.Text("No molestar"),
                Ui.Text("Rechaza todas las llamadas", "Caption1", AppTheme.TextSecondaryBrush)),
            null, toggle), new Thickness(16), 12);
    }
    private UIElement? ForwardAlwaysCard()
    {
        var rule = _vm.Rules.FirstOrDefault(r => r.Type == ForwardingType.Always);
        // Returning null leaves the card out; Render's loop skips it.
        if (rule == null) return null;
        // The destination is shown only when the rule is enabled and has a non-empty destination;
        // otherwise a generic caption appears.
        var sub = rule.Enabled && rule.Destination.Length > 0
            ? (UIElement)Ui.HStack(4, Ui.Icon("arrow.right", 9, AppTheme.ForwardingColorBrush), Ui.Text(rule.DisplayDestination, "Footnote", AppTheme.ForwardingColorBrush, FontWeights.Medium))
            : Ui.Text("Desviar todas las llamadas", "Caption1", AppTheme.TextSecondaryBrush);
        return Ui.Plain(Ui.Card(Ui.HStack(14,
            Ui.IconCircle(Ui.Icon("arrow.uturn.forward", 16, AppTheme.ForwardingColorBrush), AppTheme.ForwardingColor, 34, 0.12),
            Ui.VStack(2, HorizontalAlignment.Left,
                Ui.Text("Desvío siempre"), sub),
            null, RuleToggle(rule), Ui.Icon("chevron.right", 11, AppTheme.TextTertiaryBrush)), new Thickness(16), 12),
            () => OpenEditor(ForwardingType.Always));
    }
    private StackPanel ConditionalRulesSection()
    {
        var children = new List<UIElement> { Ui.Text("Desvíos condicionales", "Footnote", AppTheme.TextSecondaryBrush, FontWeights.SemiBold) };
        ((FrameworkElement)children[0]).Margin = new Thickness(4, 0, 4, 0);
        // Every rule that is not Always becomes a row in the view model's order; with none, only
        // the section header remains.
        children.AddRange(_vm.Rules.Where(r => r.Type != ForwardingType.Always).Select(ConditionalRuleRow));
        return Ui.VStack(10, HorizontalAlignment.Stretch, children.ToArray());
    }
    private Button ConditionalRuleRow(ForwardingRule rule)
    {
        var iconBrush = rule.Enabled ? AppTheme.ForwardingColorBrush : AppTheme.TextTertiaryBrush;
        var badge = new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(19),
            Background = rule.Enabled ? AppTheme.Brush(AppTheme.ForwardingColor, 0.15) : AppTheme.SurfaceSecondaryBrush,
            Child = Ui.Icon(rule.Type.Icon(), 15, iconBrush), VerticalAlignment = VerticalAlignment.Center };
        UIElement? destLine = null;
        if (rule.Enabled && rule.Destination.Length > 0)
        {
            destLine = Ui.HStack(4,
                Ui.Icon("arrow.right", 9, AppTheme.ForwardingColorBrush),
                Ui.Text(rule.DisplayDestination, "Caption1", AppTheme.ForwardingColorBrush, FontWeights.Medium),
                rule.Type == ForwardingType.NoAnswer && rule.Timeout is { } t ? Ui.Text($"({t}s)", "Caption2", AppTheme.ForwardingColorBrush) : new Border());
        }
        var text = Ui.VStack(3, HorizontalAlignment.Left,
            Ui.Text(rule.Type.DisplayName()),
            Ui.Text(rule.Type.Description(), "Caption1", AppTheme.TextSecondaryBrush),
            destLine);
        return Ui.Plain(Ui.Card(Ui.HStack(14,
            badge, text, null, RuleToggle(rule),
            Ui.Icon("chevron.right", 11, AppTheme.TextTertiaryBrush)), new Thickness(14), 12),
            () => OpenEditor(rule.Type));
    }
    private System.Windows.Controls.Primitives.ToggleButton RuleToggle(ForwardingRule rule)
    {
        var toggle = new System.Windows.Controls.Primitives.ToggleButton { Style = Ui.S("MacSwitch"), IsChecked = rule.Enabled };
        Mac.SetTint(toggle, AppTheme.ForwardingColorBrush);
        // Marking the routed Click as handled stops it bubbling to ancestors that listen for it,
        // so flipping a switch inside a clickable card should not also run the card's action.
        toggle.Click += (_, e) => { e.Handled = true; _vm.SetRuleEnabled(rule.Type, toggle.IsChecked == true); };
        return toggle;
    }
    private void OpenEditor(ForwardingType type)
        => Sheet.Show(new RuleEditorSheet(_vm, type) { Width = 380, Height = 360 }, 380, 360);
    private void RenderStatus()
    {
        // A null StatusMessage clears the host, removing any earlier panel.
        if (_vm.StatusMessage is not { } status) { _statusHost.Content = null; return; }
        var color = status.IsError ? AppTheme.Error : AppTheme.Success;
        var panel = new Border
        {
            Padding = new Thickness(12), CornerRadius = new CornerRadius(10),
            Background = AppTheme.Brush(color, 0.08),
            Child = Ui.HStack(10,
                Ui.Icon(status.IsError ? "exclamationmark.triangle.fill" : "checkmark.circle.fill", 13, AppTheme.Brush(color)),
                Ui.Text(status.Text, "Footnote", AppTheme.Brush(color)))
        };
        _statusHost.Content = panel;
        // A new TranslateTransform is assigned before animating, because the cast below requires
        // RenderTransform to be one.
        panel.RenderTransform = new TranslateTransform();
        // The panel fades from 0 to 1 while sliding up from 12 pixels below to its place, both
        // over 0.3 seconds.
        panel.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.3)));
        ((TranslateTransform)panel.RenderTransform).BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(12, 0, TimeSpan.FromSeconds(0.3)));
    }
}
