using System;
using System.Collections.Generic;
using Godot;
using I76.Editor.Objects;

namespace I76.Game.Editor.Objects;

/// <summary>
/// The Object Editor: the 3D viewport is the whole editor, with a palette of placeable objects grouped by category.
/// </summary>
public partial class ObjectEditor : Node
{
    /// <summary>
    /// Keys are matched ordinally ignoring case, so names differing only in letter case share one
    /// entry. Because the value is nullable, a key can hold null, which is distinct from the key
    /// being absent; check with TryGetValue, then for null.
    /// </summary>
    private static readonly Dictionary<string, (System.Numerics.Vector3, System.Numerics.Vector3)?> Boxes =
        new Dictionary<string, (System.Numerics.Vector3, System.Numerics.Vector3)?>(StringComparer.OrdinalIgnoreCase);

    // The palette's category tabs, in display order.
    private static readonly (ObjectCategory Cat, string Name)[] Tabs =
    {
        (ObjectCategory.Buildings, "BUILDINGS"),
        (ObjectCategory.Bridges, "BRIDGES, RAMPS, TUNNELS"),
        (ObjectCategory.Roadside, "ROADSIDE"),
        (ObjectCategory.Props, "PROPS"),
        (ObjectCategory.Plants, "PLANTS"),
        (ObjectCategory.Fences, "FENCES"),
        (ObjectCategory.RoadPieces, "ROAD PIECES"),
        (ObjectCategory.Markers, "MARKERS"),
        (ObjectCategory.Scripted, "SCRIPTED"),
    };
}
