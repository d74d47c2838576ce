namespace MideVio.Core.SIP;

/// <summary>
/// Sent and Received mark SIP traffic direction in the activity log.
/// </summary>
public enum LogLevel { Info, Sent, Received, Warning, Error }

/// <summary>
/// SIP registration lifecycle.
/// </summary>
public enum SIPRegistrationKind { Unregistered, Registering, Registered, Failed }

public enum SIPTransport { Udp, Tcp, Tls }
