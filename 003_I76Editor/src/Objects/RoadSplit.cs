using System.Numerics;
using I76.Editor.Roads;
using I76.Formats.Mission.Edit;

namespace I76.Editor.Objects;

/// <summary>
/// Cuts the roads a placed asset's deck takes over. Each changed road gets one <see cref="RoadOp.Replace"/>,
/// and each extra piece gets one <see cref="RoadOp.Insert"/>. A road taken whole gets one
/// <see cref="RoadOp.Remove"/>. A road whose inside run lies along the deck is cut at the deck's ends.
/// A road that only crosses the deck is kept.
/// </summary>
public static class RoadSplit
{
    /// <param name="roads">The whole route in stack order.</param>
    /// <param name="deck">The asset's deck.</param>
    public static List<RoadOp> Ops(IReadOnlyList<RoadEdit> roads, Deck deck, out int cuts)
    {
        // Pieces are indexed like roads, so pieces[k] is what replaces roads[k].
        var pieces = CutRoads(roads, deck, out cuts);
        var ops = new List<RoadOp>();
        for (var k = roads.Count - 1; k >= 0; k--)   // descending, so insert indices stay valid
        {
            var piece = pieces[k];
            // A road passed through untouched comes back as the very same object, and gets no op.
            if (piece.Count == 1 && ReferenceEquals(piece[0], roads[k])) continue;
            if (piece.Count == 0) { ops.Add(new RoadOp.Remove(k, roads[k])); continue; }
            ops.Add(new RoadOp.Replace(k, roads[k], piece[0]));
            // Extra pieces go right after the replaced road, at k+1, k+2 and so on. Working from
            // the highest k down means these inserts never shift a lower road that has not been
            // handled yet.
            for (var i = 1; i < piece.Count; i++) ops.Add(new RoadOp.Insert(k + i, piece[i]));
        }
        return ops;
    }

    /// <summary>Each road's pieces, in place of it. A road taken whole has none. A road cut at the
    /// deck's ends has several. Each piece is a new road that keeps the original's kind.</summary>
    /// <param name="cuts">How many inside runs were cut away along the deck.</param>
    public static List<List<RoadEdit>> CutRoads(IReadOnlyList<RoadEdit> roads, Deck deck, out int cuts)
    {
        cuts = 0;
        // The zone is built with a margin of 1, and a point counts as inside only when it clears
        // the edge by 0.25.
        var zone = deck.Zone(1f);
        var axis = deck.Axis;
        var all = new List<List<RoadEdit>>(roads.Count);
        foreach (var road in roads)
        {
            var pts = road.Points;
            var inside = new bool[pts.Count];
            var any = false;
            for (var i = 0; i < pts.Count; i++) { inside[i] = zone.Contains(pts[i].Centre, -0.25f); any |= inside[i]; }
            if (!any) { all.Add([road]); continue; }

            var result = new List<List<RoadEditPoint>>();
            var piece = new List<RoadEditPoint>();
            var crossed = false;
            var i0 = 0;
            while (i0 < pts.Count)
            {
                if (!inside[i0]) { piece.Add(pts[i0++]); continue; }

                var i1 = i0;        // the run of inside vertices
                while (i1 + 1 < pts.Count && inside[i1 + 1]) i1++;

                // The run's direction comes from its own ends when it has two or more vertices. A
                // single vertex borrows the leg before it, then the leg after it, and finally the
                // deck axis itself.
                var leg = i1 > i0 ? pts[i1].Centre - pts[i0].Centre
                        : i0 > 0 ? pts[i0].Centre - pts[i0 - 1].Centre
                        : i1 + 1 < pts.Count ? pts[i1 + 1].Centre - pts[i1].Centre : axis;
                // A run counts as lying along the deck when its direction is within about 53° of
                // the axis, since the cosine is at least 0.6. A leg of near-zero length is never
                // counted as along.
                var along = leg.LengthSquared() >= 1e-6f && MathF.Abs(Vector2.Dot(Vector2.Normalize(leg), axis)) >= 0.6f;
                if (!along)
                {
                    // A run that only crosses the deck is kept in the current piece unchanged.
                    for (var i = i0; i <= i1; i++) piece.Add(pts[i]);
                    i0 = i1 + 1;
                    continue;
                }

                crossed = true;
                cuts++;
                var hadPrefix = piece.Count > 0;
                var hasSuffix = i1 + 1 < pts.Count;
                var sIn = hadPrefix ? Vector2.Dot(piece[^1].Centre - deck.Start, axis) : 0f;
                var sOut = hasSuffix ? Vector2.Dot(pts[i1 + 1].Centre - deck.Start, axis) : 0f;
                var mid = deck.Length / 2f;
                float cutStart, cutEnd;
                // The cut points are arc positions measured from deck.Start along the axis, each
                // either 0 or deck.Length. When the road goes through, it leaves from the deck end
                // on the side it came in and returns at the other. For example, with a deck length
                // of 40, sIn=-5 and sOut=45 give cutStart=0 and cutEnd=40.
                if (hadPrefix && hasSuffix) { cutStart = sIn <= sOut ? 0f : deck.Length; cutEnd = deck.Length - cutStart; }
                else if (hadPrefix) { cutStart = sIn < mid ? 0f : deck.Length; cutEnd = deck.Length - cutStart; }
                else { cutEnd = sOut < mid ? 0f : deck.Length; cutStart = deck.Length - cutEnd; }

                // The incoming piece now stops at the deck end, and a piece left with fewer than
                // two points is dropped.
                if (hadPrefix) Cap(piece, deck.Start + axis * cutStart);
                if (piece.Count >= 2) result.Add(piece);
                piece = [];
                if (hasSuffix)
                {
                    var at = deck.Start + axis * cutEnd;
                    var next = pts[i1 + 1];
                    // Here the next vertex is close enough to be replaced by the deck end point.
                    // Otherwise the deck end point is added in front of it. In both cases the copy
                    // is moved, and the original vertex is never changed.
                    if (Vector2.Distance(next.Centre, at) < 1f)   // a vertex this close is snapped to the end
                    {
                        var v = next.Clone(); v.MoveTo(at);
                        piece.Add(v);
                    }
                    else
                    {
                        var v = next.Clone(); v.MoveTo(at);
                        piece.Add(v);
                        piece.Add(next);
                    }
                }
                // The vertex after the run has already been handled by the code above, so it is
                // skipped here.
                i0 = i1 + 2;
            }
            // A trailing piece with only one point is dropped, which can leave a road with no
            // pieces at all and so turn it into a Remove.
            if (piece.Count >= 2) result.Add(piece);

            if (!crossed)
            {
                all.Add([road]);   // no inside run lay along the deck: skirted, not taken over
                continue;
            }
            all.Add(result.Select(piece => new RoadEdit(road.Kind, piece)).ToList());
        }
        return all;
    }

    private static void Cap(List<RoadEditPoint> piece, Vector2 at)
    {
        var last = piece[^1];
        if (Vector2.Distance(last.Centre, at) < 1f)
        {
            var v = last.Clone(); v.MoveTo(at);
            piece[^1] = v;
        }
        else
        {
            var v = last.Clone(); v.MoveTo(at);
            piece.Add(v);
        }
    }
}
