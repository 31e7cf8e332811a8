/*
 * Turns a pixel mask into straightened polygon outlines and paints them at a higher resolution.
 * Shapes drives the geometry: Clean fills small holes and removes small specks, Outlines follows
 * pixel borders into closed corner loops, loops under MinArea are dropped, Straighten and Simplify
 * reduce each loop to few edges, and loops winding like the largest may be swapped for their
 * convex hull. Rasterize scan-converts the polygons with 4 by 4 subsamples per output pixel. Field
 * uses that coverage to tell inside from outside while measuring each output pixel's distance to
 * the nearest edge. All geometry is in mask-pixel units; only the two renderers multiply by scale.
 */
namespace I76.Formats.Imaging;

/// <summary>
/// Traces a mask's outline into straightened polygons and renders them at a larger scale,
/// either as antialiased coverage or as a signed distance field.
/// </summary>
public static class GlassShape
{
    /// <summary>Default output pixels per mask pixel.</summary>
    public const int Scale = 4;

    /// <summary>Default Douglas-Peucker tolerance, in mask pixels.</summary>
    public const float Tolerance = 1.5f;

    /// <summary>Outlines enclosing less than this, in square mask pixels, are dropped.</summary>
    public const float MinArea = 4f;

    /// <summary>Distance from the outline, in mask pixels, at which the field saturates.</summary>
    public const float FieldReach = 6f;

    /// <summary>How much larger than the traced outline its convex hull may be and still replace it.</summary>
    public const float HullSlack = 1.12f;

    /// <summary>The shapes painted at scale times the mask's size, each pixel its 4 by 4 sample coverage.</summary>
    public static byte[] Rasterize(byte[] mask, int w, int h, int scale = Scale, float tolerance = Tolerance)
    {
        // Polygons are in mask-pixel units; output coordinates are those times scale, and each
        // output row is sampled by four scanlines.
        List<List<(float X, float Y)>> Shapes = GlassShape.Shapes(mask, w, h, tolerance);
        int OutW = w * scale;
        int OutH = h * scale;
        float[] Coverage = new float[OutW * OutH];
        // Subsamples per mask pixel along each axis. With scale 4 this is 16, so the scanline for
        // Run 6 sits at Sy = 6.5 / 16, about 0.406 mask pixels.
        float Subs = scale * 4;
        List<float> Crossings = [];
        for (int Run = 0; Run < OutH * 4; Run++)
        {
            float Sy = (Run + 0.5f) / Subs;
            Crossings.Clear();
            foreach (List<(float X, float Y)> Outline in Shapes)
            {
                for (int I = 0; I < Outline.Count; I++)
                {
                    (float X0, float Y0) = Outline[I];
                    (float X1, float Y1) = Outline[(I + 1) % Outline.Count];
                    // Half-open test: a vertex exactly on the scanline counts for only one of its
                    // two edges, and horizontal edges never count, so the division below never
                    // sees Y1 equal to Y0.
                    if (Y0 <= Sy != Y1 <= Sy)
                    {
                        Crossings.Add(X0 + ((Sy - Y0) / (Y1 - Y0) * (X1 - X0)));
                    }
                }
            }
            // Crossings of every outline share one list, so pairing them after sorting fills by
            // the even-odd rule, and a hole's span, lying between its outer loop's crossings,
            // stays empty.
            Crossings.Sort();
            int Row = Run / 4;
            for (int R = 0; R + 1 < Crossings.Count; R += 2)
            {
                // Subsample column s is filled when its centre (s + 0.5) / Subs lies between the
                // two crossings. With scale 4, crossings at 1.0 and 2.0 give From 16 and To 32, so
                // subsamples 16 to 31 land in output columns 4 to 7.
                int From = Math.Max(0, (int)MathF.Ceiling((Crossings[R] * scale * 4) - 0.5f));
                int To = Math.Min(OutW * 4, (int)MathF.Ceiling((Crossings[R + 1] * scale * 4) - 0.5f));
                for (int Sub = From; Sub < To; Sub++)
                {
                    // Four scanlines per row times four subsamples per pixel make sixteen, so a
                    // fully covered pixel sums to 1.
                    Coverage[(Row * OutW) + (Sub / 4)] += 1f / 16;
                }
            }
        }
        byte[] Result = new byte[Coverage.Length];
        for (int O = 0; O < Result.Length; O++)
        {
            // Clamped before the cast so that rounding cannot wrap past 255.
            Result[O] = (byte)Math.Clamp((int)MathF.Round(Coverage[O] * 255), 0, 255);
        }
        return Result;
    }

