using System.Collections.Generic;
using Godot;
using I76.Editor.Intersections;
using I76.Editor.Roads;
using I76.Formats.Assembly;
using I76.Formats.Mission;

namespace I76.Game.Editor.RoadTools;

public sealed partial class RoadTool : Node
{
    private List<Proposal> _proposals = new();
    private readonly List<StructureAttach.Attach> _snapEnds = new();

    /// <summary>
    /// Empty strings mean there is currently no hint or problem to show.
    /// </summary>
    private string _hint = "", _problem = "";
    /// <summary>
    /// -1 means none for each index: no selected road, point, hovered point or road, and no point
    /// being dragged.
    /// </summary>
    private int _sel = -1, _selPt = -1, _hoverPt = -1, _hoverRoad = -1, _dragPt = -1;

    private readonly List<StructureAttach.Attach> _structures = new();
    /// <summary>Each structure's DECLARED exits, surveyed once (§2.7: the
    /// structure chunk declares no ends, so null = not surveyed yet; an EMPTY
    /// array is a legal "declared, no exits" and is NOT retried).</summary>
    private readonly Dictionary<Placement, StructureAttach.Attach[]> _endsOf = new(ReferenceEqualityComparer.Instance);

    /// <summary>The "Sec." layer the structures + their end grid were last
    /// built on; -1 = never.</summary>
    private int _layerSeen = -1;

    /// <summary>
    /// -1 in every slot means no key recorded yet.
    /// </summary>
    private (int, int, int) _armsKey = (-1, -1, -1);
    private readonly Dictionary<(bool, RoadEnd), Button> _endButtons = new();
    private readonly Dictionary<bool, Label> _endLabels = new();
    /// <summary>
    /// Starts at (-2, -1, -1) so it never equals the (-1, -1, -1) start of _armsKey, keeping the
    /// two sentinels apart.
    /// </summary>
    private (int, int, int) _endsFor = (-2, -1, -1);
    private readonly Dictionary<RoadMode, Button> _modeButtons = new();
    private readonly Dictionary<uint, Button> _kindButtons = new();
    /// <summary>
    /// Keyed by exact float, so a lookup finds a button only for the same width value.
    /// </summary>
    private readonly Dictionary<float, Button> _widthButtons = new();
    private readonly Dictionary<BuildMode, Button> _buildPalette = new();
    private readonly Dictionary<BuildMode, Button> _buildButtons = new();
}
