/*
 * Levels for SIP log lines, with Sent and Received beside the severities.
 */
namespace MideVio.Core.SIP;

public enum LogLevel { Info, Sent, Received, Warning, Error }
