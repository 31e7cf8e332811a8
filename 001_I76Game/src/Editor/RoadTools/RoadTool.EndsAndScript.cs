using System;
using System.Collections.Generic;
using System.Linq;
using I76.Editor;
using I76.Editor.Intersections;
using I76.Editor.Objects;
using I76.Editor.Roads;
using I76.Formats.Assembly;
using I76.Formats.Mission.Edit;

namespace I76.Game.Editor.RoadTools
{
    public sealed partial class RoadTool : Godot.Node
    {
        private void UpdateSelect(System.Numerics.Vector2 cur, float scale)
        {
            // A selection can outlive its road after an undo or bulldoze shrinks the list, so both
            // the road and the point are cleared before they are used to index Roads.
            if (_sel >= Roads.Count) { _sel = -1; _selPt = -1; }
            // Hover picking runs only while nothing is selected; with a road selected, the hover
            // highlight would compete with the selection colour.
            _hoverRoad = _sel < 0 ? PickRoad(cur) : -1;
            var road = _sel >= 0 ? Roads[_sel] : null;

            // Dragging a point: every click is a point, so this is the whole of the editing.
            if (_dragPt >= 0 && road != null)
            {
                var target = _snap.Point;
                int last = road.Points.Count - 1;

                // Dragging an open end onto a structure keeps the end's facing, and adopts the
                // exact place the bridge has there.
                System.Numerics.Vector2? tangent = null;
                // Only the first and last points take a structure's facing. The start faces along
                // the structure's direction and the end faces against it, so the road runs out of
                // the bridge in both cases.
                if ((_dragPt == 0 || _dragPt == last) && _snap.Kind == SnapKind.Structure && _snap.Structure is { } at)
                    tangent = _dragPt == 0 ? at.Direction : -at.Direction;

                // A move under half a metre is ignored until the drag has moved once, so a plain
                // click on a handle does not rebuild the road; once _dragMoved is set, every later
                // frame follows the cursor, even back to the start.
                if (System.Numerics.Vector2.Distance(cur, _pressAt) > 0.5f || _dragMoved)
                {
                    _dragMoved = true;
                    _dragAfter = RoadOps.MovePoint(road, _dragPt, target,
                        _dragSingle ? 0 : Reach, tangent);
                    // The preview sits on the highest of the centre, left and right ground, plus
                    // 0.12 m, so it is not hidden in the terrain on a slope across the road.
                    _vis.ShowRoad(_dragAfter, _dragAfter.Points.Select(p => (float)
                        System.Math.Max(Ground(p.Centre.X, p.Centre.Y),
                        System.Math.Max(Ground(p.Left.X, p.Left.Y), Ground(p.Right.X, p.Right.Y))) + 0.12f).ToArray());
                }
                // Not snapped again: the preview says where it will drop, not where the cursor is.
                _vis.ShowSelection(null, GroundV, Godot.Colors.White);
                // _dragAfter is null until the first real move, so the handles show the road as it
                // stands until then.
                _vis.ShowHandles(_dragAfter ?? road, GroundV, _dragPt, _dragPt, scale);
                _hint = $"Moving point {_dragPt + 1} of {last + 1}{(_dragSingle ? " alone" : "")}. "
                      + (Conform ? "The ground under it is graded when you let go." : "");
                return;
            }

            _vis.ShowSelection(road ?? (_hoverRoad >= 0 ? Roads[_hoverRoad] : null),
                GroundV, road != null ? new Godot.Color(1.0f, 0.7f, 0.2f) : new Godot.Color(0.4f, 0.8f, 1.0f));

            // The point under the cursor, for the cursor feedback only.
            _hoverPt = -1;
            if (road != null)
            {
                var cam = Ed.Cam;
                var mouse = Ed.GetViewport().GetMousePosition();
                // This is a squared pixel distance, 196 at 1080 pixels high (about 14 pixels). It
                // scales with the viewport height, so at 2160 pixels the limit becomes 392.
                float best = 196 * Ed.GetViewport().GetVisibleRect().Size.Y / 1080f;
                for (int i = 0; i < road.Points.Count; i++)
                {
                    var c = road.Points[i].Centre;
                    // Map Y becomes negative Godot Z, and the handle is lifted 0.5 m off the
                    // ground, the same way the handles are drawn.
                    var wpos = _worldRoot.ToGlobal(new Godot.Vector3(c.X, GroundV(c) + 0.5f, -c.Y));
                    // A point behind the camera still unprojects to a screen position, and it
                    // could wrongly win the nearest test.
                    if (cam.IsPositionBehind(wpos)) continue;
                    float d = cam.UnprojectPosition(wpos).DistanceSquaredTo(mouse);
                    if (d < best) { best = d; _hoverPt = i; }
                }
            }
            _vis.ShowHandles(road, GroundV, _selPt, _hoverPt, scale);
            _vis.ShowRoad(null, null);
            _vis.ShowGrade(null, null, null, 0);

            _hint = road != null
                    ? $"Road {_sel + 1}: {Describe(road)}, {road.Points.Count} points, {road.Length():0} m"
                      + (_selPt >= 0 ? $", point {_selPt + 1} selected" : "") + "."
                    : (_hoverRoad >= 0 ? "Click to select this road." : "Click a road to select it.");
        }

