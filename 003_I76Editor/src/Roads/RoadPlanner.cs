using System.Numerics;
using I76.Formats.Assembly;
using I76.Formats.Mission.Edit;

namespace I76.Editor.Roads;

/// <summary>
/// The glue: click points to the path the road will take, the terrain error the
/// shoulders would cost, and the commit that makes it a road.
/// </summary>
public static class RoadPlanner
{
    /// <summary>How tightly a road folds at the default width of 10, in metres.</summary>
    public const float FoldRadius = 6f;
    /// <summary>How tightly this width's road folds; the floor the gate holds.</summary>
    public static float FoldRadiusFor(float width) => width / 2 + 1;

    /// <summary>
    /// The path a draw mode gives a set of clicks, before snapping or gating. One
    /// segment per click that a Click draws (matching <see cref="RoadDraft"/>),
    /// but a shape tool draws a whole path from the one start-to-end drag:
    /// <see cref="DrawMode.Curve"/> and <see cref="DrawMode.Cubic"/> from three points, and
    /// <see cref="DrawMode.Freeform"/> to wherever the cursor has been.
    /// </summary>
    public static List<Vector2> Path(DrawMode mode, IReadOnlyList<Vector2> clicks)
    {
        // Fewer than two clicks make no segment to shape, so the clicks come back as they are,
        // copied, and an empty list stays empty.
        if (clicks.Count < 2) return [.. clicks];
        // A shape tool given too few points falls through to the fillet: a Cubic with three points
        // draws a quadratic, and a Curve with two draws the straight fillet path.
        return mode switch
        {
            DrawMode.Curve when clicks.Count >= 3 =>
                RoadCurves.Quadratic(clicks[0], clicks[1], clicks[2]),
            DrawMode.Cubic when clicks.Count >= 4 =>
                RoadCurves.Cubic(clicks[0], clicks[1], clicks[2], clicks[3]),
            DrawMode.Cubic when clicks.Count == 3 =>
                RoadCurves.Quadratic(clicks[0], clicks[1], clicks[2]),
            DrawMode.Freeform => RoadCurves.Spline(clicks),
            _ => RoadCurves.Fillet(clicks),
        };
    }

    /// <summary>
    /// The whole road a draft would lay down, joined to every piece already done: the
    /// points so far, and the cursor as the next one would land. Going on from an
    /// end, the joined road is filleted again on the same rule as the piece being drawn.
    /// </summary>
    public static List<Vector2> DraftPath(RoadDraft d, Vector2? cursor)
    {
        var pts = new List<Vector2>(d.Clicks);
        if (cursor is { } c) pts.Add(c);
        // The cursor counts as one more click, so the preview shows the road as it would be if
        // clicked now.
        var current = Path(d.Mode, pts);
        var all = new List<Vector2>();
        foreach (var done in d.Done) AppendJoined(all, done);
        // The current piece joins after every finished piece, so a click point shared by two
        // pieces is kept once.
        AppendJoined(all, current);
        // Each piece is filleted on its own until now, so only this joined road can
        // show a corner no fillet rounded. One rule for a road: continuing at an
        // end bridges every corner, this piece onto its predecessor included.
        return d.Done.Count > 0 ? RoadCurves.Fillet(ResampleFine(all), minTurnDegrees: 10) : all;
    }

    /// <summary>The 2.5-metre stations the joined road is filleted at.</summary>
    private static List<Vector2> ResampleFine(List<Vector2> p) => RoadCurves.Resample(p, 2.5f);

    private static void AppendJoined(List<Vector2> into, List<Vector2> piece)
    {
        // Points within a millimetre of the last one kept (squared distance 1e-6) are dropped, so
        // the seam between pieces adds no zero-length segment.
        foreach (var p in piece)
            if (into.Count == 0 || Vector2.DistanceSquared(into[^1], p) > 1e-6f)
                into.Add(p);
    }

