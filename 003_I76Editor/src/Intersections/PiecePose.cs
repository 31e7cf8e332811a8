using System.Numerics;

namespace I76.Editor.Intersections;

/// <summary>
/// A piece resolved into a level: a world origin plus a CLOCKWISE yaw (radians, 0 = local +Z points to
/// world north, increasing eastwards).
/// </summary>
public readonly record struct PiecePose(Vector2 Origin, float Yaw)
{
    /// <summary>World unit vector along the road's own length — local Z.</summary>
    public Vector2 Ez => new(MathF.Sin(Yaw), MathF.Cos(Yaw));

    /// <summary>World unit vector across it — local X.</summary>
    public Vector2 Ex => new(MathF.Cos(Yaw), -MathF.Sin(Yaw));

    /// <summary>Local XZ -> world XZ.</summary>
    public Vector2 ToWorld(Vector2 local) => Origin + Ex * local.X + Ez * local.Y;

    /// <summary>
    /// Rotates without adding Origin, so it is for directions and offsets, not points.
    /// </summary>
    public Vector2 DirToWorld(Vector2 local) => Ex * local.X + Ez * local.Y;

    /// <summary>Local heading -> world heading.</summary>
    public float HeadingToWorld(float local) => local + Yaw;

    /// <summary>The pose that puts the local point `local` at `world`, for the given yaw.</summary>
    public static PiecePose Anchored(Vector2 world, Vector2 local, float yaw)
    {
        // A pose at the zero origin gives the rotated offset of `local` alone. With yaw 0, local
        // (5, 0) and world (100, 100), the origin is (95, 100).
        var triAnchored = new PiecePose(Vector2.Zero, yaw);
        return new PiecePose(world - triAnchored.DirToWorld(local), yaw);
    }

    /// <summary>Where an arm lands in the world, and which way its road points.</summary>
    public (Vector2 P, Vector2 Out) World(Arm a) => (ToWorld(a.Position), DirToWorld(a.Out));

    /// <summary>
    /// Wraps into (-pi, pi]. The loops handle angles several turns out, and pi itself stays pi.
    /// </summary>
    public static float Wrap(float a) { while (a > MathF.PI) a -= 2 * MathF.PI; while (a <= -MathF.PI) a += 2 * MathF.PI; return a; }
}
