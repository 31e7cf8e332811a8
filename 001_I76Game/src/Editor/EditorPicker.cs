using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Editor;
using I76.Formats.Mission;
using I76.Formats.Vfs;
using I76.Game.Net;

namespace I76.Game.Editor;

/// <summary>The editor's map picker. The user's own maps and the stock missions share one list that
/// the filter box narrows. Up/Down in the box walk the list, and the buttons edit the selection or
/// start a new flat or real-world map.</summary>
public partial class EditorPicker : Control
{
    // The row last selected. It is kept across visits so that coming back selects the same row.
    private static int _remembered = -1;

    private ItemList _list = null!;
    private Label _info = null!;
    private LineEdit _filter = null!;
    private Button _edit = null!;
    private Button _flat = null!;
    private Button _geo = null!;
    /// <summary>The stock missions with their titles, read once on the first fill.</summary>
    private List<MapListing>? _stock;
    /// <summary>What each list row holds: the stem and whether it is the user's own map. A header row
    /// holds null.</summary>
    private readonly List<(string Stem, bool Own)?> _rows = new();
    /// <summary>Frames on screen, so that the env hook fires once the list is filled.</summary>
    private int _frames;

    public required GameInstall Install { get; init; }
    /// <summary>Handed the stem to edit: a stock mission, or the one just created.</summary>
    public System.Action<string>? Picked { get; init; }
    public System.Action? Cancelled { get; init; }

    public override void _Ready()
    {
        // Scale against a reference height of 1080 lines.
        float s = System.Math.Clamp(GetViewportRect().Size.Y / 1080f, 0.8f, 2f);

        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        AddChild(new ColorRect { Color = new Color(0.05f, 0.03f, 0.02f, 0.88f), AnchorRight = 1, AnchorBottom = 1, MouseFilter = MouseFilterEnum.Ignore });

        var panel = new PanelContainer { AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0.5f, AnchorBottom = 0.5f };
        panel.AddThemeStyleboxOverride("panel", EditorStyle.Panel(s));
        panel.OffsetLeft = -430 * s;
        panel.OffsetRight = 430 * s;
        // The panel is at most 92% of the viewport height, so on short screens it never runs past
        // the top or bottom edge.
        panel.OffsetTop = -System.Math.Min(400 * s, GetViewportRect().Size.Y * 0.46f);
        // The bottom offset mirrors the top, so the panel stays centred on the anchor.
        panel.OffsetBottom = -panel.OffsetTop;
        AddChild(panel);

        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", (int)(10 * s));
        panel.AddChild(col);

        var title = new Label { Text = "MAP EDITOR" };
        EditorStyle.Title(title, 34 * s);
        col.AddChild(title);

        var hint = new Label { Text = "Pick a map to edit, or start a new flat one. Saving never writes over a stock map: it asks for a name and goes to the addon folder.", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        EditorStyle.Body(hint, 16 * s);
        col.AddChild(hint);

        _filter = new LineEdit { PlaceholderText = "Type to filter by title or code", ClearButtonEnabled = true };
        _filter.AddThemeFontOverride("font", HudStyle.Bold);
        _filter.AddThemeFontSizeOverride("font_size", (int)(18 * s));
        _filter.TextChanged += Filtered;
        // Enter acts like EDIT on the selected row.
        _filter.TextSubmitted += (_ => Choose());
        _filter.GuiInput += e =>
        {
            if (e is InputEventKey k && k.Pressed && (k.Keycode is Key.Up or Key.Down))
            {
                // Accepting the event keeps Up and Down from also moving the caret or focus out of
                // the filter box.
                _filter.AcceptEvent();
                // With no selection sel is -1, so Down starts the search at row 0 and Up finds
                // nothing and leaves the selection as it is.
                int sel = _list.GetSelectedItems() is { Length: > 0 } items ? items[0] : -1;
                int dir = k.Keycode == Key.Down ? 1 : -1;
                // Header rows hold null and are stepped over. The walk stops at either end without
                // wrapping, so Up on the first map row does nothing.
                for (int i = sel + dir; i >= 0 && i < _rows.Count; i += dir)
                    if (_rows[i] != null)
                    {
                        _list.Select(i);
                        _list.EnsureCurrentIsVisible();
                        Selected(i);
                        break;
                    }
            }
        };
        col.AddChild(_filter);

        // The list uses the game's font and colours instead of the built-in list look.
        _list = new ItemList { SizeFlagsVertical = SizeFlags.ExpandFill, FocusMode = FocusModeEnum.All };
        _list.AddThemeFontOverride("font", HudStyle.Bold);
        _list.AddThemeFontSizeOverride("font_size", (int)(18 * s));
        _list.AddThemeColorOverride("font_color", HudStyle.Parchment);
        _list.AddThemeColorOverride("font_selected_color", HudStyle.Ink);
        _list.AddThemeColorOverride("font_hovered_color", HudStyle.Amber);
        _list.AddThemeStyleboxOverride("panel", EditorStyle.Flat(new Color(0.06f, 0.04f, 0.025f, 0.9f), 6, s));
        _list.AddThemeStyleboxOverride("selected", EditorStyle.Flat(HudStyle.Amber, 4, s));
        _list.AddThemeStyleboxOverride("selected_focus", EditorStyle.Flat(HudStyle.Amber, 4, s));
        _list.AddThemeStyleboxOverride("hovered", EditorStyle.Flat(new Color(HudStyle.Amber, 0.18f), 4, s));
        _list.AddThemeConstantOverride("v_separation", (int)(4 * s));
        col.AddChild(_list);

        _info = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(0, 48 * s) };
        EditorStyle.Body(_info, 16 * s);
        col.AddChild(_info);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", (int)(10 * s));
        col.AddChild(row);
        _edit = EditorStyle.Button("EDIT", Choose, s, 20);
        _flat = EditorStyle.Button("NEW FLAT MAP...", NewFlat, s, 20);
        _geo = EditorStyle.Button("REAL-WORLD MAP...", NewGeo, s, 20);
        var back = EditorStyle.Button("BACK", () => Cancelled?.Invoke(), s, 20);
        row.AddChild(_edit);
        row.AddChild(_flat);
        row.AddChild(_geo);
        row.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        row.AddChild(back);

        // Fill runs before the selection handlers are hooked up, so filling does not fire
        // Selected.
        Fill();
        _list.ItemSelected += i => Selected((int)i);
        _list.ItemActivated += i => { Selected((int)i); Choose(); };

        // Come back to the remembered row. Otherwise select the first selectable row.
        int row0 = _remembered >= 0 && _remembered < _rows.Count && _rows[_remembered] != null
            ? _remembered
            : _rows.FindIndex(r => r != null);
        if (row0 >= 0) { _list.Select(row0); Selected(row0); }
        _filter.GrabFocus();
    }

