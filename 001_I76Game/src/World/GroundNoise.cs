using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;

namespace I76.Game.World;

public static class GroundNoise
{
    /// <summary>
    /// Palette holds PaletteSize stops ordered darkest to brightest; Amplitudes has one entry per
    /// octave, finest first; FinestCell is world units per source texel.
    /// </summary>
    public sealed record Fit(Color[] Palette, float[] Amplitudes, float FinestCell, float PaletteSlope);

    public const int PaletteSize = 32;
    public const int MaxOctaves = 12;

    /// <summary>Derive the field's statistics from the source terrain tile — what
    /// authoring from their own ground art would capture. Nothing is hand-tuned.</summary>
    public static Fit Measure(Image image, float repeatUnits)
    {
        // Works on a copy so the caller's image keeps its compression, mipmaps and format; the
        // pixel reads below assume four bytes per texel.
        var src = (Image)image.Duplicate();
        if (src.IsCompressed()) src.Decompress();
        src.ClearMipmaps();
        src.Convert(Image.Format.Rgba8);
        int w = src.GetWidth(), h = src.GetHeight();
        var px = src.GetData();
        int n = w * h;
        var lum = new float[n];
        for (int i = 0; i < n; i++)
            lum[i] = (0.299f * px[i * 4] + 0.587f * px[i * 4 + 1] + 0.114f * px[i * 4 + 2]) / 255f;

        // The palette is the tile's own colours: sample it equal-quantile in luminance
        // — darkest to brightest — and average within each band, so stops are real
        // colours of the source rather than an invented ramp.
        var order = Enumerable.Range(0, n).OrderBy(i => lum[i]).ToArray();
        var palette = new Color[PaletteSize];
        for (int p = 0; p < PaletteSize; p++)
        {
            // Band bounds use integer division, so bands differ by at most one pixel; with fewer
            // pixels than stops some bands are empty.
            int lo = p * n / PaletteSize, hi = (p + 1) * n / PaletteSize;
            float r = 0, g = 0, b = 0;
            for (int k = lo; k < hi; k++)
            {
                int i = order[k];
                r += px[i * 4]; g += px[i * 4 + 1]; b += px[i * 4 + 2];
            }
            // Max(1, …) keeps an empty band from dividing by zero; such a stop comes out black.
            float m = 255f * Math.Max(1, hi - lo);
            palette[p] = new Color(r / m, g / m, b / m);
        }

        // Per-octave amplitude = std of each Laplacian band: octave k holds the detail
        // the tile shows between frame k-1 and frame k, in its own luminance units.
        // D_{k+1} = L_k − up(L_k/4); the last measured ratio extrapolates the falloff
        // two octaves further.
        float mnLum = Lum(palette[0]), mxLum = Lum(palette[^1]);
        // Only the top-left square is analysed so each halving stays square; a 512×256 tile uses
        // its left 256×256.
        int m2 = Math.Min(w, h);
        var level = new float[m2 * m2];
        for (int y = 0; y < m2; y++)
            for (int x = 0; x < m2; x++) level[y * m2 + x] = lum[y * w + x];
        var bands = new List<float>();
        // Stops two short of MaxOctaves so the two extrapolated octaves still fit the shader
        // array; a 256² tile gives 8 measured bands, 10 in total.
        while (m2 > 1 && bands.Count < MaxOctaves - 2)
        {
            int h2 = m2 / 2;
            var dn = new float[h2 * h2];
            for (int y = 0; y < h2; y++)
                for (int x = 0; x < h2; x++)
                    dn[y * h2 + x] = 0.25f * (level[2 * y * m2 + 2 * x] + level[2 * y * m2 + 2 * x + 1]
                                             + level[(2 * y + 1) * m2 + 2 * x] + level[(2 * y + 1) * m2 + 2 * x + 1]);
            double sum = 0, ss = 0;
            for (int y = 0; y < m2; y++)
                for (int x = 0; x < m2; x++)
                {
                    // Offsets of −0.25 centre each fine texel on the coarse grid, since a coarse
                    // texel spans two fine ones.
                    double d = level[y * m2 + x] - Upsample(dn, h2, x * 0.5f - 0.25f, y * 0.5f - 0.25f);
                    sum += d; ss += d * d;
                }
            int nn = m2 * m2;
            // Variance as mean of squares minus squared mean; Max(0, …) absorbs small negative
            // rounding results.
            bands.Add((float)Math.Sqrt(Math.Max(0, ss / nn - sum / nn * (sum / nn))));
            level = dn; m2 = h2;
        }
        if (bands.Count >= 2) // the two cells below the last the tile shows: continue its measured ratio
        {
            // The ratio is capped at 1 so extrapolated octaves never grow; the floor on the
            // divisor avoids dividing by zero for flat tiles.
            float r = Math.Min(1f, bands[^1] / Math.Max(bands[^2], 1e-5f));
            for (int i = 0; i < 2; i++) bands.Add(bands[^1] * r);
        }
        // PaletteSlope is the luminance span from darkest to brightest stop.
        return new Fit(palette, bands.ToArray(), repeatUnits / w, mxLum - mnLum);
    }

    private static float Lum(Color c) => 0.299f * c.R + 0.587f * c.G + 0.114f * c.B;

