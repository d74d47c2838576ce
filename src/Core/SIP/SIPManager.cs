/*
 * Wraps one Linphone engine behind an observable singleton that the UI binds to for registration
 * state, the current call, the pending incoming flag, the last call error and audio settings.
 * Configure stores an account, and Register creates the engine on demand through InitializeCore
 * and adds a single account for it. The engine's callbacks then feed
 * HandleRegistrationStateChanged and HandleCallStateChanged, which keep ActiveCall and the tracked
 * engine call handle in step and pass history records and toasts to CallViewModel and CallManager.
 * The engine only advances when a 20 ms dispatcher timer calls Iterate. A demo mode fakes
 * registration and calls without the engine, and failed registrations, network recovery and system
 * resume drive reconnection.
 */
using System.IO;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Linphone;
using Microsoft.Win32;
using MideVio.App;
using MideVio.Components;
using MideVio.Core.Storage;
using MideVio.Features.Calls;
using MideVio.Models;

namespace MideVio.Core.SIP;

public sealed partial class SIPManager : ObservableObject
{
    /// <summary>
    /// The static initializer runs the private constructor once, so the saved audio settings are
    /// loaded and the network and power subscriptions are made once for the process.
    /// </summary>
    public static SIPManager Shared { get; } = new();

    /// <summary>
    /// The toolkit generates a public notifying property from each of these fields
    /// (RegistrationState, ActiveCall and so on); the code below assigns those properties rather
    /// than the fields so bindings see every change.
    /// </summary>
    [ObservableProperty]
    private SIPRegistrationState _registrationState = SIPRegistrationState.Unregistered;

    /// <summary>
    /// The call the screen shows. It can exist with no engine call behind it (demo mode, or while
    /// MakeCall is building the INVITE), and each replacement runs OnActiveCallChanged, which
    /// resets the engine microphone.
    /// </summary>
    [ObservableProperty]
    private ActiveCall? _activeCall;

    /// <summary>
    /// Set when an incoming INVITE becomes the current call; cleared by AnswerCall, RejectCall, the
    /// demo branch of Unregister and the delayed clearing after a call ends. The toast's Dismissed
    /// handler in CallManager reads it.
    /// </summary>
    [ObservableProperty]
    private bool _incomingCallPending;

    // Última causa comprensible de una llamada que no llega a establecerse
    // (error de red, formato de audio no compatible…), para que la pantalla no
    // se quede en silencio cuando el motor descarta la llamada sin avisar.
    [ObservableProperty]
    private string? _lastCallError;

    /// <summary>
    /// Starts at -3 dB; a saved value replaces it in the constructor after being clamped to -15..6.
    /// </summary>
    [ObservableProperty]
    private float _micGainDb = -3.0f;

    [ObservableProperty]
    private float _playbackGainDb;

    [ObservableProperty]
    private bool _echoCancellationEnabled = true;

    /// <summary>
    /// Raised by CalibrateEchoCanceller and lowered either by the engine's calibration result or by
    /// that method's 4 s fallback, whichever happens first.
    /// </summary>
    [ObservableProperty]
    private bool _echoCalibrating;

    /// <summary>
    /// Null before Configure and after a real Unregister; ScheduleReconnect, AttemptReconnect and
    /// the resume handler check it so reconnection stops once the account is gone.
    /// </summary>
    private SIPAccountConfig? _config;
    /// <summary>
    /// While set, Register, MakeCall, ToggleHold and TransferCall take simulated paths that never
    /// call the engine; only Unregister clears it.
    /// </summary>
    private bool _isDemo;
    /// <summary>
    /// Created by InitializeCore on the first Register and reset to null by Shutdown, after which
    /// the next Register builds a fresh engine.
    /// </summary>
    private Linphone.Core? _core;
    private System.Windows.Threading.DispatcherTimer? _iterateTimer;
    /// <summary>
    /// Engine handle of the call ActiveCall stands for. End, Error and Released compare the
    /// reporting call against it, and null means no engine session backs what the screen shows.
    /// </summary>
    private Call? _currentLinphoneCall;

    public Linphone.Core? LinphoneCore => _core;
    /// <summary>
    /// Raised once per engine creation, after Start, so subscribers can attach to the new core.
    /// </summary>
    public event Action<Linphone.Core>? CoreCreated;

    /// <summary>
    /// Set only by DisconnectByUser; Configure and RestoreFromKeychain clear it again.
    /// </summary>
    public bool UserDisconnected { get; private set; }

    private readonly KeychainManager _keychain = KeychainManager.Shared;
    private readonly ActivityLogManager _log = ActivityLogManager.Shared;
    /// <summary>
    /// Token of the running backoff in ScheduleReconnect: present and not cancelled means a
    /// sequence is under way. StartDemoMode, Unregister, Shutdown and AttemptReconnect cancel it.
    /// </summary>
    private CancellationTokenSource? _reconnectCts;
    /// <summary>
    /// Incremented by every Register and Unregister, so Unregister's delayed cleanup can tell
    /// whether anything changed the registration while it waited.
    /// </summary>
    private int _registrationGeneration;
    /// <summary>
    /// Previous network availability, so the monitor reacts to transitions and not to repeated
    /// events.
    /// </summary>
    private bool _lastNetworkSatisfied = true;

    // Los ajustes de audio se guardan con retardo (UserDefaults escribe en
    // disco): arrastrar los sliders no escribe en cada paso.
    private readonly System.Windows.Threading.DispatcherTimer _audioSaveTimer =
        new(System.Windows.Threading.DispatcherPriority.Background,
            System.Windows.Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher)
        { Interval = TimeSpan.FromMilliseconds(600) };

    private const string MicGainKey = "audioMicGainDb";
    private const string PlaybackGainKey = "audioPlaybackGainDb";
    private const string EchoKey = "audioEchoCancellation";

    private SIPManager()
    {
        // Missing keys keep the field defaults; a stored value outside -15..6 dB is pulled into
        // range, e.g. 9 becomes 6 and -20 becomes -15.
        if (UserDefaults.GetDouble(MicGainKey) is { } mic)
            MicGainDb = (float)Math.Clamp(mic, -15, 6);
        if (UserDefaults.GetDouble(PlaybackGainKey) is { } play)
            PlaybackGainDb = (float)Math.Clamp(play, -15, 6);
        // Any stored string other than "0" turns echo cancellation on; SaveAudioSettings writes
        // "1" or "0".
        if (UserDefaults.GetString(EchoKey) is { } echo)
            EchoCancellationEnabled = echo != "0";

        // Each tick stops the timer before writing, so it acts as a one-shot that
        // ScheduleAudioSave re-arms.
        _audioSaveTimer.Tick += (_, _) => { _audioSaveTimer.Stop(); SaveAudioSettings(); };

        _log.Log("SIPManager inicializado", LogLevel.Info, "APP");
        // Both subscriptions are made here for the lifetime of the singleton and are not removed.
        StartNetworkMonitor();
        ObserveWakeSleep();
    }

