using System.Text.Json;
using System.Text.Json.Serialization;

namespace MideVio.Models.Operator;

/// <summary>Extensiones de presentación para <see cref="PresenceState"/>.</summary>
public static class PresenceStateExtensions
{
    /// <summary>
    /// Lists every state in a fixed order, independent of SortPriority.
    /// </summary>
    public static readonly PresenceState[] AllCases =
    [
        PresenceState.Available,
        PresenceState.Ringing,
        PresenceState.Talking,
        PresenceState.Held,
        PresenceState.Dnd,
        PresenceState.Offline,
    ];

    /// <summary>
    /// An undefined enum value gives an empty label, while the colour and symbol fall back to the
    /// Offline values.
    /// </summary>
    public static string Label(this PresenceState s) => s switch
    {
        PresenceState.Available => "Disponible",
        PresenceState.Ringing => "Sonando",
        PresenceState.Talking => "En llamada",
        PresenceState.Held => "En espera",
        PresenceState.Dnd => "No molestar",
        PresenceState.Offline => "Desconectado",
        _ => "",
    };

    /// <summary>Color hex (sin '#') de cada estado de presencia.</summary>
    public static string ColorHex(this PresenceState s) => s switch
    {
        // available  (0, 200, 83) = 00C853
        PresenceState.Available => "00C853",
        // ringing  (243, 156, 18) = F39C12
        PresenceState.Ringing => "F39C12",
        // talking  (255, 59, 48) = FF3B30
        PresenceState.Talking => "FF3B30",
        // held  (22, 187, 243) = 16BBF3
        PresenceState.Held => "16BBF3",
        // dnd  (108, 92, 231) = 6C5CE7
        PresenceState.Dnd => "6C5CE7",
        // offline  (142, 142, 147) = 8E8E93
        PresenceState.Offline => "8E8E93",
        _ => "8E8E93",
    };

    /// <summary>Nombre de SF Symbol para cada estado.</summary>
    public static string SfSymbol(this PresenceState s) => s switch
    {
        PresenceState.Available => "checkmark.circle.fill",
        PresenceState.Ringing => "bell.fill",
        PresenceState.Talking => "phone.fill",
        PresenceState.Held => "pause.circle.fill",
        PresenceState.Dnd => "minus.circle.fill",
        PresenceState.Offline => "moon.zzz.fill",
        _ => "moon.zzz.fill",
    };

    /// <summary>Prioridad de orden en lista (menor = arriba). Talking > Ringing >
    /// Held > Available > Dnd > Offline.</summary>
    public static int SortPriority(this PresenceState s) => s switch
    {
        PresenceState.Talking => 0,
        PresenceState.Ringing => 1,
        PresenceState.Held => 2,
        PresenceState.Available => 3,
        PresenceState.Dnd => 4,
        PresenceState.Offline => 5,
        _ => 9,
    };

    /// <summary>
    /// Every state except Offline counts as online, including Dnd.
    /// </summary>
    public static bool IsOnline(this PresenceState s) => s != PresenceState.Offline;

    /// <summary>
    /// true si está en llamada o en espera.
    /// </summary>
    public static bool IsBusy(this PresenceState s) => s is PresenceState.Talking or PresenceState.Held;

    /// <summary>true si está sonando, en llamada o en espera.</summary>
    public static bool IsCallActive(this PresenceState s) => s is PresenceState.Ringing
                                                              or PresenceState.Talking
                                                              or PresenceState.Held;
}

/// <summary>Llamada viva de una extensión.</summary>
public sealed record LiveCall
{
    public string Id { get; init; } = "";
    public string PeerNumber { get; init; } = "";
    public string? PeerName { get; init; }
    public CallDirection Direction { get; init; }
    public LiveCallState State { get; init; } = LiveCallState.Talking;
    public DateTime? StartedAt { get; init; }
    public string? ViaQueue { get; init; }

    /// <summary>
    /// A PeerName that is an empty string is shown as is; only null falls back to the number.
    /// </summary>
    [JsonIgnore] public string DisplayPeer => PeerName ?? PeerNumber;
}

/// <summary>
/// Extensión del operador con su presencia y sus llamadas. Se lee con
/// <see cref="OperatorExtensionDTOConverter"/>, que tolera campos faltantes o mal formados.
/// </summary>
[JsonConverter(typeof(OperatorExtensionDTOConverter))]
public sealed record OperatorExtensionDTO
{
    /// <summary>Número de extensión; el converter acepta número o string.</summary>
    public string Number { get; init; } = "";

    /// <summary>Nombre legible; el converter cae a <see cref="Number"/> si falta.</summary>
    public string Name { get; init; } = "";

    public ExtensionType Type { get; init; }

    public string? Department { get; init; }
    public PresenceState Presence { get; init; } = PresenceState.Offline;
    public bool Dnd { get; init; }
    public List<LiveCall> Calls { get; init; } = [];
    public string? AvatarUrl { get; init; }

    [JsonIgnore] public string Id => Number;

    /// <summary>La llamada actual: primero la que está en curso, luego la retenida.</summary>
    [JsonIgnore] public LiveCall? CurrentCall =>
        Calls.OrderBy(c => c.State == LiveCallState.Talking ? 0 : c.State == LiveCallState.Held ? 1 : 2).FirstOrDefault();

