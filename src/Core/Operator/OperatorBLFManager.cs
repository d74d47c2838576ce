/*
 * Tracks busy-lamp state for a set of extensions by sending SIP "dialog" SUBSCRIBE requests
 * through the shared Linphone core and parsing the dialog-info XML in incoming NOTIFY bodies.
 * Watch compares the wanted set with the watched set, then unsubscribes removed extensions and
 * subscribes new ones. Attach must run once to hook the core listener and to resubscribe
 * everything each time registration turns on. Parsed states live in _states, keyed by the
 * extension read from the body's entity URI, and StatesChanged fires after each change.
 */
using Linphone;
using MideVio.Core.SIP;
using MideVio.Core.Storage;
using MideVio.Models.Operator;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.RegularExpressions;
using LCore = Linphone.Core;
using LEvent = Linphone.Event;
using LFactory = Linphone.Factory;

namespace MideVio.Core.Operator;

public sealed partial class OperatorBLFManager : ObservableObject
{
    /// <summary>
    /// The constructor is private, so this is the only instance.
    /// </summary>
    public static OperatorBLFManager Shared { get; } = new();

    public IReadOnlyDictionary<string, BLFState> States => _states;
    public event Action? StatesChanged;

    private readonly Dictionary<string, BLFState> _states = [];
    private readonly Dictionary<string, LEvent>   _subscriptions = [];
    private HashSet<string> _watched = [];
    private LCore? _attachedCore;
    /// <summary>
    /// Guards Attach so the PropertyChanged handler is added once only.
    /// </summary>
    private bool _attached;

    private OperatorBLFManager() { }

    private LCore? Core => SIPManager.Shared.LinphoneCore;
    private static string Domain => KeychainManager.Shared.Get(KeychainManager.Key.SipDomain) ?? "";

