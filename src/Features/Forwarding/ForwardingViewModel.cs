/*
 * Holds a SIP extension's call forwarding rules and do-not-disturb flag, loading them from the
 * bridge status endpoint and writing the whole set back through the bridge save endpoint. Load
 * fills the observable state and falls back to four disabled default rules when no SIP user is
 * stored, the request fails or the server returns no rules. SetDND, SetRuleEnabled and UpdateRule
 * change that state in place and each schedule a delayed save. Calls made within 400 ms of each
 * other cancel the earlier wait, so only the last one posts. Save results appear as a status
 * message that clears itself after three seconds.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using MideVio.Core.Network;
using MideVio.Core.Storage;
using MideVio.Models;

namespace MideVio.Features.Forwarding;

/// <summary>ViewModel de desvíos e "No molestar". Los desvíos se guardan directamente en VoIPNow (bridge); no hay almacenamiento local.</summary>
public sealed partial class ForwardingViewModel : ObservableObject
{
    private readonly APIClient _api = APIClient.Shared;

    [ObservableProperty] private int?  _extensionId;
    [ObservableProperty] private string _extensionName   = "";
    [ObservableProperty] private string _extensionNumber = "";
    [ObservableProperty] private List<ForwardingRule> _rules = [];
    [ObservableProperty] private bool   _dndEnabled;
    [ObservableProperty] private bool   _isLoading;
    [ObservableProperty] private Status? _statusMessage;

    /// <summary>
    /// Token source of the pending delayed save, replaced on every change so that the previous wait
    /// can be cancelled.
    /// </summary>
    private CancellationTokenSource? _saveCts;

    /// <summary>
    /// Read from the keychain on every access; a missing entry becomes an empty string, which Load
    /// and SaveToVoipnow treat as no provisioned extension.
    /// </summary>
    private static string SipUsername => KeychainManager.Shared.Get(KeychainManager.Key.SipUsername) ?? "";

    /// <summary>Carga los desvíos actuales de la extensión SIP desde VoIPNow.</summary>
    public async Task Load()
    {
        IsLoading = true;
        StatusMessage = null;

        if (SipUsername.Length == 0)
        {
            StatusMessage = new Status("No hay extensión SIP provisionada", true);
            Rules = BuildDefaults();
            IsLoading = false;
            return;
        }

        try
        {
            var res = await _api.Get<APIResponse<BridgeStatusData>>(APIEndpoint.BridgeStatus(SipUsername));
            var data = res.Data;
            // With data, the extension number, name and DND flag are replaced; without it only the
            // rules are reset and the earlier extension fields stay as they were.
            if (data != null)
            {
                ExtensionNumber = data.ExtensionNumber;
                ExtensionName = data.ExtensionName;
                DndEnabled = data.Dnd;
                // An empty server list is swapped for the defaults so the editor still has rule
                // types to show.
                Rules = data.Rules.Count == 0 ? BuildDefaults() : data.Rules;
            }
            else
            {
                Rules = BuildDefaults();
            }
        }
        catch (Exception)
        {
            // Any exception from the request ends here and is not rethrown, so IsLoading is still
            // reset below.
            StatusMessage = new Status("Error cargando configuración", true);
            Rules = BuildDefaults();
        }

        IsLoading = false;
    }

    public void SetDND(bool value) { DndEnabled = value; PersistToVoipnow(); }

    public void SetRuleEnabled(ForwardingType ruleType, bool enabled)
    {
        // Only the first rule of the type is changed; an unknown type returns without scheduling a
        // save.
        var rule = Rules.FirstOrDefault(r => r.Type == ruleType);
        if (rule is null) return;
        rule.Enabled = enabled;
        // The rule is mutated in place and the list reference does not change, so the Rules
        // notification is raised by hand for bindings to refresh.
        OnPropertyChanged(nameof(Rules));
        PersistToVoipnow();
    }

    public void UpdateRule(ForwardingType ruleType, string destination, int? timeout)
    {
        var rule = Rules.FirstOrDefault(r => r.Type == ruleType);
        if (rule is null) return;
        rule.Destination = destination;
        // A null timeout keeps the rule's existing value rather than clearing it.
        if (timeout is { } t) rule.Timeout = t;
        OnPropertyChanged(nameof(Rules));
        PersistToVoipnow();
    }

    /// <summary>Cada cambio de desvío o estado de No molestar se refleja inmediatamente en VoIPNow, con un pequeño retardo para agrupar cambios seguidos.</summary>
    private async void PersistToVoipnow()
    {
        // Cancelling the previous source makes its Task.Delay throw TaskCanceledException, so that
        // call returns without saving. Example: RuleEditorSheet.Apply calls SetRuleEnabled then
        // UpdateRule back to back, the first wait is cancelled, and one POST carries both changes.
        _saveCts?.Cancel();
        var cts = new CancellationTokenSource();
        _saveCts = cts;
        try { await Task.Delay(400, cts.Token); } catch (TaskCanceledException) { return; }
        await SaveToVoipnow();
    }

    /// <summary>Guarda todos los desvíos (y DND) directamente en la extensión SIP.</summary>
    private async Task SaveToVoipnow()
    {
        // Without a SIP user nothing is sent and no status is shown.
        if (SipUsername.Length == 0) return;

        // The body carries dnd plus every rule, so each save sends the full set, not only the rule
        // that changed.
        var body = new Dictionary<string, object?>
        {
            ["dnd"]   = DndEnabled,
            ["rules"] = Rules.Select(rule =>
            {
                var entry = new Dictionary<string, object?>
                {
                    ["type"]        = TolerantEnumConverter<ForwardingType>.ApiValue(rule.Type),
                    ["destination"] = rule.Destination,
                    ["enabled"]     = rule.Enabled,
                };
                // The timeout key is left out for rules whose Timeout is null, which in the
                // defaults is every type except NoAnswer.
                if (rule.Timeout is { } t) entry["timeout"] = t;
                return entry;
            }).ToList(),
        };

        try
        {
            await _api.Post<APIResponse<JsonElement>>(APIEndpoint.BridgeSaveAll(SipUsername), body);
            ShowStatus("Desvíos guardados en la centralita", false);
        }
        catch (Exception error)
        {
            ShowStatus($"No se pudieron guardar los desvíos: {APIError.Friendly(error)}", true);
        }
    }

    private async void ShowStatus(string text, bool isError)
    {
        var status = new Status(text, isError);
        StatusMessage = status;
        await Task.Delay(3000);
        // Only clears the status it set, so a newer status shown during the 3 second wait, even
        // with the same text, is left in place.
        if (ReferenceEquals(StatusMessage, status)) StatusMessage = null;
    }

    /// <summary>
    /// Four disabled rules with empty destinations; only NoAnswer gets a 20 second timeout.
    /// </summary>
    private static List<ForwardingRule> BuildDefaults() =>
        new[] { ForwardingType.Always, ForwardingType.Busy, ForwardingType.NoAnswer, ForwardingType.Unavailable }
            .Select(type => new ForwardingRule
            {
                Type        = type,
                Destination = "",
                Enabled     = false,
                Timeout     = type == ForwardingType.NoAnswer ? 20 : (int?)null
            }).ToList();

    public sealed record Status(string Text, bool IsError);
}
