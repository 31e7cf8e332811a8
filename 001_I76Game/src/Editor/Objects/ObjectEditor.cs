/*
 * Mirrors edits of the mission's object layer into the scenery, the world's placement list and the
 * road painter, and drives placing through a ghost model that follows the cursor. Layer events
 * arrive in OnLayerChanged, which updates the scenery at once and only sets dirty flags for the
 * heavier work. Frame, called each frame with the ground hit, consumes those flags: it rebuilds
 * markers, reruns checks when the layer version moves, then moves the ghost for the Place tool or
 * updates selecting, and rebuilds the selection. Arm makes a fresh ghost for an item, and
 * UpdateGhost snaps it, checks it against nearby objects and poses it. Object boxes come from
 * fixed sizes, the catalogue or the assembled model, and are cached per definition.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using I76.Editor;
using I76.Editor.Objects;
using I76.Formats.Assembly;
using I76.Formats.Mission.Edit;
using I76.Formats.Vfs;
using I76.Game.Sim;
using I76.Game.World;
using I76.Sim.Collision;
using I76.Sim.Missions;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;

namespace I76.Game.Editor.Objects;

/// <summary>
/// Places and edits the mission's objects: scenery, structures, road pieces
/// and markers. A ghost of the armed catalogue item follows the cursor,
/// snapped and checked against its neighbours before it is placed.
/// </summary>
public partial class ObjectEditor : Node
{
    /// <summary>
    /// Ghost yaw in radians, handed to Snapping.Place, which may return a different snapped yaw.
    /// </summary>
    private float _yaw;
    /// <summary>
    /// Ground point under the cursor for this frame; Frame sets it to null while the cursor is over
    /// the UI, which hides the ghost.
    /// </summary>
    private Vector3? _hit;
    private Node3D? _ghost;
    private Node3D? _ghostLine;
    private Node3D _markers;
    private Node3D _route;
    private Node3D _selNode;
    private Node3D _hoverNode;
    /// <summary>
    /// Clipboard entries; while pasting, MakeGhost builds one holder node per entry from its
    /// catalogue item.
    /// </summary>
    private readonly List<(CatalogueItem, MapObject, Vector2, float)> _clip = new();
    private bool _pasting;
    /// <summary>
    /// Set by OnLayerChanged and consumed in Frame, so several layer changes in one frame cost a
    /// single rebuild.
    /// </summary>
    private bool _markersDirty;
    private bool _selDirty;
    /// <summary>
    /// Starts true so that the first active frame runs RefreshChecks.
    /// </summary>
    private bool _checksDirty = true;
    /// <summary>
    /// Compared with Layer.Version, so checks also rerun after layer changes that did not come
    /// through OnLayerChanged.
    /// </summary>
    private int _checkedVersion;
    private EditObject? _hover;
    /// <summary>
    /// Last snapped pose of the ghost; null whenever there is no ghost or no ground under the
    /// cursor.
    /// </summary>
    private PlacementSnap? _pose;
    private PlaceProblem _problem;
    /// <summary>
    /// Lookup by catalogue name, filled by the Catalogue getter or lazily by ItemOf.
    /// </summary>
    private readonly Dictionary<string, CatalogueItem> _byName = new();
    private StandardMaterial3D _ghostMat;
    private string _deckNote;
    private bool _hoverDirty;
    private Godot.Vector2? _scriptMouse;
    private bool _scriptDown;
    private DragKind _drag;
    private Godot.Vector2 _dragStart;
    private Vector3 _dragGround;
    private bool _dragAlt;
    private bool _duplicated;
    private List<(EditObject, Pose)> _dragFrom;
    private List<EditObject> _copies;
    private bool _shiftBox;
    private float _s;
    private Control _root;
    private PanelContainer _palette;
    private PanelContainer _inspector;
    private PanelContainer _checks;
    private VBoxContainer _inspectBox;
    private VBoxContainer _checkBox;
    private ItemList _list;
    private Godot.LineEdit _search;
    private Label _hoverLabel;
    private Label _checkTitle;
    private Control _boxRect;
    private readonly Dictionary<ObjectCategory, Button> _tabs = new();
    private readonly Dictionary<ObjectTool, Button> _toolButtons = new();
    private Button _snapButton;
    private Button _flattenButton;
    private Button _cutButton;
    private Button _spawnButton;
    private Button _regenButton;
    private Button _flagButton;
    private Button _checkButton;
    private Button _teamButton;
    private ObjectCategory _tab;
    private List<CatalogueItem> _shown;
    private Thumbnails _thumbs;
    private bool _uiSync;
    private Button _selectButton;
    private Button _placeButton;
    private static Texture2D _placeholder;
    private ObjectCategory _shownTab;
    private Control _brushPanel;

    public required MapEditor Ed { get; init; }
    public required MissionBuilder Builder { get; init; }
    public required EditorCamera Cam { get; init; }
    public required TerrainDocument Doc { get; init; }
    public required UndoStack Undo { get; init; }
    public required ObjectLayer Layer { get; init; }

    public required Func<Vector3> Origin { get; init; }

    public required Func<Godot.Vector2, Vector3?> PickGround { get; init; }

    public ObjectTool Tool { get; private set; }
    public bool Active => Tool != ObjectTool.None;
    /// <summary>
    /// Alt held overrides this with SnapMode.None through EffectiveSnap.
    /// </summary>
    public SnapMode Snap { get; private set; } = SnapMode.Railway;
    public float Grid { get; set; } = 10f;
    public bool Flatten { get; set; } = true;
    public bool CutRoads { get; set; } = true;
    public CatalogueItem? Armed { get; private set; }
    public List<EditObject> Selection { get; } = [];
    /// <summary>
    /// Arm keeps this within 1 to 4 when a flag is armed.
    /// </summary>
    public int Team { get; private set; } = 1;
    /// <summary>
    /// While set, a checkpoint ghost shows 99 instead of the layer's next number.
    /// </summary>
    public bool Finish { get; private set; }

    private MissionWorld World => Builder.World;
    private ScenerySpawner? Scenery => Builder.Scenery;

    public override void _Ready()
    {
        Layer.Changed += OnLayerChanged;
        // The scenery's own markers are hidden, and the editor draws its markers under _markers
        // instead.
        if (Builder.Scenery != null) Builder.Scenery.Markers.Visible = false;

        _markers = new Node3D { Name = "EditorMarkers" };
        Scenery.AddChild(_markers);
        _route = new Node3D { Name = "EditorRoute" };
        Scenery.AddChild(_route);
        _selNode = new Node3D { Name = "EditorSelection" };
        Scenery.AddChild(_selNode);
        _hoverNode = new Node3D { Name = "EditorHover" };
        Scenery.AddChild(_hoverNode);
        // One material shared by every ghost mesh; culling is off so faces seen from behind still
        // show.
        _ghostMat = new StandardMaterial3D { Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            EmissionEnabled = true, CullMode = BaseMaterial3D.CullModeEnum.Disabled };

        // Lets the layer sample terrain height through the same bilinear lookup the ghost uses.
        Layer.Ground = (x, z) => (float)World.BilinearHeight(x, z);
        RebuildMarkers();
    }

    /// <summary>
    /// Unsubscribes so the layer no longer calls into this node once it has left the tree.
    /// </summary>
    public override void _ExitTree() => Layer.Changed -= OnLayerChanged;

    /// Keeps the scenery in step with the layer, whatever changed it.
    private void OnLayerChanged(LayerChange c)
    {
        if (!GodotObject.IsInstanceValid(Builder.Scenery))
            return;  // the scenery is gone
        // A move that keeps the same definition moves the shown model in place; a move that
        // changes the definition needs the old model hidden and the new one shown.
        switch (c.Kind)
        {
            case ChangeKind.Added:
                Scenery.EditShow(c.Item.Placement);
                break;
            case ChangeKind.Removed:
                Scenery.EditHide(c.Old!);
                // A removed object also leaves the selection, so no stale entry stays selected.
                Selection.Remove(c.Item);
                break;
            case ChangeKind.Moved when c.Old!.Definition == c.Item.Placement.Definition:
                Scenery.EditMove(c.Old, c.Item.Placement);
                break;
            case ChangeKind.Moved:
                Scenery.EditHide(c.Old!);
                Scenery.EditShow(c.Item.Placement);
                break;
        }

        if (c.Item.IsRoadPiece) RoadPieceChanged(c);

        // Only flags are set here; Frame does the rebuilds once per frame.
        _markersDirty = true;
        _selDirty = true;
        _checksDirty = true;
    }

    /// <summary>
    /// Keeps the world's placements in step with a changed road piece and
    /// repaints the ground around its old and its new position.
    /// </summary>
    private void RoadPieceChanged(LayerChange c)
    {
        var list = World.Placements;
        if (c.Old is { } old)
        {
            int i = list.FindIndex(p => ReferenceEquals(p, old));          // by reference, never by content
            if (i >= 0) list.RemoveAt(i);
        }
        // The placement is added only when it is not already listed, so a repeated event cannot
        // add it twice.
        if (c.Kind != ChangeKind.Removed && !list.Any(p => ReferenceEquals(p, c.Item.Placement)))
            list.Add(c.Item.Placement);

        // The span of the piece rather than a fixed radius.
        var (lo, hi) = BoxOf(c.Item);
        // For example, lo (-5,0,-20) and hi (5,3,20) give corner lengths of about 20.6, plus the
        // longer span of 40, so pad is about 60.6 around each position.
        float pad = MathF.Max(new Vector2(lo.X, lo.Z).Length(), new Vector2(hi.X, hi.Z).Length())
                  + MathF.Max(MathF.Abs(lo.X - hi.X), MathF.Abs(lo.Z - hi.Z));   // a long piece covers more than its own centre
        // Both the old and the new position are repainted; Old is null for an added piece, so only
        // the new one is painted.
        foreach (var at in new[] { c.Old?.Object.Position, c.Item.Placement.Object.Position })
            if (at is { } p)
                Ed.RoadsTool.RepaintPieces(new Vector4(p.X - pad, p.Z - pad, p.X + pad, p.Z + pad));
    }

    // The catalogue ---------------------------------------------------------

    public List<CatalogueItem> Catalogue
    {
        get
        {
            // The catalogue is kept for the whole session, so later editors reuse it and skip the
            // scan.
            if (EditorSession.Catalogue is { } s)
                return s;  // measured already: nothing to read
            var install = Ed.Install;
            // The cache file name depends on the install, so each install keeps its own cache.
            string cache = ProjectSettings.GlobalizePath("user://cache/editor-catalogue-" + ObjectCatalogue.CacheName(install) + ".json");
            var sw = Stopwatch.StartNew();
            var items = ObjectCatalogue.LoadOrScan(install, Builder.Assembler, cache, m => GD.Print(m));
            EditorSession.Catalogue = items;
            GD.Print($"object catalogue ready in {sw.ElapsedMilliseconds} ms: {string.Join(", ", items.GroupBy(i => i.Category).Select(g => $"{g.Key} {g.Count()}"))}");
            // _byName is filled only on this loading path; ItemOf fills it when the session
            // catalogue already existed.
            foreach (var i in items) _byName[i.Name] = i;
            return items;
        }
    }

    public CatalogueItem? ItemOf(string name)
    {
        // Fills the lookup on first use when this editor never ran the loading path.
        if (_byName.Count == 0 && EditorSession.Catalogue is { } cat)
            foreach (var i in cat) _byName[i.Name] = i;
        // The query has its leading '#' removed and is lower-cased, so it finds only names stored
        // in lower case.
        return _byName.GetValueOrDefault(name.TrimStart('#').ToLowerInvariant());
    }

    /// <summary>
    /// A flag picks a1flag plus the team clamped to 1..4, so team 0 gives a1flag1 and team 7 gives
    /// a1flag4; if the catalogue has no match, the built-in marker items are searched, and First
    /// throws when they have none either.
    /// </summary>
    public CatalogueItem MarkerItem(MarkerKind kind, int team = 0) =>
        Catalogue.FirstOrDefault(i => i.Marker == kind && (kind != MarkerKind.Flag || i.Name == $"a1flag{Math.Clamp(team, 1, 4)}"))
        ?? ObjectCatalogue.MarkerItems().First(i => i.Marker == kind);

    // Boxes and footprints --------------------------------------------------

    /// <summary>
    /// The object's local box: fixed for markers, flags and opponents, else
    /// taken from the catalogue or measured from the assembled model, and
    /// cached by definition.
    /// </summary>
    public (Vector3 Lo, Vector3 Hi) BoxOf(EditObject e) => e.Role switch
    {
        MapRole.Spawn or MapRole.Regen or MapRole.Checkpoint => (new Vector3(-1.6f, 0f, -2.6f), new Vector3(1.6f, 2.5f, 2.6f)),
        MapRole.Flag => (new Vector3(-3.2f, 0f, -3.2f), new Vector3(3.2f, 1.5f, 3.2f)),
        MapRole.Object when e.Data.ObjectType == 1 => (new Vector3(-1.2f, 0f, -4.6f), new Vector3(1.2f, 9f, 4.6f)),
        _ => BoxOfModel(e),
    };

    private (Vector3, Vector3) BoxOfModel(EditObject e)
    {
        // Cached by definition, so every placement of one model shares a box; the name is used
        // when there is no definition.
        string key = e.Placement.Definition ?? e.Name;
        // A cached null is not returned, so an object without a measured box is looked up again on
        // each call.
        if (Boxes.TryGetValue(key, out var hit) && hit != null)
            return hit.Value;

        (Vector3, Vector3)? box = null;
        var item = ItemOf(e.Name);
        // A catalogue box is used only when its area is positive.
        if (item is { Area: > 0 })
            box = (item.Min, item.Max);
        else if (e.Placement.Definition is { } def && Builder.Assembler.Assemble(def) is { Parts: { Count: > 0 } parts })
        {
            // Measured from the assembled model.
            var lo = new Vector3(float.MaxValue);
            var hi = new Vector3(float.MinValue);
            foreach (var part in parts)
                foreach (var v in part.Mesh.Vertices)
                {
                    var gv = part.ToModel.Apply(v);
                    lo = Vector3.Min(lo, gv);
                    hi = Vector3.Max(hi, gv);
                }
            box = (lo, hi);
        }

        Boxes[key] = box;
        // When nothing could be measured, a null is stored and a 3 by 3 by 3 box around the origin
        // is returned.
        return box ?? (new Vector3(-1.5f, 0f, -1.5f), new Vector3(1.5f, 3f, 1.5f));
    }

    private Footprint FootprintOf(EditObject e)
    {
        var (lo, hi) = BoxOf(e);
        var p = e.Position;
        // Height is dropped: the footprint keeps the horizontal extents with the position and yaw.
        return new Footprint(new Vector2(p.X, p.Z), e.Yaw, new Vector2(lo.X, lo.Z), new Vector2(hi.X, hi.Z));
    }

    // Input -----------------------------------------------------------------

    public void SetTool(ObjectTool tool)
    {
        // Choosing Place again still runs through, so ToolChanged fires; choosing any other tool
        // again does nothing.
        if (tool == Tool && tool != ObjectTool.Place) return;
        Tool = tool;
        if (tool != ObjectTool.Place) Disarm();
        if (tool == ObjectTool.None) { Selection.Clear(); _selDirty = true; }
        ToolChanged();
    }

    public void Deactivate()
    {
        if (Active)
            SetTool(ObjectTool.None);
    }

    public void Arm(CatalogueItem item)
    {
        // Ends are worked out before the ghost exists, so snapping can already use them. The tool
        // is set directly rather than through SetTool, which would disarm.
        EnsureEnds(item);
        Tool = ObjectTool.Place;
        Armed = item;
        _pasting = false;
        // An out-of-range team resets to 1, then the armed flag is swapped for that team's flag;
        // with Team 3, clicking any flag arms a1flag3.
        if (item.Marker == MarkerKind.Flag && Team is < 1 or > 4)
            Team = 1;
        if (item.Marker == MarkerKind.Flag)
            Armed = MarkerItem(MarkerKind.Flag, Team);  // the flag of the current team
        ClearGhost();
        // The old ghost is freed before the new one is built, so only one ghost exists at a time.
        MakeGhost();
        Selection.Clear();   // arming clears the selection
        _selDirty = true;
        ToolChanged();
    }

    /// <summary>
    /// Works out the two road ends of a structure that carries a road, from
    /// its collider. Tunnels and items that already have ends are skipped.
    /// </summary>
    public void EnsureEnds(CatalogueItem item)
    {
        if (!item.CarriesRoad || item.IsTunnel || item.Ends != null || item.Definition.Length == 0)
            return;
        try
        {
            // Types 11 to 13 are kept and any other type is read as 11.
            uint type = item.Type is >= 11 and <= 13 ? item.Type : 11u;
            // Identity rotation and zero origin, so the ends come out in the item's own space.
            var col = MissionSetup.StructureCollider(Builder.Vfs, Builder.Assembler, item.Name, item.Definition, type,
                new float[] { 1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f }, default(Vector3));
            var ends = col != null
                ? StructureAttach.Ends(col.Surfaces.Select(p => p.V))
                : Array.Empty<StructureAttach.Attach>();
            // Only exactly two ends are kept; otherwise Ends stays null, snapping uses the box,
            // and the next Arm tries again.
            if (ends.Count == 2)
            {
                item.Ends = ends;
                GD.Print($"editor objects: {item.Name} ends " + string.Join(" | ",
                    ends.Select(e => $"({e.Position.X:0.0},{e.Position.Y:0.0},{e.Position.Z:0.0}) out ({e.Direction.X:0.##},{e.Direction.Y:0.##}) width {e.Width:0.#} {(e.Low ? "low" : "high")}"
                                    + (e.RoadLevel ? " road level" : ""))));
            }
            else
                GD.Print($"editor objects: {item.Name}: no road ends found, snapping by its box");
        }
        catch (Exception ex) { GD.PrintErr($"editor objects: {item.Name} ends: {ex.Message}"); }
    }

    public void Disarm()
    {
        Armed = null;
        _pasting = false;
        ClearGhost();
        ToolChanged();
    }

    // Ghost -----------------------------------------------------------------

    private void ClearGhost()
    {
        // QueueFree frees later, so the fields are nulled at once to keep this frame from using
        // the nodes.
        _ghost?.QueueFree(); _ghost = null;
        _ghostLine?.QueueFree(); _ghostLine = null;
        _pose = null;
    }

    /// <summary>One node for one catalogue item.</summary>
    private Node3D? MakeModelNode(CatalogueItem item, bool forGhost, int index = 0)
    {
        // Markers are built by MarkerView; any other item needs a definition and a mesh from the
        // scenery, or it gets no node.
        switch (item.Marker)
        {
            case MarkerKind.Spawn:
                return MarkerView.Spawn(forGhost ? "SPAWN" : "SPAWN", MarkerView.SpawnGreen);
            case MarkerKind.Regen:
                return MarkerView.Regen(MarkerView.RegenOrange);
            case MarkerKind.Checkpoint:
                // A checkpoint ghost shows the number that the next placement would get; a
                // non-ghost checkpoint shows 1.
                return MarkerView.Checkpoint(forGhost ? NextCheckNumber() : 1, forGhost);
            default:
                if (item.Definition.Length != 0 && Scenery.EditMeshOf(item.Definition) is { } r)
                    return new MeshInstance3D { Mesh = r.Item1, Name = item.Name };
                return null;
        }
    }

    private int NextCheckNumber()
    {
        if (Finish) return 99;   // the finish line is number 99
        return Layer.NextCheckpointNumber();
    }

    private void MakeGhost()
    {
        if (Armed == null) return;
        var ghost = new Node3D { Name = "Ghost" };
        if (_pasting)
        {
            // Entries without a mesh are skipped, so the ghost can hold fewer holders than the
            // clipboard has entries.
            foreach (var (item, _, _, _) in _clip)
            {
                var node = MakeModelNode(item, true);
                if (node == null) continue;
                TintGhost(node);
                var holder = new Node3D { Name = item.Name };
                holder.AddChild(node);
                ghost.AddChild(holder);
            }
        }
        else if (MakeModelNode(Armed, true) is { } single)
        {
            TintGhost(single);
            ghost.AddChild(single);
        }
        Scenery.AddChild(ghost);
        _ghost = ghost;
    }

    private void TintGhost(Node n)
    {
        // Only a node that is itself a MeshInstance3D is tinted; its children are not walked.
        if (n is MeshInstance3D mesh)
            mesh.MaterialOverride = _ghostMat;
    }

    private void ToolChanged()
    {
        _selDirty = true;
        UiToolChanged();
        Ed.ObjectToolChanged();
    }

    // Frame -----------------------------------------------------------------

    public void Frame(double delta, Vector3? hit, bool overUi)
    {
        // Markers are rebuilt even while the editor is inactive, so they stay current.
        if (_markersDirty) RebuildMarkers();
        if (!Active)
        {
            // An inactive editor only clears its selection and hover visuals and returns before
            // checks and ghost work.
            if (_selNode.GetChildCount() > 0) ClearChildren(_selNode);
            if (_hoverNode.GetChildCount() > 0) ClearChildren(_hoverNode);
            return;
        }

        _hit = overUi ? null : hit;
        // Checks run before the ghost update, so this frame's placing uses the current layer.
        if (_checksDirty || _checkedVersion != Layer.Version)
        {
            RefreshChecks();
            _checkedVersion = Layer.Version;
            _checksDirty = false;
        }

        if (Tool == ObjectTool.Place) UpdateGhost();
        else UpdateSelectFrame();

        if (_selDirty) RebuildSelection();
        UiFrame();
    }

    private static void ClearChildren(Node n)
    {
        // RemoveChild detaches each child at once, so the child count is zero straight away, while
        // QueueFree frees them later.
        foreach (var child in n.GetChildren())
        {
            n.RemoveChild(child);
            child.QueueFree();
        }
    }

    /// <summary>Alt held places freely.</summary>
    private SnapMode EffectiveSnap => Input.IsKeyPressed(Key.Alt) ? SnapMode.None : Snap;

    private void UpdateGhost()
    {
        if (Armed == null || _ghost == null) return;
        // Without ground under the cursor, the ghost hides and the pose is cleared, so there is no
        // pose to place.
        if (_hit is not { } hit)
        {
            _ghost.Visible = false;
            _pose = null;
            ClearLine();
            return;
        }

        _ghost.Visible = true;
        // Only X and Z of the hit are kept; height is taken again from the terrain at the snapped
        // point.
        var at = new Vector2(hit.X, hit.Z);
        if (_pasting)
        {
            UpdatePasteGhost(at);
            return;
        }

        var res = Snapping.Place(Armed, at, _yaw, EffectiveSnap, Grid, Layer.Polylines);
        _pose = res;
        // Snapping returns a 2D origin whose Y is the world Z.
        var origin = new Vector3(res.Origin.X, Ground(res.Origin.X, res.Origin.Y), res.Origin.Y);
        _problem = Check(Armed, res);
        _deckNote = DeckNote(Armed, res, origin.Y);
        SetGhostPose(_ghost, origin, res.Yaw, _problem);
        DrawLine(Armed, res, origin);
    }

    private float Ground(float x, float z) => (float)World.BilinearHeight(x, z);

    /// <summary>A warning for a road-carrying structure set on a road: a tunnel
    /// the road does not run through, or a deck end off the ground.</summary>
    private string DeckNote(CatalogueItem item, PlacementSnap res, float originY)
    {
        if (!item.CarriesRoad || !res.OnRoad) return "";
        if (item.IsTunnel)
        {
            if (res.Deck is not { } deck) return "";
            float gap = DeckCover.Gap(deck, Layer.Polylines);
            // A tunnel warns only when the stretch without road is 6 m or more; a gap of 8 warns,
            // a gap of 5 does not.
            return gap < 6f
                ? ""
                : $"the road does not run through the whole tunnel ({gap:0} m of it have none): draw it on, the tunnel leaves the road as it is";
        }

        // Keeps the signed step of largest size over the road-level deck ends, so the note can say
        // above or below.
        float worst = 0f;
        foreach (var end in item.DeckEnds())
        {
            if (!end.RoadLevel) continue;
            var at = Snapping.EndAt(end, res.Origin, res.Yaw).Item1;
            // For example, origin height 10, end height 1.5 and ground 11 give 0.5, under 0.6 and
            // so no note; ground 10 gives 1.5, reported as 1.5 m above.
            float step = originY + end.Position.Y - Ground(at.X, at.Y);
            if (MathF.Abs(step) > MathF.Abs(worst)) worst = step;
        }
        return MathF.Abs(worst) < 0.6f
            ? ""
            : $"deck {MathF.Abs(worst):0.0} m {(worst > 0f ? "above" : "below")} the road at its end (L levels the ground)";
    }

    private PlaceProblem Check(CatalogueItem item, PlacementSnap res)
    {
        var f = res.Footprint(item);
        // Squared distances avoid a square root; only unlocked objects with the Object role within
        // the footprint radius plus 140 are compared.
        var near = Layer.Items
            .Where(o => Vector2.DistanceSquared(new Vector2(o.Position.X, o.Position.Z), f.Centre) < (f.Radius + 140f) * (f.Radius + 140f)
                        && o.Role is MapRole.Object
                        && !o.Locked)
            .Select(FootprintOf);
        return PlaceRules.Check(item, f, near, Ground,
            (x, z) => Doc.Has((int)MathF.Floor(x * 0.2f), (int)MathF.Floor(z * 0.2f)),
            EffectiveSnap == SnapMode.None ? null : Layer.Polylines);
    }

    private void SetGhostPose(Node3D ghost, Vector3 pos, float yaw, PlaceProblem problem)
    {
        float cos = MathF.Cos(yaw);
        float sin = MathF.Sin(yaw);
        // A rotation about the vertical axis by yaw, handed to Coords.ToGodot with the position.
        ghost.Transform = Coords.ToGodot(new[] { cos, 0f, -sin, 0f, 1f, 0f, sin, 0f, cos }, pos);
        // The tint is set from the placement problem on every pose update.
        TintFor(problem);
    }
}
