namespace I76.Net;

using I76.Sim.Math;
using System.Numerics;

/// <summary>
/// CarState samples → a drawn pose. The clock sits behind the render tick
/// by the gap demand (the upper quartile of recent sample gaps, clamped to
/// 1..16 ticks), and it moves toward that lag at a limited rate. Between
/// two samples of one generation the pose is interpolated; past the newest
/// sample it is extrapolated along the velocity for a bounded time and
/// then held.
///
/// When new samples change what the previous frame would have drawn, the
/// difference is carried as an offset that decays away, or dropped when it
/// grows beyond SnapMetres. With a present pose the draw is blended toward
/// the track's pose at the present tick, fully within NearMetres of the
/// present position and not at all beyond FarMetres.
/// </summary>
public sealed class CarTrack
{
    public const double ExtrapolateSeconds = 0.25;
    public const double SmoothSeconds = 0.1;
    public const double SnapMetres = 8;
    public const double NearMetres = 15;
    public const double FarMetres = 40;
    public const double LeadSeconds = 0.5;

    private const int MaxSamples = 40;
    private const int GapWindow = 12;

    public List<CarState> Samples { get; } = new();
    // The gap demand in ticks: the upper quartile of recent sample gaps,
    // clamped to 1..16.
    public int Interval { get; private set; } = 1;

    private readonly Queue<int> _gaps = new();
    private double _lastT = double.NaN;
    private double _lastPresent;
    private double _lastLead;
    private Double3 _lastRaw;
    private int _lastVersion;
    private int _lastGen = -1;

    public readonly record struct Present(double Tick, Double3 Own);

    // How far the clock sits behind the render tick.
    public double Extra { get; private set; }
    public Vector3 Offset { get; private set; }
    public int Version { get; private set; }
    public int Extrapolated { get; private set; }
    public double Lead { get; private set; }
    // The two samples around the drawn frame.
    public CarState? A { get; private set; }
    public CarState? B { get; private set; }

    public void Add(CarState s)
    {
        // Samples may arrive out of order: insert sorted and ignore repeats.
        uint t = s.SampleTick;
        int i = Samples.Count;
        while (i > 0 && Samples[i - 1].SampleTick > t) i--;
        if (i > 0 && Samples[i - 1].SampleTick == t) return;
        // Only samples appended at the head feed the gap demand.
        if (i == Samples.Count && i > 0)
        {
            // Gaps are capped at 1000 ticks so a long silence cannot overflow the int cast; the
            // clamp to 16 follows anyway.
            _gaps.Enqueue((int)Math.Min(t - Samples[i - 1].SampleTick, 1000));
            while (_gaps.Count > GapWindow) _gaps.Dequeue();
            var sorted = _gaps.OrderBy(g => g).ToArray();
            // Index (n-1)*3/4 picks the upper quartile: with 12 gaps sorted, index 8.
            Interval = Math.Clamp(sorted[(sorted.Length - 1) * 3 / 4], 1, 16);
        }
        Samples.Insert(i, s);
        while (Samples.Count > MaxSamples) Samples.RemoveAt(0);
        Version++;
    }