    private void Fill()
    {
        string f = _filter.Text.Trim();
        // An empty or all-blank filter matches everything. Own maps are tested on title and stem
        // together, so a filter that spans both, such as the end of the title and the start of the
        // stem, still hits.
        bool hit(string label, string stem) => f.Length == 0
            || label.Contains(f, StringComparison.OrdinalIgnoreCase) || stem.Contains(f, StringComparison.OrdinalIgnoreCase);
        _list.Clear();
        _rows.Clear();
        var own = NewMap.UserMaps(Install.AddonDir).Where(m => hit(m.Title + " " + m.Stem, m.Stem)).ToList();
        if (own.Count > 0)
        {
            Header("YOUR MAPS  (addon folder)");
            foreach (var (stem, title, _) in own)
            {
                // A map whose title equals its code shows the code alone. Other maps show the title,
                // followed by the code.
                _list.AddItem(title.Equals(stem, StringComparison.OrdinalIgnoreCase) ? stem : title + "  (" + stem + ")");
                // Own stems are stored lower-cased, the same form NewFlat hands to Picked for a
                // new map. Stock stems are stored as given.
                _rows.Add((stem.ToLowerInvariant(), true));
            }
        }
        string? at = null;
        // The stock list is read on the first fill only. Each later keystroke filters the cached
        // list again.
        foreach (var m in _stock ??= MissionTitles.Stock(Install))
            if (hit(m.Label, m.Stem))
            {
                // A group header is written when the group changes from the one before, so stock
                // missions of one group are expected to come in a run. A group split by another
                // would get a second header.
                if (m.Group != at) Header((at = m.Group).ToUpperInvariant());
                _list.AddItem(m.Label);
                _rows.Add((m.Stem, false));
            }
        // With nothing matched, the only row is a disabled header, so Choose and the arrow keys
        // find nothing to select.
        if (_rows.Count == 0)
            Header("NO MAP MATCHES");
    }

