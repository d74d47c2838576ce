using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MideVio.Core.Extensions;
using MideVio.Core.Network;
using MideVio.Core.Operator;
using MideVio.Core.Storage;
using MideVio.Models;

namespace MideVio.Features.Calls;

/// <summary>
/// ViewModel for the Llamadas tab: the call history of this line from the backend,
/// merged with the calls logged locally. Calls are named through the contact list
/// and the operator directory.
/// </summary>
public sealed partial class CallViewModel : ObservableObject
{
    /// <summary>Raised when this device just registered a call of its own.</summary>
    public static event Action? CallRegistered;

    [ObservableProperty] private List<CallRecord> _callHistory = new();
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _error;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FilteredCalls))]
    private CallFilterOption _selectedFilter = CallFilterOption.All;

    /// <summary>
    /// The filtered list is derived from CallHistory, so it is notified whenever CallHistory is
    /// replaced. Mutating the list in place would not notify.
    /// </summary>
    partial void OnCallHistoryChanged(List<CallRecord> value) => OnPropertyChanged(nameof(FilteredCalls));

    private readonly APIClient _api = APIClient.Shared;
    private readonly ContactMatcher _contactMatcher = ContactMatcher.Shared;
    private CancellationTokenSource? _refreshCts;
    private HashSet<int> _deletedIds = new();

    // Local call store — keeps calls this device handled, persisted to disk.
    // These shared statics make it process-wide.
    private static List<CallRecord> _localCalls = new();
    private static bool _loaded;
    private static int _nextLocalId = -1;
    private static readonly System.Text.Json.JsonSerializerOptions LocalJson =
        new(Json.Options);
    private static string StoragePath =>
        Path.Combine(AppPaths.DataDir, "call_history.json");
    private static string DeletedIdsPath =>
        Path.Combine(AppPaths.DataDir, "deleted_call_ids.json");

    public static readonly CallFilterOption[] FilterOptions =
    {
        CallFilterOption.All, CallFilterOption.Inbound, CallFilterOption.Outbound, CallFilterOption.Missed,
    };

    // Last server copy of this line's calls, shared process-wide.
    private static List<CallRecord> _serverCalls = new();
    private static DateTime _serverFetchedAt = DateTime.MinValue;

    public enum CallFilterOption
    {
        All,
        Inbound,
        Outbound,
        Missed,
    }

    /// <summary>Restore persisted local calls — first time only.</summary>
    public static void LoadFromDisk()
    {
        // The flag is set before reading, so a corrupt or unreadable file is attempted only once
        // per process, and the store then starts empty.
        if (_loaded) return;
        _loaded = true;
        try
        {
            if (File.Exists(StoragePath))
            {
                var json = File.ReadAllText(StoragePath);
                _localCalls = System.Text.Json.JsonSerializer
                    .Deserialize<List<CallRecord>>(json, LocalJson) ?? new();
            }
        }
        catch { _localCalls = new(); }

        // Deleted IDs may include local ones; start below the lowest of them
        // so a local call can never reuse one.
        int floor = 0;
        try
        {
            if (File.Exists(DeletedIdsPath))
            {
                var deleted = System.Text.Json.JsonSerializer
                    .Deserialize<HashSet<int>>(File.ReadAllText(DeletedIdsPath), (System.Text.Json.JsonSerializerOptions?)null);
                // Only deleted IDs below zero lower the floor. Server IDs are positive, so they
                // are clamped to zero by Math.Min.
                if (deleted != null && deleted.Count > 0) floor = Math.Min(0, deleted.Min());
            }
        }
        catch { }
        // Local IDs are negative and count down, so they cannot collide with server IDs. The next
        // one starts one below the lowest of the stored local IDs, the deleted IDs and zero.
        // Example: local IDs -1 and -4 with deleted ID -7 give a start of -8. With nothing stored,
        // it starts at -1.
        _nextLocalId = Math.Min(_localCalls.Count > 0 ? Math.Min(0, _localCalls.Min(c => c.Id)) : 0, floor) - 1;
    }

    /// <summary>Persist local calls to disk.</summary>
    public static void SaveToDisk()
    {
        try { File.WriteAllText(StoragePath, System.Text.Json.JsonSerializer.Serialize(_localCalls, LocalJson)); }
        catch { }
    }

    private void LoadDeletedIds()
    {
        try
        {
            if (File.Exists(DeletedIdsPath))
            {
                var json = File.ReadAllText(DeletedIdsPath);
                _deletedIds = System.Text.Json.JsonSerializer
                    .Deserialize<HashSet<int>>(json, (System.Text.Json.JsonSerializerOptions?)null) ?? new();
            }
        }
        catch { }
    }

    private void SaveDeletedIds()
    {
        try { File.WriteAllText(DeletedIdsPath, System.Text.Json.JsonSerializer.Serialize(_deletedIds, (System.Text.Json.JsonSerializerOptions?)null)); }
        catch { }
    }

    public static string FilterLabel(CallFilterOption f) => f switch
    {
        CallFilterOption.All => "Todas",
        CallFilterOption.Inbound => "Entrantes",
        CallFilterOption.Outbound => "Salientes",
        _ => "Perdidas",
    };

    public List<CallRecord> FilteredCalls => SelectedFilter switch
    {
        CallFilterOption.Inbound => CallHistory.Where(c => c.Direction == CallDirection.Inbound).ToList(),
        CallFilterOption.Outbound => CallHistory.Where(c => c.Direction == CallDirection.Outbound).ToList(),
        CallFilterOption.Missed => CallHistory.Where(c => c.Status == CallStatus.Missed).ToList(),
        _ => CallHistory,
    };

    /// <summary>
    /// The name to show for a call: the contact directory first, then the operator
    /// directory, then whatever the call itself carried.
    /// </summary>
    public string? ResolvedName(CallRecord call)
    {
        // A contact name takes precedence over the operator directory. An empty directory name
        // falls through to the name carried by the call.
        var contact = _contactMatcher.ResolvedName(call.DisplayNumber);
        if (contact != null) return contact;

        var directory = OperatorService.Shared.Ext(call.DisplayNumber)?.Name;
        if (!string.IsNullOrEmpty(directory)) return directory;

        return call.DisplayName;
    }

    // ── Server history ────────────────────────────────────────

    public async Task LoadCallHistory()
    {
        await LoadCallHistory(false);
    }

    private async Task LoadCallHistory(bool forceServer)
    {
        LoadFromDisk();
        LoadDeletedIds();
        IsLoading = true;
        Error = null;

        // Demo mode skips the per-line server cache and the dedupe merge. The demo list is
        // concatenated with local calls directly.
        if (Core.Network.DemoMode.Shared.IsActive)
        {
            await LoadDemoHistory();
            IsLoading = false;
            return;
        }

        // Auto-refresh runs every 10 seconds, but the server is queried only when the cached copy
        // is at least ServerRefreshInterval old. Local calls and deletions still show on every
        // pass.
        if (forceServer || DateTime.UtcNow - _serverFetchedAt >= ServerRefreshInterval)
        {
            await FetchServerHistory();
        }

        // Merge server history with local calls, deduping by direction/num/time.
        var merged = new List<CallRecord>(_serverCalls);
        foreach (var local in _localCalls)
        {
            // A local call is dropped when the server already holds a matching record. The server
            // copy wins, and its ID is the one that deletion tracks.
            if (!_serverCalls.Any(s => SameCall(s, local)))
                merged.Add(local);
        }

        // Deleted IDs are applied after merging, so they hide server and local records alike.
        // Newest calls come first.
        CallHistory = merged.Where(c => !_deletedIds.Contains(c.Id)).OrderByDescending(c => c.StartTime).ToList();
        await RefreshContactMatcher();
        IsLoading = false;
    }

    private const int ServerHistoryLimit = 100;

    /// <summary>
    /// Pull the calls of this device's own line from the server, expressed
    /// relative to that line.
    /// </summary>
    private async Task FetchServerHistory()
    {
        var own = OwnExtension();
        if (own == null)
        {
            // With no usable line, an empty history is cached for the full interval, so no request
            // is made.
            _serverCalls = new List<CallRecord>();
            _serverFetchedAt = DateTime.UtcNow;
            return;
        }

        try
        {
            var response = await _api.Get<APIResponse<List<CallRecord>>>(
                APIEndpoint.OperatorExtensionCalls(own, ServerHistoryLimit));
            _serverCalls = (response.Data ?? new()).Select(c => RelativeTo(c, own)).ToList();
            _serverFetchedAt = DateTime.UtcNow;
        }
        catch (APIError e) when (e.StatusCode == 403)
        {
            // An account without extension access has no call history of its own.
            _serverCalls = new List<CallRecord>();
            // The fetch time is still stamped, so the empty result is cached for the full interval
            // like a successful one.
            _serverFetchedAt = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            // A failed fetch keeps the last good copy, and a shorter back-off so the
            // tab does not hammer a server that is struggling.
            _serverFetchedAt = DateTime.UtcNow - ServerRefreshInterval + ServerRetryAfterError;
        }
    }

    private static TimeSpan ServerRefreshInterval => TimeSpan.FromMinutes(5);
    private static TimeSpan ServerRetryAfterError => TimeSpan.FromSeconds(30);

    private async Task LoadDemoHistory()
    {
        try
        {
            var response = await _api.Get<APIResponse<List<CallRecord>>>(APIEndpoint.CallHistory);
            CallHistory = (response.Data ?? new()).Concat(_localCalls)
                .Where(c => !_deletedIds.Contains(c.Id))
                .OrderByDescending(c => c.StartTime).ToList();
            await RefreshContactMatcher();
        }
        catch (Exception ex)
        {
            // When the demo fetch fails, the tab still shows local calls.
            CallHistory = _localCalls.Where(c => !_deletedIds.Contains(c.Id)).OrderByDescending(c => c.StartTime).ToList();
            Error = ex.Message;
        }
    }

    /// <summary>
    /// This device's own line as digits, or null when the main SIP username holds
    /// fewer than five digits.
    /// </summary>
    private static string? OwnExtension()
    {
        var digits = new string(
            (KeychainManager.Shared.Get(KeychainManager.Key.SipUsername) ?? "")
                .Where(char.IsDigit).ToArray());
        // Fewer than five digits yields null, and no server history is fetched.
        return digits.Length >= 5 ? digits : null;
    }

    /// <summary>
    /// Re-express a call in terms of this line: an internal call is outbound when this
    /// line was the caller and inbound otherwise.
    /// </summary>
    private static CallRecord RelativeTo(CallRecord c, string own) =>
        c.Direction == CallDirection.Internal
            ? c with { Direction = SameNumber(c.CallerNumber, own) ? CallDirection.Outbound : CallDirection.Inbound }
            : c;

    /// <summary>Two records are the same call when their direction, number and start time agree.</summary>
    private static bool SameCall(CallRecord server, CallRecord local) =>
        server.Direction == local.Direction
        && Math.Abs((server.StartTime - local.StartTime).TotalSeconds) <= 120
        && SameNumber(server.DisplayNumber, local.DisplayNumber);

    private static bool SameNumber(string? a, string? b)
    {
        var da = new string((a ?? "").Where(char.IsDigit).ToArray());
        var db = new string((b ?? "").Where(char.IsDigit).ToArray());
        // Numbers with fewer than three digits never match, so very short strings cannot match by
        // suffix. Otherwise the shorter number must be a suffix of the longer one. Example: "+34
        // 600 123 456" matches "600123456".
        if (da.Length < 3 || db.Length < 3) return false;
        return da.Length >= db.Length ? da.EndsWith(db, StringComparison.Ordinal) : db.EndsWith(da, StringComparison.Ordinal);
    }

    public async void StartAutoRefresh()
    {
        // Stopping first means only one loop runs at a time. The local cts is checked rather than
        // the field, so a restarted loop does not keep the old one alive.
        StopAutoRefresh();
        var cts = new CancellationTokenSource();
        _refreshCts = cts;
        try
        {
            while (!cts.IsCancellationRequested)
            {
                // The delay comes before the first load, so the caller loads the history itself on
                // start.
                await Task.Delay(TimeSpan.FromSeconds(10), cts.Token);
                await LoadCallHistory();
            }
        }
        catch (TaskCanceledException) { }
    }

    public void StopAutoRefresh()
    {
        _refreshCts?.Cancel();
        _refreshCts = null;
    }

    public async void RefreshNow() => await LoadCallHistory(true);

    // Returns a delegate that undoes the deletion.
    public Action DeleteCall(CallRecord call)
    {
        // This is recorded before removal, so undo only puts a call back into the local store if
        // it was there.
        var removedFromDisk = _localCalls.Any(c => c.Id == call.Id);
        // The ID is remembered even for server calls, so they stay hidden across refreshes and
        // restarts.
        _deletedIds.Add(call.Id);
        CallHistory = CallHistory.Where(c => c.Id != call.Id).ToList();
        _localCalls.RemoveAll(c => c.Id == call.Id);
        SaveToDisk();
        SaveDeletedIds();

        return () =>
        {
            _deletedIds.Remove(call.Id);
            // The checks prevent duplicates if undo runs twice or a refresh already restored the
            // call.
            if (removedFromDisk && !_localCalls.Any(c => c.Id == call.Id))
                _localCalls.Add(call);
            if (!CallHistory.Any(c => c.Id == call.Id))
                CallHistory = CallHistory.Append(call).OrderByDescending(c => c.StartTime).ToList();
            SaveToDisk();
            SaveDeletedIds();
        };
    }

    public Action ClearAll()
    {
        // Snapshots are taken before clearing, and undo restores from them.
        var history = CallHistory.ToList();
        var locals = _localCalls.ToList();
        // Only IDs that were not already deleted are recorded, so undo does not revive calls
        // removed earlier.
        var newlyDeleted = history.Select(c => c.Id).Where(id => !_deletedIds.Contains(id)).ToList();
        foreach (var id in newlyDeleted) _deletedIds.Add(id);
        CallHistory = new();
        _localCalls.Clear();
        SaveToDisk();
        SaveDeletedIds();

        return () =>
        {
            foreach (var id in newlyDeleted) _deletedIds.Remove(id);
            foreach (var c in locals)
                if (!_localCalls.Any(x => x.Id == c.Id)) _localCalls.Add(c);
            // Entries from the snapshot are added only when no current entry shares their ID, so
            // calls that appeared after clearing are kept without doubling.
            CallHistory = CallHistory.Concat(history.Where(h => CallHistory.All(g => g.Id != h.Id)))
                .OrderByDescending(c => c.StartTime).ToList();
            SaveToDisk();
            SaveDeletedIds();
        };
    }

    // ── Local call logging ────────────────────────────────────

    /// <summary>Register a call this device handled locally; keeps the newest 500.</summary>
    public static void RegisterLocalCall(string number, string name,
        CallDirection direction, CallStatus status,
        DateTime start, int? duration)
    {
        LoadFromDisk();
        var own = KeychainManager.Shared.Get(KeychainManager.Key.SipUsername) ?? "";
        var call = new CallRecord
        {
            Id = _nextLocalId,
            TenantId = 0,
            ExtensionId = null,
            CallerNumber = direction == CallDirection.Inbound ? number : own,
            CallerName = direction == CallDirection.Inbound ? name : null,
            CalleeNumber = direction == CallDirection.Outbound ? number : own,
            CalleeName = direction == CallDirection.Outbound ? name : null,
            Direction = direction,
            Status = status,
            StartTime = start,
            EndTime = DateTime.Now,
            Duration = duration
        };
        // The ID is decremented after use, so every local call gets a new negative ID.
        _nextLocalId--;
        _localCalls.Add(call);
        // The oldest entries sit at the front, since calls are appended, so trimming from index 0
        // keeps the newest 500.
        if (_localCalls.Count > 500)
            _localCalls.RemoveRange(0, _localCalls.Count - 500);
        SaveToDisk();
        // The event is static, so every instance is notified, along with any other listener in the
        // process.
        CallRegistered?.Invoke();
    }

    private async Task RefreshContactMatcher()
    {
        try
        {
            var response = await _api.Get<APIResponse<List<Contact>>>(APIEndpoint.Contacts);
            await _contactMatcher.RefreshIfNeeded(response.Data ?? new());
        }
        catch
        {
            // If the contacts fetch fails, the matcher is still refreshed, with an empty list.
            await _contactMatcher.RefreshIfNeeded(new());
        }
    }
}
