namespace I76.Formats.Input;

/// <summary>How hard a pad shakes, as the player asked, in percent.</summary>
public static class RumbleStrength
{
    /// <summary>
    /// Clamp and Factor use Min and Max; the ends of Steps match them.
    /// </summary>
    public const int Min = 25, Max = 150, Default = 100;

    /// <summary>The stops the key cycles through, in order.</summary>
    public static readonly int[] Steps = [25, 50, 75, 100, 125, 150];

    /// <summary>Stops back in range: an old save, or a hand-edited one.</summary>
    public static int Clamp(int percent) => Math.Clamp(percent, Min, Max);

    /// <summary>The next stop up; wraps. Off the list — an odd value from a
    /// hand-edited save — it lands on the stop above, or the first if none
    /// is: never an unreachable number.</summary>
    public static int Next(int percent)
    {
        // Steps is ascending, so this is the smallest stop above; FirstOrDefault gives 0 past the
        // last stop, and 0 is never a stop.
        int up = Steps.FirstOrDefault(s => s > percent);
        // From 150, or anything above it, this wraps to 25; from 60 it goes to 75.
        return up > 0 ? up : Steps[0];
    }

    /// <summary>The multiplier for a percentage, clamped to range.</summary>
    public static float Factor(int percent) => Clamp(percent) / 100f;
}
