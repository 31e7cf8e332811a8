using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Formats.Input;
using I76.Formats.Shell;
using I76.Sim.Views;

namespace I76.Game.Shell;

/// <summary>
/// The mouse options page of the Controller menu. The left column holds the mouse settings – MOUSE
/// CAMERA, MOUSE SENSITIVITY, INVERT Y AXIS, COCKPIT MOUSE LOOK, CAMERA RETURN, VIEW ZOOM RESET and
/// MOUSE IN WINDOW – each cycled by clicking its row; the right column names the command each mouse
/// button is bound to, with a trailing Wheel Up / Down row for the weapon cycler. Clicking a button
/// row opens a selection list – "(none)" first, then the commands in order – and picking one moves
/// the binding there. Bindings are edited on a copy of the pending set handed over by the controls
/// page (or of the current bindings): Restore Defaults resets the mouse settings and the mouse
/// bindings, Done saves and applies, Cancel puts the saved settings back.
/// </summary>
public sealed class MouseOptionsScreen : OverlayScreen
{
    /// <summary>The page's displayed name, centred at the top.</summary>
    internal const string Title = "MOUSE OPTIONS";

    /// <summary>The left column's setting rows: camera, sensitivity, invert Y, cockpit look, camera
    /// return, zoom reset and keeping the mouse in the window.</summary>
    internal const int LeftCount = 7;

    /// <summary>Buttons per mouse, one row each: left, right, middle and the two side buttons.</summary>
    internal const int ButtonCount = 5;

    /// <summary>The trailing wheel row, selectable too: clicking it flips
    /// <see cref="ShellSettings.WheelCycleWeapon"/>.</summary>
    internal const int WheelRow = 12;

    /// <summary>Seven left rows, five button rows and the wheel row.</summary>
    internal const int TotalRows = LeftCount + ButtonCount + 1;

    private ShellFont _f;
    private Godot.Control _layer;
    private bool _loading;
    private int _sel;

    private int _savedMouse;
    private float _savedSens;
    private bool _savedInvert, _savedCockpit, _savedWheelCycle, _savedReturn, _savedZoomReset, _savedConfine;
    private readonly PadMenu _menu = new PadMenu();
    private readonly BindingTable _given;
    private readonly BindingTable _map;

    private const int RowH = 17;

    // Column widths for fitted text.
    private const int NameW = 132, LeftValW = 118, RightValW = 122;

    /// <summary>The display name of a command entry, from the controls page's name table.</summary>
    private static string NameOf(int entry) => ControlsScreen.Names[Array.IndexOf(Entries, entry)].text;

    /// <summary>The back row's slot labels.</summary>
    internal static readonly string[] SlotText =
    {
        "", "RESTORE DEFAULTS", "DONE", "CANCEL",
    };

    /// <summary>
    /// The five mouse buttons the right-column rows edit: label and binding channel.
    /// </summary>
    private static readonly (string Label, string Channel)[] MouseButtons =
    {
        ("Left Button", "LeftBtn"), ("Right Button", "RightBtn"), ("Middle Button", "MiddleBtn"),
        ("Side Button 1", "Mouse4Btn"), ("Side Button 2", "Mouse5Btn"),
    };

    /// <summary>
    /// The commands a mouse button can be assigned to: the controls page's left rows then its right
    /// rows, in selection-list order.
    /// </summary>
    private static readonly int[] Entries = ControlsScreen.LeftRows.Concat(ControlsScreen.RightRows).ToArray();

    public MouseOptionsScreen(BindingTable? pending = null)
    {
        // Kept as given so Cancel can return it unchanged. It is null when the page was opened
        // without a pending set.
        _given = pending;
        // Edits go to a clone, so neither the pending set from the controls page nor the current
        // bindings change until Done. Cancel hands back the untouched original instead.
        _map = (pending ?? Controls.Edit()).Clone();
    }

    /// <summary>The background record the page paints.</summary>
    protected override int Record => 16;

    /// <summary>Set by the controls page: Done and Cancel go back there with the bindings.</summary>
    public bool ReturnToControls { get; init; }

    internal int Selected => _sel;