    /// <summary>
    /// A signed distance field over output pixels: 128 on the boundary, rising inside the
    /// shape and falling outside, saturating at FieldReach. Distances are measured to the
    /// straightened outlines rather than to the mask's pixel edges.
    /// </summary>
    public static byte[] Field(byte[] mask, int w, int h, int scale = Scale, float tolerance = Tolerance)
    {
        // The coverage image only decides the sign: a pixel at least half covered, 128 or more,
        // counts as inside.
        byte[] Src = Rasterize(mask, w, h, scale, tolerance);
        List<List<(float X, float Y)>> Shapes = GlassShape.Shapes(mask, w, h, tolerance);
        int OutW = w * scale;
        int OutH = h * scale;
        float[] Dist = new float[OutW * OutH];
        // Distances are in mask pixels and start at FieldReach, so pixels that no edge comes near
        // saturate.
        Array.Fill(Dist, FieldReach);
        // Margin in output pixels around each edge's bounding box. With scale 4 it is 24 + 1 = 25,
        // so every pixel that could lie nearer than FieldReach is visited.
        int Band = (int)MathF.Ceiling(FieldReach * scale) + 1;
        foreach (List<(float X, float Y)> Outline in Shapes)
        {
            for (int I = 0; I < Outline.Count; I++)
            {
                (float X0, float Y0) = Outline[I];
                (float X1, float Y1) = Outline[(I + 1) % Outline.Count];
                int From = Math.Max(0, (int)(MathF.Min(X0, X1) * scale) - Band);
                int To = Math.Min(OutW - 1, (int)(MathF.Max(X0, X1) * scale) + Band);
                int Top = Math.Max(0, (int)(MathF.Min(Y0, Y1) * scale) - Band);
                int Bottom = Math.Min(OutH - 1, (int)(MathF.Max(Y0, Y1) * scale) + Band);
                float Dx = X1 - X0;
                float Dy = Y1 - Y0;
                // The floor on the squared length keeps a zero-length edge from dividing by zero;
                // its T comes out 0 and the distance is to its single point.
                float Len2 = MathF.Max((Dx * Dx) + (Dy * Dy), 1e-9f);
                for (int Row = Top; Row <= Bottom; Row++)
                {
                    for (int Col = From; Col <= To; Col++)
                    {
                        float Px = (Col + 0.5f) / scale;
                        float Py = (Row + 0.5f) / scale;
                        // T is the pixel's projection onto the edge as a fraction of its length,
                        // clamped so the nearest point stays on the segment. For the edge (0,0) to
                        // (2,0) and the point (3,1), T clamps to 1 and D is the distance to (2,0),
                        // about 1.41.
                        float T = Math.Clamp((((Px - X0) * Dx) + ((Py - Y0) * Dy)) / Len2, 0, 1);
                        float D = MathF.Sqrt(Sq(Px - X0 - (T * Dx)) + Sq(Py - Y0 - (T * Dy)));
                        if (D < Dist[(Row * OutW) + Col])
                        {
                            Dist[(Row * OutW) + Col] = D;
                        }
                    }
                }
            }
        }
        byte[] Result = new byte[Dist.Length];
        for (int O = 0; O < Result.Length; O++)
        {
            float Signed = Src[O] >= 128 ? -Dist[O] : Dist[O];
            // Dividing by 12, twice the current FieldReach, sends -6 to 255, 0 to 127.5, which
            // rounds to 128, and +6 to 0.
            Result[O] = (byte)Math.Clamp((int)MathF.Round((0.5f - (Signed / 12)) * 255), 0, 255);
        }
        return Result;
    }

