/*
 * Builds the map editor's modal overlays and keeps at most one of them open: a yes/cancel prompt,
 * the key-help sheet, the map menu, the map picker and any dialog passed to ShowDialog. Every
 * opener first calls CloseModal, which frees whichever of _menu, _help, _dialog and _picker is
 * set, nulls all four and clears _modal. The opener then adds its own control under _root, records
 * it in its field and sets _modal. Buttons that lead somewhere, such as YES and the menu entries,
 * close the current modal before running their action, so that action can open the next one: Exit
 * editor opens Confirm, and picking a map with unsaved edits opens Confirm too. All sizes and
 * spacings are multiplied by _s.
 */
using System;
using System.IO;
using Godot;
using I76.Editor;
using I76.Formats.Mission;
using I76.Formats.Vfs;
using I76.Game.Net;

namespace I76.Game.Editor;

public partial class MapEditor
{
    /// <summary>A yes/cancel prompt over the editor: YES closes it and runs <paramref name="yes"/>.</summary>
    public void Confirm(string text, Action yes)
    {
        // Clears whatever modal is open first; because CloseModal nulls all four fields, the
        // prompt ends up as the only overlay.
        CloseModal();
        float s = _s;
        // The full-window back control stops mouse input, so the editor beneath gets no clicks
        // while the prompt is up. Its dimming ColorRect ignores the mouse, so clicks pass through
        // the ColorRect and are stopped by back itself.
        var back = new Control { MouseFilter = Control.MouseFilterEnum.Stop };
        back.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        back.AddChild(new ColorRect
        {
            Color = new Color(0, 0, 0, 0.45f),
            AnchorRight = 1,
            AnchorBottom = 1,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        });

        // Anchoring all four sides at 0.5 and growing both ways keeps the box centred while its
        // contents decide its size.
        var box = new PanelContainer
        {
            AnchorLeft = 0.5f,
            AnchorRight = 0.5f,
            AnchorTop = 0.5f,
            AnchorBottom = 0.5f,
            GrowHorizontal = Control.GrowDirection.Both,
            GrowVertical = Control.GrowDirection.Both,
        };
        box.AddThemeStyleboxOverride("panel", EditorStyle.Panel(s));
        // The column's minimum width sets how wide the prompt is, and the message wraps inside it:
        // with _s at 1.5 the column is at least 690 wide and 21 apart between rows.
        var col = new VBoxContainer { CustomMinimumSize = new Vector2(460 * s, 0) };
        col.AddThemeConstantOverride("separation", (int)(14 * s));
        var message = new Label
        {
            Text = text,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        EditorStyle.Body(message, 20 * s);
        col.AddChild(message);
        var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        row.AddThemeConstantOverride("separation", (int)(12 * s));
        // The prompt closes before yes runs, so yes can open its own modal.
        row.AddChild(EditorStyle.Button("YES", () => { CloseModal(); yes(); }, s, 22, false));
        // CANCEL only closes the prompt; yes never runs on this path.
        row.AddChild(EditorStyle.Button("CANCEL", CloseModal, s, 22, false));
        col.AddChild(row);
        box.AddChild(col);
        back.AddChild(box);
        // The prompt is kept in _dialog, the same field ShowDialog uses, so CloseModal frees it
        // like any other dialog.
        _root.AddChild(back); _dialog = back;
        _modal = true;
    }

    /// <summary>
    /// Shows HelpRows as a two-column grid of key and action in a centred, dimmed panel. The action
    /// column wraps, and the grid scrolls inside the column.
    /// </summary>
    private void ToggleHelp()
    {
        // Toggles only the help; pressed while another modal is open, it replaces that modal.
        if (_help != null) { CloseModal(); return; }
        CloseModal();
        float s = _s;
        var back = new Control { MouseFilter = Control.MouseFilterEnum.Stop };
        back.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        back.AddChild(new ColorRect
        {
            Color = new Color(0, 0, 0, 0.5f),
            AnchorRight = 1,
            AnchorBottom = 1,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        });
        var box = new PanelContainer
        {
            AnchorLeft = 0.5f,
            AnchorRight = 0.5f,
            AnchorTop = 0.5f,
            AnchorBottom = 0.5f,
            GrowHorizontal = Control.GrowDirection.Both,
            GrowVertical = Control.GrowDirection.Both,
        };
        box.AddThemeStyleboxOverride("panel", EditorStyle.Panel(s));
        // The panel is 860 scaled wide unless the window is narrower, in which case it is the
        // window width less 70 scaled: with _s 1 and an 800-wide window, min(860, 730) = 730.
        var col = new VBoxContainer
        {
            CustomMinimumSize = new Vector2(Math.Min(860 * s, GetViewport().GetVisibleRect().Size.X - 70 * s), 0),
        };
        col.AddThemeConstantOverride("separation", (int)(5 * s));
        var title = new Label { Text = "MAP EDITOR KEYS" };
        EditorStyle.Title(title, 30 * s);
        col.AddChild(title);
        // Repeats the same width so the action column can be sized from it below.
        float rowsWide = Math.Min(860 * s, GetViewport().GetVisibleRect().Size.X - 70 * s);
        var rows = new GridContainer { Columns = 2 };
        rows.AddThemeConstantOverride("h_separation", (int)(26 * s));
        rows.AddThemeConstantOverride("v_separation", (int)(4 * s));
        foreach (var (key, what) in HelpRows)
        {
            // A Label's CustomMinimumSize is its smallest width, not a wrap width: a wrapping
            // row must take its column's width, or its wrapped lines draw over the key column.
            var k = new Label { Text = key, CustomMinimumSize = new Vector2(290 * s, 0) };
            EditorStyle.Body(k, 17 * s, false, HudStyle.Amber);
            // The action label takes what is left of the row: rowsWide less 332 scaled, which is
            // the 290 key column, the 26 gap and 16 more. With rowsWide 730 at _s 1 that leaves
            // 398 for the text.
            var v = new Label { Text = what, AutowrapMode = TextServer.AutowrapMode.WordSmart,
                                CustomMinimumSize = new Vector2(rowsWide - 332 * s, 0) };
            EditorStyle.Body(v, 17 * s);
            // The grid fills two columns row by row, so adding the key before the action keeps
            // each action beside its own key.
            rows.AddChild(k);
            rows.AddChild(v);
        }
        col.AddChild(EditorStyle.Scrolling(rows, s, 70, 70));
        var hint = new Label { Text = "Press F1 or Esc to close." };
        EditorStyle.Body(hint, 15 * s, true);
        col.AddChild(hint);
        box.AddChild(col);
        back.AddChild(box);
        // Stored in _help, which ToggleHelp tests to decide whether a press closes the sheet or
        // opens it.
        _root.AddChild(back); _help = back;
        _modal = true;
    }

    /// <summary>
    /// Pairs of key label and action text, shown as one grid row each, in this order.
    /// </summary>
    private static readonly (string, string)[] HelpRows =
    {
        ("LEFT BUTTON", "Paint with the brush"),
        ("1 2 3 4 5 6", "Raise, lower, smooth, flatten, level, roughen"),
        ("SURFACE (palette)", "Paint the ground's surface type (grip, tyre sounds, plants) with a hard-edged brush ([ ] sizes it); Alt+click or I picks the type under the cursor; ; shows or hides the surface map"),
        ("[  ]", "Brush radius down, up (also Shift + wheel)"),
        ("Shift+[  Shift+]", "Brush strength down, up (also Ctrl + wheel)"),
        ("G", "Next falloff shape"),
        ("Alt + click, I", "Pick the ground's height for the Level brush"),
        ("7  8  9  0", "Road tool: straight, curve (8 again: cubic), freeform, select and edit"),
        ("U  X", "Road tool: upgrade a road's type, bulldoze a road"),
        ("Shift + click", "Roads: chain the next piece from this click. Enter finishes, Backspace takes a click back, Esc cancels"),
        ("V  H  C  O", "Roads: angle snap, grid snap, chain, cut and fill the ground"),
        ("Shift+Tab", "Roads: build on the ground, a bridge or a tunnel (the BUILD ON buttons). Bridge and tunnel lay one straight stretch of whole pieces: click the start, click toward the end"),
        ("Roads, select", "Drag a point (Alt: that point alone), double-click or Insert adds one, Delete removes a point or the road, K splits, T changes type"),
        ("M   P", "Object tools: select; build (the palette: buildings, props, plants, bridges, ramps)"),
        ("J  R  Y  Z", "Object tools: spawn point, regen pad, CTF flag, race checkpoint"),
        ("Wheel  ,  .", "Objects: turn what is being placed (15 degrees; Shift: 1); with a selection , . turn it; Ctrl+wheel zooms"),
        ("Click", "Objects: place (Shift keeps placing); select; Shift adds; drag a box on empty ground"),
        ("Drag, Alt+drag", "Objects: move the selection; copy it"),
        ("Del  Ctrl+C  Ctrl+V", "Objects: bulldoze; copy; paste"),
        ("N   L   T", "Objects: snap (roads, grid, off; Alt: off while held); level the ground under a building; team or finish line"),
        ("-   =", "Path tool: edit paths (select, drag points); draw a new path (click its points; Enter, a right click or a double click finishes)"),
        ("Paths, edit", "Double-click a path's line or Insert adds a point, Delete removes the selected point (or asks to delete the path), Esc deselects"),
        ("Ctrl+Z", "Undo a stroke, a road or an object edit"),
        ("Ctrl+Y, Ctrl+Shift+Z", "Redo"),
        ("Ctrl+S", "Save (a stock map asks for a new name: it is copied to addon)"),
        ("W A S D, arrows", "Slide over the ground (Shift: faster)"),
        ("Q  E", "Turn the view"),
        ("RIGHT BUTTON drag", "Orbit"),
        ("MIDDLE BUTTON drag", "Drag the ground"),
        ("WHEEL, Page Up/Down", "Zoom toward the cursor"),
        ("F", "Bring the point under the cursor to the middle"),
        ("Tab", "Pan by moving the mouse to the window's edge, on or off"),
        ("B", "Hide or show the brush circle"),
        ("F12, F2", "Modern look or 1997 look"),
        ("F5", "Playtest: drop a car under the cursor (or at the camera's pivot). F5 or Esc comes back"),
        ("Esc", "Map menu"),
        ("F1", "This help"),
    };

    // --- modal menu, save dialog, picker ------------------------------------------------------

    private void CloseModal()
    {
        // Frees every modal kind together, because they share the single _modal flag.
        _menu?.QueueFree(); _help?.QueueFree(); _dialog?.QueueFree(); _picker?.QueueFree();
        // Nulling the fields matters because QueueFree only frees a node at the end of the frame.
        // The toggles test _menu and _help for null, so a stale reference would make the next
        // press close a panel that is already gone.
        _menu = _help = _dialog = _picker = null;
        _modal = false;
    }

    /// <summary>
    /// Unlike the prompt and the help sheet, the menu has no full-window back control. Clicks
    /// outside its panel still reach what lies beneath, and nothing dims the editor.
    /// </summary>
    private void ToggleMenu()
    {
        // A second press closes it.
        if (_menu != null) { CloseModal(); return; }
        CloseModal();
        float s = _s;
        var panel = new PanelContainer { Name = "MapMenu" };
        // With anchors left at zero, the offsets pin the panel's top-left corner 250 and 52 scaled
        // from _root's top-left.
        panel.OffsetLeft = 250 * s; panel.OffsetTop = 52 * s;
        panel.AddThemeStyleboxOverride("panel", EditorStyle.Panel(s));
        var box = new VBoxContainer { CustomMinimumSize = new Vector2(250 * s, 0) };
        box.AddThemeConstantOverride("separation", (int)(6 * s));
        void B(string text, Action a)
        {
            // Each entry closes the menu before running its action, so an action that opens a
            // dialog is not closed with it.
            var b = EditorStyle.Button(text, () => { CloseModal(); a(); }, s, 20, false);
            b.Alignment = HorizontalAlignment.Left;
            box.AddChild(b);
        }
        B("New flat map...", NewFlatMap);
        B("New map from real world...", NewGeoMap);
        B("Open...", OpenPicker);
        B("Save   Ctrl+S", Save);
        B("Save as...", SaveAs);
        B("Playtest   F5", () => Playtest(true));
        // Exit always goes through Confirm, and the warning about lost edits appears only when
        // Doc.Modified is set.
        B("Exit editor", () => Confirm(Doc.Modified ? "Leave the editor? Edits not saved are lost." : "Leave the editor?", Exit));
        panel.AddChild(box);
        _root.AddChild(panel);
        _menu = panel;
        _modal = true;
    }

    private void OpenPicker()
    {
        CloseModal();
        // Without an Install no picker is built; the modal closed just above stays closed, and
        // Toast reports why.
        if (Install == null) { Toast("No install to list maps from", true); return; }
        // The picker is kept in _picker, so CloseModal frees it like the other modals, and
        // Cancelled goes straight to CloseModal.
        _picker = new EditorPicker
        {
            Install = Install,
            Picked = mission =>
            {
                // The picker stays open behind the confirmation only until Confirm's own
                // CloseModal removes it.
                if (Doc.Modified) Confirm("Open another map? Edits not saved are lost.", () => OpenMap(mission));
                else OpenMap(mission);
            },
            Cancelled = CloseModal,
        };
        _root.AddChild(_picker);
        _modal = true;
    }

    /// <summary>
    /// Lets other code show its own control as the single modal. Because the control is kept in
    /// _dialog, the next CloseModal, or any opener that calls it, frees it.
    /// </summary>
    private void ShowDialog(Control dialog)
    {
        CloseModal();
        _root.AddChild(dialog);
        _dialog = dialog;
        _modal = true;
    }
}
