using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MideVio.Components;
using MideVio.Theme;

namespace MideVio.Features.Settings;

/// <summary>Shared building blocks for the settings views.</summary>
public static class Ui
{
	/// <summary>
	/// Throws if the key is not in the application resources, so a missing style fails when the
	/// control is built rather than falling back.
	/// </summary>
	public static Style S(string key) => (Style)System.Windows.Application.Current.FindResource(key);

	public static TextBlock Text(string text, string style = "Body", Brush? fg = null, FontWeight? weight = null)
	{
		var tb = new TextBlock { Text = text, Style = S(style), VerticalAlignment = VerticalAlignment.Center };
		if (fg != null) tb.Foreground = fg;
		if (weight != null) tb.FontWeight = weight.Value;
		return tb;
	}

	/// <summary>Vector icon with a theme tint.</summary>
	public static SfIcon Icon(string symbol, double size, Brush fg) =>
		new() { Symbol = symbol, FontSize = size, Foreground = fg };

	/// <summary>Centred glyph from the symbol font.</summary>
	public static TextBlock Glyph(int codepoint, double size, Brush fg) => new()
	{
		Text = char.ConvertFromUtf32(codepoint),
		FontFamily = Theme.Icons.SymbolFont,
		FontSize = size,
		Foreground = fg,
		HorizontalAlignment = HorizontalAlignment.Center,
		VerticalAlignment = VerticalAlignment.Center
	};

	public static Border IconCircle(UIElement icon, System.Windows.Media.Color color, double diameter = 40, double opacity = 0.12) => new()
	{
		Width = diameter,
		Height = diameter,
		CornerRadius = new CornerRadius(diameter / 2),
		Background = AppTheme.Brush(color, opacity),
		Child = icon,
		VerticalAlignment = VerticalAlignment.Center
	};

	/// <summary>Rounded-square tinted badge (30×30, radius 7) hosting an icon.</summary>
	public static Border IconRounded(UIElement icon, System.Windows.Media.Color color) => new()
	{
		Width = 30,
		Height = 30,
		CornerRadius = new CornerRadius(7),
		Background = AppTheme.Brush(color, 0.12),
		Child = icon,
		VerticalAlignment = VerticalAlignment.Center
	};

	public static Border Divider(double leading = 0) => new() { Style = S("Divider"), Margin = new Thickness(leading, 0, 0, 0) };

	/// <summary>Inset rounded card on the surface brush.</summary>
	public static Border Card(UIElement child, Thickness padding, double radius = 10) => new()
	{
		Background = AppTheme.SurfaceBrush,
		CornerRadius = new CornerRadius(radius),
		Padding = padding,
		Child = child
	};

	/// <summary>Horizontal layout: children flow left-to-right in order; the single
	/// <c>null</c> child marks the gap, after which the remaining children are docked
	/// to the right. <paramref name="spacing"/> is applied between children.</summary>
	public static DockPanel HStack(double spacing, params UIElement?[] children)
	{
		var p = new DockPanel { LastChildFill = false };
		var list = children.ToList();
		// Only the first null counts as the gap; any later null reaches the cast below and throws.
		var fill = list.IndexOf(null);
		if (fill < 0)
		{
			// No fill child: every child flows left-to-right, in order.
			for (var i = 0; i < list.Count; i++)
			{
				// Every non-null child must be a FrameworkElement, or the cast throws.
				var fe = (FrameworkElement)list[i]!;
				// Spacing is added to the child's existing margin, so passing one element to two
				// stacks adds it twice.
				if (i > 0) fe.Margin = Add(fe.Margin, new Thickness(spacing, 0, 0, 0));
				DockPanel.SetDock(fe, Dock.Left);
				p.Children.Add(fe);
			}
			return p;
		}
		// Left-flow up to the fill child, right-flow after it.
		for (var i = 0; i < fill; i++)
		{
			var fe = (FrameworkElement)list[i]!;
			if (i > 0) fe.Margin = Add(fe.Margin, new Thickness(spacing, 0, 0, 0));
			DockPanel.SetDock(fe, Dock.Left);
			p.Children.Add(fe);
		}
		// Right-docked children are added from last to first because each Dock.Right child sits
		// left of the previous one; this keeps them in argument order on screen.
		for (var i = list.Count - 1; i > fill; i--)
		{
			var fe = (FrameworkElement)list[i]!;
			// The rightmost child gets no extra margin; each of the others gets spacing on its
			// right, so with three children after the gap there are two gaps.
			if (i < list.Count - 1) fe.Margin = Add(fe.Margin, new Thickness(0, 0, spacing, 0));
			DockPanel.SetDock(fe, Dock.Right);
			p.Children.Add(fe);
		}
		return p;
	}

	public static StackPanel VStack(double spacing, HorizontalAlignment align, params UIElement[] children)
	{
		var s = new StackPanel();
		var first = true;
		foreach (var child in children)
		{
			// Children that are not FrameworkElements are skipped silently, and a skipped child
			// does not count as first.
			if (child is not FrameworkElement fe) continue;
			if (!first) fe.Margin = Add(fe.Margin, new Thickness(0, spacing, 0, 0));
			// Stretch leaves each child's own alignment untouched; any other value overrides it.
			if (align != HorizontalAlignment.Stretch) fe.HorizontalAlignment = align;
			s.Children.Add(fe);
			first = false;
		}
		return s;
	}

