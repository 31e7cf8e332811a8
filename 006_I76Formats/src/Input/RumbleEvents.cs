namespace I76.Formats.Input;

/// <summary>What one frame of a car's state promises a pad's motors.</summary>
public sealed class RumbleEvents
{
    public readonly List<WeaponShot> Shots = [];
    public bool EngineOn, Cranking, Nitro, Handbrake;
    public int Gear;
    public float Rpm;

    /// <summary>
    /// Reuse a single instance each frame; Shots must be emptied or last frame's shots would pulse
    /// again.
    /// </summary>
    public void Clear()
    {
        Shots.Clear();
        EngineOn = Cranking = Nitro = Handbrake = false;
        Gear = 0;
        Rpm = 0;
    }
}

/// <summary>Extra pad effects: gear clicks, firing by weapon class, the
/// nitro punch, handbrake thuds, cranking, and an engine growl that follows
/// the rpm.</summary>
public sealed class EnhancedRumble
{
    /// <summary>A baked bump: weak and strong motor levels and how long it
    /// lasts.</summary>
    public readonly record struct Pulse(float Weak, float Strong, float Seconds);

    public static readonly Pulse NitroKick = new(0.4f, 1f, 0.35f);
    public static readonly Pulse HandbrakeThud = new(0.3f, 0.6f, 0.08f);
    public static readonly Pulse GearClick = new(0.5f, 0f, 0.05f);
    public static readonly Pulse Crank = new(0.2f, 0.6f, 0.15f);

    /// <summary>What a shot feels like by weapon class. Null: the class has
    /// no pulse.</summary>
    public static Pulse? ShotPulse(uint weaponClass) => weaponClass switch
    {
        1 => new Pulse(0.35f, 0f, 0.06f),
        2 => new Pulse(0.2f, 0.7f, 0.12f),
        3 => new Pulse(0.1f, 0.8f, 0.15f),
        4 => new Pulse(0.3f, 0.5f, 0.18f),
        5 => new Pulse(0.4f, 0f, 0.10f),
        6 => new Pulse(0.20f, 0.35f, 0.08f),
        _ => null,
    };

    /// <summary>Engine growl on the weak motor: rises quadratically from
    /// 1200 to 4500 rpm, up to 0.2.</summary>
    public static float Growl(float rpm) =>
        0.2f * Math.Clamp((rpm - 1200f) / 3300f, 0f, 1f) * Math.Clamp((rpm - 1200f) / 3300f, 0f, 1f);

    readonly List<(Pulse p, float left)> _live = [];
    bool _nitro, _hand, _cranking, _seen;
    int _gear;

    /// <summary>This frame's extra motor levels.</summary>
    public (float weak, float strong) Level { get; private set; }

    /// <summary>A new sense begins silent: edges are state change, and a
    /// stale remembered state would fire on the first frame — a click on
    /// entering a cockpit already in gear.</summary>
    public void Reset() { _seen = false; _live.Clear(); Level = (0, 0); }

    /// <summary>One frame. <paramref name="dt"/> advances live pulses, so a
    /// held flag is a single bump, not a stream of re-rumbles.</summary>
    public (float weak, float strong) Step(RumbleEvents e, double dt)
    {
        // Walk backwards so RemoveAt does not shift entries not yet visited.
        for (int i = _live.Count - 1; i >= 0; i--)
        {
            var (p, left) = _live[i];
            left -= (float)dt;
            if (left <= 0) _live.RemoveAt(i);
            else _live[i] = (p, left);
        }
        // The first frame after Reset only records state, so a car already in gear or on nitro
        // does not bump.
        if (_seen)
        {
            if (e.Nitro && !_nitro) Add(NitroKick);
            if (e.Handbrake && !_hand) Add(HandbrakeThud);
            if (e.Cranking && !_cranking) Add(Crank);
            // A gear change with the engine off gives no click, but the new gear is still stored
            // below.
            if (e.Gear != _gear && e.EngineOn) Add(GearClick);
        }
        _seen = true;
        _nitro = e.Nitro; _hand = e.Handbrake; _cranking = e.Cranking; _gear = e.Gear;
        // Shots are not edges: every shot in the list adds a pulse, even on the first frame.
        foreach (var s in e.Shots)
            if (ShotPulse(s.Class) is { } p) Add(p);

        // Fade out over the last half of each pulse, so a pulse does not
        // stop abruptly at its full strength.
        float weak = e.EngineOn ? Growl(e.Rpm) : 0f, strong = 0f;
        foreach (var (p, left) in _live)
        {
            // A 0.35 s pulse stays full until 0.175 s remain; with 0.1 s left it runs at
            // 0.1·2/0.35 ≈ 0.57.
            float fade = left >= p.Seconds / 2 ? 1f : left * 2 / p.Seconds;
            // Levels take the maximum, not the sum, so overlapping pulses never go over the
            // strongest one.
            weak = Math.Max(weak, p.Weak * fade);
            strong = Math.Max(strong, p.Strong * fade);
        }
        return Level = (weak, strong);
    }

    void Add(Pulse p) => _live.Add((p, p.Seconds));
}

