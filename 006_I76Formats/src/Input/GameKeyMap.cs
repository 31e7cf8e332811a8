namespace I76.Formats.Input;

/// <summary>
/// The game's keyboard layout, parsed from <c>gamekey.map</c> and looked up by key code at
/// key-down: command id = <see cref="Lookup"/>(code). Unset keys answer 0, which callers read as
/// unset. <see cref="Shipped"/> is the layout used when no map text is given.
/// </summary>
public sealed class GameKeyMap
{
    // Key codes: letters are their lowercase character, F1..F15 are 176+n,
    // modifier bits OR on (Ctrl 256, Shift 512, Alt 1024).
    public const int Ctrl = 256, Shift = 512, Alt = 1024, Pause = 511, Escape = 27;

    public const string Shipped =
        "TOGGLE_REARVIEW               `\n" +
        "TOGGLE_GOSTPIT_DETAIL         ]\n" +
        "TOGGLE_2DGPIT_EXT             [\n" +
        "PRESET_VIEW_1                 F1\n" +
        "PRESET_VIEW_2                 F2\n" +
        "PRESET_VIEW_3                 F3\n" +
        "PRESET_VIEW_12                F4\n" +
        "PRESET_VIEW_11                F5\n" +
        "PRESET_VIEW_4                 F6\n" +
        "PRESET_VIEW_6                 F7\n" +
        "PRESET_VIEW_7                 F8\n" +
        "PRESET_VIEW_8                 F9\n" +
        "PRESET_VIEW_10                F10\n" +
        "PRESET_VIEW_5                 F11\n" +
        "TOGGLE_VIDEOMODE              F12\n" +
        "SAVE_SCREEN                   Control+P\n" +
        "PAUSE_GAME                    PAUSE\n" +
        "SELF_DESTRUCT                 Control+ALT+X\n" +
        "SELF_DESTRUCT                 Control+Delete\n" +
        "TOGGLE_FRAMERATE              ALT+F";

    /// <summary>
    /// Modifier bits lie above every base code used here (max 201), so OR keeps them apart;
    /// Ctrl+Shift+F2 is 178|256|512 = 946.
    /// </summary>
    public static int Code(int baseCode, bool ctrl, bool shift, bool alt)
        => baseCode | (ctrl ? Ctrl : 0) | (shift ? Shift : 0) | (alt ? Alt : 0);

    public static int BaseOfName(string name)
    {
        if (name.Length == 1)
            return char.ToLowerInvariant(name[0]);            // single characters map to their lowercase code
        var k = name.ToLowerInvariant();
        // Only F1..F15 become function keys; "F16" or "Fx" fall through to the named keys and end
        // as -1.
        if (k.Length > 0 && k[0] == 'f' && int.TryParse(k.AsSpan(1), out int f) && f is >= 1 and <= 15)
            return 176 + f;                                   // F1..F15
        return k switch
        {
            "esc" or "escape" => Escape,
            "pause" => Pause,
            "space" => 32,
            "backspace" => 8,
            "tab" => 9,
            "enter" => 13,
            "ins" or "insert" => 192,
            "del" or "delete" => 193,
            "home" => 194,
            "end" => 195,
            "pageup" or "pgup" => 196,
            "pgdn" or "pagedown" => 197,
            "up" or "uparrow" => 198,
            "down" or "downarrow" => 199,
            "right" or "rightarrow" => 200,
            "left" or "leftarrow" => 201,
            _ => -1,
        };
    }

