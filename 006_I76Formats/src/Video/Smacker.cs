/*
 * Reads Smacker version 2 movies from a seekable stream. The constructor parses the header, the
 * per-frame size and type tables and four Huffman trees, and records each frame's file offset.
 * NextFrame then decodes frames strictly in order: it applies palette updates, hands each audio
 * chunk to a callback, unpacking compressed ones, and paints 4x4 blocks into the persistent Pixels
 * buffer. Skipped blocks keep what the previous frame drew. BitReader, SmallTree and BigTree
 * supply the LSB-first bitstream and the two tree kinds the codes use. The instance owns the
 * stream.
 */
using System.IO;
using System.Linq;

namespace I76.Formats.Video;

/// <summary>
/// A reader for the .smk movies, <b>Smacker version 2 only</b> (magic "SMK2"). The set that
/// ships here contains no other version, so none is implemented rather than guessed at.
/// </summary>
public sealed class Smacker : IDisposable
{
    public int Width { get; }
    public int Height { get; }
    public int FrameCount { get; }
    public double FrameDuration { get; }
    public uint Flags { get; }
    /// <summary>
    /// Per track, as the accessors below read them: bit 31 compressed, bit 30 present, bit 29
    /// 16-bit, bit 28 stereo, and the low 24 bits the sample rate.
    /// </summary>
    public uint[] AudioRate { get; } = new uint[7];

    // Palette: 256 RGB triples. Pixels: palette indices, Width*Height, row-major.
    public byte[] Palette { get; } = new byte[768];
    public byte[] Pixels { get; }
    public byte[] BlockTypes { get; }

    // Frame index: sizes have their two low flag bits masked off. _offset are absolute file positions.
    private readonly byte[] _type;
    private readonly long[] _offset;
    private readonly int[] _size;
    private readonly BigTree _mmap, _mclr, _full, _btype;
    private readonly Stream _s;
    /// <summary>
    /// Index of the next frame NextFrame decodes; frames can only be read forward.
    /// </summary>
    private int _next;

    public Smacker(Stream s)
    {
        _s = s;
        var r = new BinaryReader(s);
        uint magic = r.ReadUInt32();
        // Accepts one of two magic values and refuses the other as SMK4 before reading anything
        // further.
        if (magic is not (843795795u or 877350227u)) throw new InvalidDataException("not a Smacker file");
        if (magic == 877350227u) throw new NotSupportedException("SMK4 is not used by Interstate '76");

        Width = (int)r.ReadUInt32(); Height = (int)r.ReadUInt32(); FrameCount = (int)r.ReadUInt32();
        if (Width < 0 || Height < 0 || FrameCount < 0 || (long)Width * Height > Array.MaxLength)
            throw new InvalidDataException("Smacker header dimensions out of range");
        int fps = r.ReadInt32();
        // Positive values are milliseconds per frame, negative ones hundredths of a millisecond,
        // and zero falls back to 0.1 s: 100 gives 0.1 s, −6667 about 0.0667 s.
        FrameDuration = fps > 0 ? fps / 1000.0 : (fps == 0 ? 0.1 : -fps / 100000.0);
        Flags = r.ReadUInt32();
        for (int i = 0; i < 7; i++) r.ReadUInt32();          // per-audio-track chunk offsets, unused here
        int treesSize = (int)r.ReadUInt32();
        for (int i = 0; i < 4; i++) r.ReadUInt32();          // sync sizes
        for (int i = 0; i < 7; i++) AudioRate[i] = r.ReadUInt32();
        r.ReadUInt32();                                      // dummy

        // Flag bit 0 adds one table entry beyond FrameCount; it is indexed but never decoded,
        // since NextFrame and AudioSamples stop at FrameCount.
        int n = FrameCount + ((Flags & 1) != 0 ? 1 : 0);
        // Each entry takes four size bytes and one type byte, hence the 5n bound on what remains
        // of the stream.
        if (n < 0 || (long)n * 5 > s.Length - s.Position)
            throw new InvalidDataException("Smacker frame table exceeds the file");
        _size = new int[n]; _offset = new long[n];
        // The low two bits of each size are flags, not length.
        for (int i = 0; i < n; i++) _size[i] = (int)r.ReadUInt32() & ~3;
        _type = r.ReadBytes(n);
        if (treesSize < 0 || treesSize > s.Length - s.Position)
            throw new InvalidDataException("Smacker trees exceed the file");
        var bt = new BitReader(r.ReadBytes(treesSize));
        // The tree block holds the monochrome map, monochrome colour, full-block and block-type
        // trees, in that order.
        _mmap = BigTree.Read(bt); _mclr = BigTree.Read(bt); _full = BigTree.Read(bt); _btype = BigTree.Read(bt);

        // Frame data follows the trees back to back, so each offset is the sum of the sizes before
        // it.
        long at = s.Position;
        for (int i = 0; i < n; i++)
        {
            if (_size[i] < 0) throw new InvalidDataException("Smacker frame size out of range");
            _offset[i] = at; at += _size[i];
        }

        // Pixels and BlockTypes are allocated once and reused; Width/4 and Height/4 truncate, so
        // edges past a multiple of 4 are never painted.
        Pixels = new byte[Width * Height];
        BlockTypes = new byte[(Width / 4) * (Height / 4)];
    }

