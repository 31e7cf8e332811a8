using System.Numerics;
using I76.Editor.Roads;
using I76.Formats.Assembly;
using I76.Formats.Mission.Edit;

namespace I76.Editor.Intersections;

/// <summary>
/// Assembles roads into junctions and back.
/// </summary>
public sealed class Junctions {
    public const float OnRoad = 1.5f;
    public const float FromEnds = 6f;

    public const float ArmReach = 2f;
    public const float Trim = 7f;
    public const float LeadIn = 5f;

    private readonly RoadStore roads;
    private readonly PieceStore pieces;
    private readonly Func<Vector2, float> ground;

    public Junctions(RoadStore roads, PieceStore pieces, Func<Vector2, float> ground) {
        this.roads = roads;
        this.pieces = pieces;
        this.ground = ground;
    }

    public RoadStore Roads => roads;
    public PieceStore Pieces => pieces;

    /// <summary>
    /// Offers junctions where <paramref name="road"/> ends on, or crosses,
    /// another road.
    /// </summary>
    public List<Proposal> Detect(RoadEdit road, RoadEdit? ignore = null, int variant = 0) {
        var list = new List<Proposal>();
        if (road.Points.Count < 3 || RoadBuilder.IsClosed(road) || !RoadBuilder.IsStandard(road))
            return list;
        if (variant == 0)
            variant = Variant();

        var poly = Poly.Of(road);
        var others = roads.Roads.Where(r => r != road && r != ignore && r.Points.Count >= 2
            && !RoadBuilder.IsClosed(r) && RoadBuilder.IsStandard(r)).ToList();
        var polys = others.Select(Poly.Of).ToList();

        // An end of the road meeting another road's side.
        foreach (var atStart in new[] { true, false }) {
            var p = atStart ? poly.P[0] : poly.P[^1];
            // The stem direction is sampled up to 8 units in, or half the road's length if
            // shorter, so a short road still gives a direction pointing into itself.
            var stemOut = Vector2.Normalize(poly.At(atStart ? Math.Min(8, poly.Length * 0.5f) : poly.Length - Math.Min(8, poly.Length * 0.5f)) - p);
            for (var i = 0; i < others.Count; i++) {
                var near = polys[i].Nearest(p);
                // The end must lie within OnRoad (1.5) of the other road and at least FromEnds (6)
                // from either of its ends; an end near another road's end is left to other
                // handling.
                if (near.Off > OnRoad || near.S < FromEnds || near.S > polys[i].Length - FromEnds)
                    continue;
                var found = Classify(others[i], polys[i], near, stemOut, p, variant, road, poly, atStart);
                if (found is not null && !Conflicts(found.Def, found.Pose)) {
                    list.Add(found);
                    // Only the first other road that yields a usable, non-conflicting proposal is
                    // kept for each end of the road.
                    break;
                }
            }
        }

        // X: the crossing must lie away from both roads' ends, square enough for a flat piece.
        for (var i = 0; i < others.Count; i++) {
            var other = polys[i];
            for (var a = 0; a + 1 < poly.P.Length; a++) {
                for (var b = 0; b + 1 < other.P.Length; b++) {
                    if (!Intersect(poly.P[a], poly.P[a + 1], other.P[b], other.P[b + 1], out var hit))
                        continue;
                    var sRoad = poly.S[a] + Vector2.Distance(poly.P[a], hit);
                    var sOther = other.S[b] + Vector2.Distance(other.P[b], hit);
                    // A crossing within 14 units of either road's end is skipped, which leaves
                    // room to trim both roads around the piece.
                    if (sRoad < 14f || sRoad > poly.Length - 14f ||
                        sOther < 14f || sOther > other.Length - 14f)
                        continue;
                    var dir = Vector2.Normalize(poly.P[a + 1] - poly.P[a]);
                    var dir2 = Vector2.Normalize(other.P[b + 1] - other.P[b]);
                    if (!JunctionRules.CrossingIsSquare(dir, dir2))
                        continue;
                    if (PieceCatalogue.Pick(PieceShape.X, others[i].Kind, variant) is not { } def)
                        continue;
                    // The X is aligned to the other road's segment, so the road that passes
                    // Through on arms 0 and 1 is the other road.
                    var pose = JunctionRules.Fit(def, hit, dir2);
                    var prop = new Proposal(def, pose, hit, new[] {
                        new Pass(others[i], PassKind.Through, 0, 1),
                        new Pass(road, PassKind.Through, 2, 3),
                    });
                    // Strips replace the plain proposal only when they fit and none of them stands
                    // too close to a placed piece; otherwise the plain X is kept.
                    if (WantsStrip(def, road)) {
                        var stripped = WithStrips(prop, 1, variant);
                        if (stripped is not null && Viable(stripped) &&
                            !stripped.Extras.Any(e => Conflicts(e.Def, e.Pose)))
                            prop = stripped;
                    }
                    if (Viable(prop) && !Conflicts(def, pose) &&
                        !list.Any(e => Vector2.Distance(e.Centre, hit) < 14f))
                        list.Add(prop);
                }
            }
        }
        return list;
    }

