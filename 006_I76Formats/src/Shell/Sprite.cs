namespace I76.Formats.Shell;

/// <summary>
/// One frame of a sprite bank: u16 width, u16 height, i16 X0, i16 Y0 (the offset it is drawn
/// at), then width x height palette indices, row by row. Index 0 is see-through.
/// </summary>
public sealed class Sprite
{
    public int Width { get; init; }
    public int Height { get; init; }
    public int X0 { get; init; }
    public int Y0 { get; init; }
    public byte[] Pixels { get; init; } = [];
    /// <summary>Per pixel, whether it is drawn.</summary>
    public bool[] Opaque { get; init; } = [];
    /// <summary>The record it came from and its place in that bank.</summary>
    public int Bank { get; set; }
    public int Index { get; set; }

    public static Sprite Decode(ReadOnlySpan<byte> frame)
    {
        int w = BitConverter.ToUInt16(frame), h = BitConverter.ToUInt16(frame[2..]);
        if (8 + w * h > frame.Length) throw new InvalidDataException($"sprite {w}x{h} runs past its frame");
        byte[] px = frame.Slice(8, w * h).ToArray();
        return new Sprite
        {
            Width = w, Height = h, X0 = BitConverter.ToInt16(frame[4..]), Y0 = BitConverter.ToInt16(frame[6..]),
            Pixels = px, Opaque = Array.ConvertAll(px, p => p != 0),
        };
    }
}

/// <summary>
/// A shell font record: u8 height, u8 key colour (see-through), u8 first character, u8 glyph
/// count, then per glyph u8 width, then the glyphs' pixels in order (width x height each).
/// </summary>
public sealed class ShellFont
{
    private readonly int _first;
    private readonly (int Width, byte[] Pixels)[] _glyphs;

    public int Record { get; init; }
    public int Height { get; }
    public byte Key { get; }

    public ShellFont(ReadOnlySpan<byte> rec)
    {
        Height = rec[0];
        Key = rec[1];
        _first = rec[2];
        int count = rec[3], at = 4 + count;
        _glyphs = new (int, byte[])[count];
        for (int i = 0; i < count; i++)
        {
            int w = rec[4 + i];
            if (at + w * Height > rec.Length) throw new InvalidDataException($"font glyph {i} runs past the record");
            _glyphs[i] = (w, rec.Slice(at, w * Height).ToArray());
            at += w * Height;
        }
        InkValue = _glyphs.SelectMany(g => g.Pixels).Where(p => p != Key)
            .GroupBy(p => p).OrderByDescending(g => g.Count()).Select(g => (int)g.Key).DefaultIfEmpty(-1).First();
    }

    /// <summary>The glyph of a character, or null when the font has none.</summary>
    public (int Width, byte[] Pixels)? Glyph(char c)
    {
        int i = c - _first;
        return i >= 0 && i < _glyphs.Length && _glyphs[i].Width > 0 ? _glyphs[i] : null;
    }

    /// <summary>Width of a string in pixels; characters without a glyph take none.</summary>
    public int Measure(string s) => s.Sum(c => Glyph(c)?.Width ?? 0);

    /// <summary>The ink: the commonest index other than the key in all glyphs, or -1 for none.</summary>
    public int InkValue { get; }
}

/// <summary>
/// Translates the base game's shell record ids to Nitro's 76-record database. Which native
/// record, sprite order and redrawn art stand behind each id is not known from the code: ids
/// map to the same record number where Nitro has one, banks keep their order, and no record
/// counts as redrawn.
/// </summary>
public static class NitroShellMap
{
    public const int NativeCount = 76;

    /// <summary>The native record of an id, or 0 when Nitro has none.</summary>
    public static int Record(int id) => id is >= 1 and <= NativeCount ? id : 0;

    /// <summary>The remap of a bank's sprite indices, or null to keep them.</summary>
    public static int[]? SpriteMap(int id) => null;

    /// <summary>Whether Nitro redrew a native record's art itself.</summary>
    public static bool Redrawn(int native) => false;
}