    // One frame: `renderTick` is the caller's simulation clock; `dt` is the
    // frame delta in the same tick units, pacing the lag and offset decay.
    public (Rows Rot, Double3 Pos)? Step(double renderTick, double dt,
        float tickSeconds, Present? present = null)
    {
        if (Samples.Count == 0) return null;
        // The lag moves by at most SmoothSeconds of a tick per tick of frame time: with dt equal
        // to one tick, 0.1 tick per frame.
        double settle = dt * SmoothSeconds;
        // Interval 1 means no lag; a 4-tick gap demand settles Extra at 3.
        Extra += Math.Clamp(Interval - 1 - Extra, -settle, settle);
        double t = renderTick - Extra;
        while (Samples.Count > 2 && Samples[1].SampleTick <= t - 1) Samples.RemoveAt(0);
        // New samples move the pose the previous frame would have drawn:
        // carry that difference as an offset, or drop it when the total
        // grows beyond SnapMetres.
        if (Version != _lastVersion && !double.IsNaN(_lastT))
        {
            // Redraws the previous frame's time with the new samples; the old raw pose minus this
            // is the jump they caused.
            var prev = Drawn(_lastT, _lastPresent, _lastLead, tickSeconds).Pos;
            var c = new Vector3(
                (float)(_lastRaw.X - prev.X),
                (float)(_lastRaw.Y - prev.Y),
                (float)(_lastRaw.Z - prev.Z));
            var total = Offset + c;
            // On a snap the whole offset is dropped, not just the new part.
            Offset = total.Length() > SnapMetres ? Vector3.Zero : Offset + c;
        }
        double c2 = t;
        double lead = 0;
        if (present is { } pr)
        {
            Raw(t, tickSeconds, ExtrapolateSeconds, out var a, out var b);
            // Only while the clock already sits in the newest generation.
            bool stalled = (b ?? a)!.Generation == Samples[^1].Generation;
            if (stalled)
            {
                c2 = pr.Tick;
                // Distance is taken from the present-tick pose, extrapolated up to LeadSeconds.
                var p = Raw(c2, tickSeconds, LeadSeconds, out _, out _).Pos;
                double d = Math.Sqrt(Math.Pow(p.X - pr.Own.X, 2)
                    + Math.Pow(p.Y - pr.Own.Y, 2)
                    + Math.Pow(p.Z - pr.Own.Z, 2));
                // Beyond FarMetres f is 0; within NearMetres it is 1; at 27.5 m it is 0.5.
                double f = Math.Clamp((FarMetres - d) / (FarMetres - NearMetres), 0, 1);
                // Smoothstep eases the blend weight so it has zero slope at both ends.
                lead = f * f * (3 - 2 * f);
            }
        }
        Lead = lead;
        var (rot, pos, extrapolated) = Drawn(t, c2, lead, tickSeconds);
        if (extrapolated) Extrapolated++;
        // A change of generation has no continuing pose to bridge from:
        // drop the offset this frame.
        int gen = (B ?? A)!.Generation;
        // Runs after Drawn so the generation is that of the samples this frame uses.
        if (gen != _lastGen) Offset = Vector3.Zero;
        _lastGen = gen;
        // Decay uses dt in the same units as SmoothSeconds, so frame rate does not change the fade
        // per unit of dt.
        Offset *= (float)Math.Exp(-dt * tickSeconds / SmoothSeconds);
        // Very small offsets are zeroed so they stop decaying forever.
        if (Offset.LengthSquared() < 1e-8f) Offset = Vector3.Zero;
        _lastT = t;
        _lastPresent = c2;
        _lastLead = lead;
        // Stores the pose before the offset, which the next version change compares against.
        _lastRaw = pos;
        _lastVersion = Version;
        return (rot, new Double3(
            pos.X + Offset.X, pos.Y + Offset.Y, pos.Z + Offset.Z));
    }

    private (Rows Rot, Double3 Pos, bool Extrapolated) Drawn(
        double t, double presentTick, double lead, float tickSeconds)
    {
        var (front, pos, extrapolated) = Raw(t, tickSeconds, ExtrapolateSeconds,
            out var ca, out var cb);
        // A and B always reflect the clock time t, never the present tick.
        A = ca;
        B = cb;
        if (lead <= 0) return (front, pos, extrapolated);
        // Blend toward the track's pose at the present tick by `lead`.
        var (target, targetPos, _) = Raw(presentTick, tickSeconds, LeadSeconds, out _, out _);
        var rot = Wire.ToRows(Quaternion.Slerp(
            Wire.ToQuat(front), Wire.ToQuat(target), (float)lead));
        var blended = new Double3(
            pos.X + (targetPos.X - pos.X) * lead,
            pos.Y + (targetPos.Y - pos.Y) * lead,
            pos.Z + (targetPos.Z - pos.Z) * lead);
        return (rot, blended, extrapolated);
    }

    // The pose at tick `t`: interpolated between two samples of one
    // generation, or extended from the newest sample for at most
    // `aheadSeconds` and then held.
    private (Rows Rot, Double3 Pos, bool Extrapolated) Raw(
        double t, float tickSeconds, double aheadSeconds,
        out CarState? a, out CarState? b)
    {
        a = null; b = null;
        foreach (var s in Samples)
        {
            if (s.SampleTick <= t) a = s;
            else { b = s; break; }
        }
        // Only b exists when t is before every sample: the earliest sample is held, not
        // extrapolated back.
        if (a == null) return (b!.Rot, b.Pos, false);
        if (b == null || b.Generation != a.Generation)
        {
            // Across a generation change the later sample is drawn as is.
            if (b != null) return (b.Rot, b.Pos, false);
            // Extrapolation stops after aheadSeconds: with 0.25 s and 0.05 s ticks, at most 5
            // ticks past the newest sample.
            double dt = Math.Min(t - a.SampleTick, aheadSeconds / tickSeconds) * tickSeconds;
            // Rotation is never extrapolated, only position.
            return dt <= 1e-9
                ? (a.Rot, a.Pos, false)
                : (a.Rot, new Double3(
                    a.Pos.X + a.Vel.X * dt,
                    a.Pos.Y + a.Vel.Y * dt,
                    a.Pos.Z + a.Vel.Z * dt), true);
        }
        // b.SampleTick exceeds a.SampleTick because samples are unique and sorted, so the divisor
        // is never zero.
        double f = (t - a.SampleTick) / (b.SampleTick - a.SampleTick);
        return (Wire.ToRows(Quaternion.Slerp(
                    Wire.ToQuat(a.Rot), Wire.ToQuat(b.Rot), (float)f)),
                new Double3(
                    a.Pos.X + (b.Pos.X - a.Pos.X) * f,
                    a.Pos.Y + (b.Pos.Y - a.Pos.Y) * f,
                    a.Pos.Z + (b.Pos.Z - a.Pos.Z) * f), false);
    }
}
