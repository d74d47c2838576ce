using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using MideVio.App;
using MideVio.Core.Media;
using MideVio.Core.Network;
using MideVio.Core.SIP;
using MideVio.Core.Storage;
using MideVio.Models;

namespace MideVio.Core.Conversations;

// ADJUNTOS de las conversaciones.
//
// El contrato v2 se DETECTA: un servidor sin `/api/v2/conversations/...` no
// tiene adjuntos. Un "aún no" no se da por definitivo: se mira de nuevo pasado
// un margen, y solo se recuerda el "sí".
public sealed class AttachmentsService
{
    public static AttachmentsService Shared { get; } = new();

    /// <summary>
    /// 5L &lt;&lt; 20 = 5 MB, and 16L &lt;&lt; 20 = 16 MB below.
    /// </summary>
    public const long MaxImageBytes = 5L << 20;
    public const long MaxOtherBytes = 16L << 20;
    private const long CacheLimit = 64L << 20;           // 64 MB: descargas y miniaturas

    // El filtro del diálogo de abrir archivos.
    public const string OpenFileFilter =
        "Fotos, audio, vídeo y documentos|*.jpg;*.jpeg;*.png;*.ogg;*.opus;*.mp3;*.amr;*.aac;*.mp4;*.3gp;*.pdf;*.doc;*.docx;*.xls;*.xlsx;*.ppt;*.pptx;*.vcf|Todos los archivos|*.*";

