using System.Numerics;

namespace I76.Formats.Assembly;

/// Carries open road ends across the gap to where drawn filler begins.
public static class RoadGaps
{
    /// <summary>
    /// MaxGap is the furthest an end is carried to find filler; MinGap ignores ends already
    /// touching filler.
    /// </summary>
    public const float MaxGap = 8f;
    public const float MinGap = 0.2f;
    public const float Overlap = 0.5f;

    const float Step = 0.1f;
    /// <summary>
    /// Triangles are bucketed into 10-unit cells, so a point test only scans its own cell.
    /// </summary>
    const float Cell = 10f;
    static readonly float[] Lanes = [0.15f, 0.5f, 0.85f];

    /// A fill piece off each open end of each segment wherever filler is found
    /// within reach past it: the piece runs outward to where the filler starts,
    /// plus an overlap, and lies on the ground height there.
    public static List<RoadPiece> Fill(
        IReadOnlyList<RoadPiece> segments,
        IReadOnlyList<RoadRaster.FlatQuad> quads,
        IReadOnlyList<RoadRaster.FlatTri> tris,
        Func<double, double, double> height)
    {
        var grid = new Dictionary<(int, int), List<(Vector2 A, Vector2 B, Vector2 C)>>();
        void Add(Vector2 a, Vector2 b, Vector2 c)
        {
            // Near-zero area triangles are dropped; with them every sign test degenerates to a
            // line.
            if (MathF.Abs(Cross(b - a, c - a)) < 1e-4f) return;

            Vector2 lo = Vector2.Min(Vector2.Min(a, b), c), hi = Vector2.Max(Vector2.Max(a, b), c);
            int i0 = (int)MathF.Floor(lo.X / Cell), i1 = (int)MathF.Floor(hi.X / Cell);
            int j0 = (int)MathF.Floor(lo.Y / Cell), j1 = (int)MathF.Floor(hi.Y / Cell);
            // Triangles spanning over 4096 cells are left out to bound memory; the long product
            // avoids overflow.
            if ((long)(i1 - i0 + 1) * (j1 - j0 + 1) > 4096) return;

            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                {
                    if (!grid.TryGetValue((i, j), out var cell)) grid[(i, j)] = cell = [];
                    cell.Add((a, b, c));
                }
        }

        foreach (RoadRaster.FlatQuad q in quads)
        {
            Add(q.A, q.B, q.C);
            // A quad is split along A–C, so it must be convex for the two halves to cover it.
            Add(q.A, q.C, q.D);
        }
        foreach (RoadRaster.FlatTri t in tris) Add(t.A, t.B, t.C);

        bool Covered(Vector2 p)
        {
            if (!grid.TryGetValue(((int)MathF.Floor(p.X / Cell), (int)MathF.Floor(p.Y / Cell)), out var cell))
                return false;
            foreach ((Vector2 a, Vector2 b, Vector2 c) in cell)
                if (Inside(p, a, b, c)) return true;
            return false;
        }

        var result = new List<RoadPiece>();
        foreach (RoadPiece seg in segments)
        {
            RoadEdge[] pts = seg.Points;
            if (pts.Length < 2) continue;

            foreach (bool atStart in new[] { true, false })
            {
                int i = atStart ? 0 : pts.Length - 1;
                int step = atStart ? 1 : -1;
                RoadEdge end = pts[i];
                Vector2 mid = Mid(end);

                // Outward: away from the chain, past the open end.
                Vector2 d = default;
                // The direction comes from the nearest point whose midpoint differs, skipping
                // repeated points at the end.
                for (int k = i + step; k >= 0 && k < pts.Length; k += step)
                {
                    if (Vector2.DistanceSquared(mid, Mid(pts[k])) > 1e-4f)
                    {
                        d = Vector2.Normalize(mid - Mid(pts[k]));
                        break;
                    }
                }
                // A chain whose midpoints all coincide has no direction, so that end gets no
                // piece.
                if (d == default) continue;

                // Where filler starts, by the furthest lane, is as far as the
                // drawn piece is carried; a lane that finds no filler drops
                // this end.
                float ext = 0;
                foreach (float lane in Lanes)
                {
                    Vector2 from = Vector2.Lerp(XZ(end.Right), XZ(end.Left), lane);
                    float couldBe = -1;
                    // Samples run from 0.1 to 8.1 in steps of 0.1; a hit at r reports r − 0.1, the
                    // last uncovered distance.
                    for (float r = Step; r <= MaxGap + Step; r += Step)
                        if (Covered(from + d * r)) { couldBe = r - Step; break; }
                    // Any lane missing filler within reach drops the end, so one covered corner
                    // never stretches the piece.
                    if (couldBe < 0) { ext = -1; break; }
                    ext = MathF.Max(ext, couldBe);
                }
                // Filler starting under 0.2 away leaves too small a gap to be worth a piece.
                if (ext < MinGap) continue; // nothing carries the road past this end

                // The overlap carries the piece 0.5 under the filler; a gap of 1.3 gives a piece
                // 1.8 long.
                ext += Overlap;
                // Both corners move along the same outward direction, keeping the cap
                // parallel-shifted from the end.
                RoadEdge cap = new(At(XZ(end.Left) + d * ext), At(XZ(end.Right) + d * ext));

                result.Add(new RoadPiece(seg.Kind,
                    atStart ? [cap, end] : [end, cap]));
            }
        }

        return result;

        Vector3 At(Vector2 v) => new(v.X, (float)height(v.X, v.Y), v.Y);
    }

    static Vector2 XZ(Vector3 v) => new(v.X, v.Z);
    static Vector2 Mid(RoadEdge e) => (XZ(e.Left) + XZ(e.Right)) * 0.5f;

    static bool Inside(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        float d1 = Cross(b - a, p - a), d2 = Cross(c - b, p - b), d3 = Cross(a - c, p - c);
        bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
        // A point is outside only when signs disagree, so points on an edge count on either
        // winding.
        return !(neg && pos); // boundary counts: handles meeting on an edge
    }

    static float Cross(Vector2 u, Vector2 v) => u.X * v.Y - u.Y * v.X;
}
