using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using MideVio.Theme;

namespace MideVio.Components;

/// <summary>
/// Contenedor superpuesto que muestra los avisos del <see cref="Notices"/> bus como tarjetitas apiladas,
/// con barra de color y fade. Se ancla como una capa sobre el panel de contenido.
/// </summary>
public sealed class NoticeHost : StackPanel
{
    public NoticeHost()
    {
        VerticalAlignment = VerticalAlignment.Bottom;
        HorizontalAlignment = HorizontalAlignment.Right;
        Margin = new Thickness(0, 0, 20, 72);
        // Subscribed only while loaded, so an unloaded host does not keep receiving notices or
        // stay referenced by the static event.
        Loaded += (_, _) => Notices.Posted += Add;
        Unloaded += (_, _) => Notices.Posted -= Add;
    }

    private void Add(Notice n)
    {
        // A lo sumo tres avisos; los que llevan una acción no se desplazan.
        while (Children.Count >= 3)
        {
            // Evicts the oldest card without an action; cards tagged "accion" stay so their link
            // is not lost.
            var first = Children.OfType<FrameworkElement>().FirstOrDefault(c => c.Tag as string != "accion");
            // If only action cards remain, the stack may grow to six before the oldest card is
            // removed regardless of kind.
            if (first != null) Children.Remove(first); else if (Children.Count >= 6) Children.RemoveAt(0); // leve tope de seguridad
            else break; // sólo quedan avisos que sostienen una acción, que no se desplazan por accidente
        }

        Border? card = null;
        // Removing a card that is already gone has no effect, so the timer and a button click may
        // both call this.
        void RemoveCard() { if (card != null) Children.Remove(card); }

        var color = n.Kind switch { NoticeKind.Success => AppTheme.Success, NoticeKind.Error => AppTheme.Error, _ => AppTheme.Primary };
        var icon = new MideVio.Components.SfIcon
        {
            Symbol = n.Kind switch { NoticeKind.Success => "checkmark.circle.fill", NoticeKind.Error => "exclamationmark.triangle.fill", _ => "info.circle" },
            FontSize = 14, Foreground = AppTheme.Brush(color), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0),
        };
        var text = new TextBlock
        {
            Text = n.Text, TextWrapping = TextWrapping.Wrap, MaxWidth = 340,
            VerticalAlignment = VerticalAlignment.Center, Style = (Style)Application.Current.FindResource("Callout"),
            Foreground = AppTheme.TextPrimaryBrush,
        };
        // El contenido va en un DockPanel con LastChildFill: el botón de acción y el de cerrar (sólo en los errores) se fijan a los lados y el texto rellena el ancho sobrante.
        var row = new DockPanel { LastChildFill = true };
        if (n.ActionLabel != null && n.Action != null)
        {
            var action = new Button
            {
                Style = (Style)Application.Current.FindResource("PlainButton"),
                Margin = new Thickness(12, 0, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Content = new TextBlock { Text = n.ActionLabel, FontWeight = FontWeights.SemiBold, Foreground = AppTheme.PrimaryBrush, Style = (Style)Application.Current.FindResource("Callout") },
            };
            // El nombre accesible incluye el mensaje para que el lector de pantalla dé contexto a la acción.
            AutomationProperties.SetName(action, n.ActionLabel + ": " + n.Text);
            // The card is removed before the action runs, so the action cannot act on a visible
            // notice.
            action.Click += (_, _) => { RemoveCard(); n.Action!(); };
            DockPanel.SetDock(action, Dock.Right);
            row.Children.Add(action);
        }
        if (n.Kind == NoticeKind.Error)
        {
            // Los errores se pueden quitar de la vista a mano, sin esperar a que se descarten solos.
            var close = new Button
            {
                Style = (Style)Application.Current.FindResource("PlainButton"),
                Margin = new Thickness(10, 0, 0, 0),
                ToolTip = "Cerrar aviso",
                Content = new MideVio.Components.SfIcon { Symbol = "xmark", FontSize = 10, Foreground = AppTheme.TextTertiaryBrush },
            };
            AutomationProperties.SetName(close, "Cerrar aviso");
            close.Click += (_, _) => RemoveCard();
            DockPanel.SetDock(close, Dock.Right);
            row.Children.Add(close);
        }
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        // Added last so that, with LastChildFill, the text takes the width left over after the
        // docked buttons and the icon.
        row.Children.Add(text);

        // card se asigna antes de crear el timer; RemoveCard comprueba null por si se invoca antes.
        card = new Border
        {
            Child = row,
            Background = AppTheme.SurfaceBrush,
            BorderBrush = AppTheme.Brush(color, 0.5),
            BorderThickness = new Thickness(4, 0, 0, 0),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 8, 0, 0),
            Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 4, Direction = 270, Opacity = 0.18 },
            Opacity = 0,
            Tag = n.Action != null ? "accion" : null, // los avisos con acción no se desplazan
        };
        // Con el Live Setting, el lector de pantalla anuncia el mensaje al aparecer.
        AutomationProperties.SetName(card, n.Text);
        // Polite means the screen reader announces the notice without interrupting current speech.
        AutomationProperties.SetLiveSetting(card, AutomationLiveSetting.Polite);
        Children.Add(card);
        card.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, System.TimeSpan.FromMilliseconds(180)));

        // Lifetime in seconds: 10 for notices with an action, 8 for errors, 4 otherwise.
        var timer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(n.Action != null ? 10 : n.Kind == NoticeKind.Error ? 8 : 4) };
        timer.Tick += (_, _) => { timer.Stop(); RemoveCard(); };
        timer.Start();
    }
}
