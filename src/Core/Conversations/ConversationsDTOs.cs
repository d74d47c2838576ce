using System.Text.Json;
using MideVio.Models;

namespace MideVio.Core.Conversations
{
    /// <summary>
    /// Usuario autenticado que atiende las conversaciones.
    /// </summary>
    public sealed record ChatAgent
    {
        public int Id { get; init; }
        public string? Username { get; init; }
        public string? Email { get; init; }
        public string? Role { get; init; }

        /// <summary>
        /// Not serialized, since it is derived. Username wins when it is non-empty. Otherwise Email
        /// is used even if it is an empty string, because ?? only skips null. With both null and Id
        /// 7, it yields "Usuario 7".
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string DisplayName =>
            !string.IsNullOrEmpty(Username) ? Username :
            Email ?? $"Usuario {Id}";
    }

    /// <summary>
    /// Ventana de 24h de WhatsApp para un cliente.
    /// </summary>
    public sealed record WhatsAppWindow
    {
        /// <summary>
        /// Defaults to true, so a payload that omits this field deserializes as an open window.
        /// </summary>
        public bool Open { get; init; } = true;
        public DateTime? ExpiresAt { get; init; }
        public int SecondsRemaining { get; init; }
        public bool TemplateConfigured { get; init; }
    }

    /// <summary>
    /// Envelope de respuesta de Conversations.
    /// </summary>
    internal sealed record ConvResponse<T>
    {
        public bool Success { get; init; }
        public T? Data { get; init; }
        public string? Error { get; init; }
        /// <summary>
        /// Stays null when the reply carries no window information.
        /// </summary>
        public WhatsAppWindow? Window { get; init; }
        /// <summary>
        /// Kept as the raw string received, with no parsing here, so its format is whatever the
        /// server sends.
        /// </summary>
        public string? ServerTime { get; init; }
    }

    /// <summary>
    /// Snapshot persistido del estado de Conversaciones.
    /// </summary>
    internal sealed record ConversationsCacheFile
    {
        /// <summary>Versión del formato.</summary>
        public int Version { get; init; } = 1;

        /// <summary>Servidor configurado al momento de guardar.</summary>
        public string? Server { get; init; }

        /// <summary>Usuario actual al momento de guardar.</summary>
        public int? UserId { get; init; }

        /// <summary>ServerTime recibido al momento de guardar.</summary>
        public string? ServerTime { get; init; }

        /// <summary>Hilos guardados.</summary>
        public List<Conversation> Conversations { get; init; } = new();

        /// <summary>Mensajes por hilo: ConversationId → mensajes.</summary>
        public Dictionary<int, List<ChatMessage>> Messages { get; init; } = new();
    }
}
