using I76.Formats.Vfs;

namespace I76.Formats.Audio;

/// <summary>Decoded PCM from a standard `RIFF WAVE` stream (channels, sample rate, bits per sample
/// and the raw `data` chunk). A MIDS `GAS0` prefix is stripped before parsing.</summary>
public sealed record Pcm(int Channels, int Rate, int Bits, byte[] Data)
{
    /// <summary>
    /// Bytes per frame is Channels·Bits/8; e.g. 22050 bytes of 16-bit mono at 11025 Hz gives
    /// 22050/2/11025 = 1 second. Any zero field yields 0 instead of dividing by zero.
    /// </summary>
    public float Seconds => Rate > 0 && Channels > 0 && Bits > 0
        ? (float)Data.Length / (Channels * Bits / 8) / Rate
        : 0;
}

public static class SoundFiles
{
    /// <summary>The bytes for a sound: the named file itself, or, when it's missing, the paired
    /// `.gpw` (then `.wav`) with the same stem, or a companion source. A `GAS0` prefix (28 bytes) is
    /// stripped; null when nothing is found.</summary>
    public static byte[] ReadRiff(AssetVfs vfs, string name)
    {
        var raw = vfs.TryRead(name);
        if (raw == null)
        {
            int dot = name.LastIndexOf('.');
            string stem = dot < 0 ? name : name[..dot];
            // The fallback swaps only the last extension, so "a.b.wav" becomes "a.b.gpw" before
            // "a.b.wav".
            raw = vfs.TryRead(stem + ".gpw") ?? vfs.TryRead(stem + ".wav");
        }
        if (raw == null)
        {
            // Not in the archive: a companion source may still hold it.
            var alt = CompanionSounds.For(vfs, name);
            // Recursion ends only if the companion source does not itself point to another
            // companion for the same name.
            return alt == null ? null : ReadRiff(alt, name);
        }
        // The length test keeps a tiny file that merely starts with "GAS0" from being sliced; only
        // then are the 28 header bytes dropped to expose the RIFF stream.
        if (raw.Length > 32 && raw[0] == (byte)'G' && raw[1] == (byte)'A' && raw[2] == (byte)'S' && raw[3] == (byte)'0')
            raw = raw[28..];
        return raw;
    }

    /// <summary>hear_voice_max/_min from the asset's GAS header (ints at offsets 4/8); a negative
    /// value falls back to its default, and (50, 1) is returned when there is no GAS header
    /// (a plain RIFF `.wav`).</summary>
    public static (int Max, int Min) Limits(AssetVfs vfs, string name)
    {
        var hdr = Header(vfs, name);
        if (hdr == null) return (50, 1);
        // The header ints are read in machine byte order; the 28-byte minimum checked in Header
        // keeps offsets 4 and 8 in range.
        int max = System.BitConverter.ToInt32(hdr, 4), min = System.BitConverter.ToInt32(hdr, 8);
        return (max < 0 ? 50 : max, min < 0 ? 1 : min);
    }

    /// <summary>True when the GAS header's int at offset 12 is greater than zero; false when it
    /// isn't or there is no GAS header.</summary>
    public static bool Loops(AssetVfs vfs, string name)
    {
        var hdr = Header(vfs, name);
        return hdr != null && System.BitConverter.ToInt32(hdr, 12) > 0;
    }

    /// <summary>The whole asset when it starts with a GAS header (at least 28 bytes), resolved the
    /// same way as <see cref="ReadRiff"/>; null for a plain RIFF .wav or an unresolvable name.</summary>
    private static byte[] Header(AssetVfs vfs, string name)
    {
        var raw = vfs.TryRead(name);
        if (raw == null)
        {
            int dot = name.LastIndexOf('.');
            string stem = dot < 0 ? name : name[..dot];
            raw = vfs.TryRead(stem + ".gpw") ?? vfs.TryRead(stem + ".wav");
        }
        if (raw == null)
        {
            var alt = CompanionSounds.For(vfs, name);
            return alt == null ? null : Header(alt, name);
        }
        // This threshold is 28 here but ReadRiff needs more than 32 bytes before it strips, so a
        // 28–32 byte GAS file reports a header yet keeps its prefix in ReadRiff.
        return raw.Length >= 28 && raw[0] is (byte)'G' && raw[1] is (byte)'A' && raw[2] is (byte)'S' && raw[3] is (byte)'0'
            ? raw : null;
    }

