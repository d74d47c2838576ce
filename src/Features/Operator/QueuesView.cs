/*
 * Shows one card per queue from the shared OperatorService, under a header that gives the online
 * state, the queue count and the total of waiting calls. On Loaded the view subscribes Render to
 * SnapshotUpdated, renders once and starts the service; Unloaded stops it and unsubscribes. Render
 * picks the loading, empty or list view, then reconciles a cache of QueueCardView keyed by queue
 * number. Each card rebuilds its top area and its agents area only when a serialized signature of
 * that area changes. Per-queue expand state lives in _expanded, and a toggle flips it and calls
 * Render again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using MideVio.Components;
using MideVio.Core.Network;
using MideVio.Core.Operator;
using MideVio.Models.Operator;
using MideVio.Theme;

namespace MideVio.Features.Operator;

/// <summary>Queues panel ("Colas"): KPIs per queue and the agents in each one.</summary>
public partial class QueuesView
{
    private readonly OperatorService _service = OperatorService.Shared;

    /// <summary>
    /// Cleared and refilled on every Render, including while still loading.
    /// </summary>
    private readonly StackPanel _headerStatus = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Holds exactly one of the loading, empty or scroll views at a time, swapped through ShowOnly.
    /// </summary>
    private readonly Grid _content = new();

    /// <summary>
    /// Keyed by queue number; a missing key means expanded. Entries are never removed, so a queue
    /// that disappears and comes back keeps its folded state.
    /// </summary>
    private readonly Dictionary<string, bool> _expanded = [];
    /// <summary>
    /// Reused between renders so unchanged queues keep their existing elements; pruned in Render
    /// when a queue leaves the snapshot.
    /// </summary>
    private readonly Dictionary<string, QueueCardView> _cards = [];

    private readonly StackPanel _list = new() { Margin = new Thickness(16) };
    private readonly ScrollViewer _scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly LoadingView _loading = new() { Message = "Cargando colas…" };

    private readonly EmptyStateView _empty = new()
    {
        Icon = "person.3.sequence.fill",
        Title = "Sin colas configuradas",
        Subtitle = "Cuando existan colas de atención en la centralita, aparecerán aquí con sus métricas en vivo."
    };

    public QueuesView()
    {
        InitializeComponent();
        _scroll.Content = _list;

        var header = new Border
        {
            Padding = new Thickness(16),
            Background = AppTheme.SurfaceBrush,
            Child = OpUI.V(2, OpUI.T("Colas de atención", "Title2"), _headerStatus)
        };

        var top = new StackPanel();
        top.Children.Add(header);
        top.Children.Add(OpUI.Divider());

        var root = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        root.Children.Add(_content);
        Root.Children.Add(root);

        Loaded += (_, _) =>
        {
            // Subscribing before Start means any snapshot raised once the service runs reaches
            // Render; the immediate Render shows the current state right away.
            _service.SnapshotUpdated += Render;
            Render();
            _service.Start(1.5);
        };
        // Unsubscribing here pairs with the Loaded subscription, so a view loaded again does not
        // end up with Render attached twice.
        Unloaded += (_, _) => { _service.Stop(); _service.SnapshotUpdated -= Render; };
    }

    // MARK: - Rendering

    private void Render()
    {
        // Summed over all queues: waiting counts 2, 0 and 5 give "3 colas · 7 llamadas en espera".
        var totalWaiting = _service.Queues.Sum(q => q.Waiting);
        _headerStatus.Children.Clear();
        _headerStatus.Children.Add(OpUI.H(6,
            OpUI.Dot(7, _service.IsOnline ? AppTheme.SuccessBrush : AppTheme.ErrorBrush),
            OpUI.T($"{_service.Queues.Count} colas · {totalWaiting} llamadas en espera",
                "Caption1", AppTheme.TextSecondaryBrush)));

        // The header is still refreshed above, so the online dot updates while the loading view is
        // shown.
        if (!_service.HasLoadedOnce)
        {
            ShowOnly(_loading);
            return;
        }

        // Dropping the cache and the list means queues that later reappear get freshly built
        // cards.
        if (_service.Queues.Count == 0)
        {
            _cards.Clear();
            _list.Children.Clear();
            ShowOnly(_empty);
            return;
        }

        ShowOnly(_scroll);

        // Reconciliación por cola: cada Update solo toca las subzonas que cambiaron.
        var ordered = new List<QueueCardView>();
        foreach (var queue in _service.Queues)
        {
            if (!_cards.TryGetValue(queue.Number, out var card))
            {
                card = new QueueCardView(this);
                _cards[queue.Number] = card;
            }

            card.Update(queue);
            // Only the first card has no top gap; every later one is spaced 14 from the card
            // above.
            card.Margin = new Thickness(0, ordered.Count == 0 ? 0 : 14, 0, 0);
            ordered.Add(card);
        }

        // ToList copies the stale keys first, because removing from the dictionary while
        // enumerating its Keys would throw.
        foreach (var key in _cards.Keys.Where(k => _service.Queues.All(q => q.Number != k)).ToList())
        {
            _cards.Remove(key);
        }

        // The list is rebuilt only when membership or order changed; UIElement uses reference
        // equality here, so cards reused in the same order leave the panel untouched.
        if (!_list.Children.Cast<UIElement>().SequenceEqual(ordered))
        {
            _list.Children.Clear();
            foreach (var card in ordered)
            {
                _list.Children.Add(card);
            }
        }
    }

    private void ShowOnly(UIElement element)
    {
        // Returning early avoids detaching and reattaching the same element on every snapshot.
        if (_content.Children.Count == 1 && ReferenceEquals(_content.Children[0], element))
        {
            return;
        }

        _content.Children.Clear();
        _content.Children.Add(element);
    }

    private bool IsExpanded(string queueNumber) =>
        _expanded.TryGetValue(queueNumber, out var expanded) ? expanded : true;

    /// <summary>
    /// Overwrites any margin the element already had with a 14 top gap.
    /// </summary>
    private static void Add(StackPanel panel, FrameworkElement element)
    {
        element.Margin = new Thickness(0, 14, 0, 0);
        panel.Children.Add(element);
    }

    // MARK: - Tarjeta de una cola

    private sealed class QueueCardView : Grid
    {
        /// <summary>
        /// Needed because IsExpanded and AgentsSection are instance members of the view.
        /// </summary>
        private readonly QueuesView _owner;

        private readonly StackPanel _top = new();
        private readonly ContentControl _agents = new() { Focusable = false, Margin = new Thickness(0, 14, 0, 0) };
        /// <summary>
        /// Added to the grid after the border, so it is drawn over the card's left edge, inset 14
        /// at top and bottom, and filled with the pressure colour.
        /// </summary>
        private readonly System.Windows.Shapes.Rectangle _bar = new()
        {
            Width = 4,
            RadiusX = 2,
            RadiusY = 2,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 14, 0, 14)
        };

        private string _topSignature = "";
        private string _agentsSignature = "";

        public QueueCardView(QueuesView owner)
        {
            _owner = owner;

            var panel = new StackPanel();
            panel.Children.Add(_top);
            panel.Children.Add(_agents);

            Children.Add(new Border
            {
                Padding = new Thickness(16),
                Background = AppTheme.SurfaceBrush,
                CornerRadius = new CornerRadius(16),
                BorderBrush = AppTheme.BorderBrush,
                BorderThickness = new Thickness(1),
                Child = panel
            });
            Children.Add(_bar);
        }

        public void Update(QueueStatus queue)
        {
            // The pressure colour is worked out on every Update even when neither area is rebuilt.
            var pressureColor = AppTheme.Hex(queue.Pressure.ColorHex());
            var pressure = AppTheme.Brush(pressureColor);

            // Subzona de arriba: señal sin la lista de agentes.
            var topSignature = Json.Serialize(queue with { Agents = null });
            // The signature serializes a record copy with Agents set to null, so agent-only
            // changes do not rebuild the title, metrics or SLA bar.
            if (topSignature != _topSignature)
            {
                _topSignature = topSignature;
                _bar.Fill = pressure;
                _top.Children.Clear();
                _top.Children.Add(QueuesView.TitleRow(queue, pressureColor, pressure));
                QueuesView.Add(_top, QueuesView.MetricsRow(queue, pressure));
                if (queue.SlaPercent is { } sla)
                    QueuesView.Add(_top, QueuesView.SlaBar(sla));
            }

            // Subzona de agentes (visible u oculta según el plegado).
            var expanded = _owner.IsExpanded(queue.Number);
            // The bool is appended as "True" or "False", so toggling the fold rebuilds this area
            // even when the agent data is identical.
            var agentsSignature = Json.Serialize(queue.Agents) + expanded;
            if (agentsSignature != _agentsSignature)
            {
                _agentsSignature = agentsSignature;
                // The whole section is replaced rather than patched.
                _agents.Content = _owner.AgentsSection(queue);
            }
        }
    }

    // MARK: - Tarjeta de una cola

    private static FrameworkElement TitleRow(QueueStatus queue, System.Windows.Media.Color pressureColor, Brush pressure)
    {
        // The badge shows the waiting count in the pressure colour, or "Sin espera" in the success
        // colour when nothing waits.
        var iconBg = new Grid { Width = 40, Height = 40 };
        iconBg.Children.Add(new System.Windows.Shapes.Ellipse
            { Fill = AppTheme.Brush(pressureColor, 0.15) });
        iconBg.Children.Add(OpUI.I("person.3.fill", 15, pressure));

        return OpUI.Row(10, [iconBg,
            OpUI.V(1,
                OpUI.T(queue.Name, "Headline"),
                OpUI.T($"Cola {queue.Number}", "Caption2", AppTheme.TextTertiaryBrush))],
            [queue.Waiting > 0
                ? new StatusBadgeView { Text = $"{queue.Waiting} en espera", Color = pressureColor }
                : new StatusBadgeView { Text = "Sin espera", Color = AppTheme.Success }]);
    }

    private static FrameworkElement MetricsRow(QueueStatus queue, Brush pressure)
    {
        // Five cells are always present; the longest wait turns red at 120 s or more. The two
        // daily counts are added only when known, so the row has 5 to 7 columns.
        var cells = new List<FrameworkElement>
        {
            Metric($"{queue.Waiting}", "En espera", "person.badge.clock.fill", pressure),
            Metric(Mmss(queue.LongestWaitSeconds), "Espera máx.", "clock.fill",
                queue.LongestWaitSeconds >= 120 ? AppTheme.ErrorBrush : AppTheme.TextSecondaryBrush),
            Metric($"{queue.AgentsAvailable}", "Libres", "checkmark.circle.fill", AppTheme.SuccessBrush),
            Metric($"{queue.AgentsBusy}", "Ocupados", "phone.fill", AppTheme.ErrorBrush),
            Metric($"{queue.AgentsPaused}", "Pausa", "pause.circle.fill", AppTheme.WarningBrush)
        };

        if (queue.AnsweredToday is { } answered)
            cells.Add(Metric($"{answered}", "Hoy", "checkmark", AppTheme.PrimaryBrush));
        if (queue.AbandonedToday is { } abandoned)
            cells.Add(Metric($"{abandoned}", "Abandonadas", "phone.down.fill", AppTheme.ErrorBrush));

        // The -5 outer margin cancels the 5 margin on each cell, so the row's outer edges line up
        // with the card and the gaps between cells are 10.
        var row = new UniformGrid { Rows = 1, Margin = new Thickness(-5, 0, -5, 0) };
        foreach (var cell in cells)
        {
            cell.Margin = new Thickness(5, 0, 5, 0);
            row.Children.Add(cell);
        }
        return row;
    }

    private static FrameworkElement Metric(string value, string title, string icon, Brush color)
    {
        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { OpUI.I(icon, 11, color) }
        };
        var number = OpUI.Sys(value, 17, FontWeights.Bold, AppTheme.TextPrimaryBrush);
        number.HorizontalAlignment = HorizontalAlignment.Center;
        number.Margin = new Thickness(0, 3, 0, 0);
        stack.Children.Add(number);

        var label = OpUI.T(title, "Caption2", AppTheme.TextTertiaryBrush);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.Margin = new Thickness(0, 3, 0, 0);
        stack.Children.Add(label);

        return OpUI.Box(stack, AppTheme.SurfaceSecondaryBrush, cornerRadius: 10, padding: new Thickness(0, 8, 0, 8));
    }

    private static FrameworkElement SlaBar(double sla)
    {
        // 95 gives success, 80 gives warning and 60 gives error; 90 and 75 are inclusive bounds.
        var color = sla >= 90 ? AppTheme.SuccessBrush
            : sla >= 75 ? AppTheme.WarningBrush
            : AppTheme.ErrorBrush;

        // The cast truncates, so 89.9 shows as "89%" but is still coloured as warning.
        var labels = OpUI.Row(0,
            [OpUI.T("NIVEL DE SERVICIO (SLA)", "SectionCaps")],
            [OpUI.T($"{(int)sla}%", "Caption1", color, FontWeights.SemiBold)]);

        var track = new Grid { Height = 6, Margin = new Thickness(0, 4, 0, 0) };
        // Star widths split the track proportionally: 72 gives columns of 72* and 28*, and
        // anything over 100 is clamped to 100* and 0*, so the fill is full.
        track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Min(sla, 100), GridUnitType.Star) });
        track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0, 100 - Math.Min(sla, 100)), GridUnitType.Star) });

        var bg = new Border { CornerRadius = new CornerRadius(3), Background = AppTheme.SurfaceSecondaryBrush };
        // The background spans both columns as the empty track, while the fill stays in column 0
        // and covers only the SLA share.
        Grid.SetColumnSpan(bg, 2);
        var fill = new Border { CornerRadius = new CornerRadius(3), Background = color };
        track.Children.Add(bg);
        track.Children.Add(fill);

        return new StackPanel { Children = { labels, track } };
    }

    // MARK: - Agentes

    private FrameworkElement AgentsSection(QueueStatus queue)
    {
        var expanded = IsExpanded(queue.Number);

        // The click flips the flag and runs a full Render; the card's agent signature then differs
        // only by the expanded suffix, so just this section is rebuilt. The count shows 0 when
        // Agents is null.
        var toggle = OpUI.Plain(OpUI.Row(6,
            [OpUI.I(expanded ? "chevron.down" : "chevron.right", 10, AppTheme.TextSecondaryBrush),
            OpUI.T($"AGENTES ({queue.Agents?.Count ?? 0})", "Caption2", AppTheme.TextSecondaryBrush)], []),
            () => { _expanded[queue.Number] = !expanded; Render(); });
        toggle.HorizontalAlignment = HorizontalAlignment.Stretch;

        var section = new StackPanel();
        section.Children.Add(toggle);

        // When collapsed, or when there is no agent list, only the toggle row is shown.
        if (expanded && queue.Agents is { } agents)
        {
            var list = new StackPanel();
            for (var i = 0; i < agents.Count; i++)
            {
                list.Children.Add(AgentRow(queue, agents[i]));
                // Dividers go only between rows, none after the last.
                if (i < agents.Count - 1)
                    list.Children.Add(OpUI.Divider());
            }

            var box = OpUI.Box(list, AppTheme.SurfaceSecondaryBrush, cornerRadius: 10, padding: new Thickness(0));
            box.Margin = new Thickness(0, 8, 0, 0);
            section.Children.Add(box);
        }

        return section;
    }

    private FrameworkElement AgentRow(QueueStatus queue, QueueAgent agent)
    {
        UIElement? callsToday = null;
        // The calls label exists only when the count is known; otherwise a null entry is passed in
        // its place.
        if (agent.CallsToday is { } calls)
        {
            var label = OpUI.T($"{calls}", "Caption2", AppTheme.TextTertiaryBrush);
            label.ToolTip = $"{calls} llamadas hoy";
            callsToday = label;
        }

        // Paused agents get a green "Reanudar" that sends "unpause"; others get an amber "Pausar"
        // that sends "pause". The flag is captured when the row is built, so the label changes
        // only once a later Update sees different agent data.
        var toggleColor = agent.Paused ? AppTheme.Success : AppTheme.Warning;
        var toggleBackground = AppTheme.Brush(toggleColor, 0.12);
        var toggle = OpUI.Plain(
            OpUI.Box(OpUI.T(agent.Paused ? "Reanudar" : "Pausar", "Caption2",
                AppTheme.Brush(toggleColor), FontWeights.Medium),
                toggleBackground, cornerRadius: 100, padding: new Thickness(8, 3, 8, 3)),
            () => _service.QueueAgent(queue.Number, agent.Number, agent.Paused ? "unpause" : "pause"));

        // The subtitle prefers "En pausa", then the current TalkingTo peer, then the presence
        // label.
        var content = OpUI.Row(10,
            [OpUI.Dot(8, AppTheme.Brush(agent.Presence.ColorHex())),
            OpUI.V(1,
                OpUI.T(agent.Name, "Callout"),
                OpUI.T(agent.Paused ? "En pausa" : agent.TalkingTo ?? agent.Presence.Label(),
                    "Caption2", AppTheme.TextSecondaryBrush))],
            [callsToday,
            toggle]);
        content.Margin = new Thickness(10, 7, 10, 7);
        return content;
    }

    /// <summary>
    /// Minutes are not wrapped into hours: 125 gives "2:05" and 3725 gives "62:05".
    /// </summary>
    private static string Mmss(int seconds) => $"{seconds / 60}:{seconds % 60:00}";
}
