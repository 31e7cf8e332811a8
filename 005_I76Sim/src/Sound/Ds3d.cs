using System;
using System.Collections.Generic;

namespace I76.Sim.Sound;

/// <summary>
/// Distance rolloff: gain = min / clamp(distance, min, 400).
/// </summary>
public static class Ds3d
{
    public const float MinDistance = 10f;
    public const float LoudMinDistance = 100f;
    public const float MaxDistance = 400f;
    /// <summary>Loops farther than this from the player do not start.</summary>
    public const float StartCutoff = 600f;

    public static float Gain(float distance, float min = MinDistance)
        => min / System.Math.Clamp(distance, min, System.Math.Max(min, MaxDistance));

    public static float AttenuationDb(float distance, float min = MinDistance)
        => 20f * MathF.Log10(Gain(distance, min));

    /// <summary>A sound sits at the listener only on the player's car in the cockpit view.</summary>
    public static bool AtListener(bool onPlayersCar, bool cockpitView)
        => onPlayersCar & cockpitView;

    /// <summary>
    /// Compares squares to avoid a square root; exactly 600 does not start.
    /// </summary>
    public static bool LoopStarts(float distanceFromPlayer)
        => distanceFromPlayer * distanceFromPlayer < StartCutoff * StartCutoff;
}

/// <summary>
/// The tyre sounds: surface class 0..7 to the skid, the turn and the gravel loop,
/// plus the flat tyre and the worn-brake grind.
/// </summary>
public static class TyreSounds
{
    /// <summary>Skid, turn and gravel loop for each surface class.</summary>
    public static readonly (string Skid, string Turn, string? Gravel)[] Rows =
    {
        ("tskid2.wav", "tturn2.wav", "vcddirt.wav"),
        ("tskid3.wav", "tturn3.wav", "vcdsand.wav"),
        ("tskid1.wav", "tturn1.wav", null),
        ("tskid2.wav", "tturn2.wav", "vcddirt.wav"),
        ("tskid2.wav", "tturn2.wav", "vcddirt.wav"),
        ("tskid4.wav", "tturn4.wav", "vcdgrav.wav"),
        ("tskid1.wav", "tturn1.wav", null),
        ("tskid2.wav", "tturn2.wav", "vcddirt.wav"),
    };

    /// <summary>The level of every tyre sound, in dB.</summary>
    public const float MixDb = -6f;

    /// <summary>The mix level for a sample; skids and turns sit 4 dB lower.</summary>
    public static float VolumeDb(string name)
        => MixDb + (name.StartsWith("tskid", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("tturn", StringComparison.OrdinalIgnoreCase) ? -4f : 0);

    /// <summary>Above this speed the rolling, flat-tyre and brake sounds play.</summary>
    public const float FastSpeed = 7f;

    /// <summary>The flat tyre sample.</summary>
    public const string Flat = "tflat.wav";

    /// <summary>The worn-brake grind sample.</summary>
    public const string BrakeGrind = "fdmg1.wav";

    public static void Wanted(Vehicles.Vehicle v, bool isPlayer, bool brakesWorn,
        List<string> into)
    {
        into.Clear();
        // Player only, not a helicopter, and on the ground
        if (!isPlayer || v.IsHeli || (v.Flags & Vehicles.VehicleFlags.Airborne) != 0) return;

        // Surface is masked so any value picks one of the eight rows.
        var r = Rows[v.Surface & 7];

        bool on = false;
        if ((v.Flags & Vehicles.VehicleFlags.Sliding) != 0)
        {
            on = true;
            into.Add(r.Skid);
        }
        if (v.Speed > FastSpeed)
        {
            // A skid takes the place of the turn or gravel loop.
            if (!on)
            {
                // The turn sound takes priority over gravel; classes 2 and 6 have no gravel loop.
                if ((v.Flags & Vehicles.VehicleFlags.Blending) != 0) into.Add(r.Turn);
                else if (r.Gravel != null) into.Add(r.Gravel);
            }
            if (v.FrontLeft.Blown | v.FrontRight.Blown | v.RearLeft.Blown | v.RearRight.Blown)
                into.Add(Flat);
            // Braking counts as throttle below -0.5, and only with worn brakes.
            if (v.Throttle < -0.5f & brakesWorn) into.Add(BrakeGrind);
        }
    }
}
