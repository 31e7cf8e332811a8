using System.Numerics;
using System.Runtime.CompilerServices;

namespace I76.Sim.Math;

public static class VecOps
{
    /// <summary>Splits a vector into its part along a direction and the part across it.</summary>
    /// <param name="v">The vector to split.</param>
    /// <param name="n">The direction; need not be of unit length.</param>
    public static (Vector3 Parallel, Vector3 Perpendicular) Split(Vector3 v, Vector3 n)
    {
        // Dividing by n·n lets n be of any nonzero length; a zero n yields NaN.
        float along = Vector3.Dot(v, n) / Vector3.Dot(n, n);
        Vector3 par = n * along;
        return (par, v - par);
    }
}
