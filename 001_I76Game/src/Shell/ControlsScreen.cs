using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Formats.Input;
using I76.Formats.Shell;

namespace I76.Game.Shell;

/// <summary>Which control owns each row of the Controls menu.</summary>
public static class ControlsLayout
{
    /// <summary>
    /// Rows are Top + row * rowH, and only the first HitH pixels of each row take clicks, so the
    /// gap between rows hits nothing.
    /// </summary>
    public const int Top = 47, HitH = 16, Rows = 23, ButtonsY = 450;

    /// <summary>Command entries of the left column, top down.</summary>
    public static readonly int[] LeftRows = [.. new List<int> { 1, 2 }, .. Enumerable.Range(4, 17)];

    /// <summary>Command entries of the right column, top down.</summary>
    public static readonly int[] RightRows = [.. Enumerable.Range(21, 19)];

    /// <summary>The High Scores entry and the first game key's entry, apart from the command table.</summary>
    public const int ScoresEntry = 90, GameEntry = 100;

    /// <summary>How many game keys fall in the right column.</summary>
    public const int RightGameKeys = 4;

    /// <summary>
    /// The hint row sits right under the left column's command rows: 2 + 17 = 19 entries, so it is
    /// row 19. It has no entry, so RowAt returns -1 for it.
    /// </summary>
    public static int HintRow => LeftRows.Length;
    public static int ScoresRow => HintRow + 1;

    /// <summary>First row of the left column's game keys, and the Mouse Options row after them.</summary>
    public static int LeftGameRow => ScoresRow + 1;
    /// <summary>
    /// The first four rebindable game keys go to the right column, so only the rest take left rows.
    /// With 10 game keys the Mouse row is 21 + 10 - 4 = 27.
    /// </summary>
    public static int MouseRow => LeftGameRow + GameKeyMap.Rebindable.Length - 4;

    public static int RowY(int row, int rowH) => Top + row * rowH;

    /// <summary>
    /// The entry under a screen point; -1 off the rows. Agrees with the rows the menu draws.
    /// </summary>
    public static int RowAt(int x, int y, int rowH)
    {
        // A y on Top or above, or in the gap under a row's hit strip, is off every row. With rowH
        // 18, y = Top + 17 gives 17 % 18 = 17 >= 16, so it returns -1.
        if (y <= Top || (y - Top) % rowH >= HitH)
            return -1;
        var row = (y - Top) / rowH;
        // Column bounds are in 640x480 screen pixels. A point between the columns (x 312 to 330)
        // is in neither.
        bool left = 30 < x && x < 312;
        bool right = 330 < x && x < 612;
        if (right && row < RightRows.Length)
            return RightRows[row];
        // Rows under the right column's 19 commands hold game keys 0 to 3, as GameEntry + g.
        if (right && row - RightRows.Length is var g && g >= 0 && g < RightGameKeys)
            return GameEntry + g;
        if (!left)
            return -1;
        if (row < LeftRows.Length) return LeftRows[row];
        if (row == ScoresRow) return ScoresEntry;
        // Left game rows continue after the right column's four, so row 21 is game key 4. This
        // must match the second game-key loop in DrawExtra.
        return row >= LeftGameRow && row < MouseRow ? GameEntry + RightGameKeys + row - LeftGameRow : -1;
    }
}

/// <summary>
/// Controls Options: the keyboard bindings in two columns, a click opening a list of keys to pick from and a
/// right-click a prompt for the key to take.
/// </summary>
public class ControlsScreen : OverlayScreen
{
    BindingTable _map;

    protected override int Record => 16;
    int _promptFor = -1;

    /// <summary>The table being edited, carrying a pending edit across the screens it spawns.</summary>
    public ControlsScreen(BindingTable? pending = null)
    {
        (_map, _keys) = (pending ?? Controls.Edit(),
            pending is not null && _carried is not null ? _carried : GameKeys.Current());
        // Cleared so that a later fresh screen can never pick up stale keys.
        _carried = null;
    }

    protected ShellFont _f = null!;
    Dictionary<int, string> _keys;

    /// <summary>The game keys' entries and how many of them sit in the right column.</summary>
    const int GameEntry = ControlsLayout.GameEntry, RightGameKeys = ControlsLayout.RightGameKeys;

    protected int RowH => _f.Height + 5;