    /// <summary>
    /// The outlines of the cleaned mask that enclose at least MinArea, each straightened. A loop
    /// winding the same way as the largest one is replaced by its convex hull when the hull adds
    /// no more than HullSlack of area; the hull keeps the loop's winding.
    /// </summary>
    public static List<List<(float X, float Y)>> Shapes(byte[] mask, int w, int h, float tolerance = Tolerance)
    {
        // Cleaning first keeps specks and pinholes from becoming loops. The area filter then drops
        // loops such as a 1 by 3 sliver, whose area is 3.
        List<List<(float X, float Y)>> Loops = GlassShape.Outlines(GlassShape.Clean(mask, w, h), w, h)
            .Where(Loop => Math.Abs(GlassShape.Area(Loop)) >= MinArea).ToList();
        // The largest loop's sign sets which winding is treated as outer. A lone filled pixel
        // traces (0,0),(0,1),(1,1),(1,0), with signed area -1, while the border of a hole runs the
        // opposite way with positive area.
        float Winding = Loops.Count == 0 ? 1 : MathF.Sign(GlassShape.Area(Loops.MaxBy(Loop => Math.Abs(GlassShape.Area(Loop)))!));
        List<List<(float X, float Y)>> Result = new();
        foreach (List<(float X, float Y)> Loop in Loops)
        {
            List<(float X, float Y)> Traced = GlassShape.Straighten(Loop, tolerance);
            // Straightening can collapse a loop to a segment; such loops are dropped.
            if (Traced.Count < 3)
            {
                continue;
            }
            // Only loops winding like the largest one are hull candidates; loops winding the other
            // way keep their straightened shape.
            if (MathF.Sign(GlassShape.Area(Loop)) == Winding)
            {
                List<(float X, float Y)>? Hull = GlassShape.Hull(Traced);
                // The hull is accepted only within 12 percent of the traced area; traced area 100
                // accepts a hull of up to 112.
                if (Hull is not null && Hull.Count >= 3 && MathF.Abs(GlassShape.Area(Hull)) <= (HullSlack * MathF.Abs(GlassShape.Area(Traced))))
                {
                    // Hull returns positive area, so it is reversed whenever the outer winding is
                    // negative.
                    if (MathF.Sign(GlassShape.Area(Hull)) != Winding)
                    {
                        Hull.Reverse();
                    }
                    Traced = Hull;
                }
            }
            Result.Add(Traced);
        }
        return Result;
    }

    /// <summary>Convex hull of the distinct points, counter-clockwise, by the monotone chain.</summary>
    public static List<(float X, float Y)>? Hull(List<(float X, float Y)> pts)
    {
        // Duplicates are removed so the chain never holds repeated points; ordering by X then Y is
        // what the monotone chain needs.
        List<(float X, float Y)> Indexed = pts.Distinct().OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
        if (Indexed.Count < 3)
        {
            // Fewer than three distinct points form no polygon and are returned as they are;
            // Shapes checks the count.
            return Indexed;
        }
        List<(float X, float Y)> Lower = [];
        foreach ((float A, float B) P in Indexed)
        {
            // A non-positive cross product means the last kept point turns right or lies on the
            // line, so it is popped; collinear points never stay on the hull.
            while (Lower.Count >= 2 && Cross(Lower[^2], Lower[^1], P) <= 0)
            {
                Lower.RemoveAt(Lower.Count - 1);
            }
            Lower.Add(P);
        }
        List<(float X, float Y)> Upper = [];
        for (int I = Indexed.Count - 1; I >= 0; I--)
        {
            (float X, float Y) P = Indexed[I];
            while (Upper.Count >= 2 && Cross(Upper[^2], Upper[^1], P) <= 0)
            {
                Upper.RemoveAt(Upper.Count - 1);
            }
            Upper.Add(P);
        }
        // Each chain ends at the point the other starts with, so the last point of each is dropped
        // before joining.
        Lower.RemoveAt(Lower.Count - 1);
        Upper.RemoveAt(Upper.Count - 1);
        Lower.AddRange(Upper);
        return Lower;
    }

