using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using MideVio.Components;
using MideVio.Theme;

namespace MideVio.Features.Operator;

// Building blocks for the operator views.
internal static class OpUI
{
    /// <summary>
    /// Throws if the key is missing or the resource is not a Style, so every style name passed to
    /// the helpers below must exist in the application resources.
    /// </summary>
    public static Style S(string key) => (Style)Application.Current.FindResource(key);

    // A text block styled from the named text style, semantic-coloured by default.
    public static TextBlock T(string text, string style, Brush? fg = null, FontWeight? weight = null)
    {
        var t = new TextBlock { Text = text, Style = S(style), VerticalAlignment = VerticalAlignment.Center };
        if (fg is not null) t.Foreground = fg;
        if (weight is { } w) t.FontWeight = w;
        return t;
    }

    /// Variant of <see cref="T"/> that routes the string through <see cref="Emoji.Wpf.TextBlock"/> so colour-emoji
    /// glyphs render correctly. Use only on labels that may contain emoji — it parses + measures far slower than the plain
    /// <see cref="System.Windows.Controls.TextBlock"/>, so text without emoji keeps the plain block.
    public static TextBlock ET(string text, string style, Brush? fg = null, FontWeight? weight = null)
    {
        // Null or empty text also takes the plain path, because HasEmoji returns false for it.
        if (!HasEmoji(text)) return T(text, style, fg, weight);                       // nothing to rasterise — plain block is faster
        var t = new Emoji.Wpf.TextBlock { Style = S(style), VerticalAlignment = VerticalAlignment.Center };
        // Text is set after Style so a Text setter in the style cannot overwrite it.
        t.Text = text;
        if (fg is not null) t.Foreground = fg;
        if (weight is { } w) t.FontWeight = w;
        AutomationProperties.SetName(t, text);   // the element exposes no inner content when hosted, so give screen readers the name
        return t;
    }

    /// <summary>True when <paramref name="text"/> contains a codepoint Emoji.Wpf rasterises as colour glyph (U+2190–U+2BFF,
    /// ≥ U+1F000, plus a few others) or one of the variation/joiner controls — gate for <see cref="ET"/> so plain text keeps
    /// the fast path.</summary>
    public static bool HasEmoji(string? text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        foreach (var r in text.EnumerateRunes())
        {
            int v = r.Value;
            // EnumerateRunes joins surrogate pairs, so astral emoji arrive as one value at or
            // above 0x1F000 and are never split into two halves.
            if (v >= 0x1F000 || (v >= 0x2190 && v <= 0x2BFF) || v == 0xFE0F || v == 0x200D) return true;
            switch (v) { case 0x00A9: case 0x00AE: case 0x203C: case 0x2049: case 0x2122: case 0x2139: case 0x3030: case 0x303D: case 0x3297: case 0x3299: return true; }
        }
        return false;
    }

    // A text block in the app's system font — a raw WPF TextBlock would fall back to the default font.
    public static TextBlock Sys(string text, double size, FontWeight weight, Brush fg) =>
        new() { Text = text, FontFamily = AppTypography.System, FontSize = size, FontWeight = weight, Foreground = fg, VerticalAlignment = VerticalAlignment.Center };

    public static TextBlock Mono(string text, double size, FontWeight weight, Brush fg) =>
        new() { Text = text, FontFamily = AppTypography.Monospaced, FontSize = size, FontWeight = weight, Foreground = fg, VerticalAlignment = VerticalAlignment.Center };

    public static SfIcon I(string symbol, double size, Brush fg) =>
        new() { Symbol = symbol, FontSize = size, Foreground = fg };

    // Horizontal / vertical stacks with spacing (SwiftUI HStack/VStack).
    public static StackPanel H(double spacing, params UIElement?[] children)
    {
        // The horizontal stack centres its children vertically; the vertical stack leaves
        // alignment to its parent.
        var p = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        bool first = true;
        foreach (var c in children) if (c is not null)
        {
            // Only the left margin changes, so a child's own top, right and bottom margins
            // survive. The first child gets no spacing, and null children are skipped without
            // counting as first.
            if (!first && c is FrameworkElement f)
                f.Margin = new Thickness(spacing, f.Margin.Top, f.Margin.Right, f.Margin.Bottom);
            p.Children.Add(c);
            first = false;
        }
        return p;
    }

    public static StackPanel V(double spacing, params UIElement?[] children)
    {
        var p = new StackPanel { Orientation = Orientation.Vertical };
        bool first = true;
        foreach (var c in children) if (c is not null)
        {
            // Only the top margin changes. A child that is not a FrameworkElement gets no spacing
            // but still counts as the first child.
            if (!first && c is FrameworkElement f)
                f.Margin = new Thickness(f.Margin.Left, spacing, f.Margin.Right, f.Margin.Bottom);
            p.Children.Add(c);
            first = false;
        }
        return p;
    }

