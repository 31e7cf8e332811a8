namespace I76.Game.Ui;

/// <summary>
/// The picture's wobble: the wiggle cheat turns it on and off, the crash blur setting lets a
/// crash shake it, and the 1997 look takes it exactly as the original drew it.
/// </summary>
public static class Wiggle
{
    /// <summary>The cheat's wobble is on.</summary>
    public static bool On { get; private set; }

    /// <summary>A crash shakes the picture (the crash blur setting).</summary>
    public static bool CrashBlur { get; set; } = true;

    /// <summary>The 1997 look: the wobble as the original drew it.</summary>
    public static bool Exact { get; set; }

    public static void Toggle()
    {
        On = !On;
        Godot.GD.Print("wiggle: " + (On ? "on" : "off"));
    }
}
