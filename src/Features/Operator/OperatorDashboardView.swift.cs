using System.Collections.Generic;
using MideVio.Models.Operator;

namespace MideVio.Features.Operator;

/// <summary>
/// Callbacks an extension card raises; the dashboard implements them so cards hold no operator
/// logic.
/// </summary>
internal interface IExtensionCardHost
{
    void Select(OperatorExtensionDTO ext);
    void ToggleFavorite(OperatorExtensionDTO ext);
    void Call(OperatorExtensionDTO ext);
    void ToggleDND(OperatorExtensionDTO ext);
    void Pickup(OperatorExtensionDTO ext);
    void Hide(OperatorExtensionDTO ext);
    void TransferDrop(OperatorExtensionDTO ext, DraggableCall drag);
    void Supervise(OperatorExtensionDTO ext, SupervisorMode mode);
    void AssignGroup(OperatorExtensionDTO ext, string group);
    void RequestNewGroup(OperatorExtensionDTO ext);
    void ToggleHold(OperatorExtensionDTO ext);
    void Park(OperatorExtensionDTO ext);
    void TransferTo(OperatorExtensionDTO ext, string targetNumber);
    /// <summary>
    /// Candidates offered when transferring from this extension's call.
    /// </summary>
    IReadOnlyList<OperatorExtensionDTO> TransferTargets(OperatorExtensionDTO ext);
}
