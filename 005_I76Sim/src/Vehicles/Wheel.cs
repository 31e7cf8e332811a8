using System.Numerics;

namespace I76.Sim.Vehicles;

/// <summary>
/// One suspension wheel: its grip, mount and steering, the compression limits computed at
/// wheel spawn, and the state of its suspension and low-pass filter.
/// </summary>
public sealed class Wheel
{
    public float Grip, Rolling;
    public Vector3 Offset;               // chassis-space mount: x lateral, z longitudinal, y resting height above the chassis origin
    public float SteerAngle;
    public bool Blown;
    public float Spin;
    // suspension + damper
    public float Travel, Rest, Ground, PrevTarget, PrevRate;
    /// <summary>
    /// Example: a rest height of 0.6 gives limits of ±0.15.
    /// </summary>
    public float TravelMax, TravelMin;   // ±25% of rest
    public bool AtLimit;
    public double Y1, Y2;                // the low-pass filter's second-order delay line
    public bool Marking;
    /// <summary>The wheel's damage part, set when the car's health is made.</summary>
    public Damage.WheelPart? Part;
    // Filter coefficients from the corner frequency and damping ratio.
    public double A1 = -1.2789602, A2 = 0.49, B0 = 0.2110398;
    /// <summary>The wheel's mount in chassis space at its current travel.</summary>
    public Vector3 Mount => new(Offset.X, Rest + Travel, Offset.Z);
    /// <summary>
    /// The wheel-spawn setup: rest height, compression limits and filter coefficients.
    /// </summary>
    public void InitSuspension()
    {
        Rest = Offset.Y;
        TravelMax = 0.25f * Rest;
        TravelMin = -0.25f * Rest;
        const double z = 0.7;
        // Normalized angular frequency in radians per step; pole radius 0.7.
        const double wd = 0.41887902047863906;
        A1 = -2 * z * System.Math.Cos(wd);
        A2 = z * z;
        // B0 = 1 + A1 + A2 makes a steady input pass through unchanged.
        B0 = 1 + A1 + A2;                                  // DC-normalized gain
    }
}
