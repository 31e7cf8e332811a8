/*
 * Routes unhandled mouse and key events in a fixed priority: an open modal first, then the road,
 * path and object tools, and only then the terrain brush and the editor's own shortcuts. Mouse
 * buttons begin and end brush strokes, and the wheel rescales radius or strength when Shift or
 * Ctrl is held. Keys pick brushes, toggle overlays, undo, redo, save, playtest and open the map
 * menu. Each branch that acts marks the event handled so Godot stops passing it on, and one that
 * declines leaves it for others. The rest parks a scripted cursor and applies an environment
 * camera pose, after which the camera rebases on its pivot.
 */
using System;
using Godot;
using I76.Editor;
using Vector3 = System.Numerics.Vector3;

namespace I76.Game.Editor;

public partial class MapEditor
{
    // --- input ---------------------------------------------------------------------------------

    public override void _UnhandledInput(InputEvent e)
    {
        // Every mouse button event ends inside this block, handled or not; keys are dealt with
        // below it.
        if (e is InputEventMouseButton mb)
        {
            if (_modal) return;      // the menu's buttons take the click
            // With the road tool active, a left click returns even when HandleMouse declines it,
            // so it can never fall through and start a brush stroke.
            if (mb.ButtonIndex == MouseButton.Left && RoadsTool.Active)
            {
                // The road tool's clicks (alone or with shift) are its own; right is camera.
                if (RoadsTool.HandleMouse(mb)) GetViewport().SetInputAsHandled();
                return;
            }
            // The path tool gets first refusal on any button.
            if (PathsTool.Active && PathsTool.HandleMouse(mb)) { GetViewport().SetInputAsHandled(); return; }
            // A left click the path tool declined is still swallowed, so it reaches neither the
            // object tool nor a brush stroke.
            if (PathsTool.Active && mb.ButtonIndex == MouseButton.Left) return;
            // The object tool comes next; true means it used the click.
            if (Objects.HandleMouse(mb)) { GetViewport().SetInputAsHandled(); return; }
            if (mb.ButtonIndex == MouseButton.Left)
            {
                // A press begins a stroke and is marked handled; a release ends it unmarked, and
                // EndStroke returns at once when no stroke is open.
                if (mb.Pressed)
                {
                    // Alt+click: pick the height under the cursor for the Level brush.
                    if (mb.AltPressed) { Eyedrop(); GetViewport().SetInputAsHandled(); return; }
                    BeginStroke();
                    GetViewport().SetInputAsHandled();
                }
                else EndStroke();
            }
            else if (mb.Pressed && mb.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown)
            {
                // Each notch scales by 1.12 up or 1/1.12 down, so one notch up then one down
                // restores the radius: 100 m becomes 112 m, then 100 m again.
                float step = mb.ButtonIndex == MouseButton.WheelUp ? 1.12f : 1f / 1.12f;
                // Without Shift or Ctrl the wheel event stays unmarked, so other handlers can
                // still use it.
                if (mb.ShiftPressed) { Brush.ScaleRadius(step); SyncUi(); GetViewport().SetInputAsHandled(); }
                else if (mb.CtrlPressed)
                {
                    // 0.04 is four points on the percent slider.
                    Brush.AddStrength(mb.ButtonIndex == MouseButton.WheelUp ? 0.04f : -0.04f);
                    SyncUi(); GetViewport().SetInputAsHandled();
                }
            }
            return;
        }

        // Only presses continue; auto-repeat (echo) presses pass this test, which is why some
        // shortcuts below refuse echoes themselves.
        if (e is not InputEventKey key || !key.Pressed) return;
        // Look keys are tested before the focus check, so F2 and F12 flip the look even while the
        // height field has focus.
        if (LookKey(key))
        {
            GetViewport().SetInputAsHandled();
            return;
        }
        var focus = GetViewport().GuiGetFocusOwner();
        // With a text field focused, no shortcut below fires; the keys are left to the field.
        if (focus is LineEdit)
        {
            // The height field: Esc puts focus back in the world instead of opening the map menu.
            if (key.Keycode == Key.Escape) { GetViewport().GuiReleaseFocus(); GetViewport().SetInputAsHandled(); }
            return;
        }
        // With a menu or dialog open, only Esc and F1 act; every other key is dropped unmarked.
        if (_modal)
        {
            if (key.Keycode == Key.Escape && !key.Echo) { CloseModal(); GetViewport().SetInputAsHandled(); }
            if (key.Keycode == Key.F1 && !key.Echo) { ToggleHelp(); GetViewport().SetInputAsHandled(); }
            return;
        }
        // Path, road and object tools see keys in that order, and any key one of them consumes
        // never reaches the shortcuts.
        if (PathsTool.HandleKey(key)) { GetViewport().SetInputAsHandled(); return; }
        if (RoadsTool.HandleKey(key)) { GetViewport().SetInputAsHandled(); return; }
        if (Objects.HandleKey(key)) { GetViewport().SetInputAsHandled(); return; }

        // Each case that acts leaves this true; a case that declines sets it false so the key
        // keeps propagating.
        bool handled = true;
        switch (key.Keycode)
        {
            // Number row and keypad both pick the six height brushes; the Surface brush has no
            // number key.
            case Key.Key1 or Key.Kp1: SetTool(BrushKind.Raise); break;
            case Key.Key2 or Key.Kp2: SetTool(BrushKind.Lower); break;
            case Key.Key3 or Key.Kp3: SetTool(BrushKind.Smooth); break;
            case Key.Key4 or Key.Kp4: SetTool(BrushKind.Flatten); break;
            case Key.Key5 or Key.Kp5: SetTool(BrushKind.Level); break;
            case Key.Key6 or Key.Kp6: SetTool(BrushKind.Rough); break;
            case Key.G:
                if (key.Echo) { handled = false; break; }
                // Adding one modulo 4 steps the falloff through 0, 1, 2, 3 and back to 0.
                Brush.Falloff = (Falloff)(((int)Brush.Falloff + 1) % 4); SyncUi(); break;
            // The surface type paints a hard-edged brush; ; flips the surface map on and off.
            case Key.Semicolon:
                // The ; key only toggles the surface map while the Surface brush is in hand.
                if (!SurfaceToolOn || key.CtrlPressed || key.Echo) { handled = false; break; }
                _overlayOn = !_overlayOn;
                Toast(_overlayOn ? "Surface map on" : "Surface map off");
                SyncUi();
                break;
            case Key.I:
                if (key.CtrlPressed) { handled = false; break; }
                Eyedrop();
                break;
            case Key.F:
                if (key.CtrlPressed || key.Echo) { handled = false; break; }
                FocusCursor();
                break;
            case Key.Tab:            // panning by moving the mouse to the window's edge
                if (key.Echo) { handled = false; break; }
                Cam.EdgePan = !Cam.EdgePan;
                Toast(Cam.EdgePan ? "Edge pan on" : "Edge pan off");
                break;
            case Key.B:              // the brush circle
                if (key.Echo) { handled = false; break; }
                _brushOn = !_brushOn;
                break;
            case Key.Z:
                // Ctrl+Shift+Z is tested first, since plain Ctrl+Z would otherwise match it too.
                if (key.CtrlPressed && key.ShiftPressed) DoRedo();
                else if (key.CtrlPressed) DoUndo();
                else handled = false;
                break;
            case Key.Y:
                if (key.CtrlPressed) DoRedo();
                else handled = false;
                break;
            case Key.S:
                if (key.CtrlPressed) Save();
                else handled = false;
                break;
            case Key.F1:
                ToggleHelp();
                break;
            case Key.F5:
                if (key.CtrlPressed || key.Echo) { handled = false; break; }
                Playtest();
                break;
            // Esc only gets here with no modal and no focused text field, so it opens the map menu
            // rather than closing anything.
            case Key.Escape:
                if (key.Echo) { handled = false; break; }
                ToggleMenu();
                break;
            // [ and ] scale the radius by 1.15 down or up (100 m to about 87 m or 115 m); with
            // Shift they move strength by 0.05 instead.
            case Key.Bracketleft:
                if (key.ShiftPressed) Brush.AddStrength(-0.05f);
                else Brush.ScaleRadius(1f / 1.15f);
                SyncUi();
                break;
            case Key.Bracketright:
                if (key.ShiftPressed) Brush.AddStrength(0.05f);
                else Brush.ScaleRadius(1.15f);
                SyncUi();
                break;
            // { and } give the same strength steps as Shift+[ and Shift+].
            case Key.Braceleft:
                Brush.AddStrength(-0.05f);
                SyncUi();
                break;
            case Key.Braceright:
                Brush.AddStrength(0.05f);
                SyncUi();
                break;
            default:
                handled = false;
                break;
        }
        if (handled) GetViewport().SetInputAsHandled();
    }

