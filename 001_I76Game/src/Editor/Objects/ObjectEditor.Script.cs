/*
 * Builds the viewport status line, undoes a drag in progress, and turns text commands into editor
 * actions, so that scripts and tests can drive the same tool, palette, placement, selection and
 * drag paths as the mouse. Script dispatches on the command word and then changes shared editor
 * state such as Team, Finish, _yaw, _tab, Selection and _selDirty before calling placement or drag
 * helpers. The drag helpers share state with each other: MoveBy records each selected object's
 * pose in _dragFrom before any copies are made, and CancelDrag uses that record to put objects
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Editor.Objects;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace I76.Game.Editor.Objects;

public partial class ObjectEditor : Node
{
    /// <summary>
    /// Puts every object recorded in _dragFrom back at its recorded position and yaw. If the drag
    /// made copies, it removes each one and empties the selection, then resets the drag kind and
    /// the copy flag and calls UiBox with null.
    /// </summary>
    void CancelDrag()
    {
        foreach (var (o, was) in _dragFrom)
            if (Layer.Items.Contains(o)) Layer.SetPose(o, was.Position, was.Yaw);
        if (_duplicated)
        {
            foreach (var copy in _copies) Layer.Remove(copy);
            Selection.Clear();
            _selDirty = true;
        }
        _drag = DragKind.None;
        _duplicated = false;
        UiBox(null, default);
    }

    /// <summary>What the viewport status bar should say right now.</summary>
    public string StatusText(Vector3? ground)
    {
        // Example: ground (120.4, 3.26, -50.7) gives "ground 3.3 m at 120, -51", because the
        // height is rounded to one decimal and X and Z to whole numbers.
        var g = ground.HasValue ? $"ground {ground.Value.Y:0.0} m at {ground.Value.X:0}, {ground.Value.Z:0}" : "no ground";
        int errors = Issues.Count(i => i.Severity == Severity.Error);
        int warnings = Issues.Count(i => i.Severity == Severity.Warning);
        // Errors take priority, and warnings are shown only when there are no errors. A count of 1
        // drops the plural, so 1 error reads "1 map error" and 2 read "2 map errors".
        string issues = errors > 0 ? $"    |    {errors} map error{(errors == 1 ? "" : "s")}"
            : warnings > 0 ? $"    |    {warnings} map warning{(warnings == 1 ? "" : "s")}" : "";

        if (Tool == ObjectTool.Place)
        {
            if (Armed == null)
                return $"BUILD    pick something from the palette below{issues}";
            // A placement problem outranks the road snap note. The deck note is added after a
            // comma only when it is not empty.
            string fit = _problem != PlaceProblem.None ? ProblemText(_problem).ToUpperInvariant()
                : _pose is { OnRoad: true } ? "snapped to the road" + (_deckNote.Length > 0 ? ", " + _deckNote : "") : "fits";
            // Uses the snapped pose's yaw when there is one, otherwise the free yaw, converted
            // from radians to whole degrees; for example, π/2 shows "90 deg".
            string angle = $"{MathF.Round((_pose?.Yaw ?? _yaw) * 180f / MathF.PI):0} deg";
            string what = _pasting ? $"PASTE {_clip.Count}"
                : Armed.Marker switch
                {
                    MarkerKind.Spawn => $"SPAWN {Layer.Spawns.Count() + 1}",
                    MarkerKind.Repair => "REGEN",
                    MarkerKind.Checkpoint => Finish ? "FINISH LINE" : $"CHECKPOINT {NextCheckNumber()}",
                    MarkerKind.Flag => $"TEAM {Team} FLAG",
                    _ => Armed.Name.ToUpperInvariant()
                };
            return $"PLACE {what}    heading {angle}    snap {SnapName}    {fit}    |    {g}    |    " +
                   "wheel . , turn    click place    Shift keeps going    Esc cancels" + issues;
        }

        // The hovered object's type is shown in lowercase hexadecimal.
        string pick = _hover != null ? $"    |    {_hover.Name.ToUpperInvariant()} ({_hover.Data.ObjectType:x})" : "";
        return $"SELECT    {Selection.Count} selected{pick}    |    {g}    |    " +
               "click, Shift adds, drag a box, drag moves, Alt+drag copies, Del bulldozes, , . turn, Ctrl+C/V" + issues;
    }

    // =======================================================================
    // Scripting and inspection surface
    // =======================================================================

    /// <summary>Commands start with the panel's own id (buildtool, palette, arm, place, ...) so one method routes them all.</summary>
    public bool Script(string cmd, string[] a)
    {
        // Every known command returns true, even when "arm" or "put" finds no item and only logs
        // it. Unknown commands return false. int.Parse and Enum.Parse throw on text they cannot
        // read, so a malformed argument raises an exception instead of returning false.
        switch (cmd)
        {
            case "buildtool":
                // Only a first argument of "select" picks the Select tool; any other value, or
                // none, picks Place, and that same argument is then tried as a category name.
                SetTool(a.Length > 0 && a[0] == "select" ? ObjectTool.Select : ObjectTool.Place);
                if (Tool == ObjectTool.Place)
                {
                    Disarm();
                    // The category is matched without regard to case. An unrecognised name keeps
                    // the previous tab.
                    if (a.Length > 0 && Enum.TryParse<ObjectCategory>(a[0], true, out var c)) _tab = c;
                    ShowTab(_tab);
                }
                return true;

            case "palette":
                SetTool(ObjectTool.Place);
                Disarm();
                if (Enum.TryParse<ObjectCategory>(a[0], true, out var tab)) _tab = tab;
                ShowTab(_tab);
                if (a.Length > 1) { _search.Text = a[1]; Refill(); }
                return true;

            case "arm":
            {
                // The item is matched by its CatalogueIndex value, not by its position in the
                // list.
                var item = Catalogue.FirstOrDefault(i => i.CatalogueIndex == int.Parse(a[0]));
                if (item == null) { GD.PrintErr($"editor script: no item {a[0]}"); return true; }
                if (a.Length > 1) Team = int.Parse(a[1]);
                _tab = item.Category;
                Arm(item);
                ShowTab(_tab);
                return true;
            }

            case "marker":
                ArmMarker(Enum.Parse<MarkerKind>(a[0], true));
                // With a team argument, the marker is armed again for that team after ArmMarker.
                // This relies on ArmMarker having set Armed.
                if (a.Length > 1) { Team = int.Parse(a[1]); Arm(MarkerItem(Armed!.Marker, Team)); }
                return true;

            case "turn":
                // The angle is given in degrees, converted to radians and wrapped; for example,
                // "90" becomes π/2. It is snapped again only when the armed item's step is coarser
                // than the default AngleStep.
                _yaw = Snapping.Wrap(a[0].Num() * MathF.PI / 180f);
                if (Snapping.StepFor(Armed) > Snapping.AngleStep) _yaw = Snapping.SnapAngle(_yaw, Snapping.StepFor(Armed));
                return true;
            case "place": PlaceHere(a.Length > 0); return true;

            case "snap": Snap = Enum.Parse<SnapMode>(a[0], true); UiToolChanged(); return true;
            case "flatten": Flatten = a[0] == "1"; UiToolChanged(); return true;
            case "cut": CutRoads = a[0] == "1"; UiToolChanged(); return true;
            // A team colour recolours both the marker you are about to place and the one already armed, so
            // a flag left waiting does not land in the wrong colour.
            case "team":
                Team = int.Parse(a[0]);
                if (Armed?.Marker == MarkerKind.Flag) Arm(MarkerItem(MarkerKind.Flag, Team));
                UiToolChanged();
                return true;

            case "finish":
                Finish = a[0] == "1";
                ClearGhost();
                MakeGhost();
                UiToolChanged();
                return true;

            case "search": _search.Text = a[0]; Refill(); return true;

            // ---- scripted selection and editing, for tooling and the tests ----
            case "pickobj":
                SetTool(ObjectTool.Select);
                SelectOnly(Nearest(a[0].Num(), a[1].Num()));
                return true;
            case "addobj":
            {
                var o = Nearest(a[0].Num(), a[1].Num());
                if (o != null && !Selection.Contains(o)) { Selection.Add(o); _selDirty = true; }
                return true;
            }
            case "box":
            {
                SetTool(ObjectTool.Select);
                Selection.Clear();
                // The corners are sorted so either diagonal order works; for example, 10 5 0 20
                // gives X from 0 to 10 and Z from 5 to 20. Both bounds are inclusive.
                float x0 = MathF.Min(a[0].Num(), a[2].Num()), x1 = MathF.Max(a[0].Num(), a[2].Num());
                float z0 = MathF.Min(a[1].Num(), a[3].Num()), z1 = MathF.Max(a[1].Num(), a[3].Num());
                Selection.AddRange(Layer.Items.Where(o => o.Position.X >= x0 && o.Position.X <= x1
                    && o.Position.Z >= z0 && o.Position.Z <= z1));
                _selDirty = true;
                return true;
            }
            case "moveobj":
                MoveBy(new Vector2(a[0].Num(), a[1].Num()), a.Length > 2 && a[2] == "copy");
                return true;
            case "rotobj":
                RotateSelection(a[0].Num() * MathF.PI / 180f);
                return true;
            case "del":
                Bulldoze();
                return true;

            case "copy": Copy(); return true;
            case "paste": Paste(); return true;

            case "put":
            {
                var item = Catalogue.FirstOrDefault(i => i.CatalogueIndex == int.Parse(a[0]));
                if (item == null) { GD.PrintErr($"editor script: no item {a[0]}"); return true; }
                EnsureEnds(item);
                var pose = Snapping.Place(item, new Vector2(a[1].Num(), a[2].Num()), a[3].Num() * MathF.PI / 180f,
                    a.Length > 4 ? Enum.Parse<SnapMode>(a[4], true) : SnapMode.Off, Grid, Layer.Polylines);
                // _problem is recomputed only for ordinary objects. For marker items it keeps
                // whatever value it already had.
                if (item.Marker == MarkerKind.Object) _problem = Check(item, pose);
                var made = PlaceItem(item, pose);
                SelectOnly(made);
                return true;
            }

            case "spawn":
                // Team falls back to 0 when no team argument is given, and it stays at the new
                // value after the command.
                Team = a.Length > 2 ? int.Parse(a[2]) : 0;
                PlaceMarker(MarkerKind.Spawn, a[0].Num(), a[1].Num(), a.Length > 3 ? a[3].Num() : 0);
                return true;
            case "regen":
                PlaceMarker(MarkerKind.Repair, a[0].Num(), a[1].Num(), a.Length > 2 ? a[2].Num() : 0);
                return true;
            case "flag":
                Team = int.Parse(a[0]);
                PlaceMarker(MarkerKind.Flag, a[1].Num(), a[2].Num(), a.Length > 3 ? a[3].Num() : 0);
                return true;
            case "check":
                // A third argument of "99" makes the checkpoint the finish line. Finish is cleared
                // afterwards so it does not carry over into interactive placement.
                Finish = a.Length > 2 && a[2] == "99";
                PlaceMarker(MarkerKind.Checkpoint, a[0].Num(), a[1].Num(), 0);
                Finish = false;
                return true;

            case "mup":
            case "mdown":
            case "mmove":
            {
                // Drive the editor with a real screen position, so a script can drag a selection or a band.
                float x = a[0].Num(), z = a[1].Num();
                var hit = new Vector3(x, Ground(x, z), z);
                var o = Origin();
                // The ground point is made relative to Origin, with Z negated, before
                // UnprojectPosition turns it into a screen point that the drag code can consume
                // like a real mouse position.
                var sp = Cam.UnprojectPosition(new Godot.Vector3(hit.X - o.X, hit.Y - o.Y, -(hit.Z - o.Z)));
                Ed.SetHookCursor(x, z);
                _hit = new Vector3(x, Ground(x, z), z);
                _scriptMouse = sp;
                // A tool of None is promoted to Select so that the drag can begin. "shift" and
                // "alt" act as modifiers wherever they appear in the arguments.
                if (cmd == "mdown") { _scriptDown = true; SetTool(Tool == ObjectTool.None ? ObjectTool.Select : Tool);
                    BeginDrag(sp, a.Contains("shift"), a.Contains("alt")); }
                else if (cmd == "mup") { _scriptDown = false; EndDrag(sp); _scriptMouse = null; }
                return true;
            }

            // "tabs" is accepted and does nothing, so it still reports as handled.
            case "tabs": return true;
        }
        return false;
    }

    void PlaceMarker(MarkerKind kind, float x, float z, float yawDeg)
    {
        var item = MarkerItem(kind, Team);
        // Builds the pose directly at the given point, with the yaw converted from degrees to
        // radians, without going through Snapping.
        var pose = new PlacementSnap(new Vector2(x, z), yawDeg * MathF.PI / 180f, false, null, null);
        var o = PlaceItem(item, pose);
        SelectOnly(o);
    }

    /// <summary>Move the selection as one, holding where each object was. With copy, duplicates are made first.</summary>
    public void MoveBy(Vector2 delta, bool copy)
    {
        if (Selection.Count == 0) return;
        // Poses are captured before Duplicate runs, so every offset is measured from where each
        // object stood when the move began.
        _dragFrom = Selection.Select(e => (e, new Pose(e.Position, e.Yaw))).ToList();
        _duplicated = false;
        if (copy) Duplicate();
        foreach (var (o, was) in _dragFrom)
            Layer.SetPose(o, new Vector3(was.Position.X + delta.X, 0, was.Position.Z + delta.Y), was.Yaw);
        _drag = DragKind.Move;
        // Setting the kind to Move and then calling EndDrag with a default point reuses the normal
        // path for finishing a drag.
        EndDrag(default);
    }
}
