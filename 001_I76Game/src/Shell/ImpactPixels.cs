using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace I76.Game.Shell;

/// <summary>ImpactLayer's face, rasterised into a coverage mask for where the labels are needed as pixels rather than
/// drawn text.</summary>
public static class ImpactPixels
{
    /// <summary>The same glyphs at the same placement, as a coverage mask the size of the panel.</summary>
    public static bool[]? Mask(ImpactLabels.Spec spec, int w, int h)
    {
        // This face is not antialiased, so the outlines match hard pixels. With no face, there is
        // no mask.
        if (HdAssets.Impact(TextServer.FontAntialiasing.None, TextServer.Hinting.None) is not { } font) return null;
        var faces = font.GetRids();
        if (faces.Count == 0) return null;
        var server = TextServerManager.GetPrimaryInterface();

        // Unlike ImpactLayer, there is no screen scale here; the mask is in panel pixels at
        // spec.Size.
        int px = Math.Max(1, (int)System.MathF.Round(spec.Size));
        // Scaled as one from px, so the spaces keep their proportion.
        float k = spec.Size / px;
        float Width(string u) => font.GetStringSize(u, fontSize: px).X;
        // Same prefix-width arithmetic as ImpactLayer.Advance with s = 1, so the pixels line up
        // with the drawn text.
        float Adv(int v) => (v < spec.Text.Length
              ? Width(spec.Text[..(v + 1)]) - Width(spec.Text[v].ToString())
              : Width(spec.Text)) * k
          + v * spec.Track
          + spec.Text[..v].Count(c => c == ' ') * spec.WordSpace;
        float x0 = spec.Centre ? (w - Adv(spec.Text.Length)) / 2 : spec.X;

        // The skew, as ImpactLayer draws it, applied to every outline point about the glyph's own origin.
        float tan = System.MathF.Tan(spec.Slant * System.MathF.PI / 180);

        // Each pixel is sampled on an S x S grid.
        const int S = 3;
        var cover = new int[w * h];
        for (int i = 0; i < spec.Text.Length; i++)
        {
            // Spaces have no outline; only their advance matters, and Adv already counts it.
            if (spec.Text[i] == ' ') continue;
            long glyph = server.FontGetGlyphIndex(faces[0], px, spec.Text[i], 0);
            var d = server.FontGetGlyphContours(faces[0], px, glyph);
            // Glyphs with no outline are skipped. contours holds the last point index of each
            // contour.
            if (d["points"].As<Vector3[]>() is not { Length: > 0 } points
                || d["contours"].As<int[]>() is not { } ends) continue;

            var polys = new List<List<Vector2>>();
            int from = 0;
            foreach (int to in ends) { polys.Add(Flatten(points, from, to, spec.Baseline, tan, x0 + Adv(i), k)); from = to + 1; }
            // Each glyph is filled on its own, so overlapping glyphs add up in cover. That can
            // only help reach the threshold.
            Fill(polys, cover, w, h, S);
        }

        // A pixel is set when at least half of its samples are covered.
        var mask = new bool[w * h];
        // With S = 3, at least 5 of the 9 samples must be covered.
        for (int i = 0; i < mask.Length; i++) mask[i] = cover[i] * 2 >= S * S;
        return mask;
    }

    /// <summary>A closed glyph outline, flattened: each quadratic is cut into 8 straight steps, and every point is
    /// scaled, skewed and placed on the baseline.</summary>
    private static List<Vector2> Flatten(Vector3[] pts, int from, int to, float baseline, float tan, float x0, float k)
    {
        var p = new List<(Vector2 p, bool on)>();
        // Z holds the on-curve flag. Anything above 0.5 counts as on-curve.
        for (int i = from; i <= to; i++) p.Add((new(pts[i].X, pts[i].Y), pts[i].Z > 0.5f));

        // Between two off-curve points lies an implied on-curve midpoint.
        var m = new List<(Vector2 p, bool on)>();
        for (int i = 0; i < p.Count; i++)
        {
            var a = p[i]; var b = p[(i + 1) % p.Count];
            m.Add(a);
            if (!a.on && !b.on) m.Add(((a.p + b.p) / 2, true));
        }

        // Rotate so the contour starts on an on-curve point — Godot doesn't guarantee one comes first.
        int s = m.FindIndex(c => c.on);
        // Skews about the baseline: the x shift is -tan times the glyph's y offset, where y is
        // negative above the baseline, so tops lean right.
        Vector2 At(Vector2 v) => new(x0 + v.X * k + tan * (baseline - (baseline + v.Y * k)), baseline + v.Y * k);
        // A contour that is all off-curve after the midpoints are inserted cannot happen, but it
        // still yields nothing.
        if (s < 0) return [];
        var flat = new List<Vector2>();
        for (int i = 0, n = m.Count; i < n; i++)
        {
            var (pos, on) = m[(s + i) % n];
            var (next, nextOn) = m[(s + i + 1) % n];
            if (on) flat.Add(At(pos));
            // on followed by off implies the point after next is on-curve, because of the inserted
            // midpoints. That point is added on the next pass, so the steps stop at 7/8.
            if (!nextOn && on)
            {
                var mid = next;
                var to2 = m[(s + i + 2) % n].p;
                for (int step = 1; step < 8; step++)
                {
                    float t = step / 8f;
                    flat.Add(At((1 - t) * (1 - t) * pos + 2 * t * (1 - t) * mid + t * t * to2));
                }
            }
        }
        return flat;
    }

    /// <summary>A scanline fill by non-zero winding: S lines per pixel row, each covered span counted into the pixels
    /// its S-per-pixel columns fall in.</summary>
    private static void Fill(List<List<Vector2>> polys, int[] cover, int w, int h, int S)
    {
        for (int row = 0; row < h * S; row++)
        {
            // Samples are taken at sub-row centres. With S = 3, pixel row 0 samples y = 1/6, 1/2
            // and 5/6.
            float y = (row + 0.5f) / S;
            var xs = new List<(float x, int sign)>();
            foreach (var poly in polys)
                for (int i = 0; i < poly.Count; i++)
                {
                    var a = poly[i]; var b = poly[(i + 1) % poly.Count];
                    // A half-open test, so a vertex lying exactly on the scanline is counted once.
                    // The sign records direction for non-zero winding.
                    if ((a.Y <= y) != (b.Y <= y)) xs.Add((a.X + (y - a.Y) / (b.Y - a.Y) * (b.X - a.X), b.Y > a.Y ? 1 : -1));
                }
            xs.Sort((p, q) => p.x.CompareTo(q.x));

            int winding = 0;
            for (int i = 0; i + 1 < xs.Count; i++)
            {
                winding += xs[i].sign;
                if (winding == 0) continue;
                // Sub-columns whose centre (x + 0.5) / S lies inside the span are covered.
                int a = (int)System.MathF.Ceiling(xs[i].x * S - 0.5f);
                int b = (int)System.MathF.Ceiling(xs[i + 1].x * S - 0.5f);
                for (int x = Math.Max(0, a); x < Math.Min(w * S, b); x++)
                    cover[(row / S) * w + x / S]++;
            }
        }
    }
}
