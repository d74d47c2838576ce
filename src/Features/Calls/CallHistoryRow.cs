/*
 * Builds one call-history row as a self-contained WPF Border. The row is a three-column grid: a
 * direction-coloured icon disc, the name over a metadata line, and a right column with the
 * relative start time and the action buttons. Everything is assembled in the constructor from a
 * CallRecord. The row keeps no state of its own and responds only by invoking the callbacks it was
 * given. Styles come from application resources through Res, so the keys it uses must exist when a
 * row is created.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using MideVio.Components;
using MideVio.Core.Extensions;
using MideVio.Models;
using MideVio.Theme;

namespace MideVio.Features.Calls;

/// <summary>Fila del historial al estilo de macOS. El nombre se resuelve además contra la agenda.</summary>
public sealed class CallHistoryRow : Border
{
    /// <summary>
    /// resolvedName wins over call.DisplayName whenever it is non-null, and that one name feeds the
    /// title, the tooltip and both automation names. onDelete is optional; when it is null, no
    /// delete button is created.
    /// </summary>
    public CallHistoryRow(CallRecord call, string? resolvedName, Action onCallback, Action? onDelete = null)
    {
        var name = resolvedName ?? call.DisplayName;

        Background = Brushes.Transparent;
        Padding = new Thickness(16, 8, 16, 8);

        // Columns 0 and 2 size to their content and column 1 takes the remaining width, so a long
        // name or metadata line squeezes only the middle column.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var directionColor = DirectionColor(call.Direction);

        // Icono en cápsula
        var iconBox = new Grid { Width = 38, Height = 38, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        // Disc and glyph use the same direction colour, the disc at factor 0.10 behind the glyph
        // at 1, so the badge reads as a tinted capsule.
        iconBox.Children.Add(new Ellipse { Fill = AppTheme.Brush(directionColor, 0.10) });
        iconBox.Children.Add(new SfIcon
        {
            Symbol = call.Direction.Icon(), FontSize = 14,
            Foreground = AppTheme.Brush(directionColor, 1)
        });
        grid.Children.Add(iconBox);

        // Nombre + metadatos
        var center = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        center.Children.Add(new TextBlock { Text = name, Style = Res("BodyMedium") });

        var meta = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
        meta.Children.Add(Caption(call.DisplayNumber, AppTheme.TextSecondaryBrush));
        meta.Children.Add(Caption("·", AppTheme.TextTertiaryBrush));
        meta.Children.Add(Caption(call.Status.DisplayName(), AppTheme.Brush(StatusColor(call.Status), 1)));
        // Matches only a non-null value above zero. With a null or 0 duration the line ends at the
        // status, e.g. "number · Missed", with no trailing separator.
        if (call.Duration is > 0)
        {
            meta.Children.Add(Caption("·", AppTheme.TextTertiaryBrush));
            meta.Children.Add(Caption(call.FormattedDuration, AppTheme.TextSecondaryBrush));
        }
        center.Children.Add(meta);
        Grid.SetColumn(center, 1);
        grid.Children.Add(center);

        // Fecha + botón de llamar
        var right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        right.Children.Add(new TextBlock
        {
            Text = call.StartTime.RelativeDisplay(), Style = Res("Caption2"),
            Foreground = AppTheme.TextTertiaryBrush, HorizontalAlignment = HorizontalAlignment.Right
        });

        object callPill = new Border
        {
            Background = AppTheme.Brush(AppTheme.Success, 0.12), CornerRadius = new CornerRadius(100),
            Padding = new Thickness(9, 3, 10, 3),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { new SfIcon { Symbol = "phone.fill", FontSize = 10, Foreground = AppTheme.SuccessBrush, VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = "Llamar", FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = AppTheme.SuccessBrush, Margin = new Thickness(5, 0, 0, 0) } }
            }
        };

        var callButton = new Button { Style = Res("PlainButton"), Content = callPill, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = $"Llamar a {name}" };
        // The accessible name adds the start time as dd/MM HH:mm, so screen readers can tell apart
        // several rows for the same contact.
        AutomationProperties.SetName(callButton, $"Llamar a {name} ({call.StartTime:dd/MM HH:mm})");
        callButton.Click += (_, _) => onCallback();

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 4, 0, 0)
        };
        actions.Children.Add(callButton);

        // Borrar una entrada individual (con “Deshacer” del aviso).
        if (onDelete is not null)
        {
            var del = new Button { Style = Res("PlainButton"), Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(8, 0, 0, 0), ToolTip = "Eliminar del historial (se puede deshacer)",
                Content = new SfIcon { Symbol = "trash", FontSize = 12, Foreground = AppTheme.TextTertiaryBrush, VerticalAlignment = VerticalAlignment.Center } };
            AutomationProperties.SetName(del, $"Eliminar la llamada de {name} ({call.StartTime:dd/MM HH:mm})");
            del.Click += (_, _) => onDelete();
            actions.Children.Add(del);
        }
        right.Children.Add(actions);

        Grid.SetColumn(right, 2);
        grid.Children.Add(right);

        Child = grid;
    }

    /// <summary>
    /// FindResource throws if the key is absent, and the cast requires the resource to be a Style.
    /// </summary>
    private static Style Res(string key) => (Style)Application.Current.FindResource(key);

    /// <summary>
    /// The 6-unit right margin spaces consecutive captions in the horizontal metadata line,
    /// including the dot separators.
    /// </summary>
    private static TextBlock Caption(string text, System.Windows.Media.Brush color) => new()
    {
        Text = text, Style = Res("Caption1"), Foreground = color, Margin = new Thickness(0, 0, 6, 0)
    };

    /// <summary>
    /// Any direction other than Inbound or Outbound falls back to Secondary.
    /// </summary>
    private static System.Windows.Media.Color DirectionColor(CallDirection d) => d switch
    {
        CallDirection.Inbound => AppTheme.Success,
        CallDirection.Outbound => AppTheme.Primary,
        _ => AppTheme.Secondary
    };

    /// <summary>
    /// Missed and Failed share the error colour; any status other than the four listed falls back
    /// to Primary.
    /// </summary>
    private static System.Windows.Media.Color StatusColor(CallStatus s) => s switch
    {
        CallStatus.Answered => AppTheme.Success,
        CallStatus.Missed => AppTheme.Error,
        CallStatus.Busy => AppTheme.Warning,
        CallStatus.Failed => AppTheme.Error,
        _ => AppTheme.Primary
    };
}
