/*
 * Groups the optional VoIPnow settings sections of an extension and supplies a lenient JSON
 * converter for lists. The converter reads a whole array, deserializes each element on its own and
 * keeps only those that succeed and are not null.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MideVio.Models;

/// <summary>Bundle of every VoIPnow-flavored extension setting.</summary>
public sealed record VoipnowSettings
{
    public TerminalSettings? Terminal { get; init; }
    public SIPPreferences? Sip { get; init; }
    public VoicemailSettings? Voicemail { get; init; }
    public RecordingSettings? Recording { get; init; }
    public ForwardingData? Forwarding { get; init; }
}

/// <summary>
/// Lenient converter for list properties: skips array items that don't deserialize cleanly
/// instead of throwing.
/// </summary>
public sealed class SkippingListConverter<T> : JsonConverter<System.Collections.Generic.List<T>>
{
    public override System.Collections.Generic.List<T>? Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A token that is not an array is skipped whole and read as null, leaving the reader past
        // it.
        if (reader.TokenType != JsonTokenType.StartArray) { reader.Skip(); return null; }
        var list = new System.Collections.Generic.List<T>();
        // Buffering the array first means a failing element cannot leave the reader stuck
        // mid-array.
        using var doc = JsonDocument.ParseValue(ref reader);
        foreach (var elem in doc.RootElement.EnumerateArray())
        {
            try
            {
                var v = elem.Deserialize<T>(options);
                if (v is not null) list.Add(v);
            }
            catch { /* skip malformed element */ }
        }
        return list;
    }

    /// <summary>
    /// Writes through the normal serializer with the same options.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, System.Collections.Generic.List<T>? value,
        JsonSerializerOptions options) => JsonSerializer.Serialize(writer, value, options);
}
