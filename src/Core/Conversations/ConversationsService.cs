using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using MideVio.Core.Network;
using MideVio.Core.Storage;
using MideVio.Models;

namespace MideVio.Core.Conversations;

/// <summary>
/// Conversaciones multicanal — motor del módulo.
///
/// - POLLING VISIBLE-AWARE: 15 s con la ventana a la vista, 60 s oculta, con backoff
///   exponencial ante fallos (capado a 30 s, 60 s si el fallo es de auth). Entre barridos
///   completos se sincroniza en incremental (filtro compact + updated_since).
/// - CERRADAS: fuera del polling global — filtro compact + limit 200 al abrir cada pestaña
///   cerrada una vez por sesión (solo con la IU visible).
/// - DETALLE AL ABRIR: GET del detalle para el cliente completo.
/// - MENSAJES: sondeo incremental (?after_id sin limit); lista y mensajes en cache cifrada por servidor.
/// </summary>
public sealed partial class ConversationsService : ObservableObject
{
    public static ConversationsService Shared { get; } = new();

    private static readonly ConversationChannel[] Channels =
    [
        ConversationChannel.WhatsApp, ConversationChannel.WebChat, ConversationChannel.Sms, ConversationChannel.Voice,
    ];

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan HiddenInterval = TimeSpan.FromSeconds(60);
    private const int ClosedLimit = 200;
    private const int MaxMessagesPerConversation = 500;
    // Cada 30 min se re-ancla con una sincronización completa.
    private static readonly TimeSpan FullSyncEvery = TimeSpan.FromMinutes(30);
    private static string CachePath => Path.Combine(AppPaths.DataDir, "conversations.cache");

    public event Action? Updated;
    public IReadOnlyList<Conversation> Conversations => _store.Values.ToList();

    [ObservableProperty] private int _unreadTotal;
    [ObservableProperty] private bool _isOnline;
    [ObservableProperty] private bool _hasLoadedOnce;
    [ObservableProperty] private string? _lastError;

    private readonly APIClient _api = APIClient.Shared;
    private readonly Dictionary<int, Conversation> _store = [];
    private readonly Dictionary<int, List<ChatMessage>> _messages = [];
    private string? _serverTime;
    private bool? _incremental; // null hasta saber si el servidor acepta compact/updated_since

    private bool _dirty;                 // hay cambios aún no volcados al disco
    private CancellationTokenSource? _pollCts;
    private CancellationTokenSource? _sleepCts;
    private int _failures;
    private int _session;   // ClearMemory counts it up: a sync begun before Stop/Wipe keeps nothing
    private bool _lastFailureAuth;
    private bool _visible;
    private ConversationChannel? _watchedChannel;
    private bool _watchingClosed;
    private DateTime _lastFullSync = DateTime.MinValue;
    private readonly HashSet<string> _loaded = [];

    private ConversationsService()
    {
    }

    /// <summary>Si el canal ya se cargó una vez (clave "open:canal" o "closed:canal").</summary>
    public bool HasLoaded(ConversationChannel channel, bool closed = false)
        => _loaded.Contains(Key(channel, closed));

    private static string Key(ConversationChannel ch, bool closed)
        => (closed ? "closed:" : "open:") + ch.ToString().ToLowerInvariant();

    /// <summary>"Están esperándote": pestañas y contador cuentan solo las conversaciones
    /// que esperan a una persona.</summary>
    private static bool NeedsPerson(Conversation c) => c.Status
        is ConversationStatus.Waiting or ConversationStatus.PendingHuman;

    /// <summary>
    /// Voice never counts as unread. Waiting chats always count, while PendingHuman chats count
    /// only with unread messages.
    /// </summary>
    public int Unread(ConversationChannel channel) => channel == ConversationChannel.Voice ? 0
        : _store.Values.Count(c => c.Channel == channel && NeedsPerson(c)
                                   && (c.Status == ConversationStatus.Waiting || c.UnreadCount > 0));

    public Conversation? Find(int id) => _store.GetValueOrDefault(id);
    public List<ChatMessage> CachedMessages(int id)
        => _messages.TryGetValue(id, out var m) ? [.. m] : [];

    // ---------------------------------------------------------------------- ciclo de vida

