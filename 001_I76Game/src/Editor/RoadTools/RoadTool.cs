using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Godot;
using I76.Editor;
using I76.Editor.Intersections;
using I76.Editor.Objects;
using I76.Editor.Roads;
using I76.Formats.Assembly;
using I76.Formats.Mission;
using I76.Formats.Mission.Edit;
using I76.Game.Editor.Intersections;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Vector4 = System.Numerics.Vector4;
using RoadDrawMode = I76.Editor.Roads.DrawMode;

namespace I76.Game.Editor.RoadTools;

/// <summary>
/// The road tool: draws straight, curved and freeform roads, bridges and tunnels on the
/// map, and selects, edits, retypes and bulldozes existing roads. Each change settles the
/// junction pieces where roads meet and goes onto the editor's undo stack as one step.
/// </summary>
public sealed partial class RoadTool : Node
{
    /// <summary>Curves are drawn as cubics (start, two control points, end) rather than
    /// arcs. Toggled by choosing Curve again while idle.</summary>
    public static bool Cubic;
    /// <summary>Chaining: every click goes on with the road in hand, as Shift does for one click.</summary>
    public static bool Chain;
    private RoadVisuals _vis;
    private RoadPainter _painter;
    private Node3D _worldRoot;
    private Junctions _junctions;
    private PieceView _pieceView;
    private bool _piecesDirty;
    private Vector4? _pieceBounds;    // union of the changed piece bounds since the last repaint

    private RoadDraft _draft;
    private SnapResult _snap;
    private RoadPlan _plan;
    private float[] _profile;
    private float[] _natural;
    private float _cut;
    private float _fill;
    private ulong _lastClickMs;
    private int _planKey;
    private RoadEdit _dragAfter;
    private bool _dragSingle;
    private Vector2? _virtual;
    private Godot.Vector2 _lastClickPos;
    private bool _dragMoved;
    /// <summary>Where the press that grabbed a point was, so the drag measures the mouse's move from it.</summary>
    private Vector2 _pressAt;
    private Queue<Placement> _toDo;
    private bool _endsStale;
    private int _structVersion;
    private bool _structuresLogged;
    private VBoxContainer _endBox;
    private StretchPlan _stretch;
    private Button _angleB;
    private Button _gridB;
    private Button _roadsB;
    private Button _structB;
    private Button _chainB;
    private Button _conformB;
    private HSlider _gradeS;
    private HSlider _shoulderS;
    private Label _gradeL;
    private Label _shoulderL;
    private Label _readout;
    private Label _hintL;
    private PanelContainer _panel;
    private Control _brushPanel;
    private bool _syncing;
    private OptionButton _pieceOpt;
    private Label _pieceL;
    private Control _buildBox;
    private BuildMode _optionsFor;
    private int _uiFrame;

    public required MapEditor Ed { get; init; }
    public bool Active { get; private set; }
    public RoadMode Mode { get; private set; }
    private RoadStore Roads => Ed.Doc.Roads;

    /// <summary>The ground under a point: tile-native height when there is an opened
    /// level, zero otherwise.</summary>
    private double Ground(double x, double z) => Ed.Doc.Tiles == null
        ? 0f
        : RoadTerrain.Ground(Ed.Doc, x, z);
    private float GroundV(Vector2 p) => (float)Ground(p.X, p.Y);

    /// <summary>A road is being drawn or a point dragged.</summary>
    public bool Busy => _draft != null || _dragPt >= 0;

    public override void _Ready()
    {
        _worldRoot = (Node3D)Ed.Builder.Terrain.GetParent();
        _vis = new RoadVisuals(Ed.Builder, Ed.Is1997);
        _worldRoot.AddChild(_vis);
        _painter = new RoadPainter(Ed.Builder);
        Roads.Changed += OnRoadsChanged;

        // Without session pieces, an empty store is used, so junction handling always has a store
        // to work with.
        var pieces = IntersectionSession.Pieces ?? new PieceStore();
        _junctions = new Junctions(Roads, pieces, GroundV) { LevelDoc = Ed.Doc };
        _pieceView = new PieceView();
        _worldRoot.AddChild(_pieceView);
        pieces.Changed += OnPiecesChanged;
    }

    /// <summary>Mark an area where the intersection pieces are to be repainted.</summary>
    public void RepaintPieces(Vector4 bounds)
    {
        _piecesDirty = true;
        // Repaint areas accumulate as a union until the next repaint, so several changes in one
        // frame are all covered.
        _pieceBounds = _pieceBounds.HasValue ? RoadStore.Merge(_pieceBounds.Value, bounds) : bounds;
    }

