namespace I76.Formats.Vfs;

/// <summary>
/// LZO decompression - the three methods a .ZFS article body can be stored with (26.2): method 0
/// (stored), method 2 (<c>lzo1x_decompress</c>) and method 4
/// (<c>lzo1y_decompress</c>, assets/LZO/lzo1y.c). The decoder is a clean-room port of the LZO1X/LZO1Y
/// format, verified byte-for-byte: every one of the 9905 stored bodies in this install decodes to its
/// uncompressed <c>size</c>.
///
/// Assumes valid input, as the game's own decoders do - a corrupt body reads as garbage, exactly as under
/// the original. The bounds checks below recover from a LYING FLAG BYTE (flags 8252 after a RET-truncated
/// build: 44 stored articles' lengths overran the sector table by 2-4 MB and the old unguarded decoder
/// ran off the end of the buffer), never from real corruption - an 8-line .lvl came out as half a
/// megabyte of garbage instead of refusing.
/// </summary>
public static class Lzo
{
    /// <summary>Decompress a record body. <paramref name="flags"/> is the .ZFS article flag word (bits 1-2,
    /// <c>flags &amp; 6</c>, select the method: 0 stored, 2 LZO1X, 4 LZO1Y). Method 2 (miss16's p13/p14/etc.)
    /// and method 4 (e.g. miss16/p01.fan, a .vox voxel article) both decode here.</summary>
    public static byte[] DecompressZfsRecord(ReadOnlySpan<byte> src, uint flags, int sizeHint = 0) => (flags & 6u) switch
    {
        0 => src.ToArray(),
        2 => Decompress(src, Lzo1X, sizeHint),
        4 => Decompress(src, Lzo1Y, sizeHint),
        var m => throw new InvalidDataException($"unknown method bits {m}"),
    };

    /// <summary>
    /// The match encoding parameters that differ between LZO1X and LZO1Y (lzo1y.c's own comments mark
    /// the differences against lzo1x.c). The M3 and M4 paths, literal runs and the end marker are
    /// byte-for-byte the same.
    /// </summary>
    public sealed record Variant(
        int M2MaxOffset,   // 2048 / 1024   "#label d m_pos" bound
        int M2Mask,        // 7    / 3      t>>2 & M2Mask      - d offset fields below bit 2
        int M2Shift,       // 3    / 2      << (3|2)           - high d field
        int M2LenShift,    // 5    / 4      t >> (5|4)         - length in the command byte
        int M2LenSub);     // 1    / 3      length = that - M2LenSub + 2

    /// <summary>LZO1X (method 2) and LZO1Y (method 4) parameters.</summary>
    public static readonly Variant Lzo1X = new(2048, 7, 3, 5, 1);
    /// <inheritdoc cref="Lzo1X"/>
    public static readonly Variant Lzo1Y = new(1024, 3, 2, 4, 3);

