using System;
using System.Collections.Generic;
using Godot;
using I76.Formats.Shell;

namespace I76.Game.Shell;

/// <summary>Notebook paper drawn as the frame behind the shell screens.
///
/// The page is generated in code from the art's palette. A tan ramp is shaded by layered
/// value noise for grain, and the edges darken. Unless it is a table, the middle of the
/// page gets faint writing lines. Ruled lines and button faces can be drawn on top.</summary>
public static class PaperSheet
{
    public static Pcx Make(Pcx art, bool rules, int firstButton = 1, bool table = false,
            IEnumerable<(int x, int y, int w, int h)>? lines = null)
    {
        var pal = art.Palette;
        // Two tans form a 32-step ramp of palette entries. The brightness computed below
        // picks a step from it, so the noise fields read as grain across the page.
        var c0 = new Godot.Vector3(222, 162, 70);
        var c1 = new Godot.Vector3(250, 210, 128);
        var near = new byte[32];
        for (int i = 0; i < 32; i++)
        {
            var c = c0.Lerp(c1, i / 31f);
            near[i] = Nearest(c.X, c.Y, c.Z);
        }

        var rng = new Random(76);
        // Fixed seed 76, so every call draws the same grain. Grids take values in the order n1,
        // n2, n3, vg, then the per-pixel jitter; reordering changes the page.
        float[] n1 = Grid(24, 18), n2 = Grid(82, 62), n3 = Grid(162, 482), vg = Grid(130, 98);
        var px = new byte[640 * 480];
        for (int y = 0; y < 480; y++)
            for (int x = 0; x < 640; x++)
        {
            // Three noise octaves (cells of 30, 8 and 4x1 pixels) plus per-pixel jitter. n3
            // samples every row separately, giving horizontal streaks like paper fibre.
            float v = 0.52f + (Noise(n1, 24, 18, x / 30f, y / 30f) - 0.5f) * 0.42f
                + (Noise(n2, 82, 62, x / 8f, y / 8f) - 0.5f) * 0.30f
                + (Noise(n3, 162, 482, x / 4f, y) - 0.5f) * 0.18f
                + ((float)rng.NextDouble() - 0.5f) * 0.16f;
            // Distance to the nearest page border, wobbled by up to ±5 pixels of noise so the dark
            // edge is ragged rather than straight.
            float ev = Math.Min(Math.Min(x, 639 - x), Math.Min(y, 479 - y)) + (Noise(vg, 130, 98, x / 5f, y / 5f) - 0.5f) * 10f;
            // Within 9 pixels of the border, brightness drops linearly by up to 0.55; at ev = 0
            // that pushes a mid value of 0.52 below zero.
            if (ev < 9f) v -= (9f - ev) / 9f * 0.55f;
            // faint writing lines every 17 rows across the middle of the page
            if (!table && x > 173 && x < 467 && y > 72 && y < 400 && (y - 42) % 17 == 16) v -= 0.13f;
            // Brightness maps to a ramp step, e.g. v = 0.52 gives round(16.12) = step 16; values
            // outside 0..1 clamp to the darkest or lightest tan.
            px[y * 640 + x] = near[Math.Clamp((int)MathF.Round(v * 31), 0, 31)];
        }
        if (rules) Rule(px, Nearest, firstButton, table, lines);
        return Pcx.Create(640, 480, px, pal);

        // Squared RGB distance over all 256 entries; ties keep the lowest index. Expects a
        // 768-byte palette.
        byte Nearest(float r, float g, float b)
        {
            int best = 0, bestDist = int.MaxValue;
            for (int k = 0; k < 256; k++)
            {
                float dr = pal[k * 3] - r, dg = pal[k * 3 + 1] - g, db = pal[k * 3 + 2] - b;
                int dist = (int)(dr * dr + dg * dg + db * db);
                if (dist < bestDist) { bestDist = dist; best = k; }
            }
            return (byte)best;
        }

        float[] Grid(int gw, int gh)
        {
            var grid = new float[gw * gh];
            for (int k = 0; k < grid.Length; k++) grid[k] = (float)rng.NextDouble();
            return grid;
        }
    }

    /// <summary>Ruled lines and button faces drawn over the page.</summary>
    private static void Rule(byte[] px, Func<float, float, float, byte> near, int firstButton, bool table,
        IEnumerable<(int x, int y, int w, int h)>? lines)
    {
        // Separate fixed seed, so speckles repeat regardless of the page grain.
        var rng = new Random(16);
        // Ruled lines are speckled: mostly the ink shade, sometimes a darker or lighter one.
        byte rule = near(177, 141, 74), ruleDark = near(160, 124, 62), ruleLight = near(196, 156, 82);
        void line(int x, int y, int w, int h, Func<byte> c)
        {
            // Pixels outside 640x480 are skipped, so rectangles may overhang the page.
            for (int j = y; j < y + h; j++)
                for (int i = x; i < x + w; i++)
                    if (i >= 0 && i < 640 && j >= 0 && j < 480) px[j * 640 + i] = c();
        }
        byte ink()
        {
            int r = rng.Next(10);
            return r == 0 ? ruleLight : r <= 2 ? ruleDark : rule;
        }
        // Explicit lines replace the screen's default frame or table rules entirely.
        if (lines != null) foreach (var (x, y, w, h) in lines) line(x, y, w, h, ink);
        else foreach (var r in table ? ControllerScreen.TableRules() : ControllerScreen.FrameRules())
            line(r.Position.X, r.Position.Y, r.Size.X, r.Size.Y, ink);

        // Each button from firstButton on: a dark edge, then a speckled gold face inset two pixels.
        byte bar = near(239, 165, 82), barDark = near(231, 156, 74), edge = near(73, 65, 41);
        for (int i = firstButton; i < ControllerScreen.Slots.Length; i++)
        {
            var s = ControllerScreen.Slots[i];
            line(s.Position.X, s.Position.Y, s.Size.X, s.Size.Y, () => edge);
            // Inset face: needs slots at least 4 pixels wide and tall, otherwise only the edge
            // shows. About one pixel in five is the darker gold.
            line(s.Position.X + 2, s.Position.Y + 2, s.Size.X - 4, s.Size.Y - 4, () => rng.Next(5) == 0 ? barDark : bar);
        }
    }

    private static float Noise(float[] a, int gw, int gh, float x, float y)
    {
        int x0 = (int)x, y0 = (int)y;
        float fx = x - x0, fy = y - y0;
        // Smoothstep easing, 3t² − 2t³, hides the grid seams of plain bilinear blending.
        fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
        // Clamping repeats the last row and column, so samples past the grid stay in range.
        float Cell(int xx, int yy) => a[Math.Clamp(yy, 0, gh - 1) * gw + Math.Clamp(xx, 0, gw - 1)];
        return (Cell(x0, y0) * (1 - fx) + Cell(x0 + 1, y0) * fx) * (1 - fy)
             + (Cell(x0, y0 + 1) * (1 - fx) + Cell(x0 + 1, y0 + 1) * fx) * fy;
    }
}