    private void OnPiecesChanged(PieceChange c)
    {
        _piecesDirty = true;
        _pieceBounds = _pieceBounds.HasValue ? RoadStore.Merge(_pieceBounds.Value, c.Bounds) : c.Bounds;
    }

    public override void _ExitTree()
    {
        Roads.Changed -= OnRoadsChanged;
        // This unsubscribes from the same store that _Ready subscribed to, since Junctions was
        // built with it.
        _junctions.Pieces.Changed -= OnPiecesChanged;
        if (GodotObject.IsInstanceValid(_vis)) _vis.QueueFree();
        if (GodotObject.IsInstanceValid(_pieceView)) _pieceView.QueueFree();
    }

    private void OnRoadsChanged(RoadChange c)
    {
        // The game's model of the roads is the working set verbatim (replace, not merge).
        Ed.Builder.World.Mission.RoadOverride = Roads.ToSegments();
        _painter.Request(c.Bounds);
        // A selection whose index no longer exists in the store is dropped, together with its
        // point.
        if (_sel >= Roads.Count) { _sel = -1; _selPt = -1; }
        // Zeroing _planKey marks the plan as stale, as is done after every change to the clicks.
        _planKey = 0;
    }

    /// <summary>Switch the mode and activate the tool. Anything being drawn is dropped.</summary>
    public void SetMode(RoadMode m)
    {
        // Choosing Curve again while idle switches between arc and cubic curves.
        if (Active && m == RoadMode.Curve && Mode == RoadMode.Curve && !Busy) Cubic = !Cubic;
        Cancel();
        Mode = m;
        Active = true;
        // A selection is kept only in Select mode.
        if (m != RoadMode.Select) { _sel = -1; _selPt = -1; }
        Ed.RoadToolChanged();
        Ed.Toast(ModeHelp());
    }

    public void Deactivate()
    {
        if (!Active) return;
        Cancel();
        Active = false;
        _vis.Clear();
        Ed.RoadToolChanged();
    }

    public string ModeHelp() => IsStretch
        ? (Build == BuildMode.Bridge ? "Bridge" : "Tunnel") + ": click the start, click toward the far end (curves are laid straight). Shift+Tab: ground, bridge, tunnel."
        : Mode switch
        {
            RoadMode.Straight => "Straight road: click the start, click the end. Hold Shift on a click to chain on. Enter finishes.",
            RoadMode.Curve => Cubic ? "Cubic curve: start, two control points, end. Shift chains on." : "Curve: start, control point, end. Shift chains on. (8 again: cubic)",
            RoadMode.Freeform => "Freeform: click points to bend a spline through; Enter or a double click finishes.",
            RoadMode.Select => "Select a road to edit: drag a point, double-click to add one, Delete removes, K splits, T changes the type.",
            RoadMode.Upgrade => "Upgrade: click a road to give it the road type and width chosen in the panel.",
            _ => "Bulldoze: click a road to remove it. Ctrl+Z brings it back.",
        };

    public void Cancel()
    {
        _draft = null;
        _plan = null;
        _dragPt = -1;
        _dragAfter = null;
        _vis.ShowRoad(null, null);
        _vis.ShowGrade(null, null, null, 0);
        _vis.ShowStretch(null, _ => null, _ => 0);
        _stretch = null;
        _proposals = new List<Proposal>();
        // Showing an empty proposal list clears any junction pieces previewed for the dropped
        // draft.
        _pieceView.Show(_proposals, GroundV);
        _problem = _hint = "";
        _planKey = 0;
    }

    /// <summary>Apply a change to the working roads with the crossings along it, as one
    /// undo step. Returns whether any crossing changed, for the toast.</summary>
    private bool Edit(Func<IEditCommand> make, string name)
    {
        // The snapshot must be taken before the road change runs, so that Settle can tell which
        // crossings the change made, moved or removed.
        JunctionSnapshot snap = _junctions.Take();
        IEditCommand road = make();
        IEditCommand settled = _junctions.Settle(snap, name, Conform);
        // The road change and the junction settling go onto the undo stack together, so one undo
        // reverts both.
        Ed.Undo.Push(Junctions.Join(name, road, settled));
        return settled != null;
    }

