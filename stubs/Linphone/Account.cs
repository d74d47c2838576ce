// Stand-in for the Linphone SDK's accounts, calls and subscription events.
namespace Linphone;

public sealed class AccountParams
{
    public Address? IdentityAddress { get; set; }
    public Address? ServerAddress { get; set; }
    public bool RegisterEnabled { get; set; }
    public bool PublishEnabled { get; set; }
    public int Expires { get; set; } = 3600;

    public AccountParams Clone() => (AccountParams)MemberwiseClone();
}

/// <summary>Registers (Progress, then Ok, or Failed without credentials) while its params ask to,
/// and is Cleared when registration is turned off.</summary>
public sealed class Account
{
    private readonly Core _core;
    private AccountParams _params;

    internal Account(Core core, AccountParams p) { _core = core; _params = p; }

    private RegistrationState _state = RegistrationState.None;

    public AccountParams Params
    {
        get => _params;
        set { _params = value; Refresh(); }
    }

    internal void Refresh()
    {
        if (_params.RegisterEnabled)
        {
            Report(RegistrationState.Progress, "Registration in progress");
            if (_core.HasCredentials(this)) Report(RegistrationState.Ok, "Registration successful");
            else Report(RegistrationState.Failed, "Unauthorized");
        }
        else if (_state is RegistrationState.Ok or RegistrationState.Progress)
            Report(RegistrationState.Cleared, "Unregistration done");
    }

    private void Report(RegistrationState state, string message) => _core.Later(() =>
    {
        _state = state;
        _core.Listener.Registration(_core, this, state, message);
    });
}

public sealed class CallParams
{
    public bool AudioEnabled { get; set; } = true;
    public bool VideoEnabled { get; set; }
}

public sealed class Call
{
    private readonly Core _core;

    internal Call(Core core, Address remote) { _core = core; RemoteAddress = remote; }

    private CallState _state = CallState.Idle;

    public Address? RemoteAddress { get; }
    public Reason Reason { get; private set; } = Reason.None;

    internal void Move(params CallState[] states)
    {
        foreach (var s in states)
            _core.Later(() =>
            {
                if (_state is CallState.Released) return;
                _state = s;
                _core.Listener.CallState(_core, this, s, s.ToString());
            });
    }

    public void Accept() => Move(CallState.Connected, CallState.StreamsRunning);
    public void AcceptWithParams(CallParams p) => Accept();
    public void Pause() => Move(CallState.Pausing, CallState.Paused);
    public void Resume() => Move(CallState.Resuming, CallState.StreamsRunning);
    public void Terminate() => Move(CallState.End, CallState.Released);

    public void Decline(Reason reason)
    {
        Reason = reason;
        Terminate();
    }

    /// <summary>With no media stream there is nothing to carry the tone.</summary>
    public void SendDtmf(sbyte dtmf) { }

    /// <summary>A blind transfer: the far end takes the REFER and this leg ends.</summary>
    public void TransferTo(Address? referTo)
    {
        if (referTo == null) throw new ArgumentNullException(nameof(referTo));
        Terminate();
    }
}

public sealed class Content
{
    public string? Utf8Text { get; set; }
}

/// <summary>A SUBSCRIBE dialog. With no server no NOTIFY ever arrives; terminating reports it.</summary>
public sealed class Event
{
    private readonly Core _core;

    internal Event(Core core) => _core = core;

    /// <summary>No SUBSCRIBE goes out, so its headers go nowhere.</summary>
    public void AddCustomHeader(string name, string value) { }

    public void SendSubscribe(Content? body) { }

    public void Terminate() => _core.Later(() => _core.Listener.Subscription(_core, this, SubscriptionState.Terminated));
}
