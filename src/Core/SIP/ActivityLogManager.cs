using System;
using System.Collections.Generic;

namespace MideVio.Core.SIP;

/// <summary>One line of the activity log.</summary>
public sealed record ActivityLogEntry(DateTime Time, LogLevel Level, string Category, string Message);

/// <summary>
/// The app's activity log: SIP traffic, calls, chat and operator events. Safe to call from any
/// thread; keeps the most recent entries for the activity log view.
/// </summary>
public sealed class ActivityLogManager
{
    public const int MaxEntries = 1000;

    public static ActivityLogManager Shared { get; } = new();

    private readonly object _lock = new();
    private readonly List<ActivityLogEntry> _entries = new();

    /// <summary>Raised after each new entry, on the thread that made the change.</summary>
    public event Action? Changed;

    public void Log(string message, LogLevel level = LogLevel.Info, string category = "APP")
    {
        lock (_lock)
        {
            _entries.Add(new ActivityLogEntry(DateTime.Now, level, category, message));
            if (_entries.Count > MaxEntries) _entries.RemoveRange(0, _entries.Count - MaxEntries);
        }
        Changed?.Invoke();
    }

    /// <summary>A copy of the kept entries, oldest first.</summary>
    public IReadOnlyList<ActivityLogEntry> Entries
    {
        get { lock (_lock) return _entries.ToArray(); }
    }
}
