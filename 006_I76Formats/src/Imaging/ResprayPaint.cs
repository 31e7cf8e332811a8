using System;
using System.Collections.Generic;
using System.Linq;

namespace I76.Formats.Imaging;

public static class ResprayPaint
{
    public readonly record struct Hsv(float H, float S, float V);

    public static Hsv ToHsv(float r, float g, float b)
    {
        float max = MathF.Max(r, MathF.Max(g, b));
        float min = MathF.Min(r, MathF.Min(g, b));
        float chroma = max - min;
        float hue = chroma <= 1e-5f
            ? 0f
            : max == r
                ? 60f * ((((g - b) / chroma) + 6f) % 6f)
                : max == g
                    ? 60f * (((b - r) / chroma) + 2f)
                    : 60f * (((r - g) / chroma) + 4f);
        return new Hsv(hue, max <= 1e-5f ? 0f : chroma / max, max);
    }

    public static (float r, float g, float b) FromHsv(float h, float s, float v)
    {
        h = ((h % 360f) + 360f) % 360f;
        float c = v * s, x = c * (1f - MathF.Abs((h / 60f % 2f) - 1f)), m = v - c;
        (float r, float g, float b) rgb = h < 60 ? (c, x, 0f) : h < 120 ? (x, c, 0f) : h < 180 ? (0f, c, x) : h < 240 ? (0f, x, c) : h < 300 ? (x, 0f, c) : (c, 0f, x);
        return (rgb.r + m, rgb.g + m, rgb.b + m);
    }

    public static float Luma(float r, float g, float b) => 0.299f * r + 0.587f * g + 0.114f * b;
    public static float HueGap(float a, float b) { float d = MathF.Abs(a - b) % 360f; return d > 180f ? 360f - d : d; }

    public static int Cluster(byte r8, byte g8, byte b8)
    {
        (float h, float s, float v) = ToHsv(r8 / 255f, g8 / 255f, b8 / 255f);
        // Hue clusters 0..17 are 20° bins shifted by 10° so each is centred on a multiple of 20: a
        // hue of 355° gives (365 % 360) / 20 = 0, the same bin as 5°.
        if (s >= 0.30f && v >= 0.10f) return (int)(((h + 10) % 360) / 20);
        // Pixels too grey or too dark for a reliable hue fall into neutral clusters 18..20, split
        // by value alone.
        return v < 0.18f ? 18 : v < 0.55f ? 19 : 20;
    }

    public static string ClusterName(int c) => c < 18 ? $"hue{c * 20}" : c == 18 ? "dark" : c == 19 ? "grey" : "light";

    /// <summary>Graded membership 0..1 of each pixel for a source reference.</summary>
    public static float[] Mask(byte[] rgb, int n, PaintRef p, float bandLo = 0.35f, float bandHi = 2.6f)
    {
        float[] w = new float[n];
        for (int i = 0; i < n; i++)
        {
            (float h, float s, float v) = ToHsv(rgb[i * 3] / 255f, rgb[i * 3 + 1] / 255f, rgb[i * 3 + 2] / 255f);
            float y = Luma(rgb[i * 3] / 255f, rgb[i * 3 + 1] / 255f, rgb[i * 3 + 2] / 255f);
            if (p.Chromatic)
            {
                // width and lightness/chroma gates are graded, not binary, so anti-aliased
                // paint edges keep their coverage and the recolour stays smooth. No luminance
                // gate at all: bodywork shadow must recolour too, and anything not hue/chroma
                // matching the reference stays untouched
                float hue = 1 - Smooth(24, 52, HueGap(h, p.H));
                float sat = Smooth(0.12f, 0.30f, s);
                float val = Smooth(0.03f, 0.10f, v);
                w[i] = hue * sat * val;
            }
            else
            {
                // Strongly saturated pixels are never taken for a neutral paint.
                float sat = 1 - Smooth(0.15f, 0.30f, s);
                // a dark reference must not pull mid-light paint in;
                // weight by how close the pixel's luma is to the reference's own luma
                float lume = p.Y < 0.2f ? 1 - Smooth(MathF.Max(0.2f, p.Y * 4), MathF.Max(0.3f, p.Y * 6), y) : Smooth(p.Y * 0.6f, p.Y * 0.8f, y);
                w[i] = sat * lume;
            }
        }
        return w;
    }

    public static float Smooth(float a, float b, float x) { float t = Math.Clamp((x - a) / (b - a), 0, 1); return t * t * (3 - 2 * t); }

