using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MideVio.Theme;

/// <summary>
/// Estilo macOS / toolbar de SF Symbols. Propiedades adjuntas para los
/// controles de la aplicación.
/// </summary>
public static class Mac
{
    /// <summary>Color de acento en label/icon/border para controles grises.</summary>
    public static readonly DependencyProperty TintProperty =
        DependencyProperty.RegisterAttached(
            "Tint",
            typeof(Brush),
            typeof(Mac),
            new FrameworkPropertyMetadata(
                AppTheme.SystemAccentBrush,
                FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// With Inherits, children pick up the tint set on an ancestor; the default is the frozen
    /// SystemAccentBrush.
    /// </summary>
    public static Brush GetTint(DependencyObject d) => (Brush)d.GetValue(TintProperty);
    public static void SetTint(DependencyObject d, Brush v) => d.SetValue(TintProperty, v);

    /// <summary>
    /// Placeholder estilo macOS para TextBox y PasswordBox.
    ///
    /// Tambien actua de Name accesible: si el control no tiene
    /// AutomationProperties.Name, se usa el placeholder sin puntos finales.
    /// En los TextBox cuyo placeholder empieza por "Buscar", Escape vacía
    /// el texto.
    /// </summary>
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.RegisterAttached(
            "Placeholder",
            typeof(string),
            typeof(Mac),
            new PropertyMetadata(string.Empty, OnPlaceholderChanged));

    /// <summary>
    /// PasswordBox no expone su valor como propiedad de binding (por
    /// seguridad, Password no es una DependencyProperty). Este adjunto
    /// refleja "esta vacío?" como Bool bindable para que el trigger del
    /// placeholder sea válido en XAML puro.
    /// </summary>
    public static readonly DependencyProperty IsPasswordEmptyProperty =
        DependencyProperty.RegisterAttached(
            "IsPasswordEmpty",
            typeof(bool),
            typeof(Mac),
            new PropertyMetadata(true));

    public static string GetPlaceholder(DependencyObject d) => (string)d.GetValue(PlaceholderProperty);
    public static void SetPlaceholder(DependencyObject d, string v) => d.SetValue(PlaceholderProperty, v);
    /// <summary>
    /// There is no public setter; only the PasswordChanged handler and the placeholder hook write
    /// this flag.
    /// </summary>
    public static bool GetIsPasswordEmpty(DependencyObject d) => (bool)d.GetValue(IsPasswordEmptyProperty);

    /// <summary>
    /// Runs only when the value changes, so a placeholder equal to the default empty string never
    /// wires the handlers.
    /// </summary>
    private static void OnPlaceholderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Never overwrites a Name that is already set. Trailing ellipses and periods are stripped,
        // so "Buscar…" is announced as "Buscar".
        if (e.NewValue is string s && s.Length > 0
            && string.IsNullOrEmpty(AutomationProperties.GetName(d)))
        {
            AutomationProperties.SetName(d, s.TrimEnd('…', '.'));
        }

        // The match is ordinal and case-sensitive. Removing the handler before adding it stops
        // repeated changes from attaching it twice.
        if (d is TextBox tb && e.NewValue is string sb && sb.StartsWith("Buscar", StringComparison.Ordinal))
        {
            tb.PreviewKeyDown -= ClearOnEscape;
            tb.PreviewKeyDown += ClearOnEscape;
        }

        // Sets the flag immediately, because PasswordChanged does not fire for a password that was
        // already present before the handler was attached.
        if (d is not PasswordBox box) return;
        box.PasswordChanged -= OnPasswordChanged;
        box.PasswordChanged += OnPasswordChanged;
        box.SetValue(IsPasswordEmptyProperty, box.Password.Length == 0);
    }

    private static void ClearOnEscape(object sender, KeyEventArgs e)
    {
        // Escape on an empty box is left unhandled so it can still reach the window, for example
        // to close a dialog.
        if (e.Key != Key.Escape || sender is not TextBox tb ||
            string.IsNullOrEmpty(tb.Text)) return;
        tb.Clear();
        e.Handled = true;
    }

    private static void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox box)
            box.SetValue(IsPasswordEmptyProperty, box.Password.Length == 0);
    }

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.RegisterAttached(
            "CornerRadius",
            typeof(CornerRadius),
            typeof(Mac),
            new PropertyMetadata(new CornerRadius(6)));

    public static CornerRadius GetCornerRadius(DependencyObject d)
        => (CornerRadius)d.GetValue(CornerRadiusProperty);
    public static void SetCornerRadius(DependencyObject d, CornerRadius v)
        => d.SetValue(CornerRadiusProperty, v);

    /// <summary>SF Symbol name (input canónico).</summary>
    public static readonly DependencyProperty SymbolProperty =
        DependencyProperty.RegisterAttached(
            "Symbol",
            typeof(string),
            typeof(Mac),
            new PropertyMetadata(null));

    public static string GetSymbol(DependencyObject d) => (string)d.GetValue(SymbolProperty);
    public static void SetSymbol(DependencyObject d, string v) => d.SetValue(SymbolProperty, v);

    /// <summary>
    /// Marca un botón que destruye datos (eliminar contacto, borrar todo,
    /// cerrar sesión, colgar todas...).
    /// </summary>
    public static readonly DependencyProperty IsDestructiveProperty =
        DependencyProperty.RegisterAttached(
            "IsDestructive",
            typeof(bool),
            typeof(Mac),
            new PropertyMetadata(false));

    public static bool GetIsDestructive(DependencyObject d) => (bool)d.GetValue(IsDestructiveProperty);
    public static void SetIsDestructive(DependencyObject d, bool v) => d.SetValue(IsDestructiveProperty, v);
}