    private Proposal? Classify(RoadEdit q, Poly pq, (float S, Vector2 P, Vector2 Tangent, float Off) n,
        Vector2 stemOut, Vector2 p, int variant, RoadEdit road, Poly pr, bool atStart) {
        // A null result means the angle between the stem and the other road suits no shape, so no
        // junction is offered.
        var f = JunctionRules.Classify(n.Tangent, stemOut);
        if (f is null)
            return null;
        if (PieceCatalogue.Pick(f.Value.Shape, q.Kind, variant) is not { } def)
            return null;
        var pose = JunctionRules.Fit(def, n.P, f.Value.Out, stemOut);
        var proposal = new Proposal(def, pose, n.P, new[] {
            new Pass(q, PassKind.Through, 0, 1),
            new Pass(road, PassKind.End, 2, -1, atStart),
        });
        // Only T pieces get strips here, although WantsStrip also accepts Y.
        if (f.Value.Shape == PieceShape.T && WantsStrip(def, road)) {
            var stripped = WithStrips(proposal, 1, variant);
            if (stripped is not null && Viable(stripped) &&
                !stripped.Extras.Any(e => Conflicts(e.Def, e.Pose)))
                return stripped;
        }
        return Viable(proposal) ? proposal : null;
    }

    /// <summary>
    /// Whether a kind 0 T or Y piece meeting a kind 1 road gets strips on
    /// that road's arms.
    /// </summary>
    private static bool WantsStrip(PieceDef def, RoadEdit road)
        => def.Kind == 0 && def.Shape is PieceShape.T or PieceShape.Y && road.Kind % 3 == 1;

    /// <summary>
    /// Lengthens the arms of one pass with strip pieces, so the road meets
    /// the strips' far ends instead.
    /// </summary>
    private static Proposal? WithStrips(Proposal prop, int passIndex, int variant) {
        if (PieceCatalogue.Pick(PieceShape.Strip, 0, variant) is not { } strip)
            return null;
        var arms = JunctionRules.WorldArms(prop.Def, prop.Pose);
        var pass = prop.Passes[passIndex];
        var extras = new List<ExtraPiece>(prop.Extras);

        (Vector2 A, Vector2 B) Lengthen(int arm) {
            var (pose, far) = StripOn(strip, arms[arm].P, arms[arm].Out);
            extras.Add(new ExtraPiece(strip, pose));
            return far;
        }

        // The pass's road is then cut at the strips' far arms, not at the piece's own arms.
        var a = Lengthen(pass.ArmA);
        pass = pass with { AtA = a };
        // An End pass has ArmB of -1 and gets only one strip.
        if (pass.ArmB >= 0)
            pass = pass with { AtB = Lengthen(pass.ArmB) };

        var passes = prop.Passes.ToList();
        passes[passIndex] = pass;
        return prop with { Passes = passes, Extras = extras };
    }

    /// <summary>
    /// A strip laid from <paramref name="at"/> along <paramref name="dir"/>,
    /// with the position and direction of its far arm.
    /// </summary>
    public static (PiecePose Pose, (Vector2 P, Vector2 Out) Far) StripOn(PieceDef strip, Vector2 at, Vector2 dir) {
        dir = Vector2.Normalize(dir);
        // Yaw comes from Atan2(X, Y), so a direction of (0, 1) gives a yaw of 0.
        var pose = PiecePose.Anchored(at, strip.Arms[0].Position, MathF.Atan2(dir.X, dir.Y));
        return (pose, pose.World(strip.Arms[1]));
    }

    private static bool Viable(Proposal p) {
        var arms = JunctionRules.WorldArms(p.Def, p.Pose);
        foreach (var pass in p.Passes) {
            var poly = Poly.Of(pass.Road);
            var aP = pass.AtA?.P ?? arms[pass.ArmA].P;
            // For an End pass there is no B arm, and bP stays at the zero vector, which the End
            // branch does not use.
            var bP = pass.ArmB >= 0 ? pass.AtB?.P ?? arms[pass.ArmB].P : default;
            if (pass.Kind == PassKind.Through) {
                var s0 = poly.Nearest(aP).S; var s1 = poly.Nearest(bP).S;
                if (s0 > s1)
                    (s0, s1) = (s1, s0);
                // Both cut points must be at least 4 apart and at least 8 from each end of the
                // road, so that both trimmed parts keep some length.
                if (s1 - s0 < 4 || s0 < 8 || poly.Length - s1 < 8)
                    return false;
            } else {
                var s = poly.Nearest(aP).S;
                // An end kept from its start needs at least 12 units between the cut and the far
                // end, and likewise in the other direction.
                if (pass.AtStart ? poly.Length - s < 12 : s < 12)
                    return false;
            }
        }
        return true;
    }

    /// <summary>Whether a piece would stand too close to one already placed, other than <paramref name="besides"/>.</summary>
    private bool Conflicts(PieceDef def, PiecePose pose, IReadOnlyCollection<PlacedPiece>? besides = null) {
        var o = pose.ToWorld(def.Origin);
        foreach (var p in pieces.Items) {
            if (besides is not null && besides.Contains(p))
                continue;
            // Each piece has a circular reach; two pieces conflict when their origins are closer
            // than the sum of both reaches.
            if (Vector2.Distance(p.Origin, o) < def.Reach + p.Def.Reach)
                return true;
        }
        return false;
    }

    public int Variant()
        => pieces.Items.Where(p => p.Def.Kind == 0 && !p.Def.Name.Contains("isect"))
            .GroupBy(p => p.Def.Variant).OrderByDescending(g => g.Count()).FirstOrDefault()?.Key ?? 1;

