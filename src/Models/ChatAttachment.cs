/*
 * Immutable record for one chat-message attachment, read and written as JSON, with defaults for
 * kind, MIME type, name and status when none is supplied. The JsonIgnore properties are computed
 * from those fields on each read and never serialized. They give kind and status flags, a readable
 * size, and a risk check that combines a case-insensitive extension lookup with exact MIME
 * matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MideVio.Models;

public sealed record ChatAttachment
{
    public long Id { get; init; }
    public int MessageId { get; init; }
    public int Index { get; init; }

    public string Direction { get; init; }
    public string Kind { get; init; } = "other";
    public string Mime { get; init; } = "application/octet-stream";
    public string Name { get; init; } = "Adjunto";
    public long Size { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }

    public string Status { get; init; } = "stored";
    public string? Url { get; init; }
    public string? ThumbUrl { get; init; }

    public DateTime? CreatedAt { get; init; }

    // ── Propiedades computadas ──────────────────────────────────────────

    [JsonIgnore]
    public bool IsStored => Status == "stored";

    /// <summary>
    /// Stickers count as images too.
    /// </summary>
    [JsonIgnore]
    public bool IsImage => Kind is "image" or "sticker";

    [JsonIgnore]
    public bool IsAudio => Kind == "audio";

    [JsonIgnore]
    public bool IsVideo => Kind == "video";

    [JsonIgnore]
    public string SizeText
    {
        get
        {
            // Thresholds use binary units and KB uses integer division, so 1536 gives "1 KB",
            // while 3145728 gives "3.0 MB" with one decimal; negative sizes fall into the byte
            // branch.
            return Size switch
            {
                < 1024             => $"{Size} B",
                < 1024L * 1024     => $"{Size / 1024L} KB",
                _                  => $"{Size / (1024.0 * 1024):0.0} MB"
            };
        }
    }

    /// <summary>
    /// Extensiones y MIME ejecutables/scriptables que conviene abrir con cuidado.
    /// </summary>
    [JsonIgnore]
    public bool IsRiskyToOpen
    {
        get
        {
            // GetExtension returns the last extension with its dot, such as ".EXE" for
            // "Setup.EXE", which the set matches ignoring case; a name without one yields an empty
            // string that is not in the set. MIME values are compared exactly, case included.
            string ext = Path.GetExtension(Name);
            return RiskyExtensions.Contains(ext)
                || Mime is "application/x-dosexec"
                         or "application/x-msdownload"
                         or "text/html"        // puede llevar scripts
                         or "image/svg+xml"    // puede llevar scripts
                         or "application/javascript";
        }
    }

    private static readonly HashSet<string> RiskyExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".vbe", ".js",
        ".jse", ".wsf", ".wsh", ".msi", ".msp", ".scr", ".pif", ".lnk", ".url",
        ".hta", ".htm", ".html", ".svg", ".jar", ".reg", ".cpl", ".dll", ".sys",
        ".iso", ".img", ".vhd", ".vhdx", ".appx", ".msix", ".appinstaller",
        ".chm", ".docm", ".xlsm", ".pptm", ".xlam", ".py", ".sh"
    };
}