    /// <summary>Resamples the path to five-metre stations and works out the plan.</summary>
    public static RoadPlan Plan(
        IReadOnlyList<Vector2> path, uint kind,
        SnapResult? start, SnapResult? end, RoadStore roads, float width = 10f)
    {
        var stations = RoadCurves.Resample(path, 5f);
        // Both limits apply: a 12-unit path resamples at 5 metres to stations 0, 5, 10 and the end
        // and passes, while a 9-unit path fails on length even though it has three stations.
        if (stations.Count < 3 || RoadCurves.Length(path) < 10f)
            return new RoadPlan(stations, kind, -1, false, null, null, new Dictionary<int, float>(),
                false, float.PositiveInfinity,
                "Too short: a road needs at least 10 units", width);

        var pins = new Dictionary<int, float>();
        Vector2? startDir = null, endDir = null;
        int extendRoad = -1;
        bool extendAtStart = false, closes = false;

        if (start is { } s)
        {
            // A snapped end replaces the resampled station, so the road meets the exit or road end
            // exactly.
            stations[0] = s.Point;
            if (s.Kind == SnapKind.Structure && s.Structure is { } a)
            {
                startDir = a.Direction;
                // A structure exit fixes the start height at the structure's level, and the road
                // leaves along its facing.
                pins[0] = a.Position.Y;
            }
            else if (s.Kind == SnapKind.RoadEnd)
            {
                extendRoad = s.Road;
                extendAtStart = s.AtStart;
            }
        }
        if (end is { } e)
        {
            stations[^1] = e.Point;
            if (e.Kind == SnapKind.Structure && e.Structure is { } a)
            {
                // The end arrives into the exit, so it runs opposite to the structure's facing.
                endDir = -a.Direction;
                pins[stations.Count - 1] = a.Position.Y;
            }
            else if (e.Kind == SnapKind.RoadEnd)
            {
                // Starting on one end of a road and finishing on its other end closes that road
                // into a loop.
                if (extendRoad == e.Road && extendRoad >= 0 && e.AtStart != extendAtStart)
                    closes = true;
                else if (extendRoad < 0)
                {
                    // Only a new road ending on a road end is turned round, so the existing road
                    // is extended from its end. The pins and the end directions flip with it: a
                    // pin at station 0 of 7 moves to station 6, and each direction is negated and
                    // swapped.
                    stations.Reverse();
                    var reversed = new Dictionary<int, float>();
                    foreach (var (i, hh) in pins) reversed[stations.Count - 1 - i] = hh;
                    pins = reversed;
                    (startDir, endDir) = (endDir is { } d ? -d : null, startDir is { } f ? -f : null);
                    extendRoad = e.Road;
                    extendAtStart = e.AtStart;
                }
            }
        }

        // An extension keeps the width of the road it continues, whatever width was asked for.
        if (extendRoad >= 0 && roads.Count > extendRoad) width = RoadBuilder.WidthOf(roads[extendRoad]);

        float radius = RoadCurves.MinRadius(stations);
        // At width 10 the floor is 10/2 + 1 = 6, the FoldRadius; at width 14 it is 8.
        float need = FoldRadiusFor(width);
        string? problem = radius < need
            ? $"Bend too tight ({radius:0} units; {need:0} at least for a road {width:0} wide): "
            + "the road would fold over itself"
            : null;

        // Joining an existing road starts exactly on its end node; a road that
        // closes on itself ends exactly on the other end of the same road.
        if (extendRoad >= 0 && roads.Count > extendRoad)
        {
            // This snap comes after the bend check, so the tightness is measured on the snapped
            // stations.
            var anchor = roads[extendRoad].Points[extendAtStart ? 0 : ^1].Centre;
            stations[0] = anchor;
        }
        if (closes) stations[^1] = roads[extendRoad].Points[extendAtStart ? ^1 : 0].Centre;

        return new RoadPlan(stations, kind, extendRoad, extendAtStart,
                            startDir, endDir, pins, closes, radius, problem, width);
    }

