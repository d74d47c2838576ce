using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using MideVio.Core.SIP;
using MideVio.Core.Storage;
using MideVio.Models;

namespace MideVio.Core.Network
{
    /// <summary>
    /// ProvisioningManager - Device provisioning and authentication
    ///
    /// Requests a provision code, polls until it is activated, stores the
    /// provisioning data, keeps the auth token refreshed, syncs the config
    /// periodically and clears all provisioning data on deprovision.
    /// </summary>
    public sealed partial class ProvisioningManager : ObservableObject
    {
        // Shared singleton instance
        public static ProvisioningManager Shared { get; } = new ProvisioningManager();

        // Observable state
        [ObservableProperty] private bool _isProvisioned;
        /// <summary>
        /// This is true only between activation and the end of storing and SIP setup.
        /// </summary>
        [ObservableProperty] private bool _isActivating;
        [ObservableProperty] private string? _error;
        [ObservableProperty] private User? _currentUser;

        // Code provisioning state
        [ObservableProperty] private string? _provisionCode;
        [ObservableProperty] private string? _provisionCodeFormatted;
        [ObservableProperty] private CodeProvisionStatus _codeStatus;
        [ObservableProperty] private DateTime? _codeExpiresAt;
        [ObservableProperty] private int _codeRemainingSeconds;
        [ObservableProperty] private bool _operatorEnabled;

        // Fired after a server sync changes the stored app module.
        public event Action? AppModuleChanged;

        // Fired after a server sync changes the operator-enabled setting.
        public event Action? OperatorModeChanged;

        private readonly KeychainManager _keychain = KeychainManager.Shared;
        /// <summary>
        /// The 15s timeout applies to every request on this client. The poll adds its own 10s limit
        /// on top.
        /// </summary>
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private const string DefaultProvisionServer = "midevio.com";

        // Server-sync loop cancellation
        private System.Threading.CancellationTokenSource? _pollingCts;
        private System.Threading.CancellationTokenSource? _countdownCts;
        private System.Threading.CancellationTokenSource? _tokenRefreshCts;
        private System.Threading.CancellationTokenSource? _provisionCheckCts;
        /// <summary>
        /// This holds the latest refresh task so overlapping callers can share it.
        /// </summary>
        private Task? _refreshInFlight;

        /// <summary>
        /// This is sent with polls and cancels. It is null when no code is active, which makes
        /// polls return early.
        /// </summary>
        private string? _codeSecret;

        // Bumped on Deprovision so a sync or token refresh still in flight
        // can't act on a device that was just cleared.
        private int _session;
        // Bumped on each code reset, so a poll still in flight for the cancelled code
        // can't resurrect that code after ResetCodeState.
        private int _codeGeneration;

        /// <summary>
        /// Construction reads stored state at once, so the shared instance reports provisioning
        /// before any UI subscribes.
        /// </summary>
        private ProvisioningManager()
        {
            CheckProvisioningStatus();
        }

        // =============================================
        // PUBLIC INTERFACE
        // =============================================

        /// <summary>Check if the device is currently provisioned.</summary>
        public void CheckProvisioningStatus()
        {
            if (DemoMode.Shared.IsActive)
            {
                EnterDemoState();
                return;
            }

            // Only the exact string "true" enables operator mode. A missing or other value means
            // off.
            OperatorEnabled = _keychain.Get(KeychainManager.Key.OperatorEnabled) == "true";

            bool provisionedFlag = _keychain.Get(KeychainManager.Key.IsProvisioned) == "true";
            bool hasSipCredentials =
                _keychain.Get(KeychainManager.Key.SipUsername) != null &&
                _keychain.Get(KeychainManager.Key.SipDomain) != null;

            // The device counts as provisioned only when the flag and both SIP username and domain
            // are stored. A partial keychain shows the code flow again.
            IsProvisioned = provisionedFlag && hasSipCredentials;

            if (IsProvisioned)
            {
                // Refresh an overdue token, sync the config from the server,
                // then schedule the next token refresh.
                _ = StartupSync();

                // Check for config changes every 60s.
                StartProvisionCheck();
            }
        }