    public async void Start()
    {
        // A second Start while polling is running does nothing. Stop or Wipe clears _pollCts so
        // Start can run again.
        if (_pollCts != null) return;
        var cts = new CancellationTokenSource();
        _pollCts = cts;

        // Cache primero: la lista ya estará en pantalla mientras llega la verdad por red.
        LoadCache();

        try
        {
            while (!cts.IsCancellationRequested)
            {
                await Refresh();
                using var sleep = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
                _sleepCts = sleep;
                // Only the linked sleep source is cancelled by SetVisible, which wakes the loop
                // early. Cancelling the outer source ends the loop through the outer catch.
                try { await Task.Delay(NextDelay(), sleep.Token); }
                catch (TaskCanceledException) when (!cts.IsCancellationRequested) { /* wake */ }
                finally { _sleepCts = null; }   // also when Stop ends the loop: SetVisible must not wake a disposed source
            }
        }
        catch (TaskCanceledException) { }
    }

    public void Stop()
    {
        // Never started (cache never loaded): saving now would overwrite the saved cache with nothing.
        if (_pollCts == null) return;
        _pollCts.Cancel();
        _pollCts = null;
        // Se vuelca la cache y se vacía la memoria: la próxima sesión no hereda nada en memoria.
        SaveCache(force: true);
        ClearMemory();
        Updated?.Invoke();
    }

    /// <summary>Borra también las copias locales: logout deliberado, "otro servidor", despido.</summary>
    public void Wipe()
    {
        _pollCts?.Cancel();
        _pollCts = null;
        ClearMemory();
        try { File.Delete(CachePath); } catch { }
        Updated?.Invoke();
    }

    private void ClearMemory()
    {
        _store.Clear(); _messages.Clear(); _loaded.Clear();
        _windows.Clear(); _windowsAt.Clear(); _pollsSinceFull.Clear();
        _serverTime = null; _incremental = null; _lastFullSync = DateTime.MinValue; _session++;
        UnreadTotal = 0; HasLoadedOnce = false;
        AttachmentsService.Shared.Clear();
    }

    /// <summary>
    /// Base delay is 15 s visible or 60 s hidden. Failures back off as 15·2^min(failures,4), capped
    /// at 30 s (60 s after an auth failure), and never drop below the base. For example, visible
    /// with 1 failure gives min(30,30)=30 s, and 3 failures give min(120,30)=30 s. Hidden, the 60 s
    /// base always wins unless the auth cap also reaches 60.
    /// </summary>
    private TimeSpan NextDelay()
    {
        var baseDelay = _visible ? PollInterval : HiddenInterval;
        if (_failures == 0) return baseDelay;
        var cap = _lastFailureAuth ? 60 : 30; // con auth caído el reintento no sirve de nada
        var backed = PollInterval.TotalSeconds * Math.Pow(2, Math.Min(_failures, 4));
        return TimeSpan.FromSeconds(Math.Max(baseDelay.TotalSeconds, Math.Min(backed, cap)));
    }

    public void SetVisible(bool visible)
    {
        _visible = visible;
        // Only becoming visible wakes the loop. Becoming hidden takes effect at the next delay
        // calculation.
        if (visible) _sleepCts?.Cancel(); // vuelve a la vista → refresco inmediato
    }

    /// <summary>La vista activa avisa de qué canal mira y si incluye "Cerradas"; si cambió,
    /// se refresca en el acto.</summary>
    public void Watch(ConversationChannel channel, bool includeClosed)
    {
        var changed = _watchedChannel != channel || _watchingClosed != includeClosed;
        _watchedChannel = channel;
        _watchingClosed = includeClosed;
        if (changed) _ = Refresh();
    }

    // ---------------------------------------------------------------------- lista

    // Una sola sincronización a la vez: si llega el refresco con la ventana otra vez a la vista
    // o vuelve la red mientras uno está en curso, se encadena uno al final en vez de competir.
    private bool _refreshing;
    private bool _refreshAgain;

