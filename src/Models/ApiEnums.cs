/*
 * Model enums whose members, except in ActiveCallState, carry ApiValue lists of the lowercase
 * strings the API may send for them, so several spellings can name one member. ApiDefault marks
 * one member in every attributed enum except ForwardingType.
 */
using MideVio.Core.Network;

namespace MideVio.Models;

/// <summary>
/// Has no API strings, unlike the other enums here.
/// </summary>
public enum ActiveCallState { Connecting, Ringing, Active, OnHold, Ended }

public enum CallDirection
{
    /// <summary>
    /// Terminating counts as inbound, and originating or originate count as outbound below.
    /// </summary>
    [ApiValue(new[] { "inbound", "in", "incoming", "received", "terminating" })]
    [ApiDefault]
    Inbound,
    [ApiValue(new[] { "outbound", "out", "outgoing", "originating", "originate" })]
    Outbound,
    [ApiValue(new[] { "internal", "internal_", "local" })]
    Internal
}

public enum CallStatus
{
    [ApiValue(new[] { "answered" })]
    [ApiDefault]
    Answered,
    [ApiValue(new[] { "missed" })]
    Missed,
    [ApiValue(new[] { "busy" })]
    Busy,
    [ApiValue(new[] { "failed" })]
    Failed,
    [ApiValue(new[] { "voicemail" })]
    Voicemail
}

public enum ConversationChannel
{
    [ApiValue(new[] { "whatsapp", "wa" })]
    WhatsApp,
    [ApiValue(new[] { "webchat", "web", "chat" })]
    [ApiDefault]
    WebChat,
    [ApiValue(new[] { "sms" })]
    Sms,
    [ApiValue(new[] { "voice", "call", "phone" })]
    Voice
}

public enum ConversationStatus
{
    [ApiValue(new[] { "ai", "bot" })]
    Ai,
    /// <summary>
    /// Plain pending lands here, not in PendingHuman, which needs the exact string pending_human.
    /// </summary>
    [ApiValue(new[] { "waiting", "pending", "queued" })]
    Waiting,
    /// <summary>
    /// Handed over by the AI to a person; counts as unread only with unread messages.
    /// </summary>
    [ApiValue(new[] { "pending_human" })]
    PendingHuman,
    /// <summary>
    /// Assigned and open count as Active, the default.
    /// </summary>
    [ApiValue(new[] { "active", "open", "assigned" })]
    [ApiDefault]
    Active,
    [ApiValue(new[] { "closed", "resolved" })]
    Closed
}

public enum ExtensionStatus
{
    [ApiValue(new[] { "registered" })]
    Registered,
    [ApiValue(new[] { "unregistered" })]
    [ApiDefault]
    Unregistered,
    /// <summary>
    /// Busy here is an extension status; CallStatus and UserStatus give the same string their own
    /// members.
    /// </summary>
    [ApiValue(new[] { "busy" })]
    Busy,
    [ApiValue(new[] { "ringing" })]
    Ringing,
    /// <summary>
    /// On_call is a status of its own here, whereas PresenceState maps the same string to Talking.
    /// </summary>
    [ApiValue(new[] { "on_call" })]
    OnCall
}

public enum ExtensionType
{
    [ApiValue(new[] { "user" })]
    [ApiDefault]
    User,
    [ApiValue(new[] { "queue" })]
    Queue,
    [ApiValue(new[] { "ivr" })]
    Ivr,
    [ApiValue(new[] { "ring_group" })]
    RingGroup,
    [ApiValue(new[] { "conference" })]
    Conference
}

/// <summary>
/// No member here is marked ApiDefault.
/// </summary>
public enum ForwardingType
{
    [ApiValue(new[] { "always" })]
    Always,
    [ApiValue(new[] { "busy" })]
    Busy,
    [ApiValue(new[] { "no_answer" })]
    NoAnswer,
    [ApiValue(new[] { "unavailable" })]
    Unavailable
}

public enum MessageDirection
{
    [ApiValue(new[] { "inbound", "in", "incoming" })]
    [ApiDefault]
    Inbound,
    [ApiValue(new[] { "outbound", "out", "outgoing" })]
    Outbound
}

public enum UserRole
{
    [ApiValue(new[] { "superadmin" })]
    Superadmin,
    [ApiValue(new[] { "admin" })]
    Admin,
    [ApiValue(new[] { "manager" })]
    Manager,
    [ApiValue(new[] { "operator" })]
    Operator,
    [ApiValue(new[] { "user" })]
    [ApiDefault]
    User
}

public enum UserStatus
{
    [ApiValue(new[] { "online" })]
    Online,
    [ApiValue(new[] { "offline" })]
    [ApiDefault]
    Offline,
    [ApiValue(new[] { "busy" })]
    Busy,
    [ApiValue(new[] { "away" })]
    Away,
    [ApiValue(new[] { "dnd" })]
    Dnd
}
