using I76.Sim.Session;

namespace I76.Net;

/// <summary>
///     One packet of driver input for a tick, with an optional snapshot
///     acknowledgement and motion hashes riding along.
/// </summary>
public sealed record InputMessage(
    uint Tick,
    IReadOnlyList<CarInput> Inputs,
    uint SnapshotAck = 0)
{
    /// <summary>The most motion hashes one packet carries.</summary>
    public const int MaxHashes = 8;

    /// <summary>Motion hashes riding along, newest first: the first is <see cref="HashTick" />'s.</summary>
    public IReadOnlyList<uint> Hashes { get; init; } = Array.Empty<uint>();

    /// <summary>
    ///     Tick the hashes are anchored to, sent as a gap back from <see cref="Tick" />.
    /// </summary>
    public uint HashTick { get; init; }

    /// <summary>
    ///     Flag carried in the top bit of the hash count.
    /// </summary>
    public bool NeedExact { get; init; }

    public void Write(NetWriter w)
    {
        w.U8((byte)MsgType.Input);
        w.U32(Tick);
        // The count is a single byte, and the reader rejects more than 32, so longer input lists
        // do not survive a round trip.
        w.U8((byte)Inputs.Count);
        // Each input is a fixed 12-byte record, so one stack buffer is reused for every input in
        // the loop.
        Span<byte> one = stackalloc byte[12];
        foreach (var input in Inputs)
        {
            input.Write(one);
            w.Bytes(one);
        }

        w.U32(SnapshotAck);

        // The hash count always goes out, with the flag in its top bit; with no
        // hashes the section ends there.
        var nHashes = Math.Min(Hashes.Count, MaxHashes);
        // Only the low seven bits hold the count; capping at MaxHashes keeps it well clear of the
        // flag bit.
        w.U8((byte)(nHashes | (NeedExact ? 0x80 : 0)));
        if (nHashes == 0)
            return;

        // The anchor tick, as a gap back from the packet's tick.
        w.VarU(Tick - Math.Min(HashTick, Tick));
        // Only the first nHashes entries go out, so when the list exceeds MaxHashes, the oldest
        // hashes are dropped.
        for (var i = 0; i < nHashes; i++)
            w.U32(Hashes[i]);
    }

    public static InputMessage Read(ref NetReader r)
    {
        var tick = r.U32();

        var n = r.U8();
        if (n > 32)
            throw new WireException($"{n} inputs in one message");
        var inputs = new CarInput[n];
        for (var i = 0; i < n; i++)
            inputs[i] = CarInput.Read(r.Bytes(12));

        // The acknowledgement rides last, as a tail: packets without it
        // simply carry nothing here, and the ack reads as 0.
        var ack = r.Remaining >= 4 ? r.U32() : 0u;
        if (r.Remaining == 0)
            return new InputMessage(tick, inputs, ack);

        // The motion-hash tail, same reading: a packet without one just stops here.
        var head = r.U8();
        // The top bit is the NeedExact flag, so it is masked off before the count is checked.
        var nh = head & 0x7f;
        if (nh > MaxHashes)
            throw new WireException($"{nh} motion hashes");
        uint hashTick = 0;
        var hashes = new uint[nh];
        if (nh > 0)
        {
            var back = r.VarU();
            // A gap larger than the tick would wrap below zero when subtracted, so it is refused.
            if (back > tick)
                throw new WireException("motion hashes before the first tick");
            hashTick = tick - back;
            for (var i = 0; i < nh; i++)
                hashes[i] = r.U32();
        }

        return new InputMessage(tick, inputs, ack)
        {
            Hashes = hashes,
            HashTick = hashTick,
            NeedExact = (head & 0x80) != 0
        };
    }
}
