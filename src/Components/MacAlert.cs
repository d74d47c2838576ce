/*
 * Builds and shows modal alert windows. Show and Prompt both get a card from AlertChrome (icon,
 * bold title, optional message) together with its inner StackPanel. They then append their own
 * controls and a single-row button grid. Finally they wrap the card with AlertWindow and block on
 * ShowDialog. Button handlers capture a window variable that is assigned only after the controls
 * exist but before the dialog opens, so clicks always close the real window. Esc closes without
 * running any action.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using MideVio.Theme;

namespace MideVio.Components;

/// <summary>
/// Alerta modal de opções ao estilo Mac: ícone da aplicação, título, texto descritivo e
/// uma linha de botões. A janela fica ao centro da janela principal (se visível) ou do ecrã;
/// Esc fecha sem acção.
/// <para>
/// Uso: <c>MacAlert.Show("título", "texto descritivo", new AlertButton("Aceitar", …, acção),
/// new AlertButton("Rejeitar", …, acção))</c>.
/// </para></summary>
public static class MacAlert
{
    public static void Show(string title, string message, params AlertButton[] buttons)
    {
        // The lambdas capture this variable, not its current value. It is filled in before
        // ShowDialog, so no click can see null.
        Window win = null!;

        var chrome = AlertChrome(title, message, out var body);

        // Math.Max keeps at least one column. With no buttons, the grid is empty and only Esc
        // closes the alert.
        var row = new UniformGrid(Math.Max(1, buttons.Length));
        foreach (var b in buttons)
        {
            // Cancel uses the plain MacButton style; Default and Destructive both use the
            // prominent style.
            var btn = new Button { Style = (Style)System.Windows.Application.Current.FindResource(b.Role == AlertRole.Cancel ? "MacButton" : "MacProminentButton"), Margin = new System.Windows.Thickness(4, 0, 4, 0), Height = 28 };
            // Text colour by role: primary text for Cancel, the error brush for Destructive, and
            // white otherwise so it reads on the prominent button.
            var inner = new TextBlock { Text = b.Title, FontFamily = AppTypography.System, FontSize = 13, Foreground = b.Role switch { AlertRole.Cancel => AppTheme.TextPrimaryBrush, AlertRole.Destructive => AppTheme.ErrorBrush, _ => System.Windows.Media.Brushes.White } };
            btn.Content = inner;
            // Destructive buttons get a white background so the error-coloured text stays legible
            // on the prominent style.
            if (b.Role == AlertRole.Destructive) btn.Background = System.Windows.Media.Brushes.White;
            // The window closes before the action runs, so the action executes with the alert
            // already gone.
            btn.Click += (_, _) => { win.Close(); b.Action?.Invoke(); };
            row.Children.Add(btn);
        }
        body.Children.Add(row);

        win = AlertWindow(chrome);
        // Blocks until the alert closes, through a button or Esc.
        win.ShowDialog();
    }

    /// <summary>
    /// Janela de uma única linha de texto com dois botões (Cancelar + confirmar; Enter no
    /// campo também confirma). <paramref name="onConfirm"/>
    /// só é invocado se o texto tiver caracteres depois de <see cref="string.Trim()"/>.
    /// </summary>
    /// <param name="initialText">valor pré-preenchido</param>
    public static void Prompt(string title, string placeholder, string confirmLabel, string initialText, System.Action<string> onConfirm)
    {
        Window win = null!;

        // Passing a null message makes AlertChrome insert an 8 px spacer instead of the
        // description text.
        var chrome = AlertChrome(title, null, out var body);

        var field = new TextBox { Style = (Style)System.Windows.Application.Current.FindResource("RoundedTextBox"), Text = initialText, Margin = new System.Windows.Thickness(0, 0, 0, 14) };
        Mac.SetPlaceholder(field, placeholder);
        body.Children.Add(field);

        // The window always closes, but onConfirm only receives trimmed, non-empty text. For
        // example, "  nota " passes "nota", while "   " just closes.
        void confirm()
        {
            var text = field.Text.Trim();
            win.Close();
            if (text.Length > 0) onConfirm(text);
        }

        var row = new UniformGrid(2);

        var cancel = new Button { Style = (Style)System.Windows.Application.Current.FindResource("MacButton"), Content = "Cancelar", Margin = new System.Windows.Thickness(4, 0, 4, 0), Height = 28 };
        cancel.Click += (_, _) => win.Close();

        var ok = new Button { Style = (Style)System.Windows.Application.Current.FindResource("MacProminentButton"), Content = confirmLabel, Margin = new System.Windows.Thickness(4, 0, 4, 0), Height = 28 };
        ok.Click += (_, _) => confirm();

        row.Children.Add(cancel);
        row.Children.Add(ok);
        body.Children.Add(row);

        // Enter in the text field follows the same path as the confirm button.
        field.KeyDown += (_, e) => { if (e.Key == Key.Enter) confirm(); };

        win = AlertWindow(chrome);
        // Focus and select-all wait until the window has rendered, so typing replaces the
        // pre-filled text straight away.
        win.ContentRendered += (_, _) => { field.Focus(); field.SelectAll(); };
        win.ShowDialog();
    }

    private static Border AlertChrome(string title, string? message, out StackPanel body)
    {
        // The fixed width of 232 makes the title and message wrap, and sizes the button row
        // evenly.
        body = new StackPanel { Width = 232 };
        body.Children.Add(new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Resources/Images/AppIcon.ico")), Width = 64, Height = 64, Margin = new System.Windows.Thickness(0, 0, 0, 10) });
        body.Children.Add(new TextBlock { Text = title, FontFamily = AppTypography.System, FontSize = 13, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 6), Foreground = AppTheme.TextPrimaryBrush });
        if (!string.IsNullOrEmpty(message))
            body.Children.Add(new TextBlock { Text = message, FontFamily = AppTypography.System, FontSize = 11, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 14), Foreground = AppTheme.TextPrimaryBrush });
        else
            body.Children.Add(new Border { Height = 8 });

        // The 24 px margin leaves room inside the transparent window for the drop shadow to draw.
        return new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xEC, 0xEC, 0xEC)),
            CornerRadius = new System.Windows.CornerRadius(12),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x33, 0x00, 0x00, 0x00)),
            BorderThickness = new System.Windows.Thickness(0.5),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 30, ShadowDepth = 8, Direction = 270, Opacity = 0.3 },
            Padding = new System.Windows.Thickness(16, 20, 16, 16),
            Margin = new System.Windows.Thickness(24),
            Child = body
        };
    }

    private static Window AlertWindow(Border root)
    {
        // The main window becomes owner only while it is visible. The alert centres on it,
        // otherwise on the screen.
        var owner = System.Windows.Application.Current.MainWindow;
        var win = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            SizeToContent = SizeToContent.WidthAndHeight,
            Content = root,
            Owner = owner is { IsVisible: true } ? owner : null,
            WindowStartupLocation = owner is { IsVisible: true } ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };
        // PreviewKeyDown lets Esc close the window before focused children, such as the prompt's
        // text box, handle the key.
        win.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) win.Close(); };
        return win;
    }

    /// <summary>
    /// This nested class shadows the library UniformGrid inside MacAlert, so `new UniformGrid(n)`
    /// always yields n columns in one row.
    /// </summary>
    private sealed class UniformGrid : System.Windows.Controls.Primitives.UniformGrid
    {
        public UniformGrid(int columns) { Columns = columns; Rows = 1; }
    }
}