    public static Smacker Open(string path) => new(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16));

    /// <summary>
    /// track must be 0 to 6; AudioRate has seven entries.
    /// </summary>
    public bool HasAudio(int track) => (AudioRate[track] & 1u << 30) != 0;
    public int SampleRate(int track) => (int)(AudioRate[track] & 0xFFFFFF);
    public bool Stereo(int track) => (AudioRate[track] & 1u << 28) != 0;
    public bool Is16Bit(int track) => (AudioRate[track] & 1u << 29) != 0;

    /// <summary>Samples per channel one track carries, counted from the packet headers
    /// without decoding them.</summary>
    public long AudioSamples(int track)
    {
        if (!HasAudio(track)) return 0;
        long n = 0;
        byte[] sizes = new byte[8];
        // Seeks the shared stream; NextFrame sets its own position, so decoding order is
        // unaffected.
        for (int i = 0; i < FrameCount; i++)
        {
            // Type bit t+1 marks a chunk for audio track t; bit 0 marks a palette chunk, skipped
            // below by its first byte times four.
            if ((_type[i] & 2 << track) == 0) continue;
            long d = _offset[i], end = _offset[i] + _size[i];
            if ((_type[i] & 1) != 0) { _s.Position = d; d += _s.ReadByte() * 4; }
            // Earlier tracks' chunks are walked by their length words to reach this track's; the
            // walk stops when fewer than 8 bytes remain.
            for (int t = 0; t <= track && d + 8 <= end; t++)
            {
                if ((_type[i] & 2 << t) == 0) continue;
                _s.Position = d; _s.ReadExactly(sizes);
                uint len = BitConverter.ToUInt32(sizes, 0);
                // Compressed chunks carry their unpacked byte count after the length; raw ones
                // hold len − 4 bytes of PCM.
                if (t == track) n += (AudioRate[t] & 1u << 31) != 0 ? BitConverter.ToUInt32(sizes, 4) : len - 4;
                d += len;
            }
        }
        // Bytes become samples per channel: 16-bit stereo divides by 4, 8-bit mono by 1.
        return n / ((Is16Bit(track) ? 2 : 1) * (Stereo(track) ? 2 : 1));
    }

    /// <summary>Index of the next frame to decode.</summary>
    public int Position => _next;

    /// <summary>Decodes the next frame. <paramref name="audio"/> is called once per audio track present;
    /// compressed tracks are unpacked to PCM first. <paramref name="video"/>=false
    /// skips the palette and the picture.</summary>
    public bool NextFrame(Action<int, byte[]>? audio = null, bool video = true)
    {
        if (_next >= FrameCount) return false;
        // The index advances before any check, so a frame that throws is not retried on the next
        // call.
        int i = _next++;
        if (_offset[i] + _size[i] > _s.Length) throw new EndOfStreamException();
        var d = new byte[_size[i]];
        _s.Position = _offset[i];
        _s.ReadExactly(d);
        int p = 0;
        if ((_type[i] & 1) != 0)
        {
            // The first byte times four is the whole palette chunk size including that byte, so
            // the palette data is palSize − 1 bytes.
            int palSize = d[p] * 4;
            if (video) ReadPalette(d.AsSpan(p + 1, palSize - 1));
            p += palSize;
        }
        for (int t = 0; t < 7; t++)
        {
            if ((_type[i] & 2 << t) == 0) continue;
            // Each audio chunk starts with a length that counts its own four bytes.
            int len = (int)BitConverter.ToUInt32(d, p);
            if (audio != null && HasAudio(t))
                audio(t, (AudioRate[t] & 1u << 31) != 0 ? UnpackAudio(d.AsSpan(p + 4, len - 4)) : d.AsSpan(p + 4, len - 4).ToArray());
            p += len;
        }
        // Whatever follows the audio chunks is the coded picture.
        if (video) DecodeVideo(new BitReader(d, p));
        return true;
    }

    private void ReadPalette(ReadOnlySpan<byte> d)
    {
        // Copy commands read the previous frame's palette, so entries rewritten earlier in this
        // chunk never feed later copies.
        var old = (byte[])Palette.Clone();
        int p = 0, g = 0;
        while (g < 256 && p < d.Length)
        {
            int t = d[p++];
            // Bit 7 keeps (t & 127) + 1 entries unchanged: 0x85 keeps six.
            if ((t & 128) != 0) { g += (t & 127) + 1; continue; }
            if ((t & 64) != 0)
            {
                // Bit 6 copies (t & 63) + 1 old entries, starting at the index in the next byte.
                int from = d[p++], count = (t & 63) + 1;
                while (count-- > 0 && g < 256) { Palette[g * 3] = old[from * 3]; Palette[g * 3 + 1] = old[from * 3 + 1]; Palette[g * 3 + 2] = old[from * 3 + 2]; g++; from++; }
            }
            else
            {
                // Otherwise three 6-bit components, the first in t itself, each scaled through
                // Pal6.
                Palette[g * 3] = Pal6[t & 63]; Palette[g * 3 + 1] = Pal6[d[p++] & 63]; Palette[g * 3 + 2] = Pal6[d[p++] & 63]; g++;
            }
        }
    }

    private void DecodeVideo(BitReader b)
    {
        // Each frame starts with the recent-value slots of every tree zeroed.
        _mmap.Reset(); _mclr.Reset(); _full.Reset(); _btype.Reset();
        int bw = Width / 4, bh = Height / 4, blocks = bw * bh, block = 0;
        // After decoding, BlockTypes is 0 for skipped blocks, 1 full, 2 monochrome and 3 solid.
        var types = BlockTypes; Array.Clear(types);
        var px = Pixels; int pitch = Width;

        while (block < blocks)
        {
            // The low two bits pick the block kind, bits 2 to 7 index Runs, and the high byte is a
            // solid colour: 0x2B7 is a solid run of Runs[45] = 46 blocks in colour 2.
            int t = _btype.Decode(b); int run = Runs[t >> 2 & 63];
            switch (t & 3)
            {
                case 2:                                  // skip
                    // Skipped blocks keep the last frame's pixels; a run that overshoots the last
                    // block only ends the loop.
                    block += run; break;
                case 0:                                  // monochrome block (MMAP + MCLR)
                    while (run-- > 0 && block < blocks)
                    {
                        types[block] = 2;
                        // MCLR gives two colours, the high byte for set bits and the low for
                        // clear; MMAP's 16 bits fill the block row by row from the top-left,
                        // lowest bit first.
                        int from = _mclr.Decode(b), bits = _mmap.Decode(b);
                        byte hi = (byte)(from >> 8), lo = (byte)from;
                        // Blocks run row-major over Width/4 columns; off is the block's top-left
                        // pixel.
                        int off = block / bw * 4 * pitch + block % bw * 4;
                        for (int y = 0; y < 4; y++) { for (int x = 0; x < 4; x++) { px[off + x] = (bits & 1) != 0 ? hi : lo; bits >>= 1; } off += pitch; }
                        block++;
                    }
                    break;
                case 1:                                  // full block (FULL x2)
                    while (run-- > 0 && block < blocks)
                    {
                        types[block] = 1;
                        int off = block / bw * 4 * pitch + block % bw * 4;
                        for (int y = 0; y < 4; y++)
                        {
                            // Each row takes two FULL codes: the first fills columns 2 and 3, the
                            // second 0 and 1, low byte leftmost.
                            int w = _full.Decode(b);
                            px[off + 2] = (byte)w; px[off + 3] = (byte)(w >> 8);
                            w = _full.Decode(b);
                            px[off] = (byte)w; px[off + 1] = (byte)(w >> 8);
                            off += pitch;
                        }
                        block++;
                    }
                    break;
                case 3:                                  // solid fill, colour in the high byte
                {
                    byte c = (byte)(t >> 8);
                    while (run-- > 0 && block < blocks)
                    {
                        types[block] = 3;
                        int off = block / bw * 4 * pitch + block % bw * 4;
                        for (int y = 0; y < 4; y++) { px[off] = px[off + 1] = px[off + 2] = px[off + 3] = c; off += pitch; }
                        block++;
                    }
                    break;
                }
            }
        }
        BitsLeft = b.Remaining;
    }

    /// <summary>Bits of the coded video left after decoding.</summary>
    public int BitsLeft { get; private set; }

    /// <summary>Undoes the packer: returns PCM for one track. The first 4 bytes are the output
    /// length; then a flag bit (clear: the output stays silent), a stereo bit, a 16-bit bit,
    /// one tree per channel and byte, and the first sample of each channel.</summary>
    private static byte[] UnpackAudio(ReadOnlySpan<byte> d)
    {
        // The buffer is sized from this header; with 16-bit data an odd outLen leaves the last
        // byte zero.
        int outLen = (int)BitConverter.ToUInt32(d);
        var b = new BitReader(d[4..].ToArray());
        var pcm = new byte[outLen];
        if (b.Bit() == 0) return pcm;
        bool stereo = b.Bit() != 0, bits16 = b.Bit() != 0;
        // Shift binds looser than +, so this is 1, 2 or 4 trees: one per channel, doubled for the
        // low and high bytes of 16-bit data.
        int trees = 1 << (stereo ? 1 : 0) + (bits16 ? 1 : 0);
        var huff = new SmallTree[trees];
        for (int i = 0; i < trees; i++) huff[i] = SmallTree.ReadFlagged(b);

        int chans = stereo ? 2 : 1, pos = 0;
        if (bits16)
        {
            var dic = new int[2];
            // Initial samples are read last channel first, each as a byte-swapped 16-bit word, and
            // written out channel 0 first.
            for (int c = chans - 1; c >= 0; c--) { int word = b.Bits(16); dic[c] = (short)(word >> 8 | (word & 0xFF) << 8); }
            for (int c = 0; c < chans && pos + 1 < outLen; c++) { pcm[pos++] = (byte)dic[c]; pcm[pos++] = (byte)(dic[c] >> 8); }
            for (int c = 0; pos + 1 < outLen;)
            {
                // Channels alternate; huff[c*2] and huff[c*2+1] decode a delta's low and high
                // bytes, added with 16-bit wraparound.
                int lo = Small(huff[c * 2], b), hi = Small(huff[c * 2 + 1], b);
                dic[c] = (short)(dic[c] + (short)(lo | hi << 8));
                pcm[pos++] = (byte)dic[c]; pcm[pos++] = (byte)(dic[c] >> 8);
                c = (c + 1) % chans;
            }
        }
        else
        {
            var dic = new int[2];
            for (int c = chans - 1; c >= 0; c--) dic[c] = b.Bits(8);
            for (int c = 0; c < chans && pos < outLen; c++) pcm[pos++] = (byte)dic[c];
            for (int c = 0; pos < outLen;)
            {
                // Addition precedes &, so the sample wraps to a byte: 250 plus a delta of 10 gives
                // 4.
                dic[c] = dic[c] + (sbyte)Small(huff[c], b) & 0xFF;
                pcm[pos++] = (byte)dic[c];
                c = (c + 1) % chans;
            }
        }
        return pcm;
    }

    /// <summary>
    /// An absent tree always yields 0.
    /// </summary>
    private static int Small(SmallTree? t, BitReader b) => t?.Decode(b) ?? 0;

    /// <summary>
    /// Disposes the stream passed to the constructor, so that stream belongs to this instance.
    /// </summary>
    public void Dispose() => _s.Dispose();

    // 6-bit palette values scaled to 8 bits; I76 stores video palettes this way.
    private static readonly byte[] Pal6 = Enumerable.Range(0, 64).Select(i => (byte)Math.Round(i * 255 / 63.0)).ToArray();

    /// <summary>
    /// Sixty-four run lengths: 1 through 59, then 128 doubling to 2048, so every 6-bit index has an
    /// entry.
    /// </summary>
    private static readonly int[] Runs = ((Func<int[]>)(() =>
    {
        var v = new System.Collections.Generic.List<int>();
        foreach (int x in Enumerable.Range(1, 59)) v.Add(x);
        v.Add(128); v.Add(256); v.Add(512); v.Add(1024); v.Add(2048);
        return v.ToArray();
    }))();

    // --- bitstreams ------------------------------------------------------------------------

    private sealed class BitReader(byte[] data, int start = 0)
    {
        private readonly byte[] _data = data;
        private long _bit = (long)start * 8, _end = data.Length * 8L;
        public int Bit()
        {
            if (_bit >= _end) throw new InvalidDataException("Smacker bitstream overrun");
            // Bits come lowest first within each byte; reading past the end throws rather than
            // yielding zeros.
            return _data[_bit >> 3] >> (int)(_bit++ & 7) & 1;
        }
        public int Remaining => (int)Math.Max(0, _end - _bit);
        /// <summary>
        /// The first bit read becomes bit 0 of the result.
        /// </summary>
        public int Bits(int n) { int r = 0; for (int i = 0; i < n; i++) r |= Bit() << i; return r; }
    }

    private sealed class SmallTree
    {
        /// <summary>
        /// Flattened preorder tree: an internal node holds its right child's index, the left child
        /// is the next slot, and a leaf holds the complement of its byte, so leaves are exactly the
        /// negative entries.
        /// </summary>
        private readonly System.Collections.Generic.List<int> _t = [];

        /// <param name="absentTrails">Whether the closing bit follows an absent tree too: a sound's trees end on it
        /// either way, a header tree's byte trees only after a tree that is there.</param>
        public static SmallTree? ReadFlagged(BitReader b, bool absentTrails = true)
        {
            SmallTree? t = null;
            if (b.Bit() != 0) { t = new SmallTree(); t.Build(b); }
            // A present tree is always followed by one closing bit; an absent one only when
            // absentTrails is set.
            if (t != null || absentTrails) b.Bit();
            return t;
        }

        private void Build(BitReader b)
        {
            if (b.Bit() == 0) { _t.Add(~b.Bits(8)); return; }   // leaf: stored inverted
            int self = _t.Count; _t.Add(0);
            Build(b);                                           // left child
            _t[self] = _t.Count; Build(b);                      // right child
        }

        public int Decode(BitReader b)
        {
            // A 1 bit goes to the right child, a 0 to the next slot.
            int i = 0;
            while (_t[i] >= 0) i = b.Bit() != 0 ? _t[i] : i + 1;
            return ~_t[i];
        }
    }

    private sealed class BigTree
    {
        /// <summary>
        /// Bit 30 marks internal nodes; leaves hold 16-bit values and so never carry it.
        /// </summary>
        private const int Node = 0x40000000;
        private readonly System.Collections.Generic.List<int> _t = [];
        /// <summary>
        /// Positions of the leaves whose values matched the three escapes; those leaves hold a
        /// cache of recent values instead of fixed ones.
        /// </summary>
        private readonly int[] _last = [-1, -1, -1];
        private readonly int[] _esc = new int[3];
        private SmallTree? _lo, _hi;

        public static BigTree Read(BitReader b)
        {
            var t = new BigTree();
            // An empty tree is one leaf of 0 at index 0, with all three cache slots on a single
            // extra dummy leaf.
            if (b.Bit() == 0) { t._t.Add(0); t._last[0] = t._last[1] = t._last[2] = t.Dummy(); return t; }
            t._lo = SmallTree.ReadFlagged(b, false); t._hi = SmallTree.ReadFlagged(b, false);
            for (int i = 0; i < 3; i++) t._esc[i] = b.Bits(16);
            t.Build(b);
            b.Bit();
            // Escapes the file never levelled alias the shared dummy leaf, not slot 0.
            for (int i = 0; i < 3; i++) if (t._last[i] < 0) t._last[i] = t.Dummy();
            return t;
        }

        private int Dummy() { _t.Add(0); return _t.Count - 1; }

        private void Build(BitReader b)
        {
            if (b.Bit() == 0)
            {
                // Leaf values come from the low and high byte trees; a missing byte tree
                // contributes 0.
                int v = (_lo?.Decode(b) ?? 0) | (_hi?.Decode(b) ?? 0) << 8;
                if (v == _esc[0]) { _last[0] = _t.Count; v = 0; }
                else if (v == _esc[1]) { _last[1] = _t.Count; v = 0; }
                else if (v == _esc[2]) { _last[2] = _t.Count; v = 0; }
                _t.Add(v);
                return;
            }
            int self = _t.Count; _t.Add(Node);
            Build(b);
            _t[self] = Node | _t.Count;
            Build(b);
        }

        /// <summary>
        /// Zeroing the cached slots each frame restarts the recent values at 0.
        /// </summary>
        public void Reset() { _t[_last[0]] = 0; _t[_last[1]] = 0; _t[_last[2]] = 0; }

        public int Decode(BitReader b)
        {
            int i = 0;
            while ((_t[i] & Node) != 0) i = b.Bit() != 0 ? _t[i] & ~Node : i + 1;
            return Recent(_t[i]);
        }

        // Move to front: the three slots are the recent values the stream
        // keeps reusing, not three fixed last-levelled tree positions.
        private int Recent(int v)
        {
            // A new value enters slot 0 and pushes the others down: cache (5, 7, 9) decoding 3
            // becomes (3, 5, 7); a value equal to slot 0 changes nothing.
            if (v != _t[_last[0]])
            {
                _t[_last[2]] = _t[_last[1]];
                _t[_last[1]] = _t[_last[0]];
                _t[_last[0]] = v;
            }
            return v;
        }
    }
}
