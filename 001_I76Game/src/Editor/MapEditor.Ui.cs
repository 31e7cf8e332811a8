/*
 * Builds and keeps current the editor's on-screen controls. BuildUi frees the whole canvas layer
 * and builds it again from scratch, which the editor does on ready, on resume from a playtest and
 * on every window resize; SyncUi then pushes BrushSettings and the tool states into those
 * controls, and UpdateStatus rewrites the status line and title. Slider and button signals write
 * into Brush, while SyncUi sets _syncing so its own writes back do not loop. The road, object and
 * path tools exclude one another and the terrain brushes. The brush ring reaches the terrain
 * shader through global parameters, and strokes turn cursor moves into spaced stamps, pushing each
 * finished stroke onto the undo stack.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using I76.Editor;
using I76.Editor.Objects;
using I76.Formats.Mission;
using I76.Game.Net;
using I76.Game.Shell;
using Vector3 = System.Numerics.Vector3;

namespace I76.Game.Editor;

public partial class MapEditor
{
    // --- the UI tree --------------------------------------------------------------------------

    private void BuildUi()
    {
        // Every control, menu and dialog lives under this layer, so freeing it drops any open
        // modal; the fields below are reset to match.
        _layer?.QueueFree();
        _modal = false;
        _menu = _help = _dialog = null;
        // Scale follows the window height against 1080 px, clamped to 0.8 to 2.4: a 720 px window
        // gives 0.67, raised to 0.8, and 1440 px gives 1.33.
        _s = Math.Clamp(GetViewport().GetVisibleRect().Size.Y / 1080f, 0.8f, 2.4f);
        EditorUi.Scale = _s;
        float s = _s;

        _layer = new CanvasLayer { Layer = 30, Name = "EditorUi" };
        // The root ignores the mouse, so clicks on empty screen fall through to the 3D view and
        // _UnhandledInput.
        _root = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        _root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _layer.AddChild(_root);
        AddChild(_layer);

        // These tables still hold buttons from the freed layer; emptying them keeps SyncUi from
        // touching freed controls.
        _toolButtons.Clear(); _falloffButtons.Clear(); _heightOnly.Clear(); _surfaceOnly.Clear(); _surfaceButtons.Clear();

        // Top bar.
        var top = new PanelContainer { Name = "TopBar" };
        top.SetAnchorsPreset(Control.LayoutPreset.TopWide);
        var topStyle = EditorStyle.Flat(HudStyle.Panel, 0, s, HudStyle.Edge, 6)!;
        topStyle.ContentMarginLeft = topStyle.ContentMarginRight = 14 * s;
        top.AddThemeStyleboxOverride("panel", topStyle);
        _root.AddChild(top);
        var topRow = new HBoxContainer();
        topRow.AddThemeConstantOverride("separation", (int)(10 * s));
        top.AddChild(topRow);

        var lbl = new Label { Text = "I26 MAP EDITOR" };
        EditorStyle.Title(lbl, 24 * s);
        topRow.AddChild(lbl);
        topRow.AddChild(new VSeparator());
        topRow.AddChild(EditorStyle.Button("MAP", ToggleMenu, s, 20, false));
        // The bar button passes true because the click moved the mouse onto the button, so the
        // playtest uses the last position seen over the view.
        topRow.AddChild(EditorStyle.Button("PLAYTEST  F5", () => Playtest(true), s, 20, false));
        _lookButton = EditorStyle.Button("LOOK  F12", () => ToggleLook(), s, 20, false);
        topRow.AddChild(_lookButton);
        _musicButton = EditorStyle.Button("MUSIC", ToggleMusic, s, 20, false);
        _musicButton.TooltipText = "The game's soundtrack while you edit (the Music level is Audio Control's)";
        topRow.AddChild(_musicButton);
        topRow.AddChild(EditorStyle.Button("STYLE", ToggleStyle, s, 20, false));
        topRow.AddChild(EditorStyle.Button("HELP  F1", ToggleHelp, s, 20, false));
        topRow.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
        _title = new Label();
        EditorStyle.Body(_title, 18 * s);
        topRow.AddChild(_title);
        // Stopping the mouse here makes the bar the hovered control, which sets _overUi and keeps
        // the ground pick off while over it.
        top.MouseFilter = Control.MouseFilterEnum.Stop;

        // The tool column: terrain brushes, then the road, object and path palettes, in one scroller.
        var panel = new PanelContainer { Name = "Tools" };
        // All anchors at zero pin the column to the top-left corner; the offsets set it below the
        // top bar.
        panel.AnchorLeft = panel.AnchorRight = panel.AnchorTop = panel.AnchorBottom = 0;
        panel.OffsetLeft = 14 * s;
        panel.OffsetTop = 70 * s;
        panel.AddThemeStyleboxOverride("panel", EditorStyle.Panel(s));
        _root.AddChild(panel);
        var tools = new VBoxContainer();
        tools.AddThemeConstantOverride("separation", (int)(6 * s));
        _tools = tools;
        // The column sits in a scroller because it can be taller than the window; ShowPressedTool
        // scrolls it to the pressed button.
        _toolScroll = EditorStyle.Scrolling(tools, s, 70, 50);
        panel.AddChild(_toolScroll);
        var terrainTitle = new Label { Text = "TERRAIN" };
        EditorStyle.Title(terrainTitle, 18 * s);
        tools.AddChild(terrainTitle);
        // This one group is also handed to the object palette, so pressing any of those buttons
        // releases the terrain brush buttons, and the other way round.
        var group = new ButtonGroup();
        foreach (var (kind, tag, label, tip) in Tools)
        {
            var kindKind = kind;
            // The Surface row has an empty tag, so its label is shown alone.
            var btn = EditorStyle.Button(tag.Length == 0 ? label : tag + "   " + label,
                () => SetTool(kindKind), s, 22, true);
            btn.ButtonGroup = group;
            btn.TooltipText = tip;
            btn.Alignment = HorizontalAlignment.Left;
            btn.CustomMinimumSize = new Vector2(178 * s, 38 * s);
            btn.AddThemeColorOverride("icon_normal_color", ToolColour(kind));
            tools.AddChild(btn);
            _toolButtons[kind] = btn;
        }
        // Road, then Object, then Path: each puts its own palette below the terrain tools.
        RoadsTool.BuildPalette(tools, s);
        Objects.BuildUi(_root, tools, group, s);
        PathsTool.BuildPalette(tools, s);
        tools.AddChild(new HSeparator());
        var undoRow = new HBoxContainer();
        undoRow.AddThemeConstantOverride("separation", (int)(6 * s));
        undoRow.AddChild(EditorStyle.Button("UNDO", DoUndo, s, 20, false));
        undoRow.AddChild(EditorStyle.Button("REDO", DoRedo, s, 20, false));
        tools.AddChild(undoRow);
        _undoLabel = new Label { ClipText = true, CustomMinimumSize = new Vector2(178 * s, 0) };
        EditorStyle.Body(_undoLabel, 14 * s, true);
        tools.AddChild(_undoLabel);

        // Brush settings.
        var brush = new PanelContainer { Name = "Brush" };
        brush.AnchorLeft = brush.AnchorRight = 1; brush.AnchorTop = brush.AnchorBottom = 0;
        brush.OffsetRight = -14 * s; brush.OffsetTop = 70 * s;
        brush.GrowHorizontal = Control.GrowDirection.Begin;
        brush.AddThemeStyleboxOverride("panel", EditorStyle.Panel(s));
        _root.AddChild(brush);
        // The object tool is handed the brush panel, since its category controls take the same
        // spot on screen.
        Objects.SetBrushPanel(brush);     // the held object's category and category-select share this spot
        var brushBox = new VBoxContainer { CustomMinimumSize = new Vector2(260 * s, 0) };
        brushBox.AddThemeConstantOverride("separation", (int)(6 * s));
        brush.AddChild(EditorStyle.Scrolling(brushBox, s, 70, 50));
        var brushTitle = new Label { Text = "BRUSH" };
        EditorStyle.Title(brushTitle, 18 * s);
        brushBox.AddChild(brushTitle);

        _radiusLabel = new Label();
        EditorStyle.Body(_radiusLabel, 16 * s);
        brushBox.AddChild(_radiusLabel);
        // Radius runs from 5 to 400 m in whole metres.
        _radius = new HSlider { MinValue = 5, MaxValue = 400, Step = 1 };
        EditorStyle.Slider(_radius, s);
        // The guard skips writes that SyncUi itself causes; a user drag stores the radius, then
        // SyncUi refreshes the label.
        _radius.ValueChanged += v => { if (!_syncing) { Brush.Radius = (float)v; SyncUi(); } };
        brushBox.AddChild(_radius);

        _strengthLabel = new Label();
        EditorStyle.Body(_strengthLabel, 16 * s);
        brushBox.AddChild(_strengthLabel);
        _heightOnly.Add(_strengthLabel);
        // Strength is shown as a percent from 2 to 100 and stored divided by 100, so 0.02 to 1.0.
        _strength = new HSlider { MinValue = 2, MaxValue = 100, Step = 1 };
        EditorStyle.Slider(_strength, s);
        _strength.ValueChanged += v => { if (!_syncing) { Brush.Strength = (float)v / 100f; SyncUi(); } };
        brushBox.AddChild(_strength);
        _heightOnly.Add(_strength);
        // The child count marks a boundary: everything added from here to the level hint goes into
        // _heightOnly below, while radius and strength were listed by hand above.
        int fromHere = brushBox.GetChildCount();     // whatever is added now is height-tool-only

        var fallLabel = new Label { Text = "FALLOFF   (G)" };
        EditorStyle.Body(fallLabel, 16 * s);
        brushBox.AddChild(fallLabel);
        var fallGroup = new ButtonGroup();
        var fallRow = new GridContainer { Columns = 2 };
        fallRow.AddThemeConstantOverride("h_separation", (int)(6 * s));
        fallRow.AddThemeConstantOverride("v_separation", (int)(6 * s));
        foreach (var f in Enum.GetValues<Falloff>())
        {
            var fKind = f;
            // One toggle button per falloff value, laid out two to a row.
            var btn = EditorStyle.Button(f.ToString().ToUpperInvariant(), () => { Brush.Falloff = fKind; SyncUi(); }, s, 18, true);
            btn.ButtonGroup = fallGroup;
            btn.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            fallRow.AddChild(btn);
            _falloffButtons[f] = btn;
        }
        brushBox.AddChild(fallRow);

        brushBox.AddChild(new HSeparator());
        var heightLabel = new Label { Text = "LEVEL HEIGHT (m)" };
        EditorStyle.Body(heightLabel, 16 * s);
        brushBox.AddChild(heightLabel);
        var heightRow = new HBoxContainer();
        heightRow.AddThemeConstantOverride("separation", (int)(6 * s));
        _height = new LineEdit { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                                 Alignment = HorizontalAlignment.Right, SelectAllOnFocus = true };
        _height.AddThemeFontOverride("font", HudStyle.Bold);
        _height.AddThemeFontSizeOverride("font_size", (int)(18 * s));
        _height.AddThemeColorOverride("font_color", HudStyle.Parchment);
        _height.AddThemeStyleboxOverride("normal", EditorStyle.Flat(new Color(0.06f, 0.04f, 0.025f, 0.95f), 5, s, new Color(HudStyle.Edge, 0.3f), 6));
        _height.AddThemeStyleboxOverride("focus", EditorStyle.Flat(new Color(0.06f, 0.04f, 0.025f, 0.95f), 5, s, HudStyle.Amber, 6));
        // Enter applies the text and drops focus; losing focus also applies it, so clicking away
        // keeps a typed height.
        _height.TextSubmitted += t => { ApplyHeightText(t); GetViewport().GuiReleaseFocus(); };
        _height.FocusExited += () => ApplyHeightText(_height.Text);
        heightRow.AddChild(_height);
        heightRow.AddChild(EditorStyle.Button("PICK  I", Eyedrop, s, 18, false));
        brushBox.AddChild(heightRow);
        var hint = new Label
        {
            Text = "Alt+click picks the height under the cursor",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        EditorStyle.Body(hint, 13 * s, true);
        brushBox.AddChild(hint);
        // Collects the falloff and level-height controls added since the boundary, so SyncUi hides
        // them for the Surface brush.
        for (int i = fromHere; i < brushBox.GetChildCount(); i++)
            _heightOnly.Add((Control)brushBox.GetChild(i));

        // Surface type: the other panel of the tool, shown and hidden like the height one.
        var surfaceTitle = new Label { Text = "SURFACE TYPE" };
        EditorStyle.Body(surfaceTitle, 16 * s);
        brushBox.AddChild(surfaceTitle);
        _surfaceOnly.Add(surfaceTitle);
        var surfaceGroup = new ButtonGroup();
        // One row per surface type, each with a swatch coloured from its 0 to 255 RGB values.
        foreach (var info in SurfaceTypes.All)
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", (int)(6 * s));
            var swatch = new ColorRect
            {
                Color = new Color(info.R / 255f, info.G / 255f, info.B / 255f, 1),
                CustomMinimumSize = new Vector2(18 * s, 18 * s),
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            row.AddChild(swatch);
            int id = info.Id;
            var btn = EditorStyle.Button(info.Name, () => { Brush.SurfaceId = id; SyncUi(); }, s, 18, true);
            btn.ButtonGroup = surfaceGroup;
            btn.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            btn.TooltipText = info.Tip;
            btn.Alignment = HorizontalAlignment.Left;
            row.AddChild(btn);
            brushBox.AddChild(row);
            _surfaceOnly.Add(row);
            _surfaceButtons[id] = btn;
        }
        // The same toggle as the ; key.
        _overlayButton = EditorStyle.Button("SURFACE MAP  ;", () => { _overlayOn = !_overlayOn; SyncUi(); }, s, 18, true);
        brushBox.AddChild(_overlayButton);
        _surfaceOnly.Add(_overlayButton);
        var surfaceHint = new Label
        {
            Text = "Hard-edged brush; heights are kept. Alt+click or I picks the type under the cursor",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        EditorStyle.Body(surfaceHint, 13 * s, true);
        brushBox.AddChild(surfaceHint);
        _surfaceOnly.Add(surfaceHint);

        // The road and path tools place their own panels, given the brush panel.
        RoadsTool.BuildPanel(_root, s, brush);
        PathsTool.BuildPanel(_root, s, brush);

        // Status and toasts.
        var status = new PanelContainer { Name = "Status" };
        status.SetAnchorsPreset(Control.LayoutPreset.BottomWide);
        status.GrowVertical = Control.GrowDirection.Begin;
        var statusStyle = EditorStyle.Flat(HudStyle.Panel, 0, s, HudStyle.Edge, 6)!;
        statusStyle.ContentMarginLeft = statusStyle.ContentMarginRight = 14 * s;
        status.AddThemeStyleboxOverride("panel", statusStyle);
        _root.AddChild(status);
        _status = new Label();
        EditorStyle.Body(_status, 17 * s);
        status.AddChild(_status);

        // The old Style panel was freed with the layer; a saved tab of zero or more means it was
        // open, so it reopens on that tab.
        if (EditorSession.StyleTab >= 0) OpenStyle(EditorSession.StyleTab);    // back from a playtest: tab kept
        _toast = new Label { HorizontalAlignment = HorizontalAlignment.Center, Visible = false };
        EditorStyle.Body(_toast, 20 * s, false, HudStyle.Amber);
        _toast.AddThemeColorOverride("font_outline_color", HudStyle.Ink);
        _toast.AddThemeConstantOverride("outline_size", (int)(5 * s));
        _toast.SetAnchorsPreset(Control.LayoutPreset.CenterBottom);
        // Anchored centre-bottom, the toast fills a 1200 by 30 px band (times the scale) from 110
        // to 80 px above the bottom edge.
        _toast.OffsetTop = -110 * s; _toast.OffsetBottom = -80 * s;
        _toast.OffsetLeft = -600 * s; _toast.OffsetRight = 600 * s;
        _root.AddChild(_toast);
    }

    /// <summary>Road, Object and Path are the columns of building: choosing one clears the others,
    /// and the terrain buttons stop lighting while one is held.</summary>
    public void RoadToolChanged()
    {
        // Choosing the road tool drops the other two; SyncUi then unpresses the terrain buttons
        // because a building tool is active.
        if (RoadsTool.Active) { Objects.Deactivate(); PathsTool.Deactivate(); }
        SyncUi();
    }

    public void ObjectToolChanged()
    {
        if (Objects.Active) { RoadsTool.Deactivate(); PathsTool.Deactivate(); }
        SyncUi();
    }

    public void PathToolChanged()
    {
        if (PathsTool.Active) { RoadsTool.Deactivate(); Objects.Deactivate(); }
        SyncUi();
    }

    // --- the Style panel's lifecycle -----------------------------------------------------------
    // Lives on the HUD root; the session keeps its tab, so a rebuild opens it again on that tab.

    private void ToggleStyle()
    {
        // The reference can outlive the panel, since BuildUi frees it with the layer; an invalid
        // one counts as closed, so the toggle opens it again.
        if (_style != null && GodotObject.IsInstanceValid(_style)) { CloseStyle(); return; }
        OpenStyle(Math.Max(0, EditorSession.StyleTab));
    }

    private void CloseStyle()
    {
        // A tab of -1 records the panel as closed, so a rebuild does not reopen it.
        _style?.QueueFree(); _style = null; EditorSession.StyleTab = -1;
    }

    private void OpenStyle(int tab)
    {
        // A map without a look has no style to show, so the panel is not opened.
        if (Doc.Look == null) { Toast("This map has no style to edit", true); return; }
        _style?.QueueFree();
        EditorSession.StyleTab = tab;
        _style = new MapLookPanel
        {
            Doc = Doc, Builder = Builder, S = _s, Tab = tab,
            Apply = ApplyLook, TabChanged = t => EditorSession.StyleTab = t,
        };
        _root.AddChild(_style);
    }

    // --- brush settings <-> the UI ------------------------------------------------------------

    private void ApplyHeightText(string text)
    {
        // Takes text like "12.5 m" as 12.5 in the invariant culture, clamped to 0 to 409.5; text
        // that does not parse changes nothing, and SyncUi writes the current height back once the
        // field loses focus.
        if (float.TryParse(text.Trim().TrimEnd('m', ' '), NumberStyles.Float,
                           CultureInfo.InvariantCulture, out float v))
            Brush.TargetHeight = Math.Clamp(v, 0, 409.5f);
        SyncUi();
    }

    private void SyncUi()
    {
        // Before the first BuildUi, or after the layer was freed, there are no controls to update.
        if (_radius == null || !GodotObject.IsInstanceValid(_radius)) return;
        _syncing = true;
        // SetValueNoSignal keeps the sliders from firing ValueChanged, and _syncing covers any
        // handler that still runs.
        _radius.SetValueNoSignal(Brush.Radius);
        _strength.SetValueNoSignal(Brush.Strength * 100);
        _radiusLabel.Text = $"RADIUS   {Brush.Radius:0} m     [ ]";
        _strengthLabel.Text = $"STRENGTH   {Brush.Strength * 100:0}%     Shift+[ ]";
        // A terrain button lights only when its kind is current and none of the road, object or
        // path tools is active.
        foreach (var (k, btn) in _toolButtons) btn.SetPressedNoSignal(k == Brush.Kind && !RoadsTool.Active && !Objects.Active && !PathsTool.Active);
        RoadsTool.SyncPanel();
        Objects.KeepBrushPanelAway();
        PathsTool.SyncPanel();
        foreach (var (f, btn) in _falloffButtons) btn.SetPressedNoSignal(f == Brush.Falloff);
        // The same panel is two brushes: heights theirs, surfaces theirs.
        bool surface = Brush.Kind == BrushKind.Surface;
        foreach (var c in _heightOnly) c.Visible = !surface;
        foreach (var c in _surfaceOnly) c.Visible = surface;
        foreach (var (id, btn) in _surfaceButtons) btn.SetPressedNoSignal(id == Brush.SurfaceId);
        _overlayButton.SetPressedNoSignal(_overlayOn);
        // A focused field keeps what is being typed; the value is written only when focus is
        // elsewhere.
        if (!_height.HasFocus())
            _height.Text = Brush.TargetHeight.ToString("0.0", CultureInfo.InvariantCulture);
        _syncing = false;
        ShowPressedTool();
    }

    /// The tool column can be taller than the window: after a tool is chosen, the column scrolls to
    /// the pressed button. Deferred one tick, so the button states have settled.
    private void ShowPressedTool()
    {
        // Deferred to the end of the frame, so the buttons' pressed states set above have taken
        // effect first.
        Callable.From(() =>
        {
            // The layer can be rebuilt or freed before the deferred call runs.
            if (_toolScroll == null || _tools == null || !GodotObject.IsInstanceValid(_toolScroll)
                || !GodotObject.IsInstanceValid(_tools))
                return;
            // Scrolls to the first pressed toggle among the column's direct children only.
            foreach (var child in _tools.GetChildren())
                if (child is Button { ToggleMode: true, ButtonPressed: true } b) { _toolScroll.Show(b); break; }
        }).CallDeferred();
    }

    public void Toast(string text, bool error = false)
    {
        if (_toast == null || !GodotObject.IsInstanceValid(_toast)) return;
        _toast.Text = text;
        _toast.Visible = true;
        _toast.AddThemeColorOverride("font_color", error ? HudStyle.Danger : HudStyle.Amber);
        // The toast stays for 2.6 seconds; UpdateStatus hides it once that time has passed.
        _toastUntil = Time.GetTicksMsec() / 1000.0 + 2.6;
    }

    // --- the status line, every third frame --------------------------------------------------

    private void UpdateStatus()
    {
        if (_status == null || !GodotObject.IsInstanceValid(_status)) return;
        // The toast's timeout is checked every frame, though the text below is refreshed only on
        // every third.
        if (_toast.Visible && Time.GetTicksMsec() / 1000.0 > _toastUntil) _toast.Visible = false;
        // Every third frame, so about 20 rewrites a second at 60 fps.
        if (++_statusFrame % 3 != 0) return;
        string ground = _hit is { } h ? $"{h.Y:0.0} m   at {h.X:0}, {h.Z:0}" : "no ground";
        if (RoadsTool.Active)
            _status.Text = $"ROAD {RoadsTool.Mode.ToString().ToUpperInvariant()}    {RoadsTool.Hint}    |    ground {ground}    |    {Engine.GetFramesPerSecond()} fps";
        else if (PathsTool.Active)
            _status.Text = PathsTool.StatusText(_hit) + $"    |    {Engine.GetFramesPerSecond()} fps";
        else
        {
            // The brush's display name comes from the Tools table by its kind.
            string tool = Tools.First(t => t.Kind == Brush.Kind).Label;
            _status.Text = Objects.Active
                ? Objects.StatusText(_hit) + $"    |    {Engine.GetFramesPerSecond()} fps"
                : Brush.Kind != BrushKind.Surface
                    ? $"{tool}    radius {Brush.Radius:0} m    strength {Brush.Strength * 100:0}%    {Brush.Falloff.ToString().ToLowerInvariant()}    |    ground {ground}    |    {Engine.GetFramesPerSecond()} fps"
                    : $"SURFACE {SurfaceTypes.All[Brush.SurfaceId & 7].Name}    radius {Brush.Radius:0} m    |    ground {ground}{UnderCursorSurface()}    |    {Engine.GetFramesPerSecond()} fps";
        }
        _title.Text = TitleLabel() + (Doc.Modified ? " *" : "");
        _undoLabel.Text = Undo.CanUndo ? $"{Undo.Count} edits   next undo: {Undo.NextUndo}" : "nothing to undo";
        _lookButton.Text = Is1997() ? "LOOK: 1997   F12" : "LOOK: MODERN   F12";
        _musicButton.Text = _musicOn ? "MUSIC: ON" : "MUSIC: OFF";
    }

    private string UnderCursorSurface()
    {
        // Game metres become sample indices: 0.2 is one sample per 5 m and +0.5 rounds to the
        // nearest, so x = 12 gives floor(2.9) = 2; off the map the suffix is empty.
        if (_hit is not { } h
            || !Doc.Locate((int)Math.Floor(h.X * 0.2 + 0.5), (int)Math.Floor(h.Z * 0.2 + 0.5), out int sx, out int sz))
            return "";
        return "   under it " + SurfaceTypes.All[SurfaceTypes.Of(Doc.GetSample(sx, sz))].Name;
    }

    /// <summary>A stock map's listed title; otherwise the map's name, with the map it came from.</summary>
    private string TitleLabel()
    {
        // The stock list is read once and cached; without an install it stays empty.
        _stock ??= Install == null ? new List<MapListing>() : MissionTitles.Stock(Install);
        // The listed title is used only for an unrenamed stock map, whose name and base mission
        // are the same stem.
        var listed = _stock.FirstOrDefault(m => m.Stem.Equals(Doc.BaseMission, StringComparison.OrdinalIgnoreCase)
                                                && m.Stem.Equals(Doc.Name, StringComparison.OrdinalIgnoreCase));
        if (listed != null) return listed.Label;
        // A renamed copy shows its own name followed by its base mission in capitals.
        if (!Doc.Name.Equals(Doc.BaseMission, StringComparison.OrdinalIgnoreCase))
            return Doc.Name + "  (" + Doc.BaseMission.ToUpperInvariant() + ")";
        return Doc.Name;
    }

    // --- the world-space brush circle ---------------------------------------------------------

    private static bool DisplayServerHasMouse()
        => Godot.DisplayServer.WindowIsFocused() || OS.GetEnvironment("I76_MOUSE") is { Length: > 0 };

    private void UpdateBrushUniform()
    {
        // The ring shows only with ground under the cursor, the ring switched on, no modal and no
        // building tool in hand; otherwise a zero vector switches it off.
        if (_hit is { } hit && _brushOn && !_modal && !RoadsTool.Active && !Objects.Active && !PathsTool.Active)
        {
            // x, y: the circle's centre in game space; z: its radius; w: on.
            RenderingServer.GlobalShaderParameterSet("i76_brush",
                new Vector4(hit.X, hit.Z, Brush.Radius, 1));
            // The ring's colour carries the tool; a Surface ring is a warm white with a hard edge.
            var c = BrushColour(Brush.Kind);
            // The fourth component carries the falloff as a number; the Surface brush always sends
            // Hard.
            RenderingServer.GlobalShaderParameterSet("i76_brush_style",
                new Vector4(c.R, c.G, c.B,
                            Brush.Kind == BrushKind.Surface ? (float)Falloff.Hard : (float)Brush.Falloff));
        }
        else RenderingServer.GlobalShaderParameterSet("i76_brush", Vector4.Zero);
    }

    /// <summary>The Surface brush is the tool in hand: no road, object or path tool holds it.</summary>
    public bool SurfaceToolOn => Brush.Kind == BrushKind.Surface && !RoadsTool.Active && !Objects.Active && !PathsTool.Active;

    // --- the surface overlay -------------------------------------------------------------------
    // Shown while the Surface brush is in hand and the surface map is switched on, around the
    // camera's pivot.
    private void UpdateSurfaceOverlay()
    {
        var pivot = Cam.Pivot;
        // Pivot metres are converted to sample units (1 per 5 m) so the overlay centres around the
        // pivot.
        _overlay.Update(SurfaceToolOn && _overlayOn, pivot.X * 0.2, pivot.Z * 0.2);
    }

    private Color BrushColour(BrushKind k)
        => k == BrushKind.Surface
            ? new Color(1f, 0.97f, 0.85f)        // warm white, reads on any surface
            : ToolColour(k);

    /// <summary>
    /// Any kind not listed, Rough and Surface among them, takes the purple; the Surface ring itself
    /// uses BrushColour's white instead.
    /// </summary>
    public static Color ToolColour(BrushKind k) => k switch
    {
        BrushKind.Raise => new Color(0.35f, 0.9f, 0.3f),
        BrushKind.Lower => new Color(0.95f, 0.35f, 0.2f),
        BrushKind.Smooth => new Color(0.3f, 0.75f, 1f),
        BrushKind.Flatten => new Color(1f, 0.85f, 0.25f),
        BrushKind.Level => new Color(1f, 0.6f, 0.15f),
        _ => new Color(0.8f, 0.45f, 1f),
    };

    // --- strokes ------------------------------------------------------------------------------

    private void BeginStroke()
    {
        // A stroke needs ground under the cursor and no modal open.
        if (_hit == null || _modal) return;
        // An open stroke is closed first, so it reaches the undo stack as its own command.
        EndStroke();
        _stroke = new BrushStroke(Doc, Brush);
        // With no last stamp, the first step stamps once, at the hit point.
        _lastStamp = null;
    }

    private void StrokeStep(Vector3 to, double dt)
    {
        // Stamps are spaced at 30% of the radius, at least 4 m: with radius 100 a 75 m move gives
        // ceil(75 / 30) = 3 stamps, at 25, 50 and 75 m.
        float spacing = Math.Max(Brush.Radius * 0.3f, 4f);   // game metres
        var from = _lastStamp ?? to;
        float dist = Vector3.Distance(new Vector3(from.X, 0, from.Z), new Vector3(to.X, 0, to.Z));
        int steps = Math.Max(1, (int)Math.Ceiling(dist / spacing));
        for (int i = 1; i <= steps; i++)
        {
            float t = i / (float)steps;
            // Interpolated points are scaled by 0.2 into sample units before stamping.
            double cx = (from.X + (to.X - from.X) * t) * 0.2;
            double cz = (from.Z + (to.Z - from.Z) * t) * 0.2;
            // The frame's time is shared among the stamps, so a fast drag lays down no more per
            // frame than a still cursor.
            _stroke.Stamp(cx, cz, dt / steps);
        }
        _lastStamp = to;
    }

    private void EndStroke()
    {
        // Safe to call with no stroke open, which the callers rely on.
        if (_stroke == null) return;
        var cmd = _stroke.End();
        _stroke = null;
        // Stroke timings are logged only when at least one frame of the stroke was counted.
        if (_strokeFrames > 0)
        {
            // The stroke's cost: how long its frames took, against idle frames, and how much redraw
            // was left behind when the button came up.
            GD.Print($"editor stroke: {Brush.Kind} r {Brush.Radius:0} m, {_strokeFrames} frames, "
                     + $"ground now {(_lastStamp is { } last ? GroundH(last.X, last.Z) : 0):0.0} m, "
                     + $"{_strokeMs / _strokeFrames:0.0} ms average (idle {(_idleFrames > 0 ? _idleMs / _idleFrames : 0):0.0} ms) "
                     + $"({1000.0 * _strokeFrames / Math.Max(_strokeMs, 1):0} fps), worst {_strokeMax:0.0} ms, "
                     + $"{Terrain.StaleChunks} chunks still stale; "
                     + $"surface refresh {(Terrain.RefreshCount > 0 ? Terrain.RefreshMs / Terrain.RefreshCount : 0):0.0} ms "
                     + $"x {Terrain.RefreshCount} off the main thread");
        }
        // Stroke counters reset here; the idle counters carry over from stroke to stroke.
        _strokeFrames = 0; _strokeMs = 0; _strokeMax = 0;
        // A null command pushes nothing onto the undo stack.
        if (cmd != null) Undo.Push(cmd);
        // With the clock at zero and no stroke open, the next PumpRedraw runs the slow pass at
        // once.
        _slowClock = 0;                          // scenery and plants follow the stroke at once
    }
}