    public async Task Refresh()
    {
        // A call made while a sync is running only sets the flag and returns at once, so its
        // caller does not wait for that data. The running sync replays one more Refresh at its
        // end.
        if (_refreshing) { _refreshAgain = true; return; }
        _refreshing = true;
        _refreshAgain = false;
        var session = _session;
        try
        {
            // Re-anclaje periódico con un barrido completo; entre medias, incremental.
            if (_incremental != true || _serverTime == null || DateTime.UtcNow - _lastFullSync >= FullSyncEvery)
                await FullSync(session);
            else
                await IncrementalSync(session);

            // Cerradas: lazy por pestaña abierta, una vez por sesión y solo con la IU visible.
            if (_visible && _watchingClosed && _watchedChannel is { } ch && !_loaded.Contains(Key(ch, closed: true)))
                await FetchClosed(ch, session);

            _failures = 0;
            IsOnline = true;
            LastError = null;
        }
        // Stop or Wipe cleared the store while the sync waited on the network: nothing is kept or saved.
        catch (Exception) when (session != _session) { return; }
        catch (Exception e)
        {
            _failures++;
            _lastFailureAuth = e is APIError { Kind: APIErrorKind.Unauthorized } or APIError { StatusCode: 403 };
            IsOnline = false;
            LastError = e.Message;
            // The token refresh is attempted only on the first consecutive Unauthorized failure,
            // not on every retry. _failures goes back to 0 only after a successful refresh.
            if (e is APIError { Kind: APIErrorKind.Unauthorized } && _failures == 1)
                await Core.Network.ProvisioningManager.Shared.RefreshAuthToken();
        }
        finally
        {
            _refreshing = false;
        }

        // These run even after a failure, so the UI leaves its loading state and shows cached data
        // with LastError set.
        HasLoadedOnce = true;
        UnreadTotal = Channels.Sum(Unread);
        SaveCache();
        Updated?.Invoke();

        if (_refreshAgain) await Refresh();
    }

    /// <summary>Primer refresco y cada 30 min: carga los canales abiertos (voz solo si el
    /// servidor admite incremental o con su pestaña delante), reemplaza el conjunto abierto de
    /// cada canal y descarta los que ya no vienen (finalizados o archivados en otro puesto).</summary>
    private async Task FullSync(int session)
    {
        foreach (var ch in Channels)
        {
            // Voice is skipped until a previous full sync has confirmed incremental support,
            // unless the Voice tab is visible and in front. _incremental starts null, so the very
            // first sweep never fetches voice without its tab.
            if (ch == ConversationChannel.Voice && _incremental != true
                && !(_visible && _watchedChannel == ConversationChannel.Voice)) continue;

            var (list, serverTime) = await FetchList(ch, null, 0, session);
            var ids = list.Select(c => c.Id).ToHashSet();
            // Open conversations of this channel that are missing from the fresh list are dropped
            // locally. Closed ones are kept, because the open list never includes them.
            foreach (var stale in _store.Values.Where(c => c.Channel == ch
                                                           && c.Status != ConversationStatus.Closed
                                                           && !ids.Contains(c.Id)).ToList())
                _store.Remove(stale.Id);                       // finalizó/archivó en otro puesto

            foreach (var c in list) Upsert(c);
            _loaded.Add(Key(ch, closed: false));

            // Only the WhatsApp response sets _incremental and the cursor. The other channels'
            // server_time values are ignored.
            if (ch == Channels[0])   // el primer canal decide si el servidor admite incremental
            {
                _incremental = serverTime != null;
                _serverTime = serverTime;
            }
        }
        _lastFullSync = DateTime.UtcNow;
    }

    private async Task IncrementalSync(int session)
    {
        // _serverTime is non-null here because Refresh only takes this path when it is set.
        var query = new Dictionary<string, string> { ["compact"] = "1", ["updated_since"] = _serverTime! };
        var response = await _api.Request<ConvResponse<List<Conversation>>>(APIEndpoint.ConvList, query: query);
        if (session != _session) throw new OperationCanceledException();
        if (!response.Success) throw new InvalidOperationException(response.Error ?? "El servidor rechazó la sincronización");

        foreach (var c in response.Data ?? []) Upsert(c);

        // Un servidor antiguo ignora updated_since y siempre devuelve la lista entera sin
        // server_time: se queda en full polls.
        if (response.ServerTime != null) _serverTime = response.ServerTime;
        else _incremental = false;
    }

    private async Task FetchClosed(ConversationChannel ch, int session)
    {
        var (list, _) = await FetchList(ch, "closed", ClosedLimit, session);
        foreach (var c in list) Upsert(c);
        _loaded.Add(Key(ch, closed: true));
    }

