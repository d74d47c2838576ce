/*
 * Builds a WPF person picker from a text box, a scrolling list of result rows and a hint line.
 * Each edit rebuilds the list from up to three sources in order: the typed text itself when it
 * looks like a phone number, matching operator extensions sorted by presence, and, for a non-empty
 * query, directory contacts whose phone is not already listed. While the panel is loaded it
 * listens to the shared OperatorService and re-renders on every snapshot. Each row keeps its
 * action button in Tag, which Enter/arrow navigation reads to move focus. TransferCallView reuses
 * the picker and forwards only the number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MideVio.Components;
using MideVio.Core.Extensions;
using MideVio.Core.Network;
using MideVio.Core.Operator;
using MideVio.Core.SIP;
using MideVio.Features.Operator;
using MideVio.Models.Operator;
using MideVio.Theme;

namespace MideVio.Features.Calls;

/// <summary>Buscador único de personas: la búsqueda tolera ruido (+ * # espacios), casa
/// nombre/departamento/extensión, primero las extensiones (con su presencia) y luego el
/// directorio. Los conectados van primero siempre
/// (<see cref="PresenceStateExtensions.SortPriority"/>).</summary>
public sealed class PersonSearch : StackPanel
{
    public TextBox Box => _box;

    private readonly TextBox _box = new() { FontSize = 14 };
    private readonly StackPanel _results = new();
    private readonly TextBlock _empty = new()
    {
        FontSize = 12.5, Foreground = AppTheme.TextTertiaryBrush,
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 10, 4, 4),
    };
    private readonly string _verb;
    /// <summary>
    /// Receives (number, name); for a typed number both arguments are the same text.
    /// </summary>
    private readonly Action<string, string> _onPick;
    /// <summary>
    /// Caps how many rows are drawn; rows past the cap are only counted in the hint.
    /// </summary>
    private readonly int _max;
    private readonly OperatorService _operator = OperatorService.Shared;

    public PersonSearch(string placeholder, string verb, Action<string, string> onPick, int maxResults = 8)
    {
        _verb = verb; _onPick = onPick; _max = maxResults;
        _box.Style = (Style)Application.Current.FindResource("RoundedTextBox");
        Mac.SetPlaceholder(_box, placeholder);
        AutomationProperties.SetName(_box, placeholder);
        _box.TextChanged += (_, _) => Render();
        _box.PreviewKeyDown += OnKey;
        Children.Add(_box);
        Children.Add(new ScrollViewer
        {
            Content = _results, MaxHeight = 360,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 8, 0, 0),
        });
        Children.Add(_empty);

        // Subscribing on Loaded and unsubscribing on Unloaded ties the handler to the panel's time
        // in the visual tree, and Render here shows the current snapshot without waiting for a
        // refresh.
        Loaded += (_, _) =>
        {
            _operator.SnapshotUpdated += OnSnapshot;
            if (ProvisioningManager.Shared.OperatorEnabled) _operator.Refresh();
            Render();
            _box.Focus();
        };
        Unloaded += (_, _) => _operator.SnapshotUpdated -= OnSnapshot;
    }

    /// <summary>
    /// Queues Render on the panel's dispatcher so the rebuild touches controls on the UI thread,
    /// whatever thread raised the event.
    /// </summary>
    private void OnSnapshot() => Dispatcher.BeginInvoke(new Action(Render));

    private void OnKey(object sender, KeyEventArgs e)
    {
        // Phone-like text is picked straight away; anything else only moves focus to the first
        // result, so a second Enter on that button confirms. Enter is handled either way.
        if (e.Key == Key.Enter)
        {
            var q = _box.Text.Trim();
            if (IsNumber(q)) { _onPick(q, q); e.Handled = true; return; }
            (FirstAction() as UIElement)?.Focus();
            e.Handled = true;
            return;
        }
        // Down enters the list; every other key reaches the text box normally.
        if (e.Key == Key.Down)
        {
            (FirstAction() as UIElement)?.Focus();
            e.Handled = true;
        }
    }

    /// <summary>Primer resultado en orden de aparición.</summary>
    private Button? FirstAction() => _results.Children
        .OfType<FrameworkElement>().Select(r => r.Tag).OfType<Button>().FirstOrDefault();

    /// <summary>Un número válido se marca tal cual (sin tocar el directorio): dos o más dígitos y
    /// solo caracteres de un teléfono.</summary>
    private static bool IsNumber(string q) => q.Count(char.IsDigit) >= 2
        && q.All(ch => char.IsDigit(ch) || "+*# -().".Contains(ch))
        && SIPManager.SanitizeDialString(q) != null;

    /// <summary>
    /// Matching always uses Spanish comparison rules, independent of the current UI culture.
    /// </summary>
    private static readonly CompareInfo Cmp = CultureInfo.GetCultureInfo("es-ES").CompareInfo;

    /// <summary>Casa ignorando acentos y mayúsculas: buscar "jose" da con «José», «álvarez» con
    /// «ALVAREZ», como en los teléfonos donde se escribe sin acentos.</summary>
    private static bool Matches(string text, string q) =>
        Cmp.IndexOf(text, q, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;

    /// <summary>
    /// The restore action is taken before the rebuild and runs in finally, even if BuildResults
    /// throws, because clearing the rows would otherwise drop focus from a focused button.
    /// </summary>
    private void Render()
    {
        var restore = FocusKeeper.Remember(_results);
        try { BuildResults(); } finally { restore(); }
    }

    /// <summary>Arma los resultados reconstruyéndolos enteros: el número tecleado, luego las
    /// extensiones y por último el directorio, sin repetir números.</summary>
    private void BuildResults()
    {
        _results.Children.Clear();
        var q = _box.Text.Trim();
        // Only the digits, e.g. "ext 2-04" gives "204", used as a prefix of short extension
        // numbers and as a substring of directory phones.
        var digits = new string(q.Where(char.IsDigit).ToArray());
        // Dim marks offline extensions.
        var rows = new List<(string Name, string Detail, string Number, Brush Dot, bool Dim)>();

        if (IsNumber(q))
            rows.Add(($"Número {q}", "Marcar tal cual", q, AppTheme.TextTertiaryBrush, false));

        // An empty query lists every extension. Sorting is by presence priority, then by name
        // under the current culture rather than the es-ES rules used for matching.
        foreach (var e in _operator.UserExtensions
                     .Where(e => q.Length == 0 || Matches(e.Name, q)
                                 || Matches(e.DisplayDepartment, q)
                                 || (digits.Length > 0 && e.ShortNumber.StartsWith(digits, StringComparison.Ordinal)))
                     .OrderBy(e => e.EffectivePresence.SortPriority())
                     .ThenBy(e => e.Name, StringComparer.CurrentCulture))
        {
            rows.Add((e.Name, $"Ext. {e.ShortNumber} · {e.EffectivePresence.Label()}", e.Number,
                AppTheme.Brush(e.EffectivePresence.ColorHex()),
                e.EffectivePresence == PresenceState.Offline));
        }

        // Phone matching needs at least three digits and strips formatting first: "600 12 34 56"
        // becomes "600123456", which contains "123".
        if (q.Length > 0)
        {
            foreach (var c in ContactMatcher.Shared.Directory()
                         .Where(c => Matches(c.Name, q) || (digits.Length >= 3
                             && new string(c.Phone.Where(char.IsDigit).ToArray()).Contains(digits)))
                         .OrderBy(c => c.Name, StringComparer.CurrentCulture))
            {
                // A contact is skipped when its Phone text equals the number of a row already
                // added.
                if (!rows.Any(r => r.Number == c.Phone))
                    rows.Add((c.Name, $"{c.Source} · {c.Phone}", c.Phone, AppTheme.TextTertiaryBrush, false));
            }
        }

        // With a cap of 8 and 11 rows, 8 are drawn and the hint reads "Y 3 más".
        foreach (var r in rows.Take(_max)) _results.Children.Add(ResultRow(r.Name, r.Detail, r.Number, r.Dot, r.Dim));
        _empty.Text = rows.Count == 0
            ? (q.Length == 0 ? "Escribe un nombre, una extensión o un número."
                : "Nadie coincide. Si es un número, escríbelo entero (solo cifras, + * #).")
            : (rows.Count > _max ? $"Y {rows.Count - _max} más: afina la búsqueda." : "");
        // The hint takes no space when there is nothing to say.
        _empty.Visibility = _empty.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private FrameworkElement ResultRow(string name, string detail, string number, Brush dot, bool dim)
    {
        // Offline rows get a muted button and a warning tooltip but can still be picked.
        var action = new Button
        {
            Style = OpUI.S("PlainButton"), Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            Content = OpUI.Box(OpUI.T(_verb, "Caption1",
                dim ? AppTheme.TextSecondaryBrush : Brushes.White, FontWeights.SemiBold),
                dim ? AppTheme.SurfaceSecondaryBrush : AppTheme.PrimaryBrush,
                cornerRadius: 100, padding: new Thickness(12, 5, 12, 5)),
            MinWidth = 100,
            ToolTip = dim ? $"{name} está desconectado: puede que no conteste" : $"{_verb} a {name}",
        };
        // The accessible name keeps the action wording even for offline rows.
        AutomationProperties.SetName(action, $"{_verb} a {name}");
        action.Click += (_, _) => _onPick(number, name);
        // ↑/↓ atraviesan los resultados de primero a último, y subir por encima del primero lleva
        // al buscador.
        action.KeyDown += (_, e) =>
        {
            // Only Up and Down are handled; other keys keep their default behaviour on the button.
            if (e.Key is not (Key.Up or Key.Down)) return;
            var actions = _results.Children.OfType<FrameworkElement>().Select(r => r.Tag)
                .OfType<Button>().ToList();
            // Up from the first row gives -1 and returns to the text box. Down from the last row
            // gives Count, so focus stays put, but the key is still marked handled.
            var i = actions.IndexOf(action) + (e.Key == Key.Down ? 1 : -1);
            if (i < 0) _box.Focus();
            else if (i < actions.Count) actions[i].Focus();
            e.Handled = true;
        };

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0) };
        texts.Children.Add(new TextBlock
        {
            Text = name, FontSize = 13.5, FontWeight = FontWeights.Medium,
            Foreground = AppTheme.TextPrimaryBrush, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        texts.Children.Add(new TextBlock
        {
            Text = detail, FontSize = 11.5, Foreground = AppTheme.TextSecondaryBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        var line = new DockPanel { Margin = new Thickness(0, 0, 0, 2), LastChildFill = true, Tag = action };
        DockPanel.SetDock(action, Dock.Right); // el botón va anclado a la derecha
        line.Children.Add(action);
        var dotEl = OpUI.Dot(9, dot);
        // The button is docked right first and the dot left, so the text panel, added last, fills
        // the width left between them.
        DockPanel.SetDock(dotEl, Dock.Left);
        line.Children.Add(dotEl);
        line.Children.Add(texts);

        // This Border is what sits in _results, so its Tag is the one FirstAction and the arrow
        // handler read.
        return new Border
        {
            Child = line, Padding = new Thickness(8, 7, 6, 7), CornerRadius = new CornerRadius(8),
            Background = Brushes.Transparent,
            Tag = action,
        };
    }
}

/// <summary>«Transferir»: el mismo buscador único (<see cref="PersonSearch"/>); al elegir a
/// alguien se transfiere la llamada a su número.</summary>
public sealed class TransferCallView : StackPanel
{
    /// <summary>
    /// The picked name is discarded; only the number reaches onTransfer.
    /// </summary>
    public TransferCallView(Action<string> onTransfer)
    {
        Children.Add(new PersonSearch("Buscar persona o escribir un número", "Transferir",
            (number, _) => onTransfer(number)));
    }
}
