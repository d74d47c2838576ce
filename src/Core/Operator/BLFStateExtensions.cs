/*
 * Maps each BLFState to the PresenceState shown for it; any state without its own case, including
 * Unknown, shows as Offline.
 */
using MideVio.Models.Operator;

namespace MideVio.Core.Operator;

public static class BLFStateExtensions
{
    public static PresenceState Presence(this BLFState s) => s switch
    {
        BLFState.Idle => PresenceState.Available,
        BLFState.Ringing => PresenceState.Ringing,
        BLFState.Talking => PresenceState.Talking,
        BLFState.Held => PresenceState.Held,
        _ => PresenceState.Offline
    };
}
