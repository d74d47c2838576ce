using System.Windows;
using System.Windows.Input;
using System.Windows.Controls.Primitives;

namespace MideVio.Components;

/// <summary>
/// Restaura el foco teclado tras concluir un clic sobre un botón.
///
/// Al pulsar un botón con el ratón, WPF le pasa el foco teclado. Esta política recuerda qué elemento tenía el foco
/// al bajar el botón del ratón y, tras soltarlo, si el foco quedó en un botón de la misma ventana, lo devuelve a ese
/// elemento (si sigue visible, habilitado, enfocable y en la misma ventana) o, si no, a la propia ventana.
/// </summary>
public static class KeyboardFocusPolicy
{
    private static int _downTimestamp = -1;
    private static int _upTimestamp = -1;
    private static System.WeakReference<IInputElement>? _before;

    public static void Register()
    {
        // The final true makes the handlers run even for events already marked handled.
        EventManager.RegisterClassHandler(
            typeof(ButtonBase), UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler(OnPreviewMouseDown), true);
        EventManager.RegisterClassHandler(
            typeof(ButtonBase), UIElement.PreviewMouseUpEvent, new MouseButtonEventHandler(OnPreviewMouseUp), true);
    }

    private static void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // One physical press can reach this handler more than once; a repeated timestamp marks the
        // same press and is ignored.
        if (e.Timestamp == _downTimestamp) return;          // re-DOWN del mismo press (handlers múltiples)
        _downTimestamp = e.Timestamp;
        // WeakReference: NO debe anclar controles visuales fuera del árbol (Panel.Children.Clear() al navegar);
        // en un InputElement puede retener la ventana entera. Si el target muere, al UP no se repara y listo.
        var focused = Keyboard.FocusedElement;
        // Held weakly so a control removed from the tree is not kept alive; if it is collected,
        // the mouse-up restores nothing for it.
        _before = focused is null ? null : new WeakReference<IInputElement>(focused);
    }

    private static void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Same timestamp guard as on mouse-down, so the repair is queued once per release.
        if (e.Timestamp == _upTimestamp || sender is not ButtonBase button) return;
        _upTimestamp = e.Timestamp;

        var window = Window.GetWindow(button);
        // Resolved now, at release, so the deferred callback does not depend on the shared field a
        // later press may overwrite.
        var before = _before is not null && _before.TryGetTarget(out var t) ? t : null;
        // Deferred at Input priority so it runs after WPF has moved focus to the clicked button.
        button.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            // Sólo se repara si el clic dejó el foco en un botón de la misma ventana.
            var now = Keyboard.FocusedElement;
            if (now is not ButtonBase b || Window.GetWindow(b) != window) return;

            // Focus goes back only to an element that can still take it, is not the clicked
            // button, and sits in the same window; otherwise the window gets focus.
            if (before is UIElement beforeElement
                && beforeElement.IsVisible && beforeElement.IsEnabled && beforeElement.Focusable
                && !ReferenceEquals(beforeElement, b)
                && Window.GetWindow(beforeElement) == window)
            {
                Keyboard.Focus(beforeElement);
                return;
            }
            if (window is not null) Keyboard.Focus(window);
        });
    }
}
