using System.Windows;
using System.Windows.Controls;
using MideVio.Core.SIP;
using MideVio.Features.Operator;
using MideVio.Theme;

namespace MideVio.Features.Logging;

/// <summary>Registros: las entradas recientes del registro de actividad, la más nueva abajo.</summary>
public sealed class ActivityLogView : UserControl
{
    private readonly ActivityLogManager _log = ActivityLogManager.Shared;
    private readonly StackPanel _list = new() { Margin = new Thickness(16, 8, 16, 16) };
    private readonly ScrollViewer _scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    public ActivityLogView()
    {
        Background = AppTheme.BackgroundBrush;
        _scroll.Content = _list;
        Content = _scroll;
        Loaded += (_, _) => { _log.Changed += OnChanged; Render(); };
        Unloaded += (_, _) => _log.Changed -= OnChanged;
    }

    private int _renderQueued;

    // Entries come from any thread; a burst of them is rebuilt once, on the UI thread.
    private void OnChanged()
    {
        if (Interlocked.Exchange(ref _renderQueued, 1) == 0)
            Dispatcher.BeginInvoke(() => { _renderQueued = 0; Render(); });
    }

    private void Render()
    {
        _list.Children.Clear();
        foreach (var e in _log.Entries)
        {
            var color = e.Level switch
            {
                LogLevel.Error => AppTheme.ErrorBrush,
                LogLevel.Warning => AppTheme.WarningBrush,
                LogLevel.Sent => AppTheme.PrimaryBrush,
                LogLevel.Received => AppTheme.SuccessBrush,
                _ => AppTheme.TextSecondaryBrush,
            };
            var message = OpUI.T(e.Message, "Footnote");
            message.TextWrapping = TextWrapping.Wrap;
            message.Margin = new Thickness(10, 0, 0, 0);
            var stamp = OpUI.H(10, OpUI.Mono($"{e.Time:HH:mm:ss}", 12, FontWeights.Normal, AppTheme.TextTertiaryBrush),
                OpUI.Mono($"{e.Category,-8}", 12, FontWeights.SemiBold, color));
            stamp.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(stamp, Dock.Left);
            // The message is the last child of the DockPanel: it takes the remaining width and wraps.
            _list.Children.Add(new DockPanel { Margin = new Thickness(0, 2, 0, 2), Children = { stamp, message } });
        }
        _scroll.ScrollToEnd();
    }
}
