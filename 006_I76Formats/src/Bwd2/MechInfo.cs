using System.Numerics;

namespace I76.Formats.Bwd2;

/// <summary>One weapon mount: its layout slot and the gizmo it carries.</summary>
/// <param name="Slot">The layout slot.</param>
/// <param name="Gizmo">The mounted gizmo's name, or <c>null</c> when the mount stands empty.</param>
public sealed record WeaponMount(uint Slot, string Gizmo)
{
    /// <summary>True when the mount is empty: the gizmo is the <c>null</c> sentinel.</summary>
    public bool Empty => Gizmo.Equals("null", StringComparison.OrdinalIgnoreCase);
}

/// <summary>The tagged nodes of a module scene: per detail level, <see cref="States"/> states of <see cref="PerGroup"/> slots each.</summary>
public sealed record VehicleStates(int PerGroup, (SceneNode, int)?[] Slots)
{
    /// <summary>The states one group carries.</summary>
    public const int States = 4;

    /// <summary>True for a zone-marker node type (65 through 68).</summary>
    public static bool IsZoneType(int type) => type >= 65 && type <= 68;

    /// <summary>The tagged node at group-relative <paramref name="detail"/>, <paramref name="state"/>, and <paramref name="k"/>.</summary>
    public (SceneNode Node, int Type)? At(char detail, int state, int k)
    {
        // Slots are laid out detail-major, then state, then slot: with PerGroup 3, detail '2',
        // state 1, k 2 gives 1*4*3 + 1*3 + 2 = 17.
        int index = (detail - '1') * States * PerGroup + state * PerGroup + k;
        // k is range-checked on its own, because an out-of-range k would otherwise land inside a
        // neighbouring state or group and still pass the array bounds check.
        return k >= 0 && k < PerGroup && index >= 0 && index < Slots.Length ? Slots[index] : null;
    }

    /// <summary>The per-group slots of <paramref name="detail"/> whose node resolves - through its 16-deep parent chain - to a zone-marker type.</summary>
    public IEnumerable<int> ZoneSlots(char detail)
    {
        // Only state 0 is indexed, and when names repeat the first slot keeps the name, so parent
        // lookups always resolve to the lowest matching slot.
        Dictionary<string, (SceneNode Node, int Type)> byName = new(StringComparer.OrdinalIgnoreCase);
        for (int k = 0; k < PerGroup; k++)
            if (At(detail, 0, k) is var (node, type))
                byName.TryAdd(node.Name, (node, type));

        for (int k = 0; k < PerGroup; k++)
            if (At(detail, 0, k) is (SceneNode node, int type) slot)
            {
                (SceneNode Node, int Type) current = slot;
                // The 16-step limit stops a parent cycle longer than one node from looping
                // forever.
                for (int depth = 0; depth < 16; depth++)
                {
                    if (IsZoneType(current.Type))
                    {
                        yield return k;
                        break;
                    }

                    // The walk ends at the root, at a parent name not found among the state-0
                    // slots, or at a node that names itself as its parent.
                    if (current.Node.IsRoot
                        || !byName.TryGetValue(current.Node.Parent, out (SceneNode Node, int Type) parent)
                        || ReferenceEquals(parent.Node, current.Node))
                        break;

                    current = parent;
                }
            }
    }
}
