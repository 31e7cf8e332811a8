/*
 * Lays roads, bridges and tunnels span by span: a first click opens a straight draft, pointer
 * moves re-plan the span, and a second click commits it. Each pointer move runs UpdateStretch,
 * which plans the stretch from the draft's first click to the snapped point, but only when a hash
 * of its inputs changes; setting _planKey to 0 forces the next call to re-plan. CommitStretch lays
 * the plan as one undo step and, when chaining, opens a new draft at the span's end. The rest
 * builds the side panel and palette rows and keeps their pressed states in step with the build
 * mode, the piece choice and the snap settings.
 */
using System.Linq;
using Godot;
using I76.Editor;
using I76.Editor.Intersections;
using I76.Editor.Objects;
using I76.Editor.Roads;
using I76.Formats.Assembly;
using I76.Formats.Mission.Edit;

namespace I76.Game.Editor.RoadTools;

public sealed partial class RoadTool : Godot.Node
{
    /// <summary>
    /// Ends a ground draft that has at least two clicks or finished segments, then keeps drawing
    /// from the end of the road just laid, if that end lies within 2 m of the last click.
    /// </summary>
    private void ResumeGroundIfDrawn()
    {
        var draft = _draft;
        // Because && binds tighter than ||, this returns when there is no draft, or when it has
        // fewer than two clicks and no finished segments.
        if (draft == null || draft.Clicks.Count < 2 && draft.Done.Count == 0) return;
        // The last click is read before Finish, since finishing replaces the draft.
        var last = draft.Clicks[^1];
        Finish(false);
        // If Finish left a draft open, nothing was laid, so there is no road end to resume from.
        if (_draft != null) return;
        // Uses the selected road if the index is in range, or else the newest road; with no roads
        // this gives -1, which the next check rejects.
        var road = _sel >= 0 && _sel < Roads.Count ? _sel : Roads.Count - 1;
        if (road >= 0 && Roads[road].Points.Count > 1)
        {
            var points = Roads[road].Points;
            if (System.Numerics.Vector2.Distance(points[^1].Centre, last) < 2f)
                Resume(last, new SnapResult(Roads[road].Points[^1].Centre, SnapKind.RoadEnd, road, Roads[road].Points.Count - 1, false, null, null));
        }
    }

    /// <summary>
    /// Opens a new straight draft whose start snap ties the next span to an existing road end or
    /// structure, with the given point as its first click.
    /// </summary>
    private void Resume(System.Numerics.Vector2 at, SnapResult start)
    {
        _draft = new RoadDraft { Mode = I76.Editor.Roads.DrawMode.Straight, Start = start };
        _draft.Clicks.Add(at);
        // Zeroing the key makes the next UpdateStretch re-plan from this start.
        _planKey = 0;
    }

    /// <summary>
    /// A click with no draft opens one at the snapped point; a click with a draft commits the span.
    /// Shift is passed on so that it chains like the Chain toggle.
    /// </summary>
    private void ClickStretch(bool shift)
    {
        if (_draft == null)
        {
            _draft = new RoadDraft { Mode = I76.Editor.Roads.DrawMode.Straight, Start = _snap };
            _draft.Clicks.Add(_snap.Point);
            _planKey = 0;
            return;
        }
        CommitStretch(shift);
    }

