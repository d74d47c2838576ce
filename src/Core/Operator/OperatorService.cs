using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using MideVio.Core.Network;
using MideVio.Core.SIP;
using MideVio.Core.Storage;
using MideVio.Models;
using MideVio.Models.Operator;

namespace MideVio.Core.Operator;

// Source of truth for the live supervision panel (extension grid, live calls, queues, composite
// actions). Polls the operator panel endpoint, keeps the previous snapshot on errors, and falls
// back to a one-shot token refresh on 401. Actions are composite: they originate through the
// operator's own extension so the first leg is always announced on the operator's phone.
public sealed partial class OperatorService : ObservableObject
{
    /// <summary>
    /// Single shared instance; the constructor is private.
    /// </summary>
    public static OperatorService Shared { get; } = new();

    [ObservableProperty] private List<OperatorExtensionDTO> _extensions = new();
    [ObservableProperty] private List<ParkedCall> _parked = new();
    [ObservableProperty] private List<QueueStatus> _queues = new();
    [ObservableProperty] private bool _isOnline;
    [ObservableProperty] private bool _hasLoadedOnce;
    [ObservableProperty] private DateTime? _lastUpdated;
    [ObservableProperty] private string _lastError;

    // Fired after every poll so non-MVVM consumers can re-render without subscribing to
    // PropertyChanged on every list swap.
    public event Action SnapshotUpdated;

    private readonly APIClient _api = APIClient.Shared;
    private CancellationTokenSource _pollCts;
    private double _pollInterval = 1.5;
    private int _consecutiveFailures;
    private bool _lastFailureWasAuth;

    private OperatorService() { }

    // MARK: Lookups

    public OperatorExtensionDTO Ext(string number) =>
        Extensions.FirstOrDefault(e => e.Number == number);

    // accepts a full number or, like a physical phone, just the short one
    public OperatorExtensionDTO Lookup(string dialed)
    {
        var exact = Ext(dialed);
        if (exact != null) return exact;
        // Short-number matching only applies to 1–5 all-digit input; longer or non-numeric text
        // must match a full number exactly.
        if (dialed.Length is > 0 and <= 5 && dialed.All(char.IsDigit))
            return Extensions.FirstOrDefault(e => e.ShortNumber == dialed);
        return null;
    }

    public string DisplayName(string number)
    {
        var ext = Lookup(number);
        // For example, "Ana" with short number 1001 shows as "Ana (1001)"; unknown numbers or
        // empty names fall back to the raw number.
        return !string.IsNullOrEmpty(ext?.Name) ? $"{ext.Name} ({ext.ShortNumber})" : number;
    }

    public List<OperatorExtensionDTO> UserExtensions =>
        Extensions.Where(e => e.Type == ExtensionType.User).ToList();

    // the operator's own 4-digit short extension, used as the first leg of composite actions so
    // the transfer/park/retrieve plays on their phone, never the customer's
    public string OperatorNumber
    {
        get
        {
            var keychain = KeychainManager.Shared;
            var own = keychain.Get(KeychainManager.Key.SipExtensionShort);
            if (!string.IsNullOrEmpty(own)) return own;
            // With no stored short extension, this keeps the last four digits of the SIP username,
            // so "user-5551234" gives "1234"; four or fewer digits are kept whole, and a missing
            // username gives an empty string.
            var digits = new string((keychain.Get(KeychainManager.Key.SipUsername) ?? "").Where(char.IsDigit).ToArray());
            return digits.Length <= 4 ? digits : digits[^4..];
        }
    }

    public int Count(PresenceState state) => UserExtensions.Count(e => e.EffectivePresence == state);

    // MARK: Polling

    private static TimeSpan MaxBackoffAuth => TimeSpan.FromSeconds(60);
    private static TimeSpan MaxBackoffTransient => TimeSpan.FromSeconds(8);

    public async void Start(double interval = 1.5)
    {
        _pollInterval = interval;
        OperatorBLFManager.Shared.Attach();
        // already polling: the interval is applied on the next tick
        if (_pollCts != null) return;
        var cts = new CancellationTokenSource();
        _pollCts = cts;
        try
        {
            await Refresh();
            // Checks the local token source, not the field, so a Start after a Stop starts a fresh
            // loop while the old one ends on its own token.
            while (!cts.IsCancellationRequested)
            {
                // Cancelling during the delay throws TaskCanceledException, which ends the loop
                // quietly; a Refresh already in flight still completes.
                await Task.Delay(NextPollDelay(), cts.Token);
                await Refresh();
            }
        }
        catch (TaskCanceledException) { }
    }

