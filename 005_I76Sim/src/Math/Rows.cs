using System;
using System.Collections.Generic;
using System.Numerics;

namespace I76.Sim.Math;

/// <summary>
/// A rotation held as three rows: right, up and forward.
/// </summary>
public struct Rows
{
    public Vector3 Right;
    public Vector3 Up;
    public Vector3 Forward;

    public Rows(Vector3 right, Vector3 up, Vector3 forward)
    {
        Right = right;
        Up = up;
        Forward = forward;
    }

    public static readonly Rows Identity = new() { Right = Vector3.UnitX, Up = Vector3.UnitY, Forward = Vector3.UnitZ };

    /// <summary>
    /// Reads nine floats in row order: right, up, forward.
    /// </summary>
    public static Rows FromEngine(IReadOnlyList<float> m) => new(
        new(m[0], m[1], m[2]), new(m[3], m[4], m[5]), new(m[6], m[7], m[8]));

    public float[] ToEngine() =>
        new[] { Right.X, Right.Y, Right.Z, Up.X, Up.Y, Up.Z, Forward.X, Forward.Y, Forward.Z };

    /// <summary>
    /// Each row scales the matching local axis; ToLocal undoes this only when the rows are
    /// orthonormal.
    /// </summary>
    public Vector3 ToWorld(Vector3 v) => Right * v.X + Up * v.Y + Forward * v.Z;
    public Vector3 ToLocal(Vector3 v) => new(Vector3.Dot(Right, v), Vector3.Dot(Up, v), Vector3.Dot(Forward, v));

    // The rows of a expressed through b.
    public static Rows Concat(Rows a, Rows b) => new(b.ToWorld(a.Right), b.ToWorld(a.Up), b.ToWorld(a.Forward));

    /// <summary>
    /// Rotation about the vertical axis by <paramref name="angle"/> radians.
    /// </summary>
    public static Rows AboutY(float angle)
    {
        float s = MathF.Sin(angle), c = MathF.Cos(angle);
        // Turning by a positive angle moves forward from +Z toward +X.
        return new(new(c, 0, -s), Vector3.UnitY, new(s, 0, c));
    }

    public static Rows AboutX(float a) { float s = MathF.Sin(a), c = MathF.Cos(a); return new(Vector3.UnitX, new(0, c, s), new(0, -s, c)); }
    public static Rows AboutZ(float a) { float s = MathF.Sin(a), c = MathF.Cos(a); return new(new(c, s, 0), new(-s, c, 0), Vector3.UnitZ); }

    /// <summary>Roll, then pitch, then yaw.</summary>
    public static Rows Euler(float pitch, float yaw, float roll) =>
        Concat(AboutZ(roll), Concat(AboutX(pitch), AboutY(yaw)));

    /// <summary>
    /// The frame re-derived into an orthonormal basis, keeping the heading and
    /// building the other two rows from it and the up direction.
    /// </summary>
    public Rows Orthonormalized()
    {
        var f = Vector3.Normalize(Forward);
        // Fails when Forward is parallel to Up, because the cross product then has zero length.
        var r = Vector3.Normalize(Vector3.Cross(Up, f));
        var u = Vector3.Cross(f, r);
        return new(r, u, f);
    }
}
