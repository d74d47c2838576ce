/*
 * Draws a circular avatar: a tinted ellipse with up to two uppercase initials, plus a photo
 * ellipse on top when an absolute https URL is set. Each of the four dependency properties calls
 * Rebuild from its change callback. Rebuild clears all children and recreates them from the
 * current values. The photo is decoded at twice the avatar size, and if loading throws, the
 * initials stay as the visible fallback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using MideVio.Theme;

namespace MideVio.Components;

/// <summary>
/// Iniciais + foto https dentro de um círculo. Cada mudança de propriedade reconstrói o conteúdo.
/// </summary>
public sealed class AvatarView : Grid
{
    public string? NameText
    {
        get => (string?)GetValue(NameTextProperty);
        set => SetValue(NameTextProperty, value);
    }

    public string? ImageUrl
    {
        get => (string?)GetValue(ImageUrlProperty);
        set => SetValue(ImageUrlProperty, value);
    }

    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public System.Windows.Media.Color BackgroundColor
    {
        get => (System.Windows.Media.Color)GetValue(BackgroundColorProperty);
        set => SetValue(BackgroundColorProperty, value);
    }

    /// <summary>
    /// Default values do not fire the change callbacks, so the constructor must build the first
    /// content itself.
    /// </summary>
    public AvatarView() => Rebuild();

    private string Initials
    {
        get
        {
            // Splitting on spaces with RemoveEmptyEntries leaves only non-empty parts, so [..1]
            // cannot fail. For example, "ana  maria silva" gives "AM". Null or blank names give
            // "", which Rebuild shows as "?".
            var parts = (NameText ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var first = parts.Length > 0 ? parts[0][..1].ToUpperInvariant() : "";
            var second = parts.Length > 1 ? parts[1][..1].ToUpperInvariant() : "";
            return first + second;
        }
    }

    private void Rebuild()
    {
        // Clearing is required because every property change calls Rebuild again; without it the
        // layers would stack up.
        Children.Clear();
        Width = Size;
        Height = Size;
        // Children are added back to front: tinted circle, initials, then the photo, which hides
        // the initials once it loads.
        Children.Add(new Ellipse { Fill = AppTheme.Brush(BackgroundColor, 0.2) });
        // Font size is 0.38 of the diameter, floored at 1. With the default Size of 44 this gives
        // 16.72.
        Children.Add(new TextBlock
        {
            Text = Initials.Length == 0 ? "?" : Initials,
            FontFamily = AppTypography.Rounded,
            FontWeight = FontWeights.SemiBold,
            FontSize = Math.Max(1, Size * 0.38),
            Foreground = AppTheme.Brush(BackgroundColor, 1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });

        // Only absolute URIs with the https scheme load a photo. Http, relative or malformed
        // values keep just the initials.
        if (!string.IsNullOrEmpty(ImageUrl) && System.Uri.TryCreate(ImageUrl, System.UriKind.Absolute, out var uri) && uri.Scheme == System.Uri.UriSchemeHttps)
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = uri;
                // The bitmap is decoded at twice the diameter, rounded up. For example, Size 44
                // decodes at 88 px wide, and 44.3 decodes at 89.
                bmp.DecodePixelWidth = (int)Math.Ceiling(Size * 2);
                // OnLoad reads the whole image when it is created instead of keeping the source
                // open.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                Children.Add(new Ellipse { Fill = new ImageBrush(bmp) { Stretch = Stretch.UniformToFill } });
            }
            catch
            {
                // a foto é opcional — mantém-se o fallback de iniciais
            }
        }
    }

    public static readonly DependencyProperty NameTextProperty = DependencyProperty.Register(
        nameof(NameText), typeof(string), typeof(AvatarView),
        new PropertyMetadata("", (d, _) => ((AvatarView)d).Rebuild()));

    public static readonly DependencyProperty ImageUrlProperty = DependencyProperty.Register(
        nameof(ImageUrl), typeof(string), typeof(AvatarView),
        new PropertyMetadata(null, (d, _) => ((AvatarView)d).Rebuild()));

    /// <summary>
    /// The default diameter is 44, which also sets Width and Height in Rebuild.
    /// </summary>
    public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(
        nameof(Size), typeof(double), typeof(AvatarView),
        new PropertyMetadata(44.0, (d, _) => ((AvatarView)d).Rebuild()));

    public static readonly DependencyProperty BackgroundColorProperty = DependencyProperty.Register(
        nameof(BackgroundColor), typeof(System.Windows.Media.Color), typeof(AvatarView),
        new PropertyMetadata(AppTheme.PrimaryLight, (d, _) => ((AvatarView)d).Rebuild()));
}