    public void Attach()
    {
        if (_attached) return;
        _attached = true;

        EnsureListenerAttached();

        // Captured by the closure so that only a false-to-true change triggers; repeated
        // notifications while already registered do nothing.
        var lastRegistered = SIPManager.Shared.RegistrationState.IsRegistered;
        SIPManager.Shared.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(SIPManager.RegistrationState)) return;
            var registered = SIPManager.Shared.RegistrationState.IsRegistered;
            if (registered && !lastRegistered)
            {
                EnsureListenerAttached();
                // The core may have been replaced, so the listener is moved first and every
                // watched extension gets a fresh subscription.
                ResubscribeAll();
            }
            lastRegistered = registered;
        };
    }

    /// <summary>Hook NOTIFY + subscription-state handlers on the active Core. Detach the old one's handlers
    /// if Core was replaced (across register/unregister cycles).</summary>
    private void EnsureListenerAttached()
    {
        var core = Core;
        // With no core yet this returns quietly; the next Subscribe or registration retries.
        if (core == null || ReferenceEquals(_attachedCore, core)) return;

        if (_attachedCore is { } prev)
        {
            prev.Listener.OnNotifyReceived        -= HandleNotify;
            prev.Listener.OnSubscriptionStateChanged -= HandleSubscriptionState;
        }

        core.Listener.OnNotifyReceived        += HandleNotify;
        core.Listener.OnSubscriptionStateChanged += HandleSubscriptionState;
        _attachedCore = core;
    }

    public void Watch(IEnumerable<string> extensions)
    {
        // Empty strings are dropped and duplicates collapse in the set.
        var wanted = extensions.Where(e => e.Length > 0).ToHashSet();
        foreach (var unwanted in _watched.Except(wanted).ToList()) Unsubscribe(unwanted);
        foreach (var newToWatch in wanted.Except(_watched).ToList()) Subscribe(newToWatch);
        // Kept even when Subscribe bailed out for lack of a core or domain, so ResubscribeAll
        // retries those extensions after registration.
        _watched = wanted;
    }

    public void StopAll()
    {
        // Snapshot with ToList because Unsubscribe removes keys from _subscriptions during the
        // loop.
        foreach (var ext in _subscriptions.Keys.ToList()) Unsubscribe(ext);
        _watched.Clear();
    }

    /// <summary>
    /// Null means no NOTIFY or termination has been recorded for this number.
    /// </summary>
    public PresenceState? Presence(string number)
        => _states.TryGetValue(number, out var s) ? s.Presence() : null;

    private void Subscribe(string ext)
    {
        // Returns when the extension is already subscribed, when there is no core, or when no SIP
        // domain is stored.
        if (_subscriptions.ContainsKey(ext) || Core is not { } core || Domain.Length == 0) return;
        EnsureListenerAttached();
        try
        {
            var addr = LFactory.Instance.CreateAddress($"sip:{ext}@{Domain}");
            if (addr is null) return;
            // Event package "dialog" with a 300-second expiry.
            var evt = core.CreateSubscribe(addr, "dialog", 300);
            evt.AddCustomHeader("Accept", "application/dialog-info+xml");
            evt.SendSubscribe(null);
            _subscriptions[ext] = evt;
        }
        catch { }
    }

    private void Unsubscribe(string ext)
    {
        if (_subscriptions.Remove(ext, out var evt))
            try { evt.Terminate(); } catch { }
        // StatesChanged fires only when a stored state was actually removed.
        if (_states.Remove(ext))
            StatesChanged?.Invoke();
    }

    private void ResubscribeAll()
    {
        // Entries are dropped so that Subscribe's ContainsKey check does not skip them.
        _subscriptions.Clear();
        foreach (var ext in _watched) Subscribe(ext);
    }

    private void HandleNotify(LCore core, LEvent ev, string notifiedEvent, Content? body)
    {
        var xml = body?.Utf8Text;
        if (string.IsNullOrEmpty(xml)) return;

        // The key comes from the XML entity attribute, not from the event handle.
        var extension = ParseEntityExtension(xml);
        if (extension is null) return;

        _states[extension] = ParseDialogState(xml);
        StatesChanged?.Invoke();
    }

    private void HandleSubscriptionState(LCore core, LEvent ev, SubscriptionState state)
    {
        if (state is SubscriptionState.Terminated or SubscriptionState.Error)
        {
            // Reverse lookup by reference; an event not in the map yields a null key and is
            // ignored.
            var extension = _subscriptions.FirstOrDefault(kv => ReferenceEquals(kv.Value, ev)).Key;
            if (extension != null)
            {
                _states[extension] = BLFState.Offline;
                StatesChanged?.Invoke();
            }
        }
    }

    private static string? ParseEntityExtension(string xml)
    {
        var match = EntityRegex().Match(xml);
        return match.Success ? match.Groups[1].Value : null;
    }

    private static BLFState ParseDialogState(string xml)
    {
        // Lowercased so the regex and the literal checks match regardless of case.
        var lower = xml.ToLowerInvariant();
        var statuses = StateRegex().Matches(lower).Select(m => m.Groups[1].Value).ToList();

        // Early outranks confirmed: a body with one early and one confirmed dialog gives Ringing.
        if (statuses.Contains("early"))     return BLFState.Ringing;
        if (statuses.Contains("confirmed"))
        {
            // Hold is detected anywhere in the body, either as a quoted "hold" value or as element
            // text.
            if (lower.Contains("\"hold\"") || lower.Contains(">hold<")) return BLFState.Held;
            return BLFState.Talking;
        }
        // No state elements at all counts as Idle; states that are only other words, such as
        // "proceeding", give Unknown.
        if (statuses.Contains("terminated") || statuses.Count == 0) return BLFState.Idle;
        return BLFState.Unknown;
    }

    /// <summary>
    /// Captures the user part of the entity URI, so entity="sip:201@host" yields 201.
    /// </summary>
    [GeneratedRegex(@"entity\s*=\s*""sip:([^@""]+)@")]
    private static partial Regex EntityRegex();

    /// <summary>
    /// Captures the single lowercase word inside a state element, with attributes allowed on the
    /// opening tag.
    /// </summary>
    [GeneratedRegex(@"<state[^>]*>\s*([a-z]+)\s*</state>")]
    private static partial Regex StateRegex();
}
