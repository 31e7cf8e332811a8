namespace I76.Game;

using System;

/// <summary>
/// The Max FPS choices of the graphics screen. The settings hold the choice's index; the file
/// holds the frames per second (0 = no limit), so a saved value survives a change of the list.
/// </summary>
public static class FrameLimit
{
    /// <summary>Frames per second of each choice; 0 is no limit.</summary>
    private static readonly int[] Values = [30, 40, 50, 60, 75, 120, 144, 0];

    /// <summary>The choices as the graphics screen shows them.</summary>
    public static readonly string[] Names = ["30", "40", "50", "60", "75", "120", "144", "Off"];

    /// <summary>The choice used when the file holds none: no limit.</summary>
    public const int Default = 7;

    /// <summary>The frames per second of a choice; an index out of range is no limit.</summary>
    public static int Fps(int index) => index >= 0 && index < Values.Length ? Values[index] : 0;

    /// <summary>The choice for a saved frame rate: the same rate, else the nearest one above it,
    /// else no limit.</summary>
    public static int Parse(int? fps)
    {
        if (fps is not { } f || f <= 0) return Default;
        int best = Default;
        for (int i = 0; i < Values.Length; i++)
            if (Values[i] >= f && (Values[best] == 0 || Values[i] < Values[best])) best = i;
        return best;
    }
}