	public static Thickness Add(Thickness a, Thickness b) => new(
		a.Left + b.Left, a.Top + b.Top, a.Right + b.Right, a.Bottom + b.Bottom);

	/// <summary>Switch bound two-way to a boolean property, optionally tinted.</summary>
	public static ToggleButton Switch(object source, string path, Brush? tint = null)
	{
		var t = new ToggleButton { Style = S("MacSwitch") };
		if (tint != null) Mac.SetTint(t, tint);
		// Two-way binding writes user toggles back to the source property, which must be settable.
		t.SetBinding(ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding(path) { Source = source, Mode = System.Windows.Data.BindingMode.TwoWay });
		return t;
	}

	/// <summary>Popup picker: labelled options, selected value bound two-way to a property.</summary>
	public static ComboBox Picker(IEnumerable<Opt> options, object source, string path, double width)
	{
		// The options are copied into a list, so later changes to the passed sequence do not
		// appear. SelectedValuePath "Value" matches Opt.Value.
		var c = new ComboBox { Style = S("MacPopupButton"), Width = width, ItemsSource = options.ToList(), SelectedValuePath = "Value", VerticalAlignment = VerticalAlignment.Center };
		c.SetBinding(Selector.SelectedValueProperty, new System.Windows.Data.Binding(path) { Source = source, Mode = System.Windows.Data.BindingMode.TwoWay });
		return c;
	}

	/// <summary>Text field with a placeholder, bound two-way to a property.</summary>
	public static TextBox Field(object source, string path, string placeholder, string style = "PlainTextBox")
	{
		var t = new TextBox { Style = S(style) };
		Mac.SetPlaceholder(t, placeholder);
		// PropertyChanged pushes every keystroke to the source instead of waiting for focus loss.
		t.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(path) { Source = source, Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
		return t;
	}

	/// <summary>Plain button (no chrome) hosting custom content (icon tiles, suggestion rows).</summary>
	public static Button Plain(UIElement content, Action onClick)
	{
		var b = new Button { Style = S("PlainButton"), Content = content, Cursor = Cursors.Arrow };
		b.Click += (_, _) => onClick();
		Features.Operator.OpUI.AutoName(b, content);
		return b;
	}

	/// <summary>Push button with a text title, optionally in the prominent style.</summary>
	public static Button MacButton(string title, Action onClick, bool prominent = false)
	{
		var b = new Button { Style = S(prominent ? "MacProminentButton" : "MacButton"), Content = title };
		b.Click += (_, _) => onClick();
		return b;
	}

	public static DockPanel SheetHeader(string title, string buttonTitle, Action onClose, Thickness? padding = null)
	{
		// The null splits the header, so the title docks left and the button right.
		var row = HStack(0, Text(title, "Title3"), null, MacButton(buttonTitle, onClose));
		row.Margin = padding ?? new Thickness(16);
		return row;
	}

	/// <summary>Bordered rounded pane with an optional small header label; rows sit on
	/// the surface brush, separated by hairline dividers.</summary>
	public static StackPanel FormSection(string? header, params UIElement[] rows)
	{
		var s = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
		if (header != null)
			s.Children.Add(new TextBlock { Text = header, FontFamily = FormFont, FontSize = 11, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = AppTheme.TextSecondaryBrush, Margin = new Thickness(10, 0, 0, 6) });
		var rowsPanel = new StackPanel();
		for (var i = 0; i < rows.Length; i++)
		{
			// Dividers go only between rows, inset 10 to line up with the row padding; one row
			// gets none.
			if (i > 0) rowsPanel.Children.Add(Divider(10));
			rowsPanel.Children.Add(rows[i]);
		}
		// The border colour is black at alpha 0x1A, about 10% opacity.
		s.Children.Add(new Border { Background = AppTheme.SurfaceBrush, CornerRadius = new CornerRadius(8), BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x1A, 0, 0, 0)), BorderThickness = new Thickness(0.5), Child = rowsPanel });
		return s;
	}

	/// <summary>Label-left | control-right form row: <c>HStack(8, label, null, control)</c>
	/// keeps the label at the left and the control, at its fixed width, at the right.</summary>
	public static DockPanel FormRow(string label, System.Windows.FrameworkElement control, double controlWidth = 200)
	{
		// This overwrites any width already set on the control; the transport row passes 120.
		control.Width = controlWidth;
		control.VerticalAlignment = VerticalAlignment.Center;
		var l = new TextBlock { Text = label, FontFamily = FormFont, FontSize = 13, Foreground = AppTheme.TextPrimaryBrush, VerticalAlignment = VerticalAlignment.Center };
		var row = HStack(8, l, null, control);
		row.Margin = new Thickness(10, 7, 10, 7);
		return row;
	}

	/// <summary>Small explanatory note inside a form section.</summary>
	public static Border FormNote(string text) => new()
	{
		Padding = new Thickness(10, 8, 10, 8),
		Child = new TextBlock { Text = text, Style = S("Caption1"), Foreground = AppTheme.TextTertiaryBrush, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.None }
	};

	// System font for settings forms, from the app typography tokens.
	private static readonly System.Windows.Media.FontFamily FormFont = AppTypography.System;

	/// <summary>Label/value pair for pickers.</summary>
	public sealed record Opt(string Label, object Value) { public override string ToString() => Label; }
}
