/*
 * Checks whether the first nine entries of a list, read row-major as a 3x3 matrix, have
 * unit-length, mutually orthogonal rows within a tolerance, summing in double.
 */
namespace I76.Formats;

public static class MathUtil
{
    /// <summary>Whether every row of a 3x3 carries unit length and the rows are orthogonal; a rotation must.</summary>
    public static bool Orthonormal(IReadOnlyList<float> m, double tol = 1e-3)
    {
        for (int r = 0; r < 3; r++)
        {
            double len = 0;
            for (int c = 0; c < 3; c++) len += (double)m[r * 3 + c] * m[r * 3 + c];
            // The identity passes; the identity scaled by 2 fails here, each row having length 2.
            if (Math.Abs(Math.Sqrt(len) - 1) > tol) return false;
        }
        for (int a = 0; a < 3; a++) for (int b = a + 1; b < 3; b++)
        {
            double d = 0;
            for (int c = 0; c < 3; c++) d += (double)m[a * 3 + c] * m[b * 3 + c];
            if (Math.Abs(d) > tol) return false;
        }
        return true;
    }
}
