using I76.Formats.Shell;

namespace I76.Game.Shell;

/// <summary>
/// Carved restriction-box text, real shapes.
///
/// Glyphs are cut out of a grayscale sprite sheet, 14 rows per cell. How much darker a
/// pixel is than the parchment level (180) gives its coverage, reaching full coverage at
/// the ink luminance (43). Anything under 0.1 is skipped, and the rest is blended toward
/// palette index 225 over the pixels underneath.
/// </summary>
public static class RestrictionLabels
{
    private const int Rows = 14;
    private const byte InkIndex = 225;
    private const float Parchment = 180f;
    private const float InkLum = 43f;
    private const int SpaceAdv = 333;

    /// <param name="char">the character</param>
    /// <param name="x">left column of the glyph in the sheet</param>
    /// <param name="y">top row of the glyph in the sheet</param>
    /// <param name="w">columns drawn</param>
    /// <param name="off">pen offset in 10ths of a pixel</param>
    /// <param name="adv">hundredths of a pixel the pen moves</param>
    private static readonly (char, int x, int y, int w, int off, int adv)[] Cuts =
    {
        ('\'', 147, 259,   3,  3, 285),
        ('-',  137, 114,   4,  0, 400),
        ('.',  432,  99,   2,  6, 333),
        ('0',  405,  99,   6,  3, 667),
        ('2',  414, 131,   6,  2, 667),
        ('3',  398,  99,   7,  0, 667),
        ('4',  115, 146,   7, -1, 667),
        ('5',  398, 115,   7,  0, 667),
        ('6',  407, 131,   7, -1, 667),
        ('7',  397, 131,   7, -1, 667),
        ('A',  115, 114,   9,  0, 867),
        ('B',  114, 259,   9,  0, 867),
        ('C',   86, 371,   9,  0, 867),
        ('D',  167,  98,   8,  4, 867),
        ('E',  376, 226,   8,  3, 800),
        ('F',  116,  98,   7,  7, 733),
        ('G',  175, 130,   9,  6, 933),
        ('H',  171, 114,   8,  7, 867),
        ('I',  124, 114,   3,  3, 333),
        ('K',  386, 275,   8,  8, 867),
        ('L',  114, 210,   7,  0, 733),
        ('M',  127, 114,  10,  0,1000),
        ('N',  141, 114,   8,  0, 867),
        ('O',   85, 307,  10, -3, 933),
        ('P',  403, 243,   7,  5, 800),
        ('R',  141,  98,   9,  4, 867),
        ('S',  179, 114,   8,  0, 800),
        ('T',  199, 243,   8, -6, 733),
        ('U',  146, 146,   8,  2, 867),
        ('W',  366, 243,  12, -5,1133),
        ('Z',  374, 275,   8, -5, 733),
        ('a',  151, 130,   7, -1, 667),
        ('b',  439, 259,   7, -1, 733),
        ('c',  202,  98,   7,  0, 667),
        ('d',  144, 130,   7,  2, 733),
        ('e',  131,  98,   6,  4, 667),
        ('g',  125, 210,   7,  3, 733),
        ('h',  132, 210,   7,  0, 733),
        ('i',  123,  98,   3,  4, 333),
        ('k',  126, 307,   7,  0, 667),
        ('l',  221, 114,   2,  7, 333),
        ('m',  164, 210,  10,  0,1067),
        ('n',  160, 114,   7,  3, 733),
        ('o',  195,  98,   7,  4, 733),
        ('p',  133, 339,   7,  3, 733),
        ('r',  126,  98,   5,  0, 467),
        ('s',  203, 114,   7, -7, 667),
        ('t',  152,  98,   5, -6, 400),
        ('u',  154, 227,   7,  0, 733),
        ('v',  136, 243,   7, -2, 667),
        ('w',  204, 210,  10, -7, 933),
        ('x',  105, 339,   7, -3, 667),
        ('y',  142, 243,   8, -9, 667),
    };

