/*
 * Keeps an in-memory set of demo conversations, messages and attachments, and answers conversation
 * API requests from it with the JSON the server would send. Every public entry point takes the
 * shared lock and calls EnsureWorld first, so the world is seeded once on first use. After that,
 * requests change it in place. Conversation records are immutable and are swapped whole through
 * Find and Replace. Messages and attachments only ever grow, under counters shared by all
 * conversations, and attachment bytes are held apart from their metadata.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MideVio.Core.Network;
using MideVio.Models;

namespace MideVio.Core.Conversations;

/// <summary>
/// Demo world for the in-house conversations engine: conversations, a bidirectional
/// WhatsApp thread with translation, delivery/read ticks and attachments of every
/// kind, website chat and phone calls. <see cref="Response"/> serves requests, but
/// the inbox is live: every send, take-over, transfer and close mutates this world,
/// so the change shows up on the next refresh.
/// </summary>
internal static class ConversationsDemoData
{
    /// <summary>
    /// Guards every static collection and counter below. The private helpers (Add, Attach, Find,
    /// Replace, EnsureWorld) take no lock of their own and rely on being called inside it.
    /// </summary>
    private static readonly object Lock = new();
    /// <summary>
    /// Each conversation's messages, keyed by conversation id, in insertion order. Because ids only
    /// increase, that order is also id order, which the after_id filter depends on.
    /// </summary>
    private static readonly Dictionary<int, List<ChatMessage>> Msgs = new();
    /// <summary>
    /// Message ids are pre-incremented, so the first message gets 90001 and every later one is
    /// larger, whichever conversation it joins.
    /// </summary>
    private static int _nextMsgId = 90000;

    /// <summary>
    /// Acts as the signed-in agent's id and as the tenant id of every seeded conversation. It
    /// matches the first entry in Agents.
    /// </summary>
    private const int Me = 1;
    /// <summary>
    /// Every seeded voice note uses this MIME type and extension, and DemoAudio produces that
    /// container.
    /// </summary>
    private const string DemoAudioMime = "audio/wav";
    private const string DemoAudioExt = ".wav";
    /// <summary>
    /// The only agents the demo knows. Conv looks an operator id up here with First, so seeding an
    /// id not listed would throw. Transfers and the agents listing read names and roles from here
    /// too.
    /// </summary>
    private static readonly (int Id, string Name)[] Agents =
    [
        (1, "Alex Demo"),
        (2, "Elena Castro"),
        (3, "Miguel Ortega"),
    ];

    /// <summary>
    /// Stays null until EnsureWorld runs. The null-forgiving uses below depend on EnsureWorld
    /// having run under the lock first.
    /// </summary>
    private static List<Conversation>? _convs;
    /// <summary>
    /// Set the first time a listing sees any pending attachment, and never cleared afterwards.
    /// </summary>
    private static DateTime? _pendingSince;

    #region Attachments

    // Every attachment with its conversation, and its bytes apart, so listing a
    // conversation never drags images along.
    private static readonly List<(int ConvId, ChatAttachment File)> Atts = new();
    /// <summary>
    /// Raw bytes keyed by attachment id, so the metadata list stays light.
    /// </summary>
    private static readonly Dictionary<long, byte[]> AttBytes = new();
    /// <summary>
    /// Pre-incremented like message ids, so the first attachment is 7001.
    /// </summary>
    private static long _nextAttId = 7000;

    /// <summary>
    /// The conversation's attachment files. Pending files turn stored once a listing
    /// has seen them pending for fifteen seconds, the way the server acknowledges them.
    /// </summary>
    public static List<ChatAttachment> Attachments(int convId)
    {
        // Listing can change attachment state, so the pending check and the read happen under one
        // lock.
        lock (Lock)
        {
            EnsureWorld();
            // The pending check looks at every conversation's attachments, not just the requested
            // one.
            if (Atts.Any(x => x.File.Status == "pending"))
            {
                _pendingSince ??= DateTime.Now;
                // If the first listing that sees a pending file is at t=0, a call at t=10s changes
                // nothing and a call at t=16s flips them. Time passing alone never flips them.
                if (DateTime.Now - _pendingSince > TimeSpan.FromSeconds(15))
                {
                    // A list element can't be changed in place, so each pending tuple is rebuilt
                    // with a copied record. All pending files in all conversations change
                    // together.
                    for (var i = 0; i < Atts.Count; i++)
                    {
                        if (Atts[i].File.Status == "pending")
                            Atts[i] = (Atts[i].ConvId, Atts[i].File with { Status = "stored" });
                    }
                }
            }
            // The result is a new list, so callers can't alter the stored tuples.
            return Atts.Where(x => x.ConvId == convId).Select(x => x.File).ToList();
        }
    }

    /// <summary>A conversation's attachments as the wrapped JSON the server sends.</summary>
    public static string AttachmentsJson(int convId) => new JsonObject
    {
        ["data"] = new JsonArray(Attachments(convId).Select(a => (JsonNode)ToV2(a)).ToArray()),
    }.ToJsonString();

    /// <summary>
    /// Answers a multipart upload the way the server's v2 upload endpoint would:
    /// the message carrying the bytes and the attachment, stored, with its thumb.
    /// </summary>
    public static string UploadJson(int convId, string fileName, byte[] bytes, string mime, string caption)
    {
        // Upload does its own locking. Only the JSON shaping happens outside the lock.
        var f = Upload(convId, fileName, bytes, mime, caption);
        return new JsonObject
        {
            ["data"] = new JsonObject
            {
                ["message"] = new JsonObject
                {
                    ["id"] = f.MessageId,
                    ["conversation_id"] = convId,
                    ["delivery_status"] = "queued",
                },
                ["attachment"] = ToV2(f),
            },
        }.ToJsonString();
    }

    /// <summary>
    /// Maps the record to snake_case server field names. Null properties become JSON nulls, and
    /// created_at is formatted with the invariant culture so it doesn't follow the machine's
    /// locale.
    /// </summary>
    private static JsonObject ToV2(ChatAttachment a) => new()
    {
        ["id"] = a.Id,
        ["message_id"] = a.MessageId,
        ["index"] = a.Index,
        ["direction"] = a.Direction,
        ["kind"] = a.Kind,
        ["mime"] = a.Mime,
        ["name"] = a.Name,
        ["size"] = a.Size,
        ["width"] = a.Width,
        ["height"] = a.Height,
        ["status"] = a.Status,
        ["url"] = a.Url,
        ["thumb_url"] = a.ThumbUrl,
        ["created_at"] = a.CreatedAt?.ToString("yyyy-MM-dd HH:mm:ss",
            CultureInfo.InvariantCulture),
    };

    /// <summary>Bytes of a stored attachment; null for one that is pending, expired or unknown.</summary>
    public static byte[]? AttachmentBytes(long id)
    {
        // The lookup and the byte read share the lock, so a status can't flip between them.
        lock (Lock)
        {
            // The decision rests on the metadata's IsStored, not on whether bytes exist. Expired
            // files keep an empty array in AttBytes, but this still returns null for them.
            return Atts.Any(x => x.File.Id == id && x.File.IsStored)
                ? AttBytes.GetValueOrDefault(id)
                : null;
        }
    }

    /// <summary>
    /// Stands in for the server ingesting a multipart upload the way the v2 endpoint
    /// does: the message carrying the bytes, the attachment with its metadata and
    /// thumbnail, the conversation taken by the uploader.
    /// </summary>
    public static ChatAttachment Upload(int convId, string fileName, byte[] bytes,
        string? mime, string caption)
    {
        lock (Lock)
        {
            // An upload can be the first call, so seeding must happen before Find and Add.
            EnsureWorld();
            // The kind comes from the MIME type only. The file name isn't consulted here.
            var kind = AttachmentsService.KindOf(mime);
            // A kind outside the listed four falls back to a paperclip and the file name, so the
            // preview still says what was sent.
            var preview = kind switch
            {
                "image" => "📷 Foto",
                "audio" => "🎤 Audio",
                "video" => "🎬 Vídeo",
                "contact" => "👤 Contacto",
                _ => "📎 " + fileName,
            };
            // A non-empty caption replaces the kind preview. The message body and the conversation
            // preview both use it.
            var visible = caption.Length > 0 ? caption : preview;
            // The message is recorded as sent by the first agent. Content types other than the
            // four media kinds collapse to "file", while the attachment keeps its own kind.
            var m = Add(convId, MessageDirection.Outbound, "operator", Agents[0].Item2,
                visible, delivery: "sent", contentType: kind is "image" or "audio" or "video" or "document" ? kind : "file");
            // An upload to an unknown conversation still stores the message and attachment. Only
            // the conversation update is skipped.
            var c = Find(convId);
            // Uploading takes the conversation: an existing operator is kept, otherwise the
            // signed-in agent is assigned, and the status becomes Active.
            if (c is not null)
                Replace(c with
                {
                    Status = ConversationStatus.Active,
                    AssignedOperatorId = c.AssignedOperatorId ?? Me,
                    OperatorName = c.OperatorName ?? Agents[0].Item2,
                    LastMessagePreview = visible,
                    LastMessageAt = DateTime.Now,
                });
            // No width or height is passed, so uploaded images carry null dimensions. They are
            // stored at once, and images still get a thumb URL.
            return Attach(m, kind, mime, fileName, bytes);
        }
    }

    // Shaded frame with a light band and a red dot — a real PNG for the image previews.
    private static byte[] DemoPng(int w, int h, int rgb = 0x1565C0)
    {
        // Four bytes per pixel in the Bgra32 order used below, with rows packed at a stride of
        // w*4.
        var px = new byte[w * h * 4];
        for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++)
        {
            var i = (y * w + x) * 4;
            // Runs from 0 at the top row towards 1 at the bottom, driving the darkening outside
            // the band.
            var shade = y / (double)h;
            // The band uses strict bounds with integer division. For 640x480 that covers x
            // 161..479 and y 193..287.
            var cx = x > w / 4 && x < w * 3 / 4 && y > h * 2 / 5 && y < h * 3 / 5;
            // The dot only counts inside the band. Its centre is at (0.62w, 0.5h) with radius
            // 0.02w, so for a 640-wide image it is about 12.8 px at (396.8, 240).
            var dot = cx && Math.Pow(x - w * 0.62, 2) + Math.Pow(y - h * 0.5, 2) < Math.Pow(w * 0.02, 2);
            // The byte casts keep the low eight bits of each shift, splitting rgb into its red,
            // green and blue channels.
            byte R = (byte)(rgb >> 16), G = (byte)(rgb >> 8), B = (byte)rgb;
            if (dot) { R = 0xE6; G = 0x28; B = 0x28; }
            else if (!cx)
            {
                // Mixes the base colour with 30% of full intensity, weighted by shade. A channel
                // keeps its base value at the top row and nears 76 at the bottom.
                R = (byte)(R * (1 - shade) + (0xFFFFFF >> 16) * shade * .3);
                G = (byte)(G * (1 - shade) + (0xFFFFFF >> 8 & 0xFF) * shade * .3);
                B = (byte)(B * (1 - shade) + (0xFFFFFF & 0xFF) * shade * .3);
            }
            else { R = G = B = 0xEB; }
            // Written in B, G, R, A order to match PixelFormats.Bgra32, always fully opaque.
            px[i] = B; px[i + 1] = G; px[i + 2] = R; px[i + 3] = 0xFF;
        }
        // 96 DPI means one pixel per device-independent unit, so the decoded image reports w by h.
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, w * 4);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        // The encoder writes the PNG in memory, and ToArray returns only the bytes written.
        enc.Save(ms);
        return ms.ToArray();
    }

    private static byte[] DemoAudio(double seconds)
    {
        // 16 kHz mono means 4.0 seconds gives 64000 samples, or 128000 data bytes.
        var samples = (int)(seconds * 16000);
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // The u8 literals write raw ASCII bytes. A string overload would add a length prefix and
        // corrupt the header.
        w.Write("RIFF"u8);
        // RIFF size is everything after this field: 36 header bytes plus the data, so 128036 for
        // four seconds.
        w.Write(36 + samples * 2);
        w.Write("WAVEfmt "u8);
        // A fmt chunk of 16 bytes, format 1 (PCM) and one channel follow.
        w.Write(16);
        w.Write((short)1);
        w.Write((short)1);
        w.Write(16000);
        // Byte rate is sample rate times two bytes per sample. Then come a block align of 2 and 16
        // bits per sample.
        w.Write(16000 * 2);
        w.Write((short)2);
        w.Write((short)16);
        w.Write("data"u8);
        // Data length in bytes must agree with the RIFF size above. BinaryWriter writes integers
        // little-endian, as WAV expects.
        w.Write(samples * 2);
        for (var i = 0; i < samples; i++)
            w.Write((short)(Math.Sin(2 * Math.PI * 330 * i / 16000) * 8000));
        w.Flush();
        return ms.ToArray();
    }

    private static byte[] DemoPdf()
    {
        // The page content stream: select font F1 at size 22, move to (40, 200) and draw the text.
        const string content = "BT /F1 22 Tf 40 200 Td (Factura de octubre - demo) Tj ET";
        // Objects are numbered 1..5 by array position, and the "n 0 R" references inside them
        // depend on that order.
        var objs = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 420 300] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        };
        var sb = new StringBuilder("%PDF-1.4\n");
        var offs = new List<int>();
        for (var i = 0; i < objs.Length; i++)
        {
            // Each object's start offset is the builder's length before it. This equals the byte
            // offset only while every character is ASCII.
            offs.Add(sb.Length);
            sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n");
        }
        var xref = sb.Length;
        // The xref starts with the free entry for object 0. Every entry is exactly 20 bytes
        // including the trailing space and newline.
        sb.Append($"xref\n0 {objs.Length + 1}\n0000000000 65535 f \n");
        foreach (var off in offs)
            sb.Append($"{off:D10} 00000 n \n");
        // Size counts object 0 too, so six here. startxref points at the xref keyword recorded
        // above.
        sb.Append($"trailer\n<< /Size {objs.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    #endregion

    /// <summary>
    /// Seeds the world once. Later calls return immediately, so reseeding needs _convs set back to
    /// null. Callers must hold Lock.
    /// </summary>
    static void EnsureWorld()
    {
        // The non-null check is the only guard against a second seeding, so messages would
        // otherwise be added twice.
        if (_convs is not null) return;
        // One captured "now" keeps all relative times in a seeding consistent with each other.
        var now = DateTime.Now;
        _convs = new List<Conversation>();

        // ---- 1. WhatsApp, a customer asking for a person ----
        _convs.Add(Conv(501, ConversationChannel.WhatsApp, ConversationStatus.Waiting,
            "Marta López", "+44 7700 900101", 3, 2));
        // Customer messages pass a null delivery status. Ticks are only shown on outbound ones.
        Add(501, MessageDirection.Inbound, "customer", "Marta López",
            "Hola, tengo un problema con la factura de octubre",
            delivery: null, at: Ago(12));
        Add(501, MessageDirection.Outbound, "ai", "Asistente IA",
            "Hola Marta, lo siento. ¿Me dices el número de factura o el DNI del titular y lo reviso?",
            delivery: "read", at: Ago(11));
        Add(501, MessageDirection.Inbound, "customer", "Marta López",
            "Prefiero hablar con una persona, por favor",
            delivery: null, at: Ago(4));
        // System lines go last here, and the preview pass at the end skips them, so the preview
        // stays the customer's request.
        AddSystem(501, "El cliente ha pedido hablar con una persona.");

        // ---- 2. WhatsApp, attachments of every kind ----
        _convs.Add(Conv(502, ConversationChannel.WhatsApp, ConversationStatus.Active,
            "Carlos Ruiz", "+44 7700 900102", 25, 0, Me));
        Add(502, MessageDirection.Inbound, "customer", "Carlos Ruiz",
            "¿Podéis pasar mañana a revisar el router? Se corta cada tarde",
            delivery: null, at: Ago(40));
        Add(502, MessageDirection.Outbound, "operator", Agents[0].Item2,
            "Claro, Carlos. Mañana entre 9 y 11 pasa un técnico. ¿Te va bien?",
            delivery: "read", at: Ago(35));
        Add(502, MessageDirection.Inbound, "customer", "Carlos Ruiz",
            "Perfecto, gracias. El portal es el 2.5 de la calle Mayor",
            delivery: null, at: Ago(25));
        // Attach takes the message Add returns, so the attachment gets that message's id,
        // direction and time.
        Attach(Add(502, MessageDirection.Inbound, "customer", "Carlos Ruiz",
            "📷 [Foto] Router con la luz «LOS» en rojo.",
            contentType: "image", at: Ago(24)),
            "image", "image/png", "router.png", DemoPng(640, 480), width: 640, height: 480);
        Attach(Add(502, MessageDirection.Inbound, "customer", "Carlos Ruiz",
            "🎤 Se me corta justo a las ocho, cuando llegan los críos.",
            contentType: "audio", at: Ago(23)),
            "audio", DemoAudioMime, "nota-de-voz" + DemoAudioExt, DemoAudio(4.0));
        Attach(Add(502, MessageDirection.Inbound, "customer", "Carlos Ruiz",
            "📎 [Archivo adjunto: application/pdf]",
            contentType: "document", at: Ago(22)),
            "document", "application/pdf", "factura-octubre.pdf", DemoPdf());
        // The video is 4096 bytes computed from the index, enough to have a size and a
        // downloadable body.
        Attach(Add(502, MessageDirection.Inbound, "customer", "Carlos Ruiz",
            "📎 [Archivo adjunto: video/mp4]",
            contentType: "video", at: Ago(21)),
            "video", "video/mp4", "luces-router.mp4", Enumerable.Range(0, 4096).Select(i => (byte)(i * 31)).ToArray());
        // One still pending: it turns stored once the listing has seen it for a while.
        Attach(Add(502, MessageDirection.Inbound, "customer", "Carlos Ruiz",
            "📷 [Foto]", contentType: "image", at: Ago(20)),
            "image", "image/png", "portal.png", DemoPng(480, 640, 0x2E7D32), width: 480, height: 640, pending: true);
        // Added after the attachments, so it becomes this conversation's preview.
        Add(502, MessageDirection.Inbound, "customer", "Carlos Ruiz",
            "Mil gracias 😊👍 ¡Hasta mañana! 🇪🇸", delivery: null, at: Ago(19));
        // An attachment the provider no longer keeps.
        Attach(Add(503, MessageDirection.Inbound, "customer", "John Smith",
            "📷 [Foto]", contentType: "image", at: Ago(144000)),
            "image", "image/jpeg", "old-router.jpg", Array.Empty<byte>(), status: "expired");

        // ---- 3. WhatsApp, English customer with translation ----
        _convs.Add(Conv(503, ConversationChannel.WhatsApp, ConversationStatus.Ai,
            "John Smith", "+44 7700 900123", 60, 1,
            lang: "en"));
        Add(503, MessageDirection.Inbound, "customer", "John Smith",
            "Hi, I'm renting a flat in town for two months. Do you offer short-term internet?",
            "Hola, alquilo un piso en el pueblo dos meses. ¿Tenéis internet temporal?",
            at: Ago(62));
        Add(503, MessageDirection.Outbound, "ai", "Asistente IA",
            "Sí, tenemos tarifa de temporada sin permanencia. ¿En qué dirección?",
            "Yes, we have a seasonal plan with no commitment. What's the address?",
            delivery: "delivered", at: Ago(61));
        Add(503, MessageDirection.Inbound, "customer", "John Smith",
            "Calle Mayor 14, 2nd floor",
            "Calle Mayor 14, 2º piso", at: Ago(60));

        // ---- 4. WhatsApp whose messaging window has expired ----
        _convs.Add(Conv(504, ConversationChannel.WhatsApp, ConversationStatus.Active,
            "Lucía Fernández", "+44 7700 900104", 1800, 0, Me));
        // The window-status branch treats this contact as expired, by contact name.
        Add(504, MessageDirection.Inbound, "customer", "Lucía Fernández",
            "Gracias, ya funciona todo", delivery: null, at: Ago(1800));

        // ---- 5. WhatsApp answered by the AI, closed ----
        _convs.Add(Conv(505, ConversationChannel.WhatsApp, ConversationStatus.Closed,
            "Ana Torres", "+44 7700 900105", 1200, 0,
            closedAt: Ago(1200)));
        Add(505, MessageDirection.Inbound, "customer", "Ana Torres",
            "¿A qué hora cerráis hoy?", delivery: null, at: Ago(1260));
        Add(505, MessageDirection.Outbound, "ai", "Asistente IA",
            "Hoy abrimos hasta las 19:00.", delivery: "read", at: Ago(1259));
        AddSystem(505, "La conversación ha sido cerrada.");

        // ---- 6. Chat on the website, with navigation context ----
        _convs.Add(Conv(601, ConversationChannel.WebChat, ConversationStatus.Waiting,
            "Pedro Jiménez", null, 8, 1,
            email: "contacto@oficina.example") with
        {
            PageTitle = "Tarifas de fibra",
        });
        Add(601, MessageDirection.Inbound, "visitor", "Pedro Jiménez",
            "Quiero contratar 1 Gb para la oficina. ¿Me llama alguien?",
            at: Ago(8));
        AddSystem(601, "El visitante ha pedido hablar con una persona.");

        // A website chat with no contact name or phone.
        _convs.Add(Conv(602, ConversationChannel.WebChat, ConversationStatus.Ai,
            null, null, 90, 0) with
        {
            PageTitle = "Cobertura",
        });
        Add(602, MessageDirection.Inbound, "visitor", null,
            "¿Llega la fibra a Almacelles?",
            at: Ago(92));
        Add(602, MessageDirection.Outbound, "ai", "Asistente IA",
            "Sí, tenemos cobertura en todo Almacelles. ¿Te ayudo a comprobar tu dirección?",
            at: Ago(91));

        // ---- 7. Phone calls, both answered by the AI ----
        _convs.Add(Conv(701, ConversationChannel.Voice, ConversationStatus.Ai,
            null, "+44 7700 900201", 15, 0, closedAt: Ago(15)));
        Add(701, MessageDirection.Outbound, "ai", "Asistente IA",
            "Norvanet, buenos días. Soy el asistente virtual, ¿en qué puedo ayudarte?",
            at: Ago(19));
        // Call turns from the caller use an empty sender type and no sender name.
        Add(701, MessageDirection.Inbound, "", null,
            "Hola, no tengo internet desde esta mañana",
            at: Ago(18.5));
        Add(701, MessageDirection.Outbound, "ai", "Asistente IA",
            "Vaya. ¿Me dices el DNI del titular para mirar la línea?",
            at: Ago(18));
        Add(701, MessageDirection.Inbound, "", null,
            "Cuarenta y siete, ocho, nueve, uno, dos, tres, cuatro, X",
            at: Ago(17));
        Add(701, MessageDirection.Outbound, "ai", "Asistente IA",
            "Gracias. Veo una avería en tu zona; está prevista para las 14:00. Te he abierto una incidencia.",
            at: Ago(16));
        AddSystem(701, "Llamada telefónica finalizada.");

        _convs.Add(Conv(702, ConversationChannel.Voice, ConversationStatus.Ai,
            null, "+44 7700 900202", 1, 0));
        Add(702, MessageDirection.Outbound, "ai", "Asistente IA",
            "Norvanet, buenas tardes. ¿En qué puedo ayudarte?",
            at: Ago(1.5));
        Add(702, MessageDirection.Inbound, "", null,
            "Quería cambiar mi tarifa a una más rápida",
            at: Ago(1));

        // The last message preview comes from the timeline.
        for (var i = 0; i < _convs.Count; i++)
        {
            // Conversations without any message keep a null preview.
            if (Msgs.TryGetValue(_convs[i].Id, out var ms))
            {
                // Only system lines are skipped, so a message with an attachment can be the
                // preview through its text body.
                var last = ms.LastOrDefault(m => m.SenderType != "system");
                if (last is not null) _convs[i] = _convs[i] with { LastMessagePreview = last.Body };
            }
        }

        // Fractional minutes work, so 18.5 means eighteen and a half minutes ago.
        DateTime Ago(double minutes) => now.AddMinutes(-minutes);

        // Every seeded conversation belongs to tenant Me and defaults to Spanish. Its creation
        // time is put 30 minutes before its last message.
        Conversation Conv(int id, ConversationChannel ch, ConversationStatus st,
            string? name, string? phone, double lastMin, int unread = 0, int? op = null,
            string? lang = null, string? email = null, DateTime? closedAt = null) => new()
        {
            Id = id, TenantId = Me, Channel = ch, Status = st, ContactName = name,
            ContactPhone = phone, ContactEmail = email, AssignedOperatorId = op,
            OperatorName = op is null ? null : Agents.First(a => a.Id == op).Name,
            DetectedLanguage = lang ?? "es",
            UnreadCount = unread,
            LastMessageAt = Ago(lastMin),
            CreatedAt = Ago(lastMin + 30),
            ClosedAt = closedAt,
        };
    }

    /// <summary>Answers a conversations request from the demo world, or null when it has none.</summary>
    public static string? Response(APIEndpoint endpoint, object? body)
    {
        // Reads and changes happen under one lock, so concurrent requests see the world change one
        // request at a time.
        lock (Lock)
        {
            EnsureWorld();
            // A non-numeric argument becomes 0, which no conversation uses, so id-based branches
            // answer "not found".
            var id = int.TryParse(endpoint.Arg, out var n) ? n : 0;
            switch (endpoint.Kind)
            {
                case EndpointKind.ConvList:
                    // SortTime decides the order, newest first. The list is a copy, so
                    // serialisation doesn't hold references into the live list.
                    return Ok(_convs!.OrderByDescending(c => c.SortTime).ToList());

                case EndpointKind.ConvDetail:
                {
                    var c = Find(id);
                    if (c is null) return Fail("Conversación no encontrada");
                    // Reading the detail clears the unread badge. Records are immutable, so the
                    // result is fetched again rather than returning the stale c.
                    Replace(c with { UnreadCount = 0 });
                    return Ok(Find(id));
                }

                case EndpointKind.ConvMessages:
                {
                    // Clients can poll with after_id and get only messages newer than the last
                    // they hold.
                    var after = AfterId(endpoint.Path);
                    var c = Find(id);
                    // Fetching messages also clears unread. An unknown id gives an empty list with
                    // success rather than an error.
                    if (c is not null) Replace(c with { UnreadCount = 0 });
                    return Ok(Msgs.GetValueOrDefault(id, new List<ChatMessage>())
                        .Where(m => m.Id > after).ToList());
                }

                case EndpointKind.ConvWindowStatus:
                {
                    // Only the seeded contact's conversation reports a closed window. Any other
                    // id, including unknown ones, reports it open with 50000 seconds left.
                    var expired = Find(id)?.ContactName == "Lucía Fernández";
                    return Json.Serialize(new
                    {
                        success = true,
                        channel = "whatsapp",
                        window = new
                        {
                            open = !expired,
                            seconds_remaining = expired ? 0 : 50000,
                            template_configured = true,
                        },
                    });
                }

                case EndpointKind.ConvSend:
                {
                    var c = Find(id);
                    if (c is null) return Fail("Conversación no encontrada");
                    // A missing body becomes empty text. The message is still recorded.
                    var text = Str(body, "body") ?? "";
                    var lang = Str(body, "customer_language");
                    // The echo translation only happens in bidirectional mode with a non-empty
                    // language code. It is the text tagged with that code, not a real translation.
                    var translate = Str(body, "translation_mode") == "bidirectional" && !string.IsNullOrEmpty(lang);
                    // Positional arguments here fill the translated text and the delivery status
                    // "sent".
                    var m = Add(id, MessageDirection.Outbound, "operator", Agents[0].Item2, text,
                        translate ? $"[{lang}] {text}" : null, "sent");
                    // Sending implies taking the chat. Status becomes Active, an existing operator
                    // stays, and the preview and time move to this message.
                    Replace(c with
                    {
                        Status = ConversationStatus.Active,
                        AssignedOperatorId = c.AssignedOperatorId ?? Me,
                        OperatorName = c.OperatorName ?? Agents[0].Item2,
                        LastMessagePreview = text,
                        LastMessageAt = DateTime.Now,
                    });
                    return Ok(m);
                }

                case EndpointKind.ConvTake:
                {
                    var c = Find(id);
                    if (c is null) return Fail("Conversación no encontrada");
                    // Only a conversation held by a different agent is refused. Unassigned ones
                    // and ones already held by Me are taken.
                    if (c.AssignedOperatorId is { } op && op != Me)
                        return Fail("Ya la está atendiendo otra persona");
                    // The system line is added before the record update. Both happen, because
                    // nothing between them can fail.
                    AddSystem(id, "Alex Demo ha tomado la conversación.");
                    Replace(c with
                    {
                        Status = ConversationStatus.Active,
                        AssignedOperatorId = Me,
                        OperatorName = "Alex Demo",
                    });
                    return OkTrue();
                }

                case EndpointKind.ConvTransfer:
                {
                    var c = Find(id);
                    if (c is null) return Fail("Conversación no encontrada");
                    // A missing or non-numeric target becomes 0.
                    var target = Num(body, "target_user_id");
                    // FirstOrDefault on a tuple array yields (0, null) when nothing matches, so
                    // the null name falls back to a generic label. The target id is still stored
                    // as is.
                    var name = Agents.FirstOrDefault(a => a.Id == target).Name ?? "otro agente";
                    AddSystem(id, $"Alex Demo ha transferido el chat a {name}.");
                    Replace(c with
                    {
                        Status = ConversationStatus.Active,
                        AssignedOperatorId = target,
                        OperatorName = name,
                    });
                    return OkTrue();
                }

                case EndpointKind.ConvTransferToAi:
                {
                    var c = Find(id);
                    if (c is null) return Fail("Conversación no encontrada");
                    // Handing to the assistant clears the operator, so a later take succeeds for
                    // anyone.
                    AddSystem(id, "La conversación ha sido transferida al asistente IA.");
                    Replace(c with
                    {
                        Status = ConversationStatus.Ai,
                        AssignedOperatorId = null,
                        OperatorName = null,
                    });
                    return OkTrue();
                }

                case EndpointKind.ConvClose:
                {
                    var c = Find(id);
                    if (c is null) return Fail("Conversación no encontrada");
                    AddSystem(id, "La conversación ha sido cerrada.");
                    // Closing keeps the assigned operator. Only status and close time change.
                    Replace(c with
                    {
                        Status = ConversationStatus.Closed,
                        ClosedAt = DateTime.Now,
                    });
                    return OkTrue();
                }

                case EndpointKind.ConvAgents:
                    // Role is admin only for the signed-in agent.
                    return Json.Serialize(new
                    {
                        success = true,
                        data = Agents.Select(a => new
                        {
                            id = a.Id,
                            username = a.Name,
                            role = a.Id == Me ? "admin" : "user",
                        }),
                    });

                default:
                    // Null means the demo has no answer and the request falls through to other
                    // handling. Some other kinds get a bare success.
                    return endpoint.Kind.KeepsRawStrings() ? OkTrue() : null;
            }
        }
    }

    /// <summary>
    /// Wraps any payload as success plus data, the envelope every branch shares.
    /// </summary>
    static string Ok<T>(T data) => Json.Serialize(new { success = true, data });
    static string OkTrue() => """{"success":true}""";
    static string Fail(string error) => Json.Serialize(new { success = false, error });

    /// <summary>
    /// Only dictionary bodies are read. Any other body, a missing key or a null value gives null.
    /// </summary>
    static string? Str(object? body, string key)
    {
        if (body is not IDictionary<string, object?> d || !d.TryGetValue(key, out var v)) return null;
        return v?.ToString();
    }

    /// <summary>
    /// Unparsable or missing numbers become 0 rather than throwing.
    /// </summary>
    static int Num(object? body, string key) => int.TryParse(Str(body, key), out var n) ? n : 0;

    /// <summary>
    /// Parses after_id from the raw path. "...?after_id=90012&amp;limit=50" gives 90012. An absent
    /// or bad value gives 0, which returns every message because ids start above it.
    /// </summary>
    static int AfterId(string path)
    {
        var i = path.IndexOf("after_id=", StringComparison.Ordinal);
        // 9 is the length of "after_id=". Split on '&' drops any following parameters.
        return i < 0 || !int.TryParse(path[(i + 9)..].Split('&')[0], out var n) ? 0 : n;
    }

    static Conversation? Find(int id) => _convs!.FirstOrDefault(c => c.Id == id);

    /// <summary>
    /// Swaps the whole record by id. An id no longer present is ignored without error.
    /// </summary>
    static void Replace(Conversation c)
    {
        var i = _convs!.FindIndex(x => x.Id == c.Id);
        if (i >= 0) _convs[i] = c;
    }

    static ChatMessage Add(int convId, MessageDirection dir, string senderType, string? sender,
        string body, string? translated = null, string? delivery = null, DateTime? at = null,
        string contentType = "text")
    {
        // With no time given the message is stamped now, which is the case for sends and system
        // lines.
        var m = new ChatMessage
        {
            Id = ++_nextMsgId,
            ConversationId = convId,
            Direction = dir,
            SenderType = senderType,
            SenderName = sender,
            ContentType = contentType,
            Body = body,
            BodyTranslated = translated,
            DeliveryStatus = delivery,
            CreatedAt = at ?? DateTime.Now,
        };
        // The per-conversation list is made on first use, so messages can be added before their
        // conversation record exists.
        if (!Msgs.TryGetValue(convId, out var list)) Msgs[convId] = list = new();
        list.Add(m);
        return m;
    }

    /// <summary>
    /// System lines are outbound with no delivery status, so they show no ticks.
    /// </summary>
    static void AddSystem(int convId, string text)
        => Add(convId, MessageDirection.Outbound, "system", "Sistema", text);

    // Records the bytes and, for images, a thumbnail URL.
    static ChatAttachment Attach(ChatMessage m, string kind, string? mime, string name,
         byte[] bytes, int? width = null, int? height = null, bool pending = false, string? status = null)
    {
        // Index is always 0: one attachment per message.
        var a = new ChatAttachment
        {
            Id = ++_nextAttId,
            MessageId = m.Id,
            Index = 0,
            Direction = m.IsOutbound ? "outbound" : "inbound",
            Kind = kind,
            Mime = mime,
            Name = name,
            Size = bytes.Length,
            Width = width,
            Height = height,
            Status = status ?? (pending ? "pending" : "stored"),
            Url = $"/api/v2/attachments/{_nextAttId}",
            ThumbUrl = kind == "image" ? $"/api/v2/attachments/{_nextAttId}?variant=thumb" : null,
            CreatedAt = m.CreatedAt,
        };
        // The conversation comes from the message, which keeps attachments listed under the
        // conversation that holds their message.
        Atts.Add((m.ConversationId, a));
        // Bytes are stored even when empty or not yet stored. AttachmentBytes uses the status to
        // decide whether to return them.
        AttBytes[a.Id] = bytes;
        return a;
    }
}
