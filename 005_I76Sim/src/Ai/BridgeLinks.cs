using System.Numerics;
using I76.Sim.Collision;

namespace I76.Sim.Ai;

/// <summary>
/// The map's bridges for the path search: each deck's two ends, as lattice nodes, lead to each
/// other, so a search can cross a gap the ground alone would not.
/// </summary>
public sealed class BridgeLinks
{
    private sealed class Entry
    {
        public int FarX, FarZ;
        public StaticObject Bridge = null!;
    }

    private readonly Dictionary<(int, int), Entry> _tree = new();

    /// <summary>The links of every deck in the static world; null when there are none.</summary>
    public static BridgeLinks? From(StaticWorld world)
    {
        var b = new BridgeLinks();
        foreach (var o in world.Objects)
        {
            if (o.Deck is not { } d) continue;
            // The deck runs along its longest horizontal extent.
            var size = d.Max - d.Min;
            var mid = (d.Min + d.Max) * 0.5f;
            Vector3 axis = size.X > size.Z ? d.Rot.Right : d.Rot.Forward;
            float half = MathF.Max(size.X, size.Z) * 0.5f;
            var c = d.Origin + d.Rot.ToWorld(mid);
            var a = c - axis * half; var z = c + axis * half;
            (int, int) ka = (PathSearch.Round(a.X), PathSearch.Round(a.Z)), kz = (PathSearch.Round(z.X), PathSearch.Round(z.Z));
            if (ka == kz) continue;
            b._tree.TryAdd(ka, new Entry { FarX = kz.Item1, FarZ = kz.Item2, Bridge = o });
            b._tree.TryAdd(kz, new Entry { FarX = ka.Item1, FarZ = ka.Item2, Bridge = o });
        }
        return b._tree.Count > 0 ? b : null;
    }

    /// <summary>The far end of the bridge whose end is the node (x, z).</summary>
    public bool TryFar(int x, int z, out (int, int) far)
    {
        if (_tree.TryGetValue((x, z), out var e)) { far = (e.FarX, e.FarZ); return true; }
        far = default;
        return false;
    }
}
