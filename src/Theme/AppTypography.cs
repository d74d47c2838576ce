using System.Windows.Media;

namespace MideVio.Theme;

public static class AppTypography
{
    /// <summary>
    /// Poppins se incluye como recurso (Resources/Fonts) para logos/marca;
    /// la fuente de la aplicación es Segoe UI.
    /// </summary>
    public static readonly FontFamily Poppins =
        new(new Uri("pack://application:,,,/Resources/Fonts/"), "./#Poppins");
    /// <summary>
    /// Each list falls back to the next font when the first one is not installed.
    /// </summary>
    public static readonly FontFamily Monospaced = new("Cascadia Mono, Consolas");
    public static readonly FontFamily System = new("Segoe UI Variable Text, Segoe UI");
    public static readonly FontFamily Rounded = new("Segoe UI Variable Display, Segoe UI");
}
