using I76.Formats.Mission.Edit;

namespace I76.Editor.Roads;

/// Whole-road commands and the terrain bookkeeping around them. A dug cutting, a raised
/// embankment or a graded ramp belongs to its road, so deleting or replacing the road
/// gives that work back as well rather than leaving a hole in mid-air.
public static class RoadEditing
{
    /// Replace a road, optionally re-grading it to its centreline first (Send to Terrain).
    /// The road keeps its own centreline: the grade, crown and shoulders fit it, rather
    /// than the other way round.
    public static RoadCommand Replace(IMapDocument? doc, RoadStore roads, int index, RoadEdit after,
        int from, int to, bool conform, RoadGrade.Settings? grade = null, RoadTerrain.Settings? shoulder = null,
        string name = "Edit road")
    {
        var heights = new HeightRecorder(doc);
        if (conform)
        {
            // The range is clamped to the road's points, and to is kept no earlier than from.
            from = Math.Clamp(from, 0, after.Points.Count - 1);
            to = Math.Clamp(to, from, after.Points.Count - 1);
            var centres = after.Points.Skip(from).Take(to - from + 1).Select(p => p.Centre).ToList();
            // One point has no slope to grade, so the terrain is left alone.
            if (centres.Count >= 2)
            {
                // The ends carry the agreement with the roads they link to. Grading a
                // whole route has to keep them, or every edit would desynchronise both.
                var pins = new Dictionary<int, float> { [0] = RoadTerrain.Ground(doc, centres[0].X, centres[0].Y), [centres.Count - 1] = RoadTerrain.Ground(doc, centres[^1].X, centres[^1].Y) };
                var profile = RoadGrade.Profile(centres, p => RoadTerrain.Ground(doc, p.X, p.Y), grade, pins);
                RoadTerrain.Conform(doc, heights, centres, profile, RoadPlanner.Widened(shoulder, RoadBuilder.WidthOf(after)));
            }
        }
        // The other roads are passed so terrain shared with them is not given back when this
        // road's old work is removed.
        RoadSurface.Update(doc, heights, roads[index], after, Others(roads, index));
        // The recorded height tiles travel with the command so undo restores the ground along with
        // the road.
        return new RoadCommand(name, roads, [new RoadOp.Replace(index, roads[index], after)], heights.Tiles()).Apply();
    }

    /// Every road but the one at <paramref name="index"/>.
    static IEnumerable<RoadEdit> Others(RoadStore roads, int index) => roads.Roads.Where((_, i) => i != index);

    /// <summary>
    /// Passing null as the new road gives back all of the removed road's terrain work; with no
    /// document only the road list changes.
    /// </summary>
    public static RoadCommand Bulldoze(IMapDocument? doc, RoadStore roads, int index)
    {
        Dictionary<int, TileDelta>? tiles = null;
        if (doc != null)
        {
            var heights = new HeightRecorder(doc);
            RoadSurface.Update(doc, heights, roads[index], null, Others(roads, index));
            tiles = heights.Tiles();
        }
        return new RoadCommand("Bulldoze road", roads, [new RoadOp.Remove(index, roads[index])], tiles).Apply();
    }

    public static RoadCommand Retype(IMapDocument? doc, RoadStore roads, int index, uint kind, float? width = null)
    {
        var after = RoadOps.Retype(roads[index], kind, width);
        Dictionary<int, TileDelta>? tiles = null;
        if (doc != null)
        {
            var heights = new HeightRecorder(doc);
            RoadSurface.Update(doc, heights, roads[index], after, Others(roads, index));
            tiles = heights.Tiles();
        }
        return new RoadCommand($"Change road type", roads, [new RoadOp.Replace(index, roads[index], after)], tiles).Apply();
    }

    /// <summary>
    /// Returns null when the road cannot be split at that point, and no command is made. The second
    /// part is inserted right after the first so the order of roads stays intact.
    /// </summary>
    public static RoadCommand? Split(RoadStore roads, int index, int point)
    {
        var parts = RoadOps.Split(roads[index], point);
        return parts is { } p
            ? new RoadCommand("Split road", roads,
                [new RoadOp.Replace(index, roads[index], p.Item1), new RoadOp.Insert(index + 1, p.Item2)], null).Apply()
            : null;
    }
}
