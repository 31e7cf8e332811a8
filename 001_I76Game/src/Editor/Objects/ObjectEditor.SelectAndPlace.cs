using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using I76.Editor;
using I76.Editor.Objects;
using I76.Editor.Roads;
using I76.Formats.Mission.Edit;
using I76.Game.Sim;
using Godot;
using Vector2 = Godot.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace I76.Game.Editor.Objects;

/// <summary>
/// The object tool. Every input here lands on a whole object.
/// <para>
/// From the catalogue: arm an item, a click places it (on a road it follows
/// the road). From the map: click selects, drag moves, alt-drag duplicates,
/// shift extends, rubber band box-selects. Bulldozing deletes the selection.
/// </para>
/// The model is never shown here: hovered and selected objects are drawn as
/// their wireframe bounding box.
/// </summary>
public partial class ObjectEditor : Node
{
    /// <summary>
    /// The tint the placement preview wears now: green when it would land
    /// cleanly, red when the snap refuses it.
    /// </summary>
    private void TintFor(PlaceProblem problem)
    {
        bool bad = problem != PlaceProblem.None;
        _ghostMat.AlbedoColor = bad
            ? new Color(1f, 0.25f, 0.2f, 0.66f)
            : new Color(0.4f, 1f, 0.45f, 0.62f);
        _ghostMat.Emission = bad
            ? new Color(0.45f, 0.06f, 0.04f, 1f)
            : new Color(0.1f, 0.35f, 0.12f, 1f);
    }

    /// <summary>Remove the footprint outline.</summary>
    private void ClearLine()
    {
        _ghostLine?.QueueFree();
        // Nulling the field after QueueFree stops a second clear from freeing the same node again.
        _ghostLine = null;
    }

    /// <summary>
    /// While an item is armed, its footprint is outlined on the ground: red
    /// when the spot is refused, yellow when it lands on a road, green
    /// otherwise. Items without area and the point markers draw none.
    /// </summary>
    private void DrawLine(CatalogueItem item, PlacementSnap res, Vector3 pos)
    {
        ClearLine();
        if (item.Area <= 0f || item.Marker is MarkerKind.Spawn
                or MarkerKind.Respawn or MarkerKind.CheckpointBox)
        {
            return;
        }

        var outline = res.Footprint(item);
        var colour = _problem != PlaceProblem.None ? new Color(1f, 0.3f, 0.25f, 1f)
            : res.OnRoad ? new Color(1f, 0.82f, 0.2f, 1f)
            : new Color(0.5f, 1f, 0.5f, 1f);
        var pts = outline.Corners()
            .Select(p => Coords.ToGodot(new Vector3(p.X, Ground(p.X, p.Y) + 0.4f, p.Y)))
            .ToArray();
        _ghostLine = MarkerView.Outline(pts, colour);
        Scenery.AddChild(_ghostLine);
    }

    /// <summary>
    /// Every frame while selecting: the drag, and the hover box. Screen
    /// picking uses the saved last mouse event, which is what makes this
    /// drivable from a script.
    /// </summary>
    private void UpdateSelectFrame()
    {
        var mouse = Mouse();
        if (_drag != DragKind.None && ButtonDown())
        {
            DragStep(mouse);
        }
        else if (_drag != DragKind.None)
        {
            EndDrag(mouse);
        }

        // Hover picking is skipped during a drag and when the cursor hits no ground.
        var found = _drag == DragKind.None && _hit != null ? PickObject(mouse) : null;
        if (found != _hover)
        {
            _hover = found;
            _hoverDirty = true;
        }
        if (_hoverDirty)
        {
            _hoverDirty = false;
            ClearChildren(_hoverNode);
            // A selected object already shows its select box, so it gets no hover box.
            if (_hover != null && !Selection.Contains(_hover))
            {
                AddBox(_hoverNode, _hover, MarkerView.Hover);
            }
        }
    }

    private Vector2 Mouse()
    {
        // A scripted mouse position, when set, overrides the real cursor.
        return _scriptMouse ?? GetViewport().GetMousePosition();
    }

