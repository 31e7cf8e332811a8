using System.Numerics;

namespace I76.Editor.Roads;

/// <summary>
/// The road defines the ground, not the other way round.
///
/// The game's plan for a route says only where the line runs. The height of the road comes
/// from how fast its height must be allowed to change, measured in rise over run: a highway
/// is graded shallowly enough to be driven at speed, a track much more steeply, and a road
/// that joins two others must meet them.
///
/// Nothing here knows about the game's land data. Heights and a grade are just numbers in
/// metres, so the same rule holds for every vehicle and the test needs no filesystem.
/// </summary>
public static class RoadGrade
{
    /// What a sensible short road is designed to.
    public const float DefaultMaxGrade = 0.10f;   // 10%, ~6 degrees

    /// Yellow on the grade profile: the engine will drive it but it is steep enough to feel.
    public const float YellowFrom = 0.60f;        // of DefaultMaxGrade

    public sealed record Settings(float MaxGrade = DefaultMaxGrade, float SmoothMetres = 30f);

    /// <summary>
    /// Heights that follow the ground but never change faster than they are allowed to.
    ///
    /// Two things matter: smoothing first (so noise cannot make a cliff), then a cap on
    /// the rise per metre between any two adjacent vertices, applied in both directions so the
    /// limit holds whether the ground is rising or falling. Road pieces are slopes between
    /// vertices, so bounding adjacent vertices bounds the whole surface.
    /// </summary>
    /// <remarks>
    /// <paramref name="pins"/> hold the ends where neighbouring roads meet them. Extending a
    /// route must not move either end, or the roads leading into it go somewhere else.
    /// </remarks>
    public static float[] Profile(IReadOnlyList<Vector2> centres, Func<Vector2, float> ground,
        Settings? settings = null, IReadOnlyDictionary<int, float>? pins = null)
    {
        settings ??= new Settings();

        int n = centres.Count;
        var raw = new float[n];
        // Pinned heights replace the ground sample, so the ends enter both smoothing and limiting
        // at their agreed height.
        for (int i = 0; i < n; i++) raw[i] = pins != null && pins.TryGetValue(i, out var h) ? h : ground(centres[i]);
        if (n < 2) return raw;

        var ds = new float[n - 1];
        // Gaps are floored at half a metre so near-duplicate points cannot force an almost flat
        // step or a huge grade.
        for (int i = 0; i < n - 1; i++) ds[i] = MathF.Max(.5f, Vector2.Distance(centres[i], centres[i + 1]));

        // Smooth in metres, so the result does not depend on how finely the centreline is sampled.
        float avg = ds.Average();
        // A [1 2 1]/4 pass spreads like a variance of half a point squared, so passes = 2r^2 gives
        // a spread of about r points. Example: 30 m at 5 m spacing gives r = 3 and 18 passes.
        double radius = settings.SmoothMetres / 2 / avg;
        int passes = (int)Math.Round(2 * radius * radius);

        var s = new float[n];
        for (int pass = 0; pass < passes; pass++)
        {
            for (int i = 0; i < n; i++)
            {
                // Pins are copied through each pass, so smoothing never moves them.
                if (pinned(i)) { s[i] = raw[i]; continue; }
                // Clamping the neighbours at the ends repeats the end height rather than reading
                // outside the array.
                float below = raw[Math.Max(i - 1, 0)];
                float above = raw[Math.Min(i + 1, n - 1)];
                s[i] = (below + 2 * raw[i] + above) / 4;
            }
            (raw, s) = (s, raw);
        }

        Limit(raw, ds, settings.MaxGrade, pinned);
        return raw;

        bool pinned(int i) => pins != null && pins.ContainsKey(i);
    }

    /// <summary>
    /// Cap the rise between adjacent vertices in both directions, without moving the pinned ends.
    ///
    /// Each pass sweeps forward and then backward. Any excess rise is split evenly between
    /// the two adjacent vertices, or given entirely to the free one when the other is pinned.
    /// Returns false when the pins make that impossible or the sweeps do not settle, and the
    /// result is the closest the road can come.
    /// </summary>
    public static bool Limit(float[] h, float[] ds, float maxGrade, Func<int, bool> pinned)
    {
        int n = h.Length;
        // The 4000-pass cap stops the loop when the pins make the limit impossible and the sweeps
        // keep trading excess.
        for (int pass = 0; pass < 4000; pass++)
        {
            bool moved = false;
            for (int k = 0; k < 2; k++)
                for (int j = 0; j < n - 1; j++)
                {
                    // The backward sweep lets a pinned end push a correction down the road as far
                    // as it needs in a single pass.
                    int i = k == 0 ? j : n - 2 - j;
                    float rise = h[i + 1] - h[i];
                    float allowed = maxGrade * ds[i];
                    float excess = MathF.Abs(rise) - allowed;
                    // The small tolerance lets the sweeps settle despite float rounding.
                    if (excess <= .0001f) continue;

                    float sign = MathF.Sign(rise);
                    bool pa = pinned(i), pb = pinned(i + 1);
                    // Both ends stay as pinned, so this step may remain steeper than maxGrade.
                    if (pa && pb) continue;        // both ends agreed with their roads; nothing to give
                    moved = true;
                    if (pa) h[i + 1] -= sign * excess;
                    else if (pb) h[i] += sign * excess;
                    else { h[i] += sign * excess / 2; h[i + 1] -= sign * excess / 2; }
                }
            if (!moved) return true;
        }
        return false;
    }

    /// The rise per unit length between each pair of adjacent vertices.
    public static float[] Grades(IReadOnlyList<Vector2> centres, IReadOnlyList<float> h)
    {
        int n = centres.Count;
        var g = new float[Math.Max(0, n - 1)];
        // Uses the same half-metre floor as Profile, so these grades match what Limit enforced.
        for (int i = 0; i < g.Length; i++) g[i] = (h[i + 1] - h[i]) / Math.Max(.5f, Vector2.Distance(centres[i], centres[i + 1]));
        return g;
    }

    public static float MaxAbs(IReadOnlyList<float> g)
    {
        float m = 0;
        foreach (var v in g) m = Math.Max(m, Math.Abs(v));
        return m;
    }

    /// The grade the ground itself asks for, each segment's magnitude averaged with its
    /// neighbours.
    public static float[] NaturalGrades(IReadOnlyList<Vector2> centres, Func<Vector2, float> ground)
    {
        var g = Grades(centres, centres.Select(ground).ToArray());
        var smooth = new float[g.Length];
        for (int i = 0; i < g.Length; i++)
        {
            float s = 0;
            int c = 0;
            // Each segment is averaged with up to one neighbour on either side; the end segments
            // average only two.
            for (int j = Math.Max(0, i - 1); j <= Math.Min(g.Length - 1, i + 1); j++) { s += Math.Abs(g[j]); c++; }
            smooth[i] = s / c;
        }
        return smooth;
    }

    /// 0 buildable, 1 the grade budget, 2 beyond what the ground can do anyway.
    public static int Band(float grade, float maxGrade)
    {
        // Example: with a 10% limit, grades up to 6% are band 0, up to 10% band 1, and anything
        // steeper band 2.
        if (Math.Abs(grade) <= maxGrade * YellowFrom) return 0;
        if (Math.Abs(grade) <= maxGrade) return 1;
        return 2;
    }
}