    private static bool Intersect(Vector2 a, Vector2 b, Vector2 c, Vector2 d, out Vector2 p) {
        p = default;
        var rx = b - a;
        var sx = d - c;
        // The 2D cross product of the two segment directions; it is zero exactly when they are
        // parallel.
        var den = rx.X * sx.Y - rx.Y * sx.X;
        if (MathF.Abs(den) < 1e-6f)
            return false;
        var w = c - a;
        // Parallel or nearly parallel segments (denominator under 1e-6) are treated as not
        // crossing, so collinear overlaps never yield a hit.
        var t = (w.X * sx.Y - w.Y * sx.X) / den;
        var u = (w.X * rx.Y - w.Y * rx.X) / den;
        // Both parameters must lie within [0, 1], so the hit is on both segments and not merely on
        // their extended lines; touching at an endpoint still counts.
        if (t is < 0 or > 1 || u is < 0 or > 1)
            return false;
        p = a + rx * t;
        return true;
    }

    /// <summary>
    /// Both ends of every open standard road, each with the direction leading
    /// into the road.
    /// </summary>
    private List<(RoadEdit Road, bool AtStart, Vector2 P, Vector2 Out)> Ends() {
        var result = new List<(RoadEdit, bool, Vector2, Vector2)>();
        foreach (var r in roads.Roads) {
            if (r.Points.Count < 2 || RoadBuilder.IsClosed(r) || !RoadBuilder.IsStandard(r))
                continue;
            var poly = Poly.Of(r);
            // The direction is sampled up to FromEnds (6) in, or half the length of a shorter
            // road.
            var len = Math.Min(FromEnds, poly.Length * 0.5f);
            result.Add((r, true, poly.P[0], Vector2.Normalize(poly.At(len) - poly.P[0])));
            result.Add((r, false, poly.P[^1], Vector2.Normalize(poly.At(poly.Length - len) - poly.P[^1])));
        }
        return result;
    }

    private static (RoadEdit Road, bool AtStart)? RoadAt(
        (Vector2 P, Vector2 Out) arm, List<(RoadEdit Road, bool AtStart, Vector2 P, Vector2 Out)> ends) {
        foreach (var e in ends) {
            // A road end carries an arm when it is within ArmReach (2) and its inward direction
            // points the same way as the arm, with a dot product above 0.7.
            if (Vector2.Distance(e.P, arm.P) > ArmReach || Vector2.Dot(e.Out, arm.Out) <= 0.7f)
                continue;
            return (e.Road, e.AtStart);
        }
        return null;
    }

    /// <summary>
    /// Which arms of a placed piece are carried, either by a road end or by
    /// another piece facing the arm.
    /// </summary>
    public bool[] Connected(PlacedPiece p, List<(RoadEdit Road, bool AtStart, Vector2 P, Vector2 Out)>? ends = null) {
        ends ??= Ends();
        var result = new List<bool>();
        foreach (var arm in p.Arms)
            result.Add(RoadAt(arm, ends).HasValue || PieceAt(arm, p) is not null);
        return result.ToArray();
    }

    /// <summary>
    /// Another placed piece standing on this arm, with its opening turned
    /// towards it.
    /// </summary>
    private PlacedPiece? PieceAt((Vector2 P, Vector2 Out) arm, PlacedPiece self) {
        foreach (var other in pieces.Items) {
            if (other == self)
                continue;
            if (other.Arms.Any(b => Vector2.Distance(b.P, arm.P) <= ArmReach &&
                Vector2.Dot(b.Out, arm.Out) < -0.7f))
                return other;
        }
        return null;
    }

    /// <summary>
    /// The arms of placed pieces that nothing carries, as attach points.
    /// </summary>
    public List<StructureAttach.Attach> FreeArms() {
        var attaches = new List<StructureAttach.Attach>();
        var ends = Ends();
        foreach (var p in pieces.Items) {
            // End pieces are never offered as attach points.
            if (p.Def.IsEnd)
                continue;
            var a = 0;
            foreach (var arm in p.Arms) {
                if (RoadAt(arm, ends) is null && PieceAt(arm, p) is null) {
                    attaches.Add(new StructureAttach.Attach(new Vector3(arm.P.X, ground(arm.P), arm.P.Y), arm.Out, 10, false) {
                        Slope = 0, Source = $"{p.Def.Name} arm {a}",
                    });
                }
                a++;
            }
        }
        return attaches;
    }

    public JunctionSnapshot Take() {
        var s = new JunctionSnapshot();
        foreach (var r in roads.Roads)
            s.Roads.Add(r);
        var ends = Ends();
        foreach (var p in pieces.Items)
            s.Connected[p] = Connected(p, ends);
        return s;
    }

    private int IndexOf(RoadEdit r) {
        for (var i = 0; i < roads.Count; i++)
            if (ReferenceEquals(roads[i], r))
                return i;
        return -1;
    }

    private void ReplaceRoad(Rec rec, RoadEdit before, RoadEdit after) {
        var i = IndexOf(before);
        rec.Roads.Add(new RoadOp.Replace(i, before, after));
        roads.Replace(i, after);
        rec.Touched.Add(after);
    }

    private void InsertRoad(Rec rec, int index, RoadEdit r) {
        rec.Roads.Add(new RoadOp.Insert(index, r));
        roads.Insert(index, r);
        rec.Touched.Add(r);
    }

    private void RemoveRoad(Rec rec, RoadEdit r) {
        var i = IndexOf(r);
        rec.Roads.Add(new RoadOp.Remove(i, r));
        roads.RemoveAt(i);
    }

    private void AddPiece(Rec rec, PlacedPiece p) {
        rec.Pieces.Add(new PieceOp.Insert(pieces.Count, p));
        pieces.Insert(pieces.Count, p);
    }

