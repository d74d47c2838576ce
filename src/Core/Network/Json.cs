using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MideVio.Core.Network;

/// <summary>Server strings accepted for an enum member; the first one is written.</summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class ApiValueAttribute(string[] values) : Attribute
{
    public string[] Values { get; } = values;
}

/// <summary>The member read when an incoming string matches no <see cref="ApiValueAttribute"/>.</summary>
[AttributeUsage(AttributeTargets.Field)]
public sealed class ApiDefaultAttribute : Attribute { }

/// <summary>Reads an enum from any of its members' ApiValue strings (case-insensitive); an unknown
/// string gives the [ApiDefault] member, and fails on an enum without one.</summary>
public class TolerantEnumConverter<T> : JsonConverter<T> where T : struct, Enum
{
    private static readonly (T Member, string[] Values, bool IsDefault)[] Members =
        typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(f => ((T)f.GetValue(null)!,
                f.GetCustomAttribute<ApiValueAttribute>()?.Values ?? [JsonNamingPolicy.SnakeCaseLower.ConvertName(f.Name)],
                f.IsDefined(typeof(ApiDefaultAttribute))))
            .ToArray();

    /// <summary>The wire string of a member: its first ApiValue.</summary>
    public static string ApiValue(T value) =>
        Members.FirstOrDefault(m => m.Member.Equals(value)).Values?[0] ?? value.ToString().ToLowerInvariant();

    protected static T? Match(string? raw) =>
        Members.Where(m => m.Values.Any(v => string.Equals(v, raw, StringComparison.OrdinalIgnoreCase)))
            .Select(m => (T?)m.Member).FirstOrDefault();

    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var raw = reader.TokenType == JsonTokenType.String ? reader.GetString() : null;
        return Match(raw) ?? Fallback(raw);
    }

    protected virtual T Fallback(string? raw)
    {
        foreach (var m in Members) if (m.IsDefault) return m.Member;
        throw new JsonException($"{typeof(T).Name}: valor desconocido '{raw}'");
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
        writer.WriteStringValue(ApiValue(value));
}

/// <summary>Like <see cref="TolerantEnumConverter{T}"/>, but an unknown value always throws.</summary>
public sealed class StrictEnumConverter<T> : TolerantEnumConverter<T> where T : struct, Enum
{
    protected override T Fallback(string? raw) => throw new JsonException($"{typeof(T).Name}: valor desconocido '{raw}'");
}

/// <summary>Applies <see cref="TolerantEnumConverter{T}"/> to every enum that declares ApiValue strings.</summary>
public sealed class TolerantEnumConverterFactory : JsonConverterFactory
{
    public override bool CanConvert(Type t) =>
        t.IsEnum && t.GetFields().Any(f => f.IsDefined(typeof(ApiValueAttribute)));

    public override JsonConverter CreateConverter(Type t, JsonSerializerOptions options) =>
        (JsonConverter)Activator.CreateInstance(typeof(TolerantEnumConverter<>).MakeGenericType(t))!;
}

/// <summary>Reads a bool from true/false, a number (non-zero is true) or "1"/"0"/"true"/"false".</summary>
public sealed class FlexibleBoolConverter : JsonConverter<bool>
{
    public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.True => true,
            JsonTokenType.False or JsonTokenType.Null => false,
            JsonTokenType.Number => reader.GetDouble() != 0,
            JsonTokenType.String => reader.GetString()?.Trim().ToLowerInvariant() switch
            {
                "1" or "true" => true,
                "0" or "false" or "" or null => false,
                var s => throw new JsonException($"bool no válido: '{s}'"),
            },
            _ => throw new JsonException("bool no válido"),
        };

    public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options) =>
        writer.WriteBooleanValue(value);
}

/// <summary>Dates as ISO 8601 or as the server's "yyyy-MM-dd HH:mm:ss".</summary>
public sealed class FlexibleDateConverter : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TryGetDateTime(out var iso)) return iso;
        var raw = reader.GetString();
        return DateTime.TryParseExact(raw, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : throw new JsonException($"fecha no válida: '{raw}'");
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value);
}

/// <summary>The app's one JSON dialect: snake_case names read case-insensitively, ApiValue enums, server dates.</summary>
public static class Json
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        Converters = { new TolerantEnumConverterFactory(), new FlexibleDateConverter() },
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
}
