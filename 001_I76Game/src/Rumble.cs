namespace I76.Game;

using System;
using System.Collections.Generic;
using I76.Formats.Input;

/// <summary>What the pad's motors do: the force files' effects, those with the enhanced layer
/// on top, or nothing. "original" in the settings file is the force files alone.</summary>
public enum RumbleMode
{
    Original = 0, Force = Original,
    Enhanced = 1,
    Off = 2,
}

/// <summary>One frame's facts about the player's car for the force model.</summary>
public sealed class ForceFrame
{
    /// <summary>Damage that landed this frame: the damage channel and its amount.</summary>
    public readonly List<(int Part, int Damage)> Hits = new();
    public readonly List<WeaponShot> Shots = new();
    public bool EngineOn, Cranking, Airborne;
    public float Rpm, Mph;
    /// <summary>The surface under the car plus one; 0 standing still or reversing.</summary>
    public int Surface;
    public bool FlatFrontRight, FlatFrontLeft, FlatRearRight, FlatRearLeft;
    /// <summary>A weapon was selected, linked into the group, or the group emptied.</summary>
    public bool Cycle, Link, Unlink;

    public void Clear()
    {
        Hits.Clear();
        Shots.Clear();
        EngineOn = Cranking = Airborne = false;
        Rpm = Mph = 0;
        Surface = 0;
        FlatFrontRight = FlatFrontLeft = FlatRearRight = FlatRearLeft = false;
        Cycle = Link = Unlink = false;
    }
}

/// <summary>
/// Paces the calls to the pad: a level goes out at once when it differs enough from the last
/// one sent, otherwise it waits for <see cref="Pump"/> at most <see cref="Interval"/> later, so a
/// pad is not called every frame for the same buzz. A stop always goes out at once.
/// </summary>
public sealed class ThrottledRumble(IRumbleSink inner, Func<double> clock) : IRumbleSink
{
    public const double Interval = 0.1;
    private const float Step = 0.05f;

    private (float Weak, float Strong)? _sent, _pending;
    private double _at = double.NegativeInfinity;

    public void Rumble(float weak, float strong)
    {
        double now = clock();
        if (_sent is not { } s || Math.Abs(s.Weak - weak) >= Step || Math.Abs(s.Strong - strong) >= Step
            || now - _at >= Interval)
        {
            Send(weak, strong, now);
            return;
        }
        _pending = (weak, strong);
    }

    public void Stop()
    {
        _pending = null;
        _sent = null;
        inner.Stop();
    }

    /// <summary>Sends a held level once its interval is up.</summary>
    public void Pump()
    {
        double now = clock();
        if (_pending is { } p && now - _at >= Interval) Send(p.Weak, p.Strong, now);
    }

    private void Send(float weak, float strong, double now)
    {
        _pending = null;
        _sent = (weak, strong);
        _at = now;
        inner.Rumble(weak, strong);
    }
}

/// <summary>
/// Decides whether a long frame is the pad's fault: one far longer than its own work explains,
/// right after a rumble call and with force feedback in play, is a warning; a second within
/// <see cref="Window"/> seconds trips the guard for the session.
/// </summary>
public sealed class RumbleStallGuard
{
    public enum Verdict { None, Warned, Tripped }

    /// <summary>Seconds within which a second stall trips the guard.</summary>
    public const double Window = 10;

    private double? _warnedAt;

    public bool Tripped { get; private set; }

    public void Reset()
    {
        Tripped = false;
        _warnedAt = null;
    }

    /// <param name="now">Seconds.</param>
    /// <param name="ms">The frame's length.</param>
    /// <param name="explainedMs">How much of it the frame's own work explains.</param>
    /// <param name="sentSince">A rumble call went out during the frame.</param>
    /// <param name="inPlay">Force feedback was in play across the frame.</param>
    public Verdict Frame(double now, double ms, double explainedMs, bool sentSince, bool inPlay)
    {
        // Far longer than its work: more than half of the frame is unexplained.
        if (Tripped || !sentSince || !inPlay || ms - explainedMs < ms / 2) return Verdict.None;
        if (_warnedAt is { } at && now - at <= Window)
        {
            Tripped = true;
            return Verdict.Tripped;
        }
        _warnedAt = now;
        return Verdict.Warned;
    }
}
