using System.Numerics;

namespace I76.Editor.Intersections;

/// <summary>
/// How the stock junction pieces sit at a crossing.
/// </summary>
public static class JunctionRules
{
    public const float RightAngleTolerance = 15f;
    public const float ForkTolerance = 10f;

    /// <summary>
    /// The shape the stem suggests, and the through-road direction turned
    /// toward the stem. Null when no piece fits the angle.
    /// </summary>
    public static (PieceShape Shape, Vector2 Out)? Classify(Vector2 through, Vector2 stemOut)
    {
        through = Vector2.Normalize(through);
        stemOut = Vector2.Normalize(stemOut);
        float cos = Vector2.Dot(through, stemOut);
        // The through-road is turned to point the way the stem heads along it.
        Vector2 along = cos >= 0 ? through : -through;
        // The absolute cosine folds both senses of the road together, so the angle runs 0 to 90;
        // the clamp keeps rounding above 1 out of Acos.
        float offAxis = MathF.Acos(Math.Clamp(MathF.Abs(cos), 0f, 1f)) * 180f / MathF.PI;

        // Past seventy-five degrees off the through-road the stem leaves square to it.
        if (offAxis >= 90 - RightAngleTolerance)
            return (PieceShape.T, along);
        // Only a stem near 40.9 degrees off the road fits a fork, give or take ForkTolerance, so
        // 30.9 to 50.9 degrees.
        if (Math.Abs(offAxis - 40.9f) <= ForkTolerance)
        {
            // A negative cross product puts the stem clockwise of the through-road, which is a
            // fork to the right.
            bool right = along.X * stemOut.Y - along.Y * stemOut.X < 0f;
            return (right ? PieceShape.ForkRight : PieceShape.ForkLeft, along);
        }
        return null;
    }

    /// <summary>Whether a crossing is a plain X rather than a corner.</summary>
    public static bool CrossingIsSquare(Vector2 a, Vector2 b)
    {
        a = Vector2.Normalize(a);
        b = Vector2.Normalize(b);
        // A plain X needs the roads within 15 degrees of square: |cos| at most cos 75 degrees,
        // about 0.259.
        return MathF.Abs(Vector2.Dot(a, b)) <= MathF.Cos((90 - RightAngleTolerance) * MathF.PI / 180f);
    }

    /// <summary>The yaw that lays <paramref name="through"/> along <c>+Y</c> at the piece's origin.</summary>
    public static PiecePose Fit(PieceDef def, Vector2 anchor, Vector2 through, Vector2? stemOut = null)
    {
        through = Vector2.Normalize(through);
        // At a T the sense of the through-road follows the side the stem leaves on.
        if (def.Shape is PieceShape.T && stemOut is { } o)
        {
            // The road is flipped when the stem leaves on the other side of it, so one yaw always
            // puts the stem on the same side of the piece.
            bool flip = through.Y * o.X - through.X * o.Y < 0f;
            if (flip) through = -through;
        }
        // Atan2(X, Y) measures the yaw from +Y, so a road along +X gives a yaw of pi/2.
        return PiecePose.Anchored(anchor, def.Origin, MathF.Atan2(through.X, through.Y));
    }

    /// <summary>A piece's arms in world space, at the given pose.</summary>
    public static (Vector2 P, Vector2 Out)[] WorldArms(PieceDef def, PiecePose pose)
        => def.Arms.Select(pose.World).ToArray();

    /// <summary>
    /// A pose, turned by quarter turns from <paramref name="yaw"/>, whose arms point
    /// down <paramref name="outs"/>; null when none fits. The count must match.
    /// </summary>
    public static PiecePose? FitArms(PieceDef def, Vector2 centre, float yaw,
        IReadOnlyList<Vector2> outs)
    {
        for (int quarter = 0; quarter < 4; quarter++)
        {
            PiecePose p = PiecePose.Anchored(centre, def.Origin, yaw + quarter * MathF.PI / 2f);
            var arms = WorldArms(def, p);
            // Every out direction needs an arm within about 14 degrees of it, since a dot of 0.97
            // is about cos 14 degrees.
            if (arms.Length == outs.Count
                && outs.All(o => arms.Any(a => Vector2.Dot(a.Out, o) > 0.97f)))
                return p;
        }
        return null;
    }
}