    /// <summary>
    /// Re-plans first so that the span laid matches the current pointer, then commits it, records
    /// the undo step and reports the result.
    /// </summary>
    private void CommitStretch(bool shift)
    {
        if (_draft == null) return;
        // Forces UpdateStretch to re-plan even if its inputs have not changed.
        _planKey = 0;
        UpdateStretch();
        var plan = _stretch;
        if (plan == null) return;
        if (!plan.Ok)
        {
            Ed.Toast(plan.Problem ?? "Nothing to lay", true);
            return;
        }
        var start = _draft.Start;
        // In tunnel mode the junctions are captured before the commit, so Settle can compare them
        // with the state after it and merge its changes into the same undo step.
        var before = Build == BuildMode.Tunnel ? _junctions.Take() : null;
        var result = RoadStructures.Commit(Ed.Doc, Ed.Objects.Layer, Roads, plan, Ed.Objects.CutRoads, Grade(), Shoulders(), Kind, start, Conform);
        if (result == null)
        {
            Ed.Toast("Could not lay that", true);
            return;
        }
        var junctions = before != null ? _junctions.Settle(before, "Junctions", Conform) : null;
        // The road command and any junction changes are joined into one undo entry, so a single
        // undo reverts both.
        Ed.Undo.Push(I76.Editor.Intersections.Junctions.Join(result.Command.Name, result.Command, junctions));
        // Adds the warning count to the message, for example "  (1 warning)" or "  (3 warnings)";
        // with no warnings nothing is added.
        Ed.Toast(result.Message + (plan.Warnings.Count > 0 ? $"  ({plan.Warnings.Count} warning{(plan.Warnings.Count > 1 ? "s" : "")})" : ""), false);
        var chain = shift || Chain;
        // Cancel clears the draft, so a chained span is always started again through Resume.
        Cancel();
        _sel = -1;
        if (!chain) return;
        if (plan.Mode == BuildMode.Bridge)
        {
            // A bridge chains from its deck end: the attach point sits at the plan's end height
            // and faces along the span's direction, so the next span meets the deck square and at
            // its level.
            var deck = new StructureAttach.Attach(new System.Numerics.Vector3(plan.End.X, plan.EndHeight, plan.End.Y), plan.Dir, 10f, false) { Slope = plan.Grade };
            Resume(plan.End, new SnapResult(plan.End, SnapKind.Structure, -1, -1, false, deck, null));
            return;
        }
        if (Roads.Count > 0)
        {
            // The road whose end the span finished on, or the newest one
            var road = Roads.Count - 1;
            // The loop keeps the highest index whose last point is within 2 m of the span's end;
            // if none is close, the newest road is used.
            for (var i = 0; i < Roads.Count; i++)
                if (System.Numerics.Vector2.Distance(Roads[i].Points[^1].Centre, plan.End) < 2f) road = i;
            Resume(plan.End, new SnapResult(plan.End, SnapKind.RoadEnd, road, Roads[road].Points.Count - 1, false, null, null));
        }
    }

    /// <summary>
    /// Re-plans the stretch from the draft's first click to the snapped point and shows it; with no
    /// draft it clears the stretch preview.
    /// </summary>
    private void UpdateStretch()
    {
        if (_draft == null)
        {
            _stretch = null;
            _vis.ShowStretch(null, _ => null, _ => 0f);
            return;
        }
        // The key covers everything the plan reads: both ends, build mode, piece, cut and fill,
        // steepest grade, and the versions of the object layer and of the roads, so edits
        // elsewhere also force a re-plan.
        var key = System.HashCode.Combine(_snap.Point, _draft.Start?.Point, Build, PieceName, Conform, MaxGrade, Ed.Objects.Layer.Version, Roads.Version);
        if (key == _planKey) return;
        _planKey = key;
        // The ground road, grade and piece-proposal previews are cleared so that only the stretch
        // preview shows.
        _vis.ShowRoad(null, null);
        _vis.ShowGrade(null, null, null, 0f);
        _proposals = [];
        _pieceView.Show(_proposals, GroundV);
        float? startHeight = null;
        System.Numerics.Vector2? heading = null;
        if (_draft.Start is { Kind: SnapKind.Structure, Structure: { } deck })
        {
            // Meet a deck or a ramp square and at its height
            startHeight = deck.Position.Y;
            heading = deck.Direction;
        }
        else if (_draft.Start is { Kind: SnapKind.RoadEnd } end)
            startHeight = GroundV(end.Point);
        // Read once so the map test below can use it on every sample.
        var world = Ed.Builder.World;
        var plan = RoadStructures.Plan(new StretchQuery
        {
            Catalogue = Catalogue,
            Mode = Build,
            Start = _draft.Clicks[0],
            Aim = _snap.Point,
            Ground = GroundV,
            Only = ChosenPiece,
            Heading = heading,
            StartHeight = startHeight,
            MaxGrade = MaxGrade,
            OnMap = p => p.X > 5f && p.Y > 5f && world.BilinearHeight(p.X, p.Y) > -1d && Ed.Doc.Has((int)(p.X / 5f), (int)(p.Y / 5f)),
        });
        _stretch = plan;
        // Stored as an empty string rather than null when the plan has no problem.
        _problem = plan.Problem ?? "";
        // A good plan's hint is its summary, notes and warnings joined by two spaces; a failed
        // plan shows no hint.
        _hint = plan.Ok ? string.Join("  ", new[] { plan.Summary }.Concat(plan.Notes).Concat(plan.Warnings)) : "";
        _vis.ShowStretch(plan, MeshOf, GroundV);
    }

