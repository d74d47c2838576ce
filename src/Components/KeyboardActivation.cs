using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MideVio.Components;

/// <summary>
/// Torna alcançáveis por teclado as acções que só o rato carregava (um <see cref="Border"/>
/// com MouseLeftButtonUp): focusable, anel de foco, Enter/Espaço no próprio elemento e
/// nome acessível.
/// </summary>
public static class KeyboardActivation
{
    /// <summary>
    /// Returns the same element for chaining. On an ActionBorder the same action also becomes the
    /// automation Invoke.
    /// </summary>
    public static T Make<T>(T element, Action onActivate, string? name = null) where T : FrameworkElement
    {
        element.Focusable = true;
        element.FocusVisualStyle = (Style)System.Windows.Application.Current.FindResource("FocusRing");
        if (name is not null)
            AutomationProperties.SetName(element, name);
        if (element is ActionBorder border)
            border.Activate = onActivate;
        element.KeyDown += (_, e) =>
        {
            // Only keys aimed at the element itself count. A key that bubbles up from a focused
            // child (Space in a text box, say) never triggers the action.
            if (!ReferenceEquals(e.OriginalSource, element) || e.Key is not (Key.Enter or Key.Space))
                return;
            onActivate();
            e.Handled = true;
        };
        return element;
    }

    public static void Ring(FrameworkElement element) =>
        element.FocusVisualStyle = (Style)System.Windows.Application.Current.FindResource("FocusRing");
}

/// <summary>
/// Lembra o elemento focado dentro de um contentor (pelo AutomationId ou, sem ele, pelo
/// Name acessível) e repõe-lhe o foco depois de o contentor ser reconstruído.
/// </summary>
public static class FocusKeeper
{
    /// <summary>
    /// Captura o alvo focado em <paramref name="container"/> e devolve a acção que o volta
    /// a focar. Sem foco no contentor, ou sem AutomationId nem Name no alvo, devolve uma
    /// acção vazia.
    /// </summary>
    public static Action Remember(FrameworkElement container)
    {
        if (!container.IsKeyboardFocusWithin || Keyboard.FocusedElement is not DependencyObject target)
            return Noop;

        // AutomationId takes precedence, and Matches falls back to the Name only when the id is
        // empty.
        var id = AutomationProperties.GetAutomationId(target);
        var name = AutomationProperties.GetName(target);
        if (string.IsNullOrEmpty(id) && string.IsNullOrEmpty(name))
            return Noop;

        return () =>
        {
            // O despacho é diferido para depois do rebuild. Nada se faz se o foco já está no
            // alvo dentro do contentor, ou se entretanto foi para outro elemento fora dele.
            container.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                // Focus already came back to a matching element inside the container, so there is
                // nothing to do.
                if (Keyboard.FocusedElement is DependencyObject keptTarget &&
                    IsAttached(keptTarget) && IsDescendant(container, keptTarget) && Matches(keptTarget, id, name))
                    return;
                // The user moved focus to a live element outside the container, and that is left
                // alone. Focus resting on a Window counts as lost in the rebuild, so the target is
                // looked up anyway.
                if (Keyboard.FocusedElement is UIElement currentFocus && IsAttached(currentFocus) &&
                    !IsDescendant(container, currentFocus) && currentFocus is not Window)
                    return;
                var found = Find(container, id, name);
                if (found is not null) Keyboard.Focus((IInputElement)found);
            }));
        };
    }

    private static void Noop() { }

    /// <summary>
    /// Um elemento visual só conta se estiver visível e ligado a uma árvore apresentada.
    /// </summary>
    private static bool IsAttached(DependencyObject d) =>
        d is not UIElement element ||
        element.IsVisible && PresentationSource.FromDependencyObject(element) is not null;

    private static bool Matches(DependencyObject d, string id, string name) =>
        string.IsNullOrEmpty(id)
            ? AutomationProperties.GetName(d) == name
            : AutomationProperties.GetAutomationId(d) == id;

    /// <summary>
    /// Depth-first, and the first match wins. A match that is not focusable, visible and enabled is
    /// still searched below.
    /// </summary>
    private static IInputElement? Find(DependencyObject root, string id, string name)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is UIElement el && el.Focusable && el.IsVisible && el.IsEnabled && Matches(child, id, name))
                return el;
            else if (Find(child, id, name) is { } found)
                return found;
        }
        return null;
    }

    /// <summary>
    /// The root counts as its own descendant. Non-visuals, and visuals without a visual parent,
    /// continue through the logical parent.
    /// </summary>
    private static bool IsDescendant(DependencyObject root, DependencyObject d)
    {
        // sobe pela árvore visual e, onde esta acaba, pela lógica
        for (DependencyObject? n = d; n is not null; n = n is Visual ? (VisualTreeHelper.GetParent(n) ?? LogicalTreeHelper.GetParent(n)) : LogicalTreeHelper.GetParent(n))
            if (n == root) return true;
        return false;
    }
}

/// <summary>
/// Border que se apresenta às tecnologias assistivas como controlo accionável: o peer
/// expõe <see cref="Activate"/> como Invoke.
/// </summary>
public class ActionBorder : Border
{
    /// <summary>Acção executada quando o elemento é accionado.</summary>
    public Action? Activate { get; set; }

    /// <summary>Tipo de controlo anunciado pelo peer de automação.</summary>
    public AutomationControlType ControlType { get; set; } = AutomationControlType.ListItem;

    protected override AutomationPeer OnCreateAutomationPeer() =>
        // <see cref="ActionPeer"/> lê as propriedades mutáveis no acto — podem mudar depois
        // de o peer ser pedido.
        new ActionPeer(this, () => ControlType, () => Activate);
}
