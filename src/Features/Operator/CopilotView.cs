/*
 * Shows the AI copilot panel for one call. It fetches a suggestion for the call, then shows
 * intent, an optional transfer button, a transcript revealed one line at a time, and a summary
 * once every line is visible. Every state change rebuilds the whole panel: Render replaces Child
 * with a fresh StackPanel built from _loading, _suggestion and _revealed. Load runs on each Loaded
 * event. The _loads counter and the _alive flag let an older Load resume after an await and quit
 * if the panel was unloaded or a newer Load has started.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MideVio.Components;
using MideVio.Core.Operator;
using MideVio.Models.Operator;
using MideVio.Theme;

namespace MideVio.Features.Operator;

/// <summary>
/// AI copilot panel for an active call: live transcript + intent +
/// contextual advice and a one-click "Transferir sugerida". Fetches
/// OperatorService.Copilot and reveals the transcript progressively to mimic
/// real-time transcription.
/// </summary>
internal sealed class CopilotView : Border
{
    private readonly Action<string> _onTransfer;
    public string CallId { get; }
    private CopilotSuggestion? _suggestion;
    private bool _loading = true;
    /// <summary>
    /// Number of transcript lines currently shown. TranscriptView takes this many, and the summary
    /// appears only once it reaches the transcript count.
    /// </summary>
    private int _revealed;
    private bool _alive = true;
    private int _loads;   // a fetch or reveal of an earlier Load stops once a newer Load starts

    public CopilotView(string callId, Action<string> onTransfer)
    {
        CallId = callId;
        _onTransfer = onTransfer;

        Padding = new Thickness(14);
        CornerRadius = new CornerRadius(12);
        Background = new LinearGradientBrush(
            AppTheme.WithOpacity(AppTheme.PrimaryLight, 0.10),
            AppTheme.WithOpacity(AppTheme.Primary, 0.06),
            new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
        BorderBrush = AppTheme.Brush(AppTheme.PrimaryLight, 0.3);
        BorderThickness = new Thickness(1);

        // Renders once before any fetch, so the spinner shows straight away because _loading
        // starts true.
        Render();
        // Loaded can fire again after Unloaded when the panel is re-attached. Each time it re-arms
        // _alive and starts a new Load, whose counter bump stops any earlier reveal loop.
        Loaded += (_, _) => { _alive = true; Load(); };
        Unloaded += (_, _) => _alive = false;
    }

    private async void Load()
    {
        // Captures this Load's generation so that later checks can tell whether it has been
        // superseded.
        var load = ++_loads;
        // _suggestion is kept, so while loading the header can still show the previous sentiment
        // badge.
        _loading = true; _revealed = 0;
        Render();

        var s = await OperatorService.Shared.Copilot(CallId);
        // Checked after the await because the panel may have unloaded, or a newer Load begun,
        // while the fetch was pending.
        if (!_alive || load != _loads) return;
        _suggestion = s;
        _loading = false;
        Render();

        // A null suggestion gives zero lines. The loop is skipped and Render shows only the
        // header, since the else-if branch needs a suggestion.
        int total = s?.Transcript.Count ?? 0;
        // Reveals one line every 700 ms. With 3 lines, they appear at about 0.7, 1.4 and 2.1
        // seconds, and the summary appears together with the third.
        for (int i = 1; i <= total; i++)
        {
            await System.Threading.Tasks.Task.Delay(700);
            if (!_alive || load != _loads) return;
            _revealed = i;
            Render();
        }
    }

    private void Render()
    {
        var stack = new StackPanel();

        // Header
        stack.Children.Add(OpUI.Row(6,
            new UIElement[] { OpUI.I("sparkles", 13, AppTheme.PrimaryLightBrush), OpUI.T("Copiloto IA", "Headline") },
            new UIElement[] { _suggestion != null ? SentimentBadge(_suggestion.Sentiment) : (UIElement?)null }));

        if (_loading)
        {
            var row = OpUI.H(8, new Spinner { Size = 12 }, OpUI.T("Analizando la conversación…", "Caption1", AppTheme.TextSecondaryBrush));
            row.Margin = new Thickness(0, 4, 0, 4);
            Add(stack, row);
        }
        else if (_suggestion is { } s)
        {
            Add(stack, IntentRow(s));
            if (s.SuggestedExtension is { } ext) Add(stack, SuggestTransferButton(ext, s.SuggestedName));
            Add(stack, TranscriptView(s));
            // Holds the summary back until the whole transcript has been revealed.
            if (s.Summary is { } sum && _revealed >= s.Transcript.Count) Add(stack, SummaryView(sum));
        }

        Child = stack;
    }

    private static FrameworkElement IntentRow(CopilotSuggestion s)
    {
        return OpUI.V(3, OpUI.H(5, OpUI.I("target", 10, AppTheme.PrimaryBrush), OpUI.T("Intención: " + s.Intent, "Subheadline")),
            Wrap(OpUI.T(s.Reason, "Caption1", AppTheme.TextSecondaryBrush)));
    }

    private FrameworkElement SuggestTransferButton(string ext, string name)
    {
        var right = new StackPanel();
        // With no suggested name, the label falls back to the extension. For ext "204" it reads
        // "Transferir a Ext. 204".
        right.Children.Add(OpUI.T("Transferir a " + (name ?? "Ext. " + ext), "Caption1", Brushes.White, FontWeights.SemiBold));
        var sub = OpUI.T("Sugerido por IA · Ext. " + ext, "Caption2", Brushes.White);
        sub.Opacity = 0.85;
        right.Children.Add(sub);

        var body = OpUI.Row(8, new UIElement[] { OpUI.I("arrow.uturn.right.circle.fill", 13, Brushes.White), right },
            new UIElement[] { OpUI.I("chevron.right", 10, Brushes.White) });
        // A click passes the extension captured for this render to the owner's transfer callback.
        var btn = OpUI.Plain(OpUI.Box(body,
            AppTheme.PrimaryGradient,
            10, new Thickness(12, 9, 12, 9)),
            () => _onTransfer(ext),
            "Transferir esta llamada a la extensión sugerida");
        btn.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        btn.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        return btn;
    }

    private FrameworkElement TranscriptView(CopilotSuggestion s)
    {
        var stack = new StackPanel();
        stack.Children.Add(OpUI.T("TRANSCRIPCIÓN EN VIVO", "SectionCaps"));

        // Shows only the first _revealed lines, so a rebuild after each tick adds exactly one more
        // row.
        foreach (var line in s.Transcript.Take(_revealed))
        {
            var speaker = new TextBlock
            {
                Text = line.Speaker == "Cliente" ? "👤" : "🎧",
                FontSize = 10,
                FontFamily = new FontFamily("Segoe UI Emoji"),
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
            };
            var txt = Wrap(OpUI.T(line.Text, "Caption1",
                line.Speaker == "Cliente" ? AppTheme.TextPrimaryBrush : AppTheme.TextSecondaryBrush));

            var row = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            txt.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(txt, 1);
            row.Children.Add(speaker);
            row.Children.Add(txt);
            stack.Children.Add(row);
        }

        // Shows the typing dots while lines remain unrevealed; they disappear on the final tick.
        if (_revealed < s.Transcript.Count)
        {
            // typing indicator
            var dots = OpUI.Sys("● ● ●", 8, FontWeights.Normal, AppTheme.PrimaryLightBrush);
            dots.Opacity = 0.6;
            dots.Margin = new Thickness(0, 6, 0, 0);
            dots.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            stack.Children.Add(dots);
        }
        return stack;
    }

    private static FrameworkElement SummaryView(string summary)
    {
        return OpUI.Box(OpUI.V(3, OpUI.T("RESUMEN", "SectionCaps"), Wrap(OpUI.T(summary, "Caption1"))),
            AppTheme.Brush(AppTheme.Surface, 0.6), 8, new Thickness(8));
    }

    private static FrameworkElement SentimentBadge(string sentiment)
    {
        // Any value other than "positive" or "negative", including an unexpected string, shows as
        // Neutral.
        var (label, color) = sentiment switch
        {
            "positive" => ("Positivo", AppTheme.Success),
            "negative" => ("Negativo", AppTheme.Error),
            _ => ("Neutral", AppTheme.Warning),
        };
        return new StatusBadgeView { Text = label, Color = color };
    }

    // MARK: - helpers

    private static void Add(StackPanel stack, UIElement el, double top = 10)
    {
        // The first child gets no top margin. The header is added directly, so every later section
        // gets the default 10 spacing. Only FrameworkElements are adjusted.
        if (stack.Children.Count > 0 && el is FrameworkElement fe) fe.Margin = new Thickness(0, top, 0, 0);
        stack.Children.Add(el);
    }

    /// <summary>
    /// Enables wrapping and turns off trimming, then returns the same TextBlock so calls can be
    /// nested inline.
    /// </summary>
    internal static TextBlock Wrap(TextBlock t)
    {
        t.TextWrapping = TextWrapping.Wrap;
        t.TextTrimming = TextTrimming.None;
        return t;
    }
}
