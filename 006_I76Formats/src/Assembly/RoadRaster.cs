using System.Numerics;

namespace I76.Formats.Assembly;

/// Software-painted road cache. Everything is pure and synchronous, so it unit-tests
/// without a GPU.
public static class RoadRaster
{
    public const int Version = 1;

    public static List<FlatQuad> Flatten(IEnumerable<RoadPiece> pieces)
    {
        // The map is projected onto the ground plane, so height (Y) is dropped and Z becomes the
        // second axis.
        static Vector2 F(Vector3 v) => new(v.X, v.Z);
        var ordered = new List<FlatQuad>();
        foreach (var p in pieces)
        {
            // Each pair of consecutive cross-sections forms one quad. A piece with fewer than two
            // points adds nothing.
            for (int i = 0; i + 1 < p.Points.Length; i++)
            {
                var a = F(p.Points[i].Right);
                var b = F(p.Points[i].Left);
                var c = F(p.Points[i + 1].Left);
                var d = F(p.Points[i + 1].Right);
                // The corners run right, left, next left, next right. Bake maps them to UVs (0,0),
                // (1,0), (1,1), (0,1), which puts u across the road.
                ordered.Add(new FlatQuad(a, b, c, d, Roads.TextureIndex(p.Kind, i, false), Vector2.Min(Vector2.Min(a, b), Vector2.Min(c, d)), Vector2.Max(Vector2.Max(a, b), Vector2.Max(c, d))));
            }
        }
        return ordered;
    }

