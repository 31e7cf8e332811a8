/*
 * Keeps a position in doubles, shifting it by float Vector3 offsets and converting to and from
 * Vector3.
 */
using System.Numerics;

namespace I76.Sim.Math;

/// <summary>
/// A position kept in doubles.
/// </summary>
public record struct Double3(double X, double Y, double Z)
{
    public static Double3 operator +(Double3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Double3 operator -(Double3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    /// <summary>
    /// Each component is cast to float, so far-off coordinates lose fine precision.
    /// </summary>
    public Vector3 ToVector3() => new((float)X, (float)Y, (float)Z);
    public static Double3 From(Vector3 v) => new(v.X, v.Y, v.Z);
}