    // A row with trailing content pushed to the right via a DockPanel (SwiftUI Spacer between them).
    public static DockPanel Row(double spacing, UIElement?[] left, UIElement?[] right)
    {
        var dock = new DockPanel { LastChildFill = true };
        var rights = right.Where(r => r is not null).ToList();
        // Right-docked children stack from the right edge in the order they are added, so adding
        // in reverse keeps the caller's left-to-right order. For [a, b], b docks first at the far
        // right and a sits left of it.
        for (int i = rights.Count - 1; i >= 0; i--)
        {
            var r = rights[i]!;
            DockPanel.SetDock(r, Dock.Right);
            if (r is FrameworkElement f) f.Margin = new Thickness(spacing, f.Margin.Top, f.Margin.Right, f.Margin.Bottom);
            dock.Children.Add(r);
        }
        // The left stack is added last so LastChildFill gives it the remaining width; adding it
        // earlier would make it dock left and the last right-hand item would fill instead.
        dock.Children.Add(H(spacing, left));
        return dock;
    }

    // The same row with a single trailing element (or none).
    public static DockPanel Row(double spacing, UIElement?[] left, UIElement? right) =>
        Row(spacing, left, new[] { right });

    // A background card: optional rounded background and padding.
    public static Border Box(UIElement child, Brush? bg, double cornerRadius, Thickness padding) =>
        new() { Child = child, Background = bg, CornerRadius = new CornerRadius(cornerRadius), Padding = padding };

    // A status dot.
    public static System.Windows.Shapes.Ellipse Dot(double size, Brush fill) =>
        new() { Width = size, Height = size, Fill = fill, VerticalAlignment = VerticalAlignment.Center };

    public static Border Divider() => new() { Style = S("Divider") };

    // A whole-row clickable thing (the SwiftUI Button + .buttonStyle(.plain) row wrappers).
    public static Button Plain(UIElement content, Action onClick, string? help = null)
    {
        var b = new Button { Style = S("PlainButton"), Content = content, HorizontalAlignment = HorizontalAlignment.Left, Cursor = System.Windows.Input.Cursors.Arrow };
        b.Click += (_, _) => onClick();
        if (help is not null) b.ToolTip = help;
        AutoName(b, content, help);
        return b;
    }

    // Give a button an automatic accessibility name from its glyph/label (so screen readers announce it — UIA gets no
    // name from the content). Idempotent on PlainButton / MenuButton.
    public static void AutoName(FrameworkElement b, object? content, string? fallback = null)
    {
        // The first non-blank text found depth-first wins; the help text is used only when the
        // content has none.
        string? name = FirstText(content) ?? fallback;
        if (!string.IsNullOrWhiteSpace(name)) AutomationProperties.SetName(b, name);
    }

    // The same, naming an element from its own content.
    public static void AutoName(FrameworkElement b) => AutoName(b, (b as ContentControl)?.Content);

    // A hover hint on any element.
    public static FrameworkElement Tip(FrameworkElement e, string tip)
    {
        e.ToolTip = tip;
        return e;
    }

    // An explicit accessibility name, e.g. for a form section read as a group.
    public static void AssignA11y(FrameworkElement e, string name) => AutomationProperties.SetName(e, name);

    /// <summary>
    /// Blank TextBlocks fall through to null so that a Panel search moves on to the next child.
    /// </summary>
    private static string? FirstText(object? o) => o switch
    {
        SfIcon => null,                                    // a standalone icon — no inherent name (an AutomationName like "chart.bar.xaxis" reads as gibberish)
        TextBlock t when !string.IsNullOrWhiteSpace(t.Text) => t.Text,
        Panel p => p.Children.Cast<object?>().Select(FirstText).FirstOrDefault(s => s is not null),
        Decorator d => FirstText(d.Child),
        ContentControl c when c.Content is string s => s,
        ContentControl c => FirstText(c.Content),
        _ => null,
    };

    // Menu items / submenus with an SF Symbol (the SwiftUI .contextMenu { Button { …, systemImage: "…" } }).
    public static System.Windows.Controls.MenuItem MI(string header, string symbol, System.Action action, bool destructive = false, bool isChecked = false)
    {
        var item = new System.Windows.Controls.MenuItem { Header = header, IsChecked = isChecked };
        MideVio.Theme.Mac.SetSymbol(item, symbol);
        MideVio.Theme.Mac.SetIsDestructive(item, destructive);
        item.Click += (_, _) => action();
        return item;
    }