    private bool ButtonDown()
    {
        return _scriptMouse != null
            ? _scriptDown
            : Input.IsMouseButtonPressed(MouseButton.Left);
    }

    /// <summary>
    /// The unlocked object whose box the screen ray hits first. A rough
    /// distance test around each object's foot is the broad phase, then a
    /// ray-box slab test in the object's own box.
    /// </summary>
    public EditObject PickObject(Vector2 screen)
    {
        var o = Cam.ProjectRayOrigin(screen);
        var page = Cam.ProjectRayNormal(screen);
        var oz = Origin();
        // Godot's Z runs opposite to the map's, so Z is negated. The origin offset is added back
        // so the ray is in map coordinates, the same frame as Position and Ground.
        var ro = new Vector3(o.X + oz.X, o.Y + oz.Y, -o.Z + oz.Z);
        var rd = new Vector3(page.X, page.Y, -page.Z);

        EditObject best = null;
        float bestT = float.MaxValue;
        foreach (var e in Layer.Items)
        {
            if (e.Locked)
            {
                continue;
            }
            var pos = e.Position;
            var foot = new Vector3(pos.X, Ground(pos.X, pos.Z), pos.Z);
            var d = foot - ro;
            float along = Vector3.Dot(d, rd);
            // A negative projection means the object's foot is behind the camera, so it can never
            // be the first hit.
            if (along < 0)
            {
                continue;
            }
            var (mn, mx) = BoxOf(e);
            // This is the broad phase radius: the box diagonal, at least 6, plus 4 of slack. A box
            // with diagonal 2 gets a radius of 10. Small objects still pass through to the exact
            // test.
            float radius = MathF.Max(Vector3.Distance(mn, mx), 6f) + 4f;
            // This is the offset from the ray to the foot at the point of closest approach. Only
            // its length matters.
            var tca = d - rd * along;
            if (tca.LengthSquared() > radius * radius)
            {
                continue;
            }
            var hit = RayBox(e, ro, rd, mn, mx);
            // The smallest ray parameter wins, so of overlapping boxes the nearest one is picked.
            if (hit != null && hit.Value < bestT)
            {
                bestT = hit.Value;
                best = e;
            }
        }
        return best;
    }

    /// <summary>Parameter of the first ray hit on the object's box.</summary>
    private float? RayBox(EditObject e, Vector3 ro, Vector3 rd,
        Vector3 mn, Vector3 mx)
    {
        var pos = e.Position;
        var foot = new Vector3(pos.X, Ground(pos.X, pos.Z), pos.Z);
        var d = e.Data.Rotation;
        // To the box's own frame: its rows map local to world, so the
        // transpose takes world to local.
        Vector3 Local(Vector3 v) => new(
            v.X * d[0] + v.Y * d[1] + v.Z * d[2],
            v.X * d[3] + v.Y * d[4] + v.Z * d[5],
            v.X * d[6] + v.Y * d[7] + v.Z * d[8]);
        var lo = Local(ro - foot);
        var dir = Local(rd);
        // The box grows by 0.6 on every side so thin or flat objects can still be clicked.
        var pad = new Vector3(0.6f, 0.6f, 0.6f);
        mn -= pad;
        mx += pad;
        // Starting near at 0 drops hits behind the ray origin. An origin already inside the box
        // returns 0.
        float near = 0, far = float.MaxValue;
        for (int a = 0; a < 3; a++)
        {
            float o = a == 0 ? lo.X : (a == 1 ? lo.Y : lo.Z);
            float dd = a == 0 ? dir.X : (a == 1 ? dir.Y : dir.Z);
            float lo_ = a == 0 ? mn.X : (a == 1 ? mn.Y : mn.Z);
            float hi = a == 0 ? mx.X : (a == 1 ? mx.Y : mx.Z);
            // On an axis parallel to this slab, the ray either lies between the planes for its
            // whole length or misses the box entirely.
            if (MathF.Abs(dd) < 1e-8f)
            {
                if (o < lo_ || o > hi)
                {
                    return null;
                }
                continue;
            }
            float t1 = (lo_ - o) / dd, t2 = (hi - o) / dd;
            if (t1 > t2)
            {
                (t1, t2) = (t2, t1);
            }
            near = MathF.Max(near, t1);
            far = MathF.Min(far, t2);
            if (near > far)
            {
                return null;
            }
        }
        return near;
    }

