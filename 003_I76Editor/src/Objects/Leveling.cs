using System.Numerics;

namespace I76.Editor.Objects;

/// <summary>
/// Levels the ground under a footprint, as one undo step. The stamps run along the longer axis of the footprint.
/// </summary>
public static class Leveling
{
    /// <summary>
    /// Widens the smoothed zone past the flat one so the slope down to the old ground has its own length instead of
    /// starting at the edge of the object.
    /// </summary>
    public const float Skirt = 14;

    /// <summary>
    /// A plateau under the footprint and a smooth fall away, joined as one undo step.
    /// Everything is levelled to one height: the given one, or else the mean ground height at the corners and centre.
    /// </summary>
    public static StrokeCommand Flatten(IMapDocument doc, Footprint f, Func<float, float, float> ground, float? height = null)
    {
        // Five samples: four corners plus the centre.
        var corners = f.Corners().Append(f.Centre).ToArray();
        var c = height ?? corners.Average(p => ground(p.X, p.Y));

        var s = f.HalfSize;
        // Ties go to the Z axis; in a square both axes give the same result.
        var longAxis = s.Y >= s.X;
        var lo = MathF.Min(s.X, s.Y);
        var hi = MathF.Max(s.X, s.Y);
        var along = longAxis ? f.AxisZ : f.AxisX;
        // For a 3 by 10 footprint the half-sizes are 1.5 and 5, so cross is 3.5.
        var cross = lo + 2f; // two metres past the short half-size

        var points = new List<Vector2>();
        // A near-square footprint takes one stamp at its centre; a longer one a row of stamps along its long axis.
        if (hi - lo < 1f) points.Add(f.Centre);
        else
        {
            // Stamps are spaced at no more than 0.8 of cross so their discs overlap; for
            // half-sizes 5 and 1.5 with cross 3.5, n = ceil(10/2.8) = 4.
            var n = Math.Max(1, (int)MathF.Ceiling(hi * 2 / (cross * 0.8f)));
            // The row spans the long half-size minus the short one at each end, so the end stamps,
            // of radius at least cross, still cover the box ends.
            for (var k = 0; k <= n; k++) points.Add(f.Centre + along * (-(hi - lo) + 2 * (hi - lo) * k / n));
        }

        // For lo 1.5 and cross 3.5, the raw radius is 4.1 and is clamped up to 5.
        var radius = Math.Clamp(cross + lo * 0.4f, 5f, 400f);

        var skirt = new BrushStroke(doc, new BrushSettings
        {
            Kind = BrushKind.Level, Falloff = Falloff.Smooth,
            Radius = Math.Clamp(radius + Skirt, 5f, 400f),
            Strength = 1, TargetHeight = c,
        });
        // Dividing by 5 suggests a grid of 5 m cells; the weak 0.05 stamps only ease the ground
        // over the wider skirt.
        foreach (var p in points) skirt.Stamp(p.X / 5d, p.Y / 5d, 0.05);

        var plateau = new BrushStroke(doc, new BrushSettings { Kind = BrushKind.Level, Falloff = Falloff.Plateau, Radius = radius, Strength = 1, TargetHeight = c });
        // The plateau runs after the skirt so its full-strength result is the final height under
        // the object.
        foreach (var p in points) plateau.Stamp(p.X / 5d, p.Y / 5d, 1);

        return Join("Level ground", skirt.End(), plateau.End());
    }

    /// <summary>
    /// Joins strokes over the same document into one undo step. Strokes may share tiles; per offset, the earliest
    /// before-value and the latest after-value are kept.
    /// </summary>
    public static StrokeCommand? Join(string name, params StrokeCommand?[] strokes)
    {
        var merged = new Dictionary<int, TileDelta>();
        foreach (var s in strokes)
        {
            // A null stroke, possibly one that changed nothing, is skipped.
            if (s == null) continue;
            foreach (var (index, delta) in s.Tiles)
            {
                if (!merged.TryGetValue(index, out var earlier))
                {
                    // The first delta for a tile is kept as it is.
                    merged[index] = delta;
                    continue;
                }
                // Merge per offset, then write back sorted by offset.
                var map = new Dictionary<int, (ushort Before, ushort After)>();
                // The earlier entries go in first, so their before-values win whenever an offset
                // repeats.
                for (var i = 0; i < earlier.Offsets.Length; i++) map[earlier.Offsets[i]] = (earlier.Before[i], earlier.After[i]);
                for (var i = 0; i < delta.Offsets.Length; i++)
                    map[delta.Offsets[i]] = map.TryGetValue(delta.Offsets[i], out var prior)
                        ? (prior.Before, delta.After[i]) : (delta.Before[i], delta.After[i]);
                var offs = map.Keys.OrderBy(k => k).ToArray();
                merged[index] = new TileDelta(
                    offs,
                    offs.Select(o => map[o].Before).ToArray(),
                    offs.Select(o => map[o].After).ToArray());
            }
        }
        // No tiles changed leaves no command, and the caller must allow for null.
        return merged.Count == 0 ? null : new StrokeCommand(name, merged);
    }
}
