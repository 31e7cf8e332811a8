using System.Numerics;

namespace I76.Game.Sim;

/// <summary>Conversions between sim space and Godot space: Z is negated on the way in and out.</summary>
public static class Coords
{
    /// <summary>
    /// Negating Z flips handedness, so applying the conversion twice gives back the original
    /// vector.
    /// </summary>
    public static Godot.Vector3 ToGodot(this Vector3 v) => new(v.X, v.Y, -v.Z);
    public static Godot.Vector3 ToGodot(double x, double y, double z) => new((float)x, (float)y, (float)-z);
    public static Vector3 ToGame(this Godot.Vector3 v) => new(v.X, v.Y, -v.Z);

    /// <summary>A 3x3 rotation stored as nine floats, mirrored in Z on both sides and handed
    /// to the Basis constructor as columns.</summary>
    public static Godot.Basis ToGodot(float[] r)
    {
        // r is read column-major, with element (i, j) at j*3+i, while the Affine overload below
        // reads row-major.
        float M(int i, int j) => r[j * 3 + i] * (i == 2 ? -1 : 1) * (j == 2 ? -1 : 1);
        // Flipping the sign of row 2 and column 2 is the same as S*R*S with S = diag(1,1,-1),
        // which keeps a rotation a rotation after the Z mirror.
        return new Godot.Basis(
            new Godot.Vector3(M(0, 0), M(1, 0), M(2, 0)),
            new Godot.Vector3(M(0, 1), M(1, 1), M(2, 1)),
            new Godot.Vector3(M(0, 2), M(1, 2), M(2, 2)));
    }

    /// <summary>An affine placement: rotation mirrored in Z on both sides, translation converted.</summary>
    public static Godot.Transform3D ToGodot(I76.Formats.Assembly.Affine a)
    {
        // Row-major here, with a.R[i*3+j] as row i, column j, and the same Z mirror applied on
        // both sides.
        float M(int i, int j) => a.R[i * 3 + j] * (i == 2 ? -1 : 1) * (j == 2 ? -1 : 1);
        return new Godot.Transform3D(
            new Godot.Basis(
                new Godot.Vector3(M(0, 0), M(1, 0), M(2, 0)),
                new Godot.Vector3(M(0, 1), M(1, 1), M(2, 1)),
                new Godot.Vector3(M(0, 2), M(1, 2), M(2, 2))),
            ToGodot(a.T));
    }

    /// <summary>A rotation and a position combined into one transform.</summary>
    public static Godot.Transform3D ToGodot(float[] rotation, Vector3 position) => new(ToGodot(rotation), ToGodot(position));
}