    public static System.Windows.Controls.MenuItem Sub(string header, string symbol, params object[] items)
    {
        var item = new System.Windows.Controls.MenuItem { Header = header };
        MideVio.Theme.Mac.SetSymbol(item, symbol);
        foreach (var i in items) item.Items.Add(i);
        return item;
    }

    // A non-clickable item that shows in the menu body (e.g. "(none available)").
    public static System.Windows.Controls.MenuItem Disabled(string header) => new() { Header = header, IsEnabled = false };

    // A clickable label that pops a context menu below itself on click.
    public static Button MenuButton(UIElement label, Func<ContextMenu> build, string? help = null)
    {
        var b = new Button { Style = S("PlainButton"), Content = label, Cursor = System.Windows.Input.Cursors.Arrow };
        if (help is not null) b.ToolTip = help;
        AutoName(b, label, help);
        // The menu is rebuilt on every click, so its items reflect the state at the moment it
        // opens.
        b.Click += (_, _) => { var m = build(); m.PlacementTarget = b; m.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom; m.IsOpen = true; };
        return b;
    }

    // A fixed hex color ("0A84FF") where the WPF theme has no token.
    public static Color HexColor(string hex) => AppTheme.Hex(hex);
}

// A simple adaptive grid: as many columns as fit at MinItemWidth, the tiles of a row share the width evenly and keep
// their natural height; each row is as tall as its tallest tile.
internal sealed class AdaptiveGrid : System.Windows.Controls.Panel
{
    public double MinItemWidth { get => _minItemWidth; set { _minItemWidth = value; InvalidateMeasure(); } }
    public double Spacing { get => _spacing; set { _spacing = value; InvalidateMeasure(); } }
    private double _minItemWidth = 210, _spacing = 12;

    /// <summary>
    /// Each column after the first also needs one Spacing, hence the extra Spacing on both sides of
    /// the division. With width 700, MinItemWidth 210 and Spacing 12, floor(712 / 222) = 3 columns.
    /// There is always at least 1 column, even when width is smaller than MinItemWidth.
    /// </summary>
    private int Columns(double width) => System.Math.Max(1, (int)System.Math.Floor((width + Spacing) / (MinItemWidth + Spacing)));

    protected override System.Windows.Size MeasureOverride(System.Windows.Size available)
    {
        // Under unbounded width the grid measures as one column of MinItemWidth.
        double width = double.IsInfinity(available.Width) ? MinItemWidth : available.Width;   // a ScrollViewer gives an unbounded width
        int cols = Columns(width);
        // With 3 columns at width 700: (700 − 24) / 3 ≈ 225.3 per tile. The value is clamped at 0
        // so a negative width is never passed to Measure.
        double itemWidth = System.Math.Max(0, (width - (cols - 1) * Spacing) / cols);
        double total = 0, rowHeight = 0;
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            var child = InternalChildren[i];
            child.Measure(new System.Windows.Size(itemWidth, double.PositiveInfinity));
            rowHeight = System.Math.Max(rowHeight, child.DesiredSize.Height);
            // A row closes at its last column or at the last child; Spacing is added only between
            // rows, never after the final one.
            if (i % cols == cols - 1 || i == InternalChildren.Count - 1) { total += rowHeight + (i < InternalChildren.Count - 1 ? Spacing : 0); rowHeight = 0; }
        }
        return new System.Windows.Size(width, total);
    }

    protected override System.Windows.Size ArrangeOverride(System.Windows.Size final)
    {
        // Arrange recomputes columns from the final width, which can differ from the width that
        // was measured.
        int cols = Columns(final.Width);
        double itemWidth = System.Math.Max(0, (final.Width - (cols - 1) * Spacing) / cols);
        double y = 0;
        int i = 0;
        while (i < InternalChildren.Count)
        {
            int rowEnd = System.Math.Min(i + cols, InternalChildren.Count);
            double rowHeight = 0;
            // The row height is the tallest DesiredSize in the row, matching the row heights that
            // Measure summed.
            for (int j = i; j < rowEnd; j++) rowHeight = System.Math.Max(rowHeight, InternalChildren[j].DesiredSize.Height);
            for (int j = i; j < rowEnd; j++)
            {
                var child = InternalChildren[j];
                // Centre each tile vertically in its row, so a tile that measured taller (e.g. one with a multi-line
                // caption) can't push its column-mates up — their tops were otherwise all forced to the row's start.
                double h = child.DesiredSize.Height;
                child.Arrange(new System.Windows.Rect((j - i) * (itemWidth + Spacing), y + (rowHeight - h) / 2, itemWidth, h));
            }
            // Spacing is added after every row; the extra after the last row lies beyond the
            // height Measure reported.
            y += rowHeight + Spacing;
            i += cols;
        }
        return final;
    }
}