    private static int IdOfName(string name)
    {
        if (Names.TryGetValue(name, out int id)) return id;
        if (name.StartsWith("PRESET_VIEW_", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(name.AsSpan(12), out int n) && n is >= 1 and <= 12) return 13 + n;
        if (name.StartsWith("BOOT_", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(name.AsSpan(5), out int b) && b is >= 1 and <= 7) return 43 + b;
        return 0;
    }

    private readonly Dictionary<int, int> _codes = new();
    private readonly List<int> _order = new(); // bind order, so KeyOf finds the latest key
                                               // of a multi-bound command

    private void Bind(int baseCode, bool ctrl, bool shift, bool alt, int id)
        => BindCode(Code(baseCode, ctrl, shift, alt), id);

    private void BindCode(int code, int id)
    {
        // Only a new code is appended, so _order never holds a code twice.
        if (!_codes.ContainsKey(code)) _order.Add(code);
        _codes[code] = id;               // rebinding an existing code keeps its place in the order
    }

    /// <summary>One binding spec such as <c>Control+SHIFT+PAGEUP</c> or <c>Alt+F2</c>, or -1 when
    /// the spec makes no key: control/ctrl, shift and alt modifiers lead, the key comes last,
    /// case-insensitive. Any other modifier makes the spec invalid.</summary>
    public static int ParseKey(string spec)
    {
        bool ctrl = false, shift = false, alt = false;
        // A one-character spec is kept whole so "+" names the plus key instead of splitting into
        // two empty parts.
        var parts = spec.Length > 1 ? spec.Split('+') : [spec];
        for (int i = 0; i < parts.Length - 1; i++)
        {
            var mod = parts[i].Trim();
            if (mod.Equals("control", StringComparison.OrdinalIgnoreCase)
                || mod.Equals("ctrl", StringComparison.OrdinalIgnoreCase)) ctrl = true;
            else if (mod.Equals("alt", StringComparison.OrdinalIgnoreCase)) alt = true;
            else if (mod.Equals("shift", StringComparison.OrdinalIgnoreCase)) shift = true;
            else return -1;
        }
        int key = BaseOfName(parts[^1].Trim());
        return key >= 0 ? Code(key, ctrl, shift, alt) : -1;
    }

    /// <summary>Display text for a key code, modifiers first (e.g. <c>Ctrl+Shift+F2</c>).</summary>
    public static string KeyText(int code)
    {
        // Pause is 511, which has bit 256 set, so it must be caught before the modifier bits are
        // stripped.
        if (code == Pause) return "Pause";
        int key = code & ~(Ctrl | Shift | Alt);
        var name = key switch
        {
            >= 177 and <= 191 => $"F{key - 176}",
            192 => "Insert",
            193 => "Delete",
            194 => "Home",
            195 => "End",
            196 => "PageUp",
            197 => "PageDown",
            198 => "Up",
            199 => "Down",
            200 => "Right",
            201 => "Left",
            >= 'a' and <= 'z' => ((char)key).ToString().ToUpperInvariant(),
            Escape => "Esc",
            32 => "Space",
            8 => "Backspace",
            9 => "Tab",
            13 => "Enter",
            _ => ((char)key).ToString(),
        };
        return ((code & Ctrl) != 0 ? "Ctrl+" : "") + ((code & Shift) != 0 ? "Shift+" : "")
             + ((code & Alt) != 0 ? "Alt+" : "") + name;
    }

    /// <summary>Display text of the most recently bound key for a command, null when it has none.</summary>
    public string? KeyOf(int id)
    {
        // LastOrDefault gives 0 when no code matches; code 0 is never bound by the parser, so 0
        // means none.
        int code = _order.LastOrDefault(c => _codes[c] == id);
        return code == 0 ? null : KeyText(code);
    }

    private static readonly Dictionary<string, int> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SAVE_SCREEN"] = 10, ["TOGGLE_REARVIEW"] = 11, ["TOGGLE_GOSTPIT_DETAIL"] = 12,
        ["MAIN_MENU"] = 34, ["SELF_DESTRUCT"] = 37, ["RAISE_DEAD"] = 38, ["CHAT_SENDTOALL"] = 39,
        ["TOGGLE_ALL_NAMES"] = 40, ["INVITE_ACCEPT"] = 41, ["INVITE_DECLINE"] = 42,
        ["INVITE_SKIP"] = 43, ["PAUSE_GAME"] = 51, ["EXIT_SIM_FAIL"] = 52, ["EXIT_SIM_SUCCEED"] = 53,
        ["RESET_UPRIGHT"] = 112, ["TOGGLE_FRAMERATE"] = 84, ["TOGGLE_VIDEOMODE"] = 92,
        ["TOGGLE_2DGPIT_EXT"] = 93, ["TOGGLE_ARCADE_MODE"] = 90, ["TOGGLE_USER_DAMAGE"] = 91,
    };

    /// <summary>The commands a player may rebind: command id, label and default key.</summary>
    public static readonly (int Id, string Label, string Default)[] Rebindable =
    [
        (39, "Chat (online)", "Backspace"),
        (37, "Self Destruct", "Ctrl+Delete"),
        (38, "Respawn", "Space"),
        (40, "Show All Names", "Ctrl+T"),
        (112, "Reset Car Upright", "U"),
    ];

    /// <summary>Build from a gamekey.map (<see cref="Shipped"/> when null), then apply the recorded
    /// rebinds. A line that doesn't parse is skipped.</summary>
    public static GameKeyMap Load(string? gamekeyMap, IReadOnlyDictionary<int, string>? mine = null)
    {
        var map = new GameKeyMap();
        // Defaults are bound before the map text, so a map line for the same code replaces the
        // command while the code keeps its earlier place in the order.
        map.Bind(Escape, false, false, false, 34);                         // Esc → MAIN_MENU
        map.Bind('q', true, false, false, 52);                             // Ctrl+Q → EXIT_SIM_FAIL
        map.Bind(32, false, false, false, 38);                             // Space → RAISE_DEAD
        map.Bind(8, false, false, false, 39);                              // Backspace
        map.Bind('t', true, false, false, 40);                             // Ctrl+T
        map.Bind('u', false, false, false, 112);                           // U
        map.Bind('y', true, false, false, 41);                             // Ctrl+Y
        map.Bind('n', true, false, false, 42);                             // Ctrl+N
        map.Bind('h', true, false, false, 43);                             // Ctrl+H
        // Ctrl+1..Ctrl+7 bind BOOT_1..BOOT_7 (ids 44..50).
        for (int i = 1; i <= 7; i++) map.Bind('0' + i, true, false, false, 43 + i);
        foreach (var raw in (gamekeyMap ?? Shipped).Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            var parts = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) continue;
            // Unknown command names give 0 and the line is dropped.
            int id = IdOfName(parts[0]); if (id == 0) continue;
            bool ctrl = false, shift = false, alt = false;
            int key = -1;
            var comp = parts[1].Length > 1 ? parts[1].Split('+') : [parts[1]]; // a lone "+" binds +, not a pair
            for (int i = 0; i < comp.Length; i++)
            {
                var tok = comp[i];
                if (i < comp.Length - 1)                                        // modifiers lead
                {
                    if (tok.Equals("control", StringComparison.OrdinalIgnoreCase)
                        || tok.Equals("ctrl", StringComparison.OrdinalIgnoreCase)) ctrl = true;
                    else if (tok.Equals("alt", StringComparison.OrdinalIgnoreCase)) alt = true;
                    else if (tok.Equals("shift", StringComparison.OrdinalIgnoreCase)) shift = true;
                    else key = -1;
                }
                else key = BaseOfName(tok);                                     // last token is the key
            }
            if (key >= 0) map.Bind(key, ctrl, shift, alt, id);
        }
        // Recorded rebinds override the resolved map: a command whose recorded spec parses keeps
        // only that key; one whose spec doesn't parse keeps the keys it already has.
        if (mine != null)
            foreach (var (id, spec) in mine)
            {
                int code = ParseKey(spec);
                if (code < 0) continue;                  // unparseable: the command keeps its keys

                // Drop every key the command has so far, then bind the recorded one.
                foreach (int old in map._order.Where(c => map._codes[c] == id).ToList())
                {
                    map._codes.Remove(old);
                    map._order.Remove(old);
                }
                // If the recorded code already belongs to another command, that command loses it
                // here.
                map.BindCode(code, id);
            }
        return map;
    }

    /// <summary>Pad button → command for the pad-from-keyboard path: button 6 → MAIN_MENU (34),
    /// everything else 0.</summary>
    public static int PadLookup(int padButton) => padButton == 6 ? 34 : 0;

    /// <summary>Command id bound to a key code with exactly these modifiers, else 0.</summary>
    public int Lookup(int code) => _codes.GetValueOrDefault(code, 0);
}
