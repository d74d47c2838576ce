/*
 * Extension helpers that turn DateTime values into display text and loosely check phone numbers
 * and extensions. Numeric formats use the invariant culture so separators never vary, while
 * DateDisplay and DateTimeDisplay use the Spanish culture in Es so month names come out in
 * Spanish.
 */
using System.Globalization;

namespace MideVio.Core.Extensions;

public static class Formatting
{
    public static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-ES");

    /// <summary>Formato relativo para la lista de conversaciones: hora si es hoy, "Ayer" o fecha.</summary>
    public static string RelativeDisplay(this DateTime date)
    {
        // Only the date part is compared, so 23:59 of the day before still yields "Ayer", and any
        // date after today falls through to the dd/MM/yy form.
        var now = DateTime.Today;
        if (date.Date == now) return date.ToString("HH:mm", CultureInfo.InvariantCulture);
        if (date.Date == now.AddDays(-1)) return "Ayer";
        return date.ToString("dd/MM/yy", CultureInfo.InvariantCulture);
    }

    public static string TimeDisplay(this DateTime date) => date.ToString("HH:mm", CultureInfo.InvariantCulture);
    public static string DateDisplay(this DateTime date) => date.ToString("d MMM yyyy", Es);
    public static string DateTimeDisplay(this DateTime date) => date.ToString("dd/MM/yy, H:mm", Es);
    public static bool IsToday(this DateTime date) => date.Date == DateTime.Today;
    public static bool IsYesterday(this DateTime date) => date.Date == DateTime.Today.AddDays(-1);

    /// <summary>Cronómetro H:MM:SS / M:SS desde <paramref name="start"/> (null = sin anclaje todavía).</summary>
    public static string Elapsed(DateTime? start, DateTime now)
    {
        if (start is not { } s) return "0:00";
        // A start later than now clamps to zero; e.g. 3725 s gives h=1, m=2, sec=5, so "1:02:05",
        // while 125 s gives "2:05".
        var total = Math.Max(0, (int)(now - s).TotalSeconds);
        var h = total / 3600; var m = (total % 3600) / 60; var sec = total % 60;
        return h > 0 ? $"{h}:{m:00}:{sec:00}" : $"{m}:{sec:00}";
    }

    public static string Trimmed(this string s) => s.Trim();

    public static bool IsValidPhone(this string s)
    {
        // Spaces, hyphens, parentheses and plus signs are dropped; everything left must be a digit
        // and there must be at least seven, so "(91) 12-3" fails with five digits.
        var digits = new string(s.Where(c => !(" -()+".Contains(c))).ToArray());
        return digits.Length >= 7 && digits.All(char.IsDigit);
    }

    public static bool IsValidExtension(this string s) => s.Length is >= 1 and <= 6 && s.All(char.IsDigit);

    public static string ShortExtension(string full)
    {
        var digits = new string(full.Where(char.IsDigit).ToArray());
        // Keeps the last four digits, e.g. "1234567" gives "4567"; input with no digits comes back
        // unchanged.
        return digits.Length > 4 ? digits[^4..] : digits.Length == 0 ? full : digits;
    }
}