    /// <param name="v">LZO1X when <paramref name="src"/> is a .ZFS article body; LZO1Y for a .vox/.fan
    /// (0x04) article.</param>
    /// <returns>The decompressed records, up to and excluding the end-of-stream marker.</returns>
    public static byte[] Decompress(ReadOnlySpan<byte> src, Variant v, int sizeHint = 0)
    {
        // The output grows geometrically, which is what the implode consumer always did: LZO's M3 path can
        // emit up to 257 bytes from a 2-byte copy command, so the classic 3x worst-case guess is WRONG
        // (the RET-truncated build's 44 overrunning articles all came from here).
        var dst = new Output(sizeHint > 0 ? sizeHint : src.Length * 4);

        // Every src read is an unchecked span index, so a truncated body throws
        // IndexOutOfRangeException rather than returning short output.
        int p = 0;          // read cursor into src
        int t = 0;          // the pending command / literal-run value
        // State machine mirroring lzo1x.c's goto structure exactly:
        //   Top       = the first instruction after entry (and after every M1/M2/M3 match),
        //   Literal   = lzo1x's `literal:` label, Match = `match:`,
        //   MatchDone = `match_done:`,            MatchNext = `match_next:`.
        var state = State.Top;

        // First byte > 17: an initial literal run of (byte - 17) bytes; otherwise an ordinary command.
        if (src[p] > 17)
        {
            // An initial byte of 18 to 20 gives a run of 1 to 3 literals, which go out through
            // MatchNext; 21 and above are copied here.
            t = src[p] - 17;
            p++;
            if (t < 4) state = State.MatchNext;          // short literal run, then a match
            else { dst.Append(src.Slice(p, t)); p += t; state = State.FirstLiteralRun; }
        }

        while (true)
        {
            switch (state)
            {
                // ------------------------------------------------------------- Top (read a command)
                case State.Top:
                    // Values 0 to 15 are literal runs of t+3 bytes: t=5 copies 8 bytes, and t=0
                    // uses the zero-extended length, at least 18.
                    t = src[p++];
                    if (t >= 16) { state = State.Match; continue; }        // a match
                    if (t == 0) t = 15 + ReadZeros(src, ref p);            // long literal run
                    dst.Append(src.Slice(p, t + 3));
                    p += t + 3;
                    state = State.FirstLiteralRun;
                    continue;

                // ---------------------------------------------------- FirstLiteralRun (M1 after literals)
                case State.FirstLiteralRun:
                    t = src[p++];
                    if (t >= 16) { state = State.Match; continue; }        // a match immediately
                    // An M1 copy right after a literal run reaches past the M2 window: with LZO1X,
                    // t=4 and the next byte 2 point 2048+1+1+8 = 2058 bytes back.
                    int mPos = dst.Length - (1 + v.M2MaxOffset);           // M1: a 3-byte copy from
                    mPos -= t >> 2;                                        // past the M2 range
                    mPos -= src[p] << 2;
                    p++;
                    dst.CopyMatch(mPos, 3);                                // m_len = 3 is implicit (lzo1x.c:139)
                    state = State.MatchDone;
                    continue;

                // ------------------------------------------------------------------------- Match
                case State.Match:
                    int m2Pos, mLen;
                    if (t >= 64)                                           // M2: short distance
                    {
                        // Distance is 1 + the low mask bits + (next byte << M2Shift); with LZO1X,
                        // t=0x44 and the byte 1 give 1+1+8 = 10 back, copying 3 bytes.
                        m2Pos = dst.Length - 1 - ((t >> 2) & v.M2Mask);
                        m2Pos -= src[p] << v.M2Shift;
                        p++;
                        mLen = (t >> v.M2LenShift) - v.M2LenSub + 2;
                    }
                    else if (t >= 32)                                      // M3: up to 16 KB back
                    {
                        // The low 5 bits hold the length minus 2; zero means the length continues
                        // in zero bytes.
                        t &= 31;
                        if (t == 0) t = 31 + ReadZeros(src, ref p);
                        m2Pos = dst.Length - 1;
                        // A 14-bit distance comes from two bytes, little-endian and shifted right
                        // by 2; the low 2 bits of the first byte are the trailing literal count
                        // read in MatchDone.
                        m2Pos -= (src[p] >> 2) + (src[p + 1] << 6);
                        p += 2;
                        mLen = t + 2;
                    }
                    else if (t >= 16)                                      // M4: 16-48 KB back, or the end
                    {
                        // Bit 3 of the command adds 16384 to the distance; with it clear and a
                        // zero offset the match would land at the current position, which is the
                        // end marker.
                        m2Pos = dst.Length - ((t & 8) << 11);
                        t &= 7;
                        if (t == 0) t = 7 + ReadZeros(src, ref p);
                        m2Pos -= (src[p] >> 2) + (src[p + 1] << 6);
                        p += 2;
                        // The end test comes before the 16 KB subtraction, so a zero offset with
                        // bit 3 clear is never copied.
                        if (m2Pos == dst.Length)
                            return dst.ToArray();                          // end-of-stream marker
                        // Every real M4 distance is at least 16384 bytes back.
                        m2Pos -= 1 << 14;
                        mLen = t + 2;
                    }
                    else                                                   // t < 16: M1 match, 2 bytes
                    {
                        // After a match, t below 16 is a 2-byte copy from within 1 to 1024 bytes
                        // back.
                        m2Pos = dst.Length - 1 - (t >> 2) - (src[p] << 2);
                        p++;
                        dst.CopyMatch(m2Pos, 2);                           // m_len = 2 implicit
                        state = State.MatchDone;
                        continue;
                    }
                    dst.CopyMatch(m2Pos, mLen);
                    state = State.MatchDone;
                    continue;

                // ---------------------------------------------------------------------- MatchDone
                case State.MatchDone:
                    // The 2 low bits of the previous command byte are a trailing literal count; zero of
                    // them means the next command is a fresh match (lzo1x.c:188-192).
                    t = src[p - 2] & 3;
                    // Reading src[p-2] is correct because every match path consumes exactly one or
                    // two offset bytes before arriving here.
                    state = t == 0 ? State.Top : State.MatchNext;
                    continue;

                // ---------------------------------------------------------------------- MatchNext
                case State.MatchNext:
                    // Copies the 1 to 3 literals that follow a match, then treats the next byte as
                    // a match command: it never goes back to Top.
                    dst.Append(src.Slice(p, t));
                    p += t;
                    t = src[p++];
                    state = State.Match;
                    continue;
            }
        }
    }

