using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace MideVio.Core.Storage;

/// <summary>Plain per-user preferences (window frame, audio gains), kept as JSON in the data folder.</summary>
public static class UserDefaults
{
    private static readonly object Lock = new();
    private static Dictionary<string, string>? _values;

    private static string FilePath => Path.Combine(AppPaths.DataDir, "preferences.json");

    private static Dictionary<string, string> Values
    {
        get
        {
            if (_values != null) return _values;
            try { _values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)); }
            catch { }
            return _values ??= new();
        }
    }

    public static string? GetString(string key)
    {
        lock (Lock) return Values.GetValueOrDefault(key);
    }

    public static void SetString(string key, string value)
    {
        lock (Lock)
        {
            Values[key] = value;
            try { File.WriteAllText(FilePath, JsonSerializer.Serialize(Values)); }
            catch { }
        }
    }

    public static double? GetDouble(string key) =>
        double.TryParse(GetString(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    public static void SetDouble(string key, double value) =>
        SetString(key, value.ToString(CultureInfo.InvariantCulture));
}