    // Exponential backoff on consecutive failures, capped harder for auth so a 401 loop
    // doesn't hammer the server. Resets on the next successful poll.
    private TimeSpan NextPollDelay()
    {
        // No failures means the plain interval, so a successful poll after errors drops straight
        // back to the normal pace.
        if (_consecutiveFailures == 0) return TimeSpan.FromSeconds(_pollInterval);
        // The exponent is clamped at 10 so the multiplier stays at most 1024; with the default 1.5
        // s interval, failures give 3, 6, 8, 8… seconds under the transient cap, or 3, 6, 12, 24,
        // 48, 60 under the auth cap.
        var multiplier = Math.Pow(2, Math.Min(_consecutiveFailures, 10));
        var cap = _lastFailureWasAuth ? MaxBackoffAuth : MaxBackoffTransient;
        return TimeSpan.FromSeconds(Math.Min(_pollInterval * multiplier, cap.TotalSeconds));
    }

    public void Stop()
    {
        _pollCts?.Cancel();
        _pollCts = null;
        OperatorBLFManager.Shared.StopAll();
    }

    public async Task Refresh()
    {
        try
        {
            var snapshot = (await _api.Get<APIResponse<OperatorPanelSnapshot>>(APIEndpoint.OperatorPanel)).Data;
            if (snapshot != null)
            {
                Extensions = snapshot.Extensions;
                Parked = snapshot.Parked;
                Queues = snapshot.Queues;
                OperatorBLFManager.Shared.Watch(snapshot.Extensions.Select(e => e.Number));
            }
            // A response with no data still counts as success: the failure count resets and the
            // lists keep their previous contents.
            _consecutiveFailures = 0;
            IsOnline = true;
            LastError = null;
            LastUpdated = DateTime.Now;
        }
        catch (APIError e) when (e.Kind == APIErrorKind.Unauthorized)
        {
            // our token is ours to refresh: re-provision once on the first 401, then back off
            _consecutiveFailures++;
            _lastFailureWasAuth = true;
            IsOnline = false;
            LastError = e.Message;
            // Only the first consecutive 401 re-provisions; later ones just wait longer, so a
            // rejected refresh cannot turn into a refresh loop.
            if (_consecutiveFailures == 1) await ProvisioningManager.Shared.RefreshAuthToken();
        }
        catch (Exception e)
        {
            _consecutiveFailures++;
            // A 403 from a server error also counts as auth for the backoff cap, but it does not
            // trigger a token refresh.
            _lastFailureWasAuth = e is APIError api && api.StatusCode == 403;
            IsOnline = false;
            LastError = e.Message;
        }
        // Set on failures too, so the panel can stop showing its first-load state even when the
        // first poll fails.
        HasLoadedOnce = true;
        SnapshotUpdated?.Invoke();
    }

    public async Task<List<CallRecord>> History(string number)
    {
        try
        {
            var response = await _api.Get<APIResponse<List<CallRecord>>>(
                APIEndpoint.OperatorExtensionCalls(number));
            // The newest calls come first; any failure returns an empty list instead of an error.
            return (response.Data ?? new List<CallRecord>())
                .OrderByDescending(c => c.StartTime).ToList();
        }
        catch { return new List<CallRecord>(); }
    }

    private async Task<bool> Post(APIEndpoint endpoint, Dictionary<string, object> body,
        string what, string done, Func<Task> undo = null)
    {
        // Every action carries the operator's number, overwriting any "operator" key the caller
        // put in the body.
        body["operator"] = OperatorNumber;
        try
        {
            var response = await _api.Request<APIResponse<OperatorActionResult>>(endpoint, body);
            // the backend may answer 200 + success:false
            if (response != null && !response.Success)
                throw APIError.Server(200, response.Error ?? response.Message);
            if (undo != null)
                Components.Notices.Success(done, "Deshacer", () => undo());
            else
                Components.Notices.Success(done);
            // Refreshes right after a successful action so the grid reflects it without waiting
            // for the next tick.
            await Refresh();
            return true;
        }
        catch (Exception e)
        {
            LastError = e.Message;
            ActivityLogManager.Shared.Log($"No se pudo {what}: {e.Message}", LogLevel.Error, "OPERATOR");
            Components.Notices.Error($"No se pudo {what}: {APIError.Friendly(e)}");
            return false;
        }
    }

