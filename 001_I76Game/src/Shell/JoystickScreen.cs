/*
 * Runs a joystick configuration overlay that lists the controller's axes, hat directions and
 * buttons with the functions bound to each, and lets the player rebind, invert or clear them. Each
 * Tick reads the first pad, and Watch adds any newly moved axis, pressed button or hat direction
 * to the _axes, _buttons and _hats sets and selects it. Layout then rebuilds _rows from those sets
 * plus every pad binding in the working table, and DrawExtra paints them. Live fingerprints the
 * visible state so Tick redraws only when it changes. All edits go to the clone _map: Done passes
 * it on, while Back and Escape pass the untouched original.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Formats.Input;
using I76.Formats.Shell;

namespace I76.Game.Shell;

/// <summary>Joystick Configuration: every axis, button and the POV hat the player's controller has, each
/// shown with what it does, with click-to-change, Invert per axis, the dead zone and the buttons-or-hat
/// choice. Holds a clone of the given table so Esc can throw it away; Done hands it back to the controls screen.</summary>
public sealed class JoystickScreen : OverlayScreen
{
    private const string Title = "JOYSTICK CONFIGURATION";
    /// <summary>
    /// Index 0 is empty because DrawExtra labels slots from index 1 on.
    /// </summary>
    private static readonly string[] SlotText = { "", "RESTORE DEFAULTS", "DONE", "CANCEL" };
    /// <summary>
    /// Open puts "(none)" first, so popup index 1 to 4 maps to AxisRows[i - 1] and index
    /// AxisItems.Length (5) is the invert entry.
    /// </summary>
    private static readonly string[] AxisItems = { "Accelerate / Brake", "Steer", "Look left / right", "Look up / down", "Invert this axis" };
    private static readonly string[] AxisRows = { "throttle", "steer", "track_yaw_delta", "track_pitch_delta" };
    /// <summary>
    /// Names is indexed by position in this array, so its order must match ControlsScreen.Names.
    /// </summary>
    private static readonly int[] Entries = [.. ControlsScreen.LeftRows, .. ControlsScreen.RightRows];

    protected override int Record => 16;

    /// <summary>
    /// The entry must be one of Entries, or IndexOf returns -1.
    /// </summary>
    private static string NameOf(int entry) => ControlsScreen.Names[Array.IndexOf(Entries, entry)].text;

    private readonly BindingTable _given;
    private readonly BindingTable _map;
    private readonly HashSet<int> _axes = new();
    private readonly HashSet<int> _buttons = new();
    private readonly HashSet<string> _hats = new();
    /// <summary>
    /// One flag per axis for the first ten, so Watch reacts only to the frame an axis crosses its
    /// threshold.
    /// </summary>
    private readonly bool[] _axisHeld = new bool[10];
    private ShellFont _f;
    private bool _loading;
    private string _lastLive = "";
    private readonly List<Row> _rows = new();
    /// <summary>
    /// Holds a channel name in the same form as Row.Channel, so it can match a row by string
    /// equality.
    /// </summary>
    private string _sel;
    /// <summary>
    /// The previous frame's button and hat bits, which Watch uses to find new presses.
    /// </summary>
    private uint _lastButtons;
    private byte _lastHat;
    private PadRaw _pad;

    public JoystickScreen(BindingTable pending)
    {
        _given = pending;
        // Defaults and edits land on the clone, so the given table stays as it was for Back.
        _map = pending.Clone();
        _map.AddPadSideIfNone(Controls.PadDefaults());
    }

    public override void Enter()
    {
        Label = Shell.Db.Font(70);
        Small = Shell.Db.Font(71);
        _f = Shell.Db.Font(68);
        // Loading the background is deferred to the first Tick.
        _loading = true;
        Build();
    }

    protected override void Build()
    {
        // Dead zone and hat-buttons:
        Add(175, ControllerScreen.RowY(3) + 3, () => "", () => { Shell.Sound(82); GodotPads.DeadZone = GenericStick.NextDeadZone(GodotPads.DeadZone); }, _f, 290, 13);
        // The toggle only applies while hats are not told apart from buttons, and DrawExtra then
        // shows a fixed line instead.
        Add(175, ControllerScreen.RowY(4) + 3, () => "", () => { if (!GodotPads.HatsKnown()) { Shell.Sound(82); GodotPads.HatOnButtons = !GodotPads.HatOnButtons; } }, _f, 290, 13);
        var btn = ControllerScreen.Slots; // 1 restore, 2 done, 3 cancel
        // Restore defaults changes only the clone, so Cancel still discards it.
        Add(btn[1].Position.X, btn[1].Position.Y, () => "", () => { Shell.Sound(82); _map.ResetSide(Controls.PadDefaults(), true); }, null, btn[1].Size.X, btn[1].Size.Y);
        Add(btn[2].Position.X, btn[2].Position.Y, () => "", Done, null, btn[2].Size.X, btn[2].Size.Y);
        Add(btn[3].Position.X, btn[3].Position.Y, () => "", Back, null, btn[3].Size.X, btn[3].Size.Y);
    }

    private void Back() => Shell.Overlay(new ControlsScreen(_given));
    private void Done() => Shell.Overlay(new ControlsScreen(_map));   // the player's new bindings go back to the controls screen
    protected override void Escape() => Back();                       // a change made here is thrown away

    /// <summary>Every function bound to a channel.</summary>
    private string[] Functions(string channel)
    {
        // Collects the labels bound to a channel, either axis functions or command names.
        var found = new List<string>();
        int axis = GenericStick.AxisNumber(channel);
        // For an analog axis, each axis command bound to the same axis number is listed, marked
        // when inverted, e.g. "Steer (inverted)".
        if (axis > 0 && IsAxisName(channel))
        {
            foreach (var axisCommand in AxisRows)
            {
                var definition = _map.AxisOf(axisCommand);
                if (definition != null && GenericStick.AxisNumber(definition.Channel) == axis)
                    found.Add(AxisItems[Array.IndexOf(AxisRows, axisCommand)] + (BindingTable.IsInverted(axisCommand, definition) ? " (inverted)" : ""));
            }
            return [.. found];
        }
        // A discrete channel is matched only against each block's first term, and only when that
        // term is positive.
        int virt = VirtualStick.DiscreteId(channel);
        foreach (int k in Entries)
            foreach (var block in _map.Of(Controls.Commands[k]))
                if (BindingTable.IsPad(block) && block.Terms[0].Plus
                    && VirtualStick.DiscreteId(block.Terms[0].Channel) == virt) { found.Add(NameOf(k)); break; }
        // The break stops after one match per command, and Distinct drops repeated names.
        return [.. found.Distinct()];
    }

    /// <summary>Whether a channel is one of the analog axis names.</summary>
    private static bool IsAxisName(string channel) => VirtualStick.AnalogNames.Any(a => a.Equals(channel, StringComparison.OrdinalIgnoreCase));

    /// <summary>What a channel is called on this screen.</summary>
    private static string Shown(string channel)
    {
        int a = GenericStick.AxisNumber(channel);
        if (a > 0 && IsAxisName(channel)) return $"Axis {a}";
        int d = VirtualStick.DiscreteId(channel);
        // Ids below 32 are buttons shown one-based, so id 4 gives "Button 5". Ids 32 to 35 index
        // the hat directions, so 33 gives "Hat Right".
        return d < 32 ? $"Button {d + 1}" : "Hat " + new[] { "Up", "Right", "Down", "Left" }[d - 32];
    }

    /// <summary>The functions wrapped to the rows, moving a word that would not fit.</summary>
    private IEnumerable<string> Wrap(string text, int room)
    {
        // Words are appended while the measured width fits. The first word on a line is always
        // kept even if too wide, and each continuation line starts with two spaces.
        string line = "";
        foreach (string w in text.Split(' '))
        {
            string next = line.Length == 0 ? w : line + " " + w;
            if (line.Length > 0 && _f.Measure(next) > room) { yield return line; line = "  " + w; } else line = next;
        }
        if (line.Length > 0) yield return line;
    }

    private void Layout()
    {
        _rows.Clear();
        var now = VirtualStick.From(ref _pad);
        // Axes 1 and 2 and buttons 0 to 3 are always listed, even before anything is moved.
        var axes = new SortedSet<int>(new[] { 1, 2 }.Concat(_axes));
        var buttons = new SortedSet<int>([0, 1, 2, 3, .. _buttons]);
        var hats = new HashSet<string>(_hats);
        foreach (var block in _map.Blocks.Where(BindingTable.IsPad))
        {
            string c = block.Terms[0].Channel;
            if (c == null) continue;
            // An axis name with no positive axis number is skipped.
            if (IsAxisName(c)) { int a = GenericStick.AxisNumber(c); if (a > 0) axes.Add(a); continue; }
            int d = VirtualStick.DiscreteId(c);
            if (d < 0) continue;
            if (d < 32) buttons.Add(d); else hats.Add(VirtualStick.HatNames[d - 32]);
        }
        // Axis a is read from Axes[5 + a], so axis 1 reads Axes[6]. It shows as live past 0.3, and
        // axes above 10 never do.
        foreach (int a in axes) AddRow(GenericStick.AxisName(a), true, a <= 10 && Math.Abs(now.Axes[6 + a - 1]) > 0.3f);
        foreach (var name in VirtualStick.HatNames.Where(hats.Contains))
            AddRow(name, true, (now.Hat >> Array.IndexOf(VirtualStick.HatNames, name) & 1) != 0);
        foreach (int b in buttons)
            AddRow("Button" + (b + 1), false, (now.Buttons >> b & 1) != 0);
        foreach (bool left in new[] { true, false })
        {
            int y = 0;                                       // a column holds at most 23 lines; rows past that are dropped
            foreach (var r in _rows.Where(r => r.Left == left).ToList())
                if (y + r.Lines.Length > 23) _rows.Remove(r); else { r.Slot = y; y += r.Lines.Length; }
        }
    }

    /// <summary>One row: the channel's name and its functions, wrapped to the column.</summary>
    private void AddRow(string channel, bool left, bool live)
    {
        string[] functions = Functions(channel);
        // With no functions bound only the name shows, e.g. "Axis 3". Otherwise it reads e.g.
        // "Axis 1: Steer".
        string text = functions.Length == 0 ? Shown(channel) : Shown(channel) + ": " + string.Join(", ", functions);
        _rows.Add(new Row(channel, left, Wrap(text, left ? 138 : 135).ToArray(), live));
    }

    /// <summary>What changed since the last frame, so the background is only rebuilt when it must.</summary>
    private string Live() => string.Join(",", _rows.Where(r => r.Live).Select(r => r.Channel)) + "|" + _sel
        + "|" + ((int)(GodotPads.DeadZone * 100)) + GodotPads.HatOnButtons + GodotPads.HatsKnown();

    protected override void DrawExtra()
    {
        // The pad is read and rows laid out again here, so the drawn rows match this frame.
        _pad = ReadPad();
        Layout();
        var title = Shell.Db.Font(67);
        byte[] titleInk = Solid(title, Frame.Nearest(ControllerScreen.TitleInk));
        int x = 320 - title.Measure(Title) / 2;
        // Drawing the title twice one pixel apart makes it look bold.
        Frame.Text(title, x, 12, Title, titleInk);
        Frame.Text(title, x + 1, 12, Title, titleInk);
        var small = Shell.Db.Font(71);
        byte[] inkAt = Solid(small, Frame.Nearest(ControllerScreen.TitleInk));
        for (int i = 1; i < ControllerScreen.Slots.Length; i++)
        {
            var rect = ControllerScreen.Slots[i];
            // Each label is shortened to fit its slot with 8 pixels to spare, then centred.
            string t = ControllerScreen.Fit(SlotText[i], s => small.Measure(s) + 1, rect.Size.X - 8);
            int tx = rect.Position.X + (rect.Size.X - small.Measure(t)) / 2;
            int ty = rect.Position.Y + (rect.Size.Y - small.Height) / 2 + 1;
            Frame.Text(small, tx, ty, t, inkAt); Frame.Text(small, tx + 1, ty, t, inkAt);
        }
        int mid = 320;
        string[] help = Controls.HasPad
            ? ["Move an axis or press a button", "to find it, then click it to choose", "what it does"]
            : ["No joystick connected"];
        // Help text takes rows 0 to 2, dead zone row 3, hat row 4 and the detail lines from row 5,
        // matching the click areas Build placed on rows 3 and 4.
        for (int i = 0; i < help.Length; i++) Shadow(help[i], i);
        if (Controls.HasPad)
        {
            Shadow($"Dead zone: {(int)MathF.Round(GodotPads.DeadZone * 100)}%  (click to change)", 3);
            Shadow(GodotPads.HatsKnown() ? "The hat and buttons 12+ are told apart"
                : GodotPads.HatOnButtons ? "Buttons 12-15 are Button 12-15 (click)" : "Buttons 12-15 are the hat (click)", 4);
            string[] detail =
            [
                "Axis 1 and 2 are the stick: forward", "accelerates, sideways steers. A throttle", "lever or a twist is bound the same way;",
                "Invert turns an axis the other way.", "", "Right-click or Delete clears the", "selected input. Esc cancels.",
            ];
            for (int i = 0; i < detail.Length; i++) Shadow(detail[i], 5 + i);
        }
        byte live = Frame.Nearest(ControllerScreen.Marker), sel = Frame.Nearest(ControllerScreen.RedPencil);
        foreach (var r in _rows)
        {
            var rect = r.Rect;
            int line = rect.Position.Y + rect.Size.Y;
            // A live input gets a 2-pixel bar just above the row's bottom, and the selection a
            // 1-pixel line at the bottom.
            if (r.Live) { Frame.Fill(rect.Position.X + 3, line - 4, rect.Size.X - 6, 2, live); }
            if (r.Channel == _sel) Frame.Fill(rect.Position.X + 2, line - 2, rect.Size.X - 6, 1, sel);
            for (int i = 0; i < r.Lines.Length; i++) Frame.Text(_f, r.Left ? 29 : 476, ControllerScreen.RowY(r.Slot + i) + 3, r.Lines[i], ShellFrame.OverlayInk);
        }
        // Tick compares against this to skip redraws until something visible changes.
        _lastLive = Live();

        void Shadow(string s, int row) => Frame.Text(_f, mid - _f.Measure(s) / 2, ControllerScreen.RowY(row) + 3, s, ShellFrame.OverlayInk);
    }

    /// <summary>A font whose every glyph is one ink.</summary>
    private static byte[] Solid(ShellFont f, byte ink)
    {
        // Every one of the 256 entries gets the ink except the one at the font's Key, which is set
        // to 255.
        var array = new byte[byte.MaxValue + 1];
        Array.Fill(array, ink);
        array[f.Key & byte.MaxValue] = byte.MaxValue;
        return array;
    }

    /// <summary>The pad's state this frame, or none while the window is not focused.</summary>
    internal PadRaw ReadPad()
    {
        // Only the first pad is read. An unfocused window or no pads gives the default state.
        if (Controls.Focused())
        {
            var pads = Controls.PadSource.Read();
            if (pads is { Count: > 0 }) return pads[0];
        }
        return default;
    }

    private Row RowAt(Vector2I m) => _rows.FirstOrDefault(r => r.Rect.HasPoint(m));

    private void Open(string channel)
    {
        Shell.Sound(82);
        _sel = channel;
        bool axis = IsAxisName(channel);
        var items = new List<string> { "(none)" };
        if (axis) items.AddRange(AxisItems); else foreach (int k in Entries) items.Add(NameOf(k));
        var frame = Shell.Db.Bank(36)[16];
        // The fallback size is used when the bank has no frame 16.
        int w = frame?.Width ?? 0xAC, h = frame?.Height ?? 0xEB;
        Shell.Modal(new ListPopup
        {
            Sprite = 16, X = 320 - w / 2, Y = 240 - h / 2,
            TextX = 22, TextY = 48, Visible = 9, Items = items, Font = _f,
            Up = (18, 36, 12, 25), Down = (18, 36, 204, 217),
            List = (16, 214, 47, 198), Cancel = (88, 159, 209, 225), PadPicks = false,
            Picked = i =>
            {
                // For example, i = 2 on an axis assigns "steer", and i = 5 inverts that axis
                // number.
                if (i == 0) _map.ClearInput(channel);
                else if (axis && i == AxisItems.Length) _map.InvertAxis(GenericStick.AxisNumber(channel));
                else if (axis && i > 0) _map.AssignAxis(AxisRows[i - 1], "joystick1", channel);
                else if (i > 0) _map.Assign(Controls.Commands[Entries[i - 1]], "joystick1", channel);
                // The row text depends on _map, which Live does not cover, so the redraw is forced
                // here.
                Redraw();
            },
        });
    }

    /// <summary>Watches the pad every frame and records what the player moves.</summary>
    private void Watch()
    {
        var values = _pad.Axes;
        if (values != null)
            for (int i = 0; i < 10 && i < values.Length; i++)
            {
                // Detection needs 0.6, stricter than the 0.3 live marker, and fires only on the
                // rising edge.
                bool held = Math.Abs(values[i]) > 0.6f;
                if (held && !_axisHeld[i]) { _axes.Add(i + 1); _sel = GenericStick.AxisName(i + 1); }
                _axisHeld[i] = held;
            }
        var now = VirtualStick.From(ref _pad);
        // Only newly set bits count. If last was 0b0010 and now is 0b0110, pressed is 0b0100 and
        // "Button3" is selected; the highest new input wins _sel.
        uint pressed = now.Buttons & ~_lastButtons;
        for (int i = 0; i < 32; i++)
            if ((pressed >> i & 1) != 0) { _buttons.Add(i); _sel = "Button" + (i + 1); }
        // Newly set hat bits select a direction the same way.
        int lifted = now.Hat & ~_lastHat;
        for (int i = 0; i < 4; i++)
            if ((lifted >> i & 1) != 0) { _hats.Add(VirtualStick.HatNames[i]); _sel = VirtualStick.HatNames[i]; }
        _lastButtons = now.Buttons;
        _lastHat = now.Hat;
    }

    protected override void ClickElsewhere(Vector2I m)
    {
        var row = RowAt(m);
        if (row != null) { _sel = row.Channel; Open(row.Channel); }
    }

    private void Step(int d)
    {
        if (_rows.Count == 0) return;
        int i = _rows.FindIndex(r => r.Channel == _sel);
        // With no selection, forward goes to the first row and backward to the last. Otherwise it
        // wraps, e.g. 5 rows, i = 4, d = 1 gives 0.
        _sel = _rows[((i < 0 ? (d > 0 ? -1 : 0) : i) + d + _rows.Count) % _rows.Count].Channel;
        Shell.Sound(82);
        Redraw();
    }

    public override void Tick()
    {
        // The first Tick only loads the background and draws.
        if (_loading) { _loading = false; Frame.LoadBackground(PaperSheet.Make(Shell.Db.Background(Record), true), 0); Redraw(); return; }
        _pad = ReadPad();
        Watch();
        foreach (var key in Shell.Keys)
        {
            if (key == Key.Left || key == Key.Up) Step(-1);
            else if (key == Key.Right || key == Key.Down) Step(1);
            else if (key == Key.Space || key == Key.Enter || key == Key.KpEnter) { if (_sel == null) continue; Open(_sel); return; }
            else if ((key == Key.Delete || key == Key.Backspace) && _sel != null) { _map.ClearInput(_sel); Redraw(); }
        }
        if (Shell.RightClicked)
        {
            var row = RowAt(Shell.Mouse);
            // Right-clicking a row selects and clears it in one step.
            if (row != null) { _sel = row.Channel; _map.ClearInput(row.Channel); Shell.Sound(82); Redraw(); return; }
        }
        Layout();
        // A change in selection, live inputs or pad settings triggers a redraw.
        if (Live() != _lastLive) Redraw();
        base.Tick();
    }

    private sealed record Row(string Channel, bool Left, string[] Lines, bool Live)
    {
        /// <summary>
        /// Set by Layout. A row dropped for lack of room keeps its last value but is no longer in
        /// _rows.
        /// </summary>
        public int Slot;
        /// <summary>
        /// Each wrapped line is 17 pixels high, and text is drawn 4 pixels in from this box.
        /// </summary>
        public Rect2I Rect => new(Left ? 25 : 471, ControllerScreen.RowY(Slot), 144, Lines.Length * 17);
    }
}
