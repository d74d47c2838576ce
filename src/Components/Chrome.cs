/*
 * Kinds of on-screen notice and the roles an alert button takes.
 */
namespace MideVio.Components;

public enum NoticeKind { Info, Success, Error }

public enum AlertRole { Default, Cancel, Destructive }