    /// <summary>
    /// Copies the mouse settings from one settings object to another.
    /// </summary>
    public static void CopyMouse(ShellSettings from, ShellSettings to)
    {
        to.MouseCamera = from.MouseCamera;
        to.MouseSensitivity = from.MouseSensitivity;
        to.MouseInvertY = from.MouseInvertY;
        to.MouseCockpit = from.MouseCockpit;
        to.WheelCycleWeapon = from.WheelCycleWeapon;
        to.CameraReturn = from.CameraReturn;
        to.ZoomReset = from.ZoomReset;
        to.KeepMouseInWindow = from.KeepMouseInWindow;
    }

    public override void Enter()
    {
        // Saved for Cancel.
        var st = Shell.Settings;
        _savedMouse = st.MouseCamera; _savedSens = st.MouseSensitivity; _savedInvert = st.MouseInvertY;
        _savedCockpit = st.MouseCockpit; _savedWheelCycle = st.WheelCycleWeapon;
        _savedReturn = st.CameraReturn; _savedZoomReset = st.ZoomReset; _savedConfine = st.KeepMouseInWindow;
        Label = Shell.Db.Font(70);
        Small = Shell.Db.Font(71);
        _f = Shell.Db.Font(68);
        // The extra layer exists only outside the faithful build, which is why Leave and DrawExtra
        // null-check it.
        if (!Shell.Faithful)
        {
            _layer = new MouseSheet { Screen = this };
            Shell.AddLayerOverFrame(_layer);
        }
        // The background is loaded on the first Tick rather than in Enter. That Tick only loads
        // and redraws, then returns.
        _loading = true;
        _menu.Settle();
        // The rows, the button rows and the back row.
        Build();
    }

    public override void Leave()
    {
        // Freeing and nulling the layer lets a later Enter add a fresh one.
        _layer?.QueueFree();
        _layer = null;
    }

    /// <summary>
    /// The clickable rows: seven setting rows on the left, five button rows and the wheel row on the
    /// right, then Restore Defaults, Done and Cancel in the back row's slots.
    /// </summary>
    protected override void Build()
    {
        const int X = 30;
        const int Wd = 282;

        // Rows 0..6: the left column's mouse settings.
        for (int i = 0; i < LeftCount; i++)
        {
            int k = i;
            // A left click always steps forward and wraps at the end. The arrow keys and pad
            // left/right step without wrap.
            Add(X, ControllerScreen.RowY(k) + 1, () => "", () => { _sel = k; Nudge(k, 1, wrap: true); },
                _f, Wd, 16);
        }

        // Rows 7..11: one mouse button per row, the right column's top five rows.
        for (int i = 0; i < ButtonCount; i++)
        {
            int b = i;
            Add(330, ControllerScreen.RowY(b) + 1, () => "",
                () => { _sel = LeftCount + b; OpenButton(b, byPad: false); },
                _f, Wd, 16);
        }

        // Row 12: the wheel cycler.
        Add(330, ControllerScreen.RowY(5) + 1,
            () => "", () => { _sel = WheelRow; ToggleWheel(); },
            _f, Wd, 16);

        // The back row: Restore Defaults, Done, Cancel over the back row's own slot rects.
        var slots = ControllerScreen.Slots;
        Add(slots[1].Position.X, slots[1].Position.Y, () => "", RestoreDefaults, null,
            slots[1].Size.X, slots[1].Size.Y);                                       // label 1 RESTORE DEFAULTS
        Add(slots[2].Position.X, slots[2].Position.Y, () => "", Done, null,
            slots[2].Size.X, slots[2].Size.Y);                                       // label 2 DONE
        Add(slots[3].Position.X, slots[3].Position.Y, () => "", Back, null,
            slots[3].Size.X, slots[3].Size.Y);                                     // label 3 CANCEL
    }