    /// <summary>
    /// The mask with small specks removed. A closing fills small holes and an opening removes
    /// small islands, but only for connected pieces of at most `small` pixels that span fewer
    /// than three pixels each way; larger pieces are left as they were.
    /// </summary>
    public static byte[] Clean(byte[] mask, int w, int h, int small = 6)
    {
        static bool[] M(byte[] m) => m.Select(v => v != 0).ToArray();
        bool[] Out = M(mask);
        // Closing: the first pass fills a pixel if any pixel of its 3 by 3 neighbourhood is
        // filled, the second empties it if any is empty. Pixels outside the mask count for
        // neither.
        bool[] Closed = Majority(Majority(Out, true), false);
        // Out is changed in place, so the opening below works on the mask with small holes already
        // filled.
        MorphTo(Out, Closed, true);
        // Opening: shrink the filled area, then grow it back, which removes pieces narrower than
        // three pixels.
        bool[] Opened = Majority(Majority(Out, false), true);
        MorphTo(Out, Opened, false);
        return Out.Select(b => b ? (byte)255 : (byte)0).ToArray();

        bool[] Majority(bool[] m, bool value)
        {
            bool[] Res = new bool[w * h];
            for (int Row = 0; Row < h; Row++)
            {
                for (int Col = 0; Col < w; Col++)
                {
                    bool Hit = false;
                    for (int Dy = -1; Dy <= 1 && !Hit; Dy++)
                    {
                        for (int Dx = -1; Dx <= 1 && !Hit; Dx++)
                        {
                            int X = Col + Dx;
                            int Y = Row + Dy;
                            // The loops stop at the first neighbour, centre included, that holds
                            // value.
                            Hit = X >= 0 && Y >= 0 && X < w && Y < h && m[(Y * w) + X] == value;
                        }
                    }
                    Res[(Row * w) + Col] = Hit ? value : !value;
                }
            }
            return Res;
        }

        void MorphTo(bool[] cur, bool[] morph, bool to)
        {
            bool[] Seen = new bool[w * h];
            Stack<int> Stack = new();
            for (int S = 0; S < w * h; S++)
            {
                // A seed is an ungrouped pixel whose value the morphology would change to `to`.
                if (Seen[S] || cur[S] == to || morph[S] != to)
                {
                    continue;
                }
                List<int> Comp = [];
                Seen[S] = true;
                Stack.Push(S);
                while (Stack.Count > 0)
                {
                    int P = Stack.Pop();
                    Comp.Add(P);
                    int X = P % w;
                    int Y = P / w;
                    // Neighbours are 8-connected, so diagonal pixels join one component.
                    for (int Dy = -1; Dy <= 1; Dy++)
                    {
                        for (int Dx = -1; Dx <= 1; Dx++)
                        {
                            int Nx = X + Dx;
                            int Ny = Y + Dy;
                            if (Nx < 0 || Ny < 0 || Nx >= w || Ny >= h)
                            {
                                continue;
                            }
                            int N = (Ny * w) + Nx;
                            if (Seen[N] || cur[N] == to || morph[N] != to)
                            {
                                continue;
                            }
                            Seen[N] = true;
                            Stack.Push(N);
                        }
                    }
                }
                int MinX = Comp.Min(p => p % w);
                int MaxX = Comp.Max(p => p % w);
                int MinY = Comp.Min(p => p / w);
                int MaxY = Comp.Max(p => p / w);
                // An isolated pixel is flipped, but a one-pixel line ten long, though the opening
                // removes it, has ten pixels and is kept.
                if (Comp.Count <= small && MaxX - MinX < 3 && MaxY - MinY < 3)
                {
                    foreach (int P in Comp)
                    {
                        cur[P] = to;
                    }
                }
            }
        }
    }

    /// <summary>Each blob's boundary as a closed loop of corner points in pixel coordinates, counter-clockwise in screen space.</summary>
    public static List<List<(float X, float Y)>> Outlines(byte[] mask, int w, int h)
    {
        // Maps each corner to the corners its edges lead to; a corner where two blobs touch
        // diagonally has two outgoing edges.
        Dictionary<(int X, int Y), List<(int X, int Y)>> From = new();
        bool In(int x, int y) => x >= 0 && y >= 0 && x < w && y < h && mask[(y * w) + x] != 0;
        void Edge(int x0, int y0, int x1, int y1)
        {
            if (!From.TryGetValue((x0, y0), out List<(int, int)>? Out))
            {
                From[(x0, y0)] = Out = [];
            }
            Out.Add((x1, y1));
        }
        for (int Y = 0; Y < h; Y++)
        {
            for (int X = 0; X < w; X++)
            {
                if (!In(X, Y))
                {
                    continue;
                }
                // Each exposed side becomes a unit edge with the filled pixel always on the same
                // side: top edges run right to left, bottom edges left to right, left edges down
                // and right edges up.
                if (!In(X, Y - 1)) { Edge(X + 1, Y, X, Y); }
                if (!In(X, Y + 1)) { Edge(X, Y + 1, X + 1, Y + 1); }
                if (!In(X - 1, Y)) { Edge(X, Y, X, Y + 1); }
                if (!In(X + 1, Y)) { Edge(X + 1, Y + 1, X + 1, Y); }
            }
        }
        List<List<(float X, float Y)>> Loops = [];
        // Edges are consumed as they are walked, so each edge ends up in exactly one loop.
        while (From.Count > 0)
        {
            (int X, int Y) Start = From.Keys.First();
            List<(float X, float Y)> Loop = [];
            (int X, int Y) Turtle = Start;
            while (true)
            {
                if (!From.TryGetValue(Turtle, out List<(int, int)>? Next))
                {
                    break;
                }
                Loop.Add((Turtle.X, Turtle.Y));
                (int X, int Y) Tip = Next[^1];
                Next.RemoveAt(Next.Count - 1);
                if (Next.Count == 0)
                {
                    From.Remove(Turtle);
                }
                Turtle = Tip;
                // Reaching the start ends the loop; the start point is not repeated at the end.
                if (Turtle == Start)
                {
                    break;
                }
            }
            if (Loop.Count >= 3)
            {
                Loops.Add(Loop);
            }
        }
        return Loops;
    }

