using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using I76.Formats.Input;
using FileAccess = Godot.FileAccess;

namespace I76.Game;

/// <summary>
/// The live input surface: the player's <c>input.map</c> as a
/// <see cref="BindingTable"/>, answering the simulation's command
/// queries, with device input translated into command names at the edge.
/// </summary>
public static class Controls
{
    /// <summary>The text for a command with nothing bound.</summary>
    public const string None = "-----";

    /// <summary>Where the player's copy lives: Godot's per-user location.</summary>
    private const string UserPath = "user://input.map";

    /// <summary>The working table, loaded on first use.</summary>
    private static BindingTable? _table;

    /// <summary>The game's data directory, where its default control files are read from.</summary>
    public static string? InstallDir { get; set; }

    /// <summary>
    /// The first read of Table loads and caches it, polling the pads first.
    /// </summary>
    private static BindingTable Table => _table ?? (_table = Load());

    private static JoystickBank Pads => _pads ??= new JoystickBank(PadSource);
    private static JoystickBank? _pads;

    /// <summary>The device backend: Godot in the game, a test's double otherwise.</summary>
    public static IPadSource PadSource { get; set; } = new GodotPads();

    /// <summary>
    /// Whether pads are read: only while the window is focused, unless
    /// <c>I76_PAD_FOCUS=1</c> asks for them always.
    /// </summary>
    public static Func<bool> Focused { get; set; } = () => PadsAlwaysFocused || DisplayServer.WindowIsFocused();

    /// <summary>
    /// This is read once when the class is first used; changing the variable later has no effect.
    /// </summary>
    private static readonly bool PadsAlwaysFocused = System.Environment.GetEnvironmentVariable("I76_PAD_FOCUS") == "1";

    /// <summary>The last frame the pads were read: once a frame is enough.</summary>
    private static ulong _polled = ulong.MaxValue;

    /// <summary>
    /// The first pad has appeared: a table already loaded gets the pad's
    /// default bindings if it has no pad side yet, and the axes follow it.
    /// </summary>
    private static void Plugged()
    {
        // With no table yet, nothing is done here: Load fills in the pad side itself when the
        // table is first used.
        if (_table is null) return;
        // The axes are rebuilt only when a pad side was actually added, because they are built
        // from the table's blocks.
        if (_table.AddPadSideIfNone(PadDefaults)) _axes = new AxisControls(_table.Blocks);
    }

    /// <summary>
    /// Reads the attached pads, once a frame unless forced, and notices
    /// when the first pad appears.
    /// </summary>
    private static void Refresh(bool force = false)
    {
        var frame = Godot.Engine.GetProcessFrames();
        // The pads are read at most once per process frame. The first call always polls because
        // the starting value never matches a real frame.
        if (!force && frame == _polled) return;
        _polled = frame;

        using (Hitch.Time(Hitch.Phase.Input)) Pads.Poll(Focused());

        if (Pads.Count != _seen)
        {
            int unplugged = _seen;
            _seen = Pads.Count;
            // Bindings are added only on the change from no pads to some pads; a second pad, or a
            // pad unplugged and plugged back in, adds nothing.
            if (unplugged == 0 && _seen > 0) using (Hitch.Time(Hitch.Phase.PadPlug)) Plugged();
        }
    }

    /// <summary>The pads seen last read: only a change is worth acting on.</summary>
    private static int _seen;

    /// <summary>The keyboard baseline built from the install's KEYBOARD.MAP, and the directory it came from.</summary>
    private static BindingTable? _keyBase;
    private static string? _keyBaseDir;

    /// <summary>
    /// Forgets what was cached for the outgoing game: the working table, the
    /// keyboard baseline, the install directory and the axes.
    /// </summary>
    public static void ResetForGameSwitch()
    {
        _table = null;
        _keyBase = null;
        _keyBaseDir = null;
        InstallDir = null;
        // The axes are cleared at once instead of left null, so axis reads between games see an
        // empty set until a table loads.
        _axes = new AxisControls([]);
    }

    /// <summary>Whether a pad button has a binding; the Back button also counts when it shows the map.</summary>
    public static bool PadButtonBound(JoyButton b) =>
        Table.PadButtonBound((int)b, b == JoyButton.Back ? "SHOW_MAP" : null);