/// <summary>Sums the base rumble with the enhanced motors, scales the sum
/// by the strength and passes it on, stopping the inner sink once both
/// levels fall silent.</summary>
public sealed class RumbleMix(IRumbleSink inner) : IRumbleSink
{
    float _bw, _bs, _ew, _es;
    bool _on;

    /// <summary>The player's overall amount.</summary>
    public float Strength { get; set; } = 1;

    public void Rumble(float weak, float strong) { _bw = weak; _bs = strong; Send(); }
    public void Stop() { _bw = _bs = 0; Send(); }

    /// <summary>This frame's enhanced motors. Skipped when both the new and
    /// the current extra levels are zero.</summary>
    public void SetExtra(float weak, float strong)
    {
        // Zero over zero is skipped, so an idle frame does not call Send; the first zero after a
        // non-zero level still goes through.
        if (weak <= 0 && strong <= 0 && _ew <= 0 && _es <= 0) return;
        _ew = weak; _es = strong; Send();
    }

    void Send()
    {
        // Base and extra are added before Strength, then capped at 1: 0.6 + 0.3 at 1.5 gives 1.
        float w = Math.Min(1f, (_bw + _ew) * Strength);
        float s = Math.Min(1f, (_bs + _es) * Strength);
        // Below 0.001 counts as silent; Stop goes to the inner sink only once, on the change from
        // on.
        if (w <= 0.001f && s <= 0.001f)
        {
            if (_on) { _on = false; inner.Stop(); }
            return;
        }
        _on = true;
        inner.Rumble(w, s);
    }
}

/// <summary>One force-feedback effect: a waveform played over a duration,
/// read back as a rumble level.</summary>
public sealed record FrcEffect(string Name,
    int Waveform, int DirectionDegrees, int DurationMs,
    int GainPercent, int MagnitudePercent, int Cycles,
    int HighPercent, int LowPercent, int MaxLevel, int MinLevel, int[] Samples)
{
    /// <summary>
    /// These codes are what Waveform is matched against; any value not matched in Wave plays as
    /// constant.
    /// </summary>
    public const int Constant = 101, Sine = 102, Cosine = 103, SquareLow = 104,
        SquareHigh = 105, RampUp = 106, RampDown = 107, SawtoothUp = 108,
        SawtoothDown = 111, UserDefined = 201;

    public bool Custom => Waveform == UserDefined;

    /// <summary>The cycle rate; past 25 Hz the pattern stops being felt, so
    /// it is integrated rather than sampled at one instant.</summary>
    public double Hz => !Custom && DurationMs > 0 ? Cycles * 1000.0 / DurationMs : 0;

    /// <summary>
    /// Phase is the position within one cycle, in [0, 1); every wave returns a value from -1 to 1.
    /// </summary>
    double Wave(double phase)
    {
        // High/low duty for the square waves; 50/50 when neither is set.
        double duty = (HighPercent + LowPercent) > 0
            ? (double)HighPercent / (HighPercent + LowPercent) : 0.5;
        return Waveform switch
        {
            Sine => Math.Sin(2 * Math.PI * phase),
            Cosine => Math.Cos(2 * Math.PI * phase),
            SquareHigh => phase < duty ? 1 : -1,
            SquareLow => phase < duty ? -1 : 1,
            RampDown or SawtoothDown => 1 - 2 * phase,
            RampUp or SawtoothUp => 2 * phase - 1,
            _ => 1,   // Constant
        };
    }

    /// <summary>
    /// Maps -1..1 onto MinLevel..MaxLevel and takes the absolute value, so a range that drops below
    /// zero still feels positive.
    /// </summary>
    double Value(double phase) =>
        Math.Abs(MinLevel + (MaxLevel - MinLevel) * (Wave(phase) + 1) / 2) / 100;

    /// <summary>Strength at a time in ms: the wave scaled by magnitude and
    /// gain, each clamped to 0–100%; zero outside the duration.</summary>
    public double Level(double ms)
    {
        // DurationMs of zero or less also avoids the division below.
        if (ms < 0 || ms >= DurationMs || DurationMs <= 0) return 0;
        double norm = Math.Clamp(MagnitudePercent, 0, 100) / 100.0
            * Math.Clamp(GainPercent, 0, 100) / 100.0;
        if (Custom)
        {
            // An empty sample list is silent rather than an index error.
            if (Samples.Length == 0) return 0;
            // The samples span the whole duration; their sign is dropped
            return Math.Clamp(Math.Abs(Samples[
                Math.Min((int)(ms / DurationMs * Samples.Length), Samples.Length - 1)]) / 100.0, 0, 1) * norm;
        }
        // Cycles below 1 count as one cycle; at is the count of cycles elapsed, and its fraction
        // is the phase.
        double cycles = Math.Max(Cycles, 1), at = ms / DurationMs * cycles;
        // too fast to feel: average one whole cycle instead
        if (Hz > 25)
        {
            // Midpoints of 32 equal steps: the time asked for is ignored and one whole cycle is
            // averaged.
            int steps = 32; double sum = 0;
            for (int i = 0; i < steps; i++) sum += Value((i + 0.5) / steps);
            return Math.Clamp(sum / steps, 0, 1) * norm;
        }
        return Math.Clamp(Value(at - Math.Floor(at)), 0, 1) * norm;
    }
}
