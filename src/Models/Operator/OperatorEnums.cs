/*
 * Enums for the operator panel; those with ApiValue map API strings to members, while GroupMode,
 * PanelDensity, QueuePressure and SortMode carry none.
 */
using MideVio.Core.Network;

namespace MideVio.Models.Operator;

/// <summary>
/// Grouping for the supervisor panel.
/// </summary>
public enum GroupMode { Department, Type, Status, Custom, None }

public enum LiveCallState
{
    /// <summary>
    /// Alerting maps to Ringing here, as it does in PresenceState.
    /// </summary>
    [ApiValue(new[] { "ringing", "alerting" })]
    Ringing,
    [ApiValue(new[] { "talking" })]
    [ApiDefault]
    Talking,
    [ApiValue(new[] { "held", "hold", "on_hold", "onhold" })]
    Held
}

public enum PanelDensity { Compact, Comfortable, Large }

public enum PresenceState
{
    /// <summary>
    /// Registered and idle both read as Available.
    /// </summary>
    [ApiValue(new[] { "available", "registered", "online", "idle", "free", "ready" })]
    Available,
    [ApiValue(new[] { "ringing", "alerting", "ring" })]
    Ringing,
    /// <summary>
    /// Busy and on_call read as Talking rather than as a separate busy state.
    /// </summary>
    [ApiValue(new[] { "talking", "on_call", "oncall", "busy", "incall", "in_call", "connected" })]
    Talking,
    [ApiValue(new[] { "held", "on_hold", "onhold", "hold", "paused_call" })]
    Held,
    /// <summary>
    /// Unavailable is treated as do-not-disturb, not offline.
    /// </summary>
    [ApiValue(new[] { "dnd", "donotdisturb", "do_not_disturb", "unavailable" })]
    Dnd,
    [ApiValue(new[] { "offline" })]
    [ApiDefault]
    Offline
}

public enum QueuePressure { Calm, Moderate, High }

public enum SortMode { Status, Name, Number, Recent }

public enum SupervisorMode
{
    [ApiValue(new[] { "listen" })]
    Listen,
    [ApiValue(new[] { "whisper" })]
    Whisper,
    [ApiValue(new[] { "barge" })]
    Barge
}

public enum TransferType
{
    [ApiValue(new[] { "blind" })]
    Blind,
    [ApiValue(new[] { "attended" })]
    Attended
}
