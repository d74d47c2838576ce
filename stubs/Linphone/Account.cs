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

    public RegistrationState State { get; private set; } = RegistrationState.None;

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
        else if (State is RegistrationState.Ok or RegistrationState.Progress)
            Report(RegistrationState.Cleared, "Unregistration done");
    }

    private void Report(RegistrationState state, string message) => _core.Later(() =>
    {
        State = state;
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

    public Address? RemoteAddress { get; }
    public CallState State { get; private set; } = CallState.Idle;
    public Reason Reason { get; private set; } = Reason.None;
    /// <summary>Keypad tones sent so far.</summary>
    public string DtmfSent { get; private set; } = "";

    internal void Move(params CallState[] states)
    {
        foreach (var s in states)
            _core.Later(() =>
            {
                if (State is CallState.Released) return;
                State = s;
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

    public void SendDtmf(sbyte dtmf) => DtmfSent += (char)dtmf;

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
    private readonly Dictionary<string, string> _headers = new();

    internal Event(Core core, Address resource, string name) { _core = core; Resource = resource; Name = name; }

    public Address Resource { get; }
    public string Name { get; }
    public SubscriptionState State { get; private set; }

    public void AddCustomHeader(string name, string value) => _headers[name] = value;

    public void SendSubscribe(Content? body) => State = SubscriptionState.Active;

    public void Terminate() => _core.Later(() =>
    {
        State = SubscriptionState.Terminated;
        _core.Listener.Subscription(_core, this, State);
    });
}