        private async Task StartupSync()
        {
            // An overdue token is refreshed before the sync, so the sync does not start with a
            // token likely to get a 401.
            if (TokenRefreshDelay() <= TimeSpan.Zero)
                await RefreshAuthToken();
            await SyncConfigFromServer();
            // The schedule starts last, after any startup refresh, so its first delay is read from
            // the updated timestamp.
            StartTokenRefreshSchedule();
        }

        /// <summary>
        /// Enter Demo Workspace mode: a local demo that bypasses the provisioning code flow.
        /// </summary>
        public void ActivateDemoMode()
        {
            DemoMode.Shared.Activate();
            // Any pending code flow is stopped so its poll or countdown cannot overwrite the demo
            // state.
            StopPolling();
            StopCountdown();
            EnterDemoState();
        }

        private void EnterDemoState()
        {
            // Demo values are written to the keychain like real ones, so screens that read the
            // keychain show the demo account.
            _keychain.Save("100", KeychainManager.Key.SipExtensionShort);
            _keychain.Save("Alex Demo", KeychainManager.Key.SipDisplayName);
            _keychain.Save("demo", KeychainManager.Key.TenantSubdomain);
            _keychain.Save("demo.midevio.com", KeychainManager.Key.ProvisionedServer);
            // Demo has no server to supply a module - strip any stored one.
            _keychain.Delete(KeychainManager.Key.AppModule);
            _keychain.Save("true", KeychainManager.Key.OperatorEnabled);
            OperatorEnabled = true;
            CurrentUser = new User
            {
                Id = 1,
                TenantId = 1,
                Email = "demo@midevio.com",
                Name = "Alex Demo",
                Role = UserRole.Admin,
                ExtensionNumber = "100",
                Status = UserStatus.Online
            };
            CodeStatus = CodeProvisionStatus.Activated;
            IsActivating = false;
            Error = null;
            IsProvisioned = true;

            // Sandbox builds use the SIP manager's own demo mode and register no account.
            if (MideVio.App.AppConfig.IsSandbox)
            {
                SIPManager.Shared.StartDemoMode();
                return;
            }

            // Otherwise configure the demo SIP account and register it.
            SIPManager.Shared.Configure(new SIPAccountConfig(
                "1000", "DEMO_SIP_PASSWORD",
                "demo-sip.example", 7060, SIPTransport.Udp));
            SIPManager.Shared.Register();
        }

        /// <summary>Step 1: Request a new provision code from the server.</summary>
        public async Task RequestProvisionCode()
        {
            CodeStatus = CodeProvisionStatus.Requesting;
            Error = null;
            ProvisionCode = null;
            ProvisionCodeFormatted = null;

            var url = $"https://{DefaultProvisionServer}/api/provision-code.php?action=request_code";
            var body = new Dictionary<string, object>
            {
                ["device_name"] = Environment.MachineName,
                ["device_model"] = "PC",
                ["device_id"] = _keychain.DeviceId(),
                ["device_os"] = $"Windows {System.Environment.OSVersion.Version}"
            };

            try
            {
                var json = await PostJson(url, body);
                var response = Json.Deserialize<CodeRequestResponse>(json);

                if (!response.Success)
                {
                    Error = response.Error ?? "Error al solicitar código";
                    CodeStatus = CodeProvisionStatus.Error;
                    return;
                }

                ProvisionCode = response.Code;
                ProvisionCodeFormatted = response.CodeFormatted;
                _codeSecret = response.CodeSecret;
                // When the server gives no lifetime, 600 seconds is assumed for the countdown.
                CodeRemainingSeconds = response.ExpiresSeconds ?? 600;

                // Only the exact "yyyy-MM-dd HH:mm:ss" form is read, as UTC. Any other form leaves
                // CodeExpiresAt untouched while the countdown still runs from the seconds value.
                if (response.ExpiresAt is string expiresAtString &&
                    DateTime.TryParseExact(expiresAtString, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utcExpiresAt))
                {
                    // The server sends UTC; show it in local time.
                    CodeExpiresAt = utcExpiresAt.ToLocalTime();
                }

                CodeStatus = CodeProvisionStatus.Waiting;
                StartPolling();
                StartCountdown();
            }
            catch (Exception ex)
            {
                Error = "Error de conexión: " + ex.Message;
                CodeStatus = CodeProvisionStatus.Error;
            }
        }

