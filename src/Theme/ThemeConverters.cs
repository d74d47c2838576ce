/*
 * WPF binding converters that map bool, null and empty-string states to Visibility, hex strings to
 * frozen brushes via AppTheme.Brush, and bools to their negation. Three of them expose an Invert
 * flag that flips the test with XOR.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MideVio.Theme;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    /// <summary>
    /// True with Invert off gives Visible, and with Invert on gives Collapsed. Null or a non-bool
    /// value counts as false.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => (value is true) ^ Invert ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Hidden and Collapsed both map back to false before Invert is applied.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => (value is Visibility v && v == Visibility.Visible) ^ Invert;
}

public sealed class NullToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => (value is not null) ^ Invert ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public sealed class StringEmptyToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    /// <summary>
    /// Visible when the value is empty. A non-string value becomes null through "as" and therefore
    /// also shows Visible.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => string.IsNullOrEmpty(value as string) ^ Invert ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Convierte hex a SolidColorBrush (para datos guardados tipo "#0066CC" en contactos).
/// Parameter opcional: opacidad "0.08".
/// </summary>
public sealed class HexToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Invariant culture makes "0.08" parse the same in any locale. A missing or unparsable
        // parameter means full opacity, and a non-string value draws black.
        double opacity = parameter is string p && double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out var o) ? o : 1;
        return AppTheme.Brush(value as string ?? "000000", opacity);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public sealed class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Anything other than a boxed true, including null, converts to true.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => !(value is bool b && b);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => !(value is bool b && b);
}
