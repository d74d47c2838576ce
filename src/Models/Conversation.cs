using System.Text.Json.Serialization;
using System.Windows.Media;
using MideVio.Theme;

namespace MideVio.Models;

/// <summary>
/// Conversación unificada de todos los canales del tenant:
/// chat del widget web, WhatsApp, SMS y llamadas de voz.
///
/// Los nombres de propiedad coinciden con las claves del JSON,
/// así que no hacen falta atributos de serialización.
/// </summary>
public sealed record Conversation
{
    public int Id { get; init; }

    public int TenantId { get; init; }

    public ConversationChannel Channel { get; init; }

    /// <summary>
    /// A Closed status makes a conversation read-only on any channel; Voice is read-only whatever
    /// its status.
    /// </summary>
    public ConversationStatus Status { get; init; }

    public string? ContactName { get; init; }

    public string? ContactPhone { get; init; }

    public string? ContactEmail { get; init; }

    public string? WhatsappNumber { get; init; }

    public string? PageUrl { get; init; }

    public string? PageTitle { get; init; }

    public int? AssignedOperatorId { get; init; }

    public string? OperatorName { get; init; }

    public int? AiConfigId { get; init; }

    public string? AiName { get; init; }

    public string? DetectedLanguage { get; init; }

    public string? CustomerLanguage { get; init; }

    /// <summary>
    /// SortTime uses this first, then UpdatedAt, then CreatedAt; with all three null the
    /// conversation sorts as DateTime.MinValue, at the oldest end.
    /// </summary>
    public DateTime? LastMessageAt { get; init; }

    public string? LastMessagePreview { get; init; }

    public int UnreadCount { get; init; }

    public DateTime? CreatedAt { get; init; }

    public DateTime? UpdatedAt { get; init; }

    /// <summary>
    /// For voice conversations the status label and colour depend only on whether this is set, not
    /// on Status.
    /// </summary>
    public DateTime? ClosedAt { get; init; }

    // ----- Propiedades calculadas (no se serializan) --------------

    /// <summary>Nombre a mostrar: contacto si existe, si no un genérico.</summary>
    [JsonIgnore]
    public string DisplayName
    {
        get
        {
            // Contact name, then phone, then email win in that order; whitespace-only values are
            // skipped, and the one chosen is returned trimmed.
            foreach (var c in new[] { ContactName, ContactPhone, ContactEmail })
            {
                if (!string.IsNullOrWhiteSpace(c))
                {
                    return c.Trim();
                }
            }

            // With no usable contact, the label comes from the channel and Id, e.g. a WhatsApp
            // conversation with Id 42 shows "WhatsApp #42"; web chat and any other channel fall
            // back to "Visitante".
            return Channel switch
            {
                ConversationChannel.WhatsApp => $"WhatsApp #{Id}",
                ConversationChannel.Voice => $"Llamada #{Id}",
                ConversationChannel.Sms => $"SMS #{Id}",
                _ => $"Visitante #{Id}"
            };
        }
    }

    /// <summary>Marca temporal para ordenar/filtrar la lista de conversaciones.</summary>
    [JsonIgnore]
    public DateTime SortTime => LastMessageAt ?? UpdatedAt ?? CreatedAt ?? DateTime.MinValue;

    /// <summary>
    /// Solo lectura: las conversaciones de voz (transcripciones de llamadas)
    /// y las que están cerradas no se pueden contestar.
    /// </summary>
    [JsonIgnore]
    public bool IsReadOnly => Channel == ConversationChannel.Voice || Status == ConversationStatus.Closed;

    /// <summary>Estado a mostrar en las etiquetas (textual, no colores).</summary>
    [JsonIgnore]
    public string StatusTitle => Channel == ConversationChannel.Voice
        ? (ClosedAt != null ? "Finalizada" : "En curso")
        : Status.Title();

    /// <summary>Color del estado.</summary>
    [JsonIgnore]
    public Color StatusColor => Channel == ConversationChannel.Voice
        ? (ClosedAt != null ? AppTheme.TextTertiary : AppTheme.Success)
        : Status.Color();
}