    // ---- Input -----------------------------------------------------------

    /// <summary>Mouse: the left button clicks and drags for the tool. Right stays the camera.</summary>
    public bool HandleMouse(InputEventMouseButton mb)
    {
        if (!Active || mb.ButtonIndex != MouseButton.Left) return false;
        if (mb.Pressed)
        {
            // A double click is also recognised from two presses within 320 ms at nearly
            // the same screen point, besides the event's own flag.
            ulong now = Time.GetTicksMsec();
            // Two presses within 320 ms and less than 6 pixels apart count as a double click, even
            // when the event's own flag is not set.
            bool dbl = mb.DoubleClick
                || (now - _lastClickMs < 320 && _lastClickPos.DistanceTo(mb.Position) < 6);
            // The time and position are recorded on every press, so a third quick press also reads
            // as a double click against the second.
            _lastClickMs = now;
            _lastClickPos = mb.Position;
            Press(mb.ShiftPressed, mb.AltPressed, dbl);
        }
        else Release();
        return true;
    }

    /// <summary>Keys for the road tool; the mode keys work even while it is inactive.</summary>
    public bool HandleKey(InputEventKey k)
    {
        bool ctrl = k.CtrlPressed;
        switch (k.Keycode)
        {
            // 7, 8, 9 choose how a road is drawn; 0 selects.
            case Key.Key7: case Key.Kp7: if (ctrl) break; SetMode(RoadMode.Straight); return true;
            case Key.Key8: case Key.Kp8: if (ctrl) break; SetMode(RoadMode.Curve); return true;
            case Key.Key9: case Key.Kp9: if (ctrl) break; SetMode(RoadMode.Freeform); return true;
            case Key.Key0: case Key.Kp0: if (ctrl) break; SetMode(RoadMode.Select); return true;
        }
        if (!Active) return false;
        switch (k.Keycode)
        {
            // Escape unwinds one step: the shape in hand first, then the selection.
            case Key.Escape:
                // Key repeats are ignored, so holding Escape unwinds only one step.
                if (k.Echo) break;
                if (Busy) { Cancel(); return true; }
                if (_sel >= 0) { _sel = -1; _selPt = -1; return true; }
                return false;
            case Key.Tab when k.ShiftPressed && !k.Echo && Mode is RoadMode.Straight or RoadMode.Curve or RoadMode.Freeform:
                CycleBuild();   // ground roads cycle ground, bridge, tunnel
                return true;
            case Key.Enter: case Key.KpEnter:
                if (k.Echo || _draft == null) break;
                if (IsStretch) CommitStretch(false); else Finish(false);
                return true;
            case Key.Backspace:   // takes back the last click
                if (k.Echo || _draft == null) break;
                // Taking back the only click drops the whole draft.
                if (_draft.Clicks.Count > 1) _draft.Clicks.RemoveAt(_draft.Clicks.Count - 1); else Cancel();
                _planKey = 0;
                return true;
            case Key.Delete:
                if (k.Echo || Mode != RoadMode.Select || _sel < 0) break;
                DeleteSelection();
                return true;
            case Key.Insert:
                if (k.Echo || Mode != RoadMode.Select || _sel < 0) break;
                if (Cursor() is not Vector2 kp) break;
                InsertAt(kp);
                return true;
            case Key.K:
                if (ctrl || k.Echo || Mode != RoadMode.Select || _sel < 0) break;
                SplitSelection();   // K: cut the selected road in two at the selected point
                return true;
            case Key.T:
                if (ctrl || k.Echo || _sel < 0) break;
                // The road type cycles through kinds 0, 1 and 2.
                SetKind((Kind + 1) % 3, true);   // T: the road's type changes
                return true;
            case Key.X:
                if (ctrl || k.Echo) break;
                SetMode(RoadMode.Bulldoze);
                return true;
            case Key.U:
                if (ctrl || k.Echo) break;
                SetMode(RoadMode.Upgrade);
                return true;
            case Key.V:
                if (ctrl || k.Echo) break;
                Snap.Angle = !Snap.Angle;
                Ed.Toast(Snap.Angle ? "Angle snap on (15 degrees)" : "Angle snap off");
                SyncPanel();
                return true;
            case Key.H:
                if (ctrl || k.Echo) break;
                Snap.Grid = !Snap.Grid;
                Ed.Toast(Snap.Grid ? $"Grid snap on ({Snap.GridSize:0} m)" : "Grid snap off");
                SyncPanel();
                return true;
            case Key.C:   // chaining
                if (ctrl || k.Echo) break;
                Chain = !Chain;
                Ed.Toast(Chain ? "Chaining on: each click goes on" : "Chaining off (Shift chains one click)");
                SyncPanel();
                return true;
            case Key.O:   // cut and fill the ground under new roads
                if (ctrl || k.Echo) break;
                Conform = !Conform;
                Ed.Toast(Conform ? "The ground is cut and filled under new roads" : "Roads follow the ground as it is");
                SyncPanel();
                return true;
        }
        return false;
    }

