namespace I76.Game.Shell;

/// <summary>The game-wide record that a run used cheats: set from the cheat bits (2-4) of the play
/// options, or marked directly, until cleared.</summary>
public static class CheatMarker
{
    /// <summary>
    /// Bit values 4, 8 and 16, which are bits 2 to 4, hold the cheat options.
    /// </summary>
    public const int Bits = 0b111 << 2;
    public static bool Set { get; private set; }

    public static void Read(int playOptions)
    {
        // This only ever sets the marker; options with the cheat bits off do not clear it. Only
        // Clear does that.
        if ((playOptions & Bits) != 0)
            Set = true;
    }

    /// <summary>Marks the run as having used cheats.</summary>
    public static void Mark() => Set = true;

    public static void Clear() => Set = false;
}
