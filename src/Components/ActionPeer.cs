using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

namespace MideVio.Components;

/// <summary>
/// Un <see cref="AutomationPeer"/> programático: expone el contenido de su propietario con un rol y un nombre
/// arbitrarios, y opcionalmente implementa <see cref="IInvokeProvider"/> para que un lector de pantalla pueda
/// activar la acción sin tener que mover el foco.
///
/// Se usa para los elementos que NO son botones reales pero que se comportan como tales visualmente (filas con
/// <c>MouseLeftButtonUp</c>, p. ej. en Configuración, la papelera, las carpetas del explorador…). Sin esto, el
/// lector de pantalla lee el icono/texto del hijo y descarta la semántica de la fila entera, así que el usuario
/// no puede activarlos con Enter.
///
/// Mantenimiento:
///   • El propietario NO cambia su visual: el peer es solo de UIA.
///   • El invoke se despacha al dispatcher del propietario porque las llamadas UIA llegan desde otro hilo.
/// </summary>
public sealed class ActionPeer : FrameworkElementAutomationPeer, IInvokeProvider
{
    /// <summary>
    /// Both are lambdas so the role and the action are read at query time, not fixed when the peer
    /// is created.
    /// </summary>
    private readonly Func<AutomationControlType> _type;
    private readonly Func<Action?> _action;

    /// <param name="type">Rol que se expondrá (p. ej. <see cref="AutomationControlType.Button"/>).</param>
    /// <param name="action">
    /// Acción a ejecutar al invocar; se resuelve al momento de activar para no engancharse a manejadores viejos.
    /// </param>
    public ActionPeer(FrameworkElement owner, Func<AutomationControlType> type, Func<Action?> action)
        : base(owner)
    {
        _type = type;
        _action = action;
    }

    // El nombre accesible lo da el propietario con AutomationProperties.Name; el rol, con la lambda.
    protected override AutomationControlType GetAutomationControlTypeCore() => _type();

    /// <summary>
    /// Reports the owner's own type name as the class name, not the base peer's.
    /// </summary>
    protected override string? GetClassNameCore() => Owner.GetType().Name;

    /// <summary>
    /// Marked as both control and content element so screen readers list the row instead of
    /// skipping to its children.
    /// </summary>
    protected override bool IsControlElementCore() => true;

    protected override bool IsContentElementCore() => true;

    /// <summary>
    /// Invoke is offered only while the lambda yields an action, so a row with no current handler
    /// is not presented as invocable.
    /// </summary>
    public override object? GetPattern(PatternInterface patternInterface)
        => patternInterface == PatternInterface.Invoke && _action() != null ? this : base.GetPattern(patternInterface);

    /// <summary>
    /// UIA calls arrive off the UI thread, so the action runs later on the owner's dispatcher;
    /// Invoke returns before the action has run, and nothing happens if the action is null by then.
    /// </summary>
    public void Invoke() => Owner.Dispatcher.BeginInvoke(() => _action()?.Invoke());
}