    private async Task<(List<Conversation> Items, string? ServerTime)> FetchList(
        ConversationChannel channel, string? status, int limit, int session)
    {
        var query = new Dictionary<string, string> { ["channel"] = TolerantEnumConverter<ConversationChannel>.ApiValue(channel), ["compact"] = "1" };
        if (status != null) query["status"] = status;
        if (limit > 0) query["limit"] = limit.ToString();
        var response = await _api.Request<ConvResponse<List<Conversation>>>(APIEndpoint.ConvList, query: query);
        if (session != _session) throw new OperationCanceledException();
        if (!response.Success) throw new InvalidOperationException(response.Error ?? "El servidor rechazó la lista");
        return (
            (response.Data ?? []).Where(c => c.Channel == channel
                && (status != null ? TolerantEnumConverter<ConversationStatus>.ApiValue(c.Status) == status : c.Status != ConversationStatus.Closed)).ToList(),
            response.ServerTime);
    }

    private void Upsert(Conversation c)
    {
        // This depends on Conversation having value equality. With reference equality, every
        // upsert would mark the cache dirty.
        if (_store.TryGetValue(c.Id, out var prev) && prev == c) return;   // sin cambios → no escribas disco
        _store[c.Id] = c;
        _dirty = true;
    }

    // ---------------------------------------------------------------------- ficha

    /// <summary>Detalle (cliente completo) + mensajes cacheados, en cuanto se tienen.</summary>
    public async Task<(Conversation? Conv, List<ChatMessage> Messages)> OpenConversation(int id)
    {
        var conv = await Call<Conversation>(APIEndpoint.ConvDetail(id));
        var msgs = await PollMessages(id);
        if (conv != null)
        {
            // La ventana de 24 h se pide con GET aparte (el detalle no la trae en todos los
            // servidores). Si falla, queda desconocida y la ficha no toca el compositor.
            await RefreshWindow(conv);
            Upsert(conv);
            UnreadTotal = Channels.Sum(Unread);
            SaveCache();
            Updated?.Invoke();
        }
        return (conv, msgs);
    }

    /// <summary>La ventana de 24 h de WhatsApp, consultada con su GET propio, y cuándo se consultó.</summary>
    private readonly Dictionary<int, WhatsAppWindow> _windows = new();
    private readonly Dictionary<int, DateTime> _windowsAt = new();

    /// <summary>True si la ventana está cerrada o ya ha vencido según el reloj local;
    /// null si no se conoce.</summary>
    public bool? WindowClosed(int conversationId)
    {
        if (!_windows.TryGetValue(conversationId, out var w)) return null;
        if (!w.Open) return true;
        // An open window with no positive remaining time, or with no record of when it was
        // fetched, counts as not closed.
        if (w.SecondsRemaining <= 0 || !_windowsAt.TryGetValue(conversationId, out var at)) return false;
        // Expiry uses local UTC time from the fetch plus the seconds the server reported. For
        // example, fetched at 10:00:00 with 3600 s remaining, it reports closed after 11:00:00.
        return DateTime.UtcNow > at.AddSeconds(w.SecondsRemaining);   // reloj local: conservador
    }

    /// <returns>false si la consulta falló y la ventana sigue sin conocerse.</returns>
    public async Task<bool> RefreshWindow(Conversation? conv)
    {
        // True means "nothing to query" for a null conversation, a non-WhatsApp channel, or a
        // closed conversation. Their window stays unknown.
        if (conv == null || conv.Channel != ConversationChannel.WhatsApp
            || conv.Status == ConversationStatus.Closed) return true;
        try
        {
            var response = await _api.Request<ConvResponse<object>>(APIEndpoint.ConvWindowStatus(conv.Id));
            if (!response.Success || response.Window == null) return false;
            _windows[conv.Id] = response.Window;
            _windowsAt[conv.Id] = DateTime.UtcNow;
            return true;
        }
        catch { return false; }   // best-effort: se reintenta al reabrir la ficha
    }

    /// <summary>Pide los mensajes posteriores al último conocido (GET ?after_id=, sin limit) y
    /// actualiza la cache de la conversación. El primer sondeo y cada 12 se descarga la
    /// conversación entera para re-anclar.</summary>
    private readonly Dictionary<int, int> _pollsSinceFull = [];

