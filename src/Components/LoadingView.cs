using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MideVio.Theme;

namespace MideVio.Components;

/// <summary>
/// Reusable "loading" placeholder — spinner + caption — shown while content
/// is fetching. Keeps panels from sitting on stale content while a fresh
/// fetch is in flight, and gives the user a visual ack that the app is doing
/// something rather than hanging.
///
/// Default state is centered + suitable for filling a list panel. Pass
/// <see cref="Message"/> to override the caption.
/// </summary>
public sealed class LoadingView : StackPanel
{
    /// <summary>
    /// The change callback is the only path that copies Message into the label; the default is an
    /// empty string, so the caption stays blank until Message is set.
    /// </summary>
    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(
            nameof(Message),
            typeof(string),
            typeof(LoadingView),
            new PropertyMetadata("", (d, e) => ((LoadingView)d)._label.Text = (string)e.NewValue));

    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    /// <summary>
    /// Initialised before the constructor body runs, so the property callback and the Children.Add
    /// below always see a non-null label.
    /// </summary>
    private readonly TextBlock _label = new()
    {
        FontFamily = AppTypography.Poppins,
        FontSize = 13,
        FontWeight = FontWeights.Medium,
        Foreground = AppTheme.TextSecondaryBrush,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 16, 0, 0),
    };

    public LoadingView()
    {
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        // Spinner goes first so the caption sits beneath it; the label's 16px top margin is the
        // gap between them.
        Children.Add(new Spinner { Size = 24, Color = AppTheme.PrimaryBrush });
        Children.Add(_label);
    }
}