    /// <summary>A wire box in an object's colour, transformed by its pose.</summary>
    private void AddBox(Node3D parent, EditObject e, Color colour)
    {
        var (mn, mx) = BoxOf(e);
        // Negating Z swaps which end is smaller, so the max Z becomes the Godot min and the order
        // holds.
        var gm = new Godot.Vector3(mn.X, mn.Y, -mx.Z);
        var gx = new Godot.Vector3(mx.X, mx.Y, -mn.Z);
        var box = MarkerView.WireBox(gm, gx, colour);
        var pos = e.Position;
        box.Transform = Coords.ToGodot(e.Data.Rotation,
            new Vector3(pos.X, Ground(pos.X, pos.Z), pos.Z));
        parent.AddChild(box);
    }

    private void RebuildSelection()
    {
        _selDirty = false;
        ClearChildren(_selNode);
        // Only the first 300 selected objects get a box drawn, which keeps huge selections cheap.
        foreach (var e in Selection.Take(300))
        {
            AddBox(_selNode, e, MarkerView.Select);
        }
        // Selection changes whether the hover box should show, so the hover is redrawn as well.
        _hoverDirty = true;
        UiSelectionChanged();
    }

    /// <summary>Replace the selection and show it.</summary>
    public void SelectOnly(EditObject e)
    {
        Selection.Clear();
        if (e != null)
        {
            Selection.Add(e);
        }
        _selDirty = true;
    }

    /// <summary>What a button-down means, so the drag is one method.</summary>
    private void BeginDrag(Vector2 mouse, bool shift, bool alt)
    {
        var hit = PickObject(mouse);
        _dragStart = mouse;
        _dragAlt = alt;
        _duplicated = false;
        if (hit != null)
        {
            // Shift only toggles membership. It starts no drag, so a shift-click never moves
            // anything.
            if (shift)
            {
                // Extend or retract.
                if (!Selection.Remove(hit))
                {
                    Selection.Add(hit);
                }
                _selDirty = true;
            }
            else
            {
                if (!Selection.Contains(hit))
                {
                    SelectOnly(hit);
                }
                // Where the cursor met the ground is the reference for the whole move. The
                // object's position stands in when no ground was hit.
                _dragGround = _hit ?? hit.Position;
                _drag = DragKind.PendingMove;
                // The poses are snapshotted before anything moves. Each step is measured from
                // these, so snapping error does not build up.
                _dragFrom = Selection.Select(e => (e, new Pose(e.Position, e.Yaw))).ToList();
            }
        }
        else
        {
            _shiftBox = shift;
            _drag = DragKind.Box;
        }
    }

