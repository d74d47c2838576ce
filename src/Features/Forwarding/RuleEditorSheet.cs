/*
 * Edit sheet for one forwarding rule type. It builds its form in code and seeds the fields from
 * the matching rule in the view model. On Apply or Ctrl+Enter it hands the values back to the view
 * model and dismisses itself. Cancel dismisses without calling the view model, so nothing is
 * saved.
 */
using System.Windows;
using System.Windows.Controls;
using MideVio.Components;
using MideVio.Models;
using MideVio.Theme;
using static MideVio.Features.Settings.Ui;

namespace MideVio.Features.Forwarding;

/// <summary>Hoja de edición de un desvío.</summary>
public sealed class RuleEditorSheet : UserControl
{
    private readonly ForwardingViewModel _vm;
    private readonly ForwardingType _ruleType;

    private readonly TextBox _destination = new() { Style = S("RoundedTextBox") };
    private readonly System.Windows.Controls.Primitives.ToggleButton _enabled = new() { Style = S("MacSwitch") };
    private readonly ComboBox _timeout = new() { Style = S("MacPopupButton") };

    public RuleEditorSheet(ForwardingViewModel vm, ForwardingType ruleType)
    {
        _vm = vm;
        _ruleType = ruleType;

        Background = AppTheme.BackgroundBrush;
        Mac.SetPlaceholder(_destination, "Número o extensión");
        Mac.SetTint(_enabled, AppTheme.ForwardingColorBrush);
        // Fixed choices from 5 to 60 seconds; with SelectedValuePath set to Value, SelectedValue
        // reads and writes the seconds number, not the option object.
        _timeout.ItemsSource = new[] { 5, 10, 15, 20, 25, 30, 45, 60 }.Select(s => new Opt($"{s} segundos", s)).ToList();
        _timeout.SelectedValuePath = "Value";

        // Cabecera.
        var header = HStack(12, IconCircle(Icon(ruleType.Icon(), 18, AppTheme.ForwardingColorBrush), AppTheme.ForwardingColor), VStack(2, HorizontalAlignment.Left,
            Text(ruleType.DisplayName(), "BodyMedium"),
            Text(ruleType.Description(), "Caption1", AppTheme.TextSecondaryBrush)));
        header.Margin = new Thickness(16);

        var form = new StackPanel { Margin = new Thickness(20, 16, 20, 4) };
        form.Children.Add(FormSection("Estado", FormRow("Activado", WrapRight(_enabled))));
        form.Children.Add(FormSection("Destino", FormRow("Número o extensión", _destination, controlWidth: 180)));
        if (ruleType == ForwardingType.NoAnswer)
            form.Children.Add(FormSection("Tiempo sin respuesta", FormRow("Segundos", _timeout, controlWidth: 130)));
        form.Children.Add(FormSection(null, FormNote("Los cambios se aplican directamente en la centralita.")));

        var footer = HStack(0, MacButton("Cancelar", () => Sheet.Dismiss(this), prominent: false), null /*spring*/, MacButton("Aplicar", Apply, prominent: true));
        footer.Margin = new Thickness(16);

        var container = new DockPanel();
        // Dock order sets the layout: header and divider go at the top and the footer at the
        // bottom. The divider docked bottom after the footer sits just above it, and the scroll
        // viewer, added last, fills the remaining space.
        foreach (UIElement bar in new UIElement[] { header, Divider() })
        { DockPanel.SetDock(bar, Dock.Top); container.Children.Add(bar); }
        DockPanel.SetDock(footer, Dock.Bottom); container.Children.Add(footer);
        var footerBorder = Divider(); DockPanel.SetDock(footerBorder, Dock.Bottom); container.Children.Add(footerBorder);
        container.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = form });
        Content = container;

        // Without a rule of this type the fields start blank, off and at 20 seconds, and Apply
        // changes nothing because both view model calls return early.
        var rule = vm.Rules.FirstOrDefault(r => r.Type == ruleType);
        _destination.Text = rule?.Destination ?? "";
        _timeout.SelectedValue = rule?.Timeout ?? 20;
        _enabled.IsChecked = rule?.Enabled ?? false;

        // Only Ctrl+Enter is handled; plain Enter passes through.
        PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter && System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control)) { Apply(); e.Handled = true; } };
    }

    private static Grid WrapRight(FrameworkElement el) { el.HorizontalAlignment = HorizontalAlignment.Right; return new Grid { Children = { el } }; }

    private void Apply()
    {
        // Both calls schedule a delayed save, and the second cancels the first's wait, so one POST
        // carries both values. Types other than NoAnswer pass a null timeout, which keeps the
        // stored one; an empty picker falls back to 20.
        _vm.SetRuleEnabled(_ruleType, _enabled.IsChecked == true);
        _vm.UpdateRule(_ruleType, _destination.Text, _ruleType == ForwardingType.NoAnswer ? (_timeout.SelectedValue as int? ?? 20) : (int?)null);
        Sheet.Dismiss(this, true);
    }
}
