using System.Windows.Threading;

namespace MideVio.Components;

/// <summary>
/// App-wide 1-second tick source. Subscribe to <see cref="Tick"/> to drive
/// time-derived UI (call durations, "3 min ago" timestamps, …) instead of
/// running per-view timers. Only runs while at least one subscriber is
/// attached; idle otherwise.
/// </summary>
public static class Clock
{
    private static readonly DispatcherTimer Timer;
    private static event System.Action? TickInternal;

    public static event System.Action? Tick
    {
        // Starting on add and stopping when the last handler leaves keeps the timer idle with no
        // subscribers. Adding the same handler twice means it must be removed twice before the
        // timer stops.
        add { TickInternal += value; if (!Timer.IsEnabled) Timer.Start(); }
        remove { TickInternal -= value; if (TickInternal == null) Timer.Stop(); }
    }

    static Clock()
    {
        // Background priority lets ticks yield to input and rendering, so a tick can arrive later
        // than one second.
        Timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = System.TimeSpan.FromSeconds(1) };
        Timer.Tick += (_, _) => TickInternal?.Invoke();
    }
}
