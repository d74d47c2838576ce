// Stand-in for the Linphone SDK's enums: the members the app uses, each with its own value.
namespace Linphone;

public enum CallState
{
    Idle, IncomingReceived, OutgoingInit, OutgoingProgress, OutgoingRinging, Connected, StreamsRunning,
    Pausing, Paused, Resuming, PausedByRemote, Error, End, Released,
}

public enum RegistrationState { None, Progress, Ok, Cleared, Failed }

public enum Reason
{
    None, Busy, DoNotDisturb, Declined, NotFound, NoResponse, NotAnswered, TemporarilyUnavailable,
    Forbidden, Unauthorized, AddressIncomplete, IOError, ServerTimeout, UnsupportedContent, NotAcceptable,
}

public enum TransportType { Udp, Tcp, Tls }

public enum SubscriptionState { Terminated, Error }

/// <summary>With no audio device there is nothing to measure: calibration reports Failed.</summary>
public enum EcCalibratorStatus { Failed }

public enum MediaEncryption { SRTP }

public enum LogLevel { Warning }

public enum LogCollectionState { Disabled }