    /// <summary>Characters drawn with another glyph's shape; mirror turns it half round, flip reverses its columns.</summary>
    private static readonly Dictionary<char, (char src, bool mirror, bool flip)> Fallback = new()
    {
        ['1'] = ('I', false, false),
        ['8'] = ('B', false, false),
        ['9'] = ('6', true,  false),
        ['j'] = ('i', false, false),
        ['q'] = ('p', false, true),
        ['z'] = ('Z', false, false),
        ['Q'] = ('O', false, false),
        ['V'] = ('U', false, false),
        ['Y'] = ('T', false, false),
        [','] = ('.', false, false),
        [':'] = ('.', false, false),
        [';'] = ('.', false, false),
        ['!'] = ('I', false, false),
        ['?'] = ('.', false, false),
        ['/'] = ('I', false, false),
        ['('] = ('I', false, false),
        [')'] = ('I', false, false),
        ['&'] = ('B', false, false),
        ['+'] = ('-', false, false),
        ['_'] = ('-', false, false),
    };

    /// <summary>Squashed into rows 3..9 from the source glyph's rows 1..9.</summary>
    private static readonly Dictionary<char, (char src, int adv)> Small = new()
    {
        ['z'] = ('Z', 667),
    };

    /// <summary>Stretched over rows 1..9 from the source glyph's rows 3..9.</summary>
    private static readonly Dictionary<char, (char src, int adv)> Tall = new()
    {
        ['X'] = ('x', 800),
    };

    /// <summary>Drawn from another glyph with its first columns left out down to a given row.</summary>
    private static readonly Dictionary<char, (char src, int adv, int cut, int cutHi)> Cut = new()
    {
        ['J'] = ('U', 667, 3, 5),
    };

    private static readonly Dictionary<char, (int x, int y, int w, int off, int adv)> ByChar = BuildTable();

    private static Dictionary<char, (int, int, int, int, int)> BuildTable()
    {
        var table = new Dictionary<char, (int, int, int, int, int)>();
        foreach (var c in Cuts) table[c.Item1] = (c.x, c.y, c.w, c.off, c.adv);
        return table;
    }

    /// <summary>How far the pen moves after a character, in pixels.</summary>
    public static float Advance(char c)
    {
        // Lookup order is the direct table, then Small, Tall and Cut, then Fallback, then the
        // space width; a fallback whose source glyph is missing also gets the space width.
        if (ByChar.TryGetValue(c, out var t)) return t.adv / 100f;
        if (Small.TryGetValue(c, out var s)) return s.adv / 100f;
        if (Tall.TryGetValue(c, out var tl)) return tl.adv / 100f;
        if (Cut.TryGetValue(c, out var cu)) return cu.adv / 100f;
        // A fallback character moves the pen by its source glyph's advance, so 'Q' advances 9.33
        // pixels like 'O'.
        if (Fallback.TryGetValue(c, out var f) && ByChar.TryGetValue(f.src, out var a)) return a.adv / 100f;
        return SpaceAdv / 100f;
    }