    /// <summary>
    /// The outline reduced to straight edges. The loop's edge midpoints are split at corners,
    /// where a change of direction has runs of at least minRun steps on both sides, and each
    /// piece between corners is simplified by Douglas-Peucker. Without such a corner the whole
    /// loop is simplified.
    /// </summary>
    public static List<(float X, float Y)> Straighten(List<(float X, float Y)> loop, float tolerance, int minRun = 3)
    {
        int Count = loop.Count;
        if (Count < 4)
        {
            return loop;
        }
        (int, int)[] Runs = Enumerable.Range(0, Count).Select(i =>
        {
            (float X, float Y) P = loop[i];
            (float X, float Y) N = loop[(i + 1) % Count];
            // Sign of each step per axis; for traced outlines every step is a unit move, so this
            // is its direction.
            return (Math.Sign(N.X - P.X), Math.Sign(N.Y - P.Y));
        }).ToArray();
        int[] After = new int[Count];
        int[] Before = new int[Count];
        for (int I = 0; I < Count; I++)
        {
            int K = 0;
            while (K < Count && Runs[(I + K) % Count] == Runs[I])
            {
                K++;
            }
            After[I] = K;
            int L = 0;
            while (L < Count && Runs[(I - 1 - L + 2 * Count) % Count] == Runs[(I - 1 + Count) % Count])
            {
                L++;
            }
            Before[I] = L;
        }
        // Points[i] is the midpoint of step i. Midpoints turn a staircase straight: corners
        // (0,0),(1,0),(1,1),(2,1) give (0.5,0),(1,0.5),(1.5,1) on one line.
        List<(float X, float Y)> Points = Midpoints(loop);
        bool[] IsCorner = new bool[Count];
        for (int P = 0; P < Count; P++)
        {
            if (Runs[P] == Runs[(P - 1 + Count) % Count])
            {
                continue;
            }
            // A turn is a corner only between runs at least minRun long, and both midpoints around
            // it are kept, so a square corner becomes a short bevel: three steps right from (0,0)
            // then down mark (2.5,0) and (3,0.5).
            if (After[P] >= minRun && Before[P] >= minRun)
            {
                IsCorner[P] = true;
                IsCorner[(P - 1 + Count) % Count] = true;
            }
        }
        int First = Array.IndexOf(IsCorner, true);
        if (First < 0)
        {
            return Simplify(Points, tolerance);
        }
        List<(float X, float Y)> Result = new();
        List<(float X, float Y)> Run = [Points[First]];
        // Walking Count steps from First wraps back onto First, a corner, so the last piece closes
        // the loop.
        for (int Step = 1; Step <= Count; Step++)
        {
            int I = (First + Step) % Count;
            Run.Add(Points[I]);
            if (IsCorner[I])
            {
                List<(float X, float Y)> Piece = Dp(Run, tolerance);
                // The end corner starts the next piece, so it is dropped here and each corner
                // appears once.
                Piece.RemoveAt(Piece.Count - 1);
                Result.AddRange(Piece);
                Run = [Points[I]];
            }
        }
        return Result;
    }

    /// <summary>Midpoints of consecutive points around a loop.</summary>
    public static List<(float X, float Y)> Midpoints(List<(float X, float Y)> loop)
    {
        List<(float X, float Y)> Points = new(loop.Count);
        for (int I = 0; I < loop.Count; I++)
        {
            (float AX, float AY) = loop[I];
            (float BX, float BY) = loop[(I + 1) % loop.Count];
            Points.Add(((AX + BX) / 2, (AY + BY) / 2));
        }
        return Points;
    }