    /// <summary>Where a click or a keystroke applies: the typed point if there is one,
    /// otherwise the ground mouse position.</summary>
    private Vector2? Cursor() => _virtual ?? (Ed.Hit is Vector3 h ? new Vector2(h.X, h.Z) : null);

    private void Press(bool shift, bool alt, bool dbl)
    {
        // A press with no typed point and no ground under the mouse does nothing.
        if (Cursor() is not Vector2 p) return;
        switch (Mode)
        {
            case RoadMode.Straight: case RoadMode.Curve: case RoadMode.Freeform:
                ClickDraw(shift, dbl);
                break;
            case RoadMode.Select:
                // A point of the selected road: grab it for a drag.
                if (_hoverPt >= 0 && _sel >= 0)
                {
                    _selPt = _hoverPt; _dragPt = _hoverPt; _dragSingle = alt;
                    _dragAfter = null; _dragMoved = false; _pressAt = p;
                    break;
                }
                // A double click on the road's line adds a point there.
                if (dbl && _sel >= 0 && NearSelected(p)) { InsertAt(p); break; }
                // Otherwise pick the nearest road, or deselect on empty ground.
                _sel = PickRoad(p);
                _selPt = -1;
                break;
            case RoadMode.Upgrade:
                int u = PickRoad(p);
                if (u >= 0)
                {
                    // The width rides along only when its class (narrow or wide) differs.
                    bool sameWidth = RoadBuilder.IsWideWidth(RoadBuilder.WidthOf(Roads[u])) == RoadBuilder.IsWideWidth(Width);
                    // A road already of this kind and width class is left alone, and no undo step
                    // is made.
                    if (Roads[u].Kind == Kind && sameWidth) { Ed.Toast("Already " + Describe(Kind, Width)); break; }
                    bool settled = Edit(() => RoadEditing.Retype(Ed.Doc, Roads, u, Kind, sameWidth ? null : Width), "Change road type");
                    Ed.Toast($"Road {u + 1}: {Describe(Kind, Width)}{(settled ? "; the junctions beside it changed" : "")}");
                }
                break;
            case RoadMode.Bulldoze:
                int b = PickRoad(p);
                if (b >= 0)
                {
                    int n = Roads[b].Points.Count;
                    bool cut = Edit(() => RoadEditing.Bulldoze(Ed.Doc, Roads, b), "Bulldoze road");
                    Ed.Toast($"Bulldozed a road of {n} points{(cut ? "; the junctions beside it changed" : "")} (Ctrl+Z brings it back; the ground stays as it was graded)");
                }
                break;
        }
    }

    /// <summary>End a drag: give the edited run back, settling the crossings with the
    /// change so it undoes as one step.</summary>
    private void Release()
    {
        if (_dragPt < 0) return;
        // A press on a point without any movement commits nothing, and neither does a drag that
        // produced no edit.
        if (_dragAfter != null && _dragMoved && _sel >= 0)
        {
            int reach = _dragSingle ? 0 : Reach;
            // The selection, point and edit are copied into locals so the lambda passed to Edit
            // doesn't read fields that change handlers such as OnRoadsChanged may reset.
            int sel = _sel, pt = _dragPt; RoadEdit after = _dragAfter;
            // The replaced window spans the drag reach plus two points on each side. With Alt (a
            // single-point drag) reach is 0, so dragging point 5 rewrites points 3 to 7.
            bool cut = Edit(() => RoadEditing.Replace(Ed.Doc, Roads, sel, after, pt - reach - 2, pt + reach + 2, Conform, Grade(), Shoulders(), "Move road point"), "Move road point");
            Ed.Toast((_dragSingle ? "Moved a point" : "Moved the road") + (cut ? "; its junctions followed" : ""));
        }
        _dragPt = -1;
        _dragAfter = null;
        _vis.ShowRoad(null, null);
    }