    protected override void Build()
    {
        _f = Shell!.Db.Font(68);
        int y = ControlsLayout.RowY(ControlsLayout.MouseRow, RowH);
        // Each spawned screen stashes the unsaved game keys, because it returns with only the
        // binding table.
        Add(35, y, () => "", () => { _carried = _keys; Shell!.Overlay(new MouseOptionsScreen(_map) { ReturnToControls = true }); }, null, 277, 16);
        Add(9, ControlsLayout.ButtonsY, () => "", () => { _carried = _keys; Shell!.Overlay(Controls.PrimaryIsGeneric ? new JoystickScreen(_map) : new ControllerScreen(_map)); }, null, 138, 19);
        // Only the keyboard side is reset; game keys go back to stock. Nothing is stored until
        // Save.
        Add(168, ControlsLayout.ButtonsY, () => "", () => { _map.ResetSide(Controls.KeyboardDefaults(), false); _keys = GameKeys.Stock(); Redraw(); }, null, 140, 19);
        // Bindings and game keys are stored only here. Cancel and Escape just leave, so edits are
        // not saved.
        Add(330, ControlsLayout.ButtonsY, () => "", () => { Controls.Save(_map); GameKeys.SaveMine(_keys); Back(); }, null, 140, 19);
        Add(490, ControlsLayout.ButtonsY, () => "", Back, null, 140, 19);
    }

    void Back() => Shell!.Options();

    protected override void Escape() => Back();

    /// <summary>The command behind an entry, for the High Scores row too.</summary>
    static string CommandOf(int entry) => entry == ControlsLayout.ScoresEntry ? "show_player_scores" : Controls.Commands[entry];

    string Binding(int entry) => _map.KeyText(CommandOf(entry));
    static Dictionary<int, string>? _carried;

    /// <summary>Name column, left column's binding column, right one's.</summary>
    internal const int NameW = 132, LeftBindW = 118, RightBindW = 122;

    /// <summary>
    /// Trimmed so its measured width fits <paramref name="max"/>, with the slash drawn tight first.
    /// </summary>
    internal string Fit(string s, int max)
    {
        // Fit first returns the text as is, then with " / " drawn tight, then trimmed with an
        // ellipsis. For example, "A / B" becomes "A/B" before any letters are cut.
        if (_f.Measure(s) <= max) return s;
        s = s.Replace(" / ", "/");
        if (_f.Measure(s) <= max) return s;
        while (s.Length > 1 && _f.Measure(s + "...") > max) s = s[..^1];
        return s + "...";
    }

    /// <summary>Texts of the hint row and the High Scores row.</summary>
    internal const string ScoresName = "Scores (online)", HintName = "Left-click: list", HintDo = "Right-click: key";

    protected override void DrawExtra()
    {
        string Key(int id) => _keys.GetValueOrDefault(id, "");
        int hint = ControlsLayout.RowY(ControlsLayout.HintRow, RowH);
        Frame.Text(_f, 40, hint, Fit(HintName, NameW), ShellFrame.OverlayInk);
        Frame.Text(_f, 190, hint, Fit(HintDo, LeftBindW), ShellFrame.OverlayInk);
        int scores = ControlsLayout.RowY(ControlsLayout.ScoresRow, RowH);
        Frame.Text(_f, 40, scores, Fit(ScoresName, NameW), ShellFrame.OverlayInk);
        Frame.Text(_f, 190, scores, Fit(Binding(ControlsLayout.ScoresEntry), LeftBindW), ShellFrame.OverlayInk);
        for (int g = 0; g < ControlsLayout.RightGameKeys; g++)
        {
            // This is the same as RowY for the rows under the right column's commands.
            int y = Top + (ControlsLayout.RightRows.Length + g) * RowH;
            Frame.Text(_f, 338, y, Fit(GameKeyMap.Rebindable[g].Item2, 124), ShellFrame.OverlayInk);
            Frame.Text(_f, 486, y, Fit(_keys.GetValueOrDefault(GameKeyMap.Rebindable[g].Item1, ""), RightBindW),
                ShellFrame.OverlayInk);
        }
        for (int i = ControlsLayout.RightGameKeys; i < GameKeyMap.Rebindable.Length; i++)
        {
            int y = ControlsLayout.RowY(ControlsLayout.LeftGameRow + i - ControlsLayout.RightGameKeys, RowH);
            Frame.Text(_f, 40, y, Fit(GameKeyMap.Rebindable[i].Item2, NameW), ShellFrame.OverlayInk);
            Frame.Text(_f, 190, y, Fit(Key(GameKeyMap.Rebindable[i].Item1), LeftBindW), ShellFrame.OverlayInk);
        }
        int mouse = ControlsLayout.RowY(ControlsLayout.MouseRow, RowH);
        Frame.Text(_f, 40, mouse, Fit("Mouse Options", NameW), ShellFrame.OverlayInk);
        Frame.Text(_f, 190, mouse, Fit("Configure", LeftBindW), ShellFrame.OverlayInk);
        // The caption art is drawn only when upscaled.
        if (Shell!.Upscaled)
            foreach (var n in Names)
                Frame.Caption(new Rect2I(n.x, n.y, n.w, n.h), n.text, 213);
        for (int i = 0; i < LeftRows.Length; i++)
            Frame.Text(_f, 190, Top + i * RowH, Fit(Binding(LeftRows[i]), LeftBindW), ShellFrame.OverlayInk);
        for (int i = 0; i < RightRows.Length; i++)
            Frame.Text(_f, 486, Top + i * RowH, Fit(Binding(RightRows[i]), RightBindW), ShellFrame.OverlayInk);
    }