    private void DropPiece(Rec rec, PlacedPiece p) {
        var i = IndexOfPiece(p);
        rec.Pieces.Add(new PieceOp.Remove(i, p));
        pieces.RemoveAt(i);
    }

    private void SwapPiece(Rec rec, PlacedPiece old, PlacedPiece now) {
        var i = IndexOfPiece(old);
        rec.Pieces.Add(new PieceOp.Replace(i, old, now));
        pieces.Replace(i, now);
    }

    private int IndexOfPiece(PlacedPiece p) {
        for (var i = 0; i < pieces.Count; i++)
            if (ReferenceEquals(pieces[i], p))
                return i;
        return -1;
    }

    /// <summary>The part of a road on one side of a cut, led into a piece's arm.</summary>
    public static RoadEdit? Part(RoadEdit road, Poly poly, float sCut, Vector2 armPos, Vector2 armOut, bool before) {
        var kept = new List<RoadEditPoint>();
        for (var i = 0; i < road.Points.Count; i++)
            if (before ? poly.S[i] <= sCut - Trim : poly.S[i] >= sCut + Trim)
                kept.Add(road.Points[i].Clone());
        // Lead-in on the piece's own straight axis, so the first curve cannot swing
        // the road sideways while it closes on the arm.
        var junction = armPos + armOut * LeadIn;
        // Kept points closer than 2.5 to the lead-in point are removed, so two nearly coincident
        // control points never sit side by side.
        while (kept.Count > 0 && Vector2.Distance((before ? kept[^1] : kept[0]).Centre, junction) < 2.5f)
            kept.RemoveAt(before ? kept.Count - 1 : 0);
        if (kept.Count < 1)
            return null;
        var pts = new List<RoadEditPoint>();
        if (before) {
            pts.AddRange(kept);
            // The new points face into the piece, the reverse of armOut, because this part runs
            // towards the arm.
            pts.Add(RoadBuilder.Point(junction, -armOut, 36));
            pts.Add(RoadBuilder.Point(armPos, -armOut, 36));
        } else {
            pts.Add(RoadBuilder.Point(armPos, armOut, 36));
            pts.Add(RoadBuilder.Point(junction, armOut, 36));
            pts.AddRange(kept);
        }
        for (var i = 0; i < pts.Count; i++) {
            if (!kept.Contains(pts[i]))
                pts[i].Flag = i < 2 ? 0 : 36;
        }
        return new RoadEdit(road.Kind, pts) { Tail = (byte[])road.Tail.Clone() };
    }

    /// <param name="conform">Whether the terrain is levelled under the placed pieces.</param>
    private bool Apply(Rec rec, Proposal pr, bool conform, RoadGrade.Settings? grade = null) {
        var arms = JunctionRules.WorldArms(pr.Def, pr.Pose);
        var cuts = new List<(RoadEdit Road, RoadEdit[] Parts)>();
        foreach (var pass in pr.Passes) {
            var poly = Poly.Of(pass.Road);
            if (pass.Kind == PassKind.Through) {
                var a = pass.AtA ?? arms[pass.ArmA];
                var b = pass.AtB ?? arms[pass.ArmB];
                var sa = poly.Nearest(a.P).S;
                var sb = poly.Nearest(b.P).S;
                if (sa > sb) {
                    (a, b) = (b, a);
                    (sa, sb) = (sb, sa);
                }
                // Parts are sorted by arc position, so the first one always comes before the cut
                // and the second always after. Their null results are not checked here.
                cuts.Add((pass.Road, new[] { Part(pass.Road, poly, sa, a.P, a.Out, true)!, Part(pass.Road, poly, sb, b.P, b.Out, false)! }));
            } else {
                var end = pass.AtA ?? arms[pass.ArmA];
                var s = poly.Nearest(end.P).S;
                // Passing AtStart == false keeps the part before the cut, which is the end of the
                // road that runs away from the piece.
                var r = Part(pass.Road, poly, s, end.P, end.Out, pass.AtStart == false);
                if (r is null)
                    return false;
                cuts.Add((pass.Road, new[] { r }));
            }
        }

        foreach (var (road, parts) in cuts) {
            // Every cut is computed before any road is replaced, because replacing a road earlier
            // would shift the indices and change the polylines.
            var at = IndexOf(road);
            if (at < 0)
                return false;
            if (parts.Length == 1)
                ReplaceRoad(rec, road, parts[0]);
            else if (parts[0] is { } p0 && parts[1] is { } p1) {
                ReplaceRoad(rec, road, p0);
                // The second part is inserted straight after the first, which keeps the road order
                // stable for undo.
                InsertRoad(rec, at + 1, p1);
            } else if (parts.FirstOrDefault(x => x is not null) is { } survivor)
                ReplaceRoad(rec, road, survivor);
            else
                RemoveRoad(rec, road);
        }

        var lengthened = pr.Pose;
        var origin = lengthened.Origin;
        var h = ground(origin);
        // Extras are set at the main piece's ground height, so the strips sit level with it.
        AddPiece(rec, pieces.Make(pr.Def, pr.Pose, h));
        foreach (var extra in pr.Extras)
            AddPiece(rec, pieces.Make(extra.Def, extra.Pose, h));
        // Without an open map there is no height recorder, and then neither levelling nor painting
        // happens.
        if (rec.Heights is not null) {
            if (conform) {
                Level(rec, pr, arms);
                foreach (var extra in pr.Extras)
                    LevelPiece(rec, extra.Def, extra.Pose, h);
            }
            PaintSurface(rec, pr.Def, pr.Pose);
            foreach (var extra in pr.Extras)
                PaintSurface(rec, extra.Def, extra.Pose);
        }

        return true;
    }