        public string Readout()
        {
            if (IsStretch) return StretchReadout();
            // A plan with fewer than three centres has no length or grade worth reporting, so the
            // readout stays empty.
            if (_plan is { } p && _draft != null && p.Centres.Count >= 3)
                return $"{RoadCurves.Length(p.Centres):0} m   {p.Centres.Count} points   {p.Width:0} m wide\n"
                     + $"steepest ground {RoadGrade.MaxAbs(_natural ?? new float[1]) * 100:0}%   limit {MaxGrade * 100:0}%\n"
                     + $"cut {_cut:0.0} m   fill {_fill:0.0} m";
            return "";
        }

        public string Hint => _problem.Length > 0 ? _problem : _hint;
        public bool HintIsProblem => _problem.Length > 0;
        public int Selected => _sel;
        /// <summary>
        /// This is reported as a count of 0 or 1 for the test harness, not as the number of queued
        /// chunks.
        /// </summary>
        public int PendingPaint => _painter.Busy ? 1 : 0;
        public RoadPainter Painter => _painter;

        // ===== Road ends =====
        //
        // Every road gets its start and its end, in the panel, named for the place. Three
        // steps: read it (which junction each end is at, or what is under it), keep it when
        // the junction still stands, or choose now, while it is open.

        private void BuildEndSection(Godot.VBoxContainer bx, float s)
        {
            _endBox = new Godot.VBoxContainer();
            _endBox.AddThemeConstantOverride("separation", (int)(4 * s));
            var head = new Godot.Label { Text = "ROAD ENDS   (the selected road's)" };
            EditorStyle.Body(head, 15 * s);
            _endBox.AddChild(head);
            // The start row is built first, then the end row; _endLabels and _endButtons are keyed
            // by that flag, and SyncEnds reads them by the same keys.
            foreach (bool start in new[] { true, false })
            {
                var label = new Godot.Label { Text = start ? "START" : "END" };
                EditorStyle.Body(label, 14 * s);
                _endBox.AddChild(label);
                _endLabels[start] = label;
                var row = new Godot.HBoxContainer();
                row.AddThemeConstantOverride("separation", (int)(4 * s));
                foreach (var (end, name, why) in EndButtons)
                {
                    // These are per-iteration copies, so each button's lambda keeps its own end
                    // and side rather than sharing a loop variable.
                    bool atStart = start;
                    var side = end;
                    var b = EditorStyle.Button(name, () => SetRoadEnd(atStart, side), s, 15);
                    b.TooltipText = why;
                    b.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
                    row.AddChild(b);
                    _endButtons[(start, end)] = b;
                }
                _endBox.AddChild(row);
            }
            _endBox.AddChild(new Godot.HSeparator());
            bx.AddChild(_endBox);
        }