    /// <summary>Park the ground cursor over a map point, for scripted input.</summary>
    public void SetHookCursor(float x, float z)
    {
        // The flag stops _Process replacing _hit with the mouse pick, so the parked point stays
        // the cursor; its height is read from the ground at x, z.
        _hookCursor = true;
        _hit = new Vector3(x, (float)GroundH(x, z), z);
    }

    // --- camera environment --------------------------------------------------------------------

    /// I76_EDITOR_CAM=x,z,yaw_deg,pitch_deg,distance overrides the opening view. Either way the
    /// camera rebases on its pivot.
    private void ApplyEnvironmentCamera()
    {
        // Expects five comma-separated numbers: x, z, yaw and pitch in degrees, distance.
        var env = OS.GetEnvironment("I76_EDITOR_CAM");
        if (!string.IsNullOrEmpty(env))
        {
            // Parsed in the invariant culture so '.' is the decimal point; an entry that is not a
            // number makes float.Parse throw.
            var v = System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(env.Split(','),
                    t => float.Parse(t, System.Globalization.CultureInfo.InvariantCulture)));   // ',': the ';' splits the script's clauses (see I76_EDITOR_SCRIPT)
            // Any count other than five ignores the variable and falls back to the current pivot.
            if (v is { Length: 5 })
            {
                // The pivot's height comes from the terrain at x, z, not from the variable.
                var c = new Vector3(v[0], (float)Builder.World.BilinearHeight(v[0], v[1]), v[1]);
                Cam.Set(c, Mathf.DegToRad(v[2]), Mathf.DegToRad(v[3]), v[4]);
                Rebase(c);
                return;
            }
        }
        // Without a usable override the camera still rebases, on whichever pivot it already has.
        Rebase(Cam.Pivot);
    }

    private void Rebase(Vector3 p) => Cam.Rebase(p);
}
