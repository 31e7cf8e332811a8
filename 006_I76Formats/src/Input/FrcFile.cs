using System.Buffers.Binary;

namespace I76.Formats.Input;

/// <summary>Reads the RIFF force-feedback effect file (<c>efct/data</c>), read-only.
/// Every <c>data</c> record inside an <c>efct</c> LIST becomes one effect.</summary>
public static class FrcFile
{
    /// <summary>All effects found in the file's <c>efct</c> LISTs.</summary>
    public static List<FrcEffect> Parse(ReadOnlySpan<byte> d)
    {
        var list = new List<FrcEffect>();
        if (d.Length < 12 || !d[..4].SequenceEqual("RIFF"u8)) return list;
        // The declared RIFF size counts from offset 8, so the walk ends at 8 plus that size,
        // capped at the buffer length when the header claims more than is present.
        Walk(d, 12, Math.Min(d.Length, 8 + (int)BinaryPrimitives.ReadUInt32LittleEndian(d[4..])), false, list);
        return list;
    }

    private static void Walk(ReadOnlySpan<byte> d, int at, int end, bool inEffect, List<FrcEffect> list)
    {
        while (at + 8 <= end)
        {
            var id = System.Text.Encoding.ASCII.GetString(d.Slice(at, 4));
            int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(d[(at + 4)..]), data = at + 8, next = Math.Min(end, data + len);
            // A length past int range reads as negative, and a chunk whose header ends past the
            // bound cannot be read; either stops this level of the walk.
            if (len < 0 || data > end) return; // a corrupt length would otherwise desync the whole walk into empty lists
            // A LIST needs at least its 4-byte type; only an efct list marks its data children as
            // effects, and nested lists pass that flag on afresh.
            if (id == "LIST" && next - data >= 4)
                Walk(d, data + 4, next, System.Text.Encoding.ASCII.GetString(d.Slice(data, 4)) == "efct", list);
            else if (id == "data" && inEffect && Record(d.Slice(data, next - data)) is { } e)
                list.Add(e);
            // RIFF chunks are padded to an even size, so an odd length skips one more byte; for
            // example, a length of 5 at 100 moves on to 114.
            at = data + len + (len & 1);
        }
    }

    /// <summary>One <c>data</c> record: a 4-byte word, a 64-byte NUL-terminated name, then
    /// little-endian dwords from offset 68. Dword 1 is the force type, dword 18 (offset 140) the
    /// source; a type-201 record reads its vector from dword 20 on and gets the fixed 100/-100
    /// pair, any other type takes that pair from dwords 20 and 21.</summary>
    private static FrcEffect? Record(ReadOnlySpan<byte> r)
    {
        return Record(r.ToArray());
    }

    private static FrcEffect? Record(byte[] r)
    {
        // Dword k starts at 68 + 4k — pin that layout with explicit indices rather than re-relative spans.
        int W(int k) => BinaryPrimitives.ReadInt32LittleEndian(r.AsSpan(68 + k * 4));
        // 156 bytes covers dwords up to 21 (68 + 22*4), the last one read for any type.
        if (r.Length < 156) return null;
        var nameSpan = r.AsSpan(4, 64);
        int nul = nameSpan.IndexOf((byte)0); // first embedded NUL, not trailing padding
        var name = System.Text.Encoding.ASCII.GetString(nul < 0 ? nameSpan : nameSpan[..nul]);
        int force = W(1), source = W(18);
        var vector = Array.Empty<int>();
        if (force == 201)
        {
            // Only whole dwords past dword 19 count; a 160-byte record gives (92/4) - 20 = 3.
            int nv = (r.Length - 68) / 4 - 20; // how many vector dwords the record actually holds
            // The source dword sets the vector length, limited by what the record holds and kept
            // within 0..4096 so a negative or huge value cannot size the array.
            vector = new int[Math.Clamp(Math.Min(source, nv), 0, 4096)];
            for (int i = 0; i < vector.Length; i++) vector[i] = W(20 + i);
        }
        return new(name, force, W(3), W(5), W(6), W(16), source, W(12), W(13),
                   force == 201 ? 100 : W(20), force == 201 ? -100 : W(21), vector);
    }
}
