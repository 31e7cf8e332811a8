namespace I76.Game;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using I76.Formats.Input;

/// <summary>
/// The game's keyboard bindings: the install's gamekey.map, with the owner's gamekeys.cfg laid
/// over it. Loaded once and reloaded after the owner's file is saved or the game is switched.
/// </summary>
public static class GameKeys
{
    private static GameKeyMap _map;

    private const string MinePath = "user://gamekeys.cfg";

    /// <summary>The data directory of the install being played; cleared by ResetForGameSwitch.</summary>
    public static string InstallDir { get; set; }

    /// <summary>Switching games: both install-derived values go.</summary>
    public static void ResetForGameSwitch()
    {
        // Both values are cleared together so the next lookup reloads the map from the new
        // install.
        _map = null; InstallDir = null;
    }

    private static GameKeyMap Map
        => _map ??= GameKeyMap.Load(ReadInstall(), Mine());

    /// <summary>The owner's file: command id (decimal) to key name; absent keys and absent file are the stock map.</summary>
    public static Dictionary<int, string> Mine()
    {
        var mine = new Dictionary<int, string>();
        var cfg = new ConfigFile();
        // A missing or unreadable file leaves every command on the stock key.
        if (cfg.Load(MinePath) != Error.Ok)
            return mine;
        foreach (var (id, _, _) in GameKeyMap.Rebindable)
        {
            var v = cfg.GetValue("keys", id.ToString(), "");
            // Values that are not strings, empty, or not parsable as a key are skipped, so the
            // stock key applies for them.
            if (v.VariantType == Variant.Type.String
                && v.AsString() is { Length: > 0 } name
                && GameKeyMap.ParseKey(name) >= 0)
                mine[id] = name;
        }
        return mine;
    }

    /// <summary>The effective map this session uses, per rebindable command.</summary>
    public static Dictionary<int, string> Current()
        => GameKeyMap.Rebindable.ToDictionary(r => r.Id, r => Map.KeyOf(r.Id) ?? "");

    /// <summary>The effective key for one command.</summary>
    public static string KeyOf(int id) => Map.KeyOf(id);
    public static string KeyOf(GameKey key) => Map.KeyOf((int)key);

    /// <summary>Apply: rows matching the install's key for their command are left out of the file, so the file is an overlay rather than a mirror.</summary>
    public static void SaveMine(IReadOnlyDictionary<int, string> keys)
    {
        var stock = GameKeyMap.Load(ReadInstall(), null);
        var cfg = new ConfigFile();
        foreach (var (id, name) in keys)
            if (name.Length > 0 && GameKeyMap.ParseKey(name) != GameKeyMap.ParseKey(stock.KeyOf(id) ?? ""))
                cfg.SetValue("keys", id.ToString(), name);
        // The new file replaces the old one fully; clearing the cached map makes the next lookup
        // read it.
        cfg.Save(MinePath);
        _map = null;
    }

    /// <summary>The defaults: stock keys only, no file consulted.</summary>
    public static Dictionary<int, string> Stock()
    {
        var stock = GameKeyMap.Load(ReadInstall(), null);
        return GameKeyMap.Rebindable.ToDictionary(r => r.Id, r => stock.KeyOf(r.Id) ?? "");
    }

    private static string ReadInstall()
    {
        var path = InstallDir;
        if (path == null || !Directory.Exists(path))
            return null;
        var file = Directory.EnumerateFiles(path).FirstOrDefault(p => Path.GetFileName(p).Equals("gamekey.map", StringComparison.OrdinalIgnoreCase));
        return file == null ? null : File.ReadAllText(file, System.Text.Encoding.Latin1);
    }

