using System;
using System.Numerics;
using I76.Sim.Math;

namespace I76.Game.Sim;

/// <summary>Where a telemetry target's packets are shaped: the game's own I26T frame with its
/// events, or the OutSim and OutGauge dialects other tools read.</summary>
public enum TelemetryFormat { I26, OutSim, OutGauge }

/// <summary>What a queued telemetry event reports.</summary>
public enum TelemetryEventKind : byte { Collision = 1, Hit = 2, Shot = 3, Explosion = 4 }

/// <summary>The state bits of a telemetry frame.</summary>
[Flags]
public enum TelemetryStatus : uint
{
    None = 0,
    Present = 1 << 0,
    Paused = 1 << 1,
    Network = 1 << 2,
    Cutscene = 1 << 3,
    EngineOn = 1 << 4,
    Airborne = 1 << 5,
    Sliding = 1 << 6,
    Dead = 1 << 7,
    Lights = 1 << 8,
    Handbrake = 1 << 9,
}

/// <summary>One physics frame of the player's car as the telemetry sends it: the shown pose
/// (between the last two ticks by <see cref="Alpha"/>), its motion and the driver's controls.</summary>
public struct TelemetryFrame
{
    public uint Seq, Tick;
    /// <summary>Milliseconds since the first frame sent.</summary>
    public uint Ms;
    public float Alpha;
    /// <summary>Seconds of simulation at the pose shown.</summary>
    public float Time;
    /// <summary>The car's definition without extension.</summary>
    public string Car;
    public TelemetryStatus Status;
    public Rows Rot;
    public Double3 Pos;
    public Vector3 Vel, Accel, Rates;
    public float Speed, Rpm;
    public byte Gear;
    public float Throttle, Brake, Steer, Health;
    /// <summary>Bits 0 to 3: front right, front left, rear right, rear left.</summary>
    public byte SkidMask, BlownMask;
}
