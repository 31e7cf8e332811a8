namespace I76.Net;

/// <summary>
///     Snapshots too big for one packet go out as <see cref="MsgType.SnapshotPart" />s,
///     in order, so the receiver can stitch and deserialize the whole.
/// </summary>
public static class SnapshotParts
{
    /// <summary>The wire bytes <see cref="Split" /> spends out of <c>max</c> on each piece's header.</summary>
    public const int Header = 7;

    /// <param name="tick">Which snapshot the pieces belong to.</param>
    /// <param name="whole">One snapshot's wire bytes.</param>
    /// <param name="max">
    ///     The largest packet allowed; each piece including its header stays within it.
    /// </param>
    public static IEnumerable<byte[]> Split(uint tick, ReadOnlyMemory<byte> whole, int max)
    {
        var chunk = max - Header;
        // This is ceiling division: for example, 3000 bytes with max 1207 gives a chunk of 1200
        // and three pieces of 1200, 1200 and 600. An empty snapshot gives zero pieces.
        var count = (whole.Length + chunk - 1) / chunk;
        // The piece index and count each travel in one byte.
        if (count > 255)
            throw new InvalidOperationException($"a snapshot of {whole.Length} bytes is too big");
        for (var i = 0; i < count; i++)
        {
            var slice = whole.Slice(i * chunk, Math.Min(chunk, whole.Length - i * chunk));
            var w = new NetWriter(Header + slice.Length);
            w.U8((byte)MsgType.SnapshotPart);
            w.U32(tick);
            w.U8((byte)i);
            w.U8((byte)count);
            w.Bytes(slice.Span);
            yield return w.ToArray();
        }
    }
}

/// <summary>Client side: feed it parts, get whole snapshots back.</summary>
public sealed class SnapshotAssembler
{
    // Keyed by tick; sorted so the oldest can be dropped first.
    private readonly SortedList<uint, byte[][]> _pending = new();

    /// <summary>
    ///     Returns the whole snapshot once every piece of it has arrived, else
    ///     <c>null</c>.
    /// </summary>
    public byte[]? Add(ref NetReader r)
    {
        var tick = r.U32();
        var i = r.U8();
        var n = r.U8();
        // A zero count or an out-of-range index could never complete a slot array, so it is
        // rejected before anything is stored.
        if (n == 0 || i >= n)
            throw new WireException($"snapshot piece {i} of {n}");
        if (!_pending.TryGetValue(tick, out var parts))
        {
            parts = new byte[n][];
            _pending[tick] = parts;
            while (_pending.Count > 8) _pending.RemoveAt(0);
        }

        // The first piece seen fixes the array size, and a later piece claiming a different total
        // would index the wrong array.
        if (parts.Length != n)
            throw new WireException("snapshot pieces disagree on their count");
        // Everything after the header is payload. A duplicate piece overwrites the earlier copy.
        parts[i] = r.Bytes(r.Remaining).ToArray();
        if (parts.Any(p => p is null)) return null;
        // A completed tick is removed, so late duplicates of it start a fresh, incomplete entry.
        _pending.Remove(tick);
        var whole = new List<byte>();
        foreach (var piece in parts.SelectMany(p => p!)) whole.Add(piece);
        return whole.ToArray();
    }

    /// <summary>Drops pieces a new map load has made obsolete.</summary>
    public void Clear() => _pending.Clear();
}
