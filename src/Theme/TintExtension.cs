using System.Reflection;
using System.Windows.Markup;
using System.Windows.Media;

namespace MideVio.Theme;

/// <summary>
/// Brush congelado de la paleta por nombre desde XAML. Acepta el nombre de
/// un color de AppTheme, "White", "Black" o un valor hex, con opacidad opcional.
/// </summary>
[MarkupExtensionReturnType(typeof(SolidColorBrush))]
public sealed class TintExtension : MarkupExtension
{
    /// <summary>
    /// If no colour is given, the Primary palette colour is used.
    /// </summary>
    public string Color { get; set; } = "Primary";
    public double Opacity { get; set; } = 1;

    public TintExtension()
    {
    }

    public TintExtension(string color) => Color = color;

    public TintExtension(string color, double opacity)
    {
        Color = color;
        Opacity = opacity;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
        => AppTheme.Brush(Resolve(Color), Opacity);

    /// <summary>
    /// A public static Color field of AppTheme wins over a hex value of the same text. Field names
    /// are case-sensitive; unknown names fall through to Hex, which gives black for most words.
    /// </summary>
    public static System.Windows.Media.Color Resolve(string name)
    {
        if (typeof(AppTheme).GetField(name, BindingFlags.Static | BindingFlags.Public)?.GetValue(null) is System.Windows.Media.Color c)
            return c;

        return name switch
        {
            "White" => Colors.White,
            "Black" => Colors.Black,
            _ => AppTheme.Hex(name),
        };
    }
}