        /// <summary>Cancel the current provision code.</summary>
        public void CancelProvisionCode()
        {
            StopPolling();
            StopCountdown();

            // The secret is copied before ResetCodeState clears it below. The background cancel
            // request then still has it, while the UI resets at once without waiting for the
            // network.
            var secret = _codeSecret;
            if (secret != null)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await PostJson(
                            $"https://{DefaultProvisionServer}/api/provision-code.php?action=cancel_code",
                            new Dictionary<string, object> { ["code_secret"] = secret });
                    }
                    catch
                    {
                        // Cancellation is best-effort only.
                    }
                });
            }

            ResetCodeState();
        }

        /// <summary>Regenerate code after expiration.</summary>
        public async Task RegenerateCode()
        {
            StopPolling();
            StopCountdown();
            ResetCodeState();
            await RequestProvisionCode();
        }

        // =============================================
        // POLLING - Check if code was activated
        // =============================================
        private async void StartPolling()
        {
            StopPolling();
            var cts = new System.Threading.CancellationTokenSource();
            _pollingCts = cts;
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    // The wait comes before the first poll, so the first status check happens 3s
                    // after the code is shown.
                    await Task.Delay(TimeSpan.FromSeconds(3), cts.Token);
                    await PollCodeStatus();
                    // The loop ends once a poll moves the status off Waiting (activated, expired
                    // or cancelled). Failed polls leave it Waiting and keep polling every 3s.
                    if (CodeStatus != CodeProvisionStatus.Waiting) break;
                }
            }
            catch (TaskCanceledException) { /* Normal stop */ }
        }

        private void StopPolling()
        {
            _pollingCts?.Cancel();
            _pollingCts = null;
        }

        private async Task PollCodeStatus()
        {
            var secret = _codeSecret;
            if (secret == null) return;
            var generation = _codeGeneration;

            var url = $"https://{DefaultProvisionServer}/api/provision-code.php?action=poll_code";
            try
            {
                // A poll gives up after 10s, which stays inside the 3s poll cadence plus one slow
                // reply.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("X-Code-Secret", secret);
                using var httpResponse = await _http.SendAsync(request, cts.Token);
                var json = await httpResponse.Content.ReadAsStringAsync(cts.Token);

                // Ignore a reply for a code that was cancelled or replaced while this poll was in flight.
                if (generation != _codeGeneration || secret != _codeSecret) return;
                var response = Json.Deserialize<ProvisionResponse>(json);

                if (response is not { Success: true } || response.Status is null) return;

                switch (response.Status)
                {
                    case "waiting":
                        if (response.RemainingSeconds is int remaining)
                            CodeRemainingSeconds = remaining;
                        break;
                    case "activated":
                        StopPolling();
                        StopCountdown();
                        CodeStatus = CodeProvisionStatus.Activated;

                        IsActivating = true;
                        // The host is stored only after it passes TrustedServerHost. Without a
                        // base URL it falls back to the slug, then to the default server.
                        StoreProvisionData(response, TrustedServerHost(response.Server?.BaseUrl ?? "", response.Server?.Slug));

                        if (response.RefreshToken is string refreshToken)
                            _keychain.Save(refreshToken, KeychainManager.Key.RefreshToken);
                        // Activation counts as a fresh token, which starts the 20h refresh clock
                        // from now.
                        _keychain.Save(
                            DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                            KeychainManager.Key.TokenRefreshedAt);

                        // Configure SIP manager with the new credentials
                        ConfigureSIP(response.Sip);

                        CurrentUser = response.User;
                        IsProvisioned = true;
                        IsActivating = false;

                        // Schedule the 20h refresh.
                        StartTokenRefreshSchedule();
                        // And start the 60s config poller (deprovision detection).
                        StartProvisionCheck();
                        break;

                    case "expired":
                        CodeStatus = CodeProvisionStatus.Expired;
                        StopPolling();
                        StopCountdown();
                        break;

                    case "cancelled":
                        CodeStatus = CodeProvisionStatus.Cancelled;
                        StopPolling();
                        StopCountdown();
                        break;
                }
            }
            catch (Exception)
            {
                // Network error during polling - the next poll will retry.
            }
        }

        // =============================================
        // COUNTDOWN TIMER
        // =============================================
        private async void StartCountdown()
        {
            StopCountdown();
            var cts = new System.Threading.CancellationTokenSource();
            _countdownCts = cts;
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), cts.Token);
                    // The counter never drops below zero. Expiry is only set from Waiting, so an
                    // already activated or cancelled status is never overwritten.
                    if (CodeRemainingSeconds > 0) CodeRemainingSeconds--;
                    if (CodeRemainingSeconds <= 0 && CodeStatus == CodeProvisionStatus.Waiting)
                    {
                        CodeStatus = CodeProvisionStatus.Expired;
                        StopPolling();
                    }
                }
            }
            catch (TaskCanceledException) { /* Normal stop */ }
        }

        private void StopCountdown()
        {
            _countdownCts?.Cancel();
            _countdownCts = null;
        }

        private void ResetCodeState()
        {
            // The generation goes up before the secret is cleared. Any PollCodeStatus that
            // captured the old value discards its reply.
            _codeGeneration++;
            ProvisionCode = null;
            ProvisionCodeFormatted = null;
            _codeSecret = null;
            CodeStatus = CodeProvisionStatus.Idle;
            CodeExpiresAt = null;
            CodeRemainingSeconds = 0;
            Error = null;
        }

        // =============================================
        // 20-HOUR TOKEN REFRESH SCHEDULE
        // =============================================
        private static TimeSpan TokenRefreshInterval => TimeSpan.FromHours(
            20);

        /// <summary>Time until the token is due for its 20h refresh - negative once it's overdue.</summary>
        private TimeSpan TokenRefreshDelay()
        {
            // The stored timestamp is a round-trip ("O") UTC value.
            var stored = DateTime.TryParse(_keychain.Get(KeychainManager.Key.TokenRefreshedAt),
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var refreshedAt);
            // A missing or unparsable timestamp counts as due now (zero), so StartupSync refreshes
            // straight away. A timestamp 21h old gives 20h - 21h = -1h, which also means overdue.
            return stored
                ? TokenRefreshInterval - (DateTime.UtcNow - refreshedAt.ToUniversalTime())
                : TimeSpan.Zero;
        }

        /// <summary>Schedule a token refresh in 20 hours (or now, if overdue)</summary>
        public async void StartTokenRefreshSchedule()
        {
            // Any earlier schedule is cancelled, so repeated calls never run two refresh loops.
            _tokenRefreshCts?.Cancel();
            var cts = new System.Threading.CancellationTokenSource();
            _tokenRefreshCts = cts;
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    // The delay is recomputed from the stored timestamp on every pass, so a
                    // refresh that ran in the meantime pushes the next one back.
                    var remaining = TokenRefreshDelay();
                    // The wait is floored at one minute. An overdue token, or a refresh that keeps
                    // failing without moving the stored timestamp, is retried at most once a
                    // minute instead of in a tight loop.
                    await Task.Delay(remaining > TimeSpan.FromMinutes(1) ? remaining : TimeSpan.FromMinutes(1), cts.Token);
                    await RefreshAuthToken();
                }
            }
            catch (TaskCanceledException) { /* Normal cancellation */ }
        }

        /// <summary>
        /// Refresh the JWT token using refresh_token (action=refresh_token).
        /// </summary>
        public Task RefreshAuthToken()
        {
            // Single-flight: concurrent callers share the refresh already in progress.
            if (_refreshInFlight is { IsCompleted: false }) return _refreshInFlight;
            // The task is stored before it is returned, so a caller arriving while it runs gets
            // the same task. Once it completes, the next call starts a new refresh.
            return _refreshInFlight = RefreshAuthTokenCore();
        }

        private async Task RefreshAuthTokenCore()
        {
            var refreshToken = _keychain.Get(KeychainManager.Key.RefreshToken);
            var server = _keychain.Get(KeychainManager.Key.ProvisionedServer);

            if (refreshToken == null || string.IsNullOrEmpty(server)) return;

            var session = _session;
            var url = $"https://{server}/api/provision-code.php?action=refresh_token";
            var body = new Dictionary<string, object> { ["refresh_token"] = refreshToken };

            try
            {
                var json = await PostJson(url, body);
                // The session number is compared after the await. A Deprovision during the request
                // makes the reply be dropped, so cleared storage is not refilled with tokens.
                if (session != _session) return;  // Deprovisioned while this was in flight

                var refresh = Json.Deserialize<TokenRefreshResponse>(json);
                if (refresh?.Success == true)
                {
                    if (refresh.AuthToken is string authToken)
                        _keychain.Save(authToken, KeychainManager.Key.AuthToken);
                    if (refresh.RefreshToken is string newRefreshToken)
                        _keychain.Save(newRefreshToken, KeychainManager.Key.RefreshToken);
                    _keychain.Save(
                        DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                        KeychainManager.Key.TokenRefreshedAt);
                }
                else if (refresh?.Reason == "device_revoked")
                {
                    // Server-confirmed revocation.
                    Deprovision();
                }
                // Any other refusal leaves provisioning alone, like a network error.
            }
            catch (Exception)
            {
                // Network glitch or malformed response - leave provisioning intact.
            }
        }

        // =============================================
        // PERIODIC CONFIG SYNC
        // =============================================
        /// <summary>Sync config from the server.</summary>
        public async Task SyncConfigFromServer() => await SyncConfigFromServer(retriedAfterRefresh: false);

        private async Task SyncConfigFromServer(bool retriedAfterRefresh)
        {
            var server = _keychain.Get(KeychainManager.Key.ProvisionedServer);
            var token = _keychain.Get(KeychainManager.Key.AuthToken);

            // Without a server or token the sync call cannot be made, so only the /me profile is
            // attempted.
            if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(token))
            {
                await FetchCurrentUser();
                return;
            }

            var session = _session;
            var url = $"https://{server}/api/provision-code.php?action=sync_config&device_id={_keychain.DeviceId()}";
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var response = await _http.SendAsync(request);
                var text = await response.Content.ReadAsStringAsync();
                // This also checks IsProvisioned, so a reply that lands after sign-out or before
                // provisioning finished changes nothing.
                if (session != _session || !IsProvisioned) return;  // Deprovisioned while in flight

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Only one refresh-and-retry happens per sync. The nested call passes true, so
                    // a second 401 ends it and the 60s loop tries again later.
                    if (retriedAfterRefresh) return;  // Still 401 - let the next poll retry
                    await RefreshAuthToken();
                    await SyncConfigFromServer(retriedAfterRefresh: true);
                    return;
                }

                ApplySyncResponse(text);
            }
            catch (Exception)
            {
                // Network error - fall back to /me for at least the user profile.
                await FetchCurrentUser();
            }
        }

        private void ApplySyncResponse(string text)
        {
            var response = Json.Deserialize<ProvisionResponse>(text);
            if (response is not { Success: true }) return;

            // Only an explicit false deprovisions. A missing field leaves the device provisioned.
            if (response.Provisioned == false)
            {
                // Server says this device is no longer provisioned.
                Deprovision();
                return;
            }

            // Refresh the profile and SIP credentials.
            if (response.User is { } user)
                CurrentUser = user;
            if (response.Sip is { } sip)
                ConfigureSIP(sip);

            // Only act on an actual app-module change so the menus aren't rebuilt on every sync.
            if (!string.IsNullOrEmpty(response.AppModule) &&
                response.AppModule != _keychain.Get(KeychainManager.Key.AppModule))
            {
                _keychain.Save(response.AppModule, KeychainManager.Key.AppModule);
                AppModuleChanged?.Invoke();
            }

            // Same change-only pattern for the operator-enabled setting.
            var operatorEnabled = response.OperatorEnabled == true;
            // A missing flag in the reply counts as false. The value, event and property change
            // only when this differs from the stored value.
            if (operatorEnabled != (_keychain.Get(KeychainManager.Key.OperatorEnabled) == "true"))
            {
                _keychain.Save(operatorEnabled ? "true" : "false", KeychainManager.Key.OperatorEnabled);
                OperatorEnabled = operatorEnabled;
                OperatorModeChanged?.Invoke();
            }
        }

        /// <summary>Start the 60s config-poll loop (idempotent - cancels any existing one).</summary>
        public async void StartProvisionCheck()
        {
            // Cancelling the previous token makes its loop end at its next delay, so only one poll
            // loop stays active.
            _provisionCheckCts?.Cancel();
            var cts = new System.Threading.CancellationTokenSource();
            _provisionCheckCts = cts;
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    // The first sync runs 60s after the loop starts. Startup and activation do
                    // their own sync or setup before that.
                    await Task.Delay(TimeSpan.FromSeconds(60), cts.Token);
                    await SyncConfigFromServer();
                }
            }
            catch (TaskCanceledException) { /* Normal cancellation */ }
        }

        /// <summary>Clear provisioning data - wipe Keychain and reset to idle.</summary>
        public void Deprovision()
        {
            // The session is bumped first, so any refresh, sync or /me call already awaiting sees
            // the change before storage is wiped.
            _session++;
            DemoMode.Shared.Deactivate();
            StopPolling();
            StopCountdown();
            _provisionCheckCts?.Cancel();
            _tokenRefreshCts?.Cancel();

            // The SIP account is unregistered while its credentials still exist. After that the
            // keychain and conversations are wiped.
            SIPManager.Shared.Unregister();
            _keychain.ClearAll();
            Conversations.ConversationsService.Shared.Wipe();

            CurrentUser = null;
            IsProvisioned = false;
            OperatorEnabled = false;
            // ResetCodeState also bumps the code generation, so a poll still in flight cannot
            // restore the code.
            ResetCodeState();
        }

        /// <summary>Fetch the current user from /me - refreshes the token first if the server says 401.</summary>
        public async Task FetchCurrentUser()
        {
            var session = _session;
            try
            {
                var response = await APIClient.Shared.Get<APIResponse<User>>(APIEndpoint.Me);
                // A reply that arrives after a Deprovision is dropped.
                if (session != _session) return;
                if (response.Data is { } user)
                    CurrentUser = user;
            }
            catch (APIError ex) when (ex.Kind == APIErrorKind.Unauthorized)
            {
                // This path retries /me once after a refresh. Any failure on that retry is
                // ignored.
                await RefreshAuthToken();
                try
                {
                    if ((await APIClient.Shared.Get<APIResponse<User>>(APIEndpoint.Me)).Data is { } user)
                        CurrentUser = user;
                }
                catch { }
            }
            catch (Exception) { }
        }

        // =============================================
        // PRIVATE METHODS
        // =============================================
        /// <summary>
        /// The host named in the provision payload's server base URL, when that host is a
        /// platform host - anything else (unparsable, or pointed at some other domain)
        /// falls back to the slug, and then to the default provision server.
        /// </summary>
        internal static string TrustedServerHost(string baseUrl, string? slug)
        {
            var parsed = Uri.TryCreate(baseUrl.Trim(), UriKind.Absolute, out var uri);
            bool baseIsTenantHost = parsed && uri!.Scheme == Uri.UriSchemeHttps
                && uri.IsDefaultPort && uri.AbsolutePath is "/" or ""
                && string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.UserInfo)
                && IsPlatformHost(uri.Host);
            if (baseIsTenantHost) return uri!.Host.ToLowerInvariant();

            // The slug must be 1-63 lowercase letters, digits or hyphens. "acme" gives
            // "acme.midevio.com", while "Acme" or "a.b" falls back to the default server.
            if (!string.IsNullOrEmpty(slug) && Regex.IsMatch(slug, "^[a-z0-9-]{1,63}$"))
                return $"{slug}.{DefaultProvisionServer}";

            return DefaultProvisionServer;
        }

        /// <summary>
        /// The suffix includes the leading dot, so only the server itself or a true subdomain
        /// matches. A host that merely ends with the same letters does not.
        /// </summary>
        private static bool IsPlatformHost(string host) =>
            host.Equals(DefaultProvisionServer, StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith($".{DefaultProvisionServer}", StringComparison.OrdinalIgnoreCase);

        private void StoreProvisionData(ProvisionResponse response, string server)
        {
            if (response.AuthToken is string authToken)
                _keychain.Save(authToken, KeychainManager.Key.AuthToken);

            if (response.Server?.Slug is string slug)
                _keychain.Save(slug, KeychainManager.Key.TenantSubdomain);
            _keychain.Save(server, KeychainManager.Key.ProvisionedServer);

            if (response.User?.Email is string email)
                _keychain.Save(email, KeychainManager.Key.UserEmail);

            if (response.Sip is { } sip)
            {
                if (sip.Username is string username)
                    _keychain.Save(username, KeychainManager.Key.SipUsername);
                if (sip.Password is string password)
                    _keychain.Save(password, KeychainManager.Key.SipPassword);
                if (sip.Domain is string domain)
                    _keychain.Save(domain, KeychainManager.Key.SipDomain);
                if (sip.Port is int port)
                    _keychain.Save(port.ToString(), KeychainManager.Key.SipPort);
                if (sip.Transport is string transport)
                    _keychain.Save(transport, KeychainManager.Key.SipTransport);
                if (sip.DisplayName is string displayName)
                    _keychain.Save(displayName, KeychainManager.Key.SipDisplayName);

                if (!string.IsNullOrEmpty(sip.ExtensionNumber))
                    _keychain.Save(sip.ExtensionNumber, KeychainManager.Key.SipExtensionShort);
                else if (sip.Username is string sipUsername)
                {
                    // When no extension is sent, it is taken from the last four digits of the SIP
                    // username. "sip1000123" gives "0123" and "ext12" gives "12". A username with
                    // no digits stores an empty string.
                    var digits = new string(sipUsername.Where(char.IsDigit).ToArray());
                    _keychain.Save(digits.Length > 4 ? digits[^4..] : digits, KeychainManager.Key.SipExtensionShort);
                }
            }

            // An empty or missing app module clears the stored one.
            if (!string.IsNullOrEmpty(response.AppModule))
                _keychain.Save(response.AppModule, KeychainManager.Key.AppModule);
            else
                _keychain.Delete(KeychainManager.Key.AppModule);

            // Activation always writes the flag, with missing meaning false, so a value from an
            // earlier account is replaced.
            var operatorEnabled = response.OperatorEnabled == true;
            _keychain.Save(operatorEnabled ? "true" : "false", KeychainManager.Key.OperatorEnabled);
            OperatorEnabled = operatorEnabled;

            // The flag is written last, after the credentials it depends on.
            _keychain.Save("true", KeychainManager.Key.IsProvisioned);
        }

        private static void ConfigureSIP(ProvisionSIPConfig? sip)
        {
            // Without both a username and a domain there is nothing to register, and the existing
            // account stays as it is.
            if (sip?.Username is not string username ||
                sip.Domain is not string domain) return;
            var config = new SIPAccountConfig(
                username,
                sip.Password ?? "",
                domain,
                sip.Port ?? 5060,
                SIPTransportExtensions.Parse(sip.Transport ?? "UDP").GetValueOrDefault());
            var manager = SIPManager.Shared;
            // The checks run in this order: a user-disconnected state, unchanged settings or an
            // active call each leave the current registration alone.
            if (manager.UserDisconnected) return;
            // Unchanged credentials must not restart an existing registration.
            if (!manager.NeedsRegistration(config)) return;
            // Never reconfigure during an active call.
            if (manager.ActiveCall is not null) return;
            manager.Configure(config);
            manager.Register();
        }

        private async Task<string> PostJson(string url, object body)
        {
            using var content = new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync(url, content);
            return await response.Content.ReadAsStringAsync();
        }
    }
}