    public async Task<List<ChatMessage>> PollMessages(int id)
    {
        var polls = _pollsSinceFull.GetValueOrDefault(id);
        // A full download happens when nothing is cached for the conversation, the cached list is
        // empty, or 12 incremental polls have passed. A full download starts from cursor 0 with an
        // empty list.
        var full = !_messages.TryGetValue(id, out var existing) || existing.Count == 0 || polls >= 12;
        var list = full ? [] : new List<ChatMessage>(existing);
        // The cursor is the Id of the last cached message, so the cached list must stay in arrival
        // order with the newest last.
        var cursor = full ? 0 : list[^1].Id;
        var added = false;

        // Se pagina hasta que llega una página corta (menos de ClosedLimit).
        while (true)
        {
            var batch = await Call<List<ChatMessage>>(APIEndpoint.ConvMessages(id, cursor)) ?? [];
            foreach (var m in batch)
                if (list.All(x => x.Id != m.Id)) { list.Add(m); added = true; }
            // Paging stops on a page shorter than ClosedLimit (200). An empty or null page stops
            // it at once.
            if (batch.Count < ClosedLimit) break;
            cursor = batch[^1].Id;
        }

        // Only the newest 500 are kept. For example, 620 messages become the last 500 after
        // skipping 120.
        if (list.Count > MaxMessagesPerConversation)
            list = list.Skip(list.Count - MaxMessagesPerConversation).ToList(); // se conservan los últimos
        _messages[id] = list;
        _pollsSinceFull[id] = full ? 0 : polls + 1;   // a los 12 del incremental re-ancla con un full

        // SaveCache is still throttled to one write every 10 s, so a write can be deferred while
        // _dirty stays set.
        if (full || added) { _dirty = true; SaveCache(); }   // poll sin novedades: ni disco
        return list;
    }
    public Task SendText(int conversationId, string text, bool translateToCustomer, string? customerLanguage)
    {
        var body = new Dictionary<string, object?> { ["conversation_id"] = conversationId, ["body"] = text, ["translation_mode"] = "off" };
        // Tú en es (tu idioma), el cliente en su idioma. 'off' = mensaje tal cual (inglés u otro idioma de trabajo).
        if (translateToCustomer && customerLanguage is { Length: > 0 } lang)
        {
            body["translation_mode"] = "bidirectional";
            body["operator_language"] = "es";
            body["customer_language"] = lang;
        }
        return Call<ChatMessage>(APIEndpoint.ConvSend(conversationId), body);
    }
    public Task Take(int conversationId) => Call<object>(APIEndpoint.ConvTake(conversationId), new Dictionary<string, object> { ["conversation_id"] = conversationId });
    public Task Close(int conversationId) => Call<object>(APIEndpoint.ConvClose(conversationId), new Dictionary<string, object> { ["conversation_id"] = conversationId });
    public Task TransferToAi(int conversationId) => Call<object>(APIEndpoint.ConvTransferToAi(conversationId), new Dictionary<string, object> { ["conversation_id"] = conversationId });
    public Task Transfer(int conversationId, int userId) => Call<object>(APIEndpoint.ConvTransfer(conversationId), new Dictionary<string, object> { ["conversation_id"] = conversationId, ["target_user_id"] = userId });

    private List<ChatAgent>? _agents;
    private DateTime _agentsAt;

    /// <summary>Agentes disponibles para transferir, cacheados 5 min.</summary>
    public async Task<List<ChatAgent>> Agents()
    {
        // Within 5 minutes the same list instance is returned, so callers share it.
        if (_agents != null && DateTime.UtcNow - _agentsAt < TimeSpan.FromMinutes(5)) return _agents;
        _agents = await Call<List<ChatAgent>>(APIEndpoint.ConvAgents) ?? [];
        _agentsAt = DateTime.UtcNow;
        return _agents;
    }

    private async Task<T?> Call<T>(APIEndpoint endpoint, object? body = null)
    {
        // POST endpoints with no body get an empty object rather than null.
        var response = await _api.Request<ConvResponse<T>>(endpoint, body ?? (endpoint.Method == HttpMethod.Post ? new { } : null));
        if (!response.Success) throw new InvalidOperationException(response.Error ?? "El servidor rechazó la acción");
        return response.Data;
    }

