using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MideVio.Theme;

namespace MideVio.Components;

/// <summary>
/// Icono de glifo: un TextBlock que muestra el carácter, la fuente y el peso que <see cref="Icons.Resolve"/>
/// asigna al nombre de símbolo dado. Como icono decorativo no tiene nombre accesible propio: usar sólo dentro
/// de controles con AutomationProperties.Name.
/// </summary>
public class SfIcon : TextBlock
{
    /// <summary>
    /// Every change of Symbol re-resolves the glyph, font and weight together.
    /// </summary>
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(string), typeof(SfIcon),
        new PropertyMetadata(null, (d, _) => ((SfIcon)d).Apply()));

    public string? Symbol
    {
        get => (string?)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    static SfIcon()
    {
        // Sets 13 as the default size for this type only, without changing other TextBlocks.
        TextBlock.FontSizeProperty.OverrideMetadata(typeof(SfIcon), new FrameworkPropertyMetadata(13d));
    }

    public SfIcon()
    {
        TextAlignment = TextAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        HorizontalAlignment = HorizontalAlignment.Center;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);
        // Applied in the constructor as well, because the change callback does not fire when
        // Symbol is left at its default null.
        Apply();
    }

    private void Apply()
    {
        // Text, font and weight are always set from a single resolve, so they cannot fall out of
        // step.
        var (ch, family, bold) = Icons.Resolve(Symbol);
        Text = ch;
        FontFamily = family;
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal;
    }
}
