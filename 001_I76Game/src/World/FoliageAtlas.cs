namespace I76.Game.World;

/// <summary>
/// The foliage atlas the vegetation cards draw from: 2048 x 1024 RGBA with its full mip chain,
/// painted from a seed so every run gets the same leaves. Eight by four cells of 256 texels; each
/// cell is a spray of leaves (small dark-edged ellipses in varied greens) around a few twigs,
/// see-through between them. Mips are box-filtered with alpha-weighted colour.
/// </summary>
public static class FoliageAtlas
{
    public const int Width = 2048, Height = 1024, Cell = 256;

    public static byte[] Build(ulong seed)
    {
        var top = new byte[Width * Height * 4];
        var rng = new Random(unchecked((int)(seed ^ (seed >> 32))));
        for (int cy = 0; cy < Height / Cell; cy++)
            for (int cx = 0; cx < Width / Cell; cx++)
                PaintCell(top, cx * Cell, cy * Cell, rng);
        var chain = new List<byte>(top.Length * 4 / 3 + 16);
        chain.AddRange(top);
        int w = Width, h = Height;
        var level = top;
        while (w > 1 || h > 1)
        {
            int nw = Math.Max(1, w / 2), nh = Math.Max(1, h / 2);
            level = Half(level, w, h, nw, nh);
            chain.AddRange(level);
            w = nw; h = nh;
        }
        return [.. chain];
    }

    static void PaintCell(byte[] px, int x0, int y0, Random rng)
    {
        float hue = 0.8f + 0.4f * (float)rng.NextDouble();
        int twigs = 3 + rng.Next(3);
        for (int t = 0; t < twigs; t++)
        {
            // A twig from the cell's foot towards a point in its upper part, leaves along it.
            float fx = Cell * (0.3f + 0.4f * (float)rng.NextDouble()), fy = Cell - 4;
            float tx = Cell * (0.1f + 0.8f * (float)rng.NextDouble()), ty = Cell * (0.05f + 0.4f * (float)rng.NextDouble());
            int leaves = 14 + rng.Next(10);
            for (int l = 0; l < leaves; l++)
            {
                float s = (float)rng.NextDouble();
                float lx = fx + (tx - fx) * s + (float)(rng.NextDouble() - 0.5) * 40;
                float ly = fy + (ty - fy) * s + (float)(rng.NextDouble() - 0.5) * 40;
                float a = (float)(rng.NextDouble() * Math.PI);
                float rx = 9 + 8 * (float)rng.NextDouble(), ry = rx * (0.4f + 0.2f * (float)rng.NextDouble());
                float shade = 0.55f + 0.45f * (float)rng.NextDouble();
                Leaf(px, x0, y0, lx, ly, rx, ry, a,
                    (byte)(60 * shade * hue), (byte)(120 * shade), (byte)(40 * shade / hue));
            }
        }
    }

    static void Leaf(byte[] px, int x0, int y0, float cx, float cy, float rx, float ry, float angle, byte r, byte g, byte b)
    {
        float ca = MathF.Cos(angle), sa = MathF.Sin(angle);
        int reach = (int)MathF.Ceiling(rx);
        for (int y = (int)cy - reach; y <= (int)cy + reach; y++)
            for (int x = (int)cx - reach; x <= (int)cx + reach; x++)
            {
                if (x < 1 || y < 1 || x >= Cell - 1 || y >= Cell - 1) continue;
                float dx = x - cx, dy = y - cy;
                float u = (dx * ca + dy * sa) / rx, v = (-dx * sa + dy * ca) / ry;
                float d = u * u + v * v;
                if (d > 1f) continue;
                // Darker towards the rim, lighter along the midrib.
                float k = 0.75f + 0.25f * (1 - d) + (MathF.Abs(v) < 0.12f ? 0.15f : 0f);
                int o = ((y0 + y) * Width + x0 + x) * 4;
                px[o] = (byte)Math.Min(255, r * k); px[o + 1] = (byte)Math.Min(255, g * k);
                px[o + 2] = (byte)Math.Min(255, b * k); px[o + 3] = 255;
            }
    }

    static byte[] Half(byte[] src, int w, int h, int nw, int nh)
    {
        var dst = new byte[nw * nh * 4];
        for (int y = 0; y < nh; y++)
            for (int x = 0; x < nw; x++)
            {
                float r = 0, g = 0, b = 0, a = 0; int n = 0;
                for (int dy = 0; dy < 2; dy++)
                    for (int dx = 0; dx < 2; dx++)
                    {
                        int sx = Math.Min(2 * x + dx, w - 1), sy = Math.Min(2 * y + dy, h - 1);
                        int o = (sy * w + sx) * 4;
                        float al = src[o + 3];
                        r += src[o] * al; g += src[o + 1] * al; b += src[o + 2] * al; a += al; n++;
                    }
                int d = (y * nw + x) * 4;
                if (a > 0) { dst[d] = (byte)(r / a); dst[d + 1] = (byte)(g / a); dst[d + 2] = (byte)(b / a); }
                dst[d + 3] = (byte)(a / n);
            }
        return dst;
    }
}
