/*
 * Decodes raw LZMA and the LZMA2 chunk container. LzmaInput hands bytes to RangeDecoder, either
 * pulled from a stream or from one buffered chunk, and pads the end with counted zeros.
 * RangeDecoder turns those bytes into bits using adaptive 11-bit probabilities. LzmaCore runs the
 * literal/match state machine, writing each byte both to the caller's span and to a circular
 * window that later matches copy from. The properties must be set, the dictionary reset and the
 * state reset before Rc.Init and Decode run. LzmaStream does this once from a 5-byte header, while
 * Lzma2Stream redoes parts of it per chunk and keeps the window across chunks.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO;

namespace I76.Formats.Installers;

// LZMA / LZMA2 decoding after the LZMA SDK's LzmaDec.c / Lzma2Dec.
// Only decoding - no compression.

/// <summary>Bytes of one data chunk, with the range decoder's past-the-end reads counted.</summary>
internal sealed class LzmaInput(Stream? src)
{
    /// <summary>
    /// Null means chunk mode: bytes come only from SetChunk, and Refill never reads further.
    /// </summary>
    private readonly Stream? _src = src;
    /// <summary>
    /// The 64 KiB buffer is used only when streaming from _src; SetChunk swaps in the caller's
    /// array by reference.
    /// </summary>
    private byte[] _buf = new byte[65536];
    private int _pos, _end;
    /// <summary>
    /// Counts zero bytes supplied after the real data ran out; Lzma2Stream requires it to be 0 when
    /// a chunk finishes.
    /// </summary>
    public int Overrun;

    public LzmaInput() : this(null) { }

    /// <summary>
    /// Resets Overrun so each chunk is judged on its own; length may be shorter than data.Length.
    /// </summary>
    public void SetChunk(byte[] data, int length)
    {
        _buf = data; _pos = 0; _end = length; Overrun = 0;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public byte Next()
    {
        if (_pos < _end) return _buf[_pos++];
        return Refill();
    }

    /// <summary>
    /// With a source, it reads the next block. Once that returns nothing, or in chunk mode, it
    /// returns zeros so the decoder can finish its final normalizations. The 65th extra byte is
    /// treated as truncation.
    /// </summary>
    private byte Refill()
    {
        if (_src is not null)
        {
            _end = _src.Read(_buf, 0, _buf.Length);
            _pos = 0;
            if (_end > 0) return _buf[_pos++];
            _end = 0;
        }
        if (++Overrun > 64) throw new InvalidDataException("LZMA: compressed data ends early (truncated stream)");
        return 0;
    }
}

/// <summary>Carryless binary range decoder (lib/7-zip/CPP/7zip/Compress/RangeCoder.h).</summary>
internal sealed class RangeDecoder
{
    /// <summary>
    /// Whenever range drops below 2^24, a byte is shifted into code and range is widened by 8 bits
    /// to keep precision.
    /// </summary>
    private const uint Top = 1 << 24;
    private uint _range, _code;
    private LzmaInput _in = null!;

    /// <summary>
    /// The first byte must be 0, then four bytes form code big-endian. For example, 00 12 34 56 78
    /// gives code 0x12345678. A code equal to the full range is rejected.
    /// </summary>
    public void Init(LzmaInput input)
    {
        _in = input;
        _code = 0;
        _range = 0xFFFFFFFF;
        if (input.Next() != 0) throw new InvalidDataException("LZMA: bad range coder start");
        for (int i = 0; i < 4; i++) _code = (_code << 8) | input.Next();
        if (_code == _range) throw new InvalidDataException("LZMA: bad range coder start");
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public int Bit(ref ushort p)
    {
        // p is the probability of a 0 bit on a 0..2048 scale. With range 0xFFFFFFFF and p 1024,
        // bound = 0x1FFFFF * 1024 = 0x7FFFFC00, roughly half.
        uint bound = (_range >> 11) * p;
        int bit;
        if (_code < bound)
        {
            _range = bound;
            // Moves p 1/32 of the way toward 2048 after a 0 (1024 becomes 1056) and 1/32 toward 0
            // after a 1 (1024 becomes 992).
            p = (ushort)(p + ((2048 - p) >> 5));
            bit = 0;
        }
        else
        {
            _range -= bound;
            _code -= bound;
            p = (ushort)(p - (p >> 5));
            bit = 1;
        }
        if (_range < Top) { _range <<= 8; _code = (_code << 8) | _in.Next(); }
        return bit;
    }

    /// <summary>
    /// Reads bits at a fixed one-half probability with no model. The mask (t - 1) is 0 when code
    /// &lt; range, so nothing is subtracted and the bit is 0; otherwise it is all ones, range is
    /// subtracted and the bit is 1.
    /// </summary>
    public uint Direct(int count)
    {
        uint result = 0;
        for (; count > 0; count--)
        {
            _range >>= 1;
            uint t = (_code - _range) >> 31; // 1 if code < range
            _code -= _range & (t - 1);
            result = (result << 1) | (1 - t);
            if (_range < Top) { _range <<= 8; _code = (_code << 8) | _in.Next(); }
        }
        return result;
    }

    /// <summary>
    /// Walks a binary tree stored from probs[offset + 1], most significant bit first, then drops
    /// the leading 1 marker. With bits 1,1,0 and bits = 3, m goes 1→3→7→14, giving 14 - 8 = 6.
    /// </summary>
    public int Tree(ushort[] probs, int offset, int bits)
    {
        int m = 1;
        for (int i = 0; i < bits; i++) m = (m << 1) | Bit(ref probs[offset + m]);
        return m - (1 << bits);
    }

    /// <summary>
    /// Same walk as Tree, but the bits build the symbol least significant first. The bits 1,1,0
    /// give 1 | 2 | 0 = 3 instead of 6.
    /// </summary>
    public int ReverseTree(ushort[] probs, int offset, int bits)
    {
        int m = 1, symbol = 0;
        for (int i = 0; i < bits; i++)
        {
            int bit = Bit(ref probs[offset + m]);
            m = (m << 1) | bit;
            symbol |= bit << i;
        }
        return symbol;
    }
}

/// <summary>
/// LZMA decoder state machine over a circular window; <see cref="Total"/> is the number of
/// bytes decoded.
/// </summary>
internal sealed class LzmaCore
{
    /// <summary>
    /// 12 states; up to 16 position states (pb ≤ 4); slots below 14 use _posSpecial; 4 low distance
    /// bits come from the align tree.
    /// </summary>
    private const int States = 12, PosStatesMax = 16, EndPosModel = 14, FullDistances = 128, AlignBits = 4;
    private const ushort InitialProb = 1024;
    private int _lc, _lp, _pb, _state;
    /// <summary>
    /// 0x300 probabilities per literal context, sized by SetProps.
    /// </summary>
    private ushort[] _literal = [];
    private readonly ushort[] _isMatch = new ushort[States * PosStatesMax];
    private readonly ushort[] _isRep = new ushort[States], _isRepG0 = new ushort[States], _isRepG1 = new ushort[States], _isRepG2 = new ushort[States];
    private readonly ushort[] _isRep0Long = new ushort[States * PosStatesMax];
    /// <summary>
    /// Four length categories, each with a 6-bit slot tree of 64 entries.
    /// </summary>
    private readonly ushort[] _posSlot = new ushort[4 << 6];
    /// <summary>
    /// 115 entries holding the reverse trees for slots 4 to 13.
    /// </summary>
    private readonly ushort[] _posSpecial = new ushort[FullDistances - EndPosModel + 1];
    private readonly ushort[] _align = new ushort[1 << AlignBits];
    private readonly LenDecoder _len = new(), _repLen = new();
    /// <summary>
    /// The four most recent distances, each stored one less than the real distance: WindowAt(0) is
    /// the byte just written.
    /// </summary>
    private uint _rep0, _rep1, _rep2, _rep3;
    private readonly byte[] _window;
    private int _wpos;
    /// <summary>
    /// Bytes produced since the last ResetDictionary. It supplies the position bits and bounds
    /// every match distance.
    /// </summary>
    public long Total;
    /// <summary>
    /// Match bytes not yet copied because the output span filled; the next Decode call emits them
    /// first.
    /// </summary>
    private int _pendingLen;
    /// <summary>
    /// Set when a distance decodes to 0xFFFFFFFF; after that, Decode returns no new bytes.
    /// </summary>
    public bool EndMarker;
    public readonly RangeDecoder Rc = new();

    public LzmaCore(int windowSize) => _window = new byte[Math.Max(windowSize, 4096)];

    /// <summary>
    /// The properties byte is (pb * 5 + lp) * 9 + lc. For 0x5D (93): lc = 93 % 9 = 3, lp = 10 % 5 =
    /// 0, pb = 93 / 45 = 2.
    /// </summary>
    public static (int lc, int lp, int pb) SplitProps(byte props)
    {
        if (props >= 9 * 5 * 5) throw new InvalidDataException($"LZMA: bad properties byte {props}");
        return (props % 9, props / 9 % 5, props / 45);
    }

    public void SetProps(int lc, int lp, int pb)
    {
        if (lc > 8 || lp > 4 || pb > 4) throw new InvalidDataException("LZMA: bad lc/lp/pb");
        _lc = lc; _lp = lp; _pb = pb;
        // For lc 3 and lp 0 this is 0x1800 entries. A same-sized array is kept with its old
        // values, so ResetState must follow before decoding.
        int n = 0x300 << (lc + lp);
        if (_literal.Length != n) _literal = new ushort[n];
    }

    /// <summary>Keep the window's memory but start over; no earlier byte may be referenced.</summary>
    public void ResetDictionary()
    {
        // The window bytes stay in memory, but with Total at 0 the distance checks reject any
        // reference to them. A pending match copy is dropped.
        Total = 0;
        _wpos = 0;
        _pendingLen = 0;
    }

    /// <summary>
    /// All probabilities return to 1024 (one half), the state returns to 0 and the distances to 0.
    /// The window and Total are untouched, so LZMA2 can reset the state without losing the
    /// dictionary.
    /// </summary>
    public void ResetState()
    {
        Array.Fill(_literal, InitialProb);
        foreach (var arr in new ushort[][] { _isMatch, _isRep, _isRepG0, _isRepG1, _isRepG2, _isRep0Long, _posSlot, _posSpecial, _align })
            Array.Fill(arr, InitialProb);
        _len.Reset();
        _repLen.Reset();
        _state = 0;
        _rep0 = _rep1 = _rep2 = _rep3 = 0;
        _pendingLen = 0;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private byte WindowAt(uint dist)
    {
        // Reads dist + 1 bytes back, wrapping around. With a 4096-byte window, _wpos 2 and dist 5,
        // p is -4, which becomes 4092.
        int p = _wpos - (int)dist - 1;
        if (p < 0) p += _window.Length;
        return _window[p];
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private void Put(byte b, Span<byte> output, ref int o)
    {
        _window[_wpos] = b;
        if (++_wpos == _window.Length) _wpos = 0;
        Total++;
        output[o++] = b;
    }

    /// <summary>Store bytes as uncompressed - the dictionary needs them for later matches.</summary>
    public void PutRaw(ReadOnlySpan<byte> data)
    {
        // Only fills the window and Total; the caller already holds these bytes as output.
        foreach (var b in data) { _window[_wpos] = b; if (++_wpos == _window.Length) _wpos = 0; }
        Total += data.Length;
    }

    public bool HasPending => _pendingLen > 0;

    /// <summary>Decode until <paramref name="output"/> is filled or the stream ends.</summary>
    public int Decode(Span<byte> output)
    {
        int o = 0;
        int posMask = (1 << _pb) - 1;
        int litPosMask = (1 << _lp) - 1;
        var rc = Rc;
        var probs = _literal;
        while (o < output.Length)
        {
            // Match bytes are copied one per pass, so a match can stop partway when the output is
            // full and resume on the next call. Overlapping copies (distance shorter than length)
            // also work this way.
            if (_pendingLen > 0)
            {
                byte b = WindowAt(_rep0);
                Put(b, output, ref o);
                _pendingLen--;
                continue;
            }
            if (EndMarker) break;
            int posState = (int)Total & posMask;
            if (rc.Bit(ref _isMatch[(_state << 4) + posState]) == 0)
            {
                // The literal context is the top lc bits of the previous byte plus the low lp bits
                // of the position. With lc 3, lp 0 and a previous byte of 0xC8, litState = 6 and
                // baseOff = 4608.
                int prev = Total != 0 ? WindowAt(0) : 0;
                int litState = ((((int)Total & litPosMask) << _lc) + (prev >> (8 - _lc)));
                int baseOff = 0x300 * litState;
                int symbol = 1;
                // A state of 7 or more means the last packet was a match. The byte at rep0 then
                // guides the probability choice until the first bit where the two differ.
                if (_state >= 7)
                {
                    int matchByte = WindowAt(_rep0);
                    do
                    {
                        int matchBit = (matchByte >> 7) & 1;
                        matchByte <<= 1;
                        int bit = rc.Bit(ref probs[baseOff + ((1 + matchBit) << 8) + symbol]);
                        symbol = (symbol << 1) | bit;
                        if (matchBit != bit) break;
                    } while (symbol < 0x100);
                }
                while (symbol < 0x100)
                    symbol = (symbol << 1) | rc.Bit(ref probs[baseOff + symbol]);
                Put((byte)symbol, output, ref o);
                // After a literal, states 0–3 become 0, states 4–9 drop by 3, and states 10–11
                // drop by 6.
                _state = _state < 4 ? 0 : _state < 10 ? _state - 3 : _state - 6;
                continue;
            }
            int len;
            if (rc.Bit(ref _isRep[_state]) != 0)
            {
                if (Total == 0) throw new InvalidDataException("LZMA: repeat match before any data");
                if (rc.Bit(ref _isRepG0[_state]) == 0)
                {
                    // A short rep emits the single byte at rep0 and takes no length.
                    if (rc.Bit(ref _isRep0Long[(_state << 4) + posState]) == 0)
                    {
                        _state = _state < 7 ? 9 : 11;
                        Put(WindowAt(_rep0), output, ref o);
                        continue;
                    }
                    // rep0 stays.
                }
                else
                {
                    // The chosen older distance moves to rep0, and the distances ahead of it shift
                    // down one place.
                    uint dist;
                    if (rc.Bit(ref _isRepG1[_state]) == 0)
                        dist = _rep1;
                    else
                    {
                        if (rc.Bit(ref _isRepG2[_state]) == 0)
                            dist = _rep2;
                        else
                        {
                            dist = _rep3;
                            _rep3 = _rep2;
                        }
                        _rep2 = _rep1;
                    }
                    _rep1 = _rep0;
                    _rep0 = dist;
                }
                len = _repLen.Decode(Rc, posState);
                _state = _state < 7 ? 8 : 11;
            }
            else
            {
                // A new match pushes the distance history down; rep0 gets the newly decoded
                // distance.
                _rep3 = _rep2;
                _rep2 = _rep1;
                _rep1 = _rep0;
                len = _len.Decode(Rc, posState);
                _state = _state < 7 ? 7 : 10;
                // len is still the match length minus 2, so Math.Min(len, 3) selects one of the
                // four slot trees.
                int slot = rc.Tree(_posSlot, Math.Min(len, 3) << 6, 6);
                uint dist;
                if (slot < 4)
                    dist = (uint)slot;
                else
                {
                    // For slot 9: bits = 3 and dist = 3 << 3 = 24. Since 9 < 14, a 3-bit reverse
                    // tree at _posSpecial[24 - 9] adds 0..7, giving distances 24..31.
                    int bits = (slot >> 1) - 1;
                    dist = (uint)((2 | (slot & 1)) << bits);
                    if (slot < EndPosModel)
                        dist += (uint)rc.ReverseTree(_posSpecial, (int)dist - slot, bits);
                    else
                    {
                        // From slot 14 upward, the high bits come at fixed probability and the low
                        // 4 bits come from the align tree.
                        dist += rc.Direct(bits - AlignBits) << AlignBits;
                        dist += (uint)rc.ReverseTree(_align, 0, AlignBits);
                        if (dist == 0xFFFFFFFF) { EndMarker = true; break; }
                    }
                }
                _rep0 = dist;
            }
            // A match may only reach bytes written since the last dictionary reset that are still
            // in the window.
            if (_rep0 >= Total || _rep0 >= _window.Length)
                throw new InvalidDataException("LZMA: match distance beyond the data");
            // The minimum match length is 2. The copy itself happens in the pending branch at the
            // top of the loop.
            _pendingLen = len + 2;
        }
        return o;
    }

    /// <summary>Match lengths: two choice bits, low and mid trees per position state, one high tree.</summary>
    private sealed class LenDecoder
    {
        private ushort _choice, _choice2;
        /// <summary>
        /// Each position state has its own 3-bit tree of 8 entries for low and mid lengths; the
        /// high tree is a single shared 8-bit tree.
        /// </summary>
        private readonly ushort[] _low = new ushort[PosStatesMax << 3];
        private readonly ushort[] _mid = new ushort[PosStatesMax << 3];
        private readonly ushort[] _high = new ushort[256];

        public void Reset()
        {
            _choice = _choice2 = InitialProb;
            Array.Fill(_low, InitialProb);
            Array.Fill(_mid, InitialProb);
            Array.Fill(_high, InitialProb);
        }

        /// <summary>
        /// Returns 0–7 from the low tree, 8–15 from the mid tree, and 16–271 from the high tree.
        /// The caller adds 2.
        /// </summary>
        public int Decode(RangeDecoder rc, int posState)
        {
            if (rc.Bit(ref _choice) == 0) return rc.Tree(_low, posState << 3, 3);
            if (rc.Bit(ref _choice2) == 0) return 8 + rc.Tree(_mid, posState << 3, 3);
            return PosStatesMax + rc.Tree(_high, 0, 8);
        }
    }
}

/// <summary>A raw LZMA stream.</summary>
public sealed class LzmaStream : ReadOnlyStream
{
    private readonly LzmaInput _in;
    private readonly LzmaCore _core;

    /// <summary>Reads the 5-byte header (properties byte, u32 dictionary size) and starts decoding.</summary>
    public LzmaStream(Stream input, long maxOutput = long.MaxValue)
    {
        Span<byte> head = stackalloc byte[5];
        input.ReadExactly(head);
        var (lc, lp, pb) = LzmaCore.SplitProps(head[0]);
        // The dictionary size is little-endian. It only limits the window, which is also capped by
        // maxOutput and never smaller than 4096.
        long dict = BinaryPrimitives.ReadUInt32LittleEndian(head[1..]);
        // The window never needs to be larger than the output.
        _core = new LzmaCore((int)Math.Min(Math.Min(dict, 0x7FFFFFBF), Math.Max(maxOutput, 1)));
        // SetProps comes first because ResetState fills the literal array that SetProps allocates.
        _core.SetProps(lc, lp, pb);
        _core.ResetDictionary();
        _core.ResetState();
        _in = new LzmaInput(input);
        // Init takes the first 5 bytes that follow the header.
        _core.Rc.Init(_in);
    }

    /// <summary>
    /// Returns 0 once the end marker has been decoded.
    /// </summary>
    public override int Read(Span<byte> buffer) => _core.Decode(buffer);
}

/// <summary>
/// The LZMA2 container: control framing, dictionary resets per chunk, stored (uncompressed)
/// and LZMA chunks.
/// </summary>
public sealed class Lzma2Stream : ReadOnlyStream
{
    private readonly Stream _src;
    private readonly LzmaCore _core;
    private int _left; // bytes remaining in the current chunk
    private bool _stored, _end;
    private readonly LzmaInput _in = new();
    private readonly byte[] _packed = new byte[65536];
    /// <summary>
    /// The first chunk must reset the dictionary (control 1 or mode 3), and some LZMA chunk must
    /// carry properties before any other LZMA chunk is decoded.
    /// </summary>
    private bool _needProps = true, _needDictReset = true;

    /// <param name="dictProp">The dictionary-size byte when it is kept apart from the stream;
    /// otherwise it is read as the stream's first byte.</param>
    public Lzma2Stream(Stream input, long maxOutput = long.MaxValue, byte? dictProp = null)
    {
        _src = input;
        int prop = dictProp ?? input.ReadByte();
        if (prop is < 0 or > 40) throw new InvalidDataException($"LZMA2: bad dictionary size byte {prop}");
        // Prop 40 means 0xFFFFFFFF. Otherwise the size is (2 or 3) << (prop / 2 + 11): prop 0
        // gives 4 KiB, 16 gives 1 MiB and 17 gives 1.5 MiB.
        long dict = prop == 40 ? 0xFFFFFFFF : (2 | (prop & 1)) * (1L << (prop / 2 + 11));
        // The window never needs to be larger than the output.
        _core = new LzmaCore((int)Math.Min(Math.Min(dict, 0x7FFFFFBF), Math.Max(maxOutput, 1)));
    }

    private int ReadByteOrThrow()
    {
        int b = _src.ReadByte();
        if (b < 0) throw new InvalidDataException("LZMA2: truncated stream");
        return b;
    }

    /// <summary>
    /// Control byte 0 ends the stream, 1 is a stored chunk with a dictionary reset, and 2 is a
    /// stored chunk without one. Values 3 to 0x7F are rejected.
    /// </summary>
    private void NextChunk()
    {
        int c = ReadByteOrThrow();
        if (c == 0) { _end = true; return; }
        if (c is 1 or 2)
        {
            if (c == 1) { _core.ResetDictionary(); _needDictReset = false; }
            else if (_needDictReset) throw new InvalidDataException("LZMA2: missing dictionary reset");
            // A big-endian 16-bit size plus 1, so from 1 to 65536 bytes.
            _left = ((ReadByteOrThrow() << 8) | ReadByteOrThrow()) + 1;
            _stored = true;
            return;
        }
        // LZMA chunk: bit7 set, bits6..5 reset mode, low 5 bits + size byte.
        if (c < 0x80) throw new InvalidDataException($"LZMA2: bad control byte 0x{c:x2}");
        // The unpacked size has 21 bits plus 1 (up to 2 MiB). The packed size has 16 bits plus 1,
        // so it always fits _packed.
        int unpacked = (((c & 0x1F) << 16) | (ReadByteOrThrow() << 8) | ReadByteOrThrow()) + 1;
        int packed = ((ReadByteOrThrow() << 8) | ReadByteOrThrow()) + 1;
        // Mode 0 keeps everything, 1 resets the state, 2 also reads new properties, and 3
        // additionally resets the dictionary.
        int mode = (c >> 5) & 3;
        if (mode == 3) { _core.ResetDictionary(); _needDictReset = false; }
        else if (_needDictReset) throw new InvalidDataException("LZMA2: missing dictionary reset");
        if (mode >= 2)
        {
            var (lc, lp, pb) = LzmaCore.SplitProps((byte)ReadByteOrThrow());
            if (lc + lp > 4) throw new InvalidDataException("LZMA2: lc + lp > 4");
            _core.SetProps(lc, lp, pb);
            _needProps = false;
        }
        else if (_needProps) throw new InvalidDataException("LZMA2: missing properties");
        if (mode >= 1) _core.ResetState();
        // The whole packed chunk is buffered so the range decoder never reads past it into the
        // next control byte.
        _src.ReadExactly(_packed, 0, packed);
        _in.SetChunk(_packed, packed);
        _core.Rc.Init(_in);
        _left = unpacked;
        _stored = false;
    }

    public override int Read(Span<byte> buffer)
    {
        int o = 0;
        while (o < buffer.Length && !_end)
        {
            if (_left == 0) { NextChunk(); continue; }
            // The slice is capped at _left so decoding never runs past the chunk's unpacked size.
            var seg = buffer.Slice(o, Math.Min(buffer.Length - o, _left));
            int n;
            if (_stored)
            {
                n = _src.Read(seg);
                if (n <= 0) throw new InvalidDataException("LZMA2: truncated stored chunk");
                // Stored bytes still enter the window, because later LZMA chunks may match against
                // them.
                _core.PutRaw(seg[..n]);
            }
            else
            {
                n = _core.Decode(seg);
                if (n == 0) throw new InvalidDataException("LZMA2: chunk ends early");
            }
            _left -= n;
            o += n;
            // A finished LZMA chunk must have no match bytes still pending and must not have read
            // past its packed bytes.
            if (_left == 0 && !_stored && (_core.HasPending || _in.Overrun > 0))
                throw new InvalidDataException("LZMA2: chunk sizes do not match its data");
        }
        return o;
    }
}