    private string Who(string number) => DisplayName(number);

    // MARK: Mutations

    public Task Hangup(LiveCall call) =>
        Post(APIEndpoint.OperatorHangup, new() { ["call_id"] = call.Id },
            "colgar la llamada", "Llamada colgada");

    public Task Hold(LiveCall call) =>
        Post(APIEndpoint.OperatorHold, new() { ["call_id"] = call.Id },
            "retener la llamada", "Llamada retenida", () => Resume(call));

    public Task Resume(LiveCall call) =>
        Post(APIEndpoint.OperatorResume, new() { ["call_id"] = call.Id },
            "reanudar la llamada", "Llamada reanudada", () => Hold(call));

    public Task Park(LiveCall call) => Park(call.Id);

    public Task Transfer(string callId, string number, TransferType type = TransferType.Blind) =>
        Post(APIEndpoint.OperatorTransfer, new()
        {
            ["call_id"] = callId, ["to"] = number, ["type"] = type.Raw()
        }, "transferir la llamada", $"Llamada transferida a {Who(number)}");

    public Task Park(string callId) =>
        Post(APIEndpoint.OperatorPark, new() { ["call_id"] = callId },
            "aparcar la llamada", "Llamada aparcada");

    // number == null → recupera en el teléfono del supervisor; in that case we don't lead with a
    // "Llamada recuperada en {your own number}" toast because the phone rings momentarily after.
    public Task Retrieve(ParkedCall parked, string number = null)
    {
        return Post(APIEndpoint.OperatorRetrievePark, new()
        {
            ["park_id"] = parked.Id, ["extension"] = number ?? OperatorNumber
        }, "recuperar la llamada aparcada",
            number == null ? "Llamada recuperada: sonará en tu teléfono" : $"Llamada recuperada en {Who(number)}");
    }

    public Task Transfer(LiveCall call, string number, TransferType type = TransferType.Blind) =>
        Transfer(call.Id, number, type);

    public Task Pickup(string target) =>
        Post(APIEndpoint.OperatorPickup, new() { ["target"] = target },
            "capturar la llamada", $"Llamada de {Who(target)} capturada: sonará en tu teléfono");

    public Task SetDND(string number, bool on) =>
        Post(APIEndpoint.OperatorSetDND, new() { ["number"] = number, ["dnd"] = on },
            "cambiar «No molestar»",
            on ? $"«No molestar» activado en {Who(number)}" : $"«No molestar» desactivado en {Who(number)}",
            undo: () => SetDND(number, !on));

    // The operator's phone rings first, then `to`.
    public Task Originate(string to, string from = null) =>
        Post(APIEndpoint.OperatorOriginate, new() { ["to"] = to, ["from"] = from ?? OperatorNumber },
            "llamar", $"Llamando a {Who(to)}: primero sonará tu teléfono");

    public Task Monitor(string target, SupervisorMode mode)
    {
        var msg = mode switch
        {
            SupervisorMode.Listen => $"Escuchando a {Who(target)}: contesta tu teléfono",
            SupervisorMode.Whisper => $"Susurrando a {Who(target)}: contesta tu teléfono",
            _ => $"Entrando en la llamada de {Who(target)}: contesta tu teléfono",
        };
        return Post(APIEndpoint.OperatorMonitor, new()
        {
            ["target"] = target, ["mode"] = mode.Raw()
        }, "supervisar la llamada", msg);
    }

    public Task QueueAgent(string queue, string agent, string action)
    {
        var msg = action switch
        {
            "pause" => $"{Who(agent)} en pausa",
            "unpause" => $"{Who(agent)} vuelve a atender",
            _ => $"Agente {Who(agent)}: {action}",
        };
        return Post(APIEndpoint.OperatorQueueAgent, new()
        {
            ["queue"] = queue, ["agent"] = agent, ["action"] = action
        }, "cambiar el estado del agente", msg);
    }

    // Real-time AI read of a live call. All failures swallowed silently.
    public async Task<CopilotSuggestion> Copilot(string callId)
    {
        try
        {
            var response = await _api.Get<APIResponse<CopilotSuggestion>>(
                APIEndpoint.OperatorCopilot(callId));
            // Returns null both when there is no suggestion and when the call fails.
            return response.Data;
        }
        catch { return null; }
    }
}