    /// <summary>The command entries of the two columns, top down.</summary>
    internal static readonly int[] LeftRows = ControlsLayout.LeftRows, RightRows = ControlsLayout.RightRows;
    const int Top = ControlsLayout.Top;

    int RowAt(Vector2I m) => ControlsLayout.RowAt(m.X, m.Y, RowH);

    void Assign(int entry, string device, string name) => _map.Assign(CommandOf(entry), device, name);

    protected override void ClickElsewhere(Vector2I m)
    {
        int entry = RowAt(m);
        if (entry < 0) return;
        Shell!.Sound(82);
        // Game keys have no list, because the list only binds commands, so a click opens the key
        // prompt at once.
        if (entry >= GameEntry) { Prompt(entry); return; }
        var items = new List<string> { "Press a key...", "*** keyboard ***" };
        // The picks list runs parallel to the items, index for index. Header and prompt rows get
        // empty picks.
        var picks = new List<(string device, string name)> { ("", ""), ("", "") };
        void add(string device, string name) { items.Add(name); picks.Add((device, name)); }
        // Esc is left out because the capture handlers treat Esc as giving up.
        foreach (var n in Controls.KeyboardNames.Where(n => n != "Esc")) add("keyboard", n);
        items.Add("*** Mouse ***"); picks.Add(("", ""));
        foreach (var n in Controls.MouseNames) add("Mouse", n);
        var sp = Shell!.Db.Bank(36)[16];
        // The fallback sizes apply when the bank has no sprite 16. They only centre the popup.
        int w = sp?.Width ?? 172, h = sp?.Height ?? 235;
        void stepClick(int i)
        {
            // The prompt cannot open from inside the modal's callback. It is deferred to the next
            // Tick through _promptFor.
            if (i == 0) { _promptFor = entry; return; }
            // A negative index (the popup's cancel) and the '*' header rows assign nothing, but
            // still redraw.
            if (i >= 0 && !items[i].StartsWith('*')) Assign(entry, picks[i].device, picks[i].name);
            Redraw();
        }
        Shell!.Modal(new ListPopup
        {
            Sprite = 16, X = 320 - w / 2, Y = 240 - h / 2, TextX = 22, TextY = 48, Visible = 9, Items = items,
            Font = _f, Up = (18, 36, 12, 25), Down = (18, 36, 204, 217), List = (16, 214, 47, 198), Cancel = (88, 159, 209, 225),
            Scroll = _listScroll, Picked = stepClick, Scrolled = sc => _listScroll = sc
        });
    }

    /// <summary>Where the key list had last scrolled to, kept for the next one opened.</summary>
    static int _listScroll;

    public override void Tick()
    {
        // This deferred prompt runs before any other input. The return keeps base.Tick from
        // handling the same frame.
        if (_promptFor >= 0)
        {
            int entry = _promptFor;
            _promptFor = -1;
            Prompt(entry);
            return;
        }
        if (Shell!.RightClicked)
        {
            int entry = RowAt(Shell.Mouse);
            if (entry >= 0) { Shell.Sound(82); Prompt(entry); return; }
        }
        base.Tick();
    }

    void Prompt(int entry)
    {
        var prompt = Shell!.Db.Bank(36)[17];
        Frame.Blit(prompt, 179, 194);
        // Fill arguments are x, y, w, h, colour, as Frame.Fill is called here.
        Frame.Fill(185, 286, 282, 6, 15);
        Frame.Fill(461, 200, 6, 92, 15);
        Frame.Text(Shell.Db.Font(69), 199, 230, entry >= GameEntry ? "Press a key or Ctrl+key..." : "Press any key or button...");
        // Game entries take a modifier combination; commands take a single key or mouse button.
        if (entry >= GameEntry) ArmGame(entry - GameEntry); else Arm(entry);
    }

