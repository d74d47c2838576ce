/*
 * Translates SF Symbols–style names, such as the ones AppSection.Icon returns (all of which are
 * keys in Map), into a glyph string plus the font to draw it with. Resolve handles a few names by
 * hand, looks every other name up in Map as a Unicode code point, and turns a hit into a
 * one-character string. Both the hand-handled and the mapped results are returned as a tuple that
 * callers destructure, so glyph, font and text flag always travel together.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace MideVio.Theme;

/// <summary>
/// Resuelve nombres de símbolo (SF Symbols) a glifos de Segoe Fluent Icons.
/// Para nombres sin equivalente exacto usa el glifo semánticamente más
/// cercano. Si el símbolo no existe, devuelve un glifo de reserva.
///
/// Devuelve (glifo, fuente, esTexto). Si esTexto es true el consumidor debe
/// aplicar FontSize/FontWeight de Texto en lugar de Icono (algunos no tienen
/// glifo en Segoe Fluent).
/// </summary>
public static class Icons
{
    /// <summary>
    /// Each family string is a comma-separated fallback list; WPF uses the second family for
    /// characters the first one cannot supply.
    /// </summary>
    public static readonly FontFamily SymbolFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    public static readonly FontFamily TextFont = new("Segoe UI Variable Display, Segoe UI");
    /// <summary>
    /// Used only for the circled parking glyph in Resolve.
    /// </summary>
    public static readonly FontFamily EmojiSymbolFont = new("Segoe UI Symbol");

    /// <summary>
    /// The tuple's IsText flag is true for just two names, "parkingsign" and "number"; all other
    /// results, including the fallback, are sized as icons.
    /// </summary>
    public static (string Glyph, FontFamily Font, bool IsText) Resolve(string sfSymbol)
    {
        // Null or empty input returns an empty glyph rather than the fallback, so callers draw
        // nothing instead of a visible placeholder.
        if (string.IsNullOrEmpty(sfSymbol))
            return ("", SymbolFont, false);

        // The hand-written cases are tested before Map, so adding any of these names to Map would
        // have no effect. "parkingsign.circle" uses the emoji symbol font but still reports IsText
        // false, so it is sized like an icon. ConvertFromUtf32 throws for surrogate code points,
        // so any new Map value must be a valid Unicode scalar value.
        return sfSymbol switch
        {
            // Algunos sin glifo en Segoe Fluent → renderizamos texto equivalente.
            "parkingsign" => ("P", TextFont, true),
            "parkingsign.circle" or "parkingsign.circle.fill" => ("Ⓟ", EmojiSymbolFont, false),
            "number" => ("#", TextFont, true),
            _ => Map.TryGetValue(sfSymbol, out int cp)
                ? (char.ConvertFromUtf32(cp), SymbolFont, false)
                : (char.ConvertFromUtf32(0xE9CE), SymbolFont, false), // person_question — fallback visible
        };
    }

    /// <summary>
    /// The default string comparer is ordinal and case-sensitive, so "Phone.Fill" misses and gets
    /// the fallback glyph. Entries use indexer syntax, so a repeated key overwrites the earlier
    /// value instead of throwing. Several names share one code point and therefore draw
    /// identically.
    /// </summary>
    private static readonly Dictionary<string, int> Map = new()
    {
        // Phone
        ["phone"] = 0xE717,
        ["phone.fill"] = 0xE717,
        ["phone.down.fill"] = 0xE778,
        ["phone.slash"] = 0xE778,
        ["phone.arrow.down.left"] = 0xE77E,
        ["phone.arrow.up.right"] = 0xEC7E,
        ["phone.connection.fill"] = 0xE7F2,
        ["phone.arrow.up.right.fill"] = 0xEC7E,
        ["arrow.left.arrow.right"] = 0xE8AB,

        // Media
        ["circle.grid.3x3.fill"] = 0xE75F,
        ["mic.fill"] = 0xEC71,
        ["mic.slash.fill"] = 0xEC54,
        ["speaker.wave.2.fill"] = 0xE767,
        ["pause.fill"] = 0xE769,
        ["play.fill"] = 0xE768,
        ["pause.circle.fill"] = 0xE81A,
        ["delete.left"] = 0xE750,
        ["waveform"] = 0xE8D6,
        ["waveform.path.ecg"] = 0xE9D9,
        ["text.bubble"] = 0xE8BD,
        ["recordingtape"] = 0xE8D6,
        ["tuningfork"] = 0xE9F5,

        // People
        ["person.fill"] = 0xEA8C,
        ["person"] = 0xE77B,
        ["person.circle"] = 0xE77B,
        ["person.2.fill"] = 0xE716,
        ["person.3.fill"] = 0xE902,
        ["person.3.sequence.fill"] = 0xEBDA,
        ["person.crop.rectangle.stack.fill"] = 0xE8B8,
        ["person.crop.circle.badge.questionmark"] = 0xE9CE,
        ["person.badge.clock.fill"] = 0xE823,

        // Hierarchy
        ["flowchart.fill"] = 0xF003,

        // Actions
        ["video.fill"] = 0xE714,
        ["checkmark.circle.fill"] = 0xEC61,
        ["checkmark"] = 0xE73E,
        ["bell.fill"] = 0xEA8F,
        ["bell"] = 0xEA8F,
        ["minus.circle.fill"] = 0xECC9,
        ["minus.circle"] = 0xECC9,

        // Status
        ["moon.zzz.fill"] = 0xE708,
        ["moon.fill"] = 0xE708,
        ["circle.fill"] = 0xEA3B,
        ["circle.hexagongrid.fill"] = 0xE7C8,

        // Alerts
        ["exclamationmark.triangle"] = 0xE7BA,
        ["exclamationmark.triangle.fill"] = 0xE814,

        // Time
        ["clock"] = 0xE823,
        ["clock.fill"] = 0xE823,
        ["clock.badge.exclamationmark"] = 0xE823,
        ["clock.arrow.circlepath"] = 0xE81C,

        // Network
        ["wifi"] = 0xE701,
        ["wifi.slash"] = 0xEB5E,
        ["antenna.radiowaves.left.and.right"] = 0xE704,
        ["antenna.radiowaves.left.and.right.slash"] = 0xEB5E,

        // Security
        ["shield.fill"] = 0xEA18,
        ["lock.shield"] = 0xE72E,

        // Favorites
        ["star"] = 0xE734,
        ["star.fill"] = 0xE735,
        ["star.slash"] = 0xE734,

        // Call features
        ["hand.raised.fill"] = 0xE815,
        ["ear"] = 0xE7F6,
        ["ear.fill"] = 0xE7F6,
        ["mouth.fill"] = 0xE8BD,

        // Info
        ["info.circle"] = 0xE946,
        ["info.circle.fill"] = 0xE946,
        ["eye.slash"] = 0xED1A,

        // Files
        ["folder"] = 0xE8B7,
        ["folder.fill"] = 0xE8D5,
        ["folder.badge.plus"] = 0xE8F4,
        ["folder.badge.minus"] = 0xE8B7,
        ["pencil"] = 0xE70F,
        ["trash"] = 0xE74D,

        // Arrows
        ["arrow.uturn.right"] = 0xE7A6,
        ["arrow.uturn.right.circle.fill"] = 0xE7A6,
        ["arrow.uturn.forward"] = 0xE7A6,
        ["arrow.uturn.forward.circle.fill"] = 0xE7A6,
        ["arrow.right"] = 0xE72A,
        ["arrow.right.circle.fill"] = 0xE72A,
        ["arrow.down.left.circle.fill"] = 0xE896,

        // Misc
        ["sparkles"] = 0xE99A,
        ["target"] = 0xE81D,
        ["building.2.fill"] = 0xE731,
        ["square.grid.2x2"] = 0xF0E2,
        ["square.grid.2x2.fill"] = 0xF0E2,
        ["square.grid.3x3.fill"] = 0xE80A,
        ["rectangle.grid.1x2"] = 0xE8FD,
        ["rectangle.grid.1x2.fill"] = 0xECA5,
        ["textformat.abc"] = 0xE8D2,

        // Common
        ["magnifyingglass"] = 0xE721,
        ["xmark"] = 0xE711,
        ["xmark.circle.fill"] = 0xEA39,
        ["chevron.right"] = 0xE76C,
        ["chevron.down"] = 0xE70D,
        ["chevron.up.chevron.down"] = 0xECE7,
        ["arrow.clockwise"] = 0xE72C,
        ["arrow.down.to.line"] = 0xE74B,
        ["arrow.down.to.line.compact"] = 0xE74B,
        ["doc.on.clipboard"] = 0xE8C8,
        ["doc.fill"] = 0xE8A5,
        ["list.bullet.clipboard"] = 0xE9D5,
        ["gearshape.fill"] = 0xE713,
        ["slider.horizontal.3"] = 0xE9E9,
        ["envelope.fill"] = 0xE715,
        ["note.text"] = 0xE70B,
        ["desktopcomputer.slash"] = 0xE7F4,
        ["bubble.left.and.bubble.right.fill"] = 0xE8F2,
        ["message.fill"] = 0xE8BD,
        ["bubble.left.and.bubble.right"] = 0xE8F2,
        ["bubble.left"] = 0xE8BD,
        ["globe"] = 0xE774,
        ["paperplane.fill"] = 0xE724,
        ["xmark.circle"] = 0xEA39,
        ["lock.fill"] = 0xE72E,
        ["photo"] = 0xEB9F,
        ["checkmark.circle"] = 0xE930,
        ["eye"] = 0xE7B3,
        ["ellipsis"] = 0xE712,
        ["arrow.uturn.backward"] = 0xE7A7,
        ["paperclip"] = 0xE723,
        ["square.and.arrow.down"] = 0xE74E,
        ["arrow.up.forward.square"] = 0xE8A7,
    };
}