    /// <summary>
    /// Lowercase base code for a key, -1 for a key with no code: letters and digits as their
    /// characters, F1 to F15, the editing and arrow keys (the keypad's as well) and printable
    /// characters.
    /// </summary>
    public static int BaseOf(Key key)
    {
        if (key is >= Key.A and <= Key.Z) return 'a' + (int)(key - Key.A);
        if (key is >= Key.Key0 and <= Key.Key9) return '0' + (int)(key - Key.Key0);
        // F1 maps to 177, so F15 maps to 191, just below the 192 used for Insert.
        if (key is >= Key.F1 and <= Key.F15) return 177 + (int)(key - Key.F1);
        return key switch
        {
            Key.Space => 32,
            Key.Escape => 27,
            Key.Tab => 9,
            Key.Backspace => 8,
            Key.Enter => 13,
            Key.Quoteleft => 96,
            Key.Bracketleft => 91,
            Key.Bracketright => 93,
            Key.Pause => 511,
            Key.Insert or Key.Kp0 => 192,
            Key.Delete or Key.KpPeriod => 193,
            Key.Home or Key.Kp7 => 194,
            Key.End or Key.Kp1 => 195,
            Key.Pageup or Key.Kp9 => 196,
            Key.Pagedown or Key.Kp3 => 197,
            Key.Up or Key.Kp8 => 198,
            Key.Down or Key.Kp2 => 199,
            Key.Right or Key.Kp6 => 200,
            Key.Left or Key.Kp4 => 201,
            Key.KpDivide => 202,
            Key.KpMultiply => 203,
            Key.KpSubtract => 204,
            Key.KpAdd => 205,
            _ when key is >= (Key)32 and < (Key)127 => char.ToLowerInvariant((char)key),
            _ => -1,
        };
    }

    /// <summary>Encoded code of a key event with its modifiers; -1 for a key with no code.</summary>
    public static int CodeOf(InputEventKey k)
    {
        // Falls back to the physical key when the event carries no logical keycode.
        int b = BaseOf(k.Keycode != Key.None ? k.Keycode : k.PhysicalKeycode);
        return b < 0 ? -1 : GameKeyMap.Code(b, k.CtrlPressed, k.ShiftPressed, k.AltPressed);
    }

    /// <summary>The command a key event performs, None if unmapped or not a press.</summary>
    public static GameKey CommandOf(InputEventKey k)
    {
        if (!k.Pressed)
            return GameKey.None;
        int code = CodeOf(k);
        return code < 0 ? GameKey.None : (GameKey)Map.Lookup(code);
    }

    /// <summary>
    /// The command a pad button performs by the stock pad mapping; None if not a press, not a
    /// standard pad, or the button is bound elsewhere.
    /// </summary>
    public static GameKey CommandOf(InputEventJoypadButton b)
    {
        // A button the player has bound elsewhere does not also fire its stock command.
        if (!b.Pressed || !GodotPads.IsStandard(b.Device) || Controls.PadButtonBound(b.ButtonIndex))
            return GameKey.None;
        return (GameKey)GameKeyMap.PadLookup((int)b.ButtonIndex);
    }

    /// <summary>The external-view commands are contiguous from LeftView; 0 for anything else.</summary>
    public static int ViewOf(GameKey g) => (int)g is >= (int)GameKey.LeftView and <= (int)GameKey.Follow3Cam ? (int)g : 0;
}

/// <summary>
/// The game's keyboard commands by their command ids in gamekey.map (<see cref="GameKeyMap"/>);
/// several names share an id where the mission and the network host read one key two ways.
/// </summary>
public enum GameKey
{
    None = 0,
    /// <summary>Driving controls come from the input map, never from gamekey.map.</summary>
    Accelerate = 1, Brake = 2,
    Screenshot = 10,                    // SAVE_SCREEN
    NextRearMirror = 11,                // TOGGLE_REARVIEW
    CameraShot = 12,                    // TOGGLE_GOSTPIT_DETAIL
    /// <summary>The view commands, 13 (binoculars) to 25; PRESET_VIEW_n is 13 + n.</summary>
    LeftView = 13, Follow3Cam = 25,
    Escape = 34,                        // MAIN_MENU
    SelfDestruct = 37, NewCar = SelfDestruct,
    ReplayHint = 38, CbMode = ReplayHint,   // RAISE_DEAD
    Chat = 39,                          // CHAT_SENDTOALL
    FireGun = 41, FireMissile = FireGun,    // INVITE_ACCEPT
    Skip = 42, NextMissile = Skip,          // INVITE_DECLINE
    Exit = 43, PrevMissile = Exit,          // INVITE_SKIP
    /// <summary>BOOT_1 to BOOT_7.</summary>
    Primary = 44, Septenary = 50,
    Pause = 51,                         // PAUSE_GAME
    NetAbort = 52,                      // EXIT_SIM_FAIL
    ToggleCourierCut = 84,              // TOGGLE_FRAMERATE
    PopVehicleCamera = 92, MaterialsToggle = PopVehicleCamera,  // TOGGLE_VIDEOMODE
    ExtInstruments = 93,                // TOGGLE_2DGPIT_EXT
    ResetUpright = 112,
}
