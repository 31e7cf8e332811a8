using System;
using System.Collections.Generic;
using System.Linq;

namespace I76.Net;

public sealed class SnapshotDecoder
{
    /// <summary>
    /// Sorted by tick so the oldest frames can be trimmed from index 0.
    /// </summary>
    readonly SortedList<uint, SnapFrame> _frames = new();
    readonly Dictionary<int, CarState> _latest = []; // newest sample per car
    readonly Dictionary<int, uint> _removedAt = [];  // last tick each car was seen gone
    readonly int _keep;
    readonly float _tickSeconds;
    public long Misses, Deltas;

    public SnapshotDecoder(I76.Sim.Session.SimRate rate)
    { _keep = rate.TicksFor(3f); _tickSeconds = rate.TickSeconds; }

    public uint Newest { get; private set; }
    public uint Last { get; private set; }

    /// <summary>Drop every held frame and the removed-car memory. Call before a new match:
    /// its tick counter starts from zero again.</summary>
    public void Clear() { _frames.Clear(); _latest.Clear(); _removedAt.Clear(); Newest = Last = 0; }

    /// <summary>null if the frame it needs has been dropped.</summary>
    public Snapshot Read(ref NetReader r)
    {
        // The lookup returns null for a base tick no longer held, which makes the decode fail and
        // counts as a miss.
        var d = SnapshotCodec.Read(ref r, _tickSeconds,
            t => _frames.GetValueOrDefault(t));
        if (d is null) { Misses++; return null; }

        // Decoded fine, so this is the genuine article: the same bytes resent still match the
        // checks and would carry its base's (possibly wrong) contents through. A replay must
        // neither become a base nor take a slot.
        var f = d.Frame;
        // A tick already held is treated as a replay and yields null, so it neither replaces the
        // stored base nor counts as a delta.
        if (_frames.ContainsKey(f.Tick)) return null;
        _frames.Add(f.Tick, f);
        // A frame is also the base for what comes after it, so keep a few seconds.
        while (_frames.Count > 0 && _frames.Keys[0] + _keep < f.Tick) _frames.RemoveAt(0);

        // Newest only moves forward, while Last follows arrival order and can step back on a late
        // frame.
        if (f.Tick > Newest) Newest = f.Tick;
        Last = f.Tick;
        if (d.Based) Deltas++;

        // Remember when each car really went so a straggling older frame can't bring one
        // back. Entries are a few per second and never needed again; drop the old ones.
        if (_removedAt.Count > 256)
            foreach (int s in _removedAt.Where(kv => kv.Value + _keep < f.Tick).Select(kv => kv.Key).ToList())
                _removedAt.Remove(s);
        foreach (int s in d.RemovedCars) { _latest.Remove(s); _removedAt[s] = f.Tick; }

        // The newest trajectory sample of each car. A frame's own entry replaces the held one
        // only if it is newer, and a slot removed at this tick or later stays removed
        // (re-listing it would undo the removal).
        foreach (int s in d.FreshCars)
        {
            // A removal recorded at this tick or later wins over the entry, so an older frame
            // arriving late cannot re-add a car that has since gone.
            if (_removedAt.TryGetValue(s, out uint gone) && gone >= f.Tick) continue;
            // Only a strictly newer sample replaces the held one; a late frame keeps the fresher
            // state already held.
            if (!_latest.TryGetValue(s, out var c) || c.SampleTick < f.Tick)
                _latest[s] = CarState.FromRec(s, f.Cars[s]);
        }

        return View(d, s => _latest.GetValueOrDefault(s));
    }

    internal static Snapshot View(SnapshotCodec.Decoded d,
        Func<int, CarState> latest)
    {
        var f = d.Frame;
        var s = new Snapshot { Tick = f.Tick, AckedInput = d.AckedInput, Slack = d.Slack };
        if (d.HasOwn) { var or = new NetReader(f.Own); s.Own = OwnCar.Read(ref or); }
        // The slow chunk is read whenever motion is present or confirmed, and skipped when the
        // frame carries no slow bytes.
        if (d.HasMotion || d.Confirmed)
            if (f.Slow.Length > 0)
            {
                var sr = new NetReader(f.Slow);
                s.Slow = OwnMotion.SlowMotion.Read(ref sr);
            }
        if (d.HasMotion)
        {
            var mr = new NetReader(f.Motion);
            s.Motion = OwnMotion.Read(ref mr);
            s.Motion.Slow = s.Slow; // the joins a suppressed chunk implies
        }
        if (d.Confirmed) s.MotionEcho = d.Echo;
        if (d.HasFire) { var fr = new NetReader(f.Fire); s.Fire = OwnFire.Read(ref fr); }

        var fresh = new HashSet<int>(d.FreshCars);
        // Cars not refreshed in this frame show the newest held sample, falling back to this
        // frame's record. Fresh cars use the held sample only when it came from this very tick,
        // otherwise this frame's record.
        foreach (var (slot, e) in f.Cars.OrderBy(kv => kv.Key))
            s.Cars.Add(!fresh.Contains(slot) ? latest(slot) ?? CarState.FromRec(slot, e)
                : latest(slot) is { } c && c.SampleTick == f.Tick ? c
                : CarState.FromRec(slot, e));
        foreach (var (slot, r) in f.Rounds.OrderBy(kv => kv.Key))
            s.Rounds.Add(RoundState.FromRec(slot, r));
        s.Flags.AddRange(d.Flags);
        s.Flames.AddRange(d.Flames);
        s.Gates.AddRange(d.Gates);
        s.Camera = d.Camera;
        s.Personal.AddRange(d.Personal);
        return s;
    }
}