    /// <summary>
    /// Builds, configures and starts the engine; while _core is set it returns at once, so later
    /// calls change nothing. A missing native library sets a Failed state before any engine exists,
    /// and Register keeps that reason instead of overwriting it.
    /// </summary>
    private void InitializeCore()
    {
        if (_core != null) return;

        try
        {
            // Verify DLLs exist
            string[] requiredDlls = ["liblinphone.dll", "mediastreamer2.dll", "belle-sip.dll", "bctoolbox.dll"];
            // Each listed library must sit next to the executable; the first one missing ends
            // initialization with _core still null.
            foreach (var dll in requiredDlls)
            {
                if (!File.Exists(Path.Combine(AppPaths.ExeDir, dll)))
                {
                    _log.Log($"DLL nativa ausente: {dll}", LogLevel.Error, "SIP");
                    RegistrationState = SIPRegistrationState.Failed("Motor SIP no instalado");
                    return;
                }
            }

            // The working directory is moved to the engine data folder; a failure is ignored and
            // startup continues.
            try { Environment.CurrentDirectory = AppPaths.LinphoneDir; } catch { }

            LoggingService.Instance.LogLevel = Linphone.LogLevel.Warning;

            // The factory resources, plugin, data and config folders are set before CreateCore so
            // the core built from this factory uses them.
            Factory factory = Factory.Instance;
            string assetsDir = Path.Combine(AppPaths.ExeDir, "share");
            string pluginsDir = Path.Combine(AppPaths.ExeDir, "mediastreamer", "plugins");
            factory.TopResourcesDir = assetsDir;
            // The plugin folder is only assigned when it exists; otherwise the factory keeps its
            // default.
            if (Directory.Exists(pluginsDir))
                factory.MspluginsDir = pluginsDir;

            factory.EnableLogCollection(LogCollectionState.Disabled);
            factory.DataDir = AppPaths.LinphoneDir;
            factory.ConfigDir = AppPaths.LinphoneDir;

            // No configuration file paths and no system context are passed.
            _core = factory.CreateCore(null, null, IntPtr.Zero);

            if (_core == null)
            {
                _log.Log("Core creation returned nil", LogLevel.Error, "SIP");
                return;
            }

            var core = _core!;

            // If the WASAPI plugin is not loaded and the plugin folder exists, the plugins are
            // reloaded from it; the sound device list is rebuilt afterwards in every case.
            if (!core.IsPluginLoaded("mswasapi") && Directory.Exists(pluginsDir))
                core.ReloadMsPlugins(pluginsDir);
            core.ReloadSoundDevices();

            // CA bundle for TLS/SIPS
            string rootCa = Path.Combine(assetsDir, "linphone", "rootca.pem");
            // The CA bundle for TLS is only set when the file exists; otherwise the engine keeps
            // its own setting.
            if (File.Exists(rootCa))
                core.RootCa = rootCa;

            core.RingDuringIncomingEarlyMedia = false;
            core.PushNotificationEnabled = false;

            // NAT Traversal (ICE + STUN)
            var natPolicy = core.CreateNatPolicy();
            // ICE with STUN and no TURN; the policy is built once per engine.
            natPolicy.StunEnabled = true;
            natPolicy.TurnEnabled = false;
            natPolicy.IceEnabled = true;
            // The STUN server comes from _config as it is when the engine is created, so a later
            // Configure does not change it; an empty or missing value, as in every account
            // restored from the keychain, falls back to the fixed host.
            natPolicy.StunServer = !string.IsNullOrEmpty(_config?.StunServer) ? _config!.StunServer : "stun.linphone.org";
            core.NatPolicy = natPolicy;
            _log.Log($"NAT policy: ICE=true, STUN={natPolicy.StunServer}", LogLevel.Info, "SIP");

            // Codecs: PCMU + PCMA for VoIP, plus Opus if available
            var activeCodecs = new List<string>();
            // Only the five named payload types stay enabled, matched case-insensitively on the
            // MIME type; every other audio codec is disabled. The log lists them as name/clock
            // rate, e.g. PCMU/8000.
            foreach (PayloadType codec in core.AudioPayloadTypes)
            {
                var mime = codec.MimeType.ToLowerInvariant();
                if (mime is "opus" or "pcmu" or "pcma" or "g729" or "telephone-event")
                {
                    codec.Enable(true);
                    activeCodecs.Add($"{codec.MimeType}/{codec.ClockRate}");
                }
                else
                {
                    codec.Enable(false);
                }
            }
            _log.Log($"Codecs: {string.Join(", ", activeCodecs)}", LogLevel.Info, "SIP");

            core.SetUserAgent("MideVio-Windows", MideVio.App.AppConfig.AppVersion);
            core.VideoCaptureEnabled = false;
            core.VideoDisplayEnabled = false;

            // The current saved settings are pushed into the new engine; later changes go through
            // SetMicGain, SetPlaybackGain and SetEchoCancellation. The echo limiter follows the
            // same switch as cancellation.
            core.EchoCancellationEnabled = EchoCancellationEnabled;
            core.EchoLimiterEnabled = EchoCancellationEnabled;
            core.MicGainDb = MicGainDb;
            core.PlaybackGainDb = PlaybackGainDb;
            _log.Log($"Audio: AEC={(EchoCancellationEnabled ? "ON" : "OFF")}, mic={MicGainDb}dB, speaker={PlaybackGainDb}dB", LogLevel.Info, "SIP");

            // SRTP optional
            core.MediaEncryption = MediaEncryption.SRTP;
            // SRTP is offered but not mandatory, so calls with peers that decline it still go
            // ahead unencrypted.
            core.MediaEncryptionMandatory = false;
            _log.Log("Media encryption: SRTP (optional)", LogLevel.Info, "SIP");

            // Wire callbacks
            core.Listener.OnAccountRegistrationStateChanged += (_, _, state, message) =>
            {
                // These handlers fire during Iterate, which the dispatcher timer drives; a null
                // message is passed on as an empty string.
                HandleRegistrationStateChanged(state, message ?? "");
            };
            core.Listener.OnCallStateChanged += (_, call, state, message) =>
            {
                HandleCallStateChanged(call, state, message ?? "");
            };
            core.Listener.OnEcCalibrationResult += (_, status, delayMs) =>
            {
                // Clearing the flag here makes the 4 s fallback in CalibrateEchoCanceller do
                // nothing.
                EchoCalibrating = false;
                _log.Log($"Calibración de eco completada ({status}, {delayMs} ms)", LogLevel.Info, "SIP");
            };

            core.Start();
            _log.Log("Linphone Core started OK", LogLevel.Info, "SIP");

            // The iterate timer starts only after Start succeeded, and subscribers hear about the
            // core only once it is running.
            StartIterateTimer();
            CoreCreated?.Invoke(core);
        }
        catch (Exception ex)
        {
            _log.Log($"Core init ERROR: {ex.Message}", LogLevel.Error, "SIP");
            RegistrationState = SIPRegistrationState.Failed("Error inicializando motor SIP");
        }
    }