    /// <summary>
    /// Returns the editing mesh of a catalogue item, or null when the item has no definition or no
    /// mesh is found for it.
    /// </summary>
    private Mesh? MeshOf(CatalogueItem item)
    {
        if (item.Definition.Length > 0 && Ed.Builder.Scenery.EditMeshOf(item.Definition) is { } edit)
            return edit.Item1;
        return null;
    }

    /// <summary>
    /// Text for the panel's readout: a prompt before a bridge or tunnel is started, the problem if
    /// the plan failed, or else the tiling, length, grade and end heights.
    /// </summary>
    private string StretchReadout()
    {
        var plan = _stretch;
        if (plan == null)
            return Build != BuildMode.Ground ? "Click the start of the " + (Build == BuildMode.Bridge ? "bridge" : "tunnel") + "." : "";
        if (!plan.Ok) return plan.Problem ?? "";
        var warnings = plan.Warnings.Count > 0 ? $"\n{plan.Warnings.Count} warning{(plan.Warnings.Count > 1 ? "s" : "")}" : "";
        // The grade is shown as a signed percentage with one decimal, so 0.034 becomes "+3.4" and
        // exactly zero shows "0".
        return $"{plan.Tiling.Describe()}\n{plan.Run:0} m   grade {plan.Grade * 100f:+0.0;-0.0;0}%\nstart {plan.StartHeight:0.0} m   end {plan.EndHeight:0.0} m{warnings}";
    }

    /// <summary>The props panel's ROADS rows (the build section has its own, BuildBuildSection).</summary>
    public void BuildPalette(VBoxContainer tools, float s)
    {
        // Cleared because the rows are rebuilt each time this runs.
        _modeButtons.Clear();
        tools.AddChild(new HSeparator());
        var head = new Label { Text = "ROADS" };
        EditorStyle.Title(head, 18 * s);
        tools.AddChild(head);
        // AllowUnpress lets the lit mode button be pressed again to turn it off.
        var group = new ButtonGroup { AllowUnpress = true };
        foreach (var (mode, name, key, tip) in Modes)
        {
            var b = EditorStyle.Button(name + "   " + key, () => SetMode(mode), s, toggle: true);
            b.ButtonGroup = group;
            b.TooltipText = tip;
            b.Alignment = HorizontalAlignment.Left;
            b.CustomMinimumSize = new Vector2(178 * s, 38 * s);
            tools.AddChild(b);
            _modeButtons[mode] = b;
        }
        foreach (var (mode, text, tip) in new (BuildMode Mode, string Text, string Tip)[]
        {
            (BuildMode.Bridge, "BRIDGE", "Lay a bridge in whole deck pieces on one grade, over a valley, river or road (Shift+Tab cycles ground, bridge, tunnel)"),
            (BuildMode.Tunnel, "TUNNEL", "Lay a tunnel through a hill with the road running through it (Shift+Tab cycles ground, bridge, tunnel)"),
        })
        {
            // Copied into a local so that each button's handler keeps its own mode.
            var m = mode;
            // These two buttons share no group, so they can both be dark; SyncBuild lights them.
            var b = EditorStyle.Button("    " + text, () =>
            {
                // A second press while the mode is on goes back to the ground
                if (Active && Build == m) SetBuild(BuildMode.Ground); else SetBuild(m);
            }, s, toggle: true);
            b.TooltipText = tip;
            b.Alignment = HorizontalAlignment.Left;
            b.CustomMinimumSize = new Vector2(178 * s, 38 * s);
            tools.AddChild(b);
            _buildPalette[m] = b;
        }
    }