        /// <summary>
        /// Reads where the selected road's two ends are, shown and enabled accordingly.
        /// A change elsewhere (a different road, an undo) is seen on the next check.
        /// </summary>
        private void SyncEnds(bool force = false)
        {
            if (_endBox == null || !Godot.GodotObject.IsInstanceValid(_endBox)) return;
            bool show = Active && Mode == RoadMode.Select && _sel >= 0 && _sel < Roads.Count;
            _endBox.Visible = show;
            // The sentinel -2 can never equal a real selection, so the next time the box is shown
            // it always refreshes.
            if (!show) { _endsFor = (-2, -1, -1); return; }

            // The panel is rebuilt only when the selection, the roads or the pieces change
            // version; force skips this check after the panel itself makes an edit.
            var version = (_sel, Roads.Version, _junctions.Pieces.Version);
            if (!force && version == _endsFor) return;
            _endsFor = version;

            var road = Roads[_sel];
            var choices = Junctions.EndChoices(road.Kind);
            // _syncing makes SetRoadEnd ignore any button signal raised while the buttons are
            // being set; SetPressedNoSignal is used as well.
            _syncing = true;
            foreach (bool start in new[] { true, false })
            {
                var now = OpenEnd(road, start, out var why);
                _endLabels[start].Text = (start ? "START" : "END") + (now == null ? $"   ({why})" : "");
                foreach (var (end, _, _) in EndButtons)
                {
                    var b = _endButtons[(start, end)];
                    b.Visible = choices.Contains(end);
                    // A closed end keeps its buttons visible but disabled, and its label shows the
                    // reason.
                    b.Disabled = now == null;
                    b.SetPressedNoSignal(now is { } n && n == end);
                }
            }
            _syncing = false;
        }

        /// <summary>The end if the road can be finished off there right now, and otherwise why not.</summary>
        private RoadEnd? OpenEnd(RoadEdit road, bool atStart, out string why)
        {
            why = "";
            var at = Junctions.EndFrame(road, atStart).P;
            // An end within 3 m of a structure end counts as on a bridge or ramp, and it takes no
            // cap.
            if (_structures.Any(e => System.Numerics.Vector2.Distance(
                    new System.Numerics.Vector2(e.Position.X, e.Position.Z), at) < 3))
            { why = "on a bridge or ramp"; return null; }
            // Any end that the junctions report is open comes back as it is now, so the matching
            // button shows as pressed.
            if (_junctions.EndOf(road, atStart) is var (end, _))
                return end;
            why = RoadBuilder.IsStandard(road) ? "a junction or another road" : "a wide road";
            return null;
        }

        /// <summary>One End button: turn the end into what was asked for, or say why not.</summary>
        public void SetRoadEnd(bool atStart, RoadEnd want)
        {
            if (_syncing) return;
            if (_sel < 0 || _sel >= Roads.Count) { Ed.Toast("Select a road first", true); return; }
            var road = Roads[_sel];
            if (OpenEnd(road, atStart, out var why) == null)
            {
                Ed.Toast($"That end is {why}: only an open end takes a cap", true);
                // A refused request still resyncs, because the button that was clicked toggled
                // itself to pressed.
                SyncEnds(force: true);
                return;
            }
            var cmd = _junctions.SetEnd(road, atStart, want, out var reason, Conform);
            if (cmd == null)
            {
                // SetEnd may refuse without giving a reason; no toast is shown then, but the panel
                // is still resynced.
                if (reason.Length > 0) Ed.Toast(reason, true);
                SyncEnds(force: true);
                return;
            }
            Ed.Undo.Push(cmd);
            Godot.GD.Print($"editor roads: road {_sel} {(atStart ? "start" : "end")}: {Junctions.Describe(want)}; {_junctions.Pieces.Count} pieces");
            Ed.Toast($"Road {_sel + 1}, {(atStart ? "start" : "end")}: {Junctions.Describe(want)}");
            SyncEnds(force: true);
        }
        
