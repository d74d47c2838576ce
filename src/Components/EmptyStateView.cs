/*
 * A reusable, centered empty-state panel that stacks a large glyph icon, a bold title and a
 * wrapped subtitle. All three string dependency properties share one change callback, Apply, which
 * copies every current value into the child controls at once, so changing any one property
 * refreshes the whole view. The children get fixed fonts, sizes and theme brushes and are added
 * once in the constructor; after that only their text changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MideVio.Theme;

namespace MideVio.Components;

/// <summary>
/// Vista vacía reusable: ícono grande, título y subtítulo centrados.
/// </summary>
public sealed class EmptyStateView : StackPanel
{
    /// <summary>
    /// The default is an empty string, and the callback fires only when the value actually changes,
    /// so the constructor never calls Apply; until a property is set, the icon keeps whatever
    /// SfIcon shows for a null symbol.
    /// </summary>
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(string), typeof(EmptyStateView), new PropertyMetadata("", (d, _) => ((EmptyStateView)d).Apply()));

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(EmptyStateView), new PropertyMetadata("", (d, _) => ((EmptyStateView)d).Apply()));

    public static readonly DependencyProperty SubtitleProperty = DependencyProperty.Register(
        nameof(Subtitle), typeof(string), typeof(EmptyStateView), new PropertyMetadata("", (d, _) => ((EmptyStateView)d).Apply()));

    public string Icon
    {
        get => (string)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }
    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }
    public string Subtitle
    {
        get => (string)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    /// <summary>
    /// Because this is an SfIcon, Apply only has to set Symbol; SfIcon's own callback then resolves
    /// the glyph, font family and weight.
    /// </summary>
    private readonly MideVio.Components.SfIcon _icon = new()
    {
        FontSize = 44,
        Foreground = AppTheme.TextTertiaryBrush,
    };

    private readonly TextBlock _title = new()
    {
        FontFamily = AppTypography.Poppins,
        FontSize = 16,
        FontWeight = FontWeights.SemiBold,
        Foreground = AppTheme.TextPrimaryBrush,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 14, 0, 0),
    };

    /// <summary>
    /// Wrapping at MaxWidth 280 keeps a long subtitle in a narrow, centered column instead of one
    /// wide line.
    /// </summary>
    private readonly TextBlock _subtitle = new()
    {
        FontFamily = AppTypography.Poppins,
        FontSize = 13,
        FontWeight = FontWeights.Medium,
        Foreground = AppTheme.TextSecondaryBrush,
        TextAlignment = TextAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = 280,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 6, 0, 0),
    };

    public EmptyStateView()
    {
        Margin = new Thickness(40);
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        Children.Add(_icon);
        Children.Add(_title);
        Children.Add(_subtitle);
    }

    /// <summary>
    /// Apply reads all three properties, not only the one that changed, so it is correct no matter
    /// which property triggered it.
    /// </summary>
    private void Apply()
    {
        _icon.Symbol = Icon;
        _title.Text = Title;
        _subtitle.Text = Subtitle;
    }
}
