// Stand-in for the Linphone SDK's core: accounts, calls and subscriptions move through the
// engine's states, and every listener callback is raised from Iterate(), one step per call.
namespace Linphone;

public sealed class CoreListener
{
    public event Action<Core, Account, RegistrationState, string?>? OnAccountRegistrationStateChanged;
    public event Action<Core, Call, CallState, string?>? OnCallStateChanged;
    public event Action<Core, EcCalibratorStatus, int>? OnEcCalibrationResult;
    public event Action<Core, Event, string, Content?>? OnNotifyReceived;
    public event Action<Core, Event, SubscriptionState>? OnSubscriptionStateChanged;

    internal void Registration(Core c, Account a, RegistrationState s, string m) => OnAccountRegistrationStateChanged?.Invoke(c, a, s, m);
    internal void CallState(Core c, Call call, CallState s, string m) => OnCallStateChanged?.Invoke(c, call, s, m);
    internal void Calibration(Core c, EcCalibratorStatus s, int delay) => OnEcCalibrationResult?.Invoke(c, s, delay);
    internal void Notify(Core c, Event e, string name, Content? body) => OnNotifyReceived?.Invoke(c, e, name, body);
    internal void Subscription(Core c, Event e, SubscriptionState s) => OnSubscriptionStateChanged?.Invoke(c, e, s);
}

public sealed class Core
{
    private readonly Queue<Action> _pending = new();
    private readonly List<Account> _accounts = new();
    private readonly List<AuthInfo> _authInfos = new();

    private bool _running;

    public CoreListener Listener { get; } = new();

    public string? RootCa { get; set; }
    public bool RingDuringIncomingEarlyMedia { get; set; }
    public bool PushNotificationEnabled { get; set; }
    public NatPolicy? NatPolicy { get; set; }
    public bool VideoCaptureEnabled { get; set; }
    public bool VideoDisplayEnabled { get; set; }
    public bool EchoCancellationEnabled { get; set; }
    public bool EchoLimiterEnabled { get; set; }
    public float MicGainDb { get; set; }
    public float PlaybackGainDb { get; set; }
    public bool MicEnabled { get; set; } = true;
    public MediaEncryption MediaEncryption { get; set; }
    public bool MediaEncryptionMandatory { get; set; }
    public Transports Transports { get; set; } = new();
    public Account? DefaultAccount { get; set; }

    /// <summary>The engine's codec table; no media is ever encoded.</summary>
    public IEnumerable<PayloadType> AudioPayloadTypes { get; } =
    [
        new("opus", 48000), new("PCMU", 8000), new("PCMA", 8000), new("G729", 8000),
        new("speex", 16000), new("telephone-event", 8000),
    ];

    /// <summary>No sound card is reachable: no default devices.</summary>
    public AudioDevice? DefaultInputAudioDevice => null;
    public AudioDevice? DefaultOutputAudioDevice => null;

    /// <summary>
    /// IsPluginLoaded is false for every name in this stub, unlike the SDK, which reports whether
    /// the named plugin was actually loaded.
    /// </summary>
    public bool IsPluginLoaded(string name) => false;
    public void ReloadMsPlugins(string? path) { }
    public void ReloadSoundDevices() { }
    /// <summary>
    /// The name and version are ignored here; the SDK puts them in the User-Agent header of its SIP
    /// messages.
    /// </summary>
    public void SetUserAgent(string name, string? version) { }
    public NatPolicy CreateNatPolicy() => new();

    public void Start() => _running = true;

    public void Stop()
    {
        _running = false;
        _pending.Clear();
    }

    /// <summary>Raises the next pending callback, if any.</summary>
    public void Iterate()
    {
        if (_running && _pending.Count > 0) _pending.Dequeue()();
    }

    internal void Later(Action action) => _pending.Enqueue(action);

    public void AddAuthInfo(AuthInfo info) => _authInfos.Add(info);
    public void ClearAllAuthInfo() => _authInfos.Clear();

    public AccountParams CreateAccountParams() => new();
    public Account CreateAccount(AccountParams p) => new(this, p);

    public void AddAccount(Account account)
    {
        _accounts.Add(account);
        account.Refresh();
    }

    public void ClearAccounts()
    {
        _accounts.Clear();
        DefaultAccount = null;
    }

    internal bool HasCredentials(Account account) =>
        _authInfos.Any(a => a.Username == account.Params.IdentityAddress?.Username);

    public CallParams CreateCallParams(Call? call) => new();

    /// <summary>An outgoing call: the callee rings and answers, each state on its own Iterate.</summary>
    public Call? InviteAddressWithParams(Address address, CallParams p)
    {
        if (DefaultAccount == null) return null;
        var call = new Call(this, address);
        call.Move(CallState.OutgoingInit, CallState.OutgoingProgress, CallState.OutgoingRinging,
            CallState.Connected, CallState.StreamsRunning);
        return call;
    }

    /// <summary>
    /// Calibration here always reports Failed with a delay of 0, one Iterate later; the SDK
    /// measures the echo delay through the sound card.
    /// </summary>
    public void StartEchoCancellerCalibration() =>
        Later(() => Listener.Calibration(this, EcCalibratorStatus.Failed, 0));

    /// <summary>
    /// The resource, event name and expiry are ignored in this stub; the SDK builds its SUBSCRIBE
    /// from them.
    /// </summary>
    public Event CreateSubscribe(Address resource, string eventName, int expires) => new(this);
}

public sealed class Transports
{
    public int UdpPort { get; set; } = 5060;
    public int TcpPort { get; set; } = 5060;
    public int TlsPort { get; set; }
    public int DtlsPort { get; set; }
}

public sealed class NatPolicy
{
    public bool StunEnabled { get; set; }
    public bool TurnEnabled { get; set; }
    public bool IceEnabled { get; set; }
    public string? StunServer { get; set; }
}

public sealed class PayloadType(string mimeType, int clockRate)
{
    public string MimeType { get; } = mimeType;
    public int ClockRate { get; } = clockRate;

    /// <summary>No offer is ever sent, so the choice has nowhere to go.</summary>
    public void Enable(bool enabled) { }
}

public sealed class AudioDevice
{
    public string DeviceName { get; init; } = "";
}
