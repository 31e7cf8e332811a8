using System.Numerics;

namespace I76.Sim.Vehicles;

/// <summary>
/// A vehicle's physical constants.
/// </summary>
public sealed class VehicleParams
{
    public float Mass = 1000f;
    public float DriveScale = 1;         // scales gear force
    public float SteerGain = 0.05f;
    public float Drag = 0.005f, EngineScale = 1, ChassisGrip = 1, BrakeStrength = 1;
    public float PivotForward;
    public float YawRateLimit;
    public float RideOffset;
    /// <summary>
    /// Each mask picks a chassis-space offset of half the track sideways and/or half the wheelbase
    /// lengthwise. Any other mask gives the origin. With the defaults, mask 7 gives (-0.685, 1.37).
    /// </summary>
    public (float lx, float lz) Pivot(int mask) => mask switch
    {
        3 => (0, Wheelbase / 2), 5 => (-Track / 2, 0), 7 => (-Track / 2, Wheelbase / 2),
        10 => (Track / 2, 0), 11 => (Track / 2, Wheelbase / 2),
        12 => (0, -Wheelbase / 2), 13 => (-Track / 2, -Wheelbase / 2), 14 => (Track / 2, -Wheelbase / 2),
        _ => (0, 0)
    };
    public float Wheelbase = 2.74f, Track = 1.37f;
}
