using System.Linq;
using I76.Sim.Vehicles;

namespace I76.Sim.Session;

using Math = System.Math;

/// <summary>
/// One simulation rate the engine offers. The physics clock runs at one of these and
/// the client holds a frame rate that is a whole number of its ticks.
/// <para/>
/// A tick is a whole number of 1/2048 s, the nearest to 2048/<see cref="Label"/>;
/// 28Hz is the exception and steps 36 ms.
/// </summary>
public readonly record struct SimRate(int Label, float TickSeconds)
{
    /// <summary>
    /// Each tick is a whole number of 1/2048 s; here 102/2048 is about 49.8 ms, so 20 ticks come to
    /// about 0.996 s.
    /// </summary>
    public static readonly SimRate R20 = new(20, 102f / 2048f);
    public static readonly SimRate R24 = new(24, 85f / 2048f);
    public static readonly SimRate R25 = new(25, 82f / 2048f);
    /// <summary>
    /// This rate alone is set in milliseconds instead of 1/2048 s, so FrameDelta never takes its
    /// exact-step path for it.
    /// </summary>
    public static readonly SimRate R28 = new(28, 36f / 1000f);
    public static readonly SimRate R30 = new(30, 68f / 2048f);
    public static readonly SimRate R40 = new(40, 51f / 2048f);
    public static readonly SimRate R60 = new(60, 34f / 2048f);

    /// <summary>
    /// FromLabel and IsOffered search this array in order; a label listed twice resolves to its
    /// first entry.
    /// </summary>
    public static readonly SimRate[] Offered = [R20, R24, R25, R28, R30, R40, R60];

    /// <summary>The rate the engine takes when asked for one it does not offer.</summary>
    public static readonly SimRate Default = R20;

    /// <summary>
    /// A label that is not offered falls back to Default and raises no error, so IsOffered is the
    /// only way to reject one.
    /// </summary>
    public static SimRate FromLabel(int hz) =>
        Offered.FirstOrDefault(r => r.Label == hz, Default);

    public static bool IsOffered(int hz) => Offered.Any(r => r.Label == hz);

    /// <summary>Ticks to cover <paramref name="seconds"/> of clock, rounding up so a
    /// duration is never cut short. Float error is absorbed by the epsilon.</summary>
    public int TicksFor(float seconds) => (int)MathF.Ceiling(seconds / TickSeconds - 1e-4f);

    /// <summary>
    /// The sim time covered by frame <paramref name="tick"/>. This is
    /// <see cref="TickSeconds"/>, unless the tick is the floor of 2048/<see cref="Label"/>
    /// in 1/2048 s and one more 1/2048 s would change the sub-step count; then the frame
    /// gets the 1/2048 s steps between the floors of <c>tick * 2048/Label</c> and
    /// <c>(tick + 1) * 2048/Label</c>.
    /// </summary>
    public float FrameDelta(int tick)
    {
        var per = (double)2048 / Label;
        var f = (long)Math.Floor(per);
        // The per-frame correction applies only when the tick is exactly the floor step and one
        // more 1/2048 s would change the vehicle sub-step count; otherwise every frame is
        // TickSeconds.
        if (TickSeconds * 2048f != f || VehicleStep.Substeps(f / 2048f).Item1 == VehicleStep.Substeps((f + 1) / 2048f).Item1)
            return TickSeconds;
        // Floors of tick * per, so frames of f or f + 1 steps together follow the exact rate; at
        // 30Hz, per is about 68.27 and frames 0 to 2 cover 68, 68 and 68 steps.
        var a = Math.Floor(tick * per);
        var b = Math.Floor((tick + 1d) * per);
        return (float)(b - a) / 2048f;
    }
}