    /// <summary>
    /// Commits a plan: terrain it first, then record it as one undo step. Does not
    /// touch selection or the embed; the editor does that with the result.
    /// </summary>
    /// <param name="conform">Whether the ground is cut and filled to the grade first.</param>
    public static (RoadCommand Command, RoadTerrain.Result? Terrain)?
        Commit(IMapDocument doc, RoadStore roads, RoadPlan plan, bool conform,
               RoadGrade.Settings? grade = null, RoadTerrain.Settings? shoulder = null,
               string? name = null)
    {
        // A plan with a problem or under three stations commits nothing and returns null, leaving
        // the document untouched.
        if (plan.Problem is not null || plan.Centres.Count < 3) return null;
        var c = plan.Centres;
        var pins = AllPins(doc, plan);
        // A single recorder collects the terrain cut and the surface update, so one undo step
        // restores both.
        var rec = new HeightRecorder(doc);
        RoadTerrain.Result? cut = null;
        if (conform)
        {
            // The grade profile runs before the road is built, so the pinned heights shape the
            // ground it sits on.
            var ground = RoadGrade.Profile(c, p => RoadTerrain.Ground(doc, p.X, p.Y), grade, pins);
            cut = RoadTerrain.Conform(doc, rec, c, ground, Widened(shoulder, plan.Width));
        }

        RoadOp op;
        if (plan.ExtendRoad >= 0)
        {
            var before = roads[plan.ExtendRoad];
            // The first centre is the existing end node, so it is skipped to keep the node from
            // appearing twice.
            var after = RoadBuilder.Extend(before, plan.ExtendAtStart, [.. c.Skip(1)], plan.EndDir);
            op = new RoadOp.Replace(plan.ExtendRoad, before, after);
        }
        else
        {
            op = new RoadOp.Insert(roads.Count,
                RoadBuilder.Build(c, plan.Kind, plan.StartDir, plan.EndDir, plan.Closes, plan.Width));
        }

        // The old road goes in as the previous surface, and the road being replaced is left out of
        // the others, so its old surface is not kept.
        RoadSurface.Update(doc, rec, plan.ExtendRoad >= 0 ? roads[plan.ExtendRoad] : null,
                           op is RoadOp.Replace r ? r.After : ((RoadOp.Insert)op).Road,
                           plan.ExtendRoad < 0 ? roads.Roads
                               : roads.Roads.Where((_, i) => i != plan.ExtendRoad));
        // Apply runs last, after every terrain tile has been recorded.
        var cmd = new RoadCommand(name ?? (plan.ExtendRoad >= 0 ? "Extend road" : "Road"),
                                  roads, [op], rec.Tiles()).Apply();
        return (cmd, cut);
    }

    /// <summary>The shoulder settings with the flat band widened for a road this wide.</summary>
    public static RoadTerrain.Settings Widened(RoadTerrain.Settings? shoulder, float width)
    {
        shoulder ??= new RoadTerrain.Settings(8f, 14f);
        // The flat band grows by half the extra width on each side: a 14-wide road with the
        // default of 8 gets a flat band of 10.
        return shoulder with { Flat = shoulder.Flat + (width - 10f) / 2 };
    }

    /// <summary>
    /// Every height pin of the plan, plus the ground height at the start of a road
    /// that extends another, and at the end of a road that closes on itself.
    /// </summary>
    public static Dictionary<int, float> AllPins(IMapDocument doc, RoadPlan plan)
    {
        var c = plan.Centres;
        var pins = new Dictionary<int, float>(plan.Pins);
        // Pins from the plan win; an extension is pinned to the ground under the shared node so
        // the join does not step.
        if (plan.ExtendRoad >= 0 && !pins.ContainsKey(0))
            pins[0] = RoadTerrain.Ground(doc, c[0].X, c[0].Y);
        // A closing road pins its last station the same way, so both ends of the loop meet at
        // ground height.
        if (plan.Closes && !pins.ContainsKey(c.Count - 1))
            pins[c.Count - 1] = RoadTerrain.Ground(doc, c[^1].X, c[^1].Y);
        return pins;
    }
}
