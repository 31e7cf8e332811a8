using System;

namespace I76.Formats.Imaging;

/// <summary>Palette helpers for the software renderer: shade-row ramps and sky colours
/// from a luminance table, shadow and radar colour lookups, nearest-colour search and an
/// inverse-palette lookup texture.</summary>
public static class SoftwarePalette
{
    /// <summary>Palette index of the sky colour.</summary>
    public const int SkyIndex = 239;
    public const float GradientTop = 130;

    /// <summary>Shade row of a light level: 0 = lightest (1.0) ... 31 = darkest (0),
    /// (1-light)*31.5 truncated.</summary>
    public static int Row(float light) => Math.Clamp((int)((1f - Math.Clamp(light, 0f, 1f)) * 31.5f), 0, 31);

    /// <summary>Per shade row, the least-squares (slope, intercept) of the luminance-table
    /// mapped palette colour over the raw palette colour; the intercept is scaled to 0..1
    /// and both are clamped to 0..1.</summary>
    public static (float slope, float intercept)[] Ramp(Palette palette, byte[] lum)
    {
        (float slope, float intercept)[] rows = new (float, float)[32];
        for (int row = 0; row < 32; row++)
        {
            // The row / 31 light is passed through Row, which maps it back to a table row. Rows
            // 0..31 map to 31..0, so output row 0 (light 0) reads the darkest table row.
            int rowBase = Row(row / 31f) * 256;
            double sx = 0, sy = 0, sxx = 0, sxy = 0; int s = 0;
            for (int raw = 0; raw < 256; raw++)
            {
                int k = rowBase + raw;
                // Entries beyond a short table fall back to identity, which gives slope 1 and
                // intercept 0.
                int mapped = k < lum.Length ? lum[k] : raw;
                for (int ch = 0; ch < 3; ch++)
                {
                    double x = palette.Rgb[raw * 3 + ch], y = palette.Rgb[mapped * 3 + ch];
                    sx += x; sy += y; sxx += x * x; sxy += x * y; s++;
                }
            }
            // The fit pools all three channels of all 256 entries. A constant palette has a zero
            // denominator, and then slope 1 is assumed.
            double denom = s * sxx - sx * sx; double slope = denom == 0 ? 1.0 : (s * sxy - sx * sy) / denom;
            double intercept = (sy - slope * sx) / s;
            rows[row] = ((float)Math.Clamp(slope, 0, 1), (float)Math.Clamp(intercept / 255.0, 0, 1));
        }
        return rows;
    }

    /// <summary>Per-row sky colours: SkyIndex looked up through each shade row of the
    /// luminance table.</summary>
    public static (byte r, byte g, byte b)[] SkyGradient(Palette palette, byte[] lum)
    {
        (byte r, byte g, byte b)[] rows = new (byte, byte, byte)[32];
        // Unlike Ramp, row r reads table row r directly, with no flip.
        for (int row = 0; row < 32; row++) { int k = row * 256 + SkyIndex; rows[row] = palette[k < lum.Length ? lum[k] : SkyIndex]; }
        return rows;
    }

    /// <summary>Row 0..31 for a value between foot and top; -1 when it lies above top.</summary>
    public static int GradientRow(float s, float foot, float top)
    {
        if (s > top) return -1;
        // When foot and top coincide or are reversed, every value at or below top lands on row 0.
        float frac = top > foot ? Math.Clamp((top - s) / (top - foot), 0f, 1f) : 1f;
        // s at top gives row 31 and s at foot gives row 0.
        return Math.Clamp((int)((1f - frac) * 31f), 0, 31);
    }

    /// <summary>Scales a colour so that its brightest channel becomes the shadow value of it.</summary>
    public static (float r, float g, float b) Shadow(float r, float g, float b)
    {
        float v = Math.Max(r, Math.Max(g, b));
        if (v <= 0.0001f) return (0f, 0f, 0f);
        float scale = Math.Max(ShadowValue(v), 0f) / v;
        return (r * scale, g * scale, b * scale);
    }

    /// <summary>
    /// Bright colours, whose value exceeds 0.6, all drop to a fixed 0.35, while darker ones lose
    /// 0.25 and clamp at 0.
    /// </summary>
    public static float ShadowValue(float v) => Math.Max(v + 0.35f > 0.95f ? 0.35f : v - 0.25f, 0f);

