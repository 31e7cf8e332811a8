namespace I76.Formats.Input;

/// <summary>Joystick presets that add pad buttons to a keyboard map.</summary>
public static class PadPreset
{
    /// <summary>Gamepad bindings: the four analog axes plus the common
    /// buttons. Analog entries are axes; the pitch axis and the buttons are
    /// bound as discrete terms.</summary>
    static readonly (string to, string ch, bool analog)[] Pad =
    [
        ("throttle", "Throttle", true),
        ("steer", "Left/Right", true),
        ("track_yaw_delta", "Rudder", true),
        ("track_pitch_delta", "5thAxis", true),
        ("weapon_fire", "Button6", false),        // RB
        ("weapon_fire", "Button1", false),        // A (Cross)
        ("weapon_cycle", "Button2", false),       // B
        ("TARGET_NEAREST_ENEMY", "Button3", false),
        ("frontal_target", "Button4", false),
        ("e_brake", "Button5", false),            // LB
        ("SHOW_MAP", "Button7", false),           // Back
        ("HONK_HORN", "Button9", false),          // L3
        ("toggle_cmbt_view", "Button10", false),  // R3
        ("weapon_link", "HatUp", false),
        ("reverse_direction", "HatDown", false),
        ("RESET_TARGET", "HatLeft", false),
        ("NEXT_TARGET", "HatRight", false),
    ];

    /// <summary>Add them to a keyboard table, or to an empty one when there
    /// is no keyboard map.</summary>
    public static BindingTable Build(string? keyboardMap) =>
        Build(keyboardMap is null ? new BindingTable() : BindingTable.Parse(keyboardMap));

    public static BindingTable Build(BindingTable keys)
    {
        // The pad blocks go after the keyboard blocks, so both stay bound; the keyboard table
        // itself is left unchanged.
        var blocks = keys.Blocks.ToList();
        foreach (var (to, ch, analog) in Pad)
        {
            // The first argument marks a discrete term: buttons are discrete, and the pitch axis
            // is bound as one too, though the table lists it as analog.
            var guard = new InputTerm(!analog || to == "track_pitch_delta",
                "joystick1", ch);
            blocks.Add(new InputBlock(to, [guard]));
        }
        // Two blocks for weapon_fire (RB and A) are kept as two blocks, so either button fires.
        return BindingTable.FromBlocks(blocks);
    }
}

/// <summary>Joystick preset for a two-axis stick: there is no rudder or
/// pitch axis, and the weapon and mode controls move onto buttons.</summary>
public static class GenericPreset
{
    /// <summary>Throttle on the up/down axis, steering on left/right; the hat
    /// glances the pilot's view.</summary>
    static readonly (string to, string ch, bool analog)[] Stick =
    [
        ("throttle", "Down/Up", true),
        ("steer", "Left/Right", true),
        ("weapon_fire", "Button1", false),
        ("weapon_cycle", "Button2", false),
        ("TARGET_NEAREST_ENEMY", "Button3", false),
        ("frontal_target", "Button4", false),
        ("e_brake", "Button5", false),
        ("weapon_link", "Button6", false),
        ("SHOW_MAP", "Button7", false),
        ("HONK_HORN", "Button8", false),
        ("toggle_cmbt_view", "Button9", false),
        ("reverse_direction", "Button10", false),
        ("pilot_glance_up", "HatUp", false),
        ("pilot_glance_down", "HatDown", false),
        ("pilot_glance_left", "HatLeft", false),
        ("pilot_glance_right", "HatRight", false),
    ];

    public static BindingTable Build(BindingTable keys)
    {
        var blocks = keys.Blocks.ToList();
        foreach (var (to, ch, analog) in Stick)
        {
            // A two-axis stick has no axis bound as discrete, so the analog flag alone decides.
            var guard = new InputTerm(!analog, "joystick1", ch);
            blocks.Add(new InputBlock(to, [guard]));
        }
        return BindingTable.FromBlocks(blocks);
    }
}

/// <summary>Display names a stick can answer to.</summary>
public static class PadNames
{
    static readonly string[] Buttons = ["A", "B", "X", "Y", "LB", "RB",
        "Back", "Start", "L3", "R3"];

    /// <summary>Name of an engine channel code, for the controls legend:
    /// Button7 says nothing to anyone holding a pad.</summary>
    public static string Of(string channel)
    {
        // An analog name gets -1, so an axis is never mistaken for a button and falls through to
        // the axis names below.
        int code = VirtualStick.AnalogNames.Any(n => n.Equals(channel,
            StringComparison.OrdinalIgnoreCase))
            ? -1 : VirtualStick.DiscreteId(channel);
        // Codes 0 to 9 follow the Buttons order, so code 5 reads "RB".
        if (code >= 0 && code < Buttons.Length) return Buttons[code];
        // Hat codes start at 32 in the order up, right, down, left: code 34 reads "D-pad Down".
        if (code >= 32)
            return "D-pad " + (new[] { "Up", "Right", "Down", "Left" })[code - 32];
        // Codes 10 to 31 have no pad name and count from one, so code 12 reads "Button 13".
        if (code >= 0) return $"Button {code + 1}";
        if (channel.StartsWith("Axis", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(channel.AsSpan(4), out int axis))
            return $"Axis {axis}";
        // An unknown channel is shown as written, never dropped.
        return channel.ToLowerInvariant() switch
        {
            "down/up" => "Left Stick Y",
            "left/right" => "Left Stick X",
            "throttle" => "LT − RT",
            "rudder" => "Right Stick X",
            "5thaxis" => "Right Stick Y",
            _ => channel,
        };
    }

    /// <summary>Name of an input term.</summary>
    public static string Of(InputTerm? t) => t is null ? "-----" : Of(t.Channel);
}

/// <summary>What F1 decides for the dashboard mode.</summary>
public static class DashToggle
{
    /// <summary>In a cockpit F1 flips the 3D dashboard; elsewhere the mode
    /// stays as it is.</summary>
    public static bool OnF1(bool inCockpit, bool dash3d) => inCockpit ? !dash3d : dash3d;

    /// <summary>Free look is allowed only with the 3D dashboard.</summary>
    public static bool FreeLookAllowed(bool dash3d) => dash3d;
}