    /// <summary>
    /// The three build modes as a strip of buttons and, when one of the two structures is on, a
    /// piece choice beside it (AUTO picks the pieces that fit the span, a named one repeats it).
    /// </summary>
    private void BuildBuildSection(VBoxContainer bx, float s)
    {
        // Builds the build-mode strip and the piece picker below it; SyncBuild fills the picker
        // and decides whether it shows.
        var head = new Label { Text = "BUILD ON   (Shift+Tab)" };
        EditorStyle.Body(head, 15 * s);
        bx.AddChild(head);
        var strip = new HBoxContainer();
        strip.AddThemeConstantOverride("separation", (int)(6 * s));
        var group = new ButtonGroup();
        foreach (var (mode, text, tip) in new (BuildMode Mode, string Text, string Tip)[]
        {
            (BuildMode.Ground, "GROUND", "The road follows the terrain (graded and cut and filled as set below)"),
            (BuildMode.Bridge, "BRIDGE", "Straight deck pieces end to end on one grade; the terrain under them is left, apart from a pier of ground under each joint"),
            (BuildMode.Tunnel, "TUNNEL", "A tunnel piece through a hill, level, with the road through it and the ground levelled under its mountain"),
        })
        {
            // Copied into a local so that each button's handler keeps its own mode.
            var m = mode;
            var b = EditorStyle.Button(text, () => SetBuild(m), s, 17, toggle: true);
            b.ButtonGroup = group;
            b.TooltipText = tip;
            b.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            strip.AddChild(b);
            _buildButtons[mode] = b;
        }
        bx.AddChild(strip);
        _buildBox = new VBoxContainer();
        _buildBox.AddThemeConstantOverride("separation", (int)(4 * s));
        _pieceL = new Label { Text = "PIECE" };
        EditorStyle.Body(_pieceL, 15 * s);
        _buildBox.AddChild(_pieceL);
        _pieceOpt = new OptionButton
        {
            FocusMode = Control.FocusModeEnum.None,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            TooltipText = "AUTO picks the pieces that fit the span best; or lay one model repeated",
        };
        _pieceOpt.AddThemeFontSizeOverride("font_size", (int)(16 * s));
        // Changes made while _syncing are ignored, so SyncBuild's own selection does not write
        // PieceName back. The item's metadata holds the piece name, or an empty string for AUTO.
        _pieceOpt.ItemSelected += (long i) =>
        {
            if (_syncing) return;
            PieceName = _pieceOpt.GetItemMetadata((int)i).AsString();
            // The piece is part of the plan key, but zeroing it forces a re-plan anyway.
            _planKey = 0;
        };
        _buildBox.AddChild(_pieceOpt);
        bx.AddChild(_buildBox);
        bx.AddChild(new HSeparator());
    }