    /// <summary>Move, duplicate or box-select as the drag continues.</summary>
    private void DragStep(Vector2 mouse)
    {
        if (_drag == DragKind.PendingMove)
        {
            // Moves under 6 pixels are treated as a click, so a slightly shaky click doesn't nudge
            // the object.
            if (mouse.DistanceTo(_dragStart) < 6f)
            {
                return;
            }
            _drag = DragKind.Move;
            if (_dragAlt)
            {
                // Duplication happens once, when the threshold is crossed. _drag is then Move, so
                // the branch is not entered again.
                Duplicate();
            }
        }
        if (_drag == DragKind.Box)
        {
            UiBox(_dragStart, mouse);
            return;
        }
        if (_drag != DragKind.Move || _hit is not { } h)
        {
            return;
        }
        var d = new System.Numerics.Vector2(h.X - _dragGround.X, h.Z - _dragGround.Z);
        if (_dragFrom.Count == 1)
        {
            // One object: the same snapping as placing, so dropped on a road
            // it turns onto the road; otherwise it snaps to the grid.
            var (e, from) = _dragFrom[0];
            var item = ItemOf(e.Name);
            var snap = EffectiveSnap;
            if (item != null && item.Area > 0 && e.Role == MapRole.Object)
            {
                // Snapping works on the footprint centre, not the origin, so the item is offset by
                // d from its original footprint.
                var baseFrom = Footprint.Of(item, from.Position, from.Yaw);
                var res = Snapping.Place(item, baseFrom.Centre + d, from.Yaw,
                    snap, Grid, Layer.Polylines);
                Layer.SetPose(e, new Vector3(res.Origin.X, 0, res.Origin.Y),
                    res.OnRoad ? res.Yaw : from.Yaw);
            }
            else
            {
                var p = from.Position;
                var snapped = Snapping.SnapGrid(new System.Numerics.Vector2(p.X + d.X, p.Z + d.Y),
                    snap == SnapMode.None ? 0 : Grid);
                Layer.SetPose(e, new Vector3(snapped.X, 0, snapped.Y), from.Yaw);
            }
            return;
        }
        // With several objects, only the shared delta is snapped. Every object moves by the same
        // step and the group keeps its spacing.
        var step = EffectiveSnap == SnapMode.None ? d : Snapping.SnapGrid(d, Grid);
        foreach (var (e, from) in _dragFrom)
        {
            Layer.SetPose(e, new Vector3(from.Position.X + step.X, 0, from.Position.Z + step.Y), from.Yaw);
        }
    }

    /// <summary>
    /// Alt-drag: the originals stay where they were and the selection
    /// becomes the fresh copies, which the drag moves.
    /// </summary>
    private void Duplicate()
    {
        _duplicated = true;
        _copies = new List<EditObject>();
        var copies = new List<(EditObject, Pose)>();
        foreach (var (e, from) in _dragFrom)
        {
            var c = Layer.Add(e.Data.Clone());
            _copies.Add(c);
            copies.Add((c, from));
        }
        _dragFrom = copies;
        Selection.Clear();
        Selection.AddRange(_copies);
        _selDirty = true;
    }

    /// <summary>Finish the drag: click, box, or move (one undo step).</summary>
    private void EndDrag(Vector2 mouse)
    {
        var kind = _drag;
        // The state is cleared first so every early return below leaves no drag active.
        _drag = DragKind.None;
        UiBox(null, mouse);
        if (kind == DragKind.Box)
        {
            // A box smaller than 5 pixels counts as a click on empty ground. It clears the
            // selection unless shift was held.
            if (mouse.DistanceTo(_dragStart) < 5f)
            {
                if (!_shiftBox)
                {
                    Selection.Clear();
                    _selDirty = true;
                }
            }
            else
            {
                BoxSelect(_dragStart, mouse, _shiftBox);
            }
            return;
        }
        if (kind != DragKind.Move)
        {
            return;
        }
        // An object counts as moved only if its position changed or its yaw changed by more than
        // 1e-5 after wrapping. Without the wrap, a full turn would count as a change.
        var moved = _dragFrom
            .Where(m => m.Item1.Position != m.Item2.Position ||
                MathF.Abs(Snapping.Wrap(m.Item1.Yaw - m.Item2.Yaw)) > 1e-5f)
            .Select(m => (m.Item1, m.Item2, new Pose(m.Item1.Position, m.Item1.Yaw)))
            .ToList();
        GD.Print($"editor objects: moved {moved.Count} object(s)" +
            $"{(_duplicated ? " (copies)" : "")}, {Layer.Items.Count} objects");
        // The copies already exist in the layer. The group records both their creation and their
        // move under one name, so one undo takes both.
        if (_duplicated)
        {
            var steps = new List<IEditCommand>
            {
                new ObjectCommands.Place(Layer, _copies, "Copy"),
            };
            if (moved.Count > 0)
            {
                steps.Add(new ObjectCommands.Transform(Layer, moved, "Move"));
            }
            Undo.Push(new ObjectCommands.Group(
                $"Copy {_copies.Count} object{(_copies.Count == 1 ? "" : "s")}", steps));
        }
        else if (moved.Count > 0)
        {
            Undo.Push(new ObjectCommands.Transform(Layer, moved,
                moved.Count == 1 ? $"Move {moved[0].Item1.Name}" : $"Move {moved.Count} objects"));
        }
        _duplicated = false;
    }