    /// <summary>
    /// Restore Defaults: the mouse settings back to their defaults and applied live, then every mouse
    /// button binding cleared and the keyboard defaults' mouse bindings copied in for the commands
    /// this page lists; pad bindings are left alone.
    /// </summary>
    private void RestoreDefaults()
    {
        Shell.Sound(82);
        var st = Shell.Settings;
        // These values are the page's defaults. The mouse camera level 2 is the one used when it
        // is restored.
        st.MouseCamera = 2; st.MouseSensitivity = 1f; st.MouseInvertY = false;
        st.MouseCockpit = false; st.WheelCycleWeapon = false;
        st.CameraReturn = true; st.ZoomReset = true; st.KeepMouseInWindow = false;
        MouseCamera.Apply(st);

        var defaults = Controls.KeyboardDefaults();
        // Clear every mouse button's binding, then copy the defaults' mouse bindings for the
        // commands the page lists.
        foreach (var (_, channel) in MouseButtons)
            ClearMouseChannel(channel);
        foreach (int entry in Entries)
        {
            string command = Controls.Commands[entry];
            // Only a block's first term is checked. Pad blocks are skipped, so pad bindings
            // survive Restore Defaults.
            foreach (var block in defaults.Of(command))
                if (!BindingTable.IsPad(block) && block.Terms.Length > 0
                    && block.Terms[0].Device.Equals("Mouse", StringComparison.OrdinalIgnoreCase))
                    _map.Assign(command, "Mouse", block.Terms[0].Channel);
        }
        Redraw();
    }

    /// <summary>
    /// Step a left-column setting and apply the settings live.
    /// </summary>
    private void Nudge(int row, int dir, bool wrap = false)
    {
        // Button and wheel rows never reach here. Only the seven setting rows step.
        if (row < 0 || row >= LeftCount) return;
        Shell.Sound(82);
        var st = Shell.Settings;
        switch (row)
        {
            case 0:
                // With the camera off this passes true and turns it on at the level matching the
                // current sensitivity. With it on it passes false.
                bool wheelOn = st.MouseCamera == 0;
                st.MouseCamera = MouseLook.LevelFromSensitivity(wheelOn, st.MouseSensitivity);
                break;
            case 1:
                st.MouseSensitivity = MouseLook.NextSensitivity(st.MouseSensitivity, dir, wrap);
                // A camera that is on follows the new sensitivity.
                if (st.MouseCamera != 0)
                    st.MouseCamera = MouseLook.LevelFromSensitivity(true, st.MouseSensitivity);
                break;
            case 2: st.MouseInvertY = !st.MouseInvertY; break;
            case 3: st.MouseCockpit = !st.MouseCockpit; break;
            case 4: st.CameraReturn = !st.CameraReturn; break;
            case 5: st.ZoomReset = !st.ZoomReset; break;
            default: st.KeepMouseInWindow = !st.KeepMouseInWindow; break;
        }
        MouseCamera.Apply(st);
    }

    /// <summary>
    /// Flip whether the wheel cycles weapons and apply it live.
    /// </summary>
    private void ToggleWheel()
    {
        Shell.Sound(82);
        var st = Shell.Settings;
        st.WheelCycleWeapon = !st.WheelCycleWeapon;
        MouseCamera.Apply(st);
        Redraw();
    }

    /// <summary>The command a mouse channel drives, or "-----": the page's right-column value.</summary>
    private string ActionOfButton(string channel)
    {
        foreach (int entry in Entries)
        {
            string command = Controls.Commands[entry];
            foreach (var b in _map.Of(command))
                if (!BindingTable.IsPad(b) && b.Terms.Length > 0
                    && b.Terms[0].Device.Equals("mouse", StringComparison.OrdinalIgnoreCase)
                    && b.Terms[0].Channel.Equals(channel, StringComparison.OrdinalIgnoreCase))
                    return NameOf(entry);
        }
        return "-----";
    }

    /// <summary>
    /// Clear a mouse channel: one ClearOn per command bound to it.
    /// </summary>
    private void ClearMouseChannel(string channel)
    {
        foreach (int entry in Entries)
        {
            string command = Controls.Commands[entry];
            if (_map.Of(command).Any(b => !BindingTable.IsPad(b) && b.Terms.Length > 0
                && b.Terms[0].Device.Equals("mouse", StringComparison.OrdinalIgnoreCase)
                && b.Terms[0].Channel.Equals(channel, StringComparison.OrdinalIgnoreCase)))
                _map.ClearOn(command, pad: false);
        }
    }

