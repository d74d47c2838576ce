/*
 * Decodes an Opus stream in an OGG container into a 16-bit PCM WAV at 48 kHz. Packets splits the
 * pages of the first logical stream into packets, each tagged with a granule position. ToWav takes
 * the first packet as OpusHead and skips the second, then feeds every later packet through
 * libopus. It drops the pre-skip samples, caps the output at 60 minutes and trims to the last
 * granule. The WAV header is written with a zero length first and rewritten once the sample count
 * is known.
 */
using System.Runtime.InteropServices;

namespace MideVio.Core.Media;

/// <summary>
/// Decodifica OGG/Opus (formato de las notas de voz de WhatsApp) a WAV PCM mediante libopus.
/// </summary>
public static class OggOpus
{
    [DllImport("opus", CallingConvention = CallingConvention.Cdecl)] static extern nint opus_decoder_create(int fs, int channels, out int error);
    [DllImport("opus", CallingConvention = CallingConvention.Cdecl)] static extern int opus_decode(nint st, byte[] data, int len, short[] pcm, int frameSize, int decodeFec);
    [DllImport("opus", CallingConvention = CallingConvention.Cdecl)] static extern void opus_decoder_destroy(nint st);
    const int SampleRate = 48000;
    const int MaxFrame = 5760;        // muestras/canal de la trama más larga (120 ms)
    static readonly TimeSpan MaxDuration = TimeSpan.FromMinutes(60);

    /// <summary>
    /// 47 bytes is a 27-byte page header plus one segment-table byte plus the 19-byte OpusHead
    /// minimum that ToWav checks; OpusHead is searched only in the first 128 bytes.
    /// </summary>
    public static bool IsOggOpus(ReadOnlySpan<byte> head) =>
        head.Length >= 47 && head[..4].SequenceEqual("OggS"u8)
        && head[..Math.Min(head.Length, 128)].IndexOf("OpusHead"u8) >= 0;