    private Vector2 ScreenOf(EditObject e)
    {
        var (mn, mx) = BoxOf(e);
        var mid = (mn + mx) / 2;
        var d = e.Data.Rotation;
        var w = new Vector3(
            e.Position.X + mid.X * d[0] + mid.Y * d[3] + mid.Z * d[6],
            Ground(e.Position.X, e.Position.Z) + mid.X * d[1] + mid.Y * d[4] + mid.Z * d[7],
            e.Position.Z + mid.X * d[2] + mid.Y * d[5] + mid.Z * d[8]);
        var oz = Origin();
        var g = new Godot.Vector3(w.X - oz.X, w.Y - oz.Y, -(w.Z - oz.Z));
        // A point behind the camera is sent far off screen, so no box-select rectangle can contain
        // it.
        return Cam.IsPositionBehind(g)
            ? new Vector2(-1e6f, -1e6f)
            : Cam.UnprojectPosition(g);
    }

    private void BoxSelect(Vector2 a, Vector2 b, bool add)
    {
        var rect = new Rect2(
            new Vector2(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)),
            (a - b).Abs());
        if (!add)
        {
            Selection.Clear();
        }
        foreach (var e in Layer.Items)
        {
            // The Contains check stops a shift box from adding an object twice.
            if (!e.Locked && rect.HasPoint(ScreenOf(e)) && !Selection.Contains(e))
            {
                Selection.Add(e);
            }
        }
        _selDirty = true;
        Ed.Toast(Selection.Count + " selected", false);
    }

    /// <summary>
    /// A click places the armed item at the previewed pose, or pastes when
    /// the preview is a paste. A refused spot is named instead of placed,
    /// unless Ctrl is held.
    /// </summary>
    private void PlaceHere(bool keep)
    {
        if (Armed == null)
        {
            return;
        }
        if (_pasting)
        {
            PastePlace(keep);
            return;
        }
        // Placing needs both a resolved pose and a ground hit. Without them the click does
        // nothing.
        if (_pose is not { } res || _hit is null)
        {
            return;
        }
        // Ctrl is read directly from Input, not from the event.
        if (_problem != PlaceProblem.None && !Input.IsKeyPressed(Key.Ctrl))
        {
            Ed.Toast(ProblemText(_problem) + "  (Ctrl places anyway)", true);
            return;
        }
        PlaceItem(Armed, res);
        if (!keep)
        {
            // An object or a flag is placed once; the other markers stay armed.
            if (Armed.Marker == MarkerKind.BuildingBay || Armed.Marker == MarkerKind.Flag)
            {
                Disarm();
            }
        }
        else
        {
            MakeGhostRefresh();
        }
    }

    /// <summary>The checkpoint preview is rebuilt after each one placed.</summary>
    private void MakeGhostRefresh()
    {
        if (Armed != null && Armed.Marker == MarkerKind.CheckpointBox)
        {
            ClearGhost();
            MakeGhost();
        }
    }

    /// <summary>Why a place was refused, in words.</summary>
    public static string ProblemText(PlaceProblem p) => p switch
    {
        PlaceProblem.Overlap => "It overlaps another object",
        PlaceProblem.Steps => "The ground is too steep there",
        PlaceProblem.OnRoad => "It is on a road",
        PlaceProblem.OffMap => "It is off the map",
        _ => "",
    };

    /// <summary>
    /// Place one catalogue item at a resolved pose, as ONE undo entry.
    /// <para>
    /// The click may do several things at once: level the ground under it,
    /// cut the road it lands on, and add the object. Each is its own edit;
    /// they are grouped under one name, so one Ctrl+Z takes the lot.
    /// Returns the placed object.
    /// </para>
    /// </summary>
    public EditObject PlaceItem(CatalogueItem item, PlacementSnap res)
    {
        var steps = new List<IEditCommand>();
        var fp = res.Footprint(item);

        // The levelling rule: a large building-like object levels the ground
        // under its footprint, when Flatten is on or the item is a tunnel.
        bool carve = (Flatten || item.IsTunnel) &&
            item.Marker == MarkerKind.BuildingBay && item.Area >= 25 &&
            (item.Category is ObjectCategory.Building or ObjectCategory.Tower
            or ObjectCategory.Plant or ObjectCategory.Tunnel || item.IsTunnel);
        if (carve)
        {
            // A null result means there was no levelling to record.
            var flat = Leveling.Flatten(Doc, fp, Ground);
            if (flat != null)
            {
                steps.Add(flat);
            }
        }

        // A deck that crosses a road cuts the road.
        if (CutRoads && res.Deck is { } deck && item.CutsRoad)
        {
            var ops = RoadSplit.Ops(Layer.Roads.Roads, deck, out var cut);
            if (cut > 0)
            {
                // The road cut is applied here at once, and its returned command is recorded.
                steps.Add(new RoadCommand($"Cut {cut} road{(cut == 1 ? "" : "s")}",
                    Layer.Roads, ops).Apply());
            }
        }

        var pos = new Vector3(res.Origin.X, Ground(res.Origin.X, res.Origin.Y), res.Origin.Y);
        var o = Make(item, pos, res.Yaw);
        var obj = Layer.Add(o);
        steps.Add(new ObjectCommands.Place(Layer, new[] { obj }, "Place"));
        // With a single step, the Place in steps is not pushed. A fresh Place carrying the item's
        // label is pushed instead.
        Undo.Push(steps.Count == 1
            ? (IEditCommand)new ObjectCommands.Place(Layer, new[] { obj },
                "Place " + item.Label.ToLowerInvariant())
            : new ObjectCommands.Group("Place " + item.Label.ToLowerInvariant(), steps));
        GD.Print($"editor objects: placed {item.Name} at {res.Origin.X:0.0}, {res.Origin.Y:0.0} " +
            $"heading {res.Yaw * 180 / 3.1415927f:0}" +
            $"{(res.OnRoad ? " (on a road)" : "")}, {Layer.Items.Count} objects, {steps.Count} step(s): " +
            $"{string.Join(", ", steps.Select(p => p.Name))}");
        // The toast lists every step but the last, which is always the placement itself.
        Ed.Toast(item.Label + " placed" +
            (steps.Count > 1 ? " (" + string.Join(", ", steps.Take(steps.Count - 1)
                .Select(p => p.Name.ToLowerInvariant())) + ")" : ""), false);
        return obj;
    }

    /// <summary>
    /// The mission-record object a catalogued item becomes: a spawn point,
    /// respawn, checkpoint or flag makes its own record kind, and every
    /// other item is a map object by its name and type.
    /// </summary>
    private MapObject Make(CatalogueItem item, Vector3 pos, float yaw)
    {
        return item.Marker switch
        {
            MarkerKind.Spawn => MapObject.Spawn(pos, yaw, Team),
            MarkerKind.Respawn => MapObject.Regen(pos, yaw),
            MarkerKind.CheckpointBox => MapObject.Checkpoint(NextCheckNumber(),
                pos, yaw),
            MarkerKind.Flag => MapObject.Flag(Math.Clamp(Team, 1, 4), pos, yaw),
            _ => MapObject.Create(item.Name, item.Type, pos, yaw),
        };
    }

    /// <summary>Delete the selection as one undo step. Locked objects in the
    /// selection go too.</summary>
    public void Bulldoze()
    {
        if (Selection.Count == 0)
        {
            return;
        }
        // The list is copied before the selection is cleared, so the command keeps its own list.
        var gone = Selection.ToList();
        var label = gone.Count == 1 ? gone[0].Name : gone.Count + " objects";
        Undo.Push(new ObjectCommands.Remove(Layer, gone, "Bulldoze " + label));
        Selection.Clear();
        _selDirty = true;
        GD.Print($"editor objects: bulldozed {label}, {Layer.Items.Count} left");
        Ed.Toast("Bulldozed " + label, false);
    }
}
