using System.Text;

namespace I76.Formats.Shell;

/// <summary>
/// The shell resource database: a record count, the record offsets and the
/// records. A 76-record database is Nitro's, whose ids are translated through
/// <see cref="NitroShellMap"/> unless translation is turned off.
/// </summary>
public sealed class ShellDatabase
{
    private readonly byte[] _d;
    private readonly int[] _offset;
    public bool IsNitro { get; }

    public ShellDatabase(byte[] data, bool translate = true)
    {
        _d = data;
        int count = BitConverter.ToInt32(data, 0);
        // A count past the file end or not positive is rejected before any offset is read; the
        // offsets themselves are not checked until a record is read.
        if (count is <= 0 || 4 + 4 * count > data.Length) throw new InvalidDataException($"implausible record count {count}");
        _offset = new int[count + 1];
        for (int i = 0; i < count; ++i) _offset[i] = BitConverter.ToInt32(data, 4 + 4 * i);
        // The sentinel offset lets the last record run to the end of the file.
        _offset[count] = data.Length;
        // With translation off, a 76-record file is read with native ids.
        IsNitro = translate && count == 76;
    }

    public static ShellDatabase Open(string path, bool translate = true)
        => new(File.ReadAllBytes(path), translate);

    /// <summary>Native record for a compile-time id (identity off Nitro).</summary>
    private int Rec(int id) => IsNitro ? NitroShellMap.Record(id) : id;

    public int Count => _offset.Length - 1;
    public ReadOnlySpan<byte> Raw(int id) => RawNative(Rec(id));
    public ReadOnlySpan<byte> RawNative(int n)
    {
        if (n < 1 || n > Count) throw new KeyNotFoundException($"shell record {n}: this database has no such record");
        // Records are numbered from 1; record n spans from offset n-1 up to offset n.
        return _d.AsSpan(_offset[n - 1], _offset[n] - _offset[n - 1]);
    }

    /// <summary>
    /// The native record for an id with a Nitro database; 0 otherwise.
    /// </summary>
    public int NativeRecord(int id) => IsNitro ? Rec(id) : 0;

    public bool Has(int id) => Rec(id) is not 0;

    public Pcx Background(int id) => Rec(id) is not 0 ? BackgroundNative(Rec(id)) : Pcx.Black;
    public Pcx BackgroundNative(int n) => Pcx.Parse(Lzss(RawNative(n)));

    private readonly Dictionary<int, SpriteBank> _banks = new();
    private readonly Dictionary<int, SpriteBank> _nativeBanks = new();

    public SpriteBank Bank(int id) => Kept(_banks, id, () => Rec(id) is not 0
        ? new SpriteBank(RawNative(Rec(id)), IsNitro ? NitroShellMap.SpriteMap(id) : null, Rec(id))
        : SpriteBank.Empty);

    public SpriteBank BankNative(int n) => Kept(_nativeBanks, n, () => new SpriteBank(RawNative(n), null, n));

    private static SpriteBank Kept(Dictionary<int, SpriteBank> kept, int key, Func<SpriteBank> decode)
    {
        // Decoding happens outside the lock, so two threads may both decode; TryAdd keeps the
        // first result and both callers get that instance.
        lock (kept) if (kept.TryGetValue(key, out var hit)) return hit;
        var v = decode();
        lock (kept) return kept.TryAdd(key, v) ? v : kept[key];
    }

    public ShellFont Font(int id) => new(Raw(id)) { Record = id };

    /// <summary>
    /// Sound records are stored with the RIFF tag's first letter changed to P;
    /// the copy returned has it restored.
    /// </summary>
    public byte[] Wave(int id)
    {
        var w = Raw(id).ToArray();
        // Files already tagged RIFF, or with another tag, are returned unchanged.
        if (w[0] == 'P' && w[1] == 'I' && w[2] == 'F' && w[3] == 'F') w[0] = (byte)'R';
        return w;
    }

    /// <summary>
    /// The credits record as lines.
    /// </summary>
    public string[] Credits()
        => Encoding.Latin1.GetString(Raw(83)).Replace("\r", "").Split('\n');

    public static byte[] Lzss(ReadOnlySpan<byte> rec)
    {
        // The first four bytes give the unpacked length; compressed data follows.
        int length = BitConverter.ToInt32(rec);
        var src = rec[4..];
        // A flag byte covers eight items of at most 18 output bytes each, so the
        // output can never exceed nine times the input.
        if (length < 0 || length > (long)src.Length * 9)
            throw new InvalidDataException($"implausible LZSS length {length} for {src.Length} input bytes");
        var win = new byte[4096];
        var output = new byte[length];
        // ph starts at 2 so the first shift reaches 1 and a flag byte is read at once.
        int w = 0, s = 0, o = 0, ph = 2;
        while (o < length && s < src.Length)
        {
            // The 0x100 marker reaches bit 0 after eight shifts, signalling the next flag byte.
            if ((ph >>= 1) == 1) ph = src[s++] | 0x100;
            if ((ph & 1) != 0) { byte b = src[s++]; output[o++] = b; win[w] = b; w = (w + 1) & 0xFFF; }
            else
            {
                // A back-reference needs two bytes; a lone trailing byte ends decoding, and the
                // length check below then rejects the record.
                if (s + 1 >= src.Length) break;
                int v = src[s] | (src[s + 1] << 8); s += 2;
                int p = v & 0xFFF;
                // The low 12 bits are a window position and the high 4 bits a length minus 3, e.g.
                // 0x2010 copies 5 bytes from window slot 0x010.
                for (int n = (v >> 12) + 3; n > 0 && o < length; --n)
                {
                    byte b = win[p]; output[o++] = b; win[w] = b; w = (w + 1) & 0xFFF; p = (p + 1) & 0xFFF;
                }
            }
        }
        if (o != length) throw new InvalidDataException($"LZSS gave {o} of {length} bytes");
        return output;
    }
}

