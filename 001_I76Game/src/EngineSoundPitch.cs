using System;

namespace I76.Game;

/// <summary>
/// The engine sound's pitch: the idle rate at idle speed, rising linearly with the engine's speed.
/// </summary>
public static class EngineSoundPitch
{
    public const float IdleRpm = 1050f;
    public const float IdleHz = 8268.75f;
    public const float RpmSpan = 4950f;

    /// <summary>
    /// The pitch scales in proportion to the change from idle: 6000 rpm gives 8268.75 +
    /// 8268.75·4950/4950 = 16537.5 Hz, twice the idle rate.
    /// </summary>
    public static float Hz(float rpm) => IdleHz + IdleHz * (rpm - IdleRpm) / RpmSpan;

    /// <summary>
    /// The playback scale for the engine's pitch at the given sample rate, never below 100 Hz.
    /// </summary>
    public static float Scale(float rpm, float sampleRate) => MathF.Max(Hz(rpm), 100f) / sampleRate;

    /// <summary>Whether the engine loop runs: never for emplacements; for helicopters or with
    /// flag 1 set, unless flag 32 is set.</summary>
    public static bool LoopRuns(uint flags, bool emplacement, bool heli = false) =>
        !emplacement && (heli || (flags & 1) != 0) && (flags & 32) == 0;
}
