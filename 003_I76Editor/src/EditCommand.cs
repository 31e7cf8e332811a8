using System.Numerics;
using I76.Formats.Mission;

namespace I76.Editor;

/// <summary>One undoable edit.</summary>
public interface IEditCommand
{
    string Name { get; }
    /// <summary>
    /// Weight of the command; Group reports the total of its parts.
    /// </summary>
    int Size { get; }
    void Undo(IMapDocument doc);
    void Redo(IMapDocument doc);
}

/// <summary>What a terrain brush does.</summary>
public enum BrushKind { Raise, Lower, Smooth, Flatten, Level, Noise, Surface, Rough = Noise }

/// <summary>Which falloff shape a terrain brush uses.</summary>
public enum Falloff { Smooth, Linear, Hard, Plateau }

public static class Units
{
    /// <summary>
    /// Distance between height samples; a 100 by 100 sample area spans 500 by 500 units.
    /// </summary>
    public const double SampleSize = 5.0;

    /// <summary>
    /// Metres per raw height step, so raw 4095 gives 409.5, matching MaxMetres.
    /// </summary>
    public const double HeightScale = 0.1;

    /// <summary>Top of the height range, in metres.</summary>
    public const double MaxMetres = 409.5;
}