/// <summary>
/// Screen art: 8-bit single-plane PCX records of the shell database.
/// </summary>
public sealed class Pcx
{
    public int Width { get; }
    public int Height { get; }
    public byte[] Pixels { get; }
    public byte[] Palette { get; }

    private Pcx(int w, int h, byte[] px, byte[] pal) { Width = w; Height = h; Pixels = px; Palette = pal; }

    /// <summary>
    /// A picture from already-decoded parts.
    /// </summary>
    public static Pcx Create(int w, int h, byte[] pixels, byte[] palette) => new(w, h, pixels, palette);

    /// <summary>640x480 of index 0, for records the build does not carry.</summary>
    public static Pcx Black => new(640, 480, new byte[307_200], new byte[768]);

    public static Pcx Parse(byte[] d)
    {
        // Byte 3 is bits per pixel and byte 65 the plane count.
        if (d[0] is not 10 || d[3] is not 8 || d[65] != 1) throw new InvalidDataException("not an 8-bit single-plane PCX");
        int x = BitConverter.ToUInt16(d, 4), y = BitConverter.ToUInt16(d, 6);
        // Bounds are inclusive, so xmin 0 and xmax 639 give 640 wide.
        int width = BitConverter.ToUInt16(d, 8) - x + 1, height = BitConverter.ToUInt16(d, 10) - y + 1;
        int stride = BitConverter.ToUInt16(d, 66);
        // The palette is the last 768 bytes, preceded by a marker byte of 12.
        if (d[^769] is not 12) throw new InvalidDataException("PCX without a 256-colour palette");
        var palette = d.AsSpan(d.Length - 768).ToArray();
        var scan = new byte[stride * height];
        int p = 128, end = d.Length - 769, o = 0;
        while (o < scan.Length && p < end)
        {
            byte b = d[p++];
            // A run byte carries its count in the low six bits; runs may span scan lines and are
            // clipped at the buffer end.
            if (b >= 0xC0) { int n = b & 0x3F; byte v = d[p++]; for (; n > 0 && o < scan.Length; --n) scan[o++] = v; }
            else scan[o++] = b;
        }
        var img = new byte[width * height];
        // The stride can exceed the width; the padding is dropped per row.
        for (int r = 0; r < height; ++r) Array.Copy(scan, r * stride, img, r * width, width);
        return new Pcx(width, height, img, palette);
    }
}

/// <summary>
/// Sprite bank from a shell record, optionally seen through a remap of its indices.
/// </summary>
public sealed class SpriteBank
{
    private readonly Sprite?[] _items;
    private readonly int[]? _remap;
    public static SpriteBank Empty => new([], null);
    private SpriteBank(Sprite?[] items, int[]? remap) { _items = items; _remap = remap; }
    public SpriteBank(ReadOnlySpan<byte> rec, int[]? remap = null, int record = 0)
    {
        _remap = remap;
        // Bytes 0 to 3 are not read; the count is at offset 4 and entries are 8 bytes from offset
        // 8, the first four of each being the frame offset.
        int count = BitConverter.ToInt32(rec[4..]);
        if (count <= 0 || 8 + 8 * count > rec.Length) throw new InvalidDataException($"implausible bank count {count}");
        var offsets = new int[count + 1];
        for (int i = 0; i < count; ++i) offsets[i] = BitConverter.ToInt32(rec[(8 + 8 * i)..]);
        // The last frame runs to the record end.
        offsets[count] = rec.Length;
        _items = new Sprite?[count];
        for (int i = 0; i < count; ++i)
        {
            // A frame that does not decode stays empty.
            try
            {
                _items[i] = Sprite.Decode(rec[offsets[i]..offsets[i + 1]]);
                _items[i]!.Bank = record;
                _items[i]!.Index = i;
            }
            catch (Exception e) when (e is InvalidDataException or ArgumentOutOfRangeException or IndexOutOfRangeException)
            {
            }
        }
    }

    public int Count => _remap?.Length ?? _items.Length;
    public Sprite? this[int i]
    {
        get
        {
            // With a remap, indices outside it and remap entries outside the bank both give null.
            if (_remap is not null) i = i >= 0 && i < _remap.Length ? _remap[i] : -1;
            return i < 0 || i >= _items.Length ? null : _items[i];
        }
    }

    public Sprite? Native(int i) => i < 0 || i >= _items.Length ? null : _items[i];
    public int NativeCount => _items.Length;
}
