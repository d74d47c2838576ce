/*
 * A pill-shaped badge whose label text and color come from two dependency properties. Both share
 * Apply, which also runs once in the constructor so the default primary color shows before
 * anything is set. The label uses the full color, and the background uses the same color passed to
 * AppTheme.Brush with 0.12.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MideVio.Theme;

namespace MideVio.Components;

/// <summary>
/// Píldora de estado: rectángulo redondeado con texto + fondo tenue del color dado.
/// </summary>
public sealed class StatusBadgeView : Border
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(StatusBadgeView), new PropertyMetadata("", (d, _) => ((StatusBadgeView)d).Apply()));

    public static readonly DependencyProperty ColorProperty = DependencyProperty.Register(
        nameof(Color), typeof(Color), typeof(StatusBadgeView), new PropertyMetadata(AppTheme.Primary, (d, _) => ((StatusBadgeView)d).Apply()));

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }
    public Color Color
    {
        get => (Color)GetValue(ColorProperty);
        set => SetValue(ColorProperty, value);
    }

    private readonly TextBlock _label = new()
    {
        FontFamily = AppTypography.Poppins,
        FontSize = 10,
        FontWeight = FontWeights.Medium,
        VerticalAlignment = VerticalAlignment.Center,
    };

    public StatusBadgeView()
    {
        Padding = new Thickness(8, 3, 8, 3);
        // A radius of 100 is far larger than half the badge's height, so WPF scales the corners
        // down and the ends become fully rounded.
        CornerRadius = new CornerRadius(100);
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;
        Child = _label;
        Apply();
    }

    private void Apply()
    {
        _label.Text = Text;
        _label.Foreground = AppTheme.Brush(Color);
        Background = AppTheme.Brush(Color, 0.12);
    }
}