        //   road cursor 3,3              where the cursor is, for the snapping below
        //   road click 3,3 [shift]       a click, as though the mouse button went down and up
        //   road drag 3,3 10,8           pick up nearest point, move to there
        //   road finish
        //   road select 3,3
        //   road split 3,3               cut the nearest road at the nearest point to there
        //   road insert 3,3              put a point in the nearest road there
        //   road bulldoze 3,3
        //   road upgrade 3,3
        //   road kind 4 | width 4 | grade 10 | conform 0 | shoulder 1 | snap grid 1
        //   road mode straight|arc|freehand|select | build ground|bridge|tunnel
        //   road piece <name> | stretch        choose the deck; read back the plan
        //   road end 3,3 start mend|rim|closure   an end, as the panel would set it
        //   road log        counts: roads, structure ends the snap may use, painter
        //   road structures where the snap has to come from
        //   road pieces     the detail pieces on the map, ours and the map's own

        public void Script(string line)
        {
            // The command name runs up to the first comma, and every argument after it is comma
            // separated; a command with no comma gets an empty argument list.
            var comma = line.IndexOf(',');
            string head = comma < 0 ? line : line[..comma];
            string[] args = comma < 0 ? Array.Empty<string>() : line[(comma + 1)..].Split(',');
            // Numbers are always parsed in the invariant culture, so "3.5" reads the same whatever
            // the machine's locale is.
            static float F(string[] a, int i) => float.Parse(a[i], System.Globalization.CultureInfo.InvariantCulture);

            switch (head)
            {
                case "mode": SetMode(Enum.Parse<RoadMode>(args[0], true)); break;
                case "off": Deactivate(); break;
                case "build":
                    SetBuild(Enum.Parse<BuildMode>(args[0], true));
                    break;
                case "piece":
                    PieceName = args[0] == "auto" ? "" : args[0];
                    _planKey = 0; SyncPanel();
                    break;
                case "stretch":
                {
                    // The whole plan, pieces and all, for the test to read back.
                    if (_stretch is { } s)
                        Godot.GD.Print($"editor roads: stretch {s.Mode} {(s.Ok ? s.Summary : "problem: " + s.Problem)}; warnings: {string.Join(" | ", s.Warnings)}");
                    else Godot.GD.Print("editor roads: no stretch");
                    break;
                }
                case "cursor": _virtual = args[0] == "off" ? null : new System.Numerics.Vector2(F(args, 0), F(args, 1)); break;
                case "click":
                    _virtual = new System.Numerics.Vector2(F(args, 0), F(args, 1));
                    UpdateSnap(_virtual.Value, 1);
                    switch (Mode)
                    {
                        case RoadMode.Straight:
                        case RoadMode.Arc:
                        case RoadMode.Freehand:
                            ClickDraw(args.Length > 2 && args[2] == "1", false);
                            break;
                        default: Press(shift: false, alt: false, dbl: false); break;
                    }
                    // What the UI loop would do a frame later.
                    _planKey = 0;
                    break;
                case "finish": Finish(false); break;
                // The select command moves the virtual cursor as well, so the snapping that
                // follows sees the same place.
                case "select": _virtual = new(F(args, 0), F(args, 1)); _sel = PickRoad(_virtual.Value); _selPt = -1; break;
                case "drag":
                {
                    var from = new System.Numerics.Vector2(F(args, 0), F(args, 1));
                    var to = new System.Numerics.Vector2(F(args, 2), F(args, 3));
                    _sel = PickRoad(from);
                    if (_sel < 0) { Godot.GD.Print("editor roads: nothing to drag there"); break; }
                    // The point you would pick up: drag then moves it there.
                    var pts = Roads[_sel].Points;
                    // MinBy over an empty road returns the default 0, and indexing then fails;
                    // PickRoad is relied on to return only a road that has points.
                    var k = Enumerable.Range(0, pts.Count)
                        .MinBy(i => System.Numerics.Vector2.DistanceSquared(pts[i].Centre, from));
                    _dragSingle = args.Length > 4 && args[4] == "single";
                    int reach = _dragSingle ? 0 : Reach;
                    var after = RoadOps.MovePoint(Roads[_sel], k, to, reach);
                    var sel = _sel;
                    // One step here: take it up, carry it down, let it go.
                    Edit(() => _junctions.Replace(sel, after, conform: false), "Move road point");
                    _selPt = k;
                    break;
                }
                case "insert":
                    _virtual = new System.Numerics.Vector2(F(args, 0), F(args, 1));
                    _sel = PickRoad(_virtual.Value);
                    InsertAt(_virtual.Value);
                    break;
                case "delete": DeleteSelection(); break;
                case "split":
                {
                    var at = new System.Numerics.Vector2(F(args, 0), F(args, 1));
                    _sel = PickRoad(at);
                    if (_sel < 0) break;
                    var pts = Roads[_sel].Points;
                    _selPt = Enumerable.Range(0, pts.Count)
                        .MinBy(i => System.Numerics.Vector2.DistanceSquared(pts[i].Centre, at));
                    SplitSelection();
                    break;
                }
                case "bulldoze":
                    {
                        int r = PickRoad(new System.Numerics.Vector2(F(args, 0), F(args, 1)));
                        if (r < 0) break;
                        Edit(() => _junctions.Remove(r), "Bulldoze road");
                        break;
                    }
                case "upgrade":
                    {
                        int r = PickRoad(new System.Numerics.Vector2(F(args, 0), F(args, 1)));
                        if (r < 0) break;
                        // In the upgrade command the kind comes from the third argument, after the
                        // two coordinates.
                        Edit(() => _junctions.SetKind(r, uint.Parse(args[2])), "Change road type");
                        break;
                    }
                case "end":
                    // `end X,Y [start|end] [mend|rim|closure]`
                    _sel = PickRoad(new System.Numerics.Vector2(F(args, 0), F(args, 1)));
                    _selPt = -1;
                    // The word "start" picks the start of the road, and any other word picks the
                    // end.
                    if (_sel >= 0) SetRoadEnd(args[2] == "start", Enum.Parse<RoadEnd>(args[3], true));
                    else Godot.GD.Print("editor roads: no road there");
                    break;
                case "kind": SetKind(uint.Parse(args[0]), false); break;
                case "width": SetWidth(F(args, 0), false); SyncPanel(); break;
                case "grade": MaxGrade = F(args, 0) / 100f; SyncPanel(); break;
                case "conform": Conform = args[0] == "1"; SyncPanel(); break;
                case "shoulder": Shoulder = F(args, 0); SyncPanel(); break;
                case "snap":
                {
                    bool v = args[1] == "1";
                    switch (args[0])
                    { case "angle": Snap.Angle = v; break; case "grid": Snap.Grid = v; break;
                      case "roads": Snap.Roads = v; break; case "structures": Snap.Structures = v; break; }
                    SyncPanel();
                    break;
                }
                case "pieces":
                    Godot.GD.Print($"editor pieces: {_junctions.Pieces.Count}, dirty {_junctions.Pieces.Dirty}");
                    foreach (var p in _junctions.Pieces.Items)
                        Godot.GD.Print($"  piece {p.Id}: {p.Def.Name} type {p.Data.ObjectType:x} at ({p.Data.Position.X:0.0}, {p.Data.Position.Y:0.0}, {p.Data.Position.Z:0.0}) yaw {p.Data.Yaw * 180 / MathF.PI:0.0}{(p.FromFile ? " (the map's)" : "")}");
                    break;
                case "log":
                    Godot.GD.Print($"editor roads: {Roads.Count} roads, {_structures.Count} structure ends (+{StructuresLeft} to read), dirty {Roads.Dirty}, painter " + (_painter.Busy ? "busy" : $"idle, last {_painter.LastChunks} chunks in {_painter.LastMs:0} ms"));
                    // A stretch test is about a straight, and all wrong in a long list of earlier ones.
                    for (int i = args.Length != 0 && args[0] == "all" ? 0 : Math.Max(0, Roads.Count - 3); i < Roads.Count; i++)
                        Godot.GD.Print($"  road {i}: kind {Roads[i].Kind}, width {RoadBuilder.WidthOf(Roads[i]):0.00}, {Roads[i].Points.Count} points, {Roads[i].Length():0} m" + (Roads[i].Points.Count > 0 ? $", from {Roads[i].Points[0].Centre} to {Roads[i].Points[^1].Centre}" : ""));
                    break;
                case "structures":
                    foreach (var at in _structures)
                        Godot.GD.Print($"  structure end ({at.Position.X:0}, {at.Position.Y:0.0}, {at.Position.Z:0}) dir ({at.Direction.X:0.00}, {at.Direction.Y:0.00}) width {at.Width:0.0} {(at.RoadLevel ? "road level" : "raised")}");
                    break;
                default: Godot.GD.PrintErr($"editor roads: unknown script command '{head}'"); break;
            }
        }

        public bool IsStretch
            => Active && Build != BuildMode.Ground && Mode is RoadMode.Straight or RoadMode.Arc or RoadMode.Freehand;

        /// <summary>The catalogue, which only exists once the Objects side has opened a map.</summary>
        private List<CatalogueItem> Catalogue
            => Ed.Install != null ? Ed.Objects.Catalogue : new();

        /// <summary>The pieces whose ends have already been made ready.</summary>
        private readonly HashSet<CatalogueItem> _endsReady = new();

        /// <summary>
        /// The pieces that fit the current build mode. The first time each is found, its
        /// ends are made ready.
        /// </summary>
        public List<CatalogueItem> StretchPiecesNow()
        {
            var mine = StretchPieces.For(Catalogue, Build);
            // The ends of each piece are prepared once only, the first time that piece is found
            // for any build mode.
            foreach (var item in mine)
                if (_endsReady.Add(item))
                    Ed.Objects.EnsureEnds(item);
            return mine;
        }

        /// <summary>The piece the row names, if it names one of those that fit this stretch.</summary>
        private CatalogueItem ChosenPiece
            => PieceName.Length == 0 ? null : StretchPiecesNow().FirstOrDefault(i => i.Name == PieceName);

        /// <summary>Choose the deck: ground, a bridge of one piece, or a tunnel of its level.</summary>
        public void SetBuild(BuildMode m, bool toast = true)
        {
            // Bridge and tunnel are drawn only in a drawing mode, so choosing one while the tool
            // is off switches it on in Straight mode.
            if (!Active && m != BuildMode.Ground) SetMode(RoadMode.Straight);
            // Starting a bridge from ground drawn would be a mix of two answers, so the ground
            // picks up where it stands and the bridge is where you would draw from now.
            if (Active && Build == BuildMode.Ground && m != BuildMode.Ground) ResumeGroundIfDrawn();
            Build = m;
            // A piece chosen for the other deck kind, a bridge piece for a tunnel for example, is
            // dropped.
            if (m == BuildMode.Ground || ChosenPiece == null
                || (m == BuildMode.Bridge) != StretchPieces.IsBridge(ChosenPiece))
                PieceName = "";     // back to the automatic choice, for this kind
            _stretch = null; _planKey = 0;
            if (m == BuildMode.Ground)
                _vis.ShowStretch(null, _ => null, _ => 0f);
            // Select, Split and Insert cannot draw a stretch, so they fall back to Straight.
            if (Mode is RoadMode.Select or RoadMode.Split or RoadMode.Insert && m != BuildMode.Ground)
                SetMode(RoadMode.Straight);
            SyncPanel();
            Ed.RoadToolChanged();
            if (toast)
                Ed.Toast(m switch
                {
                    BuildMode.Bridge => "Bridge: click where it starts, click toward the far end. It snaps to whole pieces and runs straight on one grade.",
                    BuildMode.Tunnel => "Tunnel: click where it starts, click toward the far end. One tunnel piece, level, with the road through it.",
                    _ => "Ground: the road follows the terrain.",
                });
        }

        /// <summary>
        /// The modulo 3 assumes the build modes are the three values 0 to 2, cycling ground,
        /// bridge, tunnel and back.
        /// </summary>
        public void CycleBuild() => SetBuild((BuildMode)(((int)Build + 1) % 3));
    }
}
