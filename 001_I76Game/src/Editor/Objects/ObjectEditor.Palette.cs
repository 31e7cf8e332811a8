using System; using System.Linq; using System.Collections.Generic; using Godot; using I76.Editor.Objects;
using static I76.Game.Net.HudStyle;
namespace I76.Game.Editor.Objects;
public partial class ObjectEditor : Node
{
    // === Palette: categories as tabs, a thumbnail of every item, search, and the tool ===
    void BuildPalette(Control root, float s)
    {
        _palette = new PanelContainer { Name = "ObjectPalette", Visible = false };
        _palette.AnchorLeft = 0; _palette.AnchorRight = 1; _palette.AnchorTop = 1; _palette.AnchorBottom = 1;
        _palette.OffsetLeft = 240 * s; _palette.OffsetRight = -14 * s; _palette.OffsetBottom = -44 * s; _palette.OffsetTop = -374 * s;
        _palette.AddThemeStyleboxOverride("panel", EditorStyle.Panel(s));
        root.AddChild(_palette);
        var v = new VBoxContainer { }; v.AddThemeConstantOverride("separation", (int)(6 * s));
        _palette.AddChild(v);
        // The categories, one per button, and the running count.
        var tabs = new HBoxContainer { }; tabs.AddThemeConstantOverride("separation", (int)(5 * s));
        var group = new ButtonGroup();
        foreach (var t in Tabs)
        {
            var cat = t.Cat;
            // Refill and UiToolChanged press tabs without signals while _uiSync is set, so this
            // only reacts when the user picks a tab.
            var b = EditorStyle.Button(t.Name, () => { if (!_uiSync) ShowTab(cat); }, s, 18, toggle: true);
            b.ButtonGroup = group;
            tabs.AddChild(b); _tabs[cat] = b;
        }
        tabs.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
        v.AddChild(tabs);
        // Search, and the options that shape what you place.
        var row = new HBoxContainer { }; row.AddThemeConstantOverride("separation", (int)(8 * s));
        _search = new LineEdit { PlaceholderText = "Search by name or code...", ClearButtonEnabled = true, CustomMinimumSize = new Vector2(220 * s, 0) };
        _search.AddThemeFontOverride("font", Bold); _search.AddThemeFontSizeOverride("font_size", (int)(16 * s));
        _search.AddThemeColorOverride("font_color", Parchment);
        _search.AddThemeStyleboxOverride("normal", EditorStyle.Flat(new Color(0.06f, 0.04f, 0.025f, 0.95f), 5, s, new Color(Edge, 0.3f), 5));
        _search.AddThemeStyleboxOverride("focus", EditorStyle.Flat(new Color(0.06f, 0.04f, 0.025f, 0.95f), 5, s, Amber, 5));
        _search.TextChanged += _ => Refill();
        row.AddChild(_search);
        _snapButton = EditorStyle.Button("", () => CycleSnap(), s, 18);
        _snapButton.TooltipText = "N: snap to roads and grid, to the grid, or nothing (Alt held: nothing)";
        row.AddChild(_snapButton);
        _flattenButton = EditorStyle.Button("FLATTEN GROUND  L", () => { Flatten = !Flatten; UiToolChanged(); }, s, 18, toggle: true);
        _flattenButton.TooltipText = "Level the ground under a building as it is placed (one undo)";
        row.AddChild(_flattenButton);
        _cutButton = EditorStyle.Button("CUT ROADS", () => { CutRoads = !CutRoads; UiToolChanged(); }, s, 18, toggle: true);
        _cutButton.TooltipText = "End the road at a bridge's or ramp's ends when one is placed on it";
        row.AddChild(_cutButton);
        _teamButton = EditorStyle.Button("", () => CycleTeam(), s, 18);
        _teamButton.TooltipText = "T: the team a spawn or a flag is for; the finish line for a checkpoint";
        row.AddChild(_teamButton);
        _hoverLabel = new Label { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, ClipText = true };
        EditorStyle.Body(_hoverLabel, 16 * s);
        row.AddChild(_hoverLabel);
        v.AddChild(row);
        // The items themselves, each with a thumbnail of the game's own model.
        _list = new ItemList
        {
            SizeFlagsVertical = Control.SizeFlags.ExpandFill, SameColumnWidth = true, MaxTextLines = 3,
            IconMode = ItemList.IconModeEnum.Top, FixedIconSize = new Vector2I((int)(88 * s), (int)(88 * s)),
            FixedColumnWidth = (int)(150 * s), MaxColumns = 0, AllowReselect = true,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis
        };
        _list.AddThemeFontOverride("font", Bold);
        _list.AddThemeFontSizeOverride("font_size", (int)(14 * s));
        _list.AddThemeColorOverride("font_color", Parchment);
        _list.AddThemeColorOverride("font_selected_color", Ink);
        _list.AddThemeColorOverride("font_hovered_color", Amber);
        _list.AddThemeStyleboxOverride("panel", EditorStyle.Flat(new Color(0.06f, 0.04f, 0.025f, 0.6f), 5, s, null, 4));
        _list.AddThemeStyleboxOverride("selected", EditorStyle.Flat(Amber, 5, s));
        _list.AddThemeStyleboxOverride("selected_focus", EditorStyle.Flat(Amber, 5, s));
        _list.AddThemeStyleboxOverride("hovered", EditorStyle.Flat(new Color(0.34f, 0.18f, 0.09f, 0.9f), 5, s));
        _list.AddThemeConstantOverride("icon_margin", (int)(4 * s));
        // Refill and UiToolChanged select the armed item while _uiSync is set, and that selection
        // must not arm it again. The index is bounds-checked because the list and _shown can
        // briefly differ.
        _list.ItemSelected += i => { if (!_uiSync && i >= 0 && i < _shown.Count) Arm(_shown[(int)i]); };
        // With AllowReselect, clicking the item that is already selected fires no ItemSelected, so
        // a click arms it here, even during a sync.
        _list.ItemClicked += (i, _, _) => { if (i >= 0 && i < _shown.Count) Arm(_shown[(int)i]); };
        _list.GuiInput += e =>
        {
            if (e is InputEventMouseMotion m)
            {
                // With exact set to true, a point between items gives -1, which the range check
                // drops and leaves the last hover text in place.
                var at = _list.GetItemAtPosition(m.Position, true);
                if (at >= 0 && at < _shown.Count) _hoverLabel.Text = HoverText(_shown[at]);
            }
        };
        _list.MouseExited += () => _hoverLabel.Text = TabNote();
        v.AddChild(_list);
        var credit = new Label { Text = "Object names from the Complete Asset Bible by Jane Roe, Max Sample and Robin Doe", HorizontalAlignment = HorizontalAlignment.Right, ClipText = true };
        EditorStyle.Body(credit, 12 * s);
        v.AddChild(credit);
    }

