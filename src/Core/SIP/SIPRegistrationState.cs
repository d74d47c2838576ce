namespace MideVio.Core.SIP;

/// <summary>SIP registration lifecycle. Estado del registro SIP — equivalente "ligero" del que reporta Linphone.</summary>
public enum SIPRegistrationKind { Unregistered, Registering, Registered, Failed }

/// <summary>
/// A record compares by value, so Failed("x") equals another Failed("x") and the shared static
/// instances match new ones of the same kind.
/// </summary>
public sealed record SIPRegistrationState(SIPRegistrationKind Kind, string? Reason = null)
{
    public static readonly SIPRegistrationState Unregistered = new(SIPRegistrationKind.Unregistered);
    public static readonly SIPRegistrationState Registering   = new(SIPRegistrationKind.Registering);
    public static readonly SIPRegistrationState Registered    = new(SIPRegistrationKind.Registered);
    /// <summary>
    /// Each failure gets its own instance so the reason can be shown; e.g. Failed("timeout")
    /// displays "Error: timeout".
    /// </summary>
    public static SIPRegistrationState Failed(string reason) => new(SIPRegistrationKind.Failed, reason);

    /// <summary>
    /// Failed is the only kind reaching the default branch; a null Reason there shows "Error: ".
    /// </summary>
    public string DisplayName => Kind switch
    {
        SIPRegistrationKind.Unregistered => "Desconectado",
        SIPRegistrationKind.Registering  => "Conectando...",
        SIPRegistrationKind.Registered   => "Conectado",
        _                                => $"Error: {Reason}",
    };

    public bool IsRegistered => Kind == SIPRegistrationKind.Registered;

    /// <summary>Color hex usado por los indicadores de estado.</summary>
    public string StatusColor => Kind switch
    {
        SIPRegistrationKind.Registered   => "00B894",
        SIPRegistrationKind.Registering  => "F39C12",
        SIPRegistrationKind.Unregistered => "B2BEC3",
        _                                => "E74C3C",
    };
}
