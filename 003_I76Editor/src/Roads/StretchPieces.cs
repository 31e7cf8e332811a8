using System;
using System.Collections.Generic;
using System.Linq;
using I76.Editor.Objects;

namespace I76.Editor.Roads;

/// <summary>
/// Picks the catalogue models, bridges or tunnels, that cover a stretch of
/// road of a given length.
/// </summary>
public static class StretchPieces
{
    // The most models one stretch is tiled with.
    public const int MaxPieces = 14;

    // What each extra model in a tiling costs, in metres of error.
    public const float JointCost = 6f;

    // A catalogue model that is a bridge deck: it carries road, is no tunnel,
    // is of type 12 with a name starting "be", is 8 to 12.5 metres wide and
    // at least 20 metres long.
    public static bool IsBridge(CatalogueItem i) => i.CarriesRoad && !i.IsTunnel
        && i.Type == 12 && i.Name.StartsWith("be", StringComparison.OrdinalIgnoreCase)
        && i.Width is >= 8 and <= 12.5f && Length(i) >= 20;
    // A catalogue model that is a tunnel reach carrying road.
    public static bool IsTunnel(CatalogueItem i) => i.CarriesRoad && i.IsTunnel;

    // A model's length along the road: the distance in z between its two
    // deck ends.
    public static float Length(CatalogueItem i)
    {
        var ends = i.DeckEnds();
        // The absolute value makes the length the same whichever deck end comes first.
        return MathF.Abs(ends[1].Position.Z - ends[0].Position.Z);
    }

    // The model's construction, from its height: under 5 concrete, under 10
    // timber, else truss.
    public static int Style(CatalogueItem i) => i.MaxY < 5 ? 0 : i.MaxY < 10 ? 1 : 2;
    public static string StyleName(int style) => style switch { 0 => "CONCRETE", 1 => "TIMBER", _ => "TRUSS" };

    /// <summary>The catalogue models a build mode offers: bridges by construction, then length,
    /// then name; tunnels by length, then name.</summary>
    public static List<CatalogueItem> For(IEnumerable<CatalogueItem> catalogue, BuildMode mode) => mode switch
    {
        BuildMode.Bridge => [.. catalogue.Where(IsBridge).OrderBy(Style).ThenBy(Length).ThenBy(i => i.Name, StringComparer.Ordinal)],
        BuildMode.Tunnel => [.. catalogue.Where(IsTunnel).OrderBy(Length).ThenBy(i => i.Name, StringComparer.Ordinal)],
        _ => [],
    };

    /// <summary>Tiles a span of the target length: the one model given, repeated; else, when all candidates are tunnels, the one nearest the length; else the best mix within one construction.</summary>
    public static Tiling? Tile(IReadOnlyList<CatalogueItem> candidates, CatalogueItem? only, float target)
    {
        if (candidates.Count == 0 && only == null)
            return null;
        if (only != null)
            return Repeat(only, target, only.IsTunnel ? 1 : MaxPieces);
        var models = candidates.Where(IsTunnel).ToList();
        // Only when every candidate is a tunnel; one tunnel is used, the nearest in length, with
        // ties going to the shorter.
        if (models.Count > 0 && models.Count == candidates.Count)
            return Repeat(models.OrderBy(t => MathF.Abs(Length(t) - target)).ThenBy(Length).First(), target, 1);
        Tiling? best = null;
        foreach (var style in candidates.Select(Style).Distinct().Order())
        {
            var pick = BestMix([.. candidates.Where(c => Style(c) == style)
                .GroupBy(c => MathF.Round(Length(c) * 2) / 2f).Select(g => g.First()).OrderByDescending(Length)],
                target);
            // Constructions are tried from concrete up, and a later one wins only by more than
            // 0.01, so ties go to the lower style.
            if (pick != null && (best == null || Score(pick) < Score(best) - 0.01f))
                best = pick;
        }
        return best;
    }

    // What settling for a tiling costs: how far off the span it sits, and a joint for
    // every model past the first.
    private static float Score(Tiling t) => MathF.Abs(t.Error) + JointCost * (t.Pieces.Count - 1);

    private static Tiling? Repeat(CatalogueItem model, float target, int max)
    {
        var len = Length(model);
        // A span under half the model's length gets nothing rather than one overlong piece.
        if (target < len / 2)
            return null;
        // The count is rounded, then clamped to at least 1; e.g. 70 metres over a 30 metre model
        // gives 2, with an error of -10.
        var n = Math.Clamp((int)MathF.Round(target / len), 1, max);
        return new Tiling([.. Enumerable.Repeat(model, n)], n * len, n * len - target);
    }

    // The mix of models with the least error plus joint cost; none when the
    // span is under half the shortest model.
    private static Tiling? BestMix(List<CatalogueItem> models, float target)
    {
        var min = models.Min(Length);
        // The search uses this shortest length both as the lower cut-off and as the overshoot
        // allowance.
        if (target < min / 2)
            return null;
        var counts = new int[models.Count];
        (float w, int n, int[] mix)? best = null;
        void Go(int k, float sum, int n)
        {
            if (k == models.Count)
            {
                if (n == 0)
                    return;
                // Metres off the span plus a joint cost per extra model.
                var w = MathF.Abs(sum - target) + JointCost * (n - 1);
                // A new mix must beat the best by more than 0.01, so near-ties keep the one found
                // first, which has more of the longer models.
                if (best == null || w < best.Value.w - 0.01f)
                    best = (w, n, (int[])counts.Clone());
                return;
            }
            var len = Length(models[k]);
            // Counts stop at MaxPieces models in all, and once the sum passes the target by more
            // than the shortest model plus this one; overshooting further only adds error.
            for (var m = 0; n + m <= MaxPieces && sum + m * len <= target + min + len; m++)
            {
                counts[k] = m;
                Go(k + 1, sum + m * len, n + m);
            }
            // The slot is reset so later branches don't read a stale count.
            counts[k] = 0;
        }

        Go(0, 0, 0);
        // No mix is found only when every branch stops with zero models.
        if (best is not (_, _, var mix))
            return null;
        var pieces = new List<CatalogueItem>();
        for (var k = 0; k < models.Count; k++)
            for (var j = 0; j < mix[k]; j++)
                pieces.Add(models[k]);
        var len2 = pieces.Sum(Length);
        return new Tiling(pieces, len2, len2 - target);
    }
}
