using System.Numerics;
using I76.Formats.Mission;

namespace I76.Formats.Assembly;

/// <summary>
/// A road edge in world space. Height is taken from the landscape, both
/// at the stored x/z and at the far x/z.
/// </summary>
public readonly record struct RoadEdge(Vector3 Left, Vector3 Right)
{
    public void Deconstruct(out Vector3 Left, out Vector3 Right)
    {
        Left = this.Left;
        Right = this.Right;
    }
}

public sealed record RoadPiece(uint Kind, RoadEdge[] Points)
{
    public void Deconstruct(out uint Kind, out RoadEdge[] Points)
    {
        Kind = this.Kind;
        Points = this.Points;
    }
}

/// <summary>
/// Road layout. A segment can carry hundreds of points, so it is split into
/// overlapping strips that share their end points (see <see cref="Split"/>).
/// </summary>
public static class Roads
{
    public const float FarDepth = 60f;

    public const float DrawDepth = 450f;

    public static readonly string[] DefaultTextures =
    {
        "r2anr_11.map", "r2anr_21.map", "r2anr_31.map", "r2anr_41.map", "r2anr_51.map",
        "r2anr_61.map", "r2anr_71.map", "r2anr_81.map", "r2anr_91.map", "r2anr_01.map",
        "r2ayr_11.map", "r2ayr_21.map", "r2ayr_31.map", "r2ayr_41.map", "r2ayr_51.map",
        "r2ayr_61.map", "r2ayr_71.map", "r2ayr_81.map", "r2ayr_91.map", "r2ayr_01.map",
        "r2dnr_17.map", "r2dnr_27.map", "r2dnr_37.map", "r2dnr_47.map", "r2dnr_57.map",
        "r2wnr_19.map", "r2wnr_29.map", "r2wnr_39.map", "r2wnr_49.map", "r2wnr_59.map",
    };

    /// <summary>
    /// Per kind (modulo 3), twenty indices into the texture list: ten near, then ten far.
    /// </summary>
    public static readonly int[][] TextureTable =
    {
        new[] { 0, 10, 1, 11, 2, 12, 3, 13, 4, 14, 5, 15, 6, 16, 7, 17, 8, 18, 9, 19 },
        new[] { 20, 21, 22, 23, 24, 20, 21, 22, 23, 24, 20, 21, 22, 23, 24, 20, 21, 22, 23, 24 },
        new[] { 25, 26, 27, 28, 29, 25, 26, 27, 28, 29, 25, 26, 27, 28, 29, 25, 26, 27, 28, 29 },
    };

    /// <summary>
    /// kind % 3 picks one of the three rows; quad % 10 keeps any quad number within the ten near or
    /// ten far slots, so the quads along a strip repeat their textures every ten.
    /// </summary>
    public static int TextureIndex(uint kind, int quad, bool far) =>
        TextureTable[(int)(kind % 3u)][quad % 10 + (far ? 10 : 0)];

    /// <summary>
    /// The default texture names, overridden in order by the words of the mission's
    /// .rtm file when there is one.
    /// </summary>
    public static string[] TextureList(Func<string, byte[]?> read, string missionName)
    {
        // Clone so that overriding names never writes into the shared DefaultTextures array.
        string[] names = (string[])DefaultTextures.Clone();
        byte[]? data = read(missionName + ".rtm");
        if (data != null)
        {
            // Any whitespace separates the words. Surplus words are ignored, and a short file
            // leaves the remaining defaults in place.
            string[] words = Bin.Latin1(data).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < names.Length && i < words.Length; i++)
            {
                names[i] = words[i];
            }
        }

        return names;
    }

    public static List<RoadPiece> Build(MissionFile msn, Func<double, double, double> height)
    {
        List<RoadPiece> pieces = new List<RoadPiece>();
        // Each segment is split on its own, so no strip ever spans two segments.
        foreach (RoadPiece strip in Segments(msn, height))
        {
            foreach ((int at, int run) in Split(strip.Points.Length))
            {
                // Copy the slice, because neighbouring strips share their end point and each piece
                // keeps its own array.
                pieces.Add(new RoadPiece(strip.Kind, strip.Points.AsSpan(at, run).ToArray()));
            }
        }

        return pieces;
    }

    /// <summary>One entry per mission segment, before strip splitting.</summary>
    public static List<RoadPiece> Segments(MissionFile msn, Func<double, double, double> height) =>
        msn.RoadSegments().Select(seg => new RoadPiece(seg.Kind,
            seg.Points.Select(p =>
            {
                // The near and far x/z are each sampled against the landscape separately, so both
                // edges follow the ground.
                float x = Bin.F32(p.Raw, 0), z = Bin.F32(p.Raw, 8);
                float fx = Bin.F32(p.Raw, 12), fz = Bin.F32(p.Raw, 20);
                return new RoadEdge(
                    new Vector3(x, (float)height(x, z), z),
                    new Vector3(fx, (float)height(fx, fz), fz));
            }).ToArray())).ToList();

    /// <summary>
    /// Start and length of each strip over a run of points. The span count is halved
    /// until it is at most 24; strips of that many spans follow while more than four
    /// spans are left, and the last strip takes the rest.
    /// </summary>
    public static IEnumerable<(int At, int Run)> Split(int points)
    {
        // A run of fewer than three points leaves last at 1 or less, so it yields no strip at all.
        int spans = points - 1;
        int step = spans;
        while (step > 24)
        {
            // This halves the step, rounding up, so no spans are lost: 99 becomes 50, then 25,
            // then 13.
            step = (step & 1) + (step >> 1);
        }

        int rem = spans - step;
        int consumed = 0;
        if (rem > 4)
        {
            int left = rem;
            do
            {
                // Run is step + 1 so that each strip repeats the previous strip's last point.
                // Example: 100 points give seven strips of 14 points at 0, 13, …, 78, and a last
                // strip of 9 at 91.
                yield return (consumed, step + 1);
                consumed += step;
                left -= step;
            }
            while (left > 4);
        }

        // rem - consumed is zero or negative, so this is what is left after the loop. In the
        // example above, 13 + (86 - 91) = 8 spans.
        int last = step + (rem - consumed);
        if (last > 1)
        {
            yield return (consumed, last + 1);
        }
    }
}