    /// <summary>
    /// Replaces any previous timer. The engine handles network and media work only inside Iterate,
    /// called here every 20 ms on the dispatcher; an exception in one iteration is logged and the
    /// timer keeps running.
    /// </summary>
    private void StartIterateTimer()
    {
        _iterateTimer?.Stop();
        _iterateTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Normal)
        {
            Interval = TimeSpan.FromMilliseconds(20)
        };
        _iterateTimer.Tick += (_, _) =>
        {
            try { _core?.Iterate(); }
            catch (Exception ex) { _log.Log($"Iterate error: {ex.Message}", LogLevel.Error, "SIP"); }
        };
        _iterateTimer.Start();
    }

    /// <summary>
    /// True in demo mode, when the config differs from the current one (records compare member by
    /// member), or when the state is neither Registered nor Registering. E.g. the same config while
    /// Failed gives true; the same config while Registering gives false.
    /// </summary>
    public bool NeedsRegistration(SIPAccountConfig config)
    {
        bool needsNewRegistration = _isDemo || _config != config;
        if (!needsNewRegistration)
            needsNewRegistration = RegistrationState.Kind is not (SIPRegistrationKind.Registered or SIPRegistrationKind.Registering);
        return needsNewRegistration;
    }

    /// <summary>
    /// Stores the config and persists it but does not register; callers follow with Register.
    /// StunServer is not persisted.
    /// </summary>
    public void Configure(SIPAccountConfig config)
    {
        UserDisconnected = false;
        _config = config;

        _keychain.Save(config.Username, KeychainManager.Key.SipUsername);
        _keychain.Save(config.Password, KeychainManager.Key.SipPassword);
        _keychain.Save(config.Domain, KeychainManager.Key.SipDomain);
        _keychain.Save(config.Port.ToString(), KeychainManager.Key.SipPort);
        // The transport is saved as UDP, TCP or TLS, the form Parse reads back in
        // RestoreFromKeychain.
        _keychain.Save(config.Transport.Raw(), KeychainManager.Key.SipTransport);

        _log.Log($"Configurado: {config.Username}@{config.Domain}:{config.Port} ({config.Transport.Raw()})", LogLevel.Info, "SIP");
    }

    /// <summary>
    /// Reports Registered without touching the engine and stops any backoff; demo mode lasts until
    /// Unregister.
    /// </summary>
    public void StartDemoMode()
    {
        _isDemo = true;
        _reconnectCts?.Cancel();
        RegistrationState = SIPRegistrationState.Registered;
        _log.Log("[DEMO] Modo demo activo — registro SIP simulado", LogLevel.Received, "SIP");
    }

    /// <summary>
    /// Connecting, then Ringing after 700 ms, then Active after 1500 ms more. After each wait the
    /// sequence stops if demo mode was left or ActiveCall now holds a different call.
    /// </summary>
    private async void SimulateDemoCall(string number, string? displayName)
    {
        _log.Log($"[DEMO] Llamando a {number}...", LogLevel.Sent, "CALL");
        var call = new ActiveCall(number, displayName, CallDirection.Outbound, ActiveCallState.Connecting);
        ActiveCall = call;
        await Task.Delay(700);
        if (!_isDemo || ActiveCall != call) return;
        call.State = ActiveCallState.Ringing;
        await Task.Delay(1500);
        if (!_isDemo || ActiveCall != call) return;
        call.State = ActiveCallState.Active;
        call.StartTime = DateTime.Now;
        _log.Log("[DEMO] Llamada conectada", LogLevel.Received, "CALL");
    }

    /// <summary>
    /// Outside demo mode it sets Registering and bumps the generation before creating the engine,
    /// then swaps all accounts and credentials for one account built from the config. The outcome
    /// arrives later through the registration callback; this method only reports failures met while
    /// building the account.
    /// </summary>
    public void Register()
    {
        if (_isDemo)
        {
            RegistrationState = SIPRegistrationState.Registered;
            return;
        }

        var config = _config;
        if (config == null)
        {
            _log.Log("REGISTER falló — sin configuración", LogLevel.Error, "SIP");
            RegistrationState = SIPRegistrationState.Failed("No hay configuración SIP");
            return;
        }

        // Set before InitializeCore, so a Failed state from that call replaces it.
        RegistrationState = SIPRegistrationState.Registering;
        _registrationGeneration++;
        _log.Log($"Registrando {config.Username}@{config.Domain}:{config.Port}...", LogLevel.Sent, "SIP");

        InitializeCore();
        var core = _core;
        if (core == null)
        {
            // Keeps a more specific Failed reason already set by InitializeCore and only replaces
            // other states.
            if (RegistrationState.Kind != SIPRegistrationKind.Failed)
                RegistrationState = SIPRegistrationState.Failed("Motor SIP no disponible");
            return;
        }
        try
        {
            // Clearing first leaves exactly one account and one credential set, however often
            // backoff or network recovery calls Register.
            core.ClearAccounts();
            core.ClearAllAuthInfo();

            // Forzar solo el transporte configurado
            ApplyTransports(core, config.Transport);

            Factory factory = Factory.Instance;
            // Credentials keyed by username and domain, with the user id, hash and realm left
            // null.
            AuthInfo authInfo = factory.CreateAuthInfo(config.Username, null, config.Password, null, null, config.Domain)!;
            core.AddAuthInfo(authInfo);

            AccountParams accountParams = core.CreateAccountParams()!;
            // Identity is sip:user@domain and the server adds port and transport, e.g. user 100,
            // port 5060, UDP gives sip:100@<domain> and sip:<domain>:5060 over UDP.
            Address identityAddress = factory.CreateAddress($"sip:{config.Username}@{config.Domain}")
                ?? throw new InvalidOperationException("Identidad SIP no válida");
            accountParams.IdentityAddress = identityAddress;
            Address serverAddress = factory.CreateAddress($"sip:{config.Domain}:{config.Port}")
                ?? throw new InvalidOperationException("Servidor SIP no válido");
            serverAddress.Transport = config.Transport.LinphoneTransport();
            accountParams.ServerAddress = serverAddress;
            accountParams.RegisterEnabled = true;
            accountParams.PublishEnabled = false;
            // A registration lifetime of 600 seconds is requested.
            accountParams.Expires = 600;

            Account account = core.CreateAccount(accountParams)!;
            core.AddAccount(account);
            // DefaultAccount is the account Unregister later disables.
            core.DefaultAccount = account;

            _log.Log("Account creado, esperando callback de registro...", LogLevel.Info, "SIP");
        }
        catch (Exception ex)
        {
            _log.Log($"Error de configuración REGISTER: {ex.Message}", LogLevel.Error, "SIP");
            RegistrationState = SIPRegistrationState.Failed("Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Opens only the chosen transport and disables the others, DTLS included: -1 asks the engine
    /// for a random local port, 0 disables. E.g. TLS gives UDP 0, TCP 0, TLS -1. The object is
    /// assigned back so the engine applies it; a failure is logged and registration continues.
    /// </summary>
    private void ApplyTransports(Linphone.Core core, SIPTransport transport)
    {
        try
        {
            var t = core.Transports!;
            t.UdpPort = transport == SIPTransport.Udp ? -1 : 0;
            t.TcpPort = transport == SIPTransport.Tcp ? -1 : 0;
            t.TlsPort = transport == SIPTransport.Tls ? -1 : 0;
            t.DtlsPort = 0;
            core.Transports = t;
        }
        catch (Exception ex)
        {
            _log.Log($"Transportes SIP: {ex.Message}", LogLevel.Warning, "SIP");
        }
    }

    /// <summary>
    /// Demo mode ends at once with its simulated call. Otherwise it stops backoff, drops _config so
    /// reconnect paths stop, turns off registration on the account so the engine can send the
    /// un-REGISTER, waits one second, then clears accounts and credentials and reports
    /// Unregistered.
    /// </summary>
    public async void Unregister()
    {
        if (_isDemo)
        {
            _isDemo = false;
            _reconnectCts?.Cancel();
            RegistrationState = SIPRegistrationState.Unregistered;
            // El modo demo simulaba una llamada (estado, cronómetro y controles de la
            // consola): si seguía abierta, cerrar el modo la apaga.
            ActiveCall = null;
            IncomingCallPending = false;
            _log.Log("[DEMO] Modo demo desactivado", LogLevel.Info, "SIP");
            return;
        }

        _reconnectCts?.Cancel();
        _config = null;
        // The generation captured here guards the cleanup after the wait: e.g. 3 becomes 4 here, a
        // Register during the wait makes it 5, and this call then returns without clearing the new
        // account.
        int generation = ++_registrationGeneration;

        _log.Log("Desregistrando...", LogLevel.Sent, "SIP");
        try
        {
            var account = _core?.DefaultAccount;
            if (account?.Params != null)
            {
                // Account parameters are edited on a clone and assigned back; the engine picks up
                // the change on that assignment.
                var p = account.Params.Clone()!;
                p.RegisterEnabled = false;
                account.Params = p;
            }
        }
        catch (Exception ex) { _log.Log($"Unregister: {ex.Message}", LogLevel.Warning, "SIP"); }

        // Give it 1s to send un-REGISTER
        await Task.Delay(1000);
        if (generation != _registrationGeneration) return;
        _core?.ClearAccounts();
        _core?.ClearAllAuthInfo();
        RegistrationState = SIPRegistrationState.Unregistered;
        _log.Log("Desregistrado", LogLevel.Info, "SIP");
    }

    /// <summary>
    /// The flag is set before Unregister starts; Unregister's delayed part keeps running after this
    /// returns.
    /// </summary>
    public void DisconnectByUser()
    {
        UserDisconnected = true;
        Unregister();
    }

    /// <summary>
    /// Stops the timer before stopping the engine so no Iterate runs on it; _config is kept, so a
    /// later Register builds a new engine for the same account.
    /// </summary>
    public void Shutdown()
    {
        _reconnectCts?.Cancel();
        _log.Log("Cerrando...", LogLevel.Info, "SIP");
        _iterateTimer?.Stop();
        _iterateTimer = null;
        try { _core?.Stop(); } catch { }
        _core = null;
        RegistrationState = SIPRegistrationState.Unregistered;
        _log.Log("Shutdown completo", LogLevel.Info, "SIP");
    }

    // Credenciales guardadas: la app se levanta ya registrada, sin pasar
    // otra vez por la pantalla de conexión.
    public bool RestoreFromKeychain()
    {
        // Username, password and domain are all required; if any is missing this returns false and
        // changes nothing.
        if (_keychain.Get(KeychainManager.Key.SipUsername) is not { } username
            || _keychain.Get(KeychainManager.Key.SipPassword) is not { } password
            || _keychain.Get(KeychainManager.Key.SipDomain) is not { } domain)
        {
            _log.Log("Sin credenciales en Keychain", LogLevel.Warning, "SIP");
            return false;
        }

        // A missing or non-numeric port falls back to 5060.
        int port = int.TryParse(_keychain.Get(KeychainManager.Key.SipPort), out var p) ? p : 5060;
        // Parse upper-cases first, so a stored "tls" gives TLS; missing or unknown text gives UDP.
        SIPTransport transport = SIPTransportExtensions.Parse(_keychain.Get(KeychainManager.Key.SipTransport)) ?? SIPTransport.Udp;

        _log.Log($"Restaurando de Keychain: {username}@{domain}:{port}", LogLevel.Info, "SIP");
        UserDisconnected = false;
        Configure(new SIPAccountConfig(username, password, domain, port, transport, null));
        Register();
        return true;
    }

    /// <summary>
    /// Maps engine registration states onto the app's; other states are ignored.
    /// </summary>
    private void HandleRegistrationStateChanged(Linphone.RegistrationState state, string message)
    {
        switch (state)
        {
            case Linphone.RegistrationState.Ok:
                RegistrationState = SIPRegistrationState.Registered;
                _log.Log("REGISTER 200 OK — Registrado", LogLevel.Received, "SIP");
                break;
            case Linphone.RegistrationState.Progress:
                RegistrationState = SIPRegistrationState.Registering;
                _log.Log("REGISTER en progreso...", LogLevel.Received, "SIP");
                break;
            case Linphone.RegistrationState.Failed:
                // An empty engine message becomes a generic reason, so the screen always has text
                // to show.
                string detail = string.IsNullOrEmpty(message) ? "Fallo de registro" : message;
                RegistrationState = SIPRegistrationState.Failed(detail);
                _log.Log("REGISTER FAILED: " + detail, LogLevel.Error, "SIP");
                // Every failed registration, including those from retries, calls this. A backoff
                // that is running keeps going with its next, longer delay.
                ScheduleReconnect();
                break;
            case Linphone.RegistrationState.Cleared:
                RegistrationState = SIPRegistrationState.Unregistered;
                _log.Log("REGISTER cleared", LogLevel.Received, "SIP");
                break;
        }
    }

    /// <summary>
    /// Keeps ActiveCall, _currentLinphoneCall and IncomingCallPending in step with engine call
    /// events. Outgoing states record the handle, Connected and StreamsRunning mark the call
    /// active, and End, Error and Released close it, write history and schedule clearing. Events
    /// from a call other than the tracked one are ignored at End and Error, and at Released only
    /// the tracked call is closed.
    /// </summary>
    private void HandleCallStateChanged(Call call, CallState state, string message)
    {
        switch (state)
        {
            // MakeCall also stores the handle returned by the INVITE; recording it on these states
            // as well keeps it set however the two arrive.
            case CallState.OutgoingInit:
                _currentLinphoneCall = call;
                _log.Log("Llamada saliente iniciada", LogLevel.Sent, "CALL");
                break;
            case CallState.OutgoingProgress:
                _currentLinphoneCall = call;
                break;
            // Remote ringing moves the screen to Ringing and reports the connecting step to
            // CallManager.
            case CallState.OutgoingRinging:
                if (ActiveCall != null) ActiveCall.State = ActiveCallState.Ringing;
                CallManager.Shared.ReportOutgoingCallStartedConnecting();
                _log.Log("Remoto sonando (180 Ringing)", LogLevel.Received, "CALL");
                break;

            case CallState.Connected:
            case CallState.StreamsRunning:
                // Both states arrive for one answer, and StreamsRunning again after a resume. For
                // an inbound call AnswerCall has already set Active and StartTime, so this block
                // does nothing. E.g. answered at t0, held by the far end, resumed: the state
                // returns to Active with IsOnHold cleared, and StartTime stays t0.
                var active = ActiveCall;
                if (active != null && active.State != ActiveCallState.Active)
                {
                    active.State = ActiveCallState.Active;
                    active.IsOnHold = false;   // also the far end's resume after PausedByRemote
                    if (active.StartTime != null) break;   // the timer and the report stay on the first answer
                    active.StartTime = DateTime.Now;
                    if (active.Direction == CallDirection.Outbound)
                        CallManager.Shared.ReportOutgoingCallConnected();
                    _log.Log("Llamada CONECTADA — audio activo", LogLevel.Received, "CALL");
                }
                break;

            case CallState.IncomingReceived:
                // The number is the user part of the caller URI, or the fixed word when absent; an
                // empty display name becomes null so the toast shows only the number.
                string callerNumber = call.RemoteAddress?.Username ?? "Desconocido";
                string? callerName = string.IsNullOrEmpty(call.RemoteAddress?.DisplayName) ? null : call.RemoteAddress!.DisplayName;
                _log.Log($"Llamada ENTRANTE de {callerName ?? callerNumber}", LogLevel.Received, "CALL");

                // A second INVITE while a call is ringing or under way does not replace it: the
                // screen and the engine call handle stay with that call.
                if (ActiveCall is null or { State: ActiveCallState.Ended })
                {
                    // The engine handle is taken over only for a call that becomes the current
                    // one.
                    _currentLinphoneCall = call;
                    ActiveCall = new ActiveCall(callerNumber, callerName, CallDirection.Inbound, ActiveCallState.Ringing);
                    IncomingCallPending = true;
                    CallManager.Shared.ReportIncomingCall(callerNumber, callerName,
                        success => _log.Log("Notificación entrante: " + (success ? "OK" : "falló"),
                            success ? LogLevel.Info : LogLevel.Error, "CALL"));
                }
                break;

            // Local pausing, a paused call and a hold from the far end all show OnHold; leaving
            // hold is picked up by StreamsRunning in the case above.
            case CallState.Paused:
            case CallState.Pausing:
                if (ActiveCall != null) { ActiveCall.State = ActiveCallState.OnHold; ActiveCall.IsOnHold = true; }
                _log.Log("Llamada en espera", LogLevel.Info, "CALL");
                break;

            case CallState.PausedByRemote:
                if (ActiveCall != null) { ActiveCall.State = ActiveCallState.OnHold; ActiveCall.IsOnHold = true; }
                _log.Log("Llamada en espera (remoto)", LogLevel.Received, "CALL");
                break;

            case CallState.Resuming:
                _log.Log("Reanudando llamada...", LogLevel.Info, "CALL");
                break;

            case CallState.End:
                _log.Log($"Llamada FINALIZADA: {message}", LogLevel.Info, "CALL");
                // The end of an untracked second INVITE leaves the tracked call alone.
                if (_currentLinphoneCall != null && call != _currentLinphoneCall) break;
                // With no tracked handle, any End is treated as the current call's end. After
                // RejectCall, ActiveCall is already null, so no second record is written here.
                if (ActiveCall is { } ended)
                {
                    // Duration in whole seconds, truncated: a call that started 90.7 s earlier
                    // records 90. Without StartTime the call was never answered and records null.
                    int? duration = ended.StartTime.HasValue
                        ? (int)(DateTime.Now - ended.StartTime.Value).TotalSeconds
                        : null;
                    // An outgoing call the callee never picked up is also recorded as Missed.
                    var callStatus = ended.StartTime.HasValue ? CallStatus.Answered : CallStatus.Missed;
                    CallViewModel.RegisterLocalCall(
                        ended.RemoteNumber,
                        ended.RemoteName,
                        ended.Direction,
                        callStatus,
                        ended.StartTime ?? DateTime.Now,
                        duration);
                    ended.State = ActiveCallState.Ended;
                }
                CallManager.Shared.EndCurrentCall();
                ClearCallAfterDelay();
                break;

            case CallState.Released:
                _log.Log("Call released", LogLevel.Info, "CALL");
                // The handle is dropped when the released call is the tracked one, or when nothing
                // was tracked.
                bool releasedTracked = call == _currentLinphoneCall;
                if (releasedTracked || _currentLinphoneCall == null)
                    _currentLinphoneCall = null;
                // La llamada puede liberarse sin haber pasado nunca por End: la app se
                // quedaría mostrando la consola y aceptando teclas a una llamada inexistente.
                // Se libera todo igual que en End.
                if (releasedTracked && ActiveCall is { State: not ActiveCallState.Ended } dropped)
                {
                    _log.Log("Llamada liberada sin fin: se cierra en la app", LogLevel.Error, "CALL");
                    dropped.State = ActiveCallState.Ended;
                    CallManager.Shared.EndCurrentCall();
                    ClearCallAfterDelay();
                }
                break;

            case CallState.Error:
                _log.Log($"Call ERROR: {message}", LogLevel.Error, "CALL");
                // Same filter as End: an error on an untracked second INVITE leaves the current
                // call alone.
                if (_currentLinphoneCall != null && call != _currentLinphoneCall) break;
                // The error text is kept for the screen, since ClearCallAfterDelay removes the
                // call half a second later.
                LastCallError = CallErrorText(call.Reason, message);
                if (ActiveCall is { } failed)
                {
                    // Recorded as Failed with no duration, even if the call had been answered.
                    CallViewModel.RegisterLocalCall(
                        failed.RemoteNumber,
                        failed.RemoteName,
                        failed.Direction,
                        CallStatus.Failed,
                        failed.StartTime ?? DateTime.Now,
                        null);
                    failed.State = ActiveCallState.Ended;
                }
                CallManager.Shared.EndCurrentCall();
                ClearCallAfterDelay();
                break;

            default:
                _log.Log($"Call state: {state} — {message}", LogLevel.Info, "CALL");
                break;
        }
    }

    /// <summary>
    /// Turns the engine's reason into Spanish screen text; unlisted reasons fall back to the engine
    /// message, or a generic text when it is empty.
    /// </summary>
    private static string CallErrorText(Reason reason, string message) => reason switch
    {
        Reason.Busy => "Ocupado",
        Reason.DoNotDisturb => "No molestar",
        Reason.Declined => "Llamada rechazada",
        Reason.NotFound => "Número no encontrado",
        Reason.NoResponse or Reason.NotAnswered => "Sin respuesta",
        Reason.TemporarilyUnavailable => "No disponible",
        Reason.Forbidden => "Llamada no permitida",
        Reason.Unauthorized => "No autorizado",
        Reason.AddressIncomplete => "Número incompleto",
        Reason.IOError => "Error de red",
        Reason.ServerTimeout => "La centralita no responde",
        Reason.UnsupportedContent or Reason.NotAcceptable => "Formato de audio no compatible",
        _ => string.IsNullOrEmpty(message) ? "Error en la llamada" : $"Error en la llamada ({message})",
    };

    private async void ClearCallAfterDelay()
    {
        // Half a second lets the ended state be displayed. A call begun in that time (dialled
        // again, or a new INVITE) keeps its screen and its engine call handle.
        var ended = ActiveCall;
        await Task.Delay(500);
        // Clears only if ActiveCall is still the call captured before the wait; e.g. MakeCall
        // within the 500 ms sets a new call, which is left with its handle and flags.
        if (ActiveCall != ended) return;
        ActiveCall = null;
        _currentLinphoneCall = null;
        IncomingCallPending = false;
    }

    // ----------------------------------------------------------------
    /// <summary>
    /// Normaliza una cadena para marcar (teclado, llamada desde Contactos o
    /// Historial). Conserva dígitos y los caracteres que tienen sentido en un número.
    /// </summary>
    public static string? SanitizeDialString(string? raw)
    {
        // Null, empty and whitespace-only input give null before any parsing.
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        var sb = new StringBuilder(raw.Length);
        // Trims first, then filters: " (91) 555-12 34 " becomes "915551234" and "+34 600" becomes
        // "+34600".
        foreach (var ch in raw.Trim())
        {
            // Spaces, parentheses, hyphens and no-break spaces are dropped silently.
            if (ch is ' ' or '(' or ')' or '-' or '\u00a0')
                continue;
            // Only ASCII letters and digits plus + # * . _ are kept; any other character, such as
            // ";" or "ñ", rejects the whole string. Input of only dropped characters, like "()",
            // ends empty and gives null.
            bool keep = char.IsAsciiLetterOrDigit(ch)
                     || ch is '+' or '#' or '*' or '.' or '_';
            if (!keep)
                return null;
            sb.Append(ch);
        }

        return sb.Length == 0 ? null : sb.ToString();
    }

    /// <summary>
    /// Order matters: validate, discard a call with no engine session, refuse a second live call,
    /// then take the demo path, then check registration and the engine, and only then show
    /// Connecting and send the INVITE.
    /// </summary>
    public void MakeCall(string number, string? displayName = null)
    {
        // A new attempt starts with no error, so an earlier failure is not shown for it.
        LastCallError = null;

        var dial = SanitizeDialString(number);
        if (dial == null)
        {
            LastCallError = "Número no válido";
            _log.Log("makeCall falló: número no válido", LogLevel.Error, "CALL");
            return;
        }
        number = dial;

        // ActiveCall quedó vivo pero el Call del motor ya no está: sin descartarla no se
        // puede colgar y cualquier llamada nueva se rechaza hasta reiniciar. Con
        // _currentLinphoneCall nulo no hay sesión detrás, así que se descarta sin riesgo.
        if (ActiveCall is { State: not ActiveCallState.Ended } stale
            && !_isDemo && _currentLinphoneCall == null)
        {
            _log.Log("makeCall: había una llamada sin SIP detrás; se descarta", LogLevel.Error, "CALL");
            // Setting ActiveCall to null also runs OnActiveCallChanged, which switches the engine
            // microphone back on.
            ActiveCall = null;
        }

        // Ya hay una llamada viva: marcar una segunda la dejaría colgada y
        // cambiaría la pantalla sin que la otra llegara a cortarse.
        if (ActiveCall is { } busy && busy.State != ActiveCallState.Ended)
        {
            LastCallError = "Ya estás en una llamada: cuélgala o transfiérela antes de llamar a otro número";
            Notices.Error(LastCallError);
            _log.Log("makeCall bloqueado: ya hay una llamada en curso", LogLevel.Error, "CALL");
            return;
        }

        // Demo calls skip the registration and engine checks below.
        if (_isDemo) { SimulateDemoCall(number, displayName); return; }
        if (!RegistrationState.IsRegistered)
        {
            LastCallError = "No registrado — conecta SIP primero";
            _log.Log("makeCall falló: no registrado", LogLevel.Error, "CALL");
            return;
        }
        if (_core is not { } core || _config is not { } config)
        {
            LastCallError = "Motor SIP no disponible";
            _log.Log("makeCall falló: core/config nil", LogLevel.Error, "CALL");
            return;
        }

        _log.Log($"Llamando a {number}...", LogLevel.Sent, "CALL");
        // The call is shown before the INVITE so the screen appears at once; a null result or an
        // exception below removes it again and leaves LastCallError set.
        ActiveCall = new ActiveCall(number, displayName, CallDirection.Outbound, ActiveCallState.Connecting);
        CallManager.Shared.ReportOutgoingCall(number, displayName);

        try
        {
            CallParams callParams = core.CreateCallParams(null)!;
            callParams.AudioEnabled = true;
            callParams.VideoEnabled = false;

            // The number becomes the user part at the account's domain, e.g. 200 gives
            // sip:200@<domain>; a display name is attached only when given.
            Address calleeAddress = Factory.Instance.CreateAddress($"sip:{number}@{config.Domain}")
                ?? throw new InvalidOperationException("Número no válido");
            if (displayName != null)
                calleeAddress.DisplayName = displayName;

            Call? result = core.InviteAddressWithParams(calleeAddress, callParams);
            if (result != null)
            {
                _currentLinphoneCall = result;
                _log.Log("INVITE enviado a " + number + "@" + config.Domain, LogLevel.Sent, "SIP");
            }
            else
            {
                LastCallError = "No se pudo crear la llamada";
                _log.Log("INVITE falló — call nil", LogLevel.Error, "SIP");
                ActiveCall = null;
            }
        }
        catch (Exception ex)
        {
            LastCallError = ex.Message;
            _log.Log($"makeCall ERROR: {ex.Message}", LogLevel.Error, "SIP");
            ActiveCall = null;
        }
    }

    /// <summary>
    /// The demo branch handles only a pending inbound simulated call; everything else needs the
    /// tracked engine call. Audio-only parameters are built from that call when the engine returns
    /// them, otherwise it is accepted as is. An exception is logged and leaves the pending flag and
    /// the toast as they were.
    /// </summary>
    public void AnswerCall()
    {
        if (_isDemo && IncomingCallPending)
        {
            if (ActiveCall is { Direction: CallDirection.Inbound } demoCall)
            {
                demoCall.State = ActiveCallState.Active;
                demoCall.StartTime = DateTime.Now;
                IncomingCallPending = false;
                _log.Log("[DEMO] Llamada contestada", LogLevel.Received, "CALL");
                return;
            }
        }

        if (_currentLinphoneCall is not { } call)
        {
            _log.Log("answerCall — no hay llamada Linphone", LogLevel.Warning, "CALL");
            return;
        }

        try
        {
            CallParams? callParams = _core?.CreateCallParams(call);
            if (callParams != null)
            {
                callParams.AudioEnabled = true;
                callParams.VideoEnabled = false;
                call.AcceptWithParams(callParams);
            }
            else
            {
                call.Accept();
            }

            // StartTime is set at the answer click, so the Connected callback finds it set and the
            // history duration counts from here.
            if (ActiveCall != null)
            {
                ActiveCall.State = ActiveCallState.Active;
                ActiveCall.StartTime = DateTime.Now;
            }
            IncomingCallPending = false;
            // Removes the incoming toast once the call is accepted.
            CallManager.Shared.DismissIncomingNotification();
            _log.Log("Llamada aceptada", LogLevel.Sent, "CALL");
        }
        catch (Exception ex)
        {
            _log.Log($"answerCall ERROR: {ex.Message}", LogLevel.Error, "CALL");
        }
    }

    /// <summary>
    /// Terminates the tracked engine call if there is one, then marks the shown call Ended in every
    /// case so the screen closes even without a session. The history entry is left to the End
    /// callback, which reads this ActiveCall while it is still set.
    /// </summary>
    public void HangupCall()
    {
        if (_currentLinphoneCall is { } call)
        {
            try
            {
                call.Terminate();
                _log.Log("BYE enviado", LogLevel.Sent, "SIP");
            }
            catch (Exception ex)
            {
                _log.Log($"hangupCall ERROR: {ex.Message}", LogLevel.Error, "SIP");
            }
        }
        // Marking Ended before the delayed clearing keeps the ended state visible for half a
        // second.
        if (ActiveCall != null)
            ActiveCall.State = ActiveCallState.Ended;
        CallManager.Shared.EndCurrentCall();
        ClearCallAfterDelay();
    }

    /// <summary>
    /// Declines with reason Declined and ignores any error from the engine. The call is removed
    /// from the screen at once, without the half-second ended state.
    /// </summary>
    public void RejectCall()
    {
        var active = ActiveCall;
        // ActiveCall is cleared before declining, so the End callback that follows finds no call
        // and does not write a second record.
        ActiveCall = null;
        if (_currentLinphoneCall is { } call)
        {
            try { call.Decline(Reason.Declined); } catch { }
            _log.Log("Llamada rechazada", LogLevel.Sent, "CALL");
        }
        // The one record for a rejected call is written here as Missed, stamped with the current
        // time.
        if (active != null)
            CallViewModel.RegisterLocalCall(active.RemoteNumber, active.RemoteName, active.Direction, CallStatus.Missed, DateTime.Now, null);
        IncomingCallPending = false;
        _currentLinphoneCall = null;
        CallManager.Shared.EndCurrentCall();
    }

    // Each new call, like no call, starts with the engine microphone as the call shows it, so a
    // mute never outlives the call it was made in.
    partial void OnActiveCallChanged(ActiveCall? value)
    {
        // The generated ActiveCall setter calls this after each change to a different value; a new
        // unmuted call or no call turns the microphone on.
        if (_core != null) _core.MicEnabled = !(value?.IsMuted ?? false);
    }

    /// <summary>
    /// The new state is the opposite of ActiveCall.IsMuted, or muted when there is no call; engine
    /// microphone and call flag are set together so the screen and the engine agree.
    /// </summary>
    public void ToggleMute()
    {
        bool newMute = !(ActiveCall?.IsMuted ?? false);
        if (_core != null)
            _core.MicEnabled = !newMute;
        if (ActiveCall != null)
            ActiveCall.IsMuted = newMute;
        _log.Log($"Micro: {(newMute ? "MUTE" : "ON")}", LogLevel.Info, "CALL");
    }

    /// <summary>
    /// Only the call's speaker flag changes here; the engine is not touched.
    /// </summary>
    public void ToggleSpeaker()
    {
        if (ActiveCall != null)
            ActiveCall.IsSpeaker = !ActiveCall.IsSpeaker;
    }

    /// <summary>
    /// Resumes when the shown call is on hold, otherwise pauses; the flags change immediately and
    /// the engine's Paused or StreamsRunning callbacks confirm them later.
    /// </summary>
    public void ToggleHold()
    {
        // El demo simulaba una llamada: la consola y sus controles valen
        // también para probarla sin depender del registro SIP.
        if (_isDemo)
        {
            if (ActiveCall is not { } demoCall) return;
            bool holdingDemo = demoCall.IsOnHold;
            demoCall.IsOnHold = !holdingDemo;
            demoCall.State = holdingDemo ? ActiveCallState.Active : ActiveCallState.OnHold;
            _log.Log($"[DEMO] Llamada {(holdingDemo ? "reanudada" : "en espera")}", LogLevel.Info, "CALL");
            return;
        }
        // Without a tracked engine call the button does nothing outside demo mode.
        if (_currentLinphoneCall is not { } call) return;
        try
        {
            // With no ActiveCall this reads as not on hold, so the tracked call is paused.
            if (ActiveCall?.IsOnHold ?? false)
            {
                call.Resume();
                ActiveCall.IsOnHold = false;
                ActiveCall.State = ActiveCallState.Active;
                _log.Log("Llamada REANUDADA", LogLevel.Sent, "CALL");
            }
            else
            {
                call.Pause();
                if (ActiveCall != null)
                {
                    ActiveCall.IsOnHold = true;
                    ActiveCall.State = ActiveCallState.OnHold;
                }
                _log.Log("Llamada en ESPERA", LogLevel.Sent, "CALL");
            }
        }
        catch (Exception ex)
        {
            _log.Log($"toggleHold ERROR: {ex.Message}", LogLevel.Error, "CALL");
        }
    }

    /// <summary>
    /// An empty string or no tracked call does nothing.
    /// </summary>
    public void SendDTMF(string digit)
    {
        if (_currentLinphoneCall is not { } call || digit.Length == 0) return;
        try
        {
            // Only the first character is sent, as its character code: "5" sends 53, and "12"
            // sends only "1".
            call.SendDtmf((sbyte)digit[0]);
            _log.Log($"DTMF: {digit}", LogLevel.Sent, "CALL");
        }
        catch (Exception ex)
        {
            _log.Log($"DTMF ERROR: {ex.Message}", LogLevel.Error, "CALL");
        }
    }

    // ----------------------------------------------------------------
    // Acción completa de transferencia: valida, transfiere y muestra el resultado.
    // Devuelve true si el REFER se ha mandado, para que la consola cierre el panel.
    public bool TransferCall(string number)
    {
        // An invalid number fails before any name lookup or engine call.
        var dial = SanitizeDialString(number);
        if (dial == null)
        {
            _log.Log("Transferencia: número no válido", LogLevel.Error, "CALL");
            Notices.Error("No se pudo transferir: el número no es válido");
            return false;
        }
        number = dial;

        // Por nombre, como todas las llamadas: de un vistazo a quién se pasa.
        var displayName = Operator.OperatorService.Shared.DisplayName(number);

        // El demo simulaba una llamada: probar el flujo no puede exigir
        // una transferencia SIP que no existe. Cuelga la llamada como si
        // hubiera sido real.
        if (_isDemo)
        {
            // In demo mode the transfer ends the simulated call through HangupCall, as a real
            // transfer would.
            if (ActiveCall == null)
            {
                Notices.Error("No se pudo transferir: no hay ninguna llamada");
                return false;
            }
            _log.Log($"[DEMO] REFER a {number}", LogLevel.Sent, "SIP");
            Notices.Success($"Llamada transferida a {displayName}", null, null);
            HangupCall();
            return true;
        }

        // Needs both a tracked engine call and the account domain to build the target address.
        if (_currentLinphoneCall is not { } call || _config is not { } config)
        {
            Notices.Error("No se pudo transferir: la llamada ya no está activa");
            return false;
        }

        try
        {
            // A blind transfer to sip:<number>@<domain>. ActiveCall and the engine handle stay as
            // they are; the screen only changes when the engine reports a new call state.
            var referTo = Factory.Instance.CreateAddress($"sip:{number}@{config.Domain}");
            call.TransferTo(referTo);
            _log.Log($"REFER a {number}", LogLevel.Sent, "SIP");
            Notices.Success($"Transfiriendo la llamada a {displayName}", null, null);
            return true;
        }
        catch (Exception ex)
        {
            _log.Log($"Transfer ERROR: {ex.Message}", LogLevel.Error, "SIP");
            Notices.Error($"No se pudo transferir a {displayName}. La llamada sigue contigo.");
            return false;
        }
    }

    // ----------------------------------------------------------------
    // Network Monitor & Reconnect

    private void StartNetworkMonitor()
    {
        // Availability is seeded at start, and each handler run is moved onto the UI thread.
        _lastNetworkSatisfied = NetworkInterface.GetIsNetworkAvailable();
        NetworkChange.NetworkAvailabilityChanged += (_, e) => OnUi(() =>
        {
            bool satisfied = e.IsAvailable;
            // Only an unavailable-to-available change reconnects; repeated available events after
            // a recovery do nothing. AttemptReconnect itself returns when unconfigured or already
            // registered.
            if (satisfied && !_lastNetworkSatisfied)
            {
                _log.Log("Red recuperada — reconectando SIP", LogLevel.Warning, "SIP");
                AttemptReconnect();
            }
            else if (!satisfied && _lastNetworkSatisfied)
            {
                _log.Log("Red perdida", LogLevel.Warning, "SIP");
            }
            _lastNetworkSatisfied = satisfied;
        });
    }

    /// <summary>
    /// Only a resume event acts; suspend and other power changes are ignored.
    /// </summary>
    private void ObserveWakeSleep()
    {
        SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode != PowerModes.Resume) return;
            OnUi(async () =>
            {
                _log.Log("Sistema activo — verificando registro SIP", LogLevel.Info, "SIP");
                // The check runs two seconds after resume and reconnects only an account that is
                // configured but not registered.
                await Task.Delay(2000);
                if (!RegistrationState.IsRegistered && _config != null)
                    AttemptReconnect();
            });
        };
    }

    // Ajustes de audio: recarga la lista de dispositivos del sistema y
    // registra los que el motor usa por defecto.
    public void RefreshAudioDevices()
    {
        // Without an engine there is nothing to reload.
        var core = _core;
        if (core is null) return;
        try
        {
            core.ReloadSoundDevices();
            // A missing default device is logged as a dash.
            string output = core.DefaultOutputAudioDevice?.DeviceName ?? "—";
            string input = core.DefaultInputAudioDevice?.DeviceName ?? "—";
            _log.Log($"Dispositivos de audio recargados (salida: {output}, entrada: {input})", LogLevel.Info, "SIP");
        }
        catch (Exception ex)
        {
            _log.Log($"Recarga de dispositivos de audio: {ex.Message}", LogLevel.Warning, "SIP");
        }
    }

    /// <summary>
    /// Up to four retries, waiting 5, 15, 30 and 60 s, each followed by Register and a 10 s wait
    /// for the result: at most 150 s in all. It stops early once registered or unconfigured, and
    /// cancellation ends it silently.
    /// </summary>
    private async void ScheduleReconnect()
    {
        // Only one backoff sequence runs at a time: a failure of its own retry does not restart it.
        if (_reconnectCts is { IsCancellationRequested: false }) return;
        // A cancelled earlier token passes the guard above, so AttemptReconnect's failure starts a
        // fresh sequence; the finally block only clears _reconnectCts while it still holds this
        // token, so an old sequence cannot erase a newer one.
        var cts = new CancellationTokenSource();
        _reconnectCts = cts;

        // Backoff: 5s, 15s, 30s, 60s — sin martillear el servidor
        int[] delays = [5, 15, 30, 60];
        try
        {
            // A failure of each Register here calls back into ScheduleReconnect, which returns at
            // the guard because this sequence is still running.
            for (int attempt = 0; attempt < delays.Length; attempt++)
            {
                await Task.Delay(TimeSpan.FromSeconds(delays[attempt]), cts.Token);
                // Registration may have succeeded by another route, or Unregister may have dropped
                // the config, during the wait.
                if (RegistrationState.IsRegistered || _config == null) return;
                _log.Log($"Reintento de registro #{attempt + 1} (tras {delays[attempt]}s)", LogLevel.Warning, "SIP");
                Register();

                // Esperar hasta 10s para que llegue Ok/Failed
                await Task.Delay(TimeSpan.FromSeconds(10), cts.Token);
                // Registered within 10 s ends the sequence; otherwise the next, longer wait
                // begins.
                if (RegistrationState.IsRegistered)
                {
                    _log.Log("Reconexión exitosa", LogLevel.Info, "SIP");
                    return;
                }
            }
            _log.Log("Reconexión fallida tras 4 intentos — reconectar manualmente", LogLevel.Error, "SIP");
        }
        catch (TaskCanceledException) { }
        finally { if (_reconnectCts == cts) _reconnectCts = null; }
    }

    /// <summary>
    /// Skipped when unconfigured or already registered; otherwise any backoff is cancelled and
    /// registration is tried at once.
    /// </summary>
    private void AttemptReconnect()
    {
        if (_config == null) return;
        if (RegistrationState.IsRegistered) return;
        _reconnectCts?.Cancel();
        Register();
    }

    /// <summary>
    /// Stop followed by Start restarts the 600 ms countdown: changes at 0, 300 and 500 ms give one
    /// write at about 1100 ms.
    /// </summary>
    private void ScheduleAudioSave()
    {
        _audioSaveTimer.Stop();
        _audioSaveTimer.Start();
    }

    /// <summary>
    /// Gains are written as doubles and clamped again when loaded at the next start.
    /// </summary>
    private void SaveAudioSettings()
    {
        UserDefaults.SetDouble(MicGainKey, MicGainDb);
        UserDefaults.SetDouble(PlaybackGainKey, PlaybackGainDb);
        UserDefaults.SetString(EchoKey, EchoCancellationEnabled ? "1" : "0");
    }

    /// <summary>
    /// Without an engine the value is stored only, and InitializeCore applies it when the engine is
    /// created; the save is debounced.
    /// </summary>
    public void SetMicGain(float db)
    {
        MicGainDb = db;
        if (_core != null) _core.MicGainDb = db;
        _log.Log($"Mic gain → {db} dB", LogLevel.Info, "SIP");
        ScheduleAudioSave();
    }

    public void SetPlaybackGain(float db)
    {
        PlaybackGainDb = db;
        if (_core != null) _core.PlaybackGainDb = db;
        _log.Log($"Speaker gain → {db} dB", LogLevel.Info, "SIP");
        ScheduleAudioSave();
    }

    /// <summary>
    /// The echo limiter follows the same switch; the engine is updated only if it exists.
    /// </summary>
    public void SetEchoCancellation(bool enabled)
    {
        EchoCancellationEnabled = enabled;
        ScheduleAudioSave();
        if (_core != null)
        {
            _core.EchoCancellationEnabled = enabled;
            _core.EchoLimiterEnabled = enabled;
        }
        _log.Log($"Echo cancellation → {(enabled ? "ON" : "OFF")}", LogLevel.Info, "SIP");
    }

    /// <summary>
    /// Does nothing without an engine. Any error from starting calibration is ignored, so the flag
    /// still comes down, through the result callback or the 4 s fallback.
    /// </summary>
    public async void CalibrateEchoCanceller()
    {
        var core = _core;
        if (core == null) return;
        EchoCalibrating = true;
        _log.Log("Calibrando cancelador de eco...", LogLevel.Warning, "SIP");
        try { core.StartEchoCancellerCalibration(); } catch { }
        // Si el motor no avisa del resultado, se da por terminada a los 4 s.
        await Task.Delay(4000);
        // If the callback already cleared the flag, the fallback neither logs nor changes
        // anything.
        if (EchoCalibrating)
        {
            EchoCalibrating = false;
            _log.Log("Calibración de eco completada", LogLevel.Info, "SIP");
        }
    }

    // MVVM trabaja en hilo UI; los eventos del sistema (red, energía) no lo garantizan.
    private static void OnUi(Action action)
    {
        // Runs inline when there is no application dispatcher or when already on its thread;
        // otherwise it queues the action without waiting, so an async lambda such as the resume
        // handler runs as fire-and-forget.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.BeginInvoke(action);
    }
}