    /// <summary>The line in the search row when you point at something: what the item is, its name, how big it is, its type, and where it comes from.</summary>
    static string HoverText(CatalogueItem it) =>
        it.Marker is MarkerKind.Spawn or MarkerKind.Regen or MarkerKind.Checkpoint ? it.Label :
        $"{(it.Description is { } d ? d + "   " : "")}{it.Name.ToUpperInvariant()}   {it.Width:0.#} x {it.Depth:0.#} m, {it.Height:0.#} m high   type {it.Type:x}" +
            (it.NotInStockMaps || it.NitroMapsOnly ? "" : $"   placed {it.Placed}x in {it.Maps} maps") +
            $"   {(it.Category == ObjectCategory.Script ? "needs a mission script" : it.NotInStockMaps ? "in no stock map" : it.NitroMapsOnly ? "Nitro Pack maps only" : it.InMelee ? "in melee maps" : "campaign only")}";

    /// <summary>What the tab is for, when the search box is empty.</summary>
    string TabNote() => (_search?.Text.Length ?? 0) > 0 ? "" : _tab switch
    {
        ObjectCategory.Travel => "Painted into the ground, turned by quarter turns, centred on a road they lie along. Junctions and road ends are the road tool's",
        ObjectCategory.Script => "These need a mission script: placed in a melee they just stand there",
        _ => ""
    };