    /// <summary>Dominant paint: the hue cluster with the heaviest cyclic three-bin window,
    /// if it holds at least 12% of the pixels and half the largest neutral cluster;
    /// otherwise the largest neutral cluster. Skipped clusters are ignored.</summary>
    public static PaintRef Dominant(Stats st, IEnumerable<int>? skip = null)
    {
        HashSet<int> sk = skip?.ToHashSet() ?? new();
        double peak = 0; int peakAt = -1;
        for (int c = 0; c < 18; c++)
        {
            if (sk.Contains(c)) continue;
            // The window is cyclic across 17 and 0 so reds near 0° and 350° still pool. Neighbours
            // count half, so a hue straddling two bins is not split against itself.
            double window = st.Count[c] + st.Count[(c + 1) % 18] * .5 + st.Count[(c + 17) % 18] * .5;
            if (window > peak) { peak = window; peakAt = c; }
        }
        // DefaultIfEmpty keeps Max from throwing when all three neutral clusters are skipped.
        double otherNeutral = Enumerable.Range(18, 3).Where(c => !sk.Contains(c)).Select(c => st.Count[c]).DefaultIfEmpty(0).Max();
        if (peakAt >= 0 && peak >= 0.12 * st.Total && peak >= 0.5 * otherNeutral) return RefOf(st, peakAt, true);
        List<int> order = Enumerable.Range(18, 3).Where(c => !sk.Contains(c)).OrderByDescending(c => st.Count[c]).ToList();
        // With nothing left to pick, a zero reference is returned instead of throwing.
        if (order.Count == 0) return new PaintRef(0, 0, 0, 0, false);
        return RefOf(st, order[0], false);
    }

    /// <summary>Neutral ref for a specific cluster index (18=dark, 19=grey, 20=light).</summary>
    public static PaintRef NeutralRef(Stats st, int c) => RefOf(st, c, false);

    /// <summary>Primary paint plus an optional secondary: a chromatic accent away from the
    /// primary hue holding at least 6% of the pixels or, for a neutral primary, the
    /// opposite neutral (light for a dark primary, dark otherwise) when it holds enough
    /// of the picture.</summary>
    public static (PaintRef Primary, PaintRef? Secondary) Scheme(Stats st)
    {
        PaintRef primary = Dominant(st);
        PaintRef? secondary = null;
        if (st.Total > 0)
        {
            // This uses the same +10° shift as Cluster, so the index matches the bin the primary's
            // mean hue falls in.
            int pc = primary.Chromatic ? (int)(((primary.H + 10) % 360) / 20) : -1;
            // A chromatic primary skips its own three-bin window, so the secondary must be a
            // different hue, and it skips all neutrals so the secondary is chromatic. A neutral
            // primary skips only the neutrals.
            int[] skip = primary.Chromatic ? [pc, (pc + 1) % 18, (pc + 17) % 18, 18, 19, 20] : Enumerable.Range(18, 3).ToArray();
            PaintRef stock = Dominant(st, skip);
            int wc = stock.Chromatic ? (int)(((stock.H + 10) % 360) / 20) : 18;
            // The share counts the three bins at full weight, unlike the half-weighted ranking
            // window. wc is 18 for a neutral stock, but the share is then forced to 0.
            double stockShare = stock.Chromatic ? (st.Count[wc] + st.Count[(wc + 1) % 18] + st.Count[(wc + 17) % 18]) / st.Total : 0;
            if (stock.Chromatic && stockShare >= .06) secondary = stock;
            else if (!primary.Chromatic)
            {
                bool dark = primary.Y < 0.2f;
                int nc = dark ? 20 : 18;
                // Dividing by Total is safe here because the st.Total > 0 guard above rules out
                // zero.
                if (st.Count[nc] / st.Total >= (dark ? 0.15 : 0.30)) secondary = NeutralRef(st, nc);
            }
        }
        return (primary, secondary);
    }

