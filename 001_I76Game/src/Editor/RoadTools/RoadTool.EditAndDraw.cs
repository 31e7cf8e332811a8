/*
 * Handles the road tool's selection commands and its per-frame update. Delete, split, width and
 * type changes are wrapped in `Edit` calls or pushed onto `Ed.Undo`, with a toast for each
 * outcome. `Process` first flushes pending junction-piece changes and repaints, then gathers
 * structure ends a few at a time, computes the snap, and hands off to the draw, select or hover
 * update for the current mode. Structure ends are cached per placement and merged with free
 * junction arms into `_snapEnds`, which is rebuilt only when a version key changes. `UpdateDraw`
 * replans the draft only when a hash of its inputs changes, then builds the preview, grade
 * profile, junction proposals and hint text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using I76.Editor;
using I76.Editor.Intersections;
using I76.Editor.Objects;
using I76.Editor.Roads;
using I76.Formats.Assembly;
using I76.Formats.Mission;
using I76.Formats.Mission.Edit;
using I76.Game.Editor.Intersections;
using I76.Sim.Collision;
using I76.Sim.Missions;
using Godot;

using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace I76.Game.Editor.RoadTools;

/// <summary>Lays down and edits the road network.</summary>
public sealed partial class RoadTool : Node
{
    private void DeleteSelection()
    {
        // With nothing selected this does nothing; with a point selected only that point goes,
        // otherwise the whole road is bulldozed.
        if (_sel < 0) return;
        if (_selPt >= 0)
        {
            RoadEdit? after = RoadOps.DeletePoint(Roads[_sel], _selPt);
            // A null result means the point cannot be removed, so the road stays as it is and a
            // warning toast is shown.
            if (after != null)
            {
                // The index is copied so the lambda does not read the field, which changes after
                // this call.
                int sel = _sel;
                Edit(() => RoadEditing.Replace(Ed.Doc, Roads, sel, after, 0, 0, false, null, null, "Delete road point"),
                    "Delete road point");
                // Once the point is gone the old index no longer names the same point, so the
                // point selection is cleared.
                _selPt = -1;
                Ed.Toast("Deleted a point", false);
                return;
            }
            Ed.Toast("A road needs at least 3 points: use Delete with no point selected to remove it", true);
            return;
        }
        int del = _sel;
        Edit(() => RoadEditing.Bulldoze(Ed.Doc, Roads, del), "Bulldoze road");
        // The bulldozed road no longer exists, so its index must not stay selected.
        _sel = -1;
        Ed.Toast("Bulldozed (Ctrl+Z brings it back)", false);
    }

    private void SplitSelection()
    {
        // A split needs a point to cut at; a road selected with no point gives only a warning.
        if (_selPt < 0)
        {
            Ed.Toast("Select a point of the road to split it there", true);
            return;
        }
        RoadCommand? split = RoadEditing.Split(Roads, _sel, _selPt);
        // A null command means the point is too close to an end; nothing is pushed then.
        if (split != null)
        {
            Ed.Undo.Push(split);
            _selPt = -1;
            Ed.Toast("Split in two roads (each is a road of its own for the AI)", false);
            return;
        }
        Ed.Toast("Too close to an end to split", true);
    }

    public void SetWidth(float width, bool applyToSelected)
    {
        // `Width` always becomes the default for new roads, but the selected road is retyped only
        // when the new width crosses the wide/standard line of `IsWideWidth`, so a change within
        // one class leaves it alone.
        Width = width;
        if (applyToSelected && Active && _sel >= 0 && _sel < Roads.Count
            && RoadBuilder.IsWideWidth(RoadBuilder.WidthOf(Roads[_sel])) != RoadBuilder.IsWideWidth(width))
        {
            int sel = _sel;
            bool changed = Edit(() => RoadEditing.Retype(Ed.Doc, Roads, sel, Roads[sel].Kind, width), "Change road width");
            // `changed`, the result of `Edit`, only decides whether the note about neighbouring
            // junctions is added.
            Ed.Toast($"Road {sel + 1}: {Describe(Roads[sel])}{(changed ? "; the junctions beside it changed" : "")}", false);
        }
        // Clearing the cached plan key makes the next `UpdateDraw` rebuild the preview.
        _planKey = 0;
        Ed.RoadToolChanged();
    }

    public void SetKind(uint kind, bool applyToSelected)
    {
        Kind = kind;
        if (applyToSelected && Active && _sel >= 0 && _sel < Roads.Count && Roads[_sel].Kind != kind)
        {
            int sel = _sel;
            Edit(() => RoadEditing.Retype(Ed.Doc, Roads, sel, kind, null), "Change road type");
            Ed.Toast($"Road {_sel + 1}: {RoadBuilder.KindName(kind)}", false);
        }
        _planKey = 0;
        Ed.RoadToolChanged();
    }

    public int StructureCount => _structures.Count;
    /// <summary>
    /// Reads 0 before the first scan, when `_toDo` is still null.
    /// </summary>
    public int StructuresLeft => _toDo?.Count ?? 0;

    private void PumpStructures()
    {
        MissionWorld world = Ed.Builder.World;
        ObjectLayer objects = Ed.Objects.Layer;
        // The queue is rebuilt whenever the object layer's version moves; placements already in
        // `_endsOf` are skipped, so only new ones are measured.
        if (_toDo == null || _layerSeen != objects.Version)
        {
            _layerSeen = objects.Version;
            _toDo = new Queue<Placement>(objects.Items
                .Select(i => i.Placement)
                .Where(p => p.Definition != null
                         && p.Object.ObjectType is >= 11 and <= 13
                         && !_endsOf.ContainsKey(p)));
            // Marks that `_structures` must be regathered once the queue has drained.
            _endsStale = true;
        }
        // Measures at most four placements per call, spreading collider building over frames: 10
        // structures take three calls (4, 4, 2).
        for (int budget = 4; budget > 0 && _toDo.Count > 0; budget--)
        {
            Placement p = _toDo.Dequeue();
            try
            {
                Vector3 at = world.GroundedPosition(p);
                StaticObject? col = MissionSetup.StructureCollider(Ed.Builder.Vfs, Ed.Builder.Assembler,
                    p.Object.Name, p.Definition, p.Object.ObjectType, p.Object.Rotation, at);
                // A placement with no collider, or one that throws, is cached with no ends, so it
                // is not queued again.
                _endsOf[p] = col != null
                    ? StructureAttach.Ends(col.Surfaces.Select(s => s.V)).ToArray()
                    : [];
            }
            catch (Exception e)
            {
                _endsOf[p] = [];
                GD.PrintErr($"editor roads: structure {p.Object.Name}: {e.Message}");
            }
        }
        if (_toDo.Count == 0 && _endsStale)
        {
            _endsStale = false;
            // Gathering walks `objects.Items`, so only placements still in the layer contribute,
            // in layer order; bumping `_structVersion` makes `RefreshArms` rebuild the snap
            // targets.
            _structures.Clear();
            _structVersion++;
            foreach (EditObject item in objects.Items)
                if (_endsOf.TryGetValue(item.Placement, out StructureAttach.Attach[] ends))
                    _structures.AddRange(ends);
            if (!_structuresLogged)
            {
                _structuresLogged = true;
                GD.Print($"editor roads: {_structures.Count} structure ends to snap to");
            }
        }
    }

    public void Process(double dt)
    {
        // Junction-piece changes are applied once here: sync, refresh the piece tops, and repaint
        // only the recorded bounds.
        if (_piecesDirty)
        {
            _piecesDirty = false;
            IntersectionSession.Sync(Ed.Builder.World);
            Ed.Builder.RefreshPieceTops();
            if (_pieceBounds is { } box)
                _painter.Request(box);
            _pieceBounds = null;
        }
        // Painting and the UI keep running while the tool is inactive; everything below runs only
        // when it is active.
        _painter.Pump();
        UpdateUi();
        if (!Active) return;
        PumpStructures();
        // The marker scale follows the camera: at distance 100 it is 1.2, at 10 it clamps to 0.8,
        // and at 2000 it clamps to 14.
        float scale = Math.Clamp(Ed.Cam.Distance * 0.012f, 0.8f, 14f);
        Vector2? cur = Cursor();
        // With the cursor off the ground the marker is hidden and nothing else updates.
        if (cur is not Vector2 c)
        {
            _vis.ShowMarker(null, 0, 0, scale);
            return;
        }
        bool place = Mode is RoadMode.Draw or RoadMode.Extrude or RoadMode.Place;
        UpdateSnap(c, scale);
        // Leaving a placing mode clears any junction proposals, once.
        if (!place && _proposals.Count > 0)
        {
            _proposals = [];
            _pieceView.Show(_proposals, GroundV);
        }
        if (place) UpdateDraw();
        else if (Mode == RoadMode.Select) UpdateSelect(c, scale);
        else UpdateHover(c);
        _vis.SetMode1997(Ed.Is1997());
    }

    // ---------------------------------------------------------------- snapping

    /// <summary>Rebuilds <c>_snapEnds</c> when a road, a junction piece or a structure changed.</summary>
    private void RefreshArms()
    {
        (int, int, int) key = (Roads.Version, _junctions.Pieces.Version, _structVersion);
        // The key combines the road, junction-piece and structure versions; a change in any one of
        // them rebuilds the list.
        if (key == _armsKey) return;
        _armsKey = key;
        _snapEnds.Clear();
        // Structure ends come first, then free junction arms.
        _snapEnds.AddRange(_structures);
        _snapEnds.AddRange(_junctions.FreeArms());
    }

    private void UpdateSnap(Vector2 cur, float scale)
    {
        Vector2? anchor = null;
        Vector2? heading = null;
        // The anchor is the last click. The heading comes from the last two clicks, or, with only
        // one click, from the last segment of the last finished part in `Done`.
        if (_draft is { Clicks.Count: > 0 } d)
        {
            anchor = d.Clicks[^1];
            if (d.Clicks.Count >= 2) heading = d.Clicks[^1] - d.Clicks[^2];
            else if (d.Done.Count > 0 && d.Done[^1].Count >= 2)
                heading = d.Done[^1][^1] - d.Done[^1][^2];
        }
        bool place = Mode is RoadMode.Draw or RoadMode.Extrude or RoadMode.Place;
        var cam = Ed.Cam;
        // Draw uses the user's `Snap` as it is; the other placing modes drop angle snapping.
        // Hovering with no drag snaps only within the radius, and dragging a point keeps grid and
        // structures but not roads.
        SnapOptions options = Mode != RoadMode.Draw
            ? new SnapOptions { Angle = false, Grid = Snap.Grid, GridSize = Snap.GridSize, Radius = Snap.Radius, Roads = Snap.Roads, Structures = Snap.Structures }
            : Snap;
        if (!place && _dragPt < 0) options = new SnapOptions { Angle = false, Grid = false, Radius = Snap.Radius, Roads = false, Structures = false };
        else if (_dragPt >= 0) options = new SnapOptions { Angle = false, Grid = Snap.Grid, GridSize = Snap.GridSize, Radius = Snap.Radius, Roads = false, Structures = Snap.Structures };
        // The radius always follows the camera, whatever the options said: at distance 500 it is
        // 10, at 100 it clamps to 6, and at 2000 it clamps to 25.
        options = new SnapOptions
        {
            Angle = options.Angle, AngleStep = options.AngleStep, Grid = options.Grid, GridSize = options.GridSize,
            Radius = Math.Clamp(cam.Distance * 0.02f, 6f, 25f), Roads = options.Roads, Structures = options.Structures,
        };
        RefreshArms();
        _snap = RoadSnap.Snap(cur, options, Roads, _snapEnds, anchor, heading);
        // The marker shows only when something was snapped, and sits at the ground height under
        // the snap point.
        _vis.ShowMarker(_snap.Kind != SnapKind.None ? _snap.Point : null, (float)Ground(_snap.Point.X, _snap.Point.Y), _snap.Kind, scale);
    }

    private void UpdateDraw()
    {
        _vis.ShowSelection(null, GroundV, Colors.White);
        // With no draft the preview is cleared and the hint describes what the cursor would snap
        // to.
        if (_draft == null)
        {
            _vis.ShowRoad(null, null);
            _vis.ShowGrade(null, null, null, 0);
            _vis.ShowStretch(null, _ => null, _ => 0);
            _stretch = null;
            if (_proposals.Count > 0)
            {
                _proposals = [];
                _pieceView.Show(_proposals, GroundV);
            }
            _hint = _snap.Hint ?? SnapDescription();
            _problem = "";
            _plan = null;
            return;
        }
        if (IsStretch) { UpdateStretch(); return; }
        // Leaving stretch editing clears its overlay once.
        if (_stretch != null)
        {
            _stretch = null;
            _vis.ShowStretch(null, _ => null, _ => 0);
        }

        // replan only when one of these changed.
        int key = HashCode.Combine(_snap.Point, _draft.Clicks.Count, _draft.Done.Count, Mode, Cubic,
            Kind, MaxGrade, Conform) ^
                  HashCode.Combine(Shoulder, _snap.Kind, _snap.Road, Width);
        // The key is two `HashCode.Combine` results XORed, since `Combine` takes at most eight
        // values.
        if (key == _planKey) return;
        _planKey = key;
        var path = RoadPlanner.DraftPath(_draft, _snap.Point);
        // The start snap is passed only for an arm end or a structure, and the end snap only for
        // an arm end, a piece or a structure.
        _plan = RoadPlanner.Plan(path, Kind, _draft.Start is { Kind: SnapKind.ArmEnd or SnapKind.Structure } s ? s : null,
            _snap.Kind is SnapKind.ArmEnd or SnapKind.Piece or SnapKind.Structure ? _snap : null, Roads, Width);
        _problem = _plan.Problem ?? "";
        if (_plan.Centres.Count < 3)
        {
            // nothing measurable yet
            _vis.ShowRoad(null, null);
            _vis.ShowGrade(null, null, null, 0);
            _proposals = [];
            _pieceView.Show(_proposals, GroundV);
            _hint = "";
            return;
        }
        IReadOnlyList<Vector2> c = _plan.Centres;
        Dictionary<int, float> pins = RoadPlanner.AllPins(Ed.Doc, _plan);
        _profile = RoadGrade.Profile(c, GroundV, Grade(), pins);
        _natural = RoadGrade.NaturalGrades(c, GroundV);
        // The worst cut and fill are measured per centre: a profile of 12 over ground at 10 gives
        // a fill of 2, and 8 over 10 gives a cut of 2.
        _cut = _fill = 0;
        for (int i = 0; i < c.Count; i++)
        {
            float d = _profile[i] - GroundV(c[i]);
            if (d > 0) _fill = Math.Max(_fill, d);
            else _cut = Math.Max(_cut, -d);
        }

        // An extension keeps the kind of the road it extends rather than the tool's `Kind`.
        RoadEdit define = RoadBuilder.Build(c,
            _plan.ExtendRoad >= 0 && _plan.ExtendRoad < Roads.Count ? Roads[_plan.ExtendRoad].Kind : Kind,
            _plan.StartDir, _plan.EndDir, _plan.Closes, _plan.Width);
        // Each preview point is raised to the highest of its profile and the ground under its
        // centre, left and right, plus 0.1, so it sits above the terrain.
        float[] heights = define.Points.Select((p, i) => MathF.Max(_profile[i],
            (float)Math.Max(Ground(p.Centre.X, p.Centre.Y),
                Math.Max(Ground(p.Left.X, p.Left.Y), Ground(p.Right.X, p.Right.Y)))) + 0.1f).ToArray();
        _vis.ShowRoad(define, heights);
        _vis.ShowGrade(c, _profile, _natural, MaxGrade);

        var notes = new List<string>();
        _proposals = _junctions.Detect(define,
            _plan.ExtendRoad >= 0 && _plan.ExtendRoad < Roads.Count ? Roads[_plan.ExtendRoad] : null);
        _pieceView.Show(_proposals, GroundV);
        // A crossing counts as missed when no proposed piece centre lies within 16 m of it.
        int missed = RoadSnap.Crossings(c, Roads, _plan.ExtendRoad)
            .Count(x => !_proposals.Any(p => Vector2.Distance(p.Centre, x) < 16f));
        if (_proposals.Count > 0)
            notes.Add(string.Join(" and ", _proposals.Select(p => p.Describe))
                + ": the roads are cut at its arms. AI cars drive one road at a time: they will not turn here.");
        else if (_snap.Hint != null)
            notes.Add(_snap.Hint + (_snap.Kind == SnapKind.Piece
                ? !RoadBuilder.IsWideWidth(_plan.Width) && (_snap.Road < 0 || _snap.Road >= Roads.Count || RoadBuilder.IsStandard(Roads[_snap.Road]))
                    ? " No piece fits (square on or about 41 degrees, 12 m or more of road, not planks)."
                    : " The intersection pieces are 10 m wide: a wide road gets none."
                : ""));
        if (missed > 0)
            notes.Add($"Crosses {missed} road{(missed > 1 ? "s" : "")} with no piece to fit: " +
                      "the game has no junctions, cars will not turn there.");
        // Grades are fractions, so a worst value of 0.12 reads as 12%.
        if (RoadGrade.MaxAbs(_natural) is float worst && worst > MaxGrade)
            notes.Add($"The ground is up to {worst * 100:0}% steep here (limit {MaxGrade * 100:0}%): " +
                      $"{(Conform ? "cut and fill will level it" : "the road follows it")}.");
        if (_plan.ExtendRoad >= 0) notes.Add(_plan.Closes ? "Closes the loop." : "Extends the road you started on.");
        if (_snap.Kind == SnapKind.Structure)
            notes.Add(_snap.Structure?.Source != null
                ? $"Meets the free arm of a junction ({_snap.Structure?.Source}): square on, at its height."
                : "Meets a bridge or ramp: heading and height follow it.");
        if (_plan.ExtendRoad >= 0 && _plan.ExtendRoad < Roads.Count && RoadBuilder.IsWideWidth(_plan.Width) != RoadBuilder.IsWideWidth(Width))
            notes.Add($"An extension keeps its road's width ({_plan.Width:0} m).");
        if (RoadBuilder.IsWideWidth(_plan.Width) && (_snap.Kind == SnapKind.Structure
                                                     || _draft.Start is { Kind: SnapKind.Structure }))
            notes.Add($"The structure's end is {(_snap.Kind == SnapKind.Structure ? _snap.Structure : _draft.Start!.Value.Structure)?.Width ?? 10:0} m wide: " +
                      $"a {_plan.Width:0} m road overhangs it.");
        _hint = string.Join("  ", notes);
    }

    private string SnapDescription() => _snap.Kind switch
    {
        SnapKind.ArmEnd => "The end of a road: the new road extends it.",
        SnapKind.Structure => _snap.Structure?.Source is string jx
            ? $"The free arm of a junction ({jx}): the road meets it square on."
            : "A bridge, jump or ramp end: the road meets it square on and at its height.",
        _ => "",
    };

    private void UpdateHover(Vector2 cur)
    {
        // Hovering shows the road under the cursor in red for bulldozing and blue otherwise, and
        // clears the handles and the draft preview.
        _hoverRoad = PickRoad(cur);
        var c = Mode == RoadMode.Bulldoze ? new Color(0.95f, 0.25f, 0.2f) : new Color(0.4f, 0.8f, 1f);
        _vis.ShowSelection(_hoverRoad >= 0 ? Roads[_hoverRoad] : null, GroundV, c);
        _vis.ShowHandles(null, GroundV, -1, -1, 1);
        _vis.ShowRoad(null, null);
        _vis.ShowGrade(null, null, null, 0);
        _hint = _hoverRoad >= 0
            ? $"Road {_hoverRoad + 1}: {Describe(Roads[_hoverRoad])}, {Roads[_hoverRoad].Points.Count} points, {Roads[_hoverRoad].Length():0} m"
            : "";
    }
}