    /// <summary>
    /// The ground nibble painted under a junction piece of the given kind.
    /// </summary>
    public static int SurfaceNibble(uint kind) => kind % 3 == 0 ? 12 : 14;

    private void PaintSurface(Rec rec, PieceDef def, PiecePose pose) {
        var nibble = SurfaceNibble(def.Kind);
        var polygons = def.Polygons.Select(p => p.Select(pose.ToWorld).ToArray()).ToList();
        if (polygons.Count == 0)
            return;
        // Inside the outline, not over its bounding box: an L or T only covers
        // part of theirs.
        var flat = polygons.SelectMany(p => p).ToArray();
        var todo = new HashSet<(int X, int Y)>();
        const float grid = 5;
        // The outline is sampled every 0.5 units and each sample is snapped to the nearest 5 unit
        // tile. For example, x = 7.4 maps to tile 1 and x = 7.6 maps to tile 2.
        for (var z = MathF.Floor(flat.Min(v => v.Y)); z <= flat.Max(v => v.Y); z += 0.5f) {
            for (var x = MathF.Floor(flat.Min(v => v.X)); x <= flat.Max(v => v.X); x += 0.5f) {
                if (polygons.Any(poly => Inside(poly, new Vector2(x, z))))
                    todo.Add(((int)MathF.Floor(x / grid + 0.5f), (int)MathF.Floor(z / grid + 0.5f)));
            }
        }
        foreach (var (tx, tz) in todo)
            rec.Heights!.SetNibble(tx, tz, nibble);
    }