    /// <summary>Palette index of each palette entry's shadow colour.</summary>
    public static byte[] ShadowTable(Palette palette)
    {
        byte[] table = new byte[256];
        for (int i = 0; i < 256; i++)
        {
            (byte r, byte g, byte b) = palette[i];
            (float r, float g, float b) s = Shadow(r / 255f, g / 255f, b / 255f);
            table[i] = (byte)Nearest(palette, (int)MathF.Round(s.r * 255), (int)MathF.Round(s.g * 255), (int)MathF.Round(s.b * 255));
        }
        return table;
    }

    /// <summary>Radar colour for a level: a green that darkens linearly with the level
    /// below 255, yellow at 255 and above.</summary>
    public static (float r, float g, float b) RadarGreen(int i)
    {
        if (i < 255)
        {
            // The constants make the components fall linearly with i. At i = 0 this gives (0.388,
            // 0.776, 0.388); at i = 254, about (0.002, 0.226, 0.002).
            float a = 0.3882353f - 0.0015224913f * i, gg = 0.7764706f - 0.0021683967f * i;
            return (a, gg, a);
        }
        return (1f, 1f, 0f);
    }

    /// <summary>Palette index nearest to the radar colour of a level.</summary>
    public static int RadarBlip(Palette palette, int i)
    {
        (float r, float g, float b) = RadarGreen(i);
        return Nearest(palette, (int)MathF.Round(r * 255), (int)MathF.Round(g * 255), (int)MathF.Round(b * 255));
    }

    /// <summary>Palette colour nearest to the colour with bit 2 set in each channel.</summary>
    public static (byte r, byte g, byte b) FlatColour(Palette palette, byte r, byte g, byte b)
        => palette[Nearest(palette, r | 4, g | 4, b | 4)];

    public static int Nearest(Palette palette, int r, int g, int b)
    {
        int best = 0, bestD = int.MaxValue;
        byte[] p = palette.Rgb;
        for (int i = 0; i < 256; i++)
        {
            int dr = p[i * 3] - r, dg = p[i * 3 + 1] - g, db = p[i * 3 + 2] - b;
            int d = dr * dr + dg * dg + db * db;
            // Strict less-than means ties keep the lowest palette index.
            if (d < bestD) { best = i; bestD = d; }
        }
        return best;
    }

    /// <summary>Inverse-palette lookup texture: one n x n tile (green rows, red columns)
    /// per blue level, tiles laid out in a square grid, each cell the nearest palette
    /// colour. Returns the RGB bytes and the side in pixels (n * sqrt(n)).</summary>
    public static byte[] BuildLut(Palette palette, int n, out int side)
    {
        int tiles = (int)Math.Round(Math.Sqrt(n));
        // The tiles must form a square grid, so n = 16 gives a 4 x 4 grid of 16 x 16 tiles, a side
        // of 64.
        if (tiles * tiles != n) throw new ArgumentException("n must be a perfect square", nameof(n));
        side = n * tiles;
        byte[] o = new byte[side * side * 3];
        int w = side;
        byte[] p = palette.Rgb;
        // Each blue level writes its own tile, so the parallel iterations never touch the same
        // bytes.
        System.Threading.Tasks.Parallel.For(0, n, bi =>
        {
            // Levels are spread evenly over 0..255. n must be at least 2, or n - 1 divides by
            // zero.
            int blue = (int)Math.Round(255.0 * bi / (n - 1));   // 0..255
            int ox = bi % tiles * n, oy = bi / tiles * n;
            for (int gg = 0; gg < n; gg++)
            {
                int g = (int)Math.Round(255.0 * gg / (n - 1));
                for (int rr = 0; rr < n; rr++)
                {
                    int r = (int)Math.Round(255.0 * rr / (n - 1));
                    int best = Nearest(palette, r, g, blue);
                    int idx = ((oy + gg) * w + ox + rr) * 3;
                    o[idx] = p[best * 3]; o[idx + 1] = p[best * 3 + 1]; o[idx + 2] = p[best * 3 + 2];
                }
            }
        });
        return o;
    }
}