    private void Header(string text)
    {
        // The item is added as not selectable and also disabled, so neither a click nor the
        // keyboard can pick a header.
        int i = _list.AddItem("— " + text + " —", null, false);
        _list.SetItemDisabled(i, true);
        _rows.Add(null);
    }

    private void Filtered(string _)
    {
        Fill();
        // Each change of the filter selects the first map row. The old selection is not kept.
        int i = _rows.FindIndex(r => r != null);
        if (i >= 0) { _list.Select(i); Selected(i); }
    }

    private void Selected(int i)
    {
        // This is stored before the bounds check, so a header or out-of-range index is remembered
        // too. _Ready tests the index again before using it.
        _remembered = i;
        if (i < 0 || i >= _rows.Count || _rows[i] is not { } row) return;
        var (stem, own) = row;
        _info.Text = own ? stem + ": a map in the addon folder. Saving writes it in place."
            : stem.ToUpperInvariant() + ": a stock mission. Edit its terrain; Save asks for a new name and writes a copy to the addon folder.";
    }

    private void Choose()
    {
        int[] sel = _list.GetSelectedItems();
        // Choose checks the index against _rows because the list and _rows are cleared and
        // refilled together on each filter change.
        if (sel.Length > 0 && sel[0] < _rows.Count && _rows[sel[0]] is { } row) Picked?.Invoke(row.Stem);
    }

    private void NewFlat()
    {
        // With no addon folder there is nowhere to save to. Say so, rather than disable the button.
        if (Install.AddonDir is null) { _info.Text = "The install has no addon folder to save a map to."; return; }
        Control? dlg = null;
        // dlg is declared before the callbacks so that they can free the dialog they belong to.
        dlg = FormDialog.NewFlatMap(Install, (name, listed, tiles, metres) =>
        {
            try
            {
                NewMap.CreateFlat(Install.AddonDir, name, listed, tiles, metres, Install.IsNitro);
                dlg?.QueueFree();
                _filter.GrabFocus();
                Picked?.Invoke(name.ToLowerInvariant());
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or ArgumentException)
            {
                dlg?.QueueFree();
                _filter.GrabFocus();
                _info.Text = "Could not create it: " + ex.Message;
            }
        }, () => { dlg?.QueueFree(); _filter.GrabFocus(); });
        AddChild(dlg);
    }

    private void NewGeo()
    {
        // The same guard as in NewFlat.
        if (Install.AddonDir is null) { _info.Text = "The install has no addon folder to save a map to."; return; }
        GeoMapDialog? dlg = null;
        dlg = new GeoMapDialog
        {
            Install = Install,
            Built = stem => { dlg?.QueueFree(); _filter.GrabFocus(); Picked?.Invoke(stem); },
            Cancelled = () => { dlg?.QueueFree(); _filter.GrabFocus(); },
        };
        AddChild(dlg);
    }

    public override void _Process(double delta)
    {
        // Counting to 3 lets the list fill and the first frames pass before the hook runs. The
        // count goes on past 3, so the hook fires only once per picker.
        if (++_frames != 3) return;
        // I76_EDITOR_PICK names a map to open straight away, compared without regard to case.
        string pick = OS.GetEnvironment("I76_EDITOR_PICK");
        if (string.IsNullOrEmpty(pick)) return;
        // The name must match a row in the current, filtered list. A name that matches no row does
        // nothing.
        if (_rows.FirstOrDefault(r => r is { } x && x.Stem.Equals(pick, StringComparison.OrdinalIgnoreCase)) is { } row)
            Picked?.Invoke(row.Stem);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Repeat events are ignored, so holding Escape cancels once.
        if (e is InputEventKey k && k.Pressed && !k.Echo && k.Keycode == Key.Escape)
        {
            GetViewport().SetInputAsHandled();
            Cancelled?.Invoke();
        }
    }
}
