/*
 * Loads the PBX settings of the provisioned SIP extension and saves them back one section at a
 * time. LoadSettings reads the SIP username from the keychain, looks up the extension by that
 * number, then fetches its settings by the extension's Id and copies them into flat bindable
 * properties through PopulateFromSettings. Each Save method needs Extension_ from a successful
 * load, builds a dictionary payload from those properties and PUTs it. All of them share IsSaving,
 * Error and SuccessMessage, and ClearSuccessAfterDelay hides a confirmation later.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using MideVio.Core.Network;
using MideVio.Core.Storage;
using MideVio.Models;

namespace MideVio.Features.Settings;

public sealed partial class ExtensionSettingsViewModel : ObservableObject
{
    private readonly APIClient _api = APIClient.Shared;

    /// <summary>
    /// Set only once the extension lookup returns data; every Save method returns early while it is
    /// null, so nothing is sent before a successful LoadSettings.
    /// </summary>
    [ObservableProperty] private PBXExtension? _extension_;
    [ObservableProperty] private VoipnowSettings? _settings;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _successMessage;
    private int _successShown;   // counts the confirmations shown, so a timer clears only its own

    // General
    [ObservableProperty] private bool _dndEnabled;
    /// <summary>
    /// These initial values stay in place when no settings arrive or the Terminal section is null.
    /// </summary>
    [ObservableProperty] private bool _callWaitingEnabled = true;
    [ObservableProperty] private int _noAnswerTimeout = 30;

    // Voicemail
    [ObservableProperty] private bool _vmActive;
    [ObservableProperty] private string _vmPin = "";
    [ObservableProperty] private string _vmNotify = "message";
    [ObservableProperty] private bool _vmDirectory;
    [ObservableProperty] private bool _vmEnvelope;
    /// <summary>
    /// Held as text so an empty field means no value; SaveVoicemail sends auto_del_days only if it
    /// parses to a positive int, so "7" sends 7, while "" or "0" leaves the key out.
    /// </summary>
    [ObservableProperty] private string _vmAutoDelDays = "";
    [ObservableProperty] private string _vmExitOperator = "";

    // Recording
    [ObservableProperty] private bool _recActive;
    [ObservableProperty] private int _recTrigger;
    [ObservableProperty] private string _recAutoDelDays = "";

    // SIP
    [ObservableProperty] private string _sipDtmf = "rfc2833";
    [ObservableProperty] private string _sipTransport = "udp";
    [ObservableProperty] private string _sipEncryption = "None";
    [ObservableProperty] private bool _sipQualify = true;
    [ObservableProperty] private bool _sipPublishStatus;
    [ObservableProperty] private bool _sipAllowReInvite;
    [ObservableProperty] private bool _sipForceMWI;
    [ObservableProperty] private string _sipLimitIP = "";

    /// <summary>
    /// IsLoading is reset on every path: the early returns clear it themselves, and a caught
    /// exception falls through to the final assignment.
    /// </summary>
    public async Task LoadSettings()
    {
        IsLoading = true;
        Error = null;

        var sipUsername = KeychainManager.Shared.Get(KeychainManager.Key.SipUsername);
        if (string.IsNullOrEmpty(sipUsername))
        {
            Error = "No hay extensión SIP provisionada";
            IsLoading = false;
            return;
        }

        try
        {
            var extResponse = await _api.Get<APIResponse<PBXExtension>>(
                APIEndpoint.ExtensionByNumber(sipUsername));
            var ext = extResponse.Data;

            // A missing extension ends the load with an error, and Settings and the bound fields
            // keep their earlier values.
            if (ext is null) { Error = "Extensión no encontrada"; IsLoading = false; return; }
            Extension_ = ext;

            var settingsResponse = await _api.Get<APIResponse<VoipnowSettings>>(
                APIEndpoint.VoipnowSettings(ext.Id));

            // When the settings data is null, no error is set and all fields keep their current
            // values.
            if (settingsResponse.Data is { } s)
            {
                Settings = s;
                PopulateFromSettings(s);
            }
        }
        catch (System.Exception ex)
        {
            Error = $"Error cargando ajustes: {ex.Message}";
        }

        IsLoading = false;
    }

    /// <summary>
    /// Only sections that are present overwrite fields, and a null section leaves its fields as
    /// they were. Nullable int flags become bools through != 0, with null read as false, except
    /// Qualify, where null reads as true, matching the _sipQualify default.
    /// </summary>
    private void PopulateFromSettings(VoipnowSettings s)
    {
        if (s.Terminal is { } t)
        {
            DndEnabled = t.IsDND;
            CallWaitingEnabled = t.HasCallWaiting;
            NoAnswerTimeout = t.NoAnswerTimeout;
        }

        if (s.Voicemail is { } vm)
        {
            VmActive = vm.IsActive;
            VmNotify = vm.NotifyMode;
            VmDirectory = (vm.Directory ?? 0) != 0;
            VmEnvelope = (vm.Envelope ?? 0) != 0;
            // A null value becomes an empty string, which the save step then leaves out of the
            // payload.
            VmAutoDelDays = vm.AutoDelDays?.ToString() ?? "";
            VmExitOperator = vm.ExitToOperator ?? "";
        }

        if (s.Recording is { } rec)
        {
            RecActive = rec.IsActive;
            RecTrigger = rec.Trigger ?? 0;
            RecAutoDelDays = rec.AutoDelDays?.ToString() ?? "";
        }

        if (s.Sip is { } sip)
        {
            SipDtmf = sip.DtmfMode;
            SipTransport = sip.TransportMode;
            SipEncryption = sip.EncryptionMode;
            SipQualify = (sip.Qualify ?? 1) != 0;
            SipPublishStatus = (sip.PublishStatus ?? 0) != 0;
            SipAllowReInvite = (sip.AllowReInvite ?? 0) != 0;
            SipForceMWI = (sip.ForceMWI ?? 0) != 0;
            SipLimitIP = sip.LimitIP ?? "";
        }
    }

    public async Task SaveGeneral()
    {
        var ext = Extension_;
        if (ext is null) return;
        IsSaving = true;
        Error = null;
        // The message is cleared before the request, so after a failure ClearSuccessAfterDelay
        // finds it null and does nothing.
        SuccessMessage = null;
        try
        {
            await _api.Put<APIResponse<System.Text.Json.JsonElement>>(
                APIEndpoint.UpdateGeneral(ext.Id),
                new Dictionary<string, object> { ["dnd"] = DndEnabled, ["call_waiting"] = CallWaitingEnabled, ["no_answer"] = NoAnswerTimeout });
            SuccessMessage = "Ajustes generales guardados";
        }
        catch { Error = "Error guardando ajustes generales"; }
        IsSaving = false;
        // Runs after both success and failure, and only acts when a confirmation was set.
        ClearSuccessAfterDelay();
    }

    public async Task SaveVoicemail()
    {
        var ext = Extension_;
        if (ext is null) return;
        IsSaving = true;
        Error = null;
        SuccessMessage = null;
        var payload = new Dictionary<string, object>
        {
            ["status"] = VmActive, ["notify"] = VmNotify,
            ["directory"] = VmDirectory, ["envelope"] = VmEnvelope
        };
        // An empty PIN leaves the password key out of the payload altogether.
        if (VmPin.Length > 0) payload["password"] = VmPin;
        if (int.TryParse(VmAutoDelDays, out var days) && days > 0) payload["auto_del_days"] = days;
        if (VmExitOperator.Length > 0) payload["exit_operator"] = VmExitOperator;
        try
        {
            await _api.Put<APIResponse<System.Text.Json.JsonElement>>(
                APIEndpoint.UpdateVoicemail(ext.Id), payload);
            SuccessMessage = "Buzón de voz actualizado";
        }
        catch { Error = "Error guardando buzón de voz"; }
        IsSaving = false;
        ClearSuccessAfterDelay();
    }

    public async Task SaveRecording()
    {
        var ext = Extension_;
        if (ext is null) return;
        IsSaving = true;
        Error = null;
        SuccessMessage = null;
        var payload = new Dictionary<string, object> { ["status"] = RecActive, ["trigger"] = RecTrigger };
        // Same rule as voicemail: a blank, zero, negative or non-numeric value sends no
        // auto_del_days.
        if (int.TryParse(RecAutoDelDays, out var days) && days > 0) payload["auto_del_days"] = days;
        try
        {
            await _api.Put<APIResponse<System.Text.Json.JsonElement>>(
                APIEndpoint.UpdateRecording(ext.Id), payload);
            SuccessMessage = "Grabación actualizada";
        }
        catch { Error = "Error guardando grabación"; }
        IsSaving = false;
        ClearSuccessAfterDelay();
    }

    public async Task SaveSIP()
    {
        var ext = Extension_;
        if (ext is null) return;
        IsSaving = true;
        Error = null;
        SuccessMessage = null;
        var payload = new Dictionary<string, object>
        {
            ["dtmf"] = SipDtmf, ["encryption"] = SipEncryption, ["transport"] = SipTransport,
            ["qualify"] = SipQualify, ["publish_status"] = SipPublishStatus,
            ["allow_reinvite"] = SipAllowReInvite, ["force_mwi"] = SipForceMWI
        };
        // An empty value leaves limit_ip out instead of sending an empty string.
        if (SipLimitIP.Length > 0) payload["limit_ip"] = SipLimitIP;
        try
        {
            await _api.Put<APIResponse<System.Text.Json.JsonElement>>(
                APIEndpoint.UpdateSip(ext.Id), payload);
            SuccessMessage = "Preferencias SIP actualizadas";
        }
        catch { Error = "Error guardando preferencias SIP"; }
        IsSaving = false;
        ClearSuccessAfterDelay();
    }

    /// <summary>
    /// Declared async void so the callers do not wait out the delay and IsSaving is already false
    /// when it starts.
    /// </summary>
    private async void ClearSuccessAfterDelay()
    {
        if (SuccessMessage is null) return;
        // Each confirmation takes its own number. If one save shows a message and gets 1 and
        // another shows one a second later and gets 2, the first timer sees 2 at the three-second
        // mark and leaves the newer message alone, and the second timer clears it at four seconds.
        var shown = ++_successShown;
        // The confirmation stays visible for 3000 ms (3 seconds) and is then cleared, unless a
        // newer save has shown its own.
        await Task.Delay(3000);
        if (shown == _successShown) SuccessMessage = null;
    }
}