    /// <summary>The build strip's lights (<see cref="SyncPanel"/> does the rest every time the panel opens).</summary>
    private void SyncBuild()
    {
        // SetPressedNoSignal updates the lights without running the buttons' handlers.
        foreach (var (m, b) in _buildButtons) b.SetPressedNoSignal(m == Build);
        // The palette buttons stay lit while their mode is on
        foreach (var (m, b) in _buildPalette) b.SetPressedNoSignal(Active && Build == m);
        // Does nothing more until BuildBuildSection has created the picker.
        if (_buildBox == null || _pieceOpt == null) return;
        var structure = Build != BuildMode.Ground;
        // The picker shows only for a bridge or tunnel, and only in modes ordered at or before
        // Insert in RoadMode.
        _buildBox.Visible = structure && Mode <= RoadMode.Insert;
        if (!structure) return;
        // The list is rebuilt only when the build mode has changed since the last fill, or when it
        // is empty, so a bridge list is never shown in tunnel mode.
        if (_optionsFor != Build || _pieceOpt.ItemCount == 0)
        {
            _optionsFor = Build;
            _pieceOpt.Clear();
            _pieceOpt.AddItem("AUTO: best fit");
            _pieceOpt.SetItemMetadata(0, "");
            foreach (var p in StretchPiecesNow())
            {
                var len = I76.Editor.Roads.StretchPieces.Length(p);
                // Tunnel pieces are labelled with their tube length, other pieces with their
                // length and style, such as "30 m, " followed by the style name in lower case.
                var set = p.IsTunnel ? $"tube {len:0} m" : $"{len:0} m, {I76.Editor.Roads.StretchPieces.StyleName(I76.Editor.Roads.StretchPieces.Style(p)).ToLowerInvariant()}";
                _pieceOpt.AddItem(p.Name.ToUpperInvariant() + "   " + set);
                _pieceOpt.SetItemMetadata(_pieceOpt.ItemCount - 1, p.Name);
            }
        }
        // Selects the entry whose metadata equals PieceName; if none matches, the current
        // selection is left as it is.
        for (var i = 0; i < _pieceOpt.ItemCount; i++)
            if (_pieceOpt.GetItemMetadata(i).AsString() == PieceName) { _pieceOpt.Select(i); return; }
    }