    private RoadGrade.Settings Grade() => new(MaxGrade, 30f);
    private RoadTerrain.Settings Shoulders() => new(8, Shoulder);
    private static string Describe(uint kind, float width) =>
        RoadBuilder.IsWideWidth(width) ? "wide " + RoadBuilder.KindName(kind).ToLowerInvariant() : RoadBuilder.KindName(kind);
    private static string Describe(RoadEdit r) => Describe(r.Kind, RoadBuilder.WidthOf(r));

    /// <summary>A click while drawing: the first starts a road, the rest add points and
    /// finish it once its shape is complete or it ends on another road.</summary>
    private void ClickDraw(bool shift, bool dbl)
    {
        if (IsStretch) { ClickStretch(shift); return; }
        Vector2 p = _snap.Point;
        if (_draft == null)
        {
            _draft = new RoadDraft { Mode = DrawMode(), Start = _snap };
            _draft.Clicks.Add(p);
            _planKey = 0;
            return;
        }
        bool onRoad = _snap.Kind is SnapKind.RoadEnd or SnapKind.RoadSide or SnapKind.Junction;
        // A click on the last point again finishes on a double click, and always for freeform.
        if (_draft.Clicks.Count > 0 && Vector2.Distance(_draft.Clicks[^1], p) < 1f)
        {
            if (dbl || Mode == RoadMode.Freeform) Finish(false);
            return;
        }
        _draft.Clicks.Add(p);
        // Clicks needed for one piece: 2 for a straight, 3 for an arc (start, control point, end),
        // 4 for a cubic.
        int needed = Mode == RoadMode.Curve ? (Cubic ? 4 : 3) : 2;
        bool chain = shift || Chain;
        switch (Mode)
        {
            case RoadMode.Straight:
                // A straight road finishes on its second click, unless chaining is on and the
                // click is off any road. In that case the clicks keep adding points.
                if (onRoad || !chain) Finish(true);
                break;
            case RoadMode.Curve:
                if (_draft.Clicks.Count < needed) break;
                if (onRoad || !chain) Finish(true);
                else
                {
                    // Chaining: the curve is kept and the next one starts at its end.
                    _draft.Done.Add(RoadPlanner.Path(_draft.Mode, _draft.Clicks));
                    // The next curve starts from the end of the one just kept, so the chained
                    // pieces join.
                    _draft.Clicks = new List<Vector2> { p };
                }
                break;
            case RoadMode.Freeform:
                // A freeform road finishes by itself only when a click lands on a road and it has
                // at least two clicks. Otherwise it waits for Enter or a repeated click.
                if (onRoad && _draft.Clicks.Count >= 2) Finish(true);
                break;
        }
        _planKey = 0;
    }

    private RoadDrawMode DrawMode() => Mode switch
    {
        RoadMode.Curve => Cubic ? RoadDrawMode.Cubic : RoadDrawMode.Arc,
        RoadMode.Freeform => RoadDrawMode.Spline,
        _ => RoadDrawMode.Straight,
    };

