/*
 * States a BLFState value can take, including Offline and Unknown.
 */
namespace MideVio.Core.Operator;

public enum BLFState { Idle, Ringing, Talking, Held, Offline, Unknown }