    /// <summary>
    /// Prints a string whose first row lands at <paramref name="capTop"/> - 1, with the pen
    /// starting at <paramref name="penX"/> (which can be negative).
    /// <paramref name="under"/> is the pixels the shapes are blended against, the sprite's
    /// own when left out.
    /// </summary>
    public static void Draw(ShellFrame frame, Sprite art, int ox, int oy, float penX,
                            int capTop, string s, byte[]? under = null)
    {
        under ??= art.Pixels;
        var pal = frame.Palette;
        var keep = new Dictionary<(byte, int), byte>();
        float pen = penX;
        foreach (var ch in s)
        {
            bool mirror = false, flip = false, small = false, tall = false;
            int cut = 0, cutHi = 0;
            char src = ch;
            // Special tables are only consulted for characters with no cut of their own, which
            // keeps 'z' from being both squashed and a plain copy of 'Z'.
            if (!ByChar.ContainsKey(ch))
            {
                if (Small.TryGetValue(ch, out var s2)) { src = s2.src; small = true; }
                else if (Tall.TryGetValue(ch, out var t2)) { src = t2.src; tall = true; }
                else if (Cut.TryGetValue(ch, out var c2)) { src = c2.src; cut = c2.cut; cutHi = c2.cutHi; }
                else if (Fallback.TryGetValue(ch, out var f)) { src = f.src; mirror = f.mirror; flip = f.flip; }
            }

            // Characters with no shape, such as a space, draw nothing but still move the pen by
            // Advance.
            if (ByChar.TryGetValue(src, out var cell))
            {
                // The offset is in tenths of a pixel, so a pen at 10.0 with offset -7 starts the
                // glyph at column 9.
                int x0 = (int)MathF.Round(pen + cell.off / 10f);
                for (int row = 0; row < Rows; row++)
                {
                    // Mirroring reads rows from 12 downwards, so row 13 maps to -1 and is skipped
                    // by the bounds check below.
                    int srcRow = mirror ? 12 - row : row;
                    if (small)
                    {
                        // source rows 1..9 squashed into rows 3..9
                        if (row < 3 || row > 9) continue;
                        // Output rows 3..9 read source rows 1, 2, 4, 5, 6, 8, 9; for example row 5
                        // gives 1 + round(2.67) = 4.
                        srcRow = 1 + (int)MathF.Round((row - 3) * 8 / 6f);
                    }
                    if (tall)
                    {
                        if (row < 1 || row > 9) continue;
                        // Output rows 1..9 read source rows 3..9 with repeats; for example row 4
                        // gives 3 + round(2.25) = 5.
                        srcRow = 3 + (int)MathF.Round((row - 1) * 6 / 8f);
                    }
                    int ay = capTop - 1 + row;
                    // Rows outside the cell or above or below the sprite are dropped rather than
                    // wrapped into neighbouring rows.
                    if (srcRow < 0 || srcRow >= Rows || ay < 0 || ay >= art.Height) continue;
                    for (int x = 0; x < cell.w; x++)
                    {
                        // Cut leaves out columns below cut only on rows up to cutHi, so 'J' loses
                        // the left three columns of 'U' on rows 0..5.
                        if (x >= cut || row > cutHi)
                        {
                            // Mirror also reverses columns, so together with the row reversal it
                            // is a half-turn, while flip only reverses columns.
                            int srcX = mirror || flip ? cell.w - 1 - x : x;
                            int ax = x0 + x;
                            // Columns off either edge are clipped, which is why the pen can start
                            // negative.
                            if (ax < 0 || ax >= art.Width) continue;
                            byte gray = art.Pixels[(cell.y + srcRow) * art.Width + cell.x + srcX];
                            // Coverage uses the mean of the palette colour's channels, so the
                            // sheet is read through the current palette.
                            float parch = (pal[gray * 3] + pal[gray * 3 + 1] + pal[gray * 3 + 2]) / 3f;
                            // Luminance 180 or brighter gives 0 and 43 or darker gives 1; for
                            // example 111.5 gives 0.5.
                            float a = Math.Clamp((Parchment - parch) / (Parchment - InkLum), 0f, 1f);
                            // Faint edges under 0.1 coverage leave the background untouched.
                            if (a >= 0.1f)
                                frame.Fill(ox + ax, oy + ay, 1, 1, Blend(under[ay * art.Width + ax], a, pal, keep));
                        }
                    }
                }
            }
            // The advance is fractional, so spacing builds up without rounding and only each
            // glyph's start column is rounded.
            pen += Advance(ch);
        }
    }

    /// <summary>Nearest-palette blend of parchment pixel <paramref name="under"/> toward index 225's colour by <paramref name="a"/>, at 16 levels.</summary>
    private static byte Blend(byte under, float a, byte[] pal,
                              Dictionary<(byte, int), byte> cache)
    {
        // Coverage is rounded to sixteenths, so each background index needs at most 16 palette
        // searches per call to Draw.
        int q = (int)MathF.Round(a * 16);
        // Coverage that rounds to full is the ink colour itself, with no search.
        if (q >= 16) return InkIndex;
        if (cache.TryGetValue((under, q), out var hit)) return hit;
        float f = q / 16f;
        float tr = pal[under * 3] * (1 - f) + pal[InkIndex * 3] * f;
        float tg = pal[under * 3 + 1] * (1 - f) + pal[InkIndex * 3 + 1] * f;
        float tb = pal[under * 3 + 2] * (1 - f) + pal[InkIndex * 3 + 2] * f;
        int best = 0;
        float bd = float.MaxValue;
        // This is a linear search over all 256 entries by squared RGB distance, and on ties the
        // lowest index wins.
        for (int i = 0; i < 256; i++)
        {
            float dr = pal[i * 3] - tr, dg = pal[i * 3 + 1] - tg, db = pal[i * 3 + 2] - tb;
            float d = dr * dr + dg * dg + db * db;
            if (d < bd) { bd = d; best = i; }
        }
        return cache[(under, q)] = (byte)best;
    }
}
