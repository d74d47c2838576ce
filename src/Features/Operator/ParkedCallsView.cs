using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MideVio.Components;
using MideVio.Core.Operator;
using MideVio.Models.Operator;
using MideVio.Theme;

namespace MideVio.Features.Operator;

/// Parked calls board — a grid of the parked calls waiting to be picked up.
public partial class ParkedCallsView : System.Windows.Controls.UserControl
{
    private readonly OperatorService _service = OperatorService.Shared;
    private readonly TextBlock _subtitle = OpUI.T("", "Caption1", AppTheme.TextSecondaryBrush);
    private readonly Grid _content = new();
    private readonly FrameworkElement _dropOverlay;
    /// <summary>
    /// Cards are matched to parked calls by Id, and an existing card is reused only when its Parked
    /// value still equals the current one.
    /// </summary>
    private readonly List<ParkedCallCard> _cards = new();   // one per parked call, kept alive so its 1s ticker doesn't jump on every refresh
    private readonly AdaptiveGrid _grid = new() { MinItemWidth = 260, Spacing = 12, Margin = new System.Windows.Thickness(16) };
    private readonly System.Windows.Controls.ScrollViewer _scroll = new() { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
    private readonly EmptyStateView _empty = new()
    {
        Icon = "parkingsign", Title = "No hay llamadas aparcadas",
        Subtitle = "Aparca una llamada desde el panel (botón Aparcar o arrastrándola aquí) y aparecerá en este espacio para recogerla.",
    };

    public ParkedCallsView()
    {
        InitializeComponent();
        _scroll.Content = _grid;

        _dropOverlay = DropOverlay();

        var header = new StackPanel
        {
            Children =
            {
                new Border { Padding = new System.Windows.Thickness(16), Background = AppTheme.SurfaceBrush, Child = OpUI.Row(8,
                    new UIElement?[] { OpUI.V(2, OpUI.T("Llamadas aparcadas", "Title2"), _subtitle) },
                    new UIElement?[] { OpUI.H(6, OpUI.I("parkingsign.circle", 11, AppTheme.TextTertiaryBrush), OpUI.T("Para aparcar: pestaña Extensiones › pulsa la extensión › «Aparcar»", "Caption1", AppTheme.TextTertiaryBrush)) }) },
                OpUI.Divider(),
            },
        };
        DockPanel.SetDock(header, Dock.Top);

        Root.Children.Add(new DockPanel
        {
            Children =
            {
                header,
                new Grid { Children = { _content, _dropOverlay } },
            },
        });

        AllowDrop = true;
        // Only DragEnter and DragOver update the overlay. Leave and Drop restore it to the
        // empty-board rule.
        DragEnter += OnDragOver; DragOver += OnDragOver;
        DragLeave += (_, _) => ResetDropOverlay();
        Drop += (_, e) =>
        {
            ResetDropOverlay();
            // The drop is handled only when the data decodes to a live call; a parked call dropped
            // back on the board stays where it is. The Park task is not awaited, and the board
            // refreshes through SnapshotUpdated.
            if (DraggableCall.From(e.Data) is { } dragged && _service.Parked.All(p => p.Id != dragged.CallId))
                _ = _service.Park(dragged.CallId);   // disconnects the live call, like PARK
        };
        // Handlers are attached before Render and Start, so a snapshot raised by Start is not
        // missed. Unloaded detaches them, which keeps the shared service from holding this view
        // alive.
        Loaded += (_, _) => { _service.SnapshotUpdated += Render; Clock.Tick += Tick; Render(); _service.Start(); };
        Unloaded += (_, _) => { _service.Stop(); _service.SnapshotUpdated -= Render; Clock.Tick -= Tick; };
    }

    // The whole parking board is a drop target: a call dropped anywhere on it is parked.
    private void OnDragOver(object sender, System.Windows.DragEventArgs e)
    {
        // This format key is the only thing that decides whether the drop is accepted; a payload
        // that DraggableCall.From cannot decode is still shown as droppable.
        bool ok = e.Data.GetDataPresent("MideVio.OperatorCall");
        e.Effects = ok ? System.Windows.DragDropEffects.Move : System.Windows.DragDropEffects.None;
        if (ok) _dropOverlay.Visibility = Visibility.Visible; else ResetDropOverlay();
        e.Handled = true;
    }

    // Outside a drag the overlay stays visible only over an empty board.
    private void ResetDropOverlay() => _dropOverlay.Visibility = _service.Parked.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    private void Tick() { foreach (var c in _cards) c.Tick(); }

    private void Render()
    {
        _subtitle.Text = $"{_service.Parked.Count} en espera de recoger";
        if (_service.Parked.Count == 0)
        {
            _cards.Clear();
            _grid.Children.Clear();   // drop the freed cards so they don't live on while the board sits empty
            // The view is swapped only when it is not already shown, so repeated renders of an
            // empty board do not rebuild the tree.
            if (_content.Children.Count != 1 || !ReferenceEquals(_content.Children[0], _empty)) ShowOnly(_empty);
            _dropOverlay.Visibility = Visibility.Visible;   // empty board — always a drop target
            return;
        }
        if (_content.Children.Count != 1 || !ReferenceEquals(_content.Children[0], _scroll))
        {
            ShowOnly(_scroll);
            _dropOverlay.Visibility = Visibility.Collapsed;
        }

        var next = new List<ParkedCallCard>();
        foreach (var parked in _service.Parked)
        {
            var existing = _cards.FirstOrDefault(c => c.Parked.Id == parked.Id);
            if (existing is null || existing.Parked != parked)
            {
                // A loop-local copy is captured for the Retrieve callback.
                var p = parked;
                existing = new ParkedCallCard(p, () => _service.Retrieve(p));
            }
            next.Add(existing);
        }
        _cards.Clear();
        _cards.AddRange(next);
        // The panel is rebuilt only when the card order or identity changed, so an unchanged
        // snapshot leaves the visual tree alone.
        if (!_grid.Children.Cast<UIElement>().SequenceEqual(next))
        {
            _grid.Children.Clear();
            foreach (var c in next) _grid.Children.Add(c);
        }
    }

    private void ShowOnly(UIElement element) { _content.Children.Clear(); _content.Children.Add(element); }

    // Dashed blue "Soltar para aparcar" target for the whole parking board.
    private static FrameworkElement DropOverlay()
    {
        var label = OpUI.H(6, OpUI.I("parkingsign.circle.fill", 15, AppTheme.InfoBrush),
            OpUI.T("Soltar para aparcar", "Headline", AppTheme.InfoBrush));
        label.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        return new Grid
        {
            Margin = new System.Windows.Thickness(8), IsHitTestVisible = false, Visibility = Visibility.Collapsed,
            Children =
            {
                new System.Windows.Shapes.Rectangle
                {
                    Stroke = AppTheme.InfoBrush, StrokeThickness = 2, RadiusX = 16, RadiusY = 16,
                    StrokeDashArray = new System.Windows.Media.DoubleCollection { 4, 4 },
                    Fill = AppTheme.Brush(AppTheme.Info, 0.06),
                },
                label,
            },
        };
    }
}