    // ---------------------------------------------------------------------- identidad por servidor

    // La cache pertenece al servidor en que se guardó: al cargarla se comprueba que sea el mismo,
    // para no mostrar conversaciones de otro servidor.
    private static ValueTuple<string?, int?> Identity()
    {
        var server = KeychainManager.Shared.Get(KeychainManager.Key.ProvisionedServer);
        return (server, ProvisioningManager.Shared.CurrentUser?.Id);
    }

    private void LoadCache()
    {
        try
        {
            if (!File.Exists(CachePath)) return;
            // Blob de DPAPI del usuario actual.
            var blob = ProtectedData.Unprotect(File.ReadAllBytes(CachePath), null, DataProtectionScope.CurrentUser);
            var data = JsonSerializer.Deserialize<ConversationsCacheFile>(Encoding.UTF8.GetString(blob), Json.Options);
            var (server, _) = Identity();
            // A cache written for another server, with a different version, or that failed to
            // deserialize is deleted rather than kept. The user id is stored but not compared.
            if (data == null || data.Version != 1 || data.Server != server)
            {
                File.Delete(CachePath);   // de otro servidor — o corrompido/viejo: se descarta entero
                return;
            }

            foreach (var c in data.Conversations) _store[c.Id] = c;
            foreach (var (id, msgs) in data.Messages) _messages[id] = msgs;
            _serverTime = data.ServerTime;
            // Loading from the cache marks a channel as loaded only if it has at least one cached
            // conversation. Closed tabs are never marked, so they fetch again each session.
            foreach (var ch in Channels)
                if (_store.Values.Any(c => c.Channel == ch)) _loaded.Add(Key(ch, closed: false));
            HasLoadedOnce = _store.Count > 0;
            UnreadTotal = Channels.Sum(Unread);
            Updated?.Invoke();
        }
        catch
        {
            try { File.Delete(CachePath); } catch { }
        }
    }

    private DateTime _savedAt = DateTime.MinValue;

    private void SaveCache(bool force = false)
    {
        if (!_dirty && !force) return;
        // Forced saves, from Stop, bypass both the dirty check and the 10 s throttle.
        if (!force && DateTime.UtcNow - _savedAt < TimeSpan.FromSeconds(10)) return;   // como mucho una escritura cada 10 s
        try
        {
            var (server, userId) = Identity();
            // With no provisioned server, nothing is written and _dirty stays set.
            if (server == null) return;   // sin identidad (se está cerrando / no hay datos del servidor): no escribas nada ambiguo

            // Messages are saved only for conversations that are themselves cacheable, so messages
            // of old closed chats are dropped from disk.
            var store = _store.Values.Where(IsCacheable).ToList();
            var ids = store.Select(c => c.Id).ToHashSet();
            var data = new ConversationsCacheFile
            {
                Server = server, UserId = userId, ServerTime = _serverTime, Conversations = store,
                Messages = _messages.Where(kv => ids.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value),
            };
            var envelope = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(data, Json.Options));
            // .tmp + rename: una escritura interrumpida (corte de luz, kill) deja el cache anterior entero.
            var blob = ProtectedData.Protect(envelope, null, DataProtectionScope.CurrentUser);
            var file = CachePath + ".tmp";
            File.WriteAllBytes(file, blob);   // cifrado en reposo (DPAPI)
            // Move with overwrite replaces the previous cache only after the encrypted temp file
            // has been fully written.
            File.Move(file, CachePath, overwrite: true);
            _dirty = false;
            _savedAt = DateTime.UtcNow;
        }
        catch { }   // la cache no debe tumbar la vista
    }

    /// <summary>Qué bajar al disco: todo lo no cerrado, y lo cerrado solo si se cerró
    /// en los últimos 30 días.</summary>
    private static bool IsCacheable(Conversation c)
    {
        if (c.Status != ConversationStatus.Closed) return true;
        // ClosedAt falls back to SortTime. The comparison uses local time, so both values are
        // assumed to be in the same clock.
        return (c.ClosedAt ?? c.SortTime) > DateTime.Now.AddDays(-30);
    }
}
