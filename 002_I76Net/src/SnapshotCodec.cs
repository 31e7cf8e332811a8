/*
 * Encodes and decodes server snapshots as deltas against a baseline frame the client already
 * holds. The writer calls WriteHead, then WriteCars and WriteRounds, then WriteTail, each
 * appending to one NetWriter; Read consumes, in the same order, the fields that follow the type
 * byte WriteHead puts first. Each write step also fills a SnapFrame with exactly what the client
 * will rebuild, so that frame can later serve as a baseline. Plan turns entities into an EntryPlan
 * of byte ranges, which are then selected and emitted with ascending serial gaps, while EncodeBody
 * quantizes hot channels and tracks the values a receiver reconstructs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using I76.Sim.Session;

namespace I76.Net;

public static partial class SnapshotCodec
{
    /// <summary>
    /// Equal to the mask bit EncodeBody uses to flag a changed cold block for cars (6) and rounds
    /// (3).
    /// </summary>
    private const int CarCold = 6;
    private const int RoundCold = 3;

    /// <summary>
    /// Upper bound, in ticks, on how far Pred and FromShooter extrapolate from a sample; a negative
    /// gap is clamped to 0.
    /// </summary>
    private const int MaxDt = 64;

    /// <summary>
    /// The baseline b may be null for a full send; then the written tick gap is 0 and every delta
    /// runs against empty arrays.
    /// </summary>
    public static void WriteHead(
        NetWriter w, uint tick, uint acked, sbyte slack, SnapFrame b, byte[]? own,
        byte[]? motion, byte[]? slow, SnapFrame into, byte[]? fire = null,
        ushort? confirm = null)
    {
        into.Tick = tick;
        w.U8(3);
        w.U32(tick);
        w.U32(acked);
        w.I8(slack);
        // The reader finds the baseline as tick minus this gap; e.g. tick 1000 against base 994
        // writes 6.
        w.VarU(b is null ? 0u : tick - b.Tick);
        // Confirmation replaces the motion delta with a 16-bit echo, and needs both a baseline and
        // a motion to stand for.
        bool confirmed = confirm.HasValue && b is not null && motion is not null;
        // The slow block only travels alongside motion, and only when it differs from the
        // baseline's or there is no baseline.
        bool coldChanged = slow is not null && motion is not null &&
                           (b is null || !slow.AsSpan().SequenceEqual(b.Slow));
        // Flag bits: 1 own, 2 motion delta, 4 slow, 8 fire, 16 confirmed; bits 2 and 16 never
        // appear together, which Read checks.
        w.U8((byte)(
            (own is not null ? 1 : 0) |
            (motion is not null && !confirmed ? 2 : 0) |
            (coldChanged ? 4 : 0) |
            (fire is not null ? 8 : 0) |
            (confirmed ? 16 : 0)));
        // Body order here (own, confirm or motion, slow, fire) is the order Read expects.
        if (own is not null)
            XorDelta.Write(w, own, b?.Own ?? Array.Empty<byte>());
        if (confirmed)
        {
            w.U16(confirm!.Value);
        }
        else if (motion is not null)
        {
            XorDelta.Write(w, motion, b?.Motion ?? Array.Empty<byte>());
        }
        if (coldChanged) XorDelta.Write(w, slow!, b?.Slow ?? Array.Empty<byte>());
        if (fire is not null) XorDelta.Write(w, fire, b?.Fire ?? Array.Empty<byte>());
        // into records the client's view, so absent blocks become empty rather than keeping the
        // baseline's.
        into.Own = own ?? Array.Empty<byte>();
        into.Fire = fire ?? Array.Empty<byte>();
        // A confirmed motion is not sent: the frame keeps the baseline's motion.
        into.Motion = confirmed ? b!.Motion : motion ?? Array.Empty<byte>();
        // Without a slow delta the client keeps the baseline slow only when motion was sent or
        // confirmed; Read applies the same rule.
        into.Slow = coldChanged ? slow! : motion is not null ? b?.Slow ?? Array.Empty<byte>() : Array.Empty<byte>();
    }

    /// <summary>Cars, each marked and delta'd against its own last snapshot.</summary>
    public static void WriteCars(
        NetWriter w, uint tick, float tickSeconds, SnapFrame b, IReadOnlyList<(int Serial, EntityRec Rec)> cars,
        Func<int, CarSend>? send, SnapFrame into)
    {
        var plan = new EntryPlan();
        // A Skip for a serial the baseline lacks becomes Full, since the client would have nothing
        // to keep; no priority is given and nothing is essential.
        Plan(plan, tick, tickSeconds, b, cars, true, send is null ? null : s =>
            (send(s) == CarSend.Skip && b?.Cars.ContainsKey(s) != true ? CarSend.Full : send(s), 0f, false));
        SelectAll(plan);
        Emit(w, plan, into.Cars);
    }

    public static void WriteRounds(
        NetWriter w, uint tick, float tickSeconds, SnapFrame b, IReadOnlyList<(int Serial, EntityRec Rec)> rounds,
        Func<int, CarSend>? send, SnapFrame into)
    {
        var plan = new EntryPlan();
        Plan(plan, tick, tickSeconds, b, rounds, false, send is null ? null : s =>
            (send(s) == CarSend.Skip && b?.Rounds.ContainsKey(s) != true ? CarSend.Full : send(s), 0f, false));
        SelectAll(plan);
        Emit(w, plan, into.Rounds);
    }

    /// <summary>
    /// Marks each sendable entry selected; the rest stay for Emit to carry their baseline forward.
    /// </summary>
    private static void SelectAll(EntryPlan plan)
    {
        var es = plan.Entries;
        for (int i = 0; i < es.Count; i++)
            if (es[i].Sendable) { var e = es[i]; e.Selected = true; es[i] = e; }
    }

    /// <summary>
    /// Builds one entry per current entity plus removal markers, with bodies appended to plan.Bytes
    /// and located by Start and Length, all in ascending serial order. cur must be sorted by serial
    /// without duplicates, as Has and the merge with gone rely on it. A null how means Full for
    /// every entity.
    /// </summary>
    public static void Plan(EntryPlan plan, uint tick, float ts, SnapFrame? b, IReadOnlyList<(int Serial, EntityRec Rec)> cur,
        bool car,
        Func<int, (CarSend How, float Privilege, bool Essential)>? how)
    {
        plan.Clear();
        plan.Car = car;
        var bm = car ? b?.Cars : b?.Rounds;

        // Serials the client knows, that this state no longer has: one marker each, so it drops them.
        List<int>? gone = null;
        if (bm is not null)
        {
            // If every baseline serial is still present, hits equals bm.Count and no gone list is
            // built.
            int hits = 0; foreach (var (s, _) in cur) if (bm.ContainsKey(s)) hits++;
            if (hits < bm.Count)
            {
                var list = new List<int>();
                // Sorting gone lets it merge with cur in a single pass.
                foreach (var s in bm.Keys.Where(k => !Has(cur, k)).Order()) list.Add(s);
                gone = list;
            }
        }
        int gi = 0;

        // A removal marker is the single value 1: EncodeBody sets the low bit only with a nonzero
        // mask, so no real body begins with 1.
        void Gone(int serial, EntityRec prev)
        {
            int at = plan.Bytes.Length;
            plan.Bytes.VarU(1u);
            // Rec null makes Emit drop the serial from the new frame when sent; Base keeps it
            // there when the marker is not selected.
            plan.Entries.Add(new Entry { Serial = serial, Start = at, Length = plan.Bytes.Length - at, Rec = null, Base = prev, Essential = true });
        }

        foreach (var (serial, rec) in cur)
        {
            // Emits markers for missing serials below the current one; e.g. baseline {2,5,9} and
            // cur {5,7} give 2, 5, 7, then 9 after the loop.
            for (; gone is not null && gi < gone.Count && gone[gi] < serial; gi++) Gone(gone[gi], bm![gone[gi]]);
            var prev = bm?.GetValueOrDefault(serial);
            var (send, priority, essential) = how is null ? (CarSend.Full, 0f, false) : how(serial);

            // Culling an entity the client never had needs no marker.
            if (send == CarSend.Cull) { if (prev is not null) Gone(serial, prev); continue; }
            // Coarse quantization applies to cars only; rounds fall back to Full.
            if (send == CarSend.Coarse && !car) send = CarSend.Full;

            // A bodiless entry: if unselected, Emit carries the baseline record forward.
            if (send == CarSend.Skip) { plan.Entries.Add(new Entry { Serial = serial, Base = prev }); continue; }

            int start = plan.Bytes.Length;
            // Base cars are passed so a round with no baseline can start from its shooter's
            // projected state.
            var body = EncodeBody(plan.Bytes, tick, ts, prev, rec, car, send == CarSend.Coarse, b?.Cars);
            // A null body (an unchanged round) is treated like Skip; nothing was written to
            // plan.Bytes.
            if (body is null) { plan.Entries.Add(new Entry { Serial = serial, Base = prev }); continue; }
            // The stored Hot is the reconstructed q, not rec.Hot, so the next delta starts from
            // the values the client holds after coarse rounding.
            plan.Entries.Add(new Entry
            {
                Serial = serial, Start = start, Length = plan.Bytes.Length - start,
                Rec = new EntityRec(body, rec.Cold, tick), Base = prev, Priority = priority, Essential = essential,
            });
        }
        // Ascending with the rest: the ones missing beyond the highest serial sort last of all.
        for (; gone is not null && gi < gone.Count; gi++) Gone(gone[gi], bm![gone[gi]]);
    }

    /// <summary>
    /// Binary search by serial; e.g. in serials [3,8,12], 8 is found at the first midpoint.
    /// </summary>
    private static bool Has(IReadOnlyList<(int Serial, EntityRec Rec)> list, int serial)
    {
        // `cur` is in serial order.
        int lo = 0, hi = list.Count - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2, s = list[mid].Serial;
            if (s == serial) return true;
            if (s < serial) lo = mid + 1; else hi = mid - 1;
        }
        return false;
    }

    /// <summary>
    /// Writes one body: a varint of the changed-group mask shifted left with a coarse bit, the cold
    /// block first for fresh rounds, the steps of each changed group, then a changed cold block.
    /// Returns the channel values a receiver rebuilds, or null when an existing round has nothing
    /// to send.
    /// </summary>
    private static int[]? EncodeBody(NetWriter e, uint tick, float ts, EntityRec? b0, EntityRec rec, bool car, bool coarse,
        Dictionary<int, EntityRec>? baseCars)
    {
        var gs = car ? CarState.Groups : RoundState.Groups;
        int vel = car ? 6 : 3;
        // Group predicted by Pred instead of taken as a plain delta from the base values.
        int numC = car ? 0 : 1;

        int[]? from = b0 is null && !car ? FromShooter(rec.Cold, baseCars, tick, ts) : null;
        // Starting values: the baseline record, else the shooter projection for a fresh round,
        // else zeros.
        int[] qb = b0?.Hot ?? from ?? (car ? CarZero : RoundZero);
        int[] q = (int[])qb.Clone();
        Span<int> steps = stackalloc int[23]; int mask = 0;
        // The predicted group is handled after this loop, so Pred sees q with every other group
        // already updated.
        for (int g = 0; g < gs.Length; g++) if (g != numC)
        {
            // Coarse sends skip groups 4 and 5, leaving those channels at their base values and
            // their mask bits unset.
            if (coarse && (g == 5 || g == 4)) continue;
            var (at, n) = gs[g]; bool hit = false;
            for (int i = at; i < at + n; i++)
            {
                int u = coarse ? CoarseUnits[i] : 1;
                // Steps rounds the difference to whole units and Apply rebuilds q as the receiver
                // would, so rounding errors do not accumulate.
                steps[i] = Steps(rec.Hot[i] - (long)q[i], u);
                q[i] = Apply(q[i], steps[i], u, car, i);
                hit |= steps[i] != 0;
            }
            if (hit) mask |= 1 << g;
        }
        var (ng, nn) = gs[numC];
        for (int i = ng; i < ng + nn; i++)
        {
            int u = coarse ? CoarseUnits[i] : 1;
            int p = from?[i] ?? Pred(b0!, q, tick, ts, i - ng, car);
            steps[i] = Steps(rec.Hot[i] - (long)p, u);
            // Unlike Apply, predicted channels are not held to 0..32767.
            q[i] = Clamp(p + (double)steps[i] * u);
            if (steps[i] != 0) mask |= 1 << numC;
        }
        var coldE = b0?.Cold ?? Array.Empty<byte>();
        // With no baseline, any non-empty cold block sets this bit.
        if (!rec.Cold.AsSpan().SequenceEqual(coldE)) mask |= 1 << vel;
        if (!car && mask == 0 && b0 is not null) return null; // nothing to say of this round
        e.VarU((uint)((mask << 1) | (coarse && mask != 0 ? 1 : 0))); // low bit = coarse
        bool fromCold = b0 is null && !car;
        // A fresh round's cold block goes before its steps, and the later cold write is then
        // suppressed so it appears once.
        if (fromCold) XorDelta.Write(e, rec.Cold, coldE);

        for (int g = 0; g < gs.Length; g++) if ((mask & (1 << g)) != 0 && g != vel)
        {
            var (at, n) = gs[g];
            for (int i = at; i < at + n; i++) e.VarI(steps[i]);
        }
        if ((mask & (1 << vel)) != 0 && !fromCold) XorDelta.Write(e, rec.Cold, coldE);
        return q;
    }

    /// <summary>
    /// Divides by the unit, rounding halves away from zero, and saturates to int; e.g. with unit
    /// 32, 50 gives (50+16)/32 = 2, -50 gives -2, 15 gives 0.
    /// </summary>
    private static int Steps(long d, int unit) => (int)Math.Clamp(unit == 1 ? d : (d >= 0 ? (d + unit / 2) / unit : -((-d + unit / 2) / unit)), int.MinValue, int.MaxValue);

    /// <summary>Saturating.</summary>
    private static int Apply(int v, int k, int unit, bool car, int channel)
    {
        // Widened to long so k*unit cannot wrap; e.g. v 100, k 2, unit 32 gives 164.
        long r = v + (long)k * unit;
        // With a coarse unit, car channels 4–6 and round channels 5–7 stay within 0..32767; for
        // rounds these are the 15-bit words Forward reads.
        bool h = car ? channel >= 4 && channel <= 6 : channel >= 5 && channel <= 7;
        return unit <= 1 || !h
            ? (int)Math.Clamp(r, int.MinValue, int.MaxValue)
            : (int)Math.Clamp(r, 0, 32767);
    }

    /// <summary>
    /// Predicts what Emit writes for the selected entries: the count varint plus, per entry, its
    /// serial-gap varint and body length.
    /// </summary>
    public static int Size(EntryPlan plan)
    {
        int bytes = 0, count = 0, last = 0;
        foreach (var e in plan.Entries)
            if (e.Selected)
            {
                bytes += VarSize((uint)(e.Serial - last)) + e.Length;
                last = e.Serial;
                count++;
            }
        return bytes + VarSize((uint)count);
    }

    /// <summary>
    /// Base-128 varint length, 7 bits per byte; e.g. 127 takes 1 byte, 300 takes 2, uint.MaxValue
    /// 5.
    /// </summary>
    public static int VarSize(uint v) =>
        v < 128u ? 1 : v < 16384u ? 2 : v < 2097152u ? 3 : v < 268435456u ? 4 : 5;

    /// <summary>
    /// Writes the selected count, then each selected entry as its serial gap from the previous one
    /// plus its body, so entries must be ascending. Fills into with the client's resulting records:
    /// sent records, or baseline records for unsent entities; a sent removal marker leaves its
    /// serial out.
    /// </summary>
    public static void Emit(NetWriter w, EntryPlan plan, Dictionary<int, EntityRec> into)
    {
        int count = 0, last = 0;
        foreach (var e in plan.Entries) if (e.Selected) count++;
        w.VarU((uint)count);
        foreach (var e in plan.Entries)
        {
            if (e.Selected)
            {
                w.VarU((uint)(e.Serial - last));
                last = e.Serial;
                w.Bytes(plan.Body(in e));
                if (e.Rec is not null) into[e.Serial] = e.Rec;
            }
            else if (e.Base is not null)
            {
                into[e.Serial] = e.Base;
            }
        }
    }

    /// <summary>The shooter's projected hot at this frame, shaped as a client prediction (<see cref="Pred"/>).
    /// <c>null</c> if the shooter is not among the base cars.</summary>
    private static int[]? FromShooter(byte[] cold, Dictionary<int, EntityRec>? cars, uint tick, float ts)
    {
        if (cold.Length == 0 || cars is null) return null;
        var r = new NetReader(cold);
        // The cold block begins with a varint shooter serial; values above int.MaxValue are
        // clamped before lookup.
        if (!cars.TryGetValue((int)Math.Min(r.VarU(), int.MaxValue), out var s)) return null;
        var o = new int[8];
        double dt = Math.Clamp(tick - (long)s.SampleTick, 0, MaxDt) * (double)ts;
        for (int i = 0; i < 3; i++)
        {
            // Channel i over 1024 plus channel 7+i over 256 times dt, rescaled by 128; e.g. 2048
            // and 512 over 0.5 s give 3.0, stored as 384.
            double p = s.Hot[i] / 1024.0 + s.Hot[7 + i] / 256.0 * dt;
            o[1 + i] = Clamp(Math.Round(p * 128));
        }
        // Car channels 3–6 fill round channels 4–7; channel 0 stays 0.
        Array.Copy(s.Hot, 3, o, 4, 4);
        return o;
    }

    /// <summary>Predicted hot from the last state this entity was sent, shaped as a client prediction.</summary>
    private static int Pred(EntityRec? b, int[] cur, uint tick, float ts, int i, bool car)
    {
        if (b is null) return 0;
        if (car)
        {
            long dt = Math.Clamp(tick - (long)b.SampleTick, 0, MaxDt);
            // Adds the sum of the base and new channel 7+i times 2·dt·ts; e.g. base 1000, values
            // 10 and 14, dt 2, ts 0.05 give 4.8, rounded to 5, predicting 1005.
            double step = ((double)b.Hot[7 + i] + cur[7 + i]) * 2 * dt * ts;
            return Clamp(b.Hot[i] + Math.Round(step));
        }
        // For rounds, the change in channel 0 times 32 is spread along the direction Forward
        // decodes from channels 4–7.
        double bank = (cur[0] - (double)b.Hot[0]) * 32;
        double m = Forward(cur, 4, i) * bank;
        return Clamp(b.Hot[1 + i] + Math.Round(m));
    }

    private static int Clamp(double v) => (int)Math.Clamp(v, int.MinValue, int.MaxValue);

    /// <summary>
    /// Decodes a smallest-three quaternion: the low two bits of q[at] name the omitted component,
    /// each following 15-bit word maps 16383 to 0 and its extremes to about ±1/√2, and the omitted
    /// one is rebuilt as sqrt(1 − sum of squares). After normalizing, returns one axis of the
    /// rotated unit z vector.
    /// </summary>
    private static double Forward(int[] q, int at, int axis)
    {
        Span<double> qq = stackalloc double[4];
        int k = q[at] & 3, e = 0;
        double s = 0;
        for (int i = 0; i < 4; i++)
            if (i != k)
            {
                qq[i] = ((q[at + 1 + e++] & 0x7fff) - 16383) / 16383.0 / Math.Sqrt(2.0);
                s += qq[i] * qq[i];
            }
        qq[k] = Math.Sqrt(Math.Max(0.0, 1.0 - s));
        double n = Math.Sqrt(qq[0] * qq[0] + qq[1] * qq[1] + qq[2] * qq[2] + qq[3] * qq[3]);
        double x = qq[0] / n, y = qq[1] / n, z = qq[2] / n, w = qq[3] / n;
        // E.g. all three words 16383 with index 3 omitted give w = 1 and the result (0, 0, 1).
        return axis switch
        {
            0 => 2 * (x * z + w * y),
            1 => 2 * (y * z - w * x),
            _ => 1 - 2 * (x * x + y * y),
        };
    }

    // ---- the rest of the datagram ----

    public static void WriteTail(NetWriter w, IReadOnlyList<FlagState> flags, IReadOnlyList<FlameState>? flames = null,
        IReadOnlyList<GateState>? gates = null, CameraState? camera = null,
        IReadOnlyList<(byte InFlag, CameraState State)>? personal = null)
    {
        w.U8((byte)(flags?.Count ?? 0));
        if (flags is not null) foreach (var f in flags) f.Write(w);
        // Flames, gates and personal cameras are capped at 255 so their counts fit a byte.
        int nf = Math.Min(flames?.Count ?? 0, 255);
        w.U8((byte)nf);
        for (int i = 0; i < nf; i++) flames![i].Write(w);
        int ng = Math.Min(gates?.Count ?? 0, 255), np = Math.Min(personal?.Count ?? 0, 255);
        // Bits 1, 2 and 4 announce gates, camera and personal cameras; empty lists and a null
        // camera add nothing further.
        w.U8((byte)((ng > 0 ? 1 : 0) | (camera is not null ? 2 : 0) | (np > 0 ? 4 : 0)));
        if (ng > 0) { w.U8((byte)ng); for (int i = 0; i < ng; i++) gates![i].Write(w); }
        camera?.Write(w);
        if (np > 0)
        {
            w.U8((byte)np);
            for (int i = 0; i < np; i++) { w.U8(personal![i].InFlag); personal[i].State.Write(w); }
        }
    }

    // ---- read side ----

    public static Decoded? Read(ref NetReader r, float tickSeconds, Func<uint, SnapFrame?> baseline)
    {
        uint tick = r.U32();
        uint acked = r.U32();
        sbyte slack = r.I8();
        uint delta = r.VarU();
        SnapFrame? baseFrame = null;
        if (delta != 0)
        {
            // A gap larger than tick would wrap the subtraction, so it is rejected like an unknown
            // baseline.
            if (delta > tick || (baseFrame = baseline(tick - delta)) is null) return null; // fall back
        }
        var d = new Decoded { Frame = new SnapFrame { Tick = tick }, AckedInput = acked, Slack = slack, Based = baseFrame is not null };
        var f = d.Frame;
        byte flags = r.U8();
        d.HasOwn = (flags & 1) != 0;
        d.HasMotion = (flags & 2) != 0;
        d.HasFire = (flags & 8) != 0;
        d.Confirmed = (flags & 16) != 0;
        // A confirmation must come with a baseline and without a motion delta, matching
        // WriteHead's flag rules.
        if (d.Confirmed && (baseFrame is null || d.HasMotion)) throw new WireException("a motion confirmed without a baseline");
        if (d.HasOwn) f.Own = XorDelta.Read(ref r, baseFrame?.Own ?? Array.Empty<byte>(), 4096);
        if (d.Confirmed)
        {
            d.Echo = r.U16();
            f.Motion = baseFrame!.Motion; // not sent; see WriteHead
        }
        if (d.HasMotion) f.Motion = XorDelta.Read(ref r, baseFrame?.Motion ?? Array.Empty<byte>(), 4096);
        f.Slow = (flags & 4) != 0 ? XorDelta.Read(ref r, baseFrame?.Slow ?? Array.Empty<byte>(), 4096)
            : d.HasMotion || d.Confirmed ? baseFrame?.Slow ?? Array.Empty<byte>() : Array.Empty<byte>();
        if (d.HasFire) f.Fire = XorDelta.Read(ref r, baseFrame?.Fire ?? Array.Empty<byte>(), 4096);

        // Only the car pass gets the fresh and removed lists; rounds get the baseline cars,
        // mirroring EncodeBody's shooter lookup.
        ReadEntries(ref r, tick, tickSeconds, baseFrame?.Cars, f.Cars, d.FreshCars, d.RemovedCars, null, true);
        ReadEntries(ref r, tick, tickSeconds, baseFrame?.Rounds, f.Rounds, null, null, baseFrame?.Cars, false);

        int n = r.U8();
        for (int i = 0; i < n; i++) d.Flags.Add(FlagState.Read(ref r));
        n = r.U8();
        for (int i = 0; i < n; i++) d.Flames.Add(FlameState.Read(ref r));
        byte more = r.U8();
        if ((more & 1) != 0) { n = r.U8(); while (n-- > 0) d.Gates.Add(GateState.Read(ref r)); }
        if ((more & 2) != 0) d.Camera = CameraState.Read(ref r);
        if ((more & 4) != 0)
        {
            n = r.U8();
            while (n-- > 0) d.Personal.Add((r.U8(), CameraState.Read(ref r)));
        }
        return d;
    }

    /// <summary>
    /// Starting values for entities with no baseline: 23 car channels and 8 round channels.
    /// </summary>
    private static readonly int[] CarZero = new int[23];
    private static readonly int[] RoundZero = new int[8];

    /// <summary>
    /// Per-channel divisor for coarse bodies, indexed by channel; 1 keeps a channel exact.
    /// </summary>
    public static readonly int[] CoarseUnits =
    {
        32, 32, 32, 1, 32, 32, 32, 16, 16, 16, 16, 16, 16, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1,
    };

    /// <summary>Decoded snapshot: server-time state plus the pacing confirmation.</summary>
    public sealed class Decoded
    {
        public required SnapFrame Frame;
        public uint AckedInput;
        public sbyte Slack;
        /// <summary>
        /// Based is true when the frame was decoded against a baseline.
        /// </summary>
        public bool HasOwn, HasMotion, HasFire, Based;
        /// <summary>This snapshot kept the baseline's motion; <c>Frame.Motion</c> is then the baseline's,
        /// and <see cref="Echo"/> is the value sent with it.</summary>
        public bool Confirmed;
        public ushort Echo;
        public CameraState? Camera;
        public readonly List<int> FreshCars = new(), RemovedCars = new();
        public readonly List<FlagState> Flags = new();
        public readonly List<FlameState> Flames = new();
        public readonly List<GateState> Gates = new();
        public readonly List<(byte InFlag, CameraState State)> Personal = new();
    }
}