    /// <summary>Waits for a game key with its modifiers, swapping out any other game key that held it.</summary>
    void ArmGame(int slot) => Shell!.Capture = name =>
    {
        // A modifier pressed alone re-arms the capture, so Ctrl+key can still be caught. A null
        // name with Alt held counts as a modifier.
        if (name is null ? Godot.Input.IsKeyPressed(Key.Alt) : Controls.IsModifierName(name))
        {
            ArmGame(slot);
            return;
        }
        // Esc and names with no key cancel the prompt, leaving the binding as it was.
        if (name != "Esc" && Controls.KeyNamed(name) is { } key)
        {
            int baseKey = GameKeys.BaseOf(key);
            // Keys with no game base key are ignored.
            if (baseKey >= 0)
            {
                int code = GameKeyMap.Code(baseKey, Godot.Input.IsKeyPressed(Key.Ctrl),
                    Godot.Input.IsKeyPressed(Key.Shift), Godot.Input.IsKeyPressed(Key.Alt));
                int id = GameKeyMap.Rebindable[slot].Item1;
                string text = GameKeyMap.KeyText(code);
                // Any other game key that had this text takes this slot's old text in exchange, so
                // no two game keys share a key.
                foreach (var (other, _, _) in GameKeyMap.Rebindable)
                    if (other != id && _keys.GetValueOrDefault(other, "") == text)
                        _keys[other] = _keys.GetValueOrDefault(id, "");
                _keys[id] = text;
            }
        }
        Redraw();
    };

    /// <summary>Waits for a key or mouse button for a command; joystick input is ignored.</summary>
    void Arm(int entry) => Shell!.Capture = name =>
    {
        // Joystick input re-arms the capture instead of binding, since this screen holds keyboard
        // and mouse only.
        if (name != null && name.StartsWith("joystick", StringComparison.OrdinalIgnoreCase))
        {
            Arm(entry);
            return;
        }
        // A null name or Esc ends the prompt without changing the binding.
        if (name != null && name != "Esc")
        {
            var (device, input) = Controls.InputOf(name);
            Assign(entry, device, input);
        }
        Redraw();
    };

    /// <summary>The names of the dialog's rows at 640x480, fitted to the figure's panels; a hosted screen draws at zoom 2.</summary>
    internal static readonly (string text, int x, int y, int w, int h)[] Names =
    [
        ("Accelerate", 35, 45, 65, 12), ("Brake", 35, 62, 34, 12), ("Steer Left", 35,  81, 67,  9),
        ("Steer Right", 35,  98, 73,  9), ("Trans. Shift Left", 35, 115, 109,  9), ("Trans. Shift Right", 35, 132, 115, 10),
        ("Target Front Enemy", 35, 148, 124, 11), ("Target Next Enemy", 35, 165, 117, 11), ("Target Nearest Enemy", 35, 182, 135, 11), ("Cancel Target", 35, 199, 90, 11),
        ("Radar Zoom", 35, 217, 69,  9), ("Toggle Weapon Cam", 38, 233, 117, 11), ("Ignition", 35, 251,  50, 10),
        ("Map", 35, 269, 23,  9), ("Notepad", 35, 286,  48,  9), ("Binoculars", 35, 301,  63, 12),
        ("Horn", 35, 320, 28,  9), ("Emergency Brake", 34, 335,102, 11), ("Headlights", 35, 354,  64,  9),
        ("Look at Dash", 333, 47, 77,  9), ("Look Left",333, 64, 61,  9), ("Look Right", 333, 81, 67,  9),
        ("Look Rear", 333,  98, 60, 10), ("Look at Target", 333, 115, 93, 10), ("Fire", 334, 132, 24, 10),
        ("Cycle Weapon",334, 148, 80, 11), ("Link Like Weapon", 333, 166,102, 10),
        ("Fire Hardpoint 1", 334,183, 95, 10), ("Fire Hardpoint 2", 334,200,100, 10), ("Fire Hardpoint 3", 334,217,100, 9),
        ("Fire Hardpoint 4", 334,234, 99, 10), ("Fire Hardpoint 5", 334,251,100, 10),
        ("Use Special 1", 334,269, 79, 10), ("Use Special 2", 334,286, 83, 10), ("Use Special 3", 334,303, 83, 9),
        ("Poem", 334,320, 28, 9), ("Quick View Toggle", 333, 337, 113, 10), ("Toggle Reverse", 336, 355,  94,  8),
    ];
}
