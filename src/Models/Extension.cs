/*
 * Defines the record for one PBX extension as read from JSON, plus helpers that turn its type,
 * status and forwarding-type enums into Spanish labels, icon names and descriptions. The record's
 * properties are init-only, so a changed extension is made as a new copy. Its forwarding rules go
 * through a lenient list converter, so one malformed rule does not fail the whole extension.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MideVio.Models;

/// <summary>A PBX extension like 1001 (user, queue, ivr, etc).</summary>
public sealed record PBXExtension
{
    public int Id { get; init; }
    public int TenantId { get; init; }
    public string ExtensionNumber { get; init; } = "";
    public string Name { get; init; } = "";
    public ExtensionType Type { get; init; }
    public ExtensionStatus Status { get; init; }
    public string? SipUsername { get; init; }
    public string? SipDomain { get; init; }
    public string? VoipnowId { get; init; }

    /// <summary>
    /// Bad entries are dropped instead of throwing, and a value that is not an array leaves the
    /// list null.
    /// </summary>
    [JsonConverter(typeof(SkippingListConverter<ForwardingRule>))]
    public List<ForwardingRule> ForwardingRules { get; init; }
}

/// <summary>Display + lookup helpers for ExtensionType / ExtensionStatus / ForwardingType.</summary>
public static class ExtensionEnumExtensions
{
    /// <summary>
    /// Unlisted types get an empty label, while Icon below falls back to the user icon.
    /// </summary>
    public static string DisplayName(this ExtensionType t) => t switch
    {
        ExtensionType.User => "Usuario",
        ExtensionType.Queue => "Cola",
        ExtensionType.Ivr => "IVR",
        ExtensionType.RingGroup => "Grupo de timbrado",
        ExtensionType.Conference => "Conferencia",
        _ => ""
    };

    public static string Icon(this ExtensionType t) => t switch
    {
        ExtensionType.User => "person.fill",
        ExtensionType.Queue => "person.3.fill",
        ExtensionType.Ivr => "flowchart.fill",
        ExtensionType.RingGroup => "bell.fill",
        ExtensionType.Conference => "video.fill",
        _ => "person.fill"
    };

    public static string DisplayName(this ExtensionStatus s) => s switch
    {
        ExtensionStatus.Registered => "Disponible",
        ExtensionStatus.Unregistered => "Desconectado",
        ExtensionStatus.Busy => "Ocupado",
        ExtensionStatus.Ringing => "Sonando",
        ExtensionStatus.OnCall => "En llamada",
        _ => ""
    };

    /// <summary>
    /// Every status except Unregistered counts as online, so Busy, Ringing and OnCall are online
    /// too.
    /// </summary>
    public static bool IsOnline(this ExtensionStatus s) => s != ExtensionStatus.Unregistered;

    /// <summary>
    /// Busy here and ExtensionStatus.Busy both read Ocupado.
    /// </summary>
    public static string DisplayName(this ForwardingType t) => t switch
    {
        ForwardingType.Always => "Siempre",
        ForwardingType.Busy => "Ocupado",
        ForwardingType.NoAnswer => "No contesta",
        ForwardingType.Unavailable => "No disponible",
        _ => ""
    };

    /// <summary>
    /// Longer text shown alongside DisplayName; unlisted values give an empty string.
    /// </summary>
    public static string Description(this ForwardingType t) => t switch
    {
        ForwardingType.Always => "Desviar todas las llamadas",
        ForwardingType.Busy => "Desviar cuando la línea está ocupada",
        ForwardingType.NoAnswer => "Desviar si no se contesta a tiempo",
        ForwardingType.Unavailable => "Desviar cuando la extensión no está registrada",
        _ => ""
    };

    /// <summary>
    /// Unknown values reuse the Always icon.
    /// </summary>
    public static string Icon(this ForwardingType t) => t switch
    {
        ForwardingType.Always => "arrow.uturn.forward",
        ForwardingType.Busy => "phone.down.fill",
        ForwardingType.NoAnswer => "clock.fill",
        ForwardingType.Unavailable => "wifi.slash",
        _ => "arrow.uturn.forward"
    };
}