    /// Rasterize pre-flattened world quads + decal triangles. Returns a res² RGBA8 image,
    /// or null if nothing paints.
    public static byte[] Bake(IReadOnlyList<FlatQuad> quads, Vector2 origin, float size, int res, Func<int, Tex?> texture, float feather = 0.06f, IReadOnlyList<FlatTri>? tris = null, Index? index = null)
    {
        byte[]? dst = null;
        // This is the world size of one pixel. For example, size 64 and res 256 give 0.25.
        float px = size / res;
        var hi = origin + new Vector2(size, size);
        var near = index?.At(origin);
        int qn = near != null ? near.Value.Quads.Count : quads.Count;
        for (int k = 0; k < qn; k++)
        {
            // Index lists are filled in array order, so the draw order and the "later wins"
            // overlap rule match the unindexed path.
            var q = quads[near != null ? near.Value.Quads[k] : k];
            // Bounds are tested against the tile before the texture lookup, so off-tile pieces
            // never trigger a texture fetch.
            if (q.Max.X < origin.X || q.Max.Y < origin.Y || q.Min.X >= hi.X || q.Min.Y >= hi.Y) continue;
            var tex = texture(q.Texture);
            if (tex == null) continue;
            // The buffer is allocated only once something paints, and it starts fully transparent.
            dst ??= new byte[res * res * 4];
            Paint(dst, origin, px, res, tex, q.A, q.B, q.C, new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), feather, false);
            Paint(dst, origin, px, res, tex, q.A, q.C, q.D, new Vector2(0, 0), new Vector2(1, 1), new Vector2(0, 1), feather, false);
        }
        int tn = near != null ? near.Value.Tris.Count : tris?.Count ?? 0;
        for (int k = 0; k < tn; k++)
        {
            // With an index, the triangle indices come from the list the index was built over, so
            // that same list must be passed here as tris.
            var t = tris![near != null ? near.Value.Tris[k] : k];
            if (t.Max.X < origin.X || t.Max.Y < origin.Y || t.Min.X >= hi.X || t.Min.Y >= hi.Y) continue;
            var tex = texture(t.Texture);
            if (tex == null) continue;
            dst ??= new byte[res * res * 4];
            // Zero feather: a decal ribbon narrower than ~1.5 grid cells would otherwise
            // fade to zero coverage and the decal would vanish.
            Paint(dst, origin, px, res, tex, t.A, t.B, t.C, t.Ua, t.Ub, t.Uc, 0f, true);
        }
        // dst stays null when no quad or triangle overlaps the tile with a resolvable texture.
        // Callers get null despite the non-nullable return type.
        return dst!;
    }

    public sealed record Tex(int Width, int Height, byte[] Rgba);

    /// Rasterize one triangle into dst (bilinear-sampled, straight-alpha src-over).
    /// `wrap` tiles t0/t1/t2 by floor(), so the UVs hold at any size.
    private static void Paint(byte[] dst, Vector2 origin, float px, int res, Tex t, Vector2 p0, Vector2 p1, Vector2 p2, Vector2 t0, Vector2 t1, Vector2 t2, float feather, bool wrap)
    {
        float area = (p1.X - p0.X) * (p2.Y - p0.Y) - (p2.X - p0.X) * (p1.Y - p0.Y);
        // Degenerate triangles have no usable barycentrics and would divide by a near-zero area.
        if (MathF.Abs(area) < 1e-6f) return;
        var lo = Vector2.Min(Vector2.Min(p0, p1), p2);
        var hi = Vector2.Max(Vector2.Max(p0, p1), p2);
        // Pixel centers sit at origin + (C + 0.5) * px.
        int minX = Math.Max(0, (int)MathF.Floor((lo.X - origin.X) / px));
        int maxX = Math.Min(res - 1, (int)MathF.Ceiling((hi.X - origin.X) / px));
        int minY = Math.Max(0, (int)MathF.Floor((lo.Y - origin.Y) / px));
        int maxY = Math.Min(res - 1, (int)MathF.Ceiling((hi.Y - origin.Y) / px));
        if (minX > maxX || minY > maxY) return;
        float e1x = p2.X - p0.X, e1y = p2.Y - p0.Y, e2x = p1.X - p0.X, e2y = p1.Y - p0.Y;
        double l2 = Math.Max(Math.Max((double)e2x * e2x + (double)e2y * e2y, (double)e1x * e1x + (double)e1y * e1y),
            (double)(p2.X - p1.X) * (p2.X - p1.X) + (double)(p2.Y - p1.Y) * (double)(p2.Y - p1.Y));
        // This is the area compared against the longest edge squared. Near-zero ratios are
        // slivers, where the analytic row span is numerically unreliable.
        bool wellFormed = Math.Abs(area) > 1e-3 * l2;
        byte[] td = t.Rgba;
        int tw = t.Width, th = t.Height;
        for (int py = minY; py <= maxY; py++)
        {
            float dy = origin.Y + (py + 0.5f) * px - p0.Y;
            int a0 = minX, a1 = maxX;
            // Well-formed triangles clip each row to its exact span; slivers scan the
            // whole bounding row and leave the per-pixel barycentric test to decide.
            if (!wellFormed || RowSpan(origin.X, px, p0.X, dy, e2x, e2y, e1x, e1y, area, ref a0, ref a1))
                for (int px0 = a0; px0 <= a1; px0++)
                {
                    float dx = origin.X + (px0 + 0.5f) * px - p0.X;
                    float v = (dx * e1y - e1x * dy) / area;
                    float w = (e2x * dy - dx * e2y) / area;
                    float bu = 1f - v - w;
                    if (bu < -1e-4f || v < -1e-4f || w < -1e-4f) continue;
                    float u = t0.X * bu + t1.X * v + t2.X * w;
                    float vv = t0.Y * bu + t1.Y * v + t2.Y * w;
                    // Wrapping keeps only the fractional UV, so decal UVs beyond 1 repeat the
                    // texture.
                    if (wrap) { u -= MathF.Floor(u); vv -= MathF.Floor(vv); }
                    // Bilinear over the clamped storage image.
                    float fx = Math.Clamp(u * tw - 0.5f, 0f, tw - 1f), fy = Math.Clamp(vv * th - 0.5f, 0f, th - 1f);
                    int x0 = (int)fx, y0 = (int)fy, x1 = Math.Min(x0 + 1, tw - 1), y1 = Math.Min(y0 + 1, th - 1);
                    float ax = fx - x0, ay = fy - y0;
                    float sr = 0, sg = 0, sb = 0, sa = 0;
                    // Premultiplied samples so blended alpha edges interpolate without
                    // color fringes. Hard saturated alpha is unchanged.
                    int o = (y0 * tw + x0) * 4; float aa = td[o + 3] / 255f * ((1 - ax) * (1 - ay));
                    sr += td[o] / 255f * aa; sg += td[o + 1] / 255f * aa; sb += td[o + 2] / 255f * aa; sa += aa;
                    o = (y0 * tw + x1) * 4; aa = td[o + 3] / 255f * (ax * (1 - ay));
                    sr += td[o] / 255f * aa; sg += td[o + 1] / 255f * aa; sb += td[o + 2] / 255f * aa; sa += aa;
                    o = (y1 * tw + x0) * 4; aa = td[o + 3] / 255f * ((1 - ax) * ay);
                    sr += td[o] / 255f * aa; sg += td[o + 1] / 255f * aa; sb += td[o + 2] / 255f * aa; sa += aa;
                    o = (y1 * tw + x1) * 4; aa = td[o + 3] / 255f * (ax * ay);
                    sr += td[o] / 255f * aa; sg += td[o + 1] / 255f * aa; sb += td[o + 2] / 255f * aa; sa += aa;
                    // Dividing by the summed weight returns straight color. When all four texels
                    // are transparent, the sample is fully transparent.
                    if (sa > 0) { sr /= sa; sg /= sa; sb /= sa; }
                    else sr = sg = sb = sa = 0;
                    // Feather fades only along u, which runs across the road strip from the A side
                    // to the B side. With feather 0.06, u = 0.03 gives half coverage and u = 0.5
                    // gives full coverage.
                    if (feather > 0) sa *= Math.Clamp(u / feather, 0f, 1f) * Math.Clamp((1f - u) / feather, 0f, 1f);
                    if (sa <= 0) continue;
                    // This is straight-alpha src-over. outA is at least sa, which is above zero at
                    // this point, so the divisions below are defined.
                    int dofs = (py * res + px0) * 4; float inv = 1f - sa, dstA = dst[dofs + 3] / 255f, outA = sa + dstA * inv;
                    dst[dofs] = (byte)Math.Clamp((sr * sa + dst[dofs] / 255f * dstA * inv) / outA * 255f + 0.5f, 0f, 255f);
                    dst[dofs + 1] = (byte)Math.Clamp((sg * sa + dst[dofs + 1] / 255f * dstA * inv) / outA * 255f + 0.5f, 0f, 255f);
                    dst[dofs + 2] = (byte)Math.Clamp((sb * sa + dst[dofs + 2] / 255f * dstA * inv) / outA * 255f + 0.5f, 0f, 255f);
                    dst[dofs + 3] = (byte)Math.Clamp(outA * 255f + 0.5f, 0f, 255f);
                }
        }
    }

    /// Triangle ∩ screen row → [a0, a1], padded by two pixels each side (ULP slack; the
    /// per-pixel bary is the arbiter). False = the triangle misses this row.
    private static bool RowSpan(float ox, float px, float p0x, float dy, float e1x, float e1y, float e2x, float e2y, float det, ref int a0, ref int a1)
    {
        double d = det;
        double wB = e2y / d, vB = -e2x * (double)dy / d;
        double wM = -e1y / d, vM = e1x * (double)dy / d;
        double wA = -wB - wM, vA = 1.0 - vB - vM;
        double lo = double.NegativeInfinity, hi = double.PositiveInfinity;
        // Each (A, B) pair is the slope and the row-start value of one barycentric weight as x
        // moves from p0.x. Each Asc call narrows [lo, hi] to where that weight stays non-negative.
        if (!Asc(wA, vA, ref lo, ref hi) || !Asc(wB, vB, ref lo, ref hi) || !Asc(wM, vM, ref lo, ref hi)) return false;
        // This converts the world offset to a pixel index through pixel centers (the -0.5), then
        // widens by two pixels.
        if (!double.IsNegativeInfinity(lo)) a0 = (int)Math.Max(a0, Math.Floor((lo + p0x - ox) / px - 0.5) - 2);
        if (!double.IsPositiveInfinity(hi)) a1 = (int)Math.Min(a1, Math.Ceiling((hi + p0x - ox) / px - 0.5) + 2);
        return a0 <= a1;
    }
    internal static bool Asc(double A, double B, ref double lo, ref double hi)
    {
        // A flat weight does not vary along the row, so the whole row is either inside or outside.
        // The tolerance here is looser than the 0.0011 used for the crossing point below.
        if (Math.Abs(A) < 1e-9) return B >= -0.0021;
        double t = (-0.0011 - B) / A;
        // A positive slope means the weight rises with x, so it bounds the span from the left. A
        // negative slope bounds it from the right.
        if (A > 0) lo = Math.Max(lo, t); else hi = Math.Min(hi, t);
        return lo <= hi + 1e-9;
    }

    /// Ordered flattened road quad: (A,B,C,D) ring-ordered in XZ, `Texture` variant index,
    /// Min/Max XZ bounds.
    public readonly record struct FlatQuad(Vector2 A, Vector2 B, Vector2 C, Vector2 D, int Texture, Vector2 Min, Vector2 Max);

    /// Ordered flattened decal triangle: XZ corners, per-corner UVs, texture index and
    /// Min/Max XZ bounds.
    public readonly record struct FlatTri(Vector2 A, Vector2 B, Vector2 C, Vector2 Ua, Vector2 Ub, Vector2 Uc, int Texture, Vector2 Min, Vector2 Max);

    /// Grid index over ordered quad + triangle arrays: intersecting cells map to the exact
    /// ordered draw indices, so overlap precedence — later in the array wins — survives
    /// unchanged.
    public sealed class Index
    {
        private readonly float _cell;
        private readonly Dictionary<(int, int), (List<int> Quads, List<int> Tris)> _cells = new();
        public Index(IReadOnlyList<FlatQuad> quads, IReadOnlyList<FlatTri>? tris, float cell)
        {
            _cell = cell;
            for (int i = 0; i < quads.Count; i++) Add(quads[i].Min, quads[i].Max, i, false);
            for (int i = 0; i < (tris?.Count ?? 0); i++) Add(tris![i].Min, tris[i].Max, i, true);
        }

        private void Add(Vector2 min, Vector2 max, int i, bool tri)
        {
            int minX = (int)MathF.Floor(min.X / _cell) - 1, maxX = (int)MathF.Floor(max.X / _cell) + 1;
            int minY = (int)MathF.Floor(min.Y / _cell) - 1, maxY = (int)MathF.Floor(max.Y / _cell) + 1;
            // Never let a malformed unbounded part turn one entry into millions of cells:
            // oversized bounds are clamped to ±128 cells.
            const long maxCellsPerBounds = 65536;
            // As an example, a bound spanning 1000 by 1000 cells exceeds 65536 and is cut to at
            // most 257 by 257 cells around the grid origin.
            if ((long)(maxX - minX + 1) * (maxY - minY + 1) > maxCellsPerBounds)
            {
                minX = Math.Max(minX, -128);
                maxX = Math.Min(maxX, 128);
                minY = Math.Max(minY, -128);
                maxY = Math.Min(maxY, 128);
            }
            for (int cy = minY; cy <= maxY; cy++)
                for (int cx = minX; cx <= maxX; cx++)
                {
                    if (!_cells.TryGetValue((cx, cy), out var e)) _cells[(cx, cy)] = e = (new List<int>(), new List<int>());
                    (tri ? e.Tris : e.Quads).Add(i);
                }
        }

        private static readonly List<int> None = new();
        public (List<int> Quads, List<int> Tris) At(Vector2 origin)
        {
            // The lookup key is the tile origin rounded to the nearest cell, not floored. Add pads
            // every entry by one cell on each side, so geometry that touches a tile near that cell
            // is still listed there.
            var k = ((int)MathF.Round(origin.X / _cell), (int)MathF.Round(origin.Y / _cell));
            return _cells.TryGetValue(k, out var e) ? e : (None, None);
        }
    }
}