    /// <summary>Presencia efectiva aplicando Dnd. DND solo reemplaza estados que no
    /// están ocupados.</summary>
    [JsonIgnore] public PresenceState EffectivePresence => Dnd && !Presence.IsBusy() ? PresenceState.Dnd : Presence;

    /// <summary>Department explícito o nombre del tipo.</summary>
    [JsonIgnore] public string DisplayDepartment => Department ?? Type.DisplayName();

    /// <summary>
    /// true si la presencia es sonando o alguna de sus llamadas está sonando.
    /// </summary>
    [JsonIgnore] public bool IsRinging =>
        this.Presence == PresenceState.Ringing || this.Calls.Any(c => c.State == LiveCallState.Ringing);

    [JsonIgnore] public bool IsUser => Type == ExtensionType.User;

    /// <summary>Últimos 4 dígitos del número; si quedan ≤ 4 dígitos, el número
    /// completo.</summary>
    [JsonIgnore] public string ShortNumber
    {
        get
        {
            // A null Number is treated as an empty string here.
            var digits = new string((Number ?? "").Where(char.IsDigit).ToArray());
            // Digits are counted after stripping other characters. "+34 600 123 456" gives "3456",
            // while "10-01" has four digits and is returned unchanged as "10-01".
            return digits.Length <= 4 ? Number! : digits[^4..];
        }
    }
}

/// <summary>
/// Converter tolerante de <see cref="OperatorExtensionDTO"/>: cualquier campo que falle
/// al deserializarse cae a su valor por defecto y el resto sigue.
/// </summary>
public sealed class OperatorExtensionDTOConverter : JsonConverter<OperatorExtensionDTO>
{
    public override OperatorExtensionDTO Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Parsing into a document first consumes the whole object from the reader. Fields can then
        // be probed in any order, and one failing field does not leave the reader mid-value.
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;

        // number: puede venir como número sin comillas
        string number;
        // Only a missing "number" stops the read. Every other field falls back to a default,
        // because Number is also the Id.
        if (!root.TryGetProperty("number", out var numEl)) throw new JsonException("number requerido");
        if (numEl.ValueKind != JsonValueKind.Number)
        {
            // Any non-number kind goes to GetString, which throws on objects, arrays and booleans.
            // That exception is not caught here.
            number = numEl.GetString() ?? "";
        }
        else
        {
            // A numeric value is kept as its raw JSON text, so 1001 becomes "1001" exactly as
            // sent, without any reformatting through a numeric type.
            number = numEl.GetRawText();
        }

        // dnd: acepta números además de bool
        var dnd = root.TryGetProperty("dnd", out var dndEl) &&
            dndEl.ValueKind == JsonValueKind.Number
            ? dndEl.GetDouble() != 0
            : dndEl.ValueKind == JsonValueKind.True;

        // Name falls back to the number when it is absent or unreadable. Presence falls back to
        // Offline, and Calls to an empty list, never null.
        return new OperatorExtensionDTO
        {
            Number = number,
            Name = Try<string>(root, "name", options) ?? number,
            Type = root.TryGetProperty("type", out _)
                ? Try<ExtensionType>(root, "type", options)
                : default,
            Department = Try<string>(root, "department", options),
            Presence = Try<PresenceState?>(root, "presence", options) ?? PresenceState.Offline,
            Dnd = dnd,
            Calls = Try<List<LiveCall>>(root, "calls", options) ?? [],
            AvatarUrl = Try<string>(root, "avatar_url", options),
        };
    }

    /// <summary>
    /// Returns default when the key is missing, when it is JSON null, or when deserializing it
    /// throws. One bad field therefore never fails the whole extension.
    /// </summary>
    private static T? Try<T>(JsonElement root, string key, JsonSerializerOptions options)
    {
        if (!root.TryGetProperty(key, out var el) || el.ValueKind == JsonValueKind.Null) return default;
        try { return JsonSerializer.Deserialize<T>(el, options); }
        catch { return default; }
    }

    public override void Write(
        Utf8JsonWriter writer,
        OperatorExtensionDTO value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // Written keys match the names Read looks for, so a value round-trips through this
        // converter. Department and avatar_url are written as explicit nulls, never omitted.
        writer.WriteString("number", value.Number);
        writer.WriteString("name", value.Name);
        writer.WritePropertyName("type");
        JsonSerializer.Serialize(writer, value.Type, options);
        if (value.Department is not null) writer.WriteString("department", value.Department);
        else writer.WriteNull("department");
        writer.WritePropertyName("presence");
        JsonSerializer.Serialize(writer, value.Presence, options);
        writer.WriteBoolean("dnd", value.Dnd);
        writer.WritePropertyName("calls");
        JsonSerializer.Serialize(writer, value.Calls, options);
        if (value.AvatarUrl is not null) writer.WriteString("avatar_url", value.AvatarUrl);
        else writer.WriteNull("avatar_url");
        writer.WriteEndObject();
    }
}

/// <summary>Llamada estacionada en un lote del parking.</summary>
public sealed record ParkedCall
{
    public string Id { get; init; } = "";
    public string Lot { get; init; } = "";
    public string PeerNumber { get; init; } = "";
    public string? PeerName { get; init; }
    public string? ParkedBy { get; init; }
    public string? ParkedByName { get; init; }
    public DateTime? Since { get; init; }
    public int? TimeoutSeconds { get; init; }

    [JsonIgnore] public string DisplayPeer => PeerName ?? PeerNumber;
}
