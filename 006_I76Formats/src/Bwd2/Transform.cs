using static System.Math;

namespace I76.Formats.Bwd2;

/// <summary>A rigid transform: a 3x3 rotation (the front/up/left rows) followed by a translation.</summary>
public sealed record Transform(float[] Rotation, float[] Translation)
{
    /// <summary>True when the rotation rows are orthonormal within <paramref name="tol"/>.</summary>
    public bool Orthonormal(double tol = 1e-3) => MathUtil.Orthonormal(Rotation, tol);

    /// <summary>True when every rotation entry is exactly zero (a detached or unset node).</summary>
    public bool IsZero => Rotation.All(x => x == 0);
}