    /// <summary>Plan and commit the road in hand with the junctions it makes.
    /// endClicked: the last click may join the road to what it snapped onto.</summary>
    private void Finish(bool endClicked)
    {
        if (_draft == null) return;
        RoadDraft draft = _draft;
        List<Vector2> path = RoadPlanner.DraftPath(draft, null);
        // The end joins another road only when this click finished the road and snapped onto a
        // road end, a road side or a junction; otherwise the road ends free.
        SnapResult? end = endClicked && _snap.Kind is SnapKind.RoadEnd or SnapKind.RoadSide or SnapKind.Junction ? _snap : null;
        // A start snapped onto a road side is not carried into the plan; only a road end or a
        // junction start joins.
        SnapResult? start = draft.Start is SnapResult s && s.Kind is SnapKind.RoadEnd or SnapKind.Junction ? s : null;
        RoadPlan plan = RoadPlanner.Plan(path, Kind, start, end, Roads, Width);
        // A plan with a problem is reported and the draft is kept, so the user can keep clicking
        // or cancel.
        if (plan.Problem != null) { Ed.Toast(plan.Problem, true); return; }

        JunctionSnapshot before = _junctions.Take();
        int piecesBefore = _junctions.Pieces.Count;
        var made = RoadPlanner.Commit(Ed.Doc, Roads, plan, Conform, Grade(), Shoulders(), null);
        if (!made.HasValue) { Ed.Toast("Could not make that road", true); return; }
        (RoadCommand command, RoadTerrain.Result terrain) = made.Value;
        IEditCommand settled = _junctions.Settle(before, "Junctions", Conform);
        Ed.Undo.Push(Junctions.Join(command.Name, command, settled));

        // Nothing is selected when junctions changed. Otherwise the selection is the extended
        // road, or the last road in the store for a new one.
        _sel = settled != null ? -1 : plan.ExtendRoad >= 0 ? plan.ExtendRoad : Roads.Count - 1;
        string what = plan.Closes ? "Closed a loop" : plan.ExtendRoad >= 0 ? "Extended road" : RoadBuilder.IsWideWidth(plan.Width) ? "Wide road" : "Road";
        string earth = terrain == null || !Conform ? "" : $"; cut {terrain.MaxCut:0.0} m, fill {terrain.MaxFill:0.0} m";
        // This counts net new pieces. If the settling removed as many pieces as it placed, this is
        // zero and the toast falls back to "junctions changed".
        int placed = _junctions.Pieces.Count - piecesBefore;
        string junctions = placed > 0
            ? $"; {placed} intersection piece{(placed > 1 ? "s" : "")} placed"
            : settled != null ? "; junctions changed" : "";
        Ed.Toast($"{what}: {plan.Centres.Count} points, {RoadCurves.Length(plan.Centres):0} m{earth}{junctions}");
        Cancel();
    }

    /// <summary>The road whose line passes nearest a ground point, within 7 metres, or -1.</summary>
    private int PickRoad(Vector2 p)
    {
        int best = -1;
        // 49 is 7 squared, so only roads whose line comes within 7 metres can be picked.
        float bestD2 = 49f;
        for (int r = 0; r < Roads.Count; r++)
        {
            Vector4 box = RoadStore.Bounds(Roads[r]);
            // Cheap rejection by bounding box: X and Y are the minimum corner, Z and W the
            // maximum. The 8 m margin exceeds the 7 m pick radius, so no road in reach is skipped.
            if (p.X < box.X - 8f || p.X > box.Z + 8f || p.Y < box.Y - 8f || p.Y > box.W + 8f) continue;
            List<RoadEditPoint> pts = Roads[r].Points;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                Vector2 a = pts[i].Centre;
                Vector2 ab = pts[i + 1].Centre - a;
                float len2 = ab.LengthSquared();
                // A zero-length segment (two points on top of each other) projects to its start
                // instead of dividing by zero. t is clamped, so the nearest point stays on the
                // segment.
                float t = len2 < 1e-6f ? 0f : Math.Clamp(Vector2.Dot(p - a, ab) / len2, 0f, 1f);
                float d2 = Vector2.DistanceSquared(p, a + ab * t);
                if (d2 < bestD2) { bestD2 = d2; best = r; }
            }
        }
        return best;
    }

    private bool NearSelected(Vector2 p) => _sel >= 0 && PickRoad(p) == _sel;

    /// <summary>Add a point to the selected road where its line passes nearest p.</summary>
    private void InsertAt(Vector2 p)
    {
        if (_sel < 0) return;
        List<RoadEditPoint> pts = Roads[_sel].Points;
        int seg = -1;
        float bestD2 = float.MaxValue;
        Vector2 at = default;
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            Vector2 a = pts[i].Centre;
            Vector2 ab = pts[i + 1].Centre - a;
            float len2 = ab.LengthSquared();
            float t = len2 < 1e-6f ? 0f : Math.Clamp(Vector2.Dot(p - a, ab) / len2, 0f, 1f);
            Vector2 q = a + ab * t;
            float d2 = Vector2.DistanceSquared(p, q);
            if (d2 < bestD2) { bestD2 = d2; seg = i; at = q; }
        }
        // seg stays -1 when the road has fewer than two points, since there is then no segment to
        // add a point to.
        if (seg < 0) return;
        RoadEdit edited = RoadOps.InsertPoint(Roads[_sel], seg, at);
        // This goes onto the undo stack directly, without settling junctions, and with grading off
        // and an empty replace range.
        Ed.Undo.Push(RoadEditing.Replace(Ed.Doc, Roads, _sel, edited, 0, 0, false, null, null, "Add road point"));
        // The new point sits after the start of its segment, so its index is seg + 1.
        _selPt = seg + 1;
        Ed.Toast("Added a point");
    }
}
