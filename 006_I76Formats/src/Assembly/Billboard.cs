using System.Numerics;

namespace I76.Formats.Assembly;

/// <summary>The camera-facing (billboard) rotation: a yaw-only rotation built from the xz part
/// of a forward vector, with the up row fixed to +Y.</summary>
public static class Billboard
{
    /// <summary>The engine rows built from the forward vector's negated x and z, normalised;
    /// a near-zero forward falls back to (0, -1).</summary>
    public static float[] EngineRows(Vector3 forward)
    {
        // The forward vector's x and −z become the 2D direction; y is ignored, so the rotation
        // only yaws.
        float fx = -forward.X, fy = -forward.Z;
        float m = fx * fx + fy * fy;
        // Below 1e-5 squared length (about 0.003 in length), the direction is too unstable, so a
        // fixed facing is used.
        if (m < 1e-5f) { fx = 0f; fy = -1f; }
        else { float inv = 1f / MathF.Sqrt(m); fx *= inv; fy *= inv; }
        // These are engine rows (column-major); Rotation transposes them through FromEngine.
        return new float[]
        {
            fy, 0, -fx,
            0, 1, 0,
            fx, 0, fy,
        };
    }

    /// <summary>The full look rotation in row-vector convention, with no translation.</summary>
    public static Affine Rotation(Vector3 forward) => Affine.FromEngine(EngineRows(forward), Vector3.Zero);
}
