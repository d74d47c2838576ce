using System.Text.Json.Serialization;

namespace MideVio.Models;

/// <summary>
/// Un mensaje de una conversación (cualquier canal: web, WhatsApp o SMS).
/// </summary>
public sealed record ChatMessage
{
    public int Id { get; init; }

    public int ConversationId { get; init; }

    public MessageDirection Direction { get; init; }

    /// <summary>
    /// The values "ai" and "bot" both count as AI. "system" marks a system message whether it
    /// appears here or in ContentType.
    /// </summary>
    public string? SenderType { get; init; }

    public string? SenderName { get; init; }

    public string? ContentType { get; init; }

    /// <summary>
    /// Translation compares against this text with exact, case-sensitive equality, so a translation
    /// that differs only in case is still shown.
    /// </summary>
    public string? Body { get; init; }

    /// <summary>
    /// Mensaje traducido; null si no hay traducción.
    /// </summary>
    public string? BodyTranslated { get; init; }

    public string? MediaUrl { get; init; }

    public string? MediaContentType { get; init; }

    public string? DeliveryStatus { get; init; }

    public string? ErrorMessage { get; init; }

    public DateTime CreatedAt { get; init; }

    // ----- Propiedades calculadas (no se serializan) --------------

    [JsonIgnore]
    public bool IsSystem => SenderType == "system" || ContentType == "system";

    [JsonIgnore]
    public bool IsAi => SenderType is "ai" or "bot";

    [JsonIgnore]
    public bool IsOutbound => Direction == MessageDirection.Outbound;

    [JsonIgnore]
    public bool HasMedia => !string.IsNullOrWhiteSpace(MediaUrl);

    /// <summary>
    /// A message is an image if its MIME type starts with "image/", in any case, or if ContentType
    /// is "image".
    /// </summary>
    [JsonIgnore]
    public bool IsImage =>
        (MediaContentType ?? "").StartsWith("image/", StringComparison.OrdinalIgnoreCase)
        || ContentType == "image";

    /// <summary>
    /// Traducción a mostrar bajo el bocadillo, o null si no aporta nada
    /// (no hay traducción o es idéntica al original).
    /// </summary>
    [JsonIgnore]
    public string? Translation =>
        !string.IsNullOrWhiteSpace(BodyTranslated) && BodyTranslated != Body
            ? BodyTranslated
            : null;

    /// <summary>
    /// URL absoluta del adjunto; las rutas relativas se completan con la
    /// URL base de la API.
    /// </summary>
    [JsonIgnore]
    public string? FullMediaUrl
    {
        get
        {
            var url = MediaUrl;
            // Null or empty gives no link. A whitespace-only value is still turned into a URL
            // here, although HasMedia reports false for it.
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            // The check ignores case, so "http" and "https" links both pass through unchanged. A
            // relative path gets a slash if it lacks one, so "files/a.png" becomes
            // "{BaseURL}/files/a.png".
            return url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? url
                : $"{Core.Network.APIConfig.BaseURL}{(url.StartsWith('/') ? url : "/" + url)}";
        }
    }

    /// <summary>
    /// Solo se abren/predescargan archivos de nuestro dominio (HTTPS).
    /// La ruta viene del cliente web: sin esta comprobación "{url}?token="
    /// podía mandarse un token del operador a un servidor cualquiera.
    /// </summary>
    [JsonIgnore]
    public bool MediaIsViewable
    {
        get
        {
            // Only https counts, and the host must be exactly midevio.com or end in
            // ".midevio.com". The leading dot rejects hosts that merely end in the same letters,
            // such as "xmidevio.com". Relative paths pass only if the API base URL itself meets
            // this rule.
            var url = FullMediaUrl;
            return url != null
                && Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && uri.Scheme == Uri.UriSchemeHttps
                && (uri.Host.Equals("midevio.com", StringComparison.OrdinalIgnoreCase)
                    || uri.Host.EndsWith(".midevio.com", StringComparison.OrdinalIgnoreCase));
        }
    }
}