    /// <summary>
    /// Escribe un WAV y devuelve la <b>duración real</b> del contenido de audio por separado:
    /// la que diga el encabezado puede ser incorrecta y marcar practicamente toda la nota como muda.
    /// </summary>
    public static TimeSpan ToWav(byte[] ogg, string wavPath)
    {
        using var em = Packets(ogg).GetEnumerator();
        if (!em.MoveNext()) throw new InvalidDataException("OGG vacío");
        byte[] head = em.Current.Packet;
        if (head.Length < 19 || !head.AsSpan(0, 8).SequenceEqual("OpusHead"u8))
            throw new InvalidDataException("No es Opus");
        // Byte 9 holds the channel count and bytes 10–11 the little-endian pre-skip, e.g. 0x38,
        // 0x01 gives 312 samples to drop.
        int channels = head[9];
        if (channels is < 1 or > 2) throw new InvalidDataException($"Opus con {channels} canales no admitido");
        int preskip = head[10] | (head[11] << 8);
        if (!em.MoveNext()) throw new InvalidDataException("Falta OpusTags");
        nint dec = opus_decoder_create(SampleRate, channels, out int derr);
        if (dec == 0 || derr != 0) throw new InvalidDataException($"opus_decoder_create: {derr}");
        long frames = 0;
        long lastGranule = -1;
        // 3600 s × 48000 = 172,800,000 frames per channel.
        long maxFrames = (long)(MaxDuration.TotalSeconds * SampleRate);
        try
        {
            using var fs = new FileStream(wavPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            using var bw = new BinaryWriter(fs);
            WriteWavHeader(bw, channels, 0);
            var pcm = new short[MaxFrame * channels];
            var buf = new byte[pcm.Length * sizeof(short)];
            long skipLeft = preskip;
            while (em.MoveNext())
            {
                var (pkt, granule) = em.Current;
                // The granule is stored before the empty-packet check, so an empty final packet
                // still sets the end position.
                if (granule >= 0) lastGranule = granule;
                if (pkt.Length == 0) continue;
                int n = opus_decode(dec, pkt, pkt.Length, pcm, MaxFrame, 0);
                // A negative result is a decode error; that packet writes nothing, so the audio
                // gets shorter instead of the call failing.
                if (n < 0) continue;
                // With a pre-skip of 312 and a first packet of 960 samples, 312 are skipped, 648
                // are written and skipLeft drops to 0.
                int skip = (int)Math.Min(skipLeft, n);
                skipLeft -= skip;
                int count = n - skip;
                if (count <= 0) continue;
                if (frames + count > maxFrames) count = (int)(maxFrames - frames);   // notas enormes: 60 min
                Buffer.BlockCopy(pcm, skip * channels * sizeof(short), buf, 0, count * channels * sizeof(short));
                bw.Write(buf, 0, count * channels * sizeof(short));
                frames += count;
                if (frames >= maxFrames) break;
            }
            // Si el último granule_position indica menos muestras que las decodificadas,
            // recortar el WAV en esa posición.
            if (lastGranule > preskip && lastGranule - preskip < frames)
            {
                // The granule counts samples including the pre-skip, so a granule of 48312 with a
                // pre-skip of 312 leaves 48000 frames (1 s), and the file is cut to the 44-byte
                // header plus that data.
                frames = lastGranule - preskip;
                fs.SetLength(44 + frames * channels * sizeof(short));
            }
            // Buffered samples must reach the stream before seeking back, or they would be written
            // after the header.
            bw.Flush();
            fs.Position = 0;
            WriteWavHeader(bw, channels, frames * channels * sizeof(short));
        }
        finally { opus_decoder_destroy(dec); }
        if (frames == 0) throw new InvalidDataException("Sin audio");
        return TimeSpan.FromSeconds(frames / (double)SampleRate);
    }

    static void WriteWavHeader(BinaryWriter w, int channels, long dataBytes)
    {
        // Clamped so that 36 + data still fits in the uint RIFF size.
        uint data = (uint)Math.Min(dataBytes, uint.MaxValue - 36);
        w.Write("RIFF"u8); w.Write(36u + data);
        w.Write("WAVE"u8); w.Write("fmt "u8); w.Write(16);
        w.Write((short)1); w.Write((short)channels);
        w.Write(SampleRate); w.Write(SampleRate * channels * 2);
        w.Write((short)(channels * 2)); w.Write((short)16);
        w.Write("data"u8); w.Write(data);
    }

    /// <summary>Recorre el OGG y devuelve cada paquete con su granule_position al cerrarse.</summary>
    internal static System.Collections.Generic.IEnumerable<(byte[] Packet, long Granule)> Packets(byte[] ogg)
    {
        int pos = 0;
        int? serial = null;
        var partial = new MemoryStream();
        // Enumeration stops at the first spot that is not an "OggS" capture pattern with version
        // byte 0.
        while (pos + 27 <= ogg.Length && ogg.AsSpan(pos, 4).SequenceEqual("OggS"u8) && ogg[pos + 4] == 0)
        {
            long granule = BitConverter.ToInt64(ogg, pos + 6);
            int pageSerial = BitConverter.ToInt32(ogg, pos + 14);
            int nSegs = ogg[pos + 26];
            int segTable = pos + 27;
            int body = segTable + nSegs;
            if (body > ogg.Length) yield break;   // página truncada
            int size = 0; for (int i = 0; i < nSegs; i++) size += ogg[segTable + i];
            if (body + size > ogg.Length) yield break;
            // The first page's serial fixes the stream; pages carrying any other serial are
            // stepped over.
            serial ??= pageSerial;
            if (pageSerial == serial)
            {
                int p = body;
                var endsHere = new System.Collections.Generic.List<byte[]>();
                // El granule vale −1 en las páginas de continuación de paquetes largos.
                for (int i = 0; i < nSegs; i++)
                {
                    int len = ogg[segTable + i];
                    partial.Write(ogg, p, len);
                    p += len;
                    // A segment of 255 bytes means the packet continues, possibly on the next
                    // page, so partial carries it across pages.
                    if (len < 255) { endsHere.Add(partial.ToArray()); partial.SetLength(0); }
                }
                // Varios paquetes pueden cerrarse en la misma página; sólo el último lleva el granule.
                for (int i = 0; i < endsHere.Count; i++) yield return (endsHere[i], i == endsHere.Count - 1 ? granule : -1);
            }
            pos = body + size;
        }
    }
}
