using System.Numerics;
using I76.Sim.Terrain;

namespace I76.Sim.Ai;

/// <summary>
/// Routes over the road network: a walk along one road's points from the point nearest the start
/// to the point nearest the goal, and the waypoint page a finished grid search leaves.
/// Flags: 0 off road, 1 on a road, 2 on a bridge deck.
/// </summary>
public static class RoadRoute
{
    /// <summary>How far from a road a start or goal may be for the road to answer.</summary>
    public const float Reach = 40f;

    /// <summary>The road walk from (sx, sz) to (gx, gz), or null when no single road joins them, either end is
    /// off the road, or the walk is longer than <paramref name="detourLimit"/> times the straight line (no limit when 0).</summary>
    public static List<PathNode>? TryRoute(RoadNetwork roads, int sx, int sz, float gx, float gz, float detourLimit)
    {
        if (roads.Pieces.Count == 0) return null;
        var start = new Vector3(sx, 0, sz);
        var goal = new Vector3(gx, 0, gz);
        var (s, si) = roads.Nearest(start);
        var (g, gi) = roads.Nearest(goal);
        if (s is null || g is null || s.Road != g.Road) return null;
        if (Flat(s[si] - start) > Reach || Flat(g[gi] - goal) > Reach) return null;
        // The walk goes forward when the goal's piece comes later on the road.
        int dir = Order(s, g, si, gi);
        var route = new List<PathNode> { new(s[si].X, s[si].Z, 1f) };
        var seg = s; int idx = si;
        float length = 0;
        while (!(ReferenceEquals(seg, g) && idx == gi))
        {
            var was = seg[idx];
            if (!RoadNetwork.NextPoint(ref seg, dir, ref idx)) return null;
            length += Flat(seg[idx] - was);
            route.Add(new(seg[idx].X, seg[idx].Z, 1f));
            if (route.Count > 4096) return null;
        }
        route.Add(new(gx, gz, 0f));
        float direct = MathF.Max(1f, Flat(goal - start));
        if (detourLimit > 0 && length > direct * detourLimit) return null;
        return route;
    }

    private static float Flat(Vector3 d) => MathF.Sqrt(d.X * d.X + d.Z * d.Z);

    /// <summary>+1 when g lies ahead of s along the road, else −1.</summary>
    private static int Order(RoadPiece s, RoadPiece g, int si, int gi)
    {
        if (ReferenceEquals(s, g)) return gi >= si ? 1 : -1;
        for (var p = s.Next; p is not null && p.Road == s.Road; p = p.Next)
            if (ReferenceEquals(p, g)) return 1;
        return -1;
    }

    /// <summary>A finished search's chain (end first) as waypoints from the start: every node on its lattice
    /// point, flagged 2 where a bridge carries it, 1 on a road and 0 elsewhere; the start node is left out.</summary>
    public static List<PathNode> BuildWaypoints(RoadNetwork? roads, IGround ground, List<(int X, int Z, bool Road, bool Link)> chain,
        BridgeLinks? bridges, float detourLimit)
    {
        var w = new List<PathNode>(chain.Count);
        for (int i = chain.Count - 2; i >= 0; i--)
        {
            var (x, z, road, _) = chain[i];
            // A node that the previous one reached over a bridge rides the deck.
            bool deck = bridges is not null && chain[i + 1].Link && bridges.TryFar(chain[i + 1].X, chain[i + 1].Z, out var far) && far == (x, z);
            w.Add(new PathNode(x, z, deck ? 2f : road ? 1f : 0f));
        }
        return w;
    }
}
