/*
 * Keeps one shared OperatorLayout in memory, loaded from operator_layout.json when the singleton
 * is built. Every public change goes through Mutate, which clones the layout, edits the clone and
 * assigns it to Layout; that setter writes the file and then raises PropertyChanged, so observers
 * get a new object on each change. Readers such as IsFavorite, Note and CustomGroupNames read the
 * current layout directly. Loading decodes each key separately through Field, and saving writes a
 * temporary file that then replaces the real one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using MideVio.Core.Storage;

namespace MideVio.Models.Operator;

/// <summary>
/// Loads and persists the operator's panel preferences (operator_layout.json).
/// Each top-level key is decoded independently so a bad value only resets
/// that one key to its default, not the whole file.
/// </summary>
public sealed class OperatorLayoutStore : ObservableObject
{
    /// <summary>
    /// With camelCase naming, a saved OperatorLayout has keys such as "groupMode" and
    /// "customGroups", which are the names LoadFromDisk reads back. Enums are written as camelCase
    /// strings.
    /// </summary>
    private static readonly JsonSerializerOptions FileOptions = new()
    {
        WriteIndented = false,
        Converters    = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        PropertyNamingPolicy               = JsonNamingPolicy.CamelCase,
    };

    public static OperatorLayoutStore Shared { get; } = new();

    private OperatorLayout _layout;
    public OperatorLayout Layout
    {
        get => _layout;
        // Any assignment, even of the same instance, writes the file before notifying.
        set { _layout = value; Save(); OnPropertyChanged(); }
    }

    private OperatorLayoutStore() => _layout = LoadFromDisk();

    private static string StoragePath => Path.Combine(AppPaths.DataDir, "operator_layout.json");

    private static OperatorLayout LoadFromDisk()
    {
        try
        {
            // A missing file gives defaults. Unparseable JSON throws from Parse and is caught
            // below, so the whole layout falls back to defaults.
            if (!File.Exists(StoragePath)) return new OperatorLayout();
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(StoragePath));
            var root = doc.RootElement;
            var l = new OperatorLayout();
            if (root.ValueKind != JsonValueKind.Object) return l;
            // Each call passes the fresh object's own default as the fallback, so a bad key keeps
            // only that default.
            l.GroupMode    = Field(root, "groupMode",    l.GroupMode);
            l.SortMode     = Field(root, "sortMode",     l.SortMode);
            l.Density      = Field(root, "density",      l.Density);
            l.Favorites    = Field(root, "favorites",    l.Favorites);
            l.Hidden       = Field(root, "hidden",       l.Hidden);
            l.Notes        = Field(root, "notes",        l.Notes);
            l.CustomGroups = Field(root, "customGroups", l.CustomGroups);
            l.CustomOrder  = Field(root, "customOrder",  l.CustomOrder);
            return l;
        }
        catch { return new OperatorLayout(); }
    }

    private static T Field<T>(JsonElement root, string name, T fallback)
    {
        // A missing key or a JSON null keeps the fallback. A value of the wrong shape, such as
        // "favorites": "x", throws inside Deserialize and also returns the fallback.
        if (!root.TryGetProperty(name, out var el) || el.ValueKind == JsonValueKind.Null)
            return fallback;
        try { return JsonSerializer.Deserialize<T>(el, FileOptions) ?? fallback; }
        catch { return fallback; }
    }

    private void Save()
    {
        try
        {
            // The JSON is written in full to a ".tmp" sibling and then moved over the target with
            // overwrite, so the target is only ever replaced by a complete file.
            string tmp = StoragePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_layout, FileOptions));
            File.Move(tmp, StoragePath, overwrite: true);
        }
        catch { /* in-memory state still applies */ }
    }

    /// <summary>
    /// Always replace <c>Layout</c> with a fresh object rather than mutating
    /// the current one in place.
    /// </summary>
    private void Mutate(Action<OperatorLayout> change)
    {
        // The clone is edited, never _layout itself. This depends on Clone copying every field.
        var next = _layout.Clone();
        change(next);
        Layout = next;
    }

    // -- Vista ---------------------------------------------------------------

    public void SetGroupMode(GroupMode m) => Mutate(l => l.GroupMode = m);
    public void SetSortMode(SortMode m)   => Mutate(l => l.SortMode = m);
    public void SetDensity(PanelDensity d) => Mutate(l => l.Density = d);

    // -- Preferencias por agente ---------------------------------------------

    public bool IsFavorite(string number) => _layout.Favorites.Contains(number);
    public void ToggleFavorite(string number) => Mutate(l =>
    {
        // Remove returns false when the number is absent, so one call removes a present number or
        // adds a missing one.
        if (!l.Favorites.Remove(number)) l.Favorites.Add(number);
    });

    public bool IsHidden(string number) => _layout.Hidden.Contains(number);
    public void ToggleHidden(string number) => Mutate(l =>
    {
        if (!l.Hidden.Remove(number)) l.Hidden.Add(number);
    });

    /// <summary>Empty string (not null) when unset.</summary>
    public string Note(string number) =>
        _layout.Notes.TryGetValue(number, out string? v) ? v : "";

    /// <summary>
    /// The text is trimmed first, so a whitespace-only note deletes the entry and Note then returns
    /// "".
    /// </summary>
    public void SetNote(string text, string number) => Mutate(l =>
    {
        string trimmed = text.Trim();
        if (trimmed.Length == 0) l.Notes.Remove(number);
        else l.Notes[number] = trimmed;
    });

    /// <summary>Null when unset.</summary>
    public string? CustomGroup(string number) =>
        _layout.CustomGroups.TryGetValue(number, out string? v) ? v : null;

    /// <summary>Empty or null <paramref name="group"/> clears the assignment.</summary>
    public void SetCustomGroup(string? group, string number) => Mutate(l =>
    {
        // A new group name is appended to CustomOrder. Clearing removes only this number's
        // mapping, and the name stays in CustomOrder; CustomGroupNames skips names that no number
        // uses.
        string? g = group?.Trim();
        if (!string.IsNullOrEmpty(g))
        {
            l.CustomGroups[number] = g;
            if (!l.CustomOrder.Contains(g)) l.CustomOrder.Add(g);
        }
        else l.CustomGroups.Remove(number);
    });

    public void RenameGroup(string old, string newName)
    {
        string n = newName.Trim();
        // A blank name or one equal to the old name returns without a change or a save.
        if (n.Length == 0 || n == old) return;
        Mutate(l =>
        {
            // Matching keys are copied to a list before the dictionary is written.
            foreach (string k in l.CustomGroups.Where(kv => kv.Value == old).Select(kv => kv.Key).ToList())
                l.CustomGroups[k] = n;
            // Renaming onto an existing name merges the two groups. Distinct keeps the first
            // occurrence, so ["A","B"] with B renamed to A becomes ["A"].
            l.CustomOrder = l.CustomOrder.Select(g => g == old ? n : g).Distinct().ToList();
            // If the old name was never in CustomOrder, the new name is appended at the end.
            if (!l.CustomOrder.Contains(n)) l.CustomOrder.Add(n);
        });
    }

    /// <summary>
    /// Removes the name from every number that uses it and from CustomOrder.
    /// </summary>
    public void DeleteGroup(string name) => Mutate(l =>
    {
        foreach (string k in l.CustomGroups.Where(kv => kv.Value == name).Select(kv => kv.Key).ToList())
            l.CustomGroups.Remove(k);
        l.CustomOrder.RemoveAll(g => g == name);
    });

    /// <summary>
    /// Custom group names, user-arranged ones first (in that order), then any
    /// that exist only on an agent (alphabetical). Filters by *result*
    /// membership, not name-shape.
    /// </summary>
    public List<string> CustomGroupNames
    {
        get
        {
            // Only names used by at least one number are returned. Example: CustomOrder ["B","A"]
            // and values {A, C} give ordered ["A"] and rest ["C"], so the result is ["A","C"]; the
            // rest are sorted with ordinal comparison.
            var inUse = _layout.CustomGroups.Values.ToHashSet();
            var ordered = _layout.CustomOrder.Where(inUse.Contains).ToList();
            var rest = inUse.Except(ordered).OrderBy(s => s, StringComparer.Ordinal);
            return ordered.Concat(rest).ToList();
        }
    }
}