    /// <summary>
    /// Douglas-Peucker over a closed loop: split at two far-apart points, the farthest from the
    /// first point and the farthest from that one, and simplify each half separately.
    /// </summary>
    public static List<(float X, float Y)> Simplify(List<(float X, float Y)> loop, float tolerance)
    {
        if (loop.Count < 4)
        {
            return loop;
        }
        // The loop is split at two mutually distant points: B is farthest from point 0, A is
        // farthest from B.
        int A = 0;
        int B = 0;
        float Best = -1;
        for (int I = 0; I < loop.Count; I++)
        {
            float D = Sq(loop[I].X - loop[0].X) + Sq(loop[I].Y - loop[0].Y);
            if (D > Best)
            {
                Best = D;
                B = I;
            }
        }
        Best = -1;
        for (int I = 0; I < loop.Count; I++)
        {
            float D = Sq(loop[I].X - loop[B].X) + Sq(loop[I].Y - loop[B].Y);
            if (D > Best)
            {
                Best = D;
                A = I;
            }
        }
        // With A before B, Head runs from A to B and Tail from B wrapping through index 0 back to
        // A.
        if (A > B)
        {
            (A, B) = (B, A);
        }
        List<(float X, float Y)> Head = loop.GetRange(A, B - A + 1);
        List<(float X, float Y)> Tail = loop.GetRange(B, loop.Count - B).Concat(loop.GetRange(0, A + 1)).ToList();
        List<(float X, float Y)> Result = Dp(Head, tolerance);
        // Each half ends where the other starts, so its last point is dropped and A and B each
        // appear once.
        Result.RemoveAt(Result.Count - 1);
        List<(float X, float Y)> Rest = Dp(Tail, tolerance);
        Rest.RemoveAt(Rest.Count - 1);
        Result.AddRange(Rest);
        return Result;
    }

    static List<(float X, float Y)> Dp(List<(float X, float Y)> pts, float tol)
    {
        // A copy is returned because callers remove points from the result.
        if (pts.Count <= 2)
        {
            return [.. pts];
        }
        (float X, float Y) First = pts[0];
        (float X, float Y) Last = pts[^1];
        float Dx = Last.X - First.X;
        float Dy = Last.Y - First.Y;
        float Len = MathF.Sqrt(Dx * Dx + Dy * Dy);
        int Worst = 0;
        float WorstD = 0;
        for (int I = 1; I < pts.Count - 1; I++)
        {
            // Perpendicular distance to the line through First and Last, from the cross product
            // over the length; when the ends coincide, plain distance to First.
            float D = Len < 1e-6f ? MathF.Sqrt(Sq(pts[I].X - First.X) + Sq(pts[I].Y - First.Y)) : MathF.Abs((Dy * (pts[I].X - First.X)) - (Dx * (pts[I].Y - First.Y))) / Len;
            if (D > WorstD)
            {
                WorstD = D;
                Worst = I;
            }
        }
        // Everything lies within tol of the chord, so only the ends remain.
        if (WorstD <= tol)
        {
            return [pts[0], pts[^1]];
        }
        // Both halves share the farthest point, so Head's copy is removed before joining.
        List<(float X, float Y)> Head = Dp(pts.GetRange(0, Worst + 1), tol);
        List<(float X, float Y)> Tail = Dp(pts.GetRange(Worst, pts.Count - Worst), tol);
        Head.RemoveAt(Head.Count - 1);
        Head.AddRange(Tail);
        return Head;
    }

    /// <summary>
    /// Shoelace formula: signed area, negative for outer loops traced by Outlines and positive for
    /// hulls from Hull.
    /// </summary>
    public static float Area(List<(float X, float Y)> loop)
    {
        float S = 0;
        for (int I = 0; I < loop.Count; I++)
        {
            (float X0, float Y0) = loop[I];
            (float X1, float Y1) = loop[(I + 1) % loop.Count];
            S += (X0 * Y1) - (X1 * Y0);
        }
        return S / 2;
    }

    static float Sq(float v) => v * v;

    /// <summary>
    /// Cross product of a - o and b - o: positive when o, a, b turn counter-clockwise with Y
    /// pointing up, zero when collinear.
    /// </summary>
    internal static float Cross((float X, float Y) o, (float X, float Y) a, (float X, float Y) b) =>
        ((a.X - o.X) * (b.Y - o.Y)) - ((a.Y - o.Y) * (b.X - o.X));
}