    private static float Upsample(float[] g, int n, float x, float y)
    {
        // Double modulo wraps negative indices too, so sampling at −0.25 reads the opposite edge
        // and the tile stays periodic.
        float At(int xx, int yy) => g[((yy % n) + n) % n * n + ((xx % n) + n) % n];
        int xi = (int)MathF.Floor(x), yi = (int)MathF.Floor(y);
        float fx = x - xi, fy = y - yi;
        return (At(xi, yi) * (1 - fx) + At(xi + 1, yi) * fx) * (1 - fy)
             + (At(xi, yi + 1) * (1 - fx) + At(xi + 1, yi + 1) * fx) * fy;
    }

    public const int NoiseCells = 64;  // gradient-noise period, in lattice cells
    public const int NoiseTexels = 8;  // bake resolution: texels per lattice cell

    private static ImageTexture _noise;

    /// <summary>Seamlessly tiling value noise with analytic gradients over a 64×64
    /// lattice, baked once into a 512² texture: red holds the value, green and blue
    /// dV/du and dV/dv, each remapped into the byte range. The texture repeats, so
    /// the tiling is free.</summary>
    public static ImageTexture NoiseTexture()
    {
        var tex = _noise;
        // Built once and cached; later calls return the same texture.
        if (tex != null) return tex;
        // A fixed seed makes the lattice, and so the baked texture, identical on every run.
        var rng = new Random(76);
        var lat = new float[NoiseCells * NoiseCells];
        for (int i = 0; i < lat.Length; i++) lat[i] = (float)(rng.NextDouble() * 2 - 1);
        // Masking with 63 wraps the 64-cell lattice, which is what makes the bake tile seamlessly.
        float L(int xx, int yy) => lat[(yy & 63) * NoiseCells + (xx & 63)];
        const int S = 512;
        var g = new float[S * S * 4];
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                float u = (x + 0.5f) / NoiseTexels, v = (y + 0.5f) / NoiseTexels; // 8 texels per lattice cell
                int xi = (int)MathF.Floor(u), yi = (int)MathF.Floor(v);
                float fx = u - xi, fy = v - yi;
                // Quintic fade 6t⁵−15t⁴+10t³; line 128 is its derivative 30t²(t−1)², zero at both
                // cell edges so gradients stay continuous.
                float su = fx * fx * fx * (fx * (fx * 6 - 15) + 10);
                float sv = fy * fy * fy * (fy * (fy * 6 - 15) + 10);
                float dsu = 30 * fx * fx * (fx * (fx - 2) + 1), dsv = 30 * fy * fy * (fy * (fy - 2) + 1);
                float a = L(xi, yi), bb = L(xi + 1, yi), c = L(xi, yi + 1), d = L(xi + 1, yi + 1);
                float e = bb - a, f = c - a, k = a - bb - c + d;
                int o = (y * S + x) * 4;
                g[o] = a + e * su + f * sv + k * su * sv;
                // Gradients are per lattice cell, not per texel; the shader has to scale by
                // noise_texels to get per-texel slopes.
                g[o + 1] = dsu * (e + k * sv);
                g[o + 2] = dsv * (f + k * su);
                g[o + 3] = 1;
            }
        var raw = new byte[S * S * 4];
        for (int i = 0; i < S * S; i++)
        {
            raw[i * 4] = Q(g[i * 4] * 0.5f + 0.5f); // value: ±1 maps to the byte range
            raw[i * 4 + 1] = Q(g[i * 4 + 1] / 8 + 0.5f); // gradient: ±4 maps to the byte range
            raw[i * 4 + 2] = Q(g[i * 4 + 2] / 8 + 0.5f);
            raw[i * 4 + 3] = 255;
        }
        static byte Q(float x) => (byte)Math.Clamp(Math.Round(x * 255), 0, 255);
        var img = Image.CreateFromData(S, S, false, Image.Format.Rgba8, raw);
        img.GenerateMipmaps();
        return _noise = ImageTexture.CreateFromImage(img);
    }

    /// <summary>The noise pack, passed once per material — the assembly's consumer seam.</summary>
    public static void ApplyNoise(ShaderMaterial m)
    {
        m.SetShaderParameter("noise_tex", NoiseTexture());
        m.SetShaderParameter("noise_cells", (float)NoiseCells);
        m.SetShaderParameter("noise_texels", (float)NoiseTexels);
    }

    /// <summary>The fitted field as shader data: palette stops and per-octave amplitudes.</summary>
    public static void Apply(ShaderMaterial m, Fit f)
    {
        var pal = Image.CreateEmpty(PaletteSize, 1, false, Image.Format.Rgb8);
        for (int i = 0; i < PaletteSize; i++) pal.SetPixel(i, 0, f.Palette[i]);
        var palTex = ImageTexture.CreateFromImage(pal);
        m.SetShaderParameter("palette", palTex);
        m.SetShaderParameter("procedural", true);
        var oct = new float[MaxOctaves];
        Array.Copy(f.Amplitudes, oct, Math.Min(MaxOctaves, f.Amplitudes.Length));
        m.SetShaderParameter("octave_amp", oct);
        // Sends the full amplitude count even though only MaxOctaves values are copied above.
        m.SetShaderParameter("octaves", f.Amplitudes.Length);
        m.SetShaderParameter("finest_cell", f.FinestCell);
        m.SetShaderParameter("palette_slope", f.PaletteSlope);
    }
}