    /// <summary>
    /// Click on a button row: the selection list for that channel, "(none)" first then the commands.
    /// Picking clears the channel from its previous command and assigns it to the choice.
    /// </summary>
    private void OpenButton(int btnIndex, bool byPad)
    {
        if (btnIndex < 0 || btnIndex >= ButtonCount) return;
        string channel = MouseButtons[btnIndex].Channel;
        var items = new List<string> { "(none)" };
        foreach (int entry in Entries) items.Add(NameOf(entry));
        // The popup is centred on the screen, sized by its sprite when there is one.
        var spr = Shell.Db.Bank(36)[16];
        // The sizes fall back when bank 36 has no sprite 16. The popup is centred on 320,240, e.g.
        // 320 - 172/2 = 234.
        int fw = spr?.Width ?? 172, fh = spr?.Height ?? 235;
        Shell.Modal(new ListPopup
        {
            Sprite = 16, X = 320 - fw / 2, Y = 240 - fh / 2, TextX = 22, TextY = 48, Visible = 9,
            Items = items, Font = _f,
            Up = (18, 36, WheelRow, 25), Down = (18, 36, 204, 217), List = (16, 214, 47, 198),
            Cancel = (88, 159, 209, 225),
            PadPicks = true, CursorShown = byPad,
            // "(none)" leaves the channel unbound.
            Picked = i =>
            {
                _menu.Settle();
                // The channel is cleared first, so one mouse button never drives two listed
                // commands. It stays cleared when "(none)" is picked.
                ClearMouseChannel(channel);
                // List index 0 is "(none)", so pick i maps to Entries[i - 1]. For example, pick 3
                // assigns the third command.
                if (i > 0) _map.Assign(Controls.Commands[Entries[i - 1]], "Mouse", channel);
                Redraw();
            },
        });
    }

    /// <summary>The left rows' label and value text.</summary>
    private static (string Label, string Value) LeftRow(ShellSettings st, int row) => row switch
    {
        0 => ("Mouse Camera", st.MouseCamera != 0 ? "On" : "Off"),
        1 => ("Mouse Sensitivity", $"{(int)MathF.Round(MouseLook.ClampSensitivity(st.MouseSensitivity) * 100f)}%"),
        2 => ("Invert Y Axis", st.MouseInvertY ? "On" : "Off"),
        3 => ("Cockpit Mouse Look", st.MouseCockpit ? "On" : "Off"),
        4 => ("Camera Return", st.CameraReturn ? "On" : "Off"),
        5 => ("View Zoom Reset", st.ZoomReset ? "On" : "Off"),
        _ => ("Mouse In Window", st.KeepMouseInWindow ? "On" : "Off"),
    };

    /// <summary>Trims text to a width: " / " shortened first, then cut with an ellipsis.</summary>
    private string Fit(string s, int max)
    {
        if (_f.Measure(s) <= max) return s;
        // Joined names like "Wheel Up / Down" first lose their spaces around the slash before any
        // cut is made.
        s = s.Replace(" / ", "/");
        if (_f.Measure(s) <= max) return s;
        while (s.Length > 1 && _f.Measure(s + "...") > max) s = s[..^1];
        return s + "...";
    }

    private void Close(BindingTable handBack)
    {
        if (ReturnToControls) Shell.Overlay(new ControlsScreen(handBack));
        else Shell.Options();
    }

    /// <summary>
    /// Done: the mouse settings saved and applied; the bindings saved, or, when reached from
    /// CONTROLS, handed back there.
    /// </summary>
    private void Done()
    {
        Shell.Settings.Save();
        MouseCamera.Apply(Shell.Settings);
        // When the page was reached from CONTROLS, the bindings are not saved here. They go back
        // to that page, which owns saving them.
        if (!ReturnToControls) Controls.Save(_map);
        Close(_map);
    }

    /// <summary>
    /// Cancel: the saved settings back, applied live, and the handed-over bindings returned as-is.
    /// </summary>
    private void Back()
    {
        var st = Shell.Settings;
        st.MouseCamera = _savedMouse; st.MouseSensitivity = _savedSens; st.MouseInvertY = _savedInvert;
        st.MouseCockpit = _savedCockpit; st.WheelCycleWeapon = _savedWheelCycle;
        st.CameraReturn = _savedReturn; st.ZoomReset = _savedZoomReset; st.KeepMouseInWindow = _savedConfine;
        MouseCamera.Apply(st);
        // The settings are restored, but the bindings handed back are the ones originally given,
        // possibly null. Every edit made on this page is dropped.
        Close(_given);
    }

    protected override void Escape() => Back();

