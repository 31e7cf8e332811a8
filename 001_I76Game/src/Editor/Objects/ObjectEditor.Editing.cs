/*
 * Rotates, copies and pastes selected map objects, applies undoable record edits, reorders race
 * checkpoints, redraws viewport markers with the checkpoint route, runs map checks and builds the
 * object tool panel. Copy stores each object as a catalogue item, a cloned record, an XZ offset
 * from the selection's centre and a yaw. Paste arms the first stored item and builds a ghost.
 * UpdatePasteGhost turns the offsets by _yaw about the snapped cursor and records that pose, and
 * PastePlace uses the pose to add new records. Each change is applied to the layer before its
 * command is pushed onto Undo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using I76.Editor;
using I76.Editor.Objects;
using I76.Formats.Mission.Edit;
using Godot;
using static I76.Game.Editor.EditorUi;
using Coords = I76.Game.Sim.Coords;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace I76.Game.Editor.Objects;

public partial class ObjectEditor : Node
{
    public void RotateSelection(float delta)
    {
        if (Selection.Count == 0) return;
        // Turn about the selection centre so several objects keep their layout.
        float cx = Selection.Average(e => e.Position.X), cz = Selection.Average(e => e.Position.Z);
        float cos = MathF.Cos(delta), sin = MathF.Sin(delta);
        var moves = new List<(EditObject e, Pose from, Pose to)>();
        foreach (var e in Selection)
        {
            var p = e.Position;
            float dx = p.X - cx, dz = p.Z - cz;
            // A lone object keeps its position and only its yaw changes. Otherwise offsets turn by
            // delta: with delta = π/2, dx = 1 and dz = 0, the object moves to (cx, cz − 1).
            var np = Selection.Count == 1 ? p
                : new Vector3(cx + dx * cos + dz * sin, p.Y, cz - dx * sin + dz * cos);
            moves.Add((e, new Pose(p, e.Yaw), new Pose(np, Snapping.Wrap(e.Yaw + delta))));
        }
        // Poses are applied first, and the command then reads each position back from the layer,
        // so undo stores what SetPose actually set and not the requested pose.
        foreach (var (e, _, to) in moves) Layer.SetPose(e, to.Position, to.Yaw);
        Undo.Push(new ObjectCommands.Transform(Layer,
            [.. moves.Select(m => (m.e, m.from, new Pose(m.e.Position, m.e.Yaw)))],
            "Rotate"));
    }

    public void Copy()
    {
        if (Selection.Count == 0) { Ed.Toast("Nothing selected to copy"); return; }
        _clip.Clear();
        float cx = Selection.Average(e => e.Position.X), cz = Selection.Average(e => e.Position.Z);
        foreach (var e in Selection)
        {
            // A name known to the catalogue wins; otherwise the item is rebuilt from the object's
            // role.
            var item = ItemOf(e.Name) ?? ItemFor(e);
            // The record is cloned so later edits to the original do not reach the clipboard, and
            // offsets are kept relative to the centroid so a paste can be re-anchored anywhere.
            _clip.Add((item, e.Data.Clone(), new Vector2(e.Position.X - cx, e.Position.Z - cz), e.Yaw));
        }
        Ed.Toast($"Copied {_clip.Count} object{(_clip.Count == 1 ? "" : "s")}");
    }

    /// <summary>
    /// Markers map back to their marker items, and a flag passes its Number as the team. Any other
    /// role becomes a Prop item carrying the object's own type and definition.
    /// </summary>
    CatalogueItem ItemFor(EditObject e) => e.Role switch
    {
        MapRole.Spawn => MarkerItem(MarkerKind.Spawn),
        MapRole.Regen => MarkerItem(MarkerKind.Regeneration),
        MapRole.Checkpoint => MarkerItem(MarkerKind.Checkpoint),
        MapRole.Flag => MarkerItem(MarkerKind.FlagBase, e.Data.Number),
        // anything else is copied as a plain catalogue item of its own type
        _ => new CatalogueItem { Name = e.Name, Type = e.Data.ObjectType,
            Definition = e.Placement.Definition ?? "", Category = ObjectCategory.Prop },
    };

    // ---------- copy, paste, edit --------------------------------------------

    public void Paste()
    {
        if (_clip.Count == 0) { Ed.Toast("Nothing copied"); return; }
        Tool = ObjectTool.Place;
        _pasting = true;
        // Only the first clipboard item is armed, and the ghost built from it stands for the whole
        // group.
        Armed = _clip[0].Item1;
        // The paste starts at zero extra turn, so the group appears in its copied orientation.
        _yaw = 0f;
        ClearGhost();
        MakeGhost();
        ToolChanged();
    }

    void UpdatePasteGhost(Vector2 cursor)
    {
        // A grid of 0 is passed when snapping is off, so the cursor is used as it is.
        var snapped = Snapping.SnapGrid(cursor, EffectiveSnap == SnapMode.Off ? 0 : Grid);
        float c = MathF.Cos(_yaw), s = MathF.Sin(_yaw);
        int i = 0;
        // Ghost children are paired with clipboard entries by position in the list.
        foreach (Godot.Node3D n in _ghost.GetChildren())
        {
            var (_, _, off, yaw) = _clip[i++];
            // This is the same turn about a centre as RotateSelection uses, here by the paste yaw
            // about the snapped cursor.
            float x = snapped.X + off.X * c + off.Y * s;
            float z = snapped.Y + (-off.X * s + off.Y * c);
            float turn = yaw + _yaw;
            float tc = MathF.Cos(turn), ts = MathF.Sin(turn);
            // The row-major matrix is a turn about the vertical axis by the object's copied yaw
            // plus the paste yaw, and the ghost stands on the ground height at (x, z).
            n.Transform = Coords.ToGodot(new[] { tc, 0f, -ts, 0f, 1f, 0f, ts, 0f, tc },
                new Vector3(x, Ground(x, z), z));
        }
        // Paste ghosts are not checked for placement problems, and the pose stored here is what
        // PastePlace later reads.
        _problem = PlaceProblem.None;
        _pose = new PlacementSnap(snapped, _yaw, false, null, null);
        TintFor(_problem);
        ClearLine();
    }

    void PastePlace(bool keep)
    {
        // Nothing is placed until a ghost update has set a pose.
        if (_pose is not { } p) return;
        // the anchor is where the group's centroid would land
        float c = MathF.Cos(_yaw), s = MathF.Sin(_yaw);
        var made = new List<EditObject>();
        foreach (var (item, data, off, yaw) in _clip)
        {
            float x = p.Origin.X + off.X * c + off.Y * s;
            float z = p.Origin.Y + (-off.X * s + off.Y * c);
            var rec = data.Clone();
            rec.Position = new(x, Ground(x, z), z);
            rec.Yaw = Snapping.Wrap(yaw + _yaw);
            // Each pasted checkpoint is renamed with the layer's next checkpoint number, so the
            // copy does not reuse the source's name.
            if (rec.Role == MapRole.Checkpoint)
                rec.Name = $"check{Layer.NextCheckpointNumber()}";
            made.Add(Layer.Add(rec));
        }
        // The whole group goes in as one undo step, and the new objects become the selection.
        Undo.Push(new ObjectCommands.Place(Layer, made, $"Paste {made.Count} object{(made.Count == 1 ? "" : "s")}"));
        Selection.Clear();
        Selection.AddRange(made);
        _selDirty = true;
        Ed.Toast($"Pasted {made.Count}");
        // With keep set, the place tool stays armed so the same clipboard can be pasted again.
        if (!keep) { Tool = ObjectTool.Select; Disarm(); }
    }

    public void EditRecord(EditObject e, Action<MapObject> change, string name)
    {
        // The payload is snapshotted before the change, and the change runs on a clone, so a
        // throwing change leaves the object untouched.
        byte[] before = (byte[])e.Data.Payload.Clone();
        var rec = e.Data.Clone();
        try { change(rec); }
        catch (ArgumentException ex) { Ed.Toast(ex.Message, true); return; }
        byte[] after = (byte[])rec.Payload.Clone();
        // An edit that leaves the payload byte-for-byte the same adds no undo entry.
        if (before.AsSpan().SequenceEqual(after)) return;
        Layer.SetData(e, after);
        Undo.Push(new ObjectCommands.Edit(Layer, e, before, after, name));
    }

    /// Moves a checkpoint one place along the course: the two trade their numbers.
    public void MoveCheckpoint(EditObject e, int dir)
    {
        // Numbers of 99 and above are left out of the order, and a step past either end of the
        // list is ignored.
        var cps = Layer.Checkpoints.Where(c => c.Data.Number < 99).ToList();
        int i = cps.IndexOf(e);
        if (i < 0 || i + dir < 0 || i + dir >= cps.Count) return;
        var other = cps[i + dir];
        // Example: if e is number 2 and dir is +1 with neighbour 3, e becomes check3 and the
        // neighbour becomes check2.
        int a = e.Data.Number, b = other.Data.Number;
        var edits = new List<(EditObject e, byte[] b, byte[] a)>();
        foreach (var (o, n) in new[] { (e, b), (other, a) })
        {
            byte[] before = (byte[])o.Data.Payload.Clone();
            var rec = o.Data.Clone();
            rec.Name = $"check{n}";
            edits.Add((o, before, (byte[])rec.Payload.Clone()));
        }
        // Both records are written before a single EditMany is pushed, so one undo swaps both
        // back.
        foreach (var (o, _, after) in edits) Layer.SetData(o, after);
        Undo.Push(new ObjectCommands.EditMany(Layer, edits, $"Reorder checkpoint {a}"));
    }

    // ---------- in-viewport authoring ----------------------------------------

    /// Rebuilds the spawn, regeneration, checkpoint and flag markers and the line
    /// that joins the checkpoints in order.
    public void RebuildMarkers()
    {
        // The dirty flag is cleared even when the markers node is gone, so a missing node does not
        // cause repeated rebuilds.
        _markersDirty = false;
        if (_markers is null || !Godot.GodotObject.IsInstanceValid(_markers)) return;
        ClearChildren(_markers);
        ClearChildren(_route);
        int spawnN = 0, regenN = 0;
        var line = new List<(Godot.Vector3 p, int n)>();
        bool rc = ModeNow.Mode == MapMode.Race;
        foreach (var e in Layer.Items)
        {
            var pos = e.Position;
            var at = new Vector3(pos.X, Ground(pos.X, pos.Z), pos.Z);
            Node3D m = null;
            switch (e.Role)
            {
                case MapRole.Spawn:
                    spawnN++;
                    int t = e.Data.Number;
                    // On race maps a spawn shows its team, with 0 shown as 1, and its running
                    // index, coloured by team; elsewhere it shows only the index, in green.
                    m = MarkerView.Spawn(rc ? $"T{(t > 0 ? t : 1)}  {spawnN}" : spawnN.ToString(),
                        rc ? MarkerView.TeamColour(t > 0 ? t : 1) : MarkerView.SpawnGreen);
                    break;
                case MapRole.Regen: regenN++; m = MarkerView.Regen(MarkerView.RegenOrange); break;
                case MapRole.Checkpoint: m = MarkerView.Checkpoint(e.Data.Number, true); break;
                case MapRole.Flag: m = MarkerView.FlagBase(e.Data.Number); break;
            }
            if (m is null) continue;
            m.Transform = Coords.ToGodot(e.Data.Rotation, at);
            // The transform set just above, built from the record's rotation, is replaced for a
            // checkpoint.
            if (e.Role == MapRole.Checkpoint)
            {
                // a checkpoint stands upright where it is and adds a point to the route
                m.Transform = new Transform3D(Basis.Identity, Coords.ToGodot(at));
                // Route points sit 3 units above the ground and carry the checkpoint number for
                // sorting.
                line.Add((Coords.ToGodot(at + new Vector3(0, 3, 0)), e.Data.Number));
            }
            _markers.AddChild(m);
        }
        // A route needs at least two points, and it is ordered by checkpoint number rather than by
        // layer order.
        if (line.Count >= 2)
        {
            line.Sort((a, b) => a.n.CompareTo(b.n));
            _route.AddChild(MarkerView.Route(line));
        }
    }

    // ---------- the checks ---------------------------------------------------

    public List<Issue> Issues { get; private set; } = new();

    /// Runs the map checks now and remembers the layer version they were run on.
    public List<Issue> CheckNow()
    {
        RefreshChecks();
        // The layer version is recorded so a later caller can tell whether these issues are stale.
        _checkedVersion = Layer.Version;
        _checksDirty = false;
        return Issues;
    }

    void RefreshChecks()
    {
        // A document with no source path is checked as a ".cbt" map; ModeNow uses the same
        // fallback.
        string ext = Doc.SourcePath is { } p ? Path.GetExtension(p) : ".cbt";
        Issues = MapChecks.Validate(Layer.Items.Select(i => i.Data), ext);
        UiChecksChanged();
    }

    public (MapMode Mode, int Teams) ModeNow
    {
        get
        {
            string ext = Doc.SourcePath is { } p ? Path.GetExtension(p) : ".cbt";
            return MapChecks.ModeOf(ext);
        }
    }

    // ---------- the panel: objects are the one kind of map data shown whole --

    public void BuildUi(Godot.Control root, Godot.VBoxContainer tools, Godot.ButtonGroup group, float s)
    {
        _root = root;
        _s = s;
        // The lists are cleared so building the panel again does not keep buttons from an earlier
        // build.
        _tabs.Clear();
        _toolButtons.Clear();

        tools.AddChild(new Godot.HSeparator());
        var hd = new Godot.Label { Text = "OBJECTS" };
        EditorStyle.Title(hd, 18f * s);
        tools.AddChild(hd);

        _selectButton = ToolButton("M   SELECT", "Click, drag a box, move, turn, copy, bulldoze", () => Undo_(ObjectTool.Select));
        _placeButton = ToolButton("P   BUILD", "Buildings, props, plants, bridges: pick from the palette", () => Undo_(ObjectTool.Place));
        _spawnButton = ToolButton("J   SPAWN", "Spawn points (numbered by order)", () => ArmMarker(MarkerKind.Spawn));
        _regenButton = ToolButton("R   REGEN", "Regeneration pad", () => ArmMarker(MarkerKind.Regeneration));
        _flagButton = ToolButton("Y   FLAG", "CTF flag for a team", () => ArmMarker(MarkerKind.FlagBase));
        _checkButton = ToolButton("Z   CHECKPOINT", "Race checkpoint with the next number", () => ArmMarker(MarkerKind.Checkpoint));

        BuildPalette(root, s);
        BuildSidePanels(root, s);
        // The drag-box panel ignores the mouse so it never takes clicks meant for the viewport.
        _boxRect = new Godot.Panel { Visible = false, MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
        var box = EditorStyle.Flat(new Color(MarkerView.Select, 0.12f), 0, s, MarkerView.Select, 0);
        _boxRect.AddThemeStyleboxOverride("panel", box);
        root.AddChild(_boxRect);
        UiToolChanged();
        UiChecksChanged();
        // The return ends the method before the local functions below.
        return;

        Godot.Button ToolButton(string text, string tip, Action act)
        {
            var b = new Godot.Button { Text = text, TooltipText = tip, ToggleMode = true, ButtonGroup = group,
                CustomMinimumSize = new Godot.Vector2(176 * s, 38 * s), Alignment = HorizontalAlignment.Left,
                FocusMode = Godot.Control.FocusModeEnum.None };
            EditorStyle.Toolbar(b, s);
            b.Pressed += act;
            tools.AddChild(b);
            return b;
        }
        // Undo_ only sets the tool and pushes nothing onto Undo.
        void Undo_(ObjectTool t) { Tool = t; }
    }

    public void PickStructure()
    {
        // Structures are placed with road snapping so they lie along a road.
        Snap = SnapMode.Road;
        _tab = ObjectCategory.Structure;
        SetTool(ObjectTool.Place);
        Disarm();
        ShowTab(ObjectCategory.Structure);
        Ed.Toast("Pick a bridge, ramp or tunnel, then click on a road: " +
                 "it lies along it" + (CutRoads ? "; a bridge's deck replaces the road under it, a tunnel leaves the road running through" : ""));
    }

    void ArmMarker(MarkerKind kind)
    {
        // The marker is armed with the current Team, after that value has been forced into range
        // for the marker kind.
        Tool = ObjectTool.Place;
        // a flag needs a team from 1 to 4
        if (kind == MarkerKind.FlagBase && (Team is < 1 or > 4)) Team = 1;
        // a spawn carries a team on a race map and none on any other
        if (kind == MarkerKind.Spawn && ModeNow.Mode != MapMode.Race) Team = 0;
        // A race spawn cannot have team 0, so it falls back to team 1.
        if (kind == MarkerKind.Spawn && ModeNow.Mode == MapMode.Race && Team == 0) Team = 1;
        Arm(MarkerItem(kind, Team));
        _tab = ObjectCategory.Marker;
    }
}
