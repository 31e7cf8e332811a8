using System.Numerics;

namespace I76.Editor.Objects;

/// <summary>
/// Whether something can be put somewhere: the conditions under which a placement is refused.
/// </summary>
public static class PlaceRules
{
    /// <summary>Margin passed to the overlap test. Negative, so boxes may overhang each other slightly.</summary>
    public const float Margin = -0.5f;
    /// <summary>Footprints smaller than this are not checked for overlap or for standing on a road.</summary>
    public const float MinSolidArea = 1.5f;

    /// <summary>How uneven the ground under a footprint may be, per category.</summary>
    public static float MaxRelief(ObjectCategory c) => c switch
    {
        ObjectCategory.Buildings => 2f,
        ObjectCategory.Structures => 4f,
        ObjectCategory.Props => 3f,
        ObjectCategory.Fences => 3f,
        ObjectCategory.RoadPieces => 2f,
        ObjectCategory.Markers => 6f,
        ObjectCategory.Roadside or ObjectCategory.Vegetation or ObjectCategory.Waypoints or ObjectCategory.Settings => float.MaxValue,
        _ => float.MaxValue,
    };

    /// <summary>Categories that must not be placed on a road.</summary>
    public static bool AvoidsRoads(ObjectCategory c) => c is ObjectCategory.Buildings or ObjectCategory.Props;

    /// <summary>Largest height difference between the ground at the origin and at the corners, edge midpoints and centre.</summary>
    public static float Relief(Footprint f, Func<float, float, float> ground)
    {
        // Heights are measured against the origin, not the lowest point, so the relief is a
        // one-sided spread around it.
        var here = ground(f.Origin.X, f.Origin.Y);
        // Starts at 0 because only absolute differences are taken.
        float hi = 0;
        var corners = f.Corners();
        foreach (var c in corners) hi = MathF.Max(hi, MathF.Abs(ground(c.X, c.Y) - here));
        for (var i = 0; i < 4; i++)
        {
            // Edges: a slope between corners is invisible to corners alone.
            var a = corners[i]; var b = corners[(i + 1) % 4];
            var mid = (a + b) / 2;
            hi = MathF.Max(hi, MathF.Abs(ground(mid.X, mid.Y) - here));
        }
        var centre = f.Centre;
        hi = MathF.Max(hi, MathF.Abs(ground(centre.X, centre.Y) - here));
        return hi;
    }

    /// <summary>Full check. Existing footprints are read from the project by the caller, so this stays free of it.</summary>
    public static PlaceProblem Check(CatalogueItem item, Footprint f, IEnumerable<Footprint> others,
        Func<float, float, float> ground, Func<float, float, bool> onMap, IReadOnlyList<RoadPolyline>? roads = null)
    {
        // Every corner and the centre must be on the map, not just the centre.
        foreach (var p in f.Corners().Append(f.Centre)) if (!onMap(p.X, p.Y)) return PlaceProblem.OffMap;

        // Other marker kinds skip overlap, slope and road checks and are placed wherever they are
        // on the map.
        if (item.Marker is MarkerKind.None or MarkerKind.Flag)
        {
            // Overlap only counts between footprints that are both large enough.
            if (f.Area >= MinSolidArea)
                foreach (var o in others)
                    if (o.Area >= MinSolidArea && f.Overlaps(o, Margin)) return PlaceProblem.OverlapsObject;

            // Roadside items and vegetation are exempt from the slope check.
            if (item.Category is not (ObjectCategory.Roadside or ObjectCategory.Vegetation)
                && !item.IsTunnel // tunnels are exempt as well
                && Relief(f, ground) > MaxRelief(item.Category)) return PlaceProblem.TooSteep;

            // Road shapes are optional; with no road data, the road test is skipped rather than
            // failed.
            if (roads != null && AvoidsRoads(item.Category) && f.Area >= MinSolidArea && RoadGeometry.FootprintOnRoad(f, roads))
                return PlaceProblem.OnRoad;
        }
        // Checks run in order, and the first failing one is the problem that gets reported.
        return PlaceProblem.None;
    }
}