    private static PaintRef RefOf(Stats st, int c, bool chromatic)
    {
        if (!chromatic)
            return new PaintRef(0, 0, (float)(st.V[c] / Math.Max(1, st.Count[c])), 0, false) { Y = (float)(st.V[c] / Math.Max(1, st.Count[c])) };
        double cnt = 0, sumS = 0, sumV = 0, sinX = 0, sinY = 0;
        foreach (int cc in new[] { c, (c + 1) % 18, (c + 17) % 18 })
        { cnt += st.Count[cc]; sumS += st.S[cc]; sumV += st.V[cc]; sinX += st.X[cc]; sinY += st.Y[cc]; }
        // The hue is averaged as unit vectors, so 350° and 10° average to 0° rather than 180°.
        float hue = (float)((Math.Atan2(sinY, sinX) * 180 / Math.PI + 360) % 360);
        // cnt is nonzero whenever the cluster came from Dominant with a positive window.
        float sat = (float)(sumS / cnt), val = (float)(sumV / cnt);
        var (rr, gg, bb) = FromHsv(hue, sat, val);
        return new PaintRef(hue, sat, val, Luma(rr, gg, bb), true);
    }

    public readonly record struct PaintRef(float H, float S, float V, float Y, bool Chromatic);

    public readonly record struct Target(string Name, float R, float G, float B, float Gamma = 1f);

    public const float Floor = .05f;

    public sealed class Stats
    {
        public double[] Count = new double[21], H = new double[21], S = new double[21], V = new double[21], X = new double[21], Y = new double[21];
        public double Total;
        /// <summary>Adds one image's pixels to the per-cluster statistics.</summary>
        public void Add(byte[] rgb, int n)
        {
            for (int i = 0; i < n; i++)
            {
                byte r8 = rgb[i * 3], g8 = rgb[i * 3 + 1], b8 = rgb[i * 3 + 2];
                int c = Cluster(r8, g8, b8);
                (float h, float s, float v) = ToHsv(r8 / 255f, g8 / 255f, b8 / 255f);
                Count[c]++; Total++; S[c] += s; V[c] += v;
                // These are unit-vector sums of hue, needed for the circular mean in Mean and
                // RefOf.
                X[c] += Math.Cos(h * Math.PI / 180); Y[c] += Math.Sin(h * Math.PI / 180);
            }
        }
        /// <summary>
        /// Atan2(0, 0) is 0, so an empty cluster reports hue 0.
        /// </summary>
        public Hsv Mean(int c) => new((float)((Math.Atan2(Y[c], X[c]) * 180 / Math.PI + 360) % 360), (float)(S[c] / Math.Max(1, Count[c])), (float)(V[c] / Math.Max(1, Count[c])));
        public IEnumerable<int> Ranked() => Enumerable.Range(0, 21).Where(c => Count[c] > 0).OrderByDescending(c => Count[c]);
    }

    /// <summary>Recolours masked pixels towards the target: the target colour is scaled by
    /// the pixel's luma relative to the source reference's luma (both lifted by Floor),
    /// raised to the target's gamma, then blended in by the mask weight. Pixels with
    /// mask 0 are untouched.</summary>
    public static byte[] Recolour(byte[] rgb, int n, float[] w, PaintRef src, Target t, float brightness = 1f)
    {
        byte[] o = (byte[])rgb.Clone();
        for (int i = 0; i < n; i++)
        {
            // Near-zero weights are skipped. The output starts as a copy of the input, so those
            // pixels keep their bytes exactly.
            if (w[i] <= .001f) continue;
            float r = rgb[i * 3] / 255f, g = rgb[i * 3 + 1] / 255f, b = rgb[i * 3 + 2] / 255f;
            // Floor keeps black references from dividing by zero and keeps black pixels from
            // collapsing to zero. With src.Y = 0.3 and a pixel luma of 0.15, lum = 0.2 / 0.35 ≈
            // 0.57.
            float lum = (Luma(r, g, b) + Floor) / (src.Y + Floor);
            float k = MathF.Pow(lum, t.Gamma);
            float tr = t.R * brightness * k, tg = t.G * brightness * k, tb = t.B * brightness * k;
            // soft knee above 1.0 so over-bright reference highlights don't clip hard
            float over = MathF.Min(MathF.Max(0, MathF.Max(tr, MathF.Max(tg, tb)) - 1) * .5f, 1);
            tr = MathF.Min(tr, 1) * (1 - over) + over; tg = MathF.Min(tg, 1) * (1 - over) + over; tb = MathF.Min(tb, 1) * (1 - over) + over;
            float fi = w[i];
            o[i * 3] = (byte)Math.Clamp((r * (1 - fi) + tr * fi) * 255 + .5f, 0, 255);
            o[i * 3 + 1] = (byte)Math.Clamp((g * (1 - fi) + tg * fi) * 255 + .5f, 0, 255);
            o[i * 3 + 2] = (byte)Math.Clamp((b * (1 - fi) + tb * fi) * 255 + .5f, 0, 255);
        }
        return o;
    }
}