    void ShowTab(ObjectCategory cat)
    {
        _tab = cat;
        _search?.Clear();
        Refill();
    }

    void Refill()
    {
        if (_list == null) return;
        EnsureThumbs();
        // An empty or blank query shows the current tab. Any text searches every category and
        // orders the results by category, then by name.
        var q = _search?.Text.Trim().ToLowerInvariant() ?? "";
        var set = Catalogue;
        _shown = q.Length > 0
            ? set.Where(i => i.Name.Contains(q) || (i.Description?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                             i.Category.ToString().ToLowerInvariant().Contains(q)).OrderBy(i => i.Category).ThenBy(i => i.Name).ToList()
            : set.Where(i => i.Category == _tab).ToList();
        // From here to the end, the UI is changed from code, so the selection and tab handlers
        // ignore what they fire.
        _uiSync = true;
        _list.Clear();
        foreach (var it in _shown)
        {
            // The markers carry labels of their own; every other item gets its title wrapped to the column.
            var idx = _list.AddItem(it.Marker is MarkerKind.Spawn or MarkerKind.Regen or MarkerKind.Checkpoint ? it.Label : WrapLabel(it.Title), _thumbs.Get(it) ?? Placeholder());
            // A model only a mission script drives, or only campaign maps place, says so in its tooltip.
            _list.SetItemTooltip(idx, it.Tooltip() + (it.NeedsScript ? "\nInert in a melee: only a mission script drives it." :
                it.InMelee || it.NotInStockMaps || it.NitroMapsOnly ? "" : "\nPlaced by campaign missions only (harmless in a melee)."));
            // The armed item stays highlighted after a refill or search.
            if (it == Armed) _list.Select(idx);
            // Dims items that are not in melee maps. Markers are never dimmed.
            if (!it.InMelee && it.Marker == MarkerKind.None) _list.SetItemCustomFgColor(idx, new Color(ParchmentDim, 0.8f));
            _thumbs.Request(it, true);
        }
        // Then the whole catalogue, behind the items on show.
        foreach (var it in Catalogue) _thumbs.Request(it, false);
        if (_hoverLabel != null) _hoverLabel.Text = TabNote();
        // Each tab shows how many items it holds.
        foreach (var (cat, button) in _tabs)
        {
            // Counts the whole catalogue, so the numbers do not change while a search narrows the
            // list.
            var n = Catalogue.Count(i => i.Category == cat);
            // No tab shows as pressed while a search is running.
            button.SetPressedNoSignal(cat == _tab && q.Length == 0);
            button.Text = $"{Tabs.First(t => t.Cat == cat).Name}  {n}";
        }
        // Cleared only at the end, so every Select and SetPressedNoSignal above runs under the
        // guard.
        _uiSync = false;
    }

    /// <summary>Up to three lines, broken between words, the last trimmed with an ellipsis where the name runs over.</summary>
    string WrapLabel(string text)
    {
        var font = _list.GetThemeFont("font");
        var size = _list.GetThemeFontSize("font_size");
        float W(string t) => font.GetStringSize(t, HorizontalAlignment.Left, -1, size).X;
        // The column width minus a margin. For example, at s = 1 this is 150 - 14 = 136 px per
        // line.
        var limit = _list.FixedColumnWidth - 14 * _s;
        // Greedy: a word goes on the line if it fits with the ones already there.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var lines = new List<string>();
        var cur = "";
        var clipped = false;
        for (var i = 0; i < words.Length; i++)
        {
            var trial = cur.Length == 0 ? words[i] : cur + " " + words[i];
            // A word that is wider than the limit still goes on an empty line by itself, so each
            // pass takes at least one word and the loop always moves forward.
            if (W(trial) <= limit || cur.Length == 0) { cur = trial; continue; }
            lines.Add(cur); cur = words[i];
            // A fourth line would be needed, so the text is marked clipped and the rest is
            // dropped.
            if (lines.Count == 3) { clipped = true; cur = ""; break; }
        }
        if (cur.Length > 0) lines.Add(cur);
        // Three lines can still run over when the third is one word wider than the limit.
        if (lines.Count == 3 && !clipped && W(lines[2]) > limit) clipped = true;
        if (clipped || lines.Count > 3)
        {
            // Keep three lines and trim the last until it fits with its ellipsis.
            lines = lines.Take(3).ToList();
            var last = lines[2];
            while (last.Length > 1 && W(last + "...") > limit) last = last[..^1];
            lines[2] = last.TrimEnd() + "...";
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// One 8x8 blank texture is shared by every item whose thumbnail is not ready yet.
    /// </summary>
    static Texture2D Placeholder() => _placeholder ??= ImageTexture.CreateFromImage(Image.CreateEmpty(8, 8, false, Image.Format.Rgba8));

    /// <summary>Thumbnails are cached under the user folder, in one folder per install's catalogue.</summary>
    void EnsureThumbs()
    {
        // The Thumbnails node is rebuilt if it was freed. Otherwise it is created once and reused.
        if (_thumbs != null && GodotObject.IsInstanceValid(_thumbs)) return;
        // The cache folder is named per install's catalogue, so thumbnails from another install
        // are not reused.
        var cache = ObjectCatalogue.CacheName(Ed.Install);
        var dir = ProjectSettings.GlobalizePath("user://cache/editor-thumbs/" + cache);
        _thumbs = new Thumbnails { Name = "Thumbnails", CacheDir = dir, Model = item => MakeModelNode(item, false), Ready = OnThumb };
        AddChild(_thumbs);
    }

    void OnThumb(CatalogueItem item, Texture2D tex)
    {
        if (_list == null || !GodotObject.IsInstanceValid(_list)) return;
        // A thumbnail can arrive after a search or tab change has replaced the list. An item that
        // is no longer shown gives -1 and is ignored.
        var idx = _shown.IndexOf(item);
        if (idx >= 0 && idx < _list.ItemCount) _list.SetItemIcon(idx, tex);
    }

    // === Grid and snap ===
    void CycleSnap()
    {
        // Steps RoadsAndGrid to Grid, Grid to Off, and Off back to RoadsAndGrid.
        Snap = Snap == SnapMode.Grid ? SnapMode.Off : Snap == SnapMode.RoadsAndGrid ? SnapMode.Grid : SnapMode.RoadsAndGrid;
        UiToolChanged();
        Ed.Toast("Snap: " + SnapName, false);
    }

    string SnapName => Snap == SnapMode.Grid ? $"grid {Grid:0} m" : Snap == SnapMode.RoadsAndGrid ? "roads and grid" : "off";

    // === The team or finish line: T steps it through the markers that carry one ===
    /// <summary>A checkpoint toggles the finish line; a flag steps through the teams; a spawn does too where the mode has teams, and is for any team otherwise.</summary>
    void CycleTeam()
    {
        if (Armed is { Marker: MarkerKind.Checkpoint })
        {
            Finish = !Finish;
            // The ghost is rebuilt so the preview shows the new finish-line state.
            ClearGhost(); MakeGhost();
        }
        else if (Armed is { Marker: MarkerKind.Flag })
        {
            // Steps through 1..TeamCount and wraps around; from 0, it starts at 1. With 4 teams:
            // 1, 2, 3, 4, 1. The flag is re-armed so the placed item matches its team.
            Team = Team % TeamCount + 1; Arm(MarkerItem(MarkerKind.Flag, Team));
        }
        else if (Armed is { Marker: MarkerKind.Spawn })
        {
            // Outside checkpoint mode a spawn is always for any team (0).
            Team = ModeNow.Mode == MapMode.Checkpoint ? Team % TeamCount + 1 : 0;
        }
        UiToolChanged();
    }

    /// <summary>
    /// Falls back to 4 teams when the mode is not checkpoint or gives no team count.
    /// </summary>
    int TeamCount => ModeNow.Mode == MapMode.Checkpoint && ModeNow.Teams > 0 ? ModeNow.Teams : 4;

    // === Keep the panel's controls in step with the tool from whatever side drove it ===
    void UiToolChanged()
    {
        if (_palette == null || !GodotObject.IsInstanceValid(_palette)) return;
        _uiSync = true;
        var on = Tool == ObjectTool.Place;
        _palette.Visible = on;
        // Refills only when the panel is shown and the list is still empty, or when the tab has
        // changed since the last fill.
        if (_palette.Visible && (_list?.ItemCount ?? 0) == 0 || (_palette.Visible && _shownTab != _tab)) { Refill(); _shownTab = _tab; }
        _selectButton?.SetPressedNoSignal(Tool == ObjectTool.Select);
        // The plain place button is pressed for an ordinary item, or when nothing is armed, but
        // never for a marker.
        _placeButton?.SetPressedNoSignal(on && (Armed?.Marker is null or MarkerKind.None) || (on && Armed == null));
        _spawnButton?.SetPressedNoSignal(Armed?.Marker == MarkerKind.Spawn);
        _regenButton?.SetPressedNoSignal(Armed?.Marker == MarkerKind.Regen);
        _flagButton?.SetPressedNoSignal(Armed?.Marker == MarkerKind.Flag);
        _checkButton?.SetPressedNoSignal(Armed?.Marker == MarkerKind.Checkpoint);
        if (_snapButton != null) _snapButton.Text = "SNAP: " + SnapName.ToUpperInvariant() + "  N";
        _flattenButton?.SetPressedNoSignal(Flatten);
        _cutButton?.SetPressedNoSignal(CutRoads);
        if (_teamButton != null)
        {
            // The team button only appears for markers that carry a team or a finish line.
            _teamButton.Visible = Armed?.Marker is MarkerKind.Spawn or MarkerKind.Flag or MarkerKind.Checkpoint;
            _teamButton.Text = (Armed?.Marker) switch
            {
                MarkerKind.Checkpoint => Finish ? "FINISH LINE  T" : "NEXT NUMBER  T",
                MarkerKind.Flag => $"TEAM {Team}  T",
                _ => Team == 0 ? "ANY TEAM  T" : $"TEAM {Team}  T"
            };
        }
        // Selection follows Armed even when it was armed from outside the list. It is cleared
        // first so that at most one item is highlighted.
        if (_list != null && Armed != null) { var at = _shown.IndexOf(Armed); _list.DeselectAll(); if (at >= 0) _list.Select(at); }
        _uiSync = false;
        // The brush panel is hidden while objects are being edited and back for every other tool.
        if (_brushPanel != null && GodotObject.IsInstanceValid(_brushPanel)) _brushPanel.Visible = !Active;
        // Called after _uiSync is cleared, so handlers reached from here behave as normal.
        UiSelectionChanged();
    }

    /// <summary>Takes the editor's brush panel, shown only while a tool other than this one is active.</summary>
    public void SetBrushPanel(Control panel)
    {
        _brushPanel = panel;
        // A null panel is kept as it is, and the later visibility updates skip it.
        if (panel != null) panel.Visible = !Active;
    }

    /// <summary>Hides the brush panel while the object tool is active.</summary>
    public void KeepBrushPanelAway() { if (Active && _brushPanel != null && GodotObject.IsInstanceValid(_brushPanel)) _brushPanel.Visible = false; }
}
