/*
 * Shows the call history as a filter bar above a list that is rebuilt from scratch on every
 * view-model property change. Loading the history, the periodic refresh and the subscription to
 * the static CallRegistered event begin when the control loads. The refresh and the subscription
 * end when it unloads. Each row's call, delete and context-menu actions go to the SIP manager or
 * the view model. Deletions raise a notice whose "Deshacer" action is the undo delegate returned
 * by the view model.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using MideVio.Components;
using MideVio.Core.SIP;
using MideVio.Models;
using MideVio.Theme;

namespace MideVio.Features.Calls;

/// <summary>
/// Historial de llamadas. Se refresca automáticamente y al registrarse una llamada.
/// Los nombres se resuelven contra la agenda.
/// </summary>
public partial class CallHistoryView : UserControl
{
    private readonly CallViewModel _viewModel = new();
    private readonly SIPManager _sipManager = SIPManager.Shared;

    public CallHistoryView()
    {
        InitializeComponent();

        // Any property change triggers a full Render, so the list follows filter, loading and
        // history changes without per-property handling.
        _viewModel.PropertyChanged += (_, _) => Render();
        Loaded += OnLoaded;
        // CallRegistered is static, so it would keep this view reachable after unloading. It is
        // detached here and attached again in OnLoaded, which keeps the subscription paired across
        // load and unload cycles.
        Unloaded += (_, _) => { _viewModel.StopAutoRefresh(); CallViewModel.CallRegistered -= OnCallRegistered; };

        BuildFilterBar();
        Render();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        CallViewModel.CallRegistered += OnCallRegistered;
        // Auto refresh is started only after this initial load has completed.
        await _viewModel.LoadCallHistory();
        _viewModel.StartAutoRefresh();
    }

    /// <summary>
    /// BeginInvoke queues RefreshNow on this view's dispatcher instead of calling it directly, so
    /// it runs on the UI thread whichever thread raises the event.
    /// </summary>
    private void OnCallRegistered() => Dispatcher.BeginInvoke(new Action(_viewModel.RefreshNow));

    private void BuildFilterBar()
    {
        var keep = FocusKeeper.Remember(FilterPanel);
        // The delegate returned by FocusKeeper.Remember is queued at Background priority, so it
        // runs after the panel below has been cleared and refilled.
        Dispatcher.BeginInvoke(keep, System.Windows.Threading.DispatcherPriority.Background);

        FilterPanel.Children.Clear();
        foreach (var filter in CallViewModel.FilterOptions)
        {
            var selected = _viewModel.SelectedFilter == filter;
            var button = new Button { Style = (Style)FindResource("PlainButton") };
            var pill = new Border
            {
                Background = selected ? AppTheme.Brush(AppTheme.Primary, 0.1) : Brushes.Transparent,
                Padding = new Thickness(12, 6, 12, 6), CornerRadius = new CornerRadius(6),
                Child = new TextBlock
                {
                    Text = CallViewModel.FilterLabel(filter), Style = (Style)FindResource("Caption1"),
                    FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = selected ? AppTheme.PrimaryBrush : AppTheme.TextSecondaryBrush
                }
            };
            button.Content = pill;
            // The bar is rebuilt after each selection, so the highlight and the ", elegido"
            // automation suffix move to the newly chosen filter.
            button.Click += (_, _) => { _viewModel.SelectedFilter = filter; BuildFilterBar(); };
            AutomationProperties.SetName(button, "Filtro " + CallViewModel.FilterLabel(filter) + (selected ? ", elegido" : ""));
            AutomationProperties.SetAutomationId(button, $"filtroHistorial:{filter}");
            FilterPanel.Children.Add(button);
        }
    }

    private void Render()
    {
        ClearButton.Visibility = _viewModel.CallHistory.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // The spinner shows only while loading with an empty history. A refresh with, say, 3 calls
        // already loaded keeps the list visible instead.
        var loading = _viewModel.IsLoading && _viewModel.CallHistory.Count == 0;
        var calls = _viewModel.FilteredCalls;

        LoadingSpinner.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        // The empty state and the list are mutually exclusive, and both stay hidden while the
        // spinner is shown.
        EmptyState.Visibility = !loading && calls.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ListScroll.Visibility = !loading && calls.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        var keep = FocusKeeper.Remember(CallList);
        CallList.Children.Clear();
        for (var i = 0; i < calls.Count; i++)
        {
            var call = calls[i];
            var name = _viewModel.ResolvedName(call);
            var row = new CallHistoryRow(call, name,
                onCallback: () => _sipManager.MakeCall(call.DisplayNumber, name),
                onDelete: () => Delete(call, name))
            { ContextMenu = BuildContextMenu(call, name) };
            CallList.Children.Add(row);

            // Dividers go only between rows: 4 calls give 4 rows and 3 dividers.
            if (i < calls.Count - 1)
                CallList.Children.Add(new Border { Style = (Style)FindResource("Divider"), Margin = new Thickness(16, 0, 0, 0) });
        }

        keep();
    }

    private ContextMenu BuildContextMenu(CallRecord call, string name)
    {
        var menu = new ContextMenu();
        var callItem = new MenuItem { Header = "Llamar" }; Mac.SetSymbol(callItem, "phone");
        callItem.Click += (_, _) => _sipManager.MakeCall(call.DisplayNumber, name);
        menu.Items.Add(callItem);
        var copy = new MenuItem { Header = "Copiar número" }; Mac.SetSymbol(copy, "doc.on.clipboard");
        // Any exception from the clipboard is swallowed, so a failed copy does nothing instead of
        // escaping the click handler.
        copy.Click += (_, _) => { try { System.Windows.Clipboard.SetText(call.DisplayNumber); } catch { } };
        menu.Items.Add(copy);
        menu.Items.Add(new Separator());
        var remove = new MenuItem { Header = "Eliminar" }; Mac.SetSymbol(remove, "trash"); Mac.SetIsDestructive(remove, true);
        remove.Click += (_, _) => Delete(call, name);
        menu.Items.Add(remove);
        return menu;
    }

    private void Delete(CallRecord call, string name)
    {
        var undo = _viewModel.DeleteCall(call);
        Notices.Success($"Llamada de {name} eliminada del historial", "Deshacer", undo);
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // Read before ClearAll, so the notice reports how many calls existed before clearing.
        var count = _viewModel.CallHistory.Count;
        var undo = _viewModel.ClearAll();
        Notices.Success($"Historial vaciado ({count} llamadas)", "Deshacer", undo);
    }
}
