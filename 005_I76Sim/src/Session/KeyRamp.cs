using System;
using System.Numerics;
using I76.Sim.Vehicles;

namespace I76.Sim.Session;

/// <summary>Keyboard-only steering/throttle ramp. Each key keeps a hold time (seconds, capped at 3.0). Throttle grows by
/// `0.4·(1−hold/3)` per step accelerating and shrinks by `0.5·(1−hold/3)` braking; steering is `±sqrt(hold/3)`.
/// Releasing all of an axis's keys zeroes that axis.</summary>
public static class KeyRamp
{
    /// <summary>Throttle increment per tick when accelerating (0.4) and decrement when braking (0.5).</summary>
    public const float UpPerTick = 0.4f, DownPerTick = 0.5f;
    /// <summary>Per-second growth of the throttle when accelerating: the per-tick step times the sim rate.</summary>
    public static float UpPerSecond(SimRate rate) => UpPerTick / rate.TickSeconds;
    /// <summary>Per-second braking step (0.5f → 12.5/s at 25 Hz).</summary>
    public static float DownPerSecond(SimRate rate) => DownPerTick / rate.TickSeconds;

    public static void Apply(ref DriverState s, CarInput i, float dt, float? timeBasedTick,
        ref float throttle, ref float steer)
    {
        if (i.Has(CarButtons.Analog))
        {
            // Hold times are reset so a switch back to keys ramps from zero rather than resuming
            // an old hold.
            s.HoldUp = s.HoldDown = s.HoldRight = s.HoldLeft = 0f; // ramp state zeroed while in analog mode
            // Raw input is scaled by 32767; clamping to ±0.9999 keeps -32768 from reaching -1.
            throttle = System.Math.Clamp(i.Throttle / 32767f, -0.9999f, 0.9999f); steer = System.Math.Clamp(i.Steer / 32767f, -0.9999f, 0.9999f);
            return;
        }
        // time-based ticking: the per-tick step scales by dt/timeBasedTick; without it each call adds one full step
        bool tbs = timeBasedTick.HasValue;
        // With a 0.04 s tick and a 0.02 s frame, k is 0.5, so two frames add one tick's step.
        float k = tbs ? dt / timeBasedTick!.Value : 1f;
        bool up = i.Has(CarButtons.ThrottleUp), down = i.Has(CarButtons.ThrottleDown), left = i.Has(CarButtons.SteerLeft), right = i.Has(CarButtons.SteerRight);
        float th = throttle, st = steer;
        // The step shrinks linearly with hold time and reaches zero at the 3 s cap, so throttle
        // stops changing after a 3 s hold.
        if (up) { s.HoldUp = MathF.Min(s.HoldUp + dt, 3f); th += UpPerTick * k * (1f - s.HoldUp / 3f); } else s.HoldUp = 0f;
        if (down) { s.HoldDown = MathF.Min(s.HoldDown + dt, 3f); th -= DownPerTick * k * (1f - s.HoldDown / 3f); } else s.HoldDown = 0f;
        if (right) { s.HoldRight = MathF.Min(s.HoldRight + dt, 3f); st = -MathF.Sqrt(s.HoldRight / 3f); } else s.HoldRight = 0f;
        // Left is applied after right, so holding both steers left.
        if (left) { s.HoldLeft = MathF.Min(s.HoldLeft + dt, 3f); st = MathF.Sqrt(s.HoldLeft / 3f); } else s.HoldLeft = 0f;
        // Releasing both keys of an axis snaps it to zero at once instead of decaying.
        if (!up && !down) th = 0f; if (!left && !right) st = 0f; // release zeroes the axis
        throttle = System.Math.Clamp(th, -0.9999f, 0.9999f); steer = System.Math.Clamp(st, -0.9999f, 0.9999f);
    }
}
