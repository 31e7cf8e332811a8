namespace I76.Net;

/// <summary>
/// The delta that rides inside a snapshot packet to a client it's coming to.
/// Plain XOR against what they acknowledged, then run-length the stream of
/// zero bytes every fixed offset leaves - only the car you're nearby and the
/// socket minutes ago are where they were.
/// </summary>
public static class XorDelta
{
    /// <summary>Append the delta of <paramref name="cur"/> against
    /// <paramref name="baseline"/>: a bytes field <b>XorBytes</b> encodes -
    /// length, then runs of 4-bit counts alternating skip and XOR.</summary>
    public static void Write(NetWriter w, ReadOnlySpan<byte> cur, ReadOnlySpan<byte> baseline)
    {
        // Up to 1024 bytes the XOR scratch buffer lives on the stack, and larger snapshots take
        // the heap so a big payload can't overflow the stack.
        Span<byte> x = cur.Length <= 1024 ? stackalloc byte[cur.Length] : new byte[cur.Length];
        for (int i = 0; i < cur.Length; i++)
            x[i] = (byte)(cur[i] ^ (i < baseline.Length ? baseline[i] : 0));
        w.VarU((uint)cur.Length);
        int n = cur.Length, p = 0;
        while (true)
        {
            int skip = 0;
            while (p + skip < n && x[p + skip] == 0) skip++;
            // The rest is all zero, so no run header is written and the terminating 0 byte ends
            // the delta.
            if (p + skip >= n) break;
            int keep = 0;
            // A single zero between two changed bytes stays inside the run, because a one-byte gap
            // costs less than a new header. An isolated zero before the end or a longer gap closes
            // the run.
            while (p + skip + keep < n
                   && (x[p + skip + keep] != 0 || (p + skip + keep + 1 < n && x[p + skip + keep + 1] != 0))) keep++;
            // The header packs skip in the high nibble and keep in the low one, and 15 means a
            // VarU extension follows. Keep is always at least 1 here, so no header is 0 and a 0
            // byte can only be the terminator.
            w.U8((byte)((Math.Min(skip, 15) << 4) | Math.Min(keep, 15)));
            // Skip comes first, then keep, and Read consumes them in that same order. With skip 20
            // and keep 3, the header is 0xF3 followed by VarU 5.
            if (skip >= 15) w.VarU((uint)(skip - 15));
            if (keep >= 15) w.VarU((uint)(keep - 15));
            p += skip;
            for (int i = 0; i < keep; i++) w.U8(x[p + i]);
            p += keep;
        }
        w.U8(0);
    }

    /// <summary>Undo <see cref="Write"/>: the bytes it describes, by XOR back
    /// onto <paramref name="baseline"/> - which has seen the sender's latest
    /// snapshot, acked or not, so every zero byte left is interest this client
    /// genuinely shares. <paramref name="max"/> caps a length a hostile packet
    /// may claim.</summary>
    public static byte[] Read(ref NetReader r, ReadOnlySpan<byte> baseline, int max = 4096)
    {
        uint n = r.VarU();
        // The length is checked before allocation, so a claimed size above max never reaches new
        // byte[].
        if (n > max) throw new WireException($"delta of {n} bytes");
        byte[] o = new byte[(int)n];
        int copy = Math.Min(baseline.Length, (int)n);
        baseline[..copy].CopyTo(o);
        int p = 0;
        while (true)
        {
            byte h = r.U8();
            if (h == 0) break;
            int skip = h >> 4, keep = h & 15;
            // Each extension is clamped below 2^30, so skip and keep stay well inside int range
            // even for a hostile VarU.
            if (skip == 15) skip += (int)Math.Min(r.VarU(), (1u << 30) - 1);
            if (keep == 15) keep += (int)Math.Min(r.VarU(), (1u << 30) - 1);
            // A run that walks off the end is a bug in whoever wrote the
            // delta, not something a hostile hand managed - but it's cheap to
            // say so precisely than silently truncate.
            if (keep == 0 || (long)p + skip + keep > n) throw new WireException("delta runs past its length");
            p += skip;
            var run = r.Bytes(keep);
            for (int i = 0; i < keep; i++) o[p + i] ^= run[i];
            p += keep;
        }
        return o;
    }
}
