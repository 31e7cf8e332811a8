using System.Numerics;
using I76.Editor.Roads;

namespace I76.Editor.Geo;

/// <summary>A road the import will lay: 5 m stations in grid metres (x east, y north, from the
/// grid's corner) and what OpenStreetMap says of it.</summary>
public sealed record PlannedRoad(List<Vector2> Centres, uint Kind, string Highway, long WayId, int Rank,
    bool Bridge, bool Tunnel, bool Closed)
{
    public bool Structure => Bridge || Tunnel;
}

/// <summary>What the import made of the ways it was given.</summary>
public sealed class RoadImportStats
{
    public int Ways, Kept, Skipped, Outside, Cut, Short, Roads;
}

public static class RoadImport
{
    /// <summary>The ways taken by default, the most important first; the rank is the place in this list.</summary>
    public static readonly string[] MainHighways =
        ["motorway", "trunk", "primary", "secondary", "tertiary", "unclassified", "track"];

    /// <summary>What <c>--roads all</c> adds.</summary>
    public static readonly string[] MinorHighways = ["residential", "living_street", "service"];

    /// <summary>Surfaces that make a road dirt whatever its class.</summary>
    public static readonly HashSet<string> Unpaved = new(StringComparer.OrdinalIgnoreCase)
    {
        "unpaved", "gravel", "fine_gravel", "dirt", "earth", "ground", "grass", "sand", "mud", "compacted", "pebblestone",
    };

    /// <summary>Surfaces that make an unclassified road or a track asphalt.</summary>
    public static readonly HashSet<string> Paved = new(StringComparer.OrdinalIgnoreCase)
    {
        "paved", "asphalt", "concrete", "paving_stones", "sett", "cobblestone",
    };

    /// <summary>Keep roads this far inside the map's edge, so their shoulders stay on it.</summary>
    public const float EdgeMargin = 10f;

    /// <summary>
    /// The roads of <paramref name="ways"/> that lie on the grid: wanted highway classes only, cut
    /// where they leave the map, resampled to 5 m, the most important first.
    /// </summary>
    public static List<PlannedRoad> Convert(IReadOnlyList<OsmWay> ways, GeoGrid grid, bool allRoads, RoadImportStats stats)
    {
        var roads = new List<PlannedRoad>();
        foreach (var w in ways)
        {
            stats.Ways++;
            var highway = w.Tag("highway");
            var cls = highway.EndsWith("_link") ? highway[..^5] : highway;
            int rank = Array.IndexOf(MainHighways, cls);
            if (rank < 0 && allRoads && Array.IndexOf(MinorHighways, cls) is >= 0 and var minor)
                rank = MainHighways.Length + minor;
            if (rank < 0) { stats.Skipped++; continue; }
            stats.Kept++;

            string surface = w.Tag("surface");
            bool dirt = cls is "unclassified" or "track" ? !Paved.Contains(surface) : Unpaved.Contains(surface);
            bool bridge = w.Tag("bridge") is { Length: > 0 } b && b != "no";
            bool tunnel = w.Tag("tunnel") is { Length: > 0 } t && t != "no";
            bool closed = w.Points.Count > 3 && w.Points[0] == w.Points[^1];

            var path = RoadCurves.Resample(w.Points.Select(p =>
            {
                var (x, z) = grid.ToMap(p.Lat, p.Lon);
                return new Vector2((float)x, (float)z);
            }).ToList(), RoadCurves.Spacing);
            var runs = Inside(path, grid);
            if (runs.Count == 0) { stats.Outside++; continue; }
            if (runs.Count > 1 || runs[0].Count < path.Count) stats.Cut++;
            foreach (var run in runs)
            {
                if (run.Count < RoadCurves.MinPoints || RoadCurves.Length(run) < 10f) { stats.Short++; continue; }
                roads.Add(new PlannedRoad(run, dirt ? (uint)RoadKind.Dirt : (uint)RoadKind.Asphalt, highway, w.Id, rank + 1,
                    bridge, tunnel, closed && run.Count == path.Count));
            }
        }
        stats.Roads += roads.Count;
        return roads.OrderBy(r => r.Rank).ToList();
    }

    /// <summary>The stretches of a path that lie inside the map, less <see cref="EdgeMargin"/>.</summary>
    private static List<List<Vector2>> Inside(List<Vector2> path, GeoGrid grid)
    {
        var runs = new List<List<Vector2>>();
        List<Vector2>? run = null;
        foreach (var p in path)
        {
            bool inside = p.X >= EdgeMargin && p.Y >= EdgeMargin
                && p.X <= grid.Width - EdgeMargin && p.Y <= grid.Height - EdgeMargin;
            if (!inside) { run = null; continue; }
            if (run == null) runs.Add(run = []);
            run.Add(p);
        }
        return runs;
    }
}