    /// <summary>Whether any pad is attached.</summary>
    public static bool HasPad
    {
        get
        {
            Refresh();
            return Pads.Count > 0;
        }
    }

    /// <summary>The attached pads' device names, <c>joystick1</c> onwards.</summary>
    public static IEnumerable<string> PadDevices
    {
        get
        {
            Refresh();
            return Enumerable.Range(1, Pads.Count).Select(n => $"joystick{n}");
        }
    }

    public static IEnumerable<string> KeyboardNames => KeyTable.Select(k => k.Name);

    public static IEnumerable<string> MouseNames => MouseTable.Select(m => m.Name);

    public static bool IsMouse(string name) =>
        MouseTable.Any(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
        || name.Equals("Button4", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Button5", StringComparison.OrdinalIgnoreCase);

    public static Key? KeyNamed(string name) => KeyOf(name);

    public static bool IsModifierName(string name) =>
        ModifierNames.Any(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
        || name is "LeftControl" or "LeftShift";

    private static Key? KeyOf(string name)
    {
        foreach (var (n, code) in KeyTable)
            if (n.Equals(name, StringComparison.OrdinalIgnoreCase)) return code;
        foreach (var (n, code) in ModifierNames)
            if (n.Equals(name, StringComparison.OrdinalIgnoreCase)) return code;
        return null;
    }

    private static MouseButton? ButtonOf(string name)
    {
        foreach (var (n, button) in MouseTable)
            if (n.Equals(name, StringComparison.OrdinalIgnoreCase)) return button;
        if (name.Equals("Button4", StringComparison.OrdinalIgnoreCase)) return MouseButton.Xbutton1;
        if (name.Equals("Button5", StringComparison.OrdinalIgnoreCase)) return MouseButton.Xbutton2;
        return null;
    }

    /// <summary>The binding name of a pressed key, mouse button or pad button, or null.</summary>
    public static string? NameOf(InputEvent e)
    {
        if (e is InputEventKey k)
        {
            // A physical keycode is preferred so bindings follow key position rather than layout;
            // events without one fall back to the logical code.
            var key = k.PhysicalKeycode != Key.None ? k.PhysicalKeycode : k.Keycode;
            foreach (var (n, code) in KeyTable)
                if (code == key) return n;
            return null;
        }
        if (e is InputEventMouseButton mb)
        {
            foreach (var (n, button) in MouseTable)
                if (button == mb.ButtonIndex) return n;
        }
        // Pad names are numbered from 1, so the device at bank index 0 is "joystick1".
        if (e is InputEventJoypadButton jb && PadChannel(jb) is { } id)
            return $"joystick{GodotPads.IndexOf(jb.Device) + 1} {VirtualStick.DiscreteName(id)}";
        return null;
    }

    /// <summary>The discrete channel a pad button event stands for, or null for an unknown pad or button.</summary>
    private static int? PadChannel(InputEventJoypadButton jb)
    {
        if (GodotPads.IndexOf(jb.Device) < 0) return null;
        int button = GodotPads.Translate(jb.Device, (int)jb.ButtonIndex);
        var raw = GodotPads.Raw(jb.Device, true);
        int id = VirtualStick.DiscreteIdOfPadButton(button, ref raw);
        return id >= 0 ? id : null;
    }

    /// <summary>Splits a binding name into its device and channel.</summary>
    public static (string Device, string Channel) InputOf(string name)
    {
        if (name.StartsWith("joystick", StringComparison.OrdinalIgnoreCase))
        {
            int space = name.IndexOf(' ');
            if (space > 0) return (name[..space], name[(space + 1)..]);
        }
        if (MouseTable.Any(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) return ("Mouse", name);
        // A bare pad channel name with no device prefix is taken to mean the first pad.
        if (VirtualStick.DiscreteId(name) >= 0) return ("joystick1", name);
        // Button4 and Button5 are mouse aliases outside MouseTable, so they are caught here and
        // not left as keyboard.
        return (IsMouse(name) ? "Mouse" : "keyboard", name);
    }

    /// <summary>
    /// Whether pads answer <see cref="Down"/> only while pointer and keyboard
    /// input is suspended: keyboard and mouse terms then read as up, and their
    /// events press nothing.
    /// </summary>
    public static bool Suspended { get; set; }

    /// <summary>
    /// While set, the left mouse button holds no command through
    /// <see cref="Down"/>, so its clicks stay with the pointer.
    /// </summary>
    public static bool PointerClicks { get; set; }

    /// <summary>Whether a term counts as down, honouring <see cref="Suspended"/> and <see cref="PointerClicks"/>.</summary>
    private static bool TermLive(InputTerm t) =>
        (!Suspended || JoystickBank.DeviceOf(t.Device) >= 0) &&
        (!PointerClicks || JoystickBank.DeviceOf(t.Device) >= 0 || KeyOf(t.Channel) is not null ||
         ButtonOf(t.Channel) != MouseButton.Left) &&
        TermDown(t);

    /// <summary>When it answers true, no command reads as down or pressed.</summary>
    public static Func<bool>? Held { get; set; }

    /// <summary>
    /// Whether a command's bindings are down right now. The entries are
    /// alternatives: whichever entry's chord is held, the command is.
    /// </summary>
    public static bool Down(string command)
    {
        // Held comes before Refresh, so while it answers true the pads are not even polled.
        if (Held?.Invoke() == true) return false;
        Refresh();
        return Table.Of(command).Any(block => InputChord.Holds(block.Terms, Pads, TermLive));
    }

    /// <summary>
    /// Was <paramref name="e"/> this command's own press, in a chord whose
    /// other terms are held - the chord reading of the press.
    /// </summary>
    public static bool Pressed(InputEvent e, string command)
    {
        if (Held?.Invoke() == true) return false;
        if (Suspended && e is not InputEventJoypadButton) return false;
        // A pad press forces a fresh poll, so the other pad terms of the chord are read as of this
        // event rather than as of the last frame.
        if (e is InputEventJoypadButton) Refresh(force: true);

        foreach (var block in Table.Of(command))
        {
            if (block.Terms.Length == 0) continue;
            // A block whose last term is dead can never complete, so its other terms are not worth
            // testing against the press.
            if (InputChord.IsDead(block.Terms[^1], Pads)) continue;
            for (int i = 0; i < block.Terms.Length; i++)
            {
                // Only a term that must be down (Plus) can be the press itself; a term that must
                // be up never triggers the command.
                if (!block.Terms[i].Plus || !Goes(e, block.Terms[i])) continue;
                bool held = true;
                for (int j = 0; j < block.Terms.Length && held; j++)
                {
                    // The pressed term is taken as down, and dead terms neither help nor hinder
                    // the chord.
                    if (j == i || InputChord.IsDead(block.Terms[j], Pads)) continue;
                    // Pad terms are read from the polled bank. Key and mouse terms are read
                    // against the event, so modifiers carried in the event count even when the
                    // engine's state lags, and a suspended keyboard or mouse reads as up.
                    bool heldNow = JoystickBank.DeviceOf(block.Terms[j].Device) >= 0
                        ? InputChord.Held(block.Terms[j], Pads, TermDown)
                        : !Suspended && TermUnder(block.Terms[j], e);
                    // A term marked not-Plus must be up: the chord holds only when each term's
                    // state matches its sign.
                    held = heldNow == block.Terms[j].Plus;
                }
                if (held) return true;
            }
        }
        return false;
    }

    /// <summary>The polled axes, scaled to the wire's range.</summary>
    public static short AxisThrottle => AxisControls.Wire(_axes.Throttle);
    public static short AxisSteer => AxisControls.Wire(_axes.Steer);

    /// <summary>Both look axes at once, freshly polled and scaled to -1..1.</summary>
    public static (float yaw, float pitch) CameraAxes
    {
        get
        {
            PollAxes();
            // For example, a raw yaw of 32768 gives 0.5.
            return (_axes.Yaw / 65536f, _axes.Pitch / 65536f);
        }
    }

    /// <summary>The stick's deflection, freshly polled, with the yaw's sign turned over.</summary>
    public static (float x, float y) LookStick
    {
        get
        {
            PollAxes();
            // The yaw's sign is flipped only here; CameraAxes passes it through unchanged.
            return (-AxisControls.Deflection(_axes.Yaw), AxisControls.Deflection(_axes.Pitch));
        }
    }

    public static readonly string[] Commands =
    [
        "throttle", "throttle_up", "throttle_down",
        "steer", "steer_left", "steer_right", "shift_down", "shift_up",
        "frontal_target", "NEXT_TARGET", "TARGET_NEAREST_ENEMY", "RESET_TARGET",
        "RADAR_RANGE_TOGGLE", "RADAR_CAMERA_TOGGLE",
        "start_engine", "SHOW_MAP", "SHOW_NOTEPAD", "TOGGLE_BINOCULARS", "HONK_HORN",
        "e_brake", "toggle_lights",
        "pilot_glance_down", "pilot_glance_left", "pilot_glance_right", "pilot_glance_up", "pilot_glance_target",
        "weapon_fire", "weapon_cycle", "weapon_link",
        "hardpoint1_fire", "hardpoint2_fire", "hardpoint3_fire", "hardpoint4_fire", "hardpoint5_fire",
        "special1", "special2", "special3", "POETRY", "toggle_cmbt_view", "reverse_direction",
    ];

    /// <summary>Each glance command with the camera commands that are saved with its bindings.</summary>
    public static readonly (string Glance, string[] Camera)[] GlanceTwins =
    [
        ("pilot_glance_down", ["track_pitch_minus", "overview_z_minus"]),
        ("pilot_glance_left", ["track_yaw_minus", "overview_x_minus"]),
        ("pilot_glance_right", ["track_yaw_plus", "overview_x_plus"]),
        ("pilot_glance_up", ["track_pitch_plus", "overview_z_plus"]),
    ];

    /// <summary>
    /// The working table: the player's saved copy when there is one, otherwise
    /// the defaults for the attached devices, with the pad side filled in.
    /// </summary>
    private static BindingTable Load()
    {
        // Refresh runs first so that Pads.Count and PrimaryIsGeneric reflect attached pads before
        // any defaults are chosen.
        Refresh();
        BindingTable table;
        string? saved = FileAccess.FileExists(UserPath) ? FileAccess.GetFileAsString(UserPath) : null;
        if (!string.IsNullOrEmpty(saved))
        {
            table = BindingTable.Parse(saved);
            // Migration runs before the Tab move, so the move sees the table in its current form.
            if (InputMapFile.NeedsMigration(saved)) table = table.Migrate(Install("input.def"));
            table = MoveReverseOffTab(table, saved);
        }
        else if (Pads.Count > 0)
            table = Defaults();
        else if (Install("input.map") is { } installed)
            table = BindingTable.Parse(installed).WithWasd().WithReverseOffTab(out _);
        else
            table = Defaults().Migrate(Install("input.def"));

        // Whichever table was loaded, a pad side is added when it has none.
        table.AddPadSideIfNone(PadDefaults);
        // A first generic pad still holding the known-layout preset is switched to the generic
        // preset. A pad side the player changed does not match the preset and is kept.
        if (PrimaryIsGeneric && table.PadSideIs(PadPreset.Build(KeyBase())))
            table.ResetSide(GenericPreset.Build(KeyBase()), true);
        // The scoreboard goes on Tab on every load, and it is never written back here.
        table = table.WithScoreboardOnTab();
        _axes = new AxisControls(table.Blocks);
        return table;
    }

    /// <summary>The saved copy as it was before reverse was moved off Tab; its presence means the move is done.</summary>
    private static string ScoreboardBackupPath => "user://input.map.pre-scoreboard";

    /// <summary>
    /// Moves reverse off Tab in a saved table, once: the saved text is backed
    /// up first, and the player's copy is rewritten only when something moved.
    /// </summary>
    private static BindingTable MoveReverseOffTab(BindingTable t, string savedText)
    {
        // The backup file's presence marks the move as done, so the move runs once per user even
        // when nothing changed.
        if (FileAccess.FileExists(ScoreboardBackupPath)) return t;
        var moved = t.WithReverseOffTab(out bool changed);
        try
        {
            // The backup is written before the player's copy is touched, so the original text is
            // always kept before any rewrite.
            using (var backup = FileAccess.Open(ScoreboardBackupPath, FileAccess.ModeFlags.Write))
                backup?.StoreString(savedText);
            if (changed)
            {
                using var f = FileAccess.Open(UserPath, FileAccess.ModeFlags.Write);
                f?.StoreString(moved.ToText(Install("input.def")));
            }
        }
        catch (Exception)
        {
            // A file that cannot be written leaves the move in memory only.
        }
        return moved;
    }

    /// <summary>The defaults for the attached devices: the pad's when there is one, the keyboard's otherwise.</summary>
    public static BindingTable Defaults() => HasPad ? PadDefaults() : KeyboardDefaults();

    public static BindingTable KeyboardDefaults() => KeyBase().KeysOnly();

    /// <summary>A copy of the keyboard baseline, rebuilt when the install directory changes.</summary>
    private static BindingTable KeyBase()
    {
        // The cache key is the directory string, so pointing InstallDir elsewhere rebuilds the
        // baseline on the next use.
        if (_keyBase is null || _keyBaseDir != InstallDir)
        {
            string? text = Install("KEYBOARD.MAP");
            _keyBase = (text is not null ? BindingTable.Parse(text) : new BindingTable())
                .WithWasd().WithReverseOffTab(out _).WithScoreboardOnTab();
            _keyBaseDir = InstallDir;
        }
        // A clone is handed out each time, so callers may change their table without altering the
        // cached baseline.
        return _keyBase.Clone();
    }

    public static BindingTable PadDefaults() =>
        PrimaryIsGeneric ? GenericPreset.Build(KeyBase()) : PadPreset.Build(KeyBase());

    /// <summary>Whether the first pad is a generic one rather than a known layout.</summary>
    public static bool PrimaryIsGeneric
    {
        get
        {
            Refresh();
            return Pads.IsGeneric(0);
        }
    }

    /// <summary>A file from the install directory, matched by name in any case, or null.</summary>
    private static string? Install(string name)
    {
        string? dir = InstallDir;
        if (dir is null || !Directory.Exists(dir)) return null;
        // Only the top level of the directory is searched, and the first case-insensitive match
        // wins.
        string? path = Directory.EnumerateFiles(dir)
            .FirstOrDefault(p => Path.GetFileName(p).Equals(name, StringComparison.OrdinalIgnoreCase));
        // Latin-1 reads every byte as one character, so the text never fails to decode.
        return path is not null ? File.ReadAllText(path, Encoding.Latin1) : null;
    }

    /// <summary>A copy of the working table for the options screen to edit.</summary>
    public static BindingTable Edit() => Table.Clone();

    public static bool ScoresOnFallback => Table.ScoresOnFallback;

    /// <summary>A command's bindings as the screen shows them.</summary>
    public static string Binding(string command) => Table.Text(command);

    /// <summary>
    /// Writes the player's bindings to their per-user copy and makes them the
    /// working table, even when the copy cannot be written.
    /// </summary>
    public static void Save(BindingTable edited)
    {
        // The glance twins are written into the saved text, but the working table is parsed back
        // from that same text, so the two never differ.
        var text = edited.WithTwins(GlanceTwins).ToText(Install("input.def"));
        // Open may return null when the file cannot be opened; the save then applies in memory
        // only.
        using (var f = FileAccess.Open(UserPath, FileAccess.ModeFlags.Write))
            f?.StoreString(text);
        _table = BindingTable.Parse(text).WithScoreboardOnTab();
        _axes = new AxisControls(_table.Blocks);
    }

    /// <summary>Whether a modifier is down, by Godot's key state.</summary>
    private static bool ModifierDown(string name) =>
        name.EndsWith("Shift", System.StringComparison.OrdinalIgnoreCase) ? Input.IsKeyPressed(Key.Shift)
        : name.EndsWith("Control", System.StringComparison.OrdinalIgnoreCase) ? Input.IsKeyPressed(Key.Ctrl)
        : KeyOf(name) is { } k && Input.IsKeyPressed(k);  // Alt: there is no standalone Alt token

    /// <summary>Whether a term names a modifier.</summary>
    private static bool IsModifier(string name) => ModifierNames.Any(m => m.Name.Equals(name, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Lets go of modifiers the engine still reports held while the event
    /// reports them released, as happens when a release is lost while the
    /// window is away.
    /// </summary>
    public static void Observe(InputEvent e)
    {
        if (e is not InputEventWithModifiers m) return;
        // A key event for Shift, Ctrl or Alt itself is flagged, because its own modifier flags may
        // not yet show the change it makes.
        bool isModifierPress = e is InputEventKey k &&
            (k.Keycode is >= Key.Shift and <= Key.Alt || k.PhysicalKeycode is >= Key.Shift and <= Key.Alt);
        // Flags use bits 1 = Shift, 2 = Ctrl and 4 = Alt, matching the claim built from the event;
        // Ctrl and Alt held give 6.
        int flags = (Input.IsKeyPressed(Key.Shift) ? 1 : 0) | (Input.IsKeyPressed(Key.Ctrl) ? 2 : 0) | (Input.IsKeyPressed(Key.Alt) ? 4 : 0);
        var claim = (StaleModifiers.Mods)((m.ShiftPressed ? 1 : 0) | (m.CtrlPressed ? 2 : 0) | (m.AltPressed ? 4 : 0));
        var stale = StaleModifiers.Stale((StaleModifiers.Mods)flags, claim, isModifierPress);
        if (stale == StaleModifiers.Mods.None) return;
        GD.Print($"[controls] {stale} was still down in the engine with its release lost: let go");
        foreach (var (m2, key) in new[] { (StaleModifiers.Mods.Shift, Key.Shift), (StaleModifiers.Mods.Ctrl, Key.Ctrl), (StaleModifiers.Mods.Alt, Key.Alt) })
            if (stale.HasFlag(m2)) Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = false });
    }

    /// <summary>
    /// Whether a term's key or button is down: a key term polls the
    /// <em>physical</em> key, a modifier the modifier's state.
    /// </summary>
    private static bool TermDown(InputTerm t)
    {
        if (KeyOf(t.Channel) is { } k)
            return IsModifier(t.Channel) ? ModifierDown(t.Channel) : Input.IsPhysicalKeyPressed(k);
        return ButtonOf(t.Channel) is { } b && Input.IsMouseButtonPressed(b);
    }

    /// <summary>Whether a hardware press event is the token a term names.</summary>
    private static bool Goes(InputEvent e, InputTerm t)
    {
        int dev = JoystickBank.DeviceOf(t.Device);
        if (dev >= 0)
            return e is InputEventJoypadButton jb && jb.Pressed && GodotPads.IndexOf(jb.Device) == dev
                && PadChannel(jb) is { } b && b == VirtualStick.DiscreteId(t.Channel);
        return e switch
        {
            InputEventKey { Pressed: true, Echo: false } k => KeyOf(t.Channel) is { } key
                // The physical key when the event has one.
                && (k.PhysicalKeycode != Key.None ? k.PhysicalKeycode : k.Keycode) == key,
            InputEventMouseButton { Pressed: true } m => ButtonOf(t.Channel) is { } b && m.ButtonIndex == b,
            _ => false,
        };
    }

    /// <summary>Whether a term is a modifier held in (or held over) this press event.</summary>
    private static bool TermUnder(InputTerm t, InputEvent e) =>
        e is InputEventWithModifiers m && IsModifier(t.Channel)
            ? t.Channel.EndsWith("Shift", System.StringComparison.OrdinalIgnoreCase) ? m.ShiftPressed
            : t.Channel.EndsWith("Control", System.StringComparison.OrdinalIgnoreCase) ? m.CtrlPressed
            : ModifierDown(t.Channel)
            : TermDown(t);

    private static AxisControls _axes = new([]);

    /// <summary>Reads the pads and updates the axes from the working table's bindings.</summary>
    public static void PollAxes()
    {
        Refresh();
        // Touching Table makes sure it is loaded, because loading is what builds the axes from the
        // bindings.
        _ = Table;
        _axes.Update(Pads, TermDown);
    }

    /// <summary>Whether the axes answer this frame.</summary>
    public static bool AxesActive
    {
        get
        {
            Refresh();
            // This touches Table for the same reason as in PollAxes.
            _ = Table;
            return _axes.Active(Pads);
        }
    }

    /// <summary>
    /// The key names are bare numeric-keypad keys such as Home and UpArrow; the separate cluster
    /// carries the Grey prefix.
    /// </summary>
    private static readonly (string Name, Key Code)[] KeyTable =
    [
        ("Esc", Key.Escape), ("One", Key.Key1), ("Two", Key.Key2), ("Three", Key.Key3), ("Four", Key.Key4),
        ("Five", Key.Key5), ("Six", Key.Key6), ("Seven", Key.Key7), ("Eight", Key.Key8), ("Nine", Key.Key9),
        ("Zero", Key.Key0), ("Minus", Key.Minus), ("Equal", Key.Equal), ("Backspace", Key.Backspace), ("Tab", Key.Tab),
        ("Q", Key.Q), ("W", Key.W), ("E", Key.E), ("R", Key.R), ("T", Key.T), ("Y", Key.Y), ("U", Key.U),
        ("I", Key.I), ("O", Key.O), ("P", Key.P), ("LeftBracket", Key.Bracketleft), ("RightBracket", Key.Bracketright),
        ("Enter", Key.Enter), ("LeftControl", Key.Ctrl),
        ("A", Key.A), ("S", Key.S), ("D", Key.D), ("F", Key.F), ("G", Key.G), ("H", Key.H), ("J", Key.J),
        ("K", Key.K), ("L", Key.L), ("Semicolon", Key.Semicolon), ("Quote", Key.Apostrophe), ("BackQuote", Key.Quoteleft),
        ("LeftShift", Key.Shift), ("BackSlash", Key.Backslash),
        ("Z", Key.Z), ("X", Key.X), ("C", Key.C), ("V", Key.V), ("B", Key.B), ("N", Key.N), ("M", Key.M),
        ("Comma", Key.Comma), ("Period", Key.Period), ("Slash", Key.Slash), ("GreyStar", Key.KpMultiply),
        ("Space", Key.Space), ("CAPSLock", Key.Capslock),
        ("F1", Key.F1), ("F2", Key.F2), ("F3", Key.F3), ("F4", Key.F4), ("F5", Key.F5),
        ("F6", Key.F6), ("F7", Key.F7), ("F8", Key.F8), ("F9", Key.F9), ("F10", Key.F10),
        ("NUMLock", Key.Numlock), ("ScrollLock", Key.Scrolllock),
        ("Home", Key.Kp7), ("UpArrow", Key.Kp8), ("PageUp", Key.Kp9), ("GreyMinus", Key.KpSubtract),
        ("LeftArrow", Key.Kp4), ("Keypad5", Key.Kp5), ("RightArrow", Key.Kp6), ("GreyPlus", Key.KpAdd),
        ("End", Key.Kp1), ("DownArrow", Key.Kp2), ("PageDown", Key.Kp3), ("Insert", Key.Kp0), ("Delete", Key.KpPeriod),
        ("F11", Key.F11), ("F12", Key.F12), ("KeypadEnter", Key.KpEnter), ("GreySlash", Key.KpDivide),
        ("GreyHome", Key.Home), ("GreyUpArrow", Key.Up), ("GreyPageUp", Key.Pageup), ("GreyLeftArrow", Key.Left),
        ("GreyRightArrow", Key.Right), ("GreyEnd", Key.End), ("GreyDownArrow", Key.Down), ("GreyPageDown", Key.Pagedown),
        ("GreyInsert", Key.Insert), ("GreyDelete", Key.Delete),
    ];

    /// <summary>
    /// Left and right variants map to the same Godot key, so the sides cannot be told apart.
    /// </summary>
    private static readonly (string Name, Key Code)[] ModifierNames =
    [
        ("Shift", Key.Shift), ("Control", Key.Ctrl), ("RightShift", Key.Shift),
        ("RightControl", Key.Ctrl), ("LeftAlt", Key.Alt), ("RightAlt", Key.Alt),
    ];

    private static readonly (string Name, MouseButton Button)[] MouseTable =
    [
        ("LeftBtn", MouseButton.Left), ("RightBtn", MouseButton.Right), ("MiddleBtn", MouseButton.Middle),
        ("Mouse4Btn", MouseButton.Xbutton1), ("Mouse5Btn", MouseButton.Xbutton2),
    ];
}