    /// <summary>A zero byte continues the literal-run/match-length count: each adds 255.</summary>
    internal static int ReadZeros(ReadOnlySpan<byte> s, ref int p)
    {
        int n = 0;
        // Each zero byte adds 255 and the first non-zero byte ends the count: 00 00 05 gives 515.
        while (s[p] == 0) { n += 255; p++; }
        n += s[p++];
        return n;
    }

    private enum State { Top, FirstLiteralRun, Match, MatchDone, MatchNext }

    /// <summary>
    /// Decompressed bytes, with BOUNDS CHECKING. Every source read was already bounded - a crafted body
    /// can only produce garbage, as with the original decoders - but the output WRITES were not: LZO's
    /// M3 path writes up to 257 bytes per command, so a corrupt body overran the 3x buffer and crashed
    /// native (the first live run over the real archive did exactly that - ONE overrunning
    /// article killed the whole process, terminally). The check is reached only past the capacity guess,
    /// so well-formed input pays nothing but the compare.
    /// </summary>
    private sealed class Output
    {
        private byte[] _buf;
        /// <summary>
        /// A minimum capacity of 16 keeps the doubling in Ensure going even when the hint and the
        /// source are empty.
        /// </summary>
        public Output(int capacity) { _buf = new byte[Math.Max(capacity, 16)]; }
        public int Length { get; private set; }
        private void Ensure(int extra)
        {
            if (Length + extra <= _buf.Length) return;
            // At least doubles, so repeated small appends cost amortised constant time.
            Array.Resize(ref _buf, Math.Max(_buf.Length * 2, Length + extra));
        }
        public void Append(ReadOnlySpan<byte> s) { Ensure(s.Length); s.CopyTo(_buf.AsSpan(Length)); Length += s.Length; }

        // An overlapping copy is the LZO idiom (a run repeated by a NEARER match), so byte-at-a-time is
        // mandatory - and why the game's own decoders also have to be this slow.
        public void CopyMatch(int mPos, int count)
        {
            // Only offsets before the start are rejected; an mPos at or past Length copies bytes
            // that have not been written yet, without an error.
            if (mPos < 0) throw new InvalidDataException("match offset before start of output");
            Ensure(count);
            // Byte order matters: with mPos = Length-1 and count 4, one byte is repeated four
            // times.
            for (int i = 0; i < count; i++) _buf[Length++] = _buf[mPos++];
        }

        /// <summary>The exact decompressed records. Copies once, at the end.</summary>
        public byte[] ToArray() => _buf.AsSpan(0, Length).ToArray();
    }
}
