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

/// <summary>
/// The install's force-feedback effects, read from its force folder's <c>.frc</c> files the first
/// time each is asked for. A file that is missing or unreadable has no effects.
/// </summary>
public sealed class FrcLibrary
{
    private readonly Func<string, byte[]> _read;
    private readonly Dictionary<string, List<FrcEffect>> _files = new(StringComparer.OrdinalIgnoreCase);

    private FrcLibrary(Func<string, byte[]> read) => _read = read;

    public static FrcLibrary Load(Func<string, byte[]> read) => new(read);

    /// <summary>The effects of one file, by its name without extension.</summary>
    public IReadOnlyList<FrcEffect> File(string name)
    {
        if (!_files.TryGetValue(name, out var list))
        {
            var bytes = _read(name);
            _files[name] = list = bytes == null ? [] : FrcFile.Parse(bytes);
        }
        return list;
    }

    /// <summary>The file's first effect, or null.</summary>
    public FrcEffect Effect(string name) => File(name) is { Count: > 0 } list ? list[0] : null;
}

/// <summary>
/// Plays force effects on the pad's two motors: each running effect's level at its time, the
/// fast ones (past 25 Hz, a buzz) on the weak motor and the slow ones on the strong, the
/// strongest of each winning. Looping effects run until stopped.
/// </summary>
public sealed class RumbleEngine(IRumbleSink sink)
{
    private sealed class Playing
    {
        public required FrcEffect Effect;
        public float Gain;
        public bool Loop;
        public double Ms;
    }

    private readonly Dictionary<string, Playing> _loops = new();
    private readonly List<Playing> _shots = new();
    private bool _on;

    /// <summary>Plays an effect once.</summary>
    public void Play(FrcEffect effect, float gain)
    {
        if (effect != null && gain > 0) _shots.Add(new Playing { Effect = effect, Gain = gain });
    }

    /// <summary>Keeps a looping effect running under a key at a gain; a null effect or no gain
    /// stops it.</summary>
    public void Loop(string key, FrcEffect effect, float gain)
    {
        if (effect == null || gain <= 0) { _loops.Remove(key); return; }
        if (_loops.TryGetValue(key, out var p) && p.Effect == effect) p.Gain = gain;
        else _loops[key] = new Playing { Effect = effect, Gain = gain, Loop = true };
    }

    public void StopAll()
    {
        _loops.Clear();
        _shots.Clear();
        if (_on) { _on = false; sink.Stop(); }
    }

    /// <summary>Advances every effect by <paramref name="dt"/> seconds and sends the motors' levels.</summary>
    public void Step(double dt)
    {
        float weak = 0, strong = 0;
        void Add(Playing p)
        {
            float level = (float)p.Effect.Level(p.Ms) * p.Gain;
            if (p.Effect.Hz > 25) weak = Math.Max(weak, level);
            else strong = Math.Max(strong, level);
        }
        foreach (var p in _loops.Values)
        {
            if (p.Effect.DurationMs > 0 && p.Ms >= p.Effect.DurationMs) p.Ms %= p.Effect.DurationMs;
            Add(p);
            p.Ms += dt * 1000;
        }
        for (int i = _shots.Count - 1; i >= 0; i--)
        {
            var p = _shots[i];
            if (p.Ms >= p.Effect.DurationMs) { _shots.RemoveAt(i); continue; }
            Add(p);
            p.Ms += dt * 1000;
        }
        weak = Math.Min(1f, weak);
        strong = Math.Min(1f, strong);
        if (weak <= 0.001f && strong <= 0.001f)
        {
            if (_on) { _on = false; sink.Stop(); }
            return;
        }
        _on = true;
        sink.Rumble(weak, strong);
    }
}

/// <summary>
/// What the player's car feels through the pad, from one frame's facts: the force files' effects
/// for hits, the engine, the road under the wheels, flat tyres and the guns, mixed by a
/// <see cref="RumbleEngine"/>.
/// </summary>
public sealed class ForceModel(FrcLibrary library, RumbleEngine engine)
{
    /// <summary>The force folder's files the model plays (names without extension).</summary>
    public const string Hit = "hit", Engine = "engine", Crank = "crank", Road = "road", Flat = "flat",
        Gun = "gun", Select = "select", Land = "land";

    private bool _wasAirborne;

    public void Frame(ForceFrame f, double dt)
    {
        // A hit's strength follows the damage, 100 being the full effect.
        foreach (var (_, damage) in f.Hits) engine.Play(library.Effect(Hit), Math.Clamp(damage / 100f, 0.2f, 1f));
        engine.Loop(Crank, f.Cranking ? library.Effect(Crank) : null, 1f);
        engine.Loop(Engine, f.EngineOn && !f.Cranking ? library.Effect(Engine) : null, Math.Clamp(f.Rpm / 6000f, 0.15f, 1f));
        // The road is felt on the ground only, more with speed.
        bool rolling = f.Surface > 0 && !f.Airborne;
        engine.Loop(Road, rolling ? library.Effect(Road) : null, Math.Clamp(f.Mph / 165f, 0.1f, 1f));
        int flats = (f.FlatFrontLeft ? 1 : 0) + (f.FlatFrontRight ? 1 : 0) + (f.FlatRearLeft ? 1 : 0) + (f.FlatRearRight ? 1 : 0);
        engine.Loop(Flat, rolling && flats > 0 ? library.Effect(Flat) : null, Math.Min(1f, flats * 0.35f) * Math.Clamp(f.Mph / 60f, 0f, 1f));
        if (_wasAirborne && !f.Airborne) engine.Play(library.Effect(Land), 1f);
        _wasAirborne = f.Airborne;
        foreach (var shot in f.Shots) engine.Play(library.Effect(Gun), Math.Clamp(0.3f + 0.15f * shot.Tier, 0.3f, 1f));
        if (f.Cycle || f.Link || f.Unlink) engine.Play(library.Effect(Select), 0.5f);
        engine.Step(dt);
    }

    public void StopAll() => engine.StopAll();
}
