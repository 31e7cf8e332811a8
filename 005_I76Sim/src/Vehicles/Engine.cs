/*
 * Steps the engine and gearbox once per call. Update picks a gear from kph and throttle, then
 * derives rpm and the gauge reading, then turns rpm into drive force. The engine is geared while
 * it is on and the vehicle is neither sliding, airborne nor in a reverse drive state. Otherwise
 * rpm free-revs toward a throttle target. Gear, Rpm and Speedo carry over to the next call's gear
 * choice and eases.
 */
using System;

namespace I76.Sim.Vehicles;

/// <summary>
/// Engine + gearbox: automatic shifting on kph, the rpm and speedo eases, and the drive force
/// from the rpm curve.
/// </summary>
public sealed class Engine
{
    /// <summary>
    /// Indexed by gear. Index 0 serves the reverse flag. First gear never reads its entry, because
    /// its rpm is pinned to idle.
    /// </summary>
    public static readonly float[] Ratios = { 3.0f, 0f, 1.67f, 0.96f, 0.67f };
    public int Gear = 1;
    public float Curve = 0.024489798f;
    public float PeakForce = 300000f;
    public float Damage = 1.0f;
    public float Force;
    public float Rpm = 1050f;
    public float Speedo;       // gauge output
    public void Update(float throttle, float speed, VehicleFlags flags, bool reverse, int driveState, float frameDelta)
    {
        // The ease fraction is twice the frame delta. Any fraction outside [0, 0.95], so any
        // frameDelta above 0.475, snaps straight to the target.
        var dt = frameDelta + frameDelta;
        var mph = MathF.Abs(speed) * 0.59738356f * 60;
        int g;
        if (!reverse)
        { if (Gear != 0) g = Gear; else g = Gear = 1; }
        else g = 0;
        // Both reverse drive states also fail the test at the geared branch, so rpm free-revs
        // there.
        if (driveState == (int)DriveControls.ReverseAutomatic || driveState == (int)DriveControls.ReverseManual)
        { g = 1; Gear = 1; }
        float rpm;
        var speedo = MathF.Abs(speed);
        var coupled = true;
        // With the engine off, rpm decays by the fraction dt. For example, Rpm 1050 and dt 0.1
        // give 945.
        if ((flags & VehicleFlags.EngineOn) == 0)
            rpm = dt < 0f || dt > 0.95f ? 0f : MathF.Abs(-Rpm) >= 0.005f ? -Rpm * dt + Rpm : 0f;
        else if ((flags & (VehicleFlags.Sliding | VehicleFlags.Airborne)) == 0
                 && driveState != (int)DriveControls.ReverseAutomatic && driveState != (int)DriveControls.ReverseManual)
        {
            int next = 0;
            if (!reverse)
            {
                var kmh = MathF.Abs(speed * 3.6f);
                next = g;
                if (g == 1)                                                      // lower shift
                { if (throttle > 0.002f) next = 2; }
                else if (g == 2)
                {
                    // The in-band line runs from throttle 0.0625 at 25 kph to 0.875 at 62 kph. At
                    // 43.5 kph, 2→3 needs a throttle at or under 0.46875.
                    if (driveState != (int)DriveControls.Handbrake
                        && ((throttle < 0.0625f && kmh > 25f) || (throttle >= 0.0625f && throttle <= 0.875f && kmh >= 25f && kmh <= 62f && throttle <= (kmh - 62f) * 0.8125f * 0.027027028f + 0.875f) || kmh > 62f))
                        next = 3;
                }
                else if (g == 3)
                {
                    if (driveState != (int)DriveControls.Handbrake
                        && driveState != (int)DriveControls.Brakeratio)
                    {
                        next = 4;
                        // ShiftLine's -1 outside the band counts as staying in third. So 3→4 needs
                        // kph over 106, or light throttle above 40 kph, or a throttle at or under
                        // the line.
                        if (throttle >= 0.0625f || kmh <= 40f)
                            if (ShiftLine(throttle, kmh, 0.0625f, 40f, 0.875f, 106f) != 0 && kmh <= 106f) next = 3;
                    }
                }
                // Downshift runs after the upshift, so it can pull a fresh upshift back down in
                // the same call.
                next = Downshift(throttle, speed, next, driveState);
            }
            Gear = next;
            rpm = next == 1 ? 1050f : (Ratios[next] * mph) * 3.538f + 850f;      // first always idles
            speedo = mph * 1.6739663f * (1f / 60f) * 2.2369363f;
            coupled = false;
        }
        else if (throttle >= 0.002f)
        {
            rpm = throttle * 4950f + 1050f;
            if (dt >= 0f && dt <= 0.95f && MathF.Abs(rpm - Rpm) >= 0.005f)
                rpm = dt * (rpm - Rpm) + Rpm;
            if (rpm > 6000f) rpm = 6000f;                            // throttle cap
        }
        else if (dt < 0f || dt > 0.95f) rpm = 1050f;
        else rpm = MathF.Abs(1050f - Rpm) >= 0.005f ? (1050f - Rpm) * dt + Rpm : 1050f;
        // Only the non-geared branches ease the gauge. The geared branch has already set it
        // directly from speed.
        if (coupled && dt >= 0f && dt <= 0.95f && MathF.Abs(speedo - Speedo) >= 0.005f)
            speedo = dt * (speedo - Speedo) + Speedo;
        Speedo = speedo;
        Rpm = rpm;
        // This is a parabola peaking at PeakForce at 3500 rpm. At idle, 1050 rpm gives about
        // 153,000 × Damage. Near 0 rpm or 7000 rpm the force falls to about zero.
        Force = (PeakForce - Curve * (rpm - 3500) * (rpm - 3500)) * Damage;
    }
    /// <summary>
    /// The shift-line compare: -1 outside the band, otherwise 1 when the throttle lies above
    /// the line and 0 when it does not.
    /// </summary>
    private static int ShiftLine(float t, float kmh, float t0, float k0, float t1, float k1)
    {
        // As Update calls it, the line runs from 0.0625 at 40 kph to 0.875 at 106 kph. At 73 kph
        // the line sits at 0.46875.
        if (t0 <= t && t <= t1 && k0 <= kmh && kmh <= k1)
            return (t1 - t0) * (kmh - k1) / (k1 - k0) + t1 < t ? 1 : 0;
        return -1;
    }
    /// <summary>
    /// The automatic downshifts: the requested gear is overwritten when kph falls below a
    /// throttle-dependent threshold.
    /// </summary>
    private static int Downshift(float t, float speed, int g, int driveState)
    {
        var kmh = MathF.Abs(speed * 3.6f);
        if (driveState == (int)DriveControls.Handbrake && g > 2) return 2;
        if (driveState == (int)DriveControls.Brakeratio && g > 3) return 3;
        if (g == 2)
        { if (t < 0.002f && kmh < 0.5f) return 1; }
        else if (g == 3)
        {
            // The band line here runs from 0.3125 at 12 kph to 0.875 at 60 kph. At 36 kph a
            // throttle above 0.59375 drops to second.
            if ((t > 0.875f && kmh < 60f)
                || (t >= 0.3125f && t <= 0.875f && kmh >= 12f && kmh <= 60f && (kmh - 60f) * 0.5625f * 0.020833334f + 0.875f < t)
                || kmh < 12f) return 2;
        }
        else if (g == 4)
        {
            if ((t > 0.87f && kmh < 98f) || (t >= 0.25f && t <= 0.875f && kmh >= 31f && kmh <= 98f && (kmh - 98f) * 0.625f * 0.014925373f + 0.875f < t) || kmh < 31f) return 3;
        }
        return g;
    }
}