    private static byte[] Solid(ShellFont f, byte ink)
    {
        var map = new byte[256];
        Array.Fill(map, ink);
        // Every palette index maps to the ink except the font's key colour, which maps to 255 so
        // its pixels stay transparent.
        map[f.Key & 255] = 255;                                           // the key colour stays see-through
        return map;
    }

    /// <summary>
    /// Paints the title and the back-row labels in the faithful build.
    /// </summary>
    private void DrawSheet1997()
    {
        var font = Shell.Db.Font(67);
        var ink = Solid(font, Frame.Nearest(ControllerScreen.TitleInk));
        int tx = 320 - font.Measure(Title) / 2;
        Frame.Text(font, tx, 12, Title, ink);
        // The title is drawn twice, one pixel apart, to thicken the strokes.
        Frame.Text(font, tx + 1, 12, Title, ink);

        var small = Shell.Db.Font(71);
        var labInk = Solid(small, Frame.Nearest(ControllerScreen.TitleInk));
        for (int i = 1; i < ControllerScreen.Slots.Length; i++)
        {
            var slot = ControllerScreen.Slots[i];
            // The +1 per measure leaves room for the doubled stroke when fitting, and the 8 pixels
            // are slot padding.
            string t = ControllerScreen.Fit(SlotText[i], s => small.Measure(s) + 1, slot.Size.X - 8);
            int tx2 = slot.Position.X + (slot.Size.X - small.Measure(t)) / 2;
            // Labels are centred vertically in the slot, then nudged one pixel down.
            int y = slot.Position.Y + (slot.Size.Y - small.Height) / 2 + 1;
            Frame.Text(small, tx2, y, t, labInk);
            // Labels get the same one-pixel double draw as the title.
            Frame.Text(small, tx2 + 1, y, t, labInk);
        }
    }

    protected override void DrawExtra()
    {
        if (Shell.Faithful) DrawSheet1997();
        _layer?.QueueRedraw();
        var st = Shell.Settings;

        // Left column: the mouse settings, label beside value.
        for (int i = 0; i < LeftCount; i++)
        {
            var (label, value) = LeftRow(st, i);
            int ty = ControllerScreen.RowY(i) + 3;
            Frame.Text(_f, 40, ty, Fit(label, NameW), ShellFrame.OverlayInk);
            Frame.Text(_f, 40 + 150, ty, Fit(value, LeftValW), ShellFrame.OverlayInk);
        }

        // Two help rows at the foot of the left column.
        string[] help = { "Left-click:", "Right-click:" };
        string[] helpText = { "next / assign", "prev / clear" };
        for (int i = 0; i < 2; i++)
        {
            // The help text sits on rows 19 and 20, at the foot of the left column.
            int ty = ControllerScreen.RowY(19 + i) + 3;
            Frame.Text(_f, 40, ty, Fit(help[i], NameW), ShellFrame.OverlayInk);
            Frame.Text(_f, 40 + 150, ty, Fit(helpText[i], LeftValW), ShellFrame.OverlayInk);
        }

        // Right column: the five buttons, then the wheel row.
        for (int b = 0; b < ButtonCount; b++)
        {
            var (label, channel) = MouseButtons[b];
            int ty = ControllerScreen.RowY(b) + 3;
            Frame.Text(_f, 338, ty, Fit(label, NameW), ShellFrame.OverlayInk);
            Frame.Text(_f, 338 + 148, ty, Fit(ActionOfButton(channel), RightValW), ShellFrame.OverlayInk);
        }
        // The wheel row sits under the five button rows, at row position 5 of the right column.
        int wy = ControllerScreen.RowY(5) + 3;
        Frame.Text(_f, 338, wy, Fit("Wheel Up / Down", NameW), ShellFrame.OverlayInk);
        Frame.Text(_f, 338 + 148, wy, Fit(st.WheelCycleWeapon ? "Cycle Weapon" : "View Zoom", RightValW),
            ShellFrame.OverlayInk);
    }

    /// <summary>Move the row selection, wrapping over all thirteen rows.</summary>
    private void StepRow(int d)
    {
        // Adding TotalRows keeps the dividend non-negative, so stepping up from row 0 gives (0 - 1
        // + 13) % 13 = 12, the wheel row.
        _sel = (_sel + d + TotalRows) % TotalRows;
        Shell.Sound(82);
        Redraw();
    }

