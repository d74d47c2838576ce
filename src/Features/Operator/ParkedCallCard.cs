/*
 * Builds a bordered card for one parked call with a lot badge, the peer and slot, an optional
 * "parked by" line, a retrieve button wired to the caller's callback, and a timer text. The
 * constructor lays everything out and calls Tick once so the timer is filled before any outside
 * refresh; later calls to Tick recompute the text and colour from the call's Since and the current
 * clock. The card also registers itself as a drag source for the parked call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MideVio.Core.Extensions;
using MideVio.Core.Operator;
using MideVio.Models.Operator;
using MideVio.Theme;

namespace MideVio.Features.Operator;

/// <summary>Call park card with a live timer ("Aparcadas").</summary>
internal sealed class ParkedCallCard : Border
{
    private readonly ParkedCall _parked;
    private readonly TextBlock _timer;

    public ParkedCall Parked => _parked;

    public ParkedCallCard(ParkedCall parked, Action onRetrieve)
    {
        _parked = parked;

        var lotBg = new Grid { Width = 42, Height = 42 };
        lotBg.Children.Add(new System.Windows.Shapes.Ellipse
            { Fill = AppTheme.Brush(AppTheme.Info, 0.15) });
        lotBg.Children.Add(new TextBlock
        {
            Text = parked.Lot,
            FontFamily = AppTypography.System,
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = AppTheme.InfoBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });

        _timer = new TextBlock { Style = OpUI.S("CallTimer"), VerticalAlignment = VerticalAlignment.Center };
        // Tick must run after _timer is created, since it writes to it; calling it here gives the
        // card a timer value from the start.
        Tick();

        var stack = new StackPanel();
        stack.Children.Add(OpUI.Row(10, [lotBg, OpUI.V(2,
            OpUI.T(parked.DisplayPeer, "Subheadline"),
            OpUI.T($"Slot {parked.Lot}", "Caption2", AppTheme.TextTertiaryBrush))], [_timer]));

        // The display name wins over the raw ParkedBy value; when both are null the line is left
        // out entirely.
        var parkedBy = parked.ParkedByName ?? parked.ParkedBy;
        if (parkedBy is not null)
        {
            var by = OpUI.T($"Aparcada por {parkedBy}", "Caption2", AppTheme.TextSecondaryBrush);
            by.Margin = new Thickness(0, 10, 0, 0);
            stack.Children.Add(by);
        }

        var retrieveContent = OpUI.H(6,
            OpUI.I("arrow.down.left.circle.fill", 11, Brushes.White),
            OpUI.T("Recuperar", "Caption1", Brushes.White, FontWeights.SemiBold));
        retrieveContent.HorizontalAlignment = HorizontalAlignment.Center;
        var retrieve = OpUI.Plain(
            OpUI.Box(retrieveContent, AppTheme.SuccessBrush, cornerRadius: 9, padding: new Thickness(0, 8, 0, 8)),
            onRetrieve);
        retrieve.HorizontalAlignment = HorizontalAlignment.Stretch;
        retrieve.Margin = new Thickness(0, 10, 0, 0);
        stack.Children.Add(retrieve);

        Child = stack;
        Padding = new Thickness(14);
        Background = AppTheme.SurfaceBrush;
        CornerRadius = new CornerRadius(14);
        BorderBrush = AppTheme.BorderBrush;
        BorderThickness = new Thickness(1);

        // The drag payload is built by this lambda from the call's id, lot and peer, tagged
        // "Aparcada".
        new DragSource(this, () => new DraggableCall(parked.Id, parked.Lot, "Aparcada", parked.DisplayPeer));
    }

    /// <summary>Actualización in-place (1 s) del temporizador, con aviso en rojo al 100 %.</summary>
    public void Tick()
    {
        _timer.Text = Formatting.Elapsed(_parked.Since, DateTime.Now);
        _timer.Foreground = TimeoutColor;
    }

    private Brush TimeoutColor
    {
        get
        {
            // Without both a start time and a timeout there is nothing to measure, so the neutral
            // colour is used.
            if (_parked.Since is not { } since || _parked.TimeoutSeconds is not { } timeout)
            {
                return AppTheme.TextSecondaryBrush;
            }

            var seconds = (DateTime.Now - since).TotalSeconds;
            if (seconds > timeout)
            {
                return AppTheme.ErrorBrush;
            }

            // Warning starts past 66 % of the timeout and error only strictly past it: with a 60 s
            // timeout, 30 s is neutral, 45 s (over 39.6) is warning, exactly 60 s is still warning
            // and 61 s is error.
            return seconds > timeout * 0.66 ? AppTheme.WarningBrush : AppTheme.TextSecondaryBrush;
        }
    }
}
