/*
 * Tests the wire format: a snapshot encoded against an acknowledged baseline and decoded as a
 * delta, the reader's bounds checks, and round trips of numbers, strings, directions and
 * rotations. Send in the first test runs a full cycle of write, mark sent, read and ack, so each
 * snapshot has the one before as its baseline.
 */
using Xunit;
using I76.Net;
using I76.Sim.Math;

namespace I76.Tests.Net;

public class WireTests
{
    [Fact]
    public void A_snapshot_against_its_baseline_carries_moves_keeps_the_unsent_and_drops_the_gone()
    {
        var rate = I76.Sim.Session.SimRate.Default;
        var encoder = new SnapshotEncoder(rate);
        var decoder = new SnapshotDecoder(rate);
        CarState Car(int serial, double x, float vx) => new() { Serial = serial, Pos = new Double3(x, 1, 2), Vel = new(vx, 0, 0), Rot = Rows.AboutY(0.3f) };
        Snapshot Send(uint tick, params CarState[] cars)
        {
            var w = new NetWriter();
            var f = new SnapFrame();
            // The first Send has no acked baseline, so tick 10 goes out whole and only tick 12
            // counts as a delta, which the Deltas check of 1 relies on.
            var b = encoder.Baseline(tick);
            SnapshotCodec.WriteHead(w, tick, 0, 0, b, null, null, null, f);
            SnapshotCodec.WriteCars(w, tick, rate.TickSeconds, b, [.. cars.Select(c => (c.Serial, c.Rec(tick)))], null, f);
            SnapshotCodec.WriteRounds(w, tick, rate.TickSeconds, b, [], null, f);
            SnapshotCodec.WriteTail(w, []);
            encoder.Sent(f);
            // Reading starts after the first byte, which the decoder is not handed.
            var r = new NetReader(w.Span[1..]);
            var s = decoder.Read(ref r);
            // Acking each tick right away makes it the baseline for the next Send.
            encoder.Ack(s.Tick);
            return s;
        }

        Send(10, Car(3, 100, 20), Car(4, -50, 0), Car(8, 7, 0));
        var s = Send(12, Car(3, 102, 20), Car(4, -50, 0));   // 3 moved, 4 stood still, 8 left
        Assert.Equal(1, decoder.Deltas);
        // Car 8, absent from tick 12, is dropped, while car 4, unchanged, is still listed.
        Assert.Equal([3, 4], s.Cars.Select(c => c.Serial));
        Assert.Equal(102, s.Cars[0].Pos.X, 2);
        Assert.Equal(20, s.Cars[0].Vel.X, 2);
        Assert.Equal(-50, s.Cars[1].Pos.X, 2);
    }

    [Fact]
    public void Reading_past_a_message_or_a_forged_count_raises_a_wire_exception()
    {
        var w = new NetWriter();
        w.U8(1);
        w.VarU(900_000);   // a string that long is not there
        // One U8 and a three-byte VarU make four bytes: the string length runs past them, and the
        // U32 uses all four so the U8 after it runs out.
        Assert.Throws<WireException>(() => { var r = new NetReader(w.Span); r.U8(); r.Str(); });
        Assert.Throws<WireException>(() => { var r = new NetReader(w.Span); r.U32(); r.U8(); });
        // Six bytes of varint carry more bits than a 32-bit value holds.
        Assert.Throws<WireException>(() => { var r = new NetReader([0x80, 0x80, 0x80, 0x80, 0x80, 0x01]); r.VarU(); });

        var accept = new JoinAccept(0, 1, "a.msn", 0, "car.vcf", false, 0, 0, 0, [], [], MapHash: new byte[16]);
        var aw = new NetWriter();
        accept.Write(aw);
        Assert.Throws<WireException>(() => { var r = new NetReader(aw.Span[1..]); JoinAccept.Read(ref r); });
    }

    [Fact]
    public void Numbers_and_rotations_keep_their_value_on_the_wire()
    {
        var w = new NetWriter();
        // -70000 exercises the signed varint, uint.MaxValue the longest unsigned one and Zoë a
        // non-ASCII string; (0,3,4) has length 5, so the direction reads back with Z 0.8.
        w.VarI(-70000); w.VarU(uint.MaxValue); w.Half(1.5f); w.Str("Zoë"); w.Dir(new(0, 3, 4));
        var rot = Rows.Euler(0.4f, 2.5f, -0.2f);
        w.Rot(rot);
        var r = new NetReader(w.Span);
        Assert.Equal(-70000, r.VarI());
        Assert.Equal(uint.MaxValue, r.VarU());
        Assert.Equal(1.5f, r.Half());
        Assert.Equal("Zoë", r.Str());
        Assert.Equal(0.8f, r.Dir().Z, 3);
        var back = r.Rot();
        // Remaining 0 shows every value was read back with the width it was written.
        Assert.Equal(0, r.Remaining);
        // The rotation is compared by its forward and up axes within 0.001, allowing for what
        // packing loses.
        Assert.True(System.Numerics.Vector3.Distance(rot.Forward, back.Forward) < 1e-3f);
        Assert.True(System.Numerics.Vector3.Distance(rot.Up, back.Up) < 1e-3f);
    }
}
