using System.Numerics;

namespace I76.Editor.Intersections;

/// <summary>
/// A connection point ON a piece: where a neighbouring piece's centre line may sit, and the direction of
/// the road leaving it.
/// </summary>
public readonly record struct Arm(Vector2 Position, float Heading)
{
    /// <summary>Unit vector pointing OUT along the road centre line. (sin h, cos h)</summary>
    public Vector2 Out => new(MathF.Sin(Heading), MathF.Cos(Heading));
}
