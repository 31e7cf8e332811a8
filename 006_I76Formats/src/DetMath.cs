/*
 * Computes sine, cosine, atan2, natural log and exponentials from basic double arithmetic,
 * truncated series and bit manipulation, so results rest on IEEE arithmetic rather than the
 * platform math library. Each function first reduces its argument to a small range by a multiple
 * of π/2 or ln 2. It then evaluates a fixed series by Horner's rule and undoes the reduction. The
 * float overloads widen to double, compute, and round once at the end.
 */
namespace I76.Formats;

/// <summary>
/// Sine, cosine and atan2 whose rounding is the same on every machine.
/// .NET implements Math.Sin natively, but it genuinely differs across builds and platforms,
/// and a replay has to agree with itself.
/// </summary>
public static class DetMath
{
    public const double Pi = 3.141592653589793;
    /// <summary>
    /// π/2 and ln 2 are each split into a high and a low part, so subtracting q times the constant
    /// loses little precision even for large q.
    /// </summary>
    private const double HalfPiHi = 1.5707963267341256, HalfPiLo = 6.077100506506192e-11, Ln2Hi = 0.6931471803691238, Ln2Lo = 1.9082149292705877e-10;

    public static (double s, double c) SinCos(double x) {
        // q is x over π/2 rounded to the nearest integer, leaving r within about ±π/4; for x = π,
        // q is 2 and r is near 0.
        double q = Math.Round(x * 0.63661977236758134308);
        double r = x - q * HalfPiHi - q * HalfPiLo;
        double r2 = r * r;
        double s = r * (1 + r2 * (-1.0 / 6
               + r2 * (1.0 / 120
               + r2 * (-1.0 / 5040
               + r2 * (1.0 / 362880
               + r2 * (-1.0 / 39916800
               + r2 * (1.0 / 6227020800.0
               + r2 * (-1.0 / 1307674368000.0
               + r2 * (1.0 / 355687428096000.0)))))))));
        double c = 1 + r2 * (-1.0 / 2
               + r2 * (1.0 / 24
               + r2 * (-1.0 / 720
               + r2 * (1.0 / 40320
               + r2 * (-1.0 / 3628800
               + r2 * (1.0 / 479001600
               + r2 * (-1.0 / 87178291200.0
               + r2 * (1.0 / 20922789888000.0))))))));
        // The quadrant q mod 4 picks and negates the pair: for x = π, case 2 returns (-0, -1). The
        // mask also gives the right quadrant for negative q.
        switch ((long)q & 3) {
            case 0: return (s, c);
            case 1: return (c, -s);
            case 2: return (-s, -c);
            default: return (-c, s);
        }
    }
    public static double Sin(double x) => SinCos(x).s;
    public static double Cos(double x) => SinCos(x).c;

    public static double Atan2(double y, double x) {
        // Both zero gives 0 instead of dividing 0 by 0.
        if (x == 0 && y == 0) return 0;
        double a = Math.Abs(x), b = Math.Abs(y);
        bool swap = b > a;
        // t is the smaller magnitude over the larger, so it lies in [0, 1].
        double t = swap ? a / b : b / a;
        // Above tan(π/8) the identity atan t = π/4 + atan((t−1)/(t+1)) shrinks the argument; for x
        // = y = 1, t is 1 and the result is π/4.
        double r = t > 0.41421356237309503 ? 0.7853981633974483 + AtanSmall((t - 1) / (t + 1)) : AtanSmall(t);
        if (swap) r = 1.5707963267948966 - r;
        // The swap and the signs of x and y then reflect the first-octant angle back to the right
        // quadrant.
        if (x < 0) r = Pi - r;
        return y < 0 ? -r : r;
    }
    // |u| <= tan(pi/8).
    private static double AtanSmall(double u) {
        double u2 = u * u, s = 0;
        // Horner evaluation of the alternating series 1 − u²/3 + u⁴/5 − … over 22 terms,
        // multiplied by u on return.
        for (int k = 21; k >= 0; k--) s = (k % 2 == 0 ? 1d : -1d) / (2 * k + 1) + u2 * s;
        return u * s;
    }

    /// <summary>Logarithm and exponentials for the sin(x^p) curve warp: one transcendental per run.</summary>
    public static double Log(double x) {
        if (x <= 0) return double.NegativeInfinity;
        // Subnormals are first scaled up into the normal range, and the log of that scale is
        // subtracted.
        if (x < 2.2250738585072014e-308) return Log(x * 4.503599627370496e15) - 36.04365338911715;
        long bits = BitConverter.DoubleToInt64Bits(x);
        // k is the unbiased binary exponent and m keeps x's significand with the exponent of 1.0,
        // so x = m·2^k with m in [1, 2).
        int k = (int)((bits >> 52) & 2047) - 1023;
        double m = BitConverter.Int64BitsToDouble((bits & 4503599627370495L) | 4607182418800017408L);
        // Halving m above √2 centres it on 1, keeping |t| below about 0.172 for the series.
        if (m > 1.4142135623730951) { m *= 0.5; k++; }
        double t = (m - 1) / (m + 1), t2 = t * t, s = 0;
        // s sums t^(2i)/(2i+1), so 2·t·s is ln((1+t)/(1−t)), which equals ln m.
        for (int i = 13; i >= 0; i--) s = 1.0 / (2 * i + 1) + t2 * s;
        return k * Ln2Hi + (k * Ln2Lo + 2 * t * s);
    }

    public static double Exp(double x) {
        if (x > 709) return double.PositiveInfinity;
        if (x < -745) return 0;
        // k = round(x / ln 2), so x = k·ln 2 + r and the result is e^r scaled by 2^k.
        double k = Math.Round(x / 0.69314718055994530942);
        double r = x - k * Ln2Hi - k * Ln2Lo;  // |r| <= 0.347
        double s = 1;
        // Horner form of the Taylor series to degree 16: each step folds 1 + r·s/i.
        for (int i = 16; i >= 1; i--) s = 1 + r * s / i;
        return Math.ScaleB(s, (int)k);
    }

    /// <summary>Exponential of a single-precision argument, with a single-precision result.</summary>
    public static float ExpF(float x) {
        if (x > 88.8f) return float.PositiveInfinity;
        if (x < -104f) return 0;
        // Same reduction as Exp, with a degree-8 series evaluated in double and rounded to float
        // once.
        double k = Math.Round(x * 1.4426950408889634074), r = x - k * Ln2Hi - k * Ln2Lo;
        return (float)Math.ScaleB(1 + r * (1 + r * (0.5 + r * (1.0 / 6
             + r * (1.0 / 24 + r * (1.0 / 120 + r * (1.0 / 720 + r * (1.0 / 5040 + r * (1.0 / 40320)))))))), (int)k);
    }

    /// <summary>
    /// Any base at or below zero gives 0 whatever p is, so Pow(0, 0) is 0.
    /// </summary>
    public static double Pow(double x, double p) => x <= 0 ? 0 : Exp(p * Log(x));

    public static float Sin(float x) => (float)Sin((double)x);
    public static float Cos(float x) => (float)Cos((double)x);
    public static float Atan2(float y, float x) => (float)Atan2((double)y, (double)x);
    public static float Pow(float x, float p) => (float)Pow((double)x, (double)p);
}
