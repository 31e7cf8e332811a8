using System.Numerics;
using I76.Formats.Bwd2;

namespace I76.Formats.Assembly;

/// <summary>A rigid or uniform-scaled transform in row-vector convention
/// (<c>y = x·R + T</c>), with <c>R</c> stored row-major as nine floats.</summary>
public readonly record struct Affine(float[] R, Vector3 T)
{
    /// <summary>
    /// The flat array is shared by every copy of Identity; writing into its R changes it
    /// everywhere.
    /// </summary>
    public static readonly Affine Identity = new(new[] { 1f, 0, 0, 0, 1, 0, 0, 0, 1 }, Vector3.Zero);

    /// <summary>Builds the transform from a BWD2 transform's rotation and translation.</summary>
    public static Affine From(Transform t) =>
        FromEngine(t.Rotation, new Vector3(t.Translation[0], t.Translation[1], t.Translation[2]));

    /// <summary>Transposes a column-major 3x3 rotation into the row-major <c>R</c> used here.</summary>
    public static Affine FromEngine(IReadOnlyList<float> e, Vector3 t) => new(new[]
    {
        e[0], e[3], e[6],  // engine row 0
        e[1], e[4], e[7],  // engine row 1
        e[2], e[5], e[8],  // engine row 2
    }, t);

    /// <summary>Row-vector product only — no translation, the form invariance/normal checks need.</summary>
    public Vector3 Rotate(Vector3 v) => new(
        R[0] * v.X + R[1] * v.Y + R[2] * v.Z,
        R[3] * v.X + R[4] * v.Y + R[5] * v.Z,
        R[6] * v.X + R[7] * v.Y + R[8] * v.Z);

    /// <summary><c>y = Rotate(x) + T</c>.</summary>
    public Vector3 Apply(Vector3 v) => Rotate(v) + T;

    /// <summary>A uniform scale toward a caller-chosen pivot: the rotation is scaled by <c>s</c> and
    /// the translation becomes <c>p + (T − p)·s</c>.</summary>
    public Affine ScaledAbout(Vector3 p, float s) =>
        new(R.Select(x => x * s).ToArray(), p + (T - p) * s);

    /// <summary>Chains a CHILD (bone local space) under this transform: <c>x·(Cx·R_c+T_c)·R_p + T_p</c>.</summary>
    public Affine Compose(Affine child)
    {
        // R_result = R_parent · R_child in row-major order; the translation is the child's origin
        // pushed through this transform.
        var r = new float[9];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                r[i * 3 + j] = R[i * 3] * child.R[j] + R[i * 3 + 1] * child.R[3 + j] + R[i * 3 + 2] * child.R[6 + j];
        return new Affine(r, Apply(child.T));
    }
}