    /// <summary>Asset → PCM; handles a RIFF asset, a paired `.gpw`, or a `GAS0`-wrapped RIFF.</summary>
    public static Pcm Read(AssetVfs vfs, string name)
    {
        var riff = ReadRiff(vfs, name);
        return riff == null ? null : Parse(riff);
    }

    /// <summary>Lane volume: the GAS header's int at offset 16, or 100 when the asset has no GAS
    /// header, the value is negative, or the asset can't be found.</summary>
    public static int Volume(AssetVfs vfs, string name)
    {
        var raw = vfs.TryRead(name);
        if (raw == null)
        {
            int dot = name.LastIndexOf('.');
            string stem = dot < 0 ? name : name[..dot];
            raw = vfs.TryRead(stem + ".gpw") ?? vfs.TryRead(stem + ".wav");
        }
        // Still missing: a companion source may carry it, GAS header intact — same resolution Header() uses.
        if (raw == null)
        {
            var alt = CompanionSounds.For(vfs, name);
            return alt == null ? 100 : Volume(alt, name);
        }
        return Volume(raw);
    }

    /// <summary>The bytes version of <see cref="Volume(AssetVfs, string)"/>, for a caller that
    /// already holds the file contents.</summary>
    public static int Volume(System.ReadOnlySpan<byte> file)
    {
        // Anything shorter than the 28-byte GAS header, or without the "GAS0" tag, counts as
        // having no volume data.
        if (file.Length < 28 || file[0] != (byte)'G' || file[1] != (byte)'A' || file[2] != (byte)'S' || file[3] != (byte)'0') return 100;
        // Reads 4 bytes at offset 16, so the 28-byte minimum above keeps it in bounds.
        int v = System.BitConverter.ToInt32(file[16..]);
        // Negative = unset, so 100 (the no-data default) stands in.
        return v < 0 ? 100 : v;
    }

    /// <summary>Volume percent → decibels: 4 dB per doubling relative to 100 (<c>4·log2(v/100)</c>);
    /// 0 or below is silence (-80 dB).</summary>
    public static float VolumeDb(int percent) =>
        percent <= 0 ? -80f : (4f * System.MathF.Log2(percent / 100f));

    public static Pcm Parse(byte[] riff)
    {
        // Anything that isn't RIFF/WAVE yields null rather than throwing.
        if (riff.Length < 12 || Bin.Latin1(riff.AsSpan(0, 4)) != "RIFF" || Bin.Latin1(riff.AsSpan(8, 4)) != "WAVE") return null;
        int pos = 12;
        // These defaults (mono, 11025 Hz, 8-bit) apply when no "fmt " chunk comes before or after
        // "data".
        int ch = 1, rate = 11025, bits = 8;
        byte[] data = null;
        while (pos + 8 <= riff.Length)
        {
            string id = Bin.Latin1(riff.AsSpan(pos, 4));
            long size = Bin.U32(riff, pos + 4);
            int start = pos + 8;
            // A chunk declaring more bytes than remain is clamped to the end of the buffer, so a
            // truncated file still yields its partial data.
            if (size > riff.Length - start) size = riff.Length - start;
            // A short "fmt " chunk at the very end is skipped and leaves the defaults in place.
            if (id == "fmt " && start + 16 <= riff.Length)
            {
                ch = Bin.U16(riff, start + 2);
                rate = (int)Bin.U32(riff, start + 4);
                bits = Bin.U16(riff, start + 14);
            }
            else if (id == "data")
                data = riff.AsSpan(start, (int)size).ToArray();
            // RIFF chunks are padded to even length, so an odd size skips one pad byte; e.g. size
            // 5 moves pos by 8+5+1.
            pos = start + (int)size + (int)(size & 1);
        }
        return data == null ? null : new Pcm(ch, rate, bits, data);
    }
}
