using System.Collections.Generic;
using System.Linq;
using I76.Sim.Session;

namespace I76.Net;

/// <summary>
/// What a snapshot is kept against: the last one the client acknowledged.
/// </summary>
public sealed class SnapshotEncoder
{
    private readonly Dictionary<uint, SnapFrame> _sent = new();
    private readonly int _keep;

    /// <summary>
    /// About 1.6 s of sent frames are held as possible bases.
    /// </summary>
    public SnapshotEncoder(SimRate rate) => _keep = rate.TicksFor(1.6f);
    public long Full, Deltas;

    public uint Acked { get; private set; }

    /// <summary>The client applied this delta. Only then is it a base again.</summary>
    public void Ack(uint tick)
    {
        // Only forward moves, and only to a tick still held, so a late or unknown ack cannot
        // rewind the base.
        if (tick > Acked && _sent.ContainsKey(tick)) Acked = tick;
    }

    /// <returns>The base, or <c>null</c> if none is held.</returns>
    public SnapFrame? Baseline(uint tick)
    {
        // No ack yet, or an ack older than the window, means sending without a base.
        if (Acked == 0 || tick <= Acked || tick - Acked > _keep) return null;
        return _sent.GetValueOrDefault(Acked);
    }

    public void Sent(SnapFrame f)
    {
        _sent[f.Tick] = f;
        // Pruning runs only once the map outgrows the window by a few, not on every send.
        if (_sent.Count <= _keep + 4) return;
        foreach (var t in _sent.Keys.Where(t => t + _keep < f.Tick).ToList()) _sent.Remove(t);
    }
}