    public override void Tick()
    {
        if (_loading)
        {
            _loading = false;
            Frame.LoadBackground(PaperSheet.Make(Shell.Db.Background(Record), Shell.Faithful));
            Redraw();
            return;
        }

        // Gamepad: up/down move the selection, left/right step a setting or flip the wheel row,
        // activate cycles a setting or opens a button row's list, back cancels, done applies.
        var pads = Controls.PadSource.Read();
        // Input is ignored while the window is unfocused or no pad is connected, because a default
        // pad state reports nothing.
        var pad = pads.Count > 0 && Controls.Focused() ? pads[0] : default;
        var pe = _menu.Update(ref pad);
        if ((pe & PadMenu.Act.Up) != 0) StepRow(-1);
        if ((pe & PadMenu.Act.Down) != 0) StepRow(1);
        if ((pe & PadMenu.Act.Left) != 0)
        {
            if (_sel < LeftCount) { Nudge(_sel, -1); Redraw(); }
            else if (_sel == WheelRow) ToggleWheel();
        }
        if ((pe & PadMenu.Act.Right) != 0)
        {
            if (_sel < LeftCount) { Nudge(_sel, 1); Redraw(); }
            else if (_sel == WheelRow) ToggleWheel();
        }
        if ((pe & PadMenu.Act.Activate) != 0)
        {
            if (_sel < LeftCount) { Nudge(_sel, 1, wrap: true); Redraw(); }
            else if (_sel == WheelRow) ToggleWheel();
            else { Shell.Sound(82); OpenButton(_sel - LeftCount, byPad: true); return; }
        }
        // Back and Done leave the page, so nothing else runs this tick.
        if ((pe & PadMenu.Act.Back) != 0) { Back(); return; }
        if ((pe & PadMenu.Act.Done) != 0) { Done(); return; }

        // Keys: arrows move and step; Space/Enter activates the highlighted setting or opens the
        // highlighted button row; Backspace/Delete clears a highlighted button binding.
        foreach (var key in Shell.Keys)
        {
            if (key == Key.Up) StepRow(-1);
            else if (key == Key.Down) StepRow(1);
            else if (key == Key.Left)
            {
                if (_sel < LeftCount) { Nudge(_sel, -1); Redraw(); }
                else if (_sel == WheelRow) ToggleWheel();
            }
            else if (key == Key.Right)
            {
                if (_sel < LeftCount) { Nudge(_sel, 1); Redraw(); }
                else if (_sel == WheelRow) ToggleWheel();
            }
            else if (key is Key.Space or Key.Enter or Key.KpEnter)
            {
                if (_sel < LeftCount) { Nudge(_sel, 1, wrap: true); Redraw(); }
                else if (_sel == WheelRow) ToggleWheel();
                else { Shell.Sound(82); OpenButton(_sel - LeftCount, byPad: false); return; }
            }
            else if (key is Key.Backspace or Key.Delete)
            {
                // Button rows only.
                if (_sel >= LeftCount && _sel < WheelRow)
                {
                    Shell.Sound(82);
                    ClearMouseChannel(MouseButtons[_sel - LeftCount].Channel);
                    Redraw();
                }
            }
        }

        // Right click: the previous value on a setting row, a cleared binding on a button row, a
        // flip on the wheel row.
        if (Shell.RightClicked)
        {
            for (int i = 0; i < LeftCount; i++)
                if (Items[i].Hit(Shell.Mouse)) { _sel = i; Nudge(i, -1, wrap: true); Redraw(); return; }
            for (int b = 0; b < ButtonCount; b++)
                if (Items[LeftCount + b].Hit(Shell.Mouse))
                {
                    _sel = LeftCount + b;
                    Shell.Sound(82);
                    ClearMouseChannel(MouseButtons[b].Channel);
                    Redraw();
                    return;
                }
            // The wheel row's right click flips the same as a left click, since it has only two
            // values.
            if (Items[WheelRow].Hit(Shell.Mouse))
            {
                _sel = WheelRow;
                ToggleWheel();
                return;
            }
        }

        // Runs only when no right click was handled this tick, for the base click and hover
        // handling.
        base.Tick();
    }
}