    // Los que WhatsApp acepta tal cual.
    private static readonly Dictionary<string, string> MimeByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".png"] = "image/png",
        [".ogg"] = "audio/ogg", [".opus"] = "audio/ogg",
        [".mp3"] = "audio/mpeg", [".amr"] = "audio/amr", [".aac"] = "audio/aac", [".m4a"] = "audio/mp4",
        [".mp4"] = "video/mp4", [".3gp"] = "video/3gpp",
        [".pdf"] = "application/pdf",
        [".doc"] = "application/msword", [".xls"] = "application/vnd.ms-excel", [".ppt"] = "application/vnd.ms-powerpoint",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        [".pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        [".vcf"] = "text/vcard",                          // un contacto
    };

    private readonly HttpClient _http;
    private readonly Dictionary<int, List<ChatAttachment>> _byConv = new(); // El caché: lo ya visto, agrupado por conversación
    private readonly LinkedList<(string Key, byte[] Bytes)> _lru = new();   // Cola de miniaturas e imágenes descargadas
    private readonly Dictionary<string, LinkedListNode<(string Key, byte[] Bytes)>> _lruIndex = new();
    private long _cacheBytes;
    private bool? _v2;

    // Solo el "sí": si no hay v2 hoy, puede haberla mañana tras un despliegue.
    //
    // Un "no" que no caduca te deja sin adjuntos para siempre — justo cuando la
    // API v2 acaba de desplegarse y la app ya está abierta. Por eso el "no" se
    // mira de nuevo pasado un margen, mientras que el "sí" se recuerda.
    //
    // Margen, no en cada apertura: cada comprobación es una llamada al servidor.
    private DateTime _v2CheckedAt = DateTime.MinValue;
    private static readonly TimeSpan RecheckV2 = TimeSpan.FromMinutes(10);

    private AttachmentsService()
    {
        // Each call to Send sets its own time limit instead.
        _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan }; // el tiempo lo pone la bolsa de cada petición
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"MideVio-Windows/{AppConfig.AppVersion}");
    }

    private static bool IsDemo => DemoMode.Shared.IsActive;

    // Si el servidor tiene adjuntos, o null si no se ha llegado a mirar.
    //
    // En demo hay adjuntos, que no vienen de ningún servidor: el ejemplo no tiene por qué depender de la red.
    public bool? Available => IsDemo ? true : _v2;

    // La lista de un mensaje, tal y como está en memoria, sin esperar nada.
    public IReadOnlyList<ChatAttachment> For(int conversationId, int messageId)
        => Lock(() =>
            _byConv.TryGetValue(conversationId, out var l) ? l.Where(a => a.MessageId == messageId).OrderBy(a => a.Index).ToList() : []);

    // Hay subidas a medio camino en la conversación.
    public bool HasPending(int conversationId)
        => Lock(() => _byConv.TryGetValue(conversationId, out var l) && l.Any(a => a.Status == "pending"));

    // Los adjuntos de una conversación. Devuelve si la lista ha cambiado.
    public async Task<bool> Refresh(int conversationId, CancellationToken ct = default)
    {
        string text;
        if (IsDemo)
        {
            text = ConversationsDemoData.AttachmentsJson(conversationId);
        }
        else
        {
            // While the last check said "no" and fewer than ten minutes have passed, no request is
            // made and the list is reported as unchanged. Once ten minutes pass, the next call
            // asks the server again.
            if (_v2 is false && DateTime.UtcNow - _v2CheckedAt < RecheckV2) { return false; }
            using var res = await Send(HttpMethod.Get, $"/api/v2/conversations/{conversationId}/attachments",
                timeout: TimeSpan.FromSeconds(20), ct: ct);
            // The time is stamped after every real request, so the ten-minute margin counts from
            // the last answer.
            _v2CheckedAt = DateTime.UtcNow;
            // v2 is detected by the X-PF-API response header, before any status check. A server
            // without it, whatever status it answers with, counts as "not yet", never as an error.
            // The log line is written only on the first "no" in a row.
            if (!res.Headers.Contains("X-PF-API"))
            {
                if (_v2 is not false) { ActivityLogManager.Shared.Log("El servidor aún no tiene la API v2: adjuntos no disponibles", LogLevel.Info, "CHAT"); }
                _v2 = false;
                return false;
            }
            _v2 = true;
            text = await res.Content.ReadAsStringAsync(ct);
            ThrowIfError(res, text);
        }
        var list = Json.Deserialize<V2Data<List<ChatAttachment>>>(text)?.Data ?? [];
        var changed = false;
        Lock(() =>
        {
            var existing = _byConv.GetValueOrDefault(conversationId);
            // The count comparison avoids the item-by-item walk when the sizes already differ. A
            // first load always counts as a change.
            changed = existing is null || existing.Count != list.Count || !existing.SequenceEqual(list);
            _byConv[conversationId] = list;
        });
        return changed;
    }

    // Los bytes de un adjunto: miniatura si vale, principal si no. Todo por HTTPS, con el Bearer como el resto.
    public async Task<byte[]> Bytes(ChatAttachment a, bool thumb, CancellationToken ct = default)
    {
        // Thumbnail and original are cached under separate keys for the same attachment id.
        var key = $"{a.Id}:{(thumb ? "t" : "o")}";
        lock (_lru)
        {
            if (_lruIndex.TryGetValue(key, out var node))
            {
                // Moving the hit to the front marks it as most recently used, so eviction takes
                // the tail.
                _lru.Remove(node); _lru.AddFirst(node);
                return node.Value.Bytes;
            }
        }

        byte[] bytes;
        if (IsDemo)
        {
            bytes = ConversationsDemoData.AttachmentBytes(a.Id) ?? throw APIError.Server(404, "Adjunto no encontrado.");
        }
        else
        {
            // A thumbnail falls back to the main URL. Send accepts only paths starting with
            // "/api/v2/", so stored URLs must be relative paths on the configured server.
            var url = thumb ? a.ThumbUrl ?? a.Url : a.Url;
            if (url is null) { throw APIError.InvalidURL(); }
            using var res = await Send(HttpMethod.Get, url, timeout: TimeSpan.FromSeconds(60), ct: ct);
            if (!res.IsSuccessStatusCode) { ThrowIfError(res, await res.Content.ReadAsStringAsync(ct)); }
            bytes = await res.Content.ReadAsByteArrayAsync(ct);
        }
        // Solo las miniaturas y las imágenes se guardan: un vídeo de 16 MB echaría por tierra el caché entero.
        if (thumb || a.IsImage) { Remember(key, bytes); }
        return bytes;
    }

    // DESCARGAR: respuesta directa por streaming a un fichero, en .descargando hasta que está entero y renombrado.
    public async Task SaveTo(ChatAttachment a, string path, CancellationToken ct = default)
    {
        // Writing to a side file means a partial or failed download never leaves a truncated file
        // under the final name.
        var tmp = path + ".descargando";
        try
        {
            if (IsDemo) { await File.WriteAllBytesAsync(tmp, await Bytes(a, thumb: false, ct), ct); }
            else
            {
                using var res = await Send(HttpMethod.Get, a.Url ?? throw APIError.InvalidURL(),
                    timeout: TimeSpan.FromMinutes(5), ct: ct, streamed: true);
                if (!res.IsSuccessStatusCode) { ThrowIfError(res, await res.Content.ReadAsStringAsync(ct)); }
                await using var src = await res.Content.ReadAsStreamAsync(ct);
                await using var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None);
                await src.CopyToAsync(dst, ct);
            }
            // Overwrite replaces any existing file at the target path.
            File.Move(tmp, path, overwrite: true);
            MarkFromInternet(path);
        }
        finally
        {
            // After a successful move the side file no longer exists, so this only cleans up after
            // failure or cancellation. Errors while deleting are swallowed so the original
            // exception surfaces.
            try { if (File.Exists(tmp)) { File.Delete(tmp); } } catch { }
        }
    }

    // La marca de "descargado de Internet" (zona 3), para que Windows avise al abrirlo.
    private static void MarkFromInternet(string path)
    {
        // This writes an alternate data stream. Any failure, such as a file system without
        // streams, is ignored and the download still counts as done.
        try { File.WriteAllText(path + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n"); } catch { }
    }

    // SUBIR: multipart con progreso.
    public async Task<ChatAttachment> Upload(int conversationId, string fileName, byte[] bytes,
        string caption, Guid clientRef, IProgress<double>? progress, CancellationToken ct = default)
    {
        string text;
        if (IsDemo)
        {
            // Demo progress reports in steps of 0.2 with a 150 ms pause, and honours cancellation
            // between steps.
            for (double i = 0.2; i <= 1; i += 0.2) { progress?.Report(i); await Task.Delay(150, ct); }
            text = ConversationsDemoData.UploadJson(conversationId, fileName, bytes, MimeOf(fileName, bytes), caption);
        }
        else
        {
            using var form = new MultipartFormDataContent();
            // The "D" format is the 36-character hyphenated form.
            form.Add(new StringContent(clientRef.ToString("D")), "client_ref");
            if (caption.Length > 0) { form.Add(new StringContent(caption), "caption"); }
            var content = new ProgressContent(bytes, progress)
            {
                Headers = { ContentType = new MediaTypeHeaderValue(MimeOf(fileName, bytes)) },
            };
            form.Add(content, "file", fileName);
            using var res = await Send(HttpMethod.Post, $"/api/v2/conversations/{conversationId}/attachments",
                content: form, timeout: TimeSpan.FromMinutes(3), ct: ct);
            text = await res.Content.ReadAsStringAsync(ct);
            ThrowIfError(res, text);
        }

        // The server answer is read from data.attachment. The list refresh runs before the null
        // check, so the cache is updated even when the answer has no attachment.
        var att = JsonNode.Parse(text)?["data"]?["attachment"] is { } node
            ? Json.Deserialize<ChatAttachment>(node.ToJsonString()) : null;
        // Refresh may return early without a request if v2 was last seen as absent.
        await Refresh(conversationId, ct);
        return att ?? throw APIError.NoData();
    }

    // Al cambiar de servidor se tiran los adjuntos cacheados. Las descargas de disco no: están donde están y
    //    son del usuario, no de un servidor concreto.
    public void Clear()
    {
        Lock(_byConv.Clear);
        lock (_lru) { _lru.Clear(); _lruIndex.Clear(); _cacheBytes = 0; }
        // Resetting to null forces detection again against the new server. The check time is only
        // consulted when the value is false.
        _v2 = null;
    }

    // MARK: - Validación (best-effort en origen — el servidor revalida)

    public static string MimeOf(string fileName, ReadOnlySpan<byte> head)
    {
        // The extension wins over the content. A ".pdf" name on image bytes is still reported as
        // application/pdf.
        if (MimeByExtension.TryGetValue(Path.GetExtension(fileName), out var mime)) { return mime; }
        // Sin extensión reconocible: la firma del propio archivo.
        if (head.Length >= 3 && head[0] == 0xFF && head[1] == 0xD8) { return "image/jpeg"; }
        // The eight-byte PNG signature: 0x89 apart, since a UTF-8 literal would encode it as two bytes.
        if (head.Length >= 8 && head[0] == 0x89 && head[1..8].SequenceEqual("PNG\r\n\x1a\n"u8)) { return "image/png"; }
        if (head.Length >= 5 && head[..5].SequenceEqual("%PDF-"u8)) { return "application/pdf"; }
        // This value is never in the table, so WhatsAppProblem always rejects unrecognised files.
        return "application/octet-stream";
    }

    public static string KindOf(string mime) => mime switch
    {
        _ when mime.StartsWith("image/") => "image",
        _ when mime.StartsWith("audio/") => "audio",
        _ when mime.StartsWith("video/") => "video",
        "text/vcard" => "contact",
        "application/octet-stream" => "other",
        _ => "document",
    };

    // Por qué WhatsApp no aceptaría el archivo, o null si vale.
    public static string? WhatsAppProblem(string fileName, byte[] bytes)
    {
        var mime = MimeOf(fileName, bytes);
        // The type check comes first, so an empty file with an unsupported type gets the type
        // message, not the empty one.
        if (!MimeByExtension.ContainsValue(mime))
        {
            return "WhatsApp no admite este tipo de archivo. Se pueden enviar fotos JPG o PNG, audio, vídeo MP4, PDF y documentos de Office.";
        }
        if (bytes.Length == 0) { return "El archivo está vacío."; }
        // Images are capped at 5 MB and everything else at 16 MB. For example, a 6 MB JPG is
        // rejected while a 6 MB PDF passes.
        var limit = mime.StartsWith("image/") ? MaxImageBytes : MaxOtherBytes;
        // Shifting right by 20 turns the byte limit back into MB: 5L << 20 = 5242880 becomes 5.
        if (bytes.Length > limit) { return $"El archivo es demasiado grande para WhatsApp (máximo {limit >> 20} MB{(mime.StartsWith("image/") ? " en fotos" : "")})."; }
        // Se mira aquí para que el aviso llegue antes de subirlo y no como un fallo sin explicación.
        if (mime == "audio/ogg" && !OggOpus.IsOggOpus(bytes))
        {
            return "WhatsApp solo admite audio OGG grabado con opus (el de las notas de voz).";
        }
        return null;
    }

    // La petición del adjunto, sin JSON en la respuesta: solo rutas v2, por HTTPS, con el Bearer.
    private async Task<HttpResponseMessage> Send(HttpMethod method, string relative,
        HttpContent? content = null, TimeSpan? timeout = null, CancellationToken ct = default, bool streamed = false)
    {
        // Only relative v2 paths pass. An absolute URL, ".." or "//" is refused before the base
        // URL is joined, so a request cannot leave the API prefix.
        if (!relative.StartsWith("/api/v2/", StringComparison.Ordinal)
            || relative.Contains("..") || relative.Contains("//", StringComparison.Ordinal))
        { throw APIError.InvalidURL(); }
        // The joined URL must still be HTTPS, whatever the configured base.
        if (!Uri.TryCreate(APIConfig.BaseURL + relative, UriKind.Absolute, out var url)
            || url.Scheme != Uri.UriSchemeHttps) { throw APIError.InvalidURL(); }

        using var req = new HttpRequestMessage(method, url) { Content = content };
        // With no stored token the request goes without Authorization, and a 401 is mapped by
        // ThrowIfError.
        if (KeychainManager.Shared.Get(KeychainManager.Key.AuthToken) is { Length: > 0 } token) { req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token); }
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The client itself has no timeout, so this linked token is the only limit: 40 s unless
        // the caller passes another.
        cts.CancelAfter(timeout ?? TimeSpan.FromSeconds(40));
        try
        {
            return await _http.SendAsync(req, streamed ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead, cts.Token);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            throw APIError.Network(e);
        }
    }

    // La tabla de errores: 401 y 429 tienen el suyo; el resto lleva el mensaje del servidor si lo hay.
    private static void ThrowIfError(HttpResponseMessage res, string text)
    {
        if (res.IsSuccessStatusCode) { return; }
        string? message = null;
        // A body that is not JSON, or has no error.message, leaves the message null.
        try { message = JsonNode.Parse(text)?["error"]?["message"]?.GetValue<string>(); } catch (System.Text.Json.JsonException) { }
        // 401 and 429 ignore the server message.
        if (res.StatusCode == HttpStatusCode.Unauthorized) { throw APIError.Unauthorized(); }
        if ((int)res.StatusCode == 429) { throw APIError.RateLimited(); }
        throw APIError.Server((int)res.StatusCode, message);
    }

    // MARK: - Caché LRU acotado por bytes

    // Se toca desde varios hilos: todo bajo el cerrojo de la cola.
    private void Remember(string key, byte[] bytes)
    {
        // Anything over 16 MB is never cached. This also keeps a single entry well below the 64 MB
        // total.
        if (bytes.Length > MaxOtherBytes) { return; }
        lock (_lru)
        {
            // Two concurrent downloads of the same key both fetch the bytes. The first stored wins
            // and bytes are not counted twice.
            if (_lruIndex.ContainsKey(key)) { return; }
            _lruIndex[key] = _lru.AddFirst((key, bytes));
            _cacheBytes += bytes.Length;
            // Eviction runs from the least recently used end until the total is back within 64 MB.
            while (_cacheBytes > CacheLimit && _lru.Last is { } last)
            {
                _lru.RemoveLast(); _lruIndex.Remove(last.Value.Key); _cacheBytes -= last.Value.Bytes.Length;
            }
        }
    }

    // El cerrojo de las listas por conversación.
    private void Lock(Action work) { lock (_byConv) { work(); } }
    private T Lock<T>(Func<T> work) { lock (_byConv) { return work(); } }

    private sealed record V2Data<T>(T Data);

    // El cuerpo de la subida, que avisa del progreso a cada bloque enviado.
    private sealed class ProgressContent(byte[] bytes, IProgress<double>? progress) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            var sent = 0;
            while (sent < bytes.Length)
            {
                await stream.WriteAsync(bytes.AsMemory(sent, Math.Min(64 * 1024, bytes.Length - sent)));
                // The reported fraction assumes the full 64 KB was sent, capped at 1. For a 100 KB
                // file it reports 0.64 and then 1.
                progress?.Report(Math.Min(1, (double)(sent + 64 * 1024) / bytes.Length));
                sent += 64 * 1024;
            }
        }

        /// <summary>
        /// A known length lets the request carry Content-Length instead of chunked encoding.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = bytes.Length; return true; }
    }
}
