namespace I76.Game.Ui;

using System.Collections.Generic;
using System.Linq;

/// A rolling trace of one value over time, with the range it is drawn between.
///
/// Held as a ring rather than a list so recording never allocates.
public sealed class SignalTrace
{
    public string Name { get; }
    public float Min { get; }
    public float Max { get; }

    /// <summary>
    /// Each sample keeps its time with its value, so Since can select by time whatever rate Add was
    /// called at.
    /// </summary>
    readonly (double T, float V)[] _ring;
    int _head, _count;

    public SignalTrace(string name, float min, float max, int capacity = 512)
    {
        Name = name;
        Min = min;
        Max = max;
        // Capacity must be at least 1: a zero-length ring makes the modulo in Add divide by zero.
        _ring = new (double, float)[capacity];
    }

    /// The newest value, for the readout beside the window.
    public float Last => _count == 0 ? 0f : _ring[(_head - 1 + _ring.Length) % _ring.Length].V;
    public double LastTime => _count == 0 ? double.NegativeInfinity : _ring[(_head - 1 + _ring.Length) % _ring.Length].T;
    public int Count => _count;

    public void Add(double t, float v)
    {
        _ring[_head] = (t, v);
        // Once full, _head also marks the oldest sample, which the next Add overwrites.
        _head = (_head + 1) % _ring.Length;
        if (_count < _ring.Length) _count++;
    }

    public void Clear()
    {
        _head = 0;
        // Clear only resets the indices; old samples stay in the array but are never read because
        // Count bounds every read.
        _count = 0;
    }

    /// The values at or after `from`, oldest first.
    public IEnumerable<(double T, float V)> Since(double from)
    {
        for (int i = 0; i < _count; i++)
        {
            (double T, float V) s = _ring[(_head - _count + i + _ring.Length) % _ring.Length];
            if (s.T >= from) yield return s;
        }
    }

    /// The largest |value| since `from`, for the readout; 0 when there is none.
    public float Peak(double from) =>
        Since(from).Select(s => System.MathF.Abs(s.V)).DefaultIfEmpty(0f).Max();
}

public static class DevSignals
{
    public static bool Watching { get; set; }
    public static string TelemetryTargets { get; set; }
    /// <summary>
    /// In seconds, the span of trace drawn and read for peaks.
    /// </summary>
    public const double Window = 3.0;

    public static readonly SignalTrace PadLow = new("pad low (strong)", 0f, 1f);
    public static readonly SignalTrace PadHigh = new("pad high (weak)", 0f, 1f);
    public static readonly SignalTrace TelRate = new("telemetry rate", 0f, 120f);
    public static readonly SignalTrace TelPitch = new("pitch", -0.5f, 0.5f);
    public static readonly SignalTrace TelRoll = new("roll", -0.5f, 0.5f);
    public static readonly SignalTrace TelSurge = new("surge", -20f, 20f);
    public static readonly SignalTrace TelSway = new("sway", -20f, 20f);
    public static readonly SignalTrace TelHeave = new("heave", -20f, 20f);

    /// In the order the rows are drawn.
    public static readonly SignalTrace[] All = { PadLow, PadHigh, TelRate, TelPitch, TelRoll, TelSurge, TelSway, TelHeave };

    static readonly Queue<double> Packets = new();
    static float _weak, _strong, _pitch, _roll, _surge, _sway, _heave;

    /// The two latest vibration values, which are sampled rather than recomputed so the
    /// trace is what the motor was given.
    public static void Pad(float weak, float strong)
    {
        _weak = weak;
        _strong = strong;
    }

    /// One decoded packet. Counted at arrival; the rate is then derived by counting the
    /// packets of the last second.
    public static void Telemetry(double now, float pitch, float roll, float surge, float sway, float heave)
    {
        Packets.Enqueue(now);
        _pitch = pitch;
        _roll = roll;
        _surge = surge;
        _sway = sway;
        _heave = heave;
    }

    public static void Sample(double now)
    {
        while (Packets.Count > 0 && Packets.Peek() < now - 1.0) Packets.Dequeue();
        // Strong drives the low trace and weak the high one, matching the trace names.
        PadLow.Add(now, _strong);
        PadHigh.Add(now, _weak);
        // Every trace gets one sample per Sample call at the same time, whether or not a packet
        // came, so the rows line up.
        TelRate.Add(now, Packets.Count);
        TelPitch.Add(now, _pitch);
        TelRoll.Add(now, _roll);
        TelSurge.Add(now, _surge);
        TelSway.Add(now, _sway);
        TelHeave.Add(now, _heave);
    }

    /// Empties every trace, the packet count and the latest values.
    public static void Reset()
    {
        foreach (SignalTrace t in All) t.Clear();
        Packets.Clear();
        _pitch = _roll = _surge = _sway = _heave = _strong = _weak = 0f;
    }
}