    /// <summary>Point-in-polygon over a piece outline.</summary>
    private static bool Inside(Vector2[] poly, Vector2 q) {
        var inside = false;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++) {
            // This is the even-odd rule. The comparison of Y values skips horizontal edges, so the
            // division never divides by zero.
            if (poly[i].Y > q.Y != poly[j].Y > q.Y &&
                q.X < (poly[j].X - poly[i].X) * (q.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                inside = !inside;
        }
        return inside;
    }

    private void Level(Rec rec, Proposal pr, (Vector2 P, Vector2 Out)[] arms) {
        var doc = LevelDoc;
        if (doc is null)
            return;
        var cy = ground(pr.Pose.Origin);

        foreach (var (a, b) in LevelSpines(pr.Def, arms, pr.Centre)) {
            var path = RoadCurves.Resample(new[] { a, b }, 4);
            if (path.Count < 2)
                continue;
            RoadTerrain.Conform(doc, rec.Heights!, path, path.Select(_ => cy).ToArray(),
                new RoadTerrain.Settings(6f, 8f));
        }
    }

    /// <summary>The spines levelled within one piece: the opposite arms, and every other arm to the centre.</summary>
    private static IEnumerable<(Vector2 A, Vector2 B)> LevelSpines(PieceDef def, (Vector2 P, Vector2 Out)[] arms, Vector2 centre) {
        // Arms 0 and 1 are taken to be the piece's straight pair, so they are levelled edge to
        // edge.
        yield return (arms[0].P, arms[1].P);
        for (var i = 2; i < arms.Length; i++)
            yield return (centre, arms[i].P);
    }

    /// <summary>
    /// Levels the ground along a placed piece, from its first arm inwards,
    /// to the height <paramref name="h"/>.
    /// </summary>
    private void LevelPiece(Rec rec, PieceDef def, PiecePose pose, float h) {
        var doc = LevelDoc;
        if (doc is null)
            return;
        var reach = def.Shape switch {
            PieceShape.Strip => 10 * 2f,
            PieceShape.TurnAround => 10 * 2f,
            _ => 10f,
        };
        // A turn-around is levelled 10 to each side and other pieces 5, plus 1 of margin, along
        // the piece's local +Y axis from arm 0.
        var half = def.Shape == PieceShape.TurnAround ? 10f : 5f;
        var a = pose.ToWorld(def.Arms[0].Position);
        var b = pose.ToWorld(def.Arms[0].Position + new Vector2(0, reach));
        var path = RoadCurves.Resample(new[] { a, b }, 4);
        if (path.Count < 2)
            return;
        RoadTerrain.Conform(doc, rec.Heights!, path, path.Select(_ => h).ToArray(),
            new RoadTerrain.Settings(half + 1, 8f));
    }

    /// <summary>The open map the ground is levelled in; without one nothing is levelled.</summary>
    public IMapDocument? LevelDoc { get; set; }

    /// <summary>Road <paramref name="index"/> replaced by <paramref name="after"/>, the ground graded to
    /// it when <paramref name="conform"/>; run before <see cref="Settle"/>.</summary>
    public IEditCommand Replace(int index, RoadEdit after, bool conform = true)
        => RoadEditing.Replace(LevelDoc, roads, index, after, 0, after.Points.Count - 1, conform);

    /// <summary>Road <paramref name="index"/> taken out, its surface given back.</summary>
    public IEditCommand Remove(int index) => RoadEditing.Bulldoze(LevelDoc, roads, index);

    /// <summary>Road <paramref name="index"/> laid with another kind.</summary>
    public IEditCommand SetKind(int index, uint kind) => RoadEditing.Retype(LevelDoc, roads, index, kind);

    /// <summary>What may stand at a road end.</summary>
    public static IReadOnlyList<RoadEnd> EndChoices(uint kind) => kind % 3 != 0
        ? new[] { RoadEnd.Open, RoadEnd.Cap }
        : new[] { RoadEnd.Open, RoadEnd.Cap, RoadEnd.TurnAround, RoadEnd.ToDirt };

    /// <summary>A road end's position and the direction leading into the road.</summary>
    public static (Vector2 P, Vector2 Out) EndFrame(RoadEdit road, bool atStart) {
        var poly = Poly.Of(road);
        var len = Math.Min(LeadIn, poly.Length * 0.5f);
        var p = atStart ? poly.P[0] : poly.P[^1];
        var o = Vector2.Normalize(poly.At(atStart ? len : poly.Length - len) - p);
        return (p, o);
    }

    /// <summary>What stands at a road's open end. Null when the end is not
    /// open: it meets a junction, another road or a structure, and none of
    /// those are this editor's to change.</summary>
    public (RoadEnd End, IReadOnlyList<PlacedPiece> Pieces)? EndOf(RoadEdit road, bool atStart) {
        if (road.Points.Count < 3 || RoadBuilder.IsClosed(road) || !RoadBuilder.IsStandard(road))
            return null;
        var (p, o) = EndFrame(road, atStart);
        // Roads shorter than 12 report no end, which matches the 12 unit margin that Viable keeps.
        if (Poly.Of(road).Length < 12f)
            return null;
        foreach (var piece in pieces.Items) {
            if (!piece.Def.IsEnd)
                continue;
            var (arm, dir) = piece.Pose.World(piece.Def.Arms[0]);
            if (Vector2.Distance(arm, p) > ArmReach || Vector2.Dot(dir, o) < 0.7f)
                continue;
            if (piece.Def.Shape == PieceShape.TurnAround)
                return (RoadEnd.TurnAround, new[] { piece });
            if (piece.Def.Shape == PieceShape.Cap)
                return (RoadEnd.Cap, new[] { piece });
            var (tip, tipOut) = piece.Pose.World(piece.Def.Arms[1]);
            // A strip with a cap at its far arm, facing back toward it, is read as a Cap end; a
            // strip with nothing there is read as ToDirt.
            if (pieces.Items.FirstOrDefault(c => c.Def.Shape == PieceShape.Cap &&
                c.Pose.World(c.Def.Arms[0]) is var a &&
                Vector2.Distance(a.P, tip) <= ArmReach && Vector2.Dot(a.Out, tipOut) < -0.7f) is { } cap) {
                return (RoadEnd.Cap, new[] { piece, cap });
            }
            return (RoadEnd.ToDirt, new[] { piece });
        }
        // Nothing stands at the open end: anything that meets the road there at
        // all means the end is already carrying a junction or a structure.
        foreach (var q in pieces.Items)
            if (q.Arms.Any(a => Vector2.Distance(a.P, p) <= ArmReach))
                return null;
        foreach (var other in roads.Roads) {
            if (other == road || other.Points.Count < 2)
                continue;
            if (Vector2.Distance(other.Points[0].Centre, p) <= ArmReach ||
                Vector2.Distance(other.Points[^1].Centre, p) <= ArmReach)
                return null;
        }
        return (RoadEnd.Open, Array.Empty<PlacedPiece>());
    }

    /// <summary>Whether the pieces standing at an end agree with its road's kind.</summary>
    private static bool EndFits(RoadEnd end, IReadOnlyList<PlacedPiece> pieces, uint kind) => end switch {
        RoadEnd.Cap => pieces[0].Def.Kind == kind % 3,
        RoadEnd.TurnAround or RoadEnd.ToDirt => kind % 3 == 0,
        _ => true,
    };

    /// <summary>The pieces that express a road end. Empty for an open end.</summary>
    public List<ExtraPiece> EndPieces(RoadEdit road, bool atStart, RoadEnd want, int variant = 0) {
        var result = new List<ExtraPiece>();
        if (want == RoadEnd.Open || !EndChoices(road.Kind).Contains(want))
            return result;
        if (variant == 0)
            variant = Variant();
        var (at, o) = EndFrame(road, atStart);
        var dir = -o;
        var yaw = MathF.Atan2(dir.X, dir.Y);
        uint kind = road.Kind % 3;
        // A turn-around can be asked for only on kind 0 roads, because EndChoices offers it for no
        // other kind.
        if (want == RoadEnd.TurnAround && PieceCatalogue.Pick(PieceShape.TurnAround, 0, variant) is { } ta)
            result.Add(new ExtraPiece(ta, PiecePose.Anchored(at, ta.Arms[0].Position, yaw)));
        else if (kind == 0 && want is RoadEnd.Cap or RoadEnd.ToDirt &&
                 PieceCatalogue.Pick(PieceShape.Strip, 0, variant) is { } strip) {
            var (pose, far) = StripOn(strip, at, dir);
            result.Add(new ExtraPiece(strip, pose));
            if (want == RoadEnd.Cap &&
                PieceCatalogue.Pick(PieceShape.Cap, 1, 1) is { } capDirt) {
                result.Add(new ExtraPiece(capDirt,
                    PiecePose.Anchored(far.P, capDirt.Arms[0].Position, yaw)));
            }
        } else if (want == RoadEnd.Cap &&
                 PieceCatalogue.Pick(PieceShape.Cap, kind, 1) is { } cap) {
            result.Add(new ExtraPiece(cap,
                PiecePose.Anchored(at, cap.Arms[0].Position, yaw)));
        }
        return result;
    }

    /// <summary>Stands a road end, leaving the terrain unlevelled unless asked.</summary>
    private bool PlaceEnd(Rec rec, RoadEdit road, bool atStart, RoadEnd want, bool conform,
        IReadOnlyCollection<PlacedPiece>? besides = null) {
        var pieces = EndPieces(road, atStart, want);
        // Nothing is placed if any one piece conflicts, so an end is never left half built.
        if (pieces.Any(x => Conflicts(x.Def, x.Pose, besides)))
            return false;
        var h = ground(EndFrame(road, atStart).P);
        foreach (var extra in pieces)
            AddPiece(rec, this.pieces.Make(extra.Def, extra.Pose, h));
        if (rec.Heights is not null) {
            foreach (var extra in pieces) {
                if (conform)
                    LevelPiece(rec, extra.Def, extra.Pose, h);
                PaintSurface(rec, extra.Def, extra.Pose);
            }
        }
        return true;
    }

    /// <summary>Changes what stands at a road end, the way a player changes an
    /// end's pieces. Null when the end should be left alone: it is already what
    /// was asked, or the pieces there are not this editor's to remove.</summary>
    public IEditCommand? SetEnd(RoadEdit road, bool atStart, RoadEnd want, out string why, bool conform = true) {
        why = "";
        if (EndOf(road, atStart) is not { } at) {
            why = "That end meets a junction, another road or a structure: it is not an open end";
            return null;
        }
        var (now, stands) = at;
        if (now == want)
            return null;
        if (!EndChoices(road.Kind).Contains(want)) {
            why = "A " + RoadBuilder.KindName(road.Kind).ToLowerInvariant() + " road has no " + Describe(want);
            return null;
        }
        var rec = new Rec(LevelDoc);
        if (want != RoadEnd.Open &&
            EndPieces(road, atStart, want).Any(x => Conflicts(x.Def, x.Pose, stands))) {
            why = "It would overlap another junction piece";
            return null;
        }
        // The old pieces are dropped before the new ones are added, in that order, so the undo
        // step replays removals first.
        foreach (var p in stands)
            DropPiece(rec, p);
        if (want != RoadEnd.Open)
            PlaceEnd(rec, road, atStart, want, conform);
        return Finish(rec, want == RoadEnd.Open ? "Open road end" : "Road end: " + Describe(want));
    }

    public static string Describe(RoadEnd e) => e switch {
        RoadEnd.Cap => "end cap",
        RoadEnd.TurnAround => "turn-around",
        RoadEnd.ToDirt => "turn to dirt",
        _ => "open end",
    };

    /// <summary>
    /// One settle: pieces that lost a road are removed or refitted, road ends
    /// are refitted to their kind, and new junctions are added.
    /// <paramref name="before"/> is taken first so the whole thing is a single
    /// undoable step inside the editor.
    /// </summary>
    public IEditCommand? Settle(JunctionSnapshot before, string name = "Junctions", bool conform = true) {
        var rec = new Rec(LevelDoc);

        // Pieces whose roads no longer meet are removed.
        var current = Ends();
        // The loop repeats until no piece breaks, because dropping or merging one piece changes
        // the road ends the others are checked against.
        var dropped = true;
        while (dropped) {
            dropped = false;
            foreach (var p in pieces.Items.ToList()) {
                // Pieces removed earlier in this pass, and pieces placed after the snapshot was
                // taken, are skipped.
                if (IndexOfPiece(p) < 0 || !before.Connected.TryGetValue(p, out var was))
                    continue;
                var now = Connected(p, current);
                // A piece breaks only when an arm that was carried is no longer carried; newly
                // carried arms never trigger this.
                var broke = was.Zip(now).Any(z => z.First && !z.Second);
                if (broke) {
                    Broken(rec, p, now, current);
                    current = Ends();
                    dropped = true;
                }
            }
        }

        // Roads that changed kind may need other end pieces.
        Retyped(rec, conform);

        // New simple junctions. A road bent or cut by an earlier one gets another look.
        foreach (var r in roads.Roads) {
            // Roads absent from the snapshot are new, so they are checked for junctions.
            if (!before.Roads.Contains(r))
                rec.Touched.Add(r);
        }
        var tried = new HashSet<(int, int)>();
        // At most 16 junctions are added per settle, and each rounded centre is tried only once,
        // so a proposal that keeps reappearing cannot loop forever.
        for (var guard = 0; guard < 16; guard++) {
            var hit = roads.Roads.Where(r => rec.Touched.Contains(r)).ToList()
                .Select(r => Detect(r).FirstOrDefault(p => !tried.Contains(((int)MathF.Round(p.Centre.X), (int)MathF.Round(p.Centre.Y)))))
                .FirstOrDefault(p => p is not null);
            if (hit is null)
                break;
            tried.Add(((int)MathF.Round(hit.Centre.X), (int)MathF.Round(hit.Centre.Y)));
            Apply(rec, hit, conform);
        }

        return Finish(rec, name);
    }

    private IEditCommand? Finish(Rec rec, string name) {
        if (!rec.Any)
            return null;
        // Height changes are stored with the road part, so undoing it restores the terrain
        // together with the roads.
        var roadPart = new RoadCommand(name, roads, rec.Roads, rec.Heights?.Tiles());
        return new JunctionCommand(name, roadPart, rec.Pieces, pieces);
    }

    private sealed class Rec {
        public readonly List<RoadOp> Roads = new();
        public readonly List<PieceOp> Pieces = new();
        public readonly HeightRecorder? Heights;
        public readonly HashSet<RoadEdit> Touched = new(ReferenceEqualityComparer.Instance);

        public Rec(IMapDocument? doc) => Heights = doc is null ? null : new HeightRecorder(doc);
        /// <summary>
        /// An edit with no operations and no height changes yields no command.
        /// </summary>
        public bool Any => Roads.Count > 0 || Pieces.Count > 0 || Heights?.Count > 0;
    }

    /// <summary>
    /// A junction piece lost an arm. An X left with three arms becomes a T;
    /// anything else is removed, and the roads on either side of a surviving
    /// straight pair of arms are joined into one.
    /// </summary>
    private void Broken(Rec rec, PlacedPiece p, bool[] now, List<(RoadEdit Road, bool AtStart, Vector2 P, Vector2 Out)> ends) {
        var arms = p.Arms.ToArray();
        var kept = Enumerable.Range(0, arms.Length).Where(i => now[i]).ToList();
        // An X cut down to three arms is refitted as a T.
        if (p.Def.Shape == PieceShape.X && kept.Count == 3 &&
            PieceCatalogue.Pick(PieceShape.T, p.Def.Kind, p.Def.Variant) is { } tPiece &&
            JunctionRules.FitArms(tPiece, p.Origin, p.Pose.Yaw, kept.Select(i => arms[i].Out).ToList()) is { } fitted) {
            SwapPiece(rec, p, pieces.Remake(p, tPiece, fitted, ground(fitted.Origin)));
            return;
        }
        DropPiece(rec, p);
        if (p.Def.IsEnd)
            return;
        // A pair of surviving arms along one axis joins the two roads it held.
        foreach (var (a, b) in new[] { (0, 1), (2, 3) }) {
            if (a >= arms.Length || b >= arms.Length || !now[a] || !now[b])
                continue;
            if (RoadAt(arms[a], ends) is not { } ra || RoadAt(arms[b], ends) is not { } rb || ReferenceEquals(ra.Road, rb.Road))
                continue;
            Merge(rec, ra, rb);
        }
    }

    private void Merge(Rec rec, (RoadEdit Road, bool AtStart) a, (RoadEdit Road, bool AtStart) b) {
        var ca = RoadBuilder.Centres(a.Road);
        // Road a is oriented so that it ends at the piece, and road b so that it starts there; the
        // two then run on in one direction.
        if (a.AtStart)
            ca.Reverse();
        var cb = RoadBuilder.Centres(b.Road);
        if (!b.AtStart)
            cb.Reverse();
        var all = new List<Vector2>(ca);
        // The gap is filled at about 5 unit spacing. For example, a gap of 14 rounds to 3 steps,
        // which adds points at one third and two thirds of the way.
        var gap = (int)MathF.Round(Vector2.Distance(ca[^1], cb[0]) / 5);
        for (var i = 1; i < gap; i++)
            all.Add(Vector2.Lerp(ca[^1], cb[0], i / (float)gap));
        all.AddRange(cb);
        // The joined road takes the kind and width of road a.
        var joined = RoadBuilder.Build(all, a.Road.Kind, width: RoadBuilder.WidthOf(a.Road));
        ReplaceRoad(rec, a.Road, joined);
        RemoveRoad(rec, b.Road);
    }

    /// <summary>
    /// A road's kind decides what stands at its ends. An end whose pieces no
    /// longer fit is stripped and refitted, and junction pieces take the kind
    /// of the road at their first arms.
    /// </summary>
    private void Retyped(Rec rec, bool conform = true) {
        foreach (var road in roads.Roads.ToList()) {
            foreach (var atStart in new[] { true, false }) {
                if (EndOf(road, atStart) is not { } end || end.Pieces is null || end.Pieces.Count == 0)
                    continue;
                if (EndFits(end.End, end.Pieces, road.Kind))
                    continue;
                foreach (var p in end.Pieces)
                    DropPiece(rec, p);
                // Non-kind-0 roads cannot keep a turn-around or a dirt turn, so ToDirt becomes an
                // open end and any other unfitting end becomes a cap.
                var want = road.Kind % 3 == 0 ? end.End
                    : end.End == RoadEnd.ToDirt ? RoadEnd.Open : RoadEnd.Cap;
                PlaceEnd(rec, road, atStart, want, conform);
            }
        }

        // Junction pieces whose kind no longer matches the road at their first
        // arms are swapped for the matching kind, or removed if there is none.
        var ends = Ends();
        foreach (var p in pieces.Items.ToList()) {
            if (p.Def.IsEnd)
                continue;
            var arms = p.Arms.ToArray();
            // The kind is read from the road at arm 0, or at arm 1 when arm 0 carries no road end.
            var at = RoadAt(arms[0], ends) ?? RoadAt(arms[1], ends);
            if (at is null || at.Value.Road.Kind % 3 == p.Def.Kind)
                continue;
            if (PieceCatalogue.Pick(p.Def.Shape, at.Value.Road.Kind, p.Def.Variant) is not { } def) {
                DropPiece(rec, p);
                continue;
            }
            // The piece keeps its pose and its stored height; only its definition changes.
            SwapPiece(rec, p, pieces.Remake(p, def, p.Pose, p.Data.Position.Y));
            if (rec.Heights is not null)
                PaintSurface(rec, def, p.Pose);
        }
    }

    /// <summary>Chains two edits into one command.</summary>
    public static IEditCommand? Join(string name, IEditCommand? main, IEditCommand? follow)
        => follow is null ? main : main is null ? follow : new StepCommand(name, new[] { main, follow });
}