    /// <summary>
    /// Builds the road side panel: the build section, type and width rows, end options, snap and
    /// grading toggles, the grade and shoulder sliders, and the readout. The panel starts hidden.
    /// </summary>
    public void BuildPanel(Control root, float s, Control brushPanel)
    {
        _brushPanel = brushPanel;
        _kindButtons.Clear();
        _widthButtons.Clear();
        _panel = new PanelContainer { Name = "RoadPanel", Visible = false };
        // Anchored to the top right corner and set to grow leftward, so the panel widens into the
        // screen instead of off its edge.
        _panel.AnchorLeft = 1;
        _panel.AnchorRight = 1;
        _panel.AnchorTop = 0;
        _panel.AnchorBottom = 0;
        _panel.OffsetRight = -14 * s;
        _panel.OffsetTop = 70 * s;
        _panel.GrowHorizontal = Control.GrowDirection.Begin;
        _panel.AddThemeStyleboxOverride("panel", EditorStyle.Panel(s));
        root.AddChild(_panel);
        var bx = new VBoxContainer { CustomMinimumSize = new Vector2(270 * s, 0) };
        bx.AddThemeConstantOverride("separation", (int)(6 * s));
        _panel.AddChild(EditorStyle.Scrolling(bx, s, 70, 50));
        var head = new Label { Text = "ROAD" };
        EditorStyle.Title(head, 18 * s);
        bx.AddChild(head);
        // The three modes of the build section: ground, bridge and tunnel.
        BuildBuildSection(bx, s);

        var kindHead = new Label { Text = "TYPE   (T changes the selected road's)" };
        EditorStyle.Body(kindHead, 15 * s);
        bx.AddChild(kindHead);
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", (int)(6 * s));
        var group = new ButtonGroup();
        // Road kinds 0 to 2, each named by RoadBuilder; the buttons are stored by kind so they can
        // be lit later.
        foreach (var kk in new uint[] { 0, 1, 2 })
        {
            var b = EditorStyle.Button(RoadBuilder.KindName(kk).ToUpperInvariant(), () => SetKind(kk, false), s, 17, toggle: true);
            b.ButtonGroup = group;
            b.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            row.AddChild(b);
            _kindButtons[kk] = b;
        }
        bx.AddChild(row);
        var widthHead = new Label { Text = "WIDTH   (changes the selected road's)" };
        EditorStyle.Body(widthHead, 15 * s);
        bx.AddChild(widthHead);
        var wrow = new HBoxContainer();
        wrow.AddThemeConstantOverride("separation", (int)(6 * s));
        var wg = new ButtonGroup();
        foreach (var w in RoadBuilder.Widths)
        {
            // Each width button sets the width; the true argument is passed on to SetWidth.
            var b = EditorStyle.Button($"{RoadBuilder.WidthName(w).ToUpperInvariant()}   {w:0} m", () => SetWidth((float)w, true), s, 17, toggle: true);
            b.ButtonGroup = wg;
            b.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            b.TooltipText = RoadBuilder.IsWideWidth(w)
                ? "A road twice as wide, the original builder's \"4 Lanes\" (the textures are stretched across it). The intersection pieces, bridges and ramps are 10 m wide: a wide road gets no junction pieces"
                : "The width of every stock road";
            wrow.AddChild(b);
            _widthButtons[w] = b;
        }
        bx.AddChild(wrow);
        bx.AddChild(new HSeparator());
        BuildEndSection(bx, s);

        // The panel is the menu one toggles from: each row is the same keyed value a
        // hold key turns on, lit while it is, and the lighting is redone whenever the panel opens,
        // since a hold key or the other panel can change it while this one is shut.
        _angleB = bx.Toggle("ANGLE SNAP 15°   V", "Snap each piece to 15 degrees from the last", () => Snap.Angle, v => Snap.Angle = v);
        _gridB = bx.Toggle("GRID SNAP 10 m   H", "Snap points to a 10 m grid", () => Snap.Grid, v => Snap.Grid = v);
        _roadsB = bx.Toggle("SNAP TO ROADS", "Road ends (it extends that road) and middles", () => Snap.Roads, v => Snap.Roads = v);
        _structB = bx.Toggle("SNAP TO BRIDGES AND RAMPS", "Meet a deck or the foot of a ramp, square and at its height", () => Snap.Structures, v => Snap.Structures = v);
        _chainB = bx.Toggle("CHAIN   C   (or hold Shift)", "Each click goes on from the last", () => Chain, v => Chain = v);
        _conformB = bx.Toggle("CUT AND FILL THE GROUND   O", "Grade the ground under the road and blend a shoulder", () => Conform, v => Conform = v);

        _gradeL = new Label();
        EditorStyle.Body(_gradeL, 16 * s);
        bx.AddChild(_gradeL);
        // Steepest grade from 2 to 40 percent in whole steps.
        _gradeS = new HSlider { MinValue = 2, MaxValue = 40, Step = 1 };
        EditorStyle.Slider(_gradeS, s);
        // The grade slider sets the steepest grade in percent, as the script's grade does.
        _gradeS.ValueChanged += v => { MaxGrade = (float)v / 100f; SyncPanel(); };
        bx.AddChild(_gradeS);

        _shoulderL = new Label();
        EditorStyle.Body(_shoulderL, 16 * s);
        bx.AddChild(_shoulderL);
        // Shoulder width from 0 to 40 m in whole metres.
        _shoulderS = new HSlider { MinValue = 0, MaxValue = 40, Step = 1 };
        EditorStyle.Slider(_shoulderS, s);
        // The shoulder slider sets the shoulder's width in metres, as the script's shoulder does.
        _shoulderS.ValueChanged += v => { Shoulder = (float)v; SyncPanel(); };
        bx.AddChild(_shoulderS);
        bx.AddChild(new HSeparator());

        _readout = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        EditorStyle.Body(_readout, 15 * s);
        bx.AddChild(_readout);
        _hintL = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        EditorStyle.Body(_hintL, 14 * s, false, I76.Game.Net.HudStyle.Amber);
        bx.AddChild(_hintL);
        // Lights every row and fills the labels from the current settings once the panel exists.
        SyncPanel();
    }
}
