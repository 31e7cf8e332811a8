namespace I76.Game.World;

/// <summary>
/// Paint found on a ground texture (lot lines, road marks): the texture with the paint taken out
/// (<see cref="Base"/>), a finer field of where the paint lies (<see cref="Field"/>, two bytes a
/// texel at <see cref="Scale"/> times the size: smooth coverage, then hard coverage) and the
/// paint's colour, so the lot shader can draw sharp paint over the asphalt material.
/// </summary>
public sealed class GroundMarkings
{
    public int Width { get; private init; }
    public int Height { get; private init; }
    public int Scale { get; private init; } = 4;
    public byte[] Base { get; private init; } = [];
    public byte[] Field { get; private init; } = [];
    /// <summary>The paint's mean colour, sRGB 0..1.</summary>
    public (float R, float G, float B) Paint { get; private init; }
    /// <summary>Share of the texels that are paint.</summary>
    public double Coverage { get; private init; }

    /// <summary>Least and most share of paint for a texture to count as painted.</summary>
    const double Least = 0.002, Most = 0.25;

    /// <summary>
    /// The markings of an RGBA texture that tiles every <paramref name="tile"/> metres: texels
    /// brighter than the texture's mean by two standard deviations (and light in themselves) are
    /// paint. Null when too little or too much of it is paint to be markings.
    /// </summary>
    public static GroundMarkings? Find(byte[] rgba, int width, int height, float tile)
    {
        int n = width * height;
        if (n == 0 || rgba.Length < n * 4 || tile <= 0) return null;
        var luma = new float[n];
        double sum = 0, sum2 = 0;
        for (int i = 0; i < n; i++)
        {
            float y = (0.2126f * rgba[4 * i] + 0.7152f * rgba[4 * i + 1] + 0.0722f * rgba[4 * i + 2]) / 255f;
            luma[i] = y; sum += y; sum2 += y * y;
        }
        double mean = sum / n, sd = Math.Sqrt(Math.Max(0, sum2 / n - mean * mean));
        var paint = new bool[n];
        int count = 0;
        double pr = 0, pg = 0, pb = 0, gr = 0, gg = 0, gb = 0;
        for (int i = 0; i < n; i++)
        {
            paint[i] = luma[i] > mean + 2 * sd && luma[i] > 0.55f;
            if (paint[i]) { count++; pr += rgba[4 * i]; pg += rgba[4 * i + 1]; pb += rgba[4 * i + 2]; }
            else { gr += rgba[4 * i]; gg += rgba[4 * i + 1]; gb += rgba[4 * i + 2]; }
        }
        double coverage = (double)count / n;
        if (coverage < Least || coverage > Most) return null;
        int rest = n - count;
        var baseImg = (byte[])rgba.Clone();
        byte br = (byte)(gr / rest), bg = (byte)(gg / rest), bb = (byte)(gb / rest);
        for (int i = 0; i < n; i++)
            if (paint[i]) { baseImg[4 * i] = br; baseImg[4 * i + 1] = bg; baseImg[4 * i + 2] = bb; }

        const int scale = 4;
        int fw = width * scale, fh = height * scale;
        var field = new byte[fw * fh * 2];
        float At(int x, int y) => paint[((y % height + height) % height) * width + (x % width + width) % width] ? 1f : 0f;
        for (int y = 0; y < fh; y++)
            for (int x = 0; x < fw; x++)
            {
                // Texel centres of the coarse texture, so coverage blends smoothly between them.
                float u = (x + 0.5f) / scale - 0.5f, v = (y + 0.5f) / scale - 0.5f;
                int x0 = (int)MathF.Floor(u), y0 = (int)MathF.Floor(v);
                float fx = u - x0, fy = v - y0;
                float c = (At(x0, y0) * (1 - fx) + At(x0 + 1, y0) * fx) * (1 - fy)
                        + (At(x0, y0 + 1) * (1 - fx) + At(x0 + 1, y0 + 1) * fx) * fy;
                int o = (y * fw + x) * 2;
                field[o] = (byte)MathF.Round(c * 255);
                field[o + 1] = (byte)(paint[(y / scale) * width + x / scale] ? 255 : 0);
            }
        return new GroundMarkings
        {
            Width = width, Height = height, Scale = scale, Base = baseImg, Field = field,
            Paint = ((float)(pr / count / 255), (float)(pg / count / 255), (float)(pb / count / 255)),
            Coverage = coverage,
        };
    }
}
