namespace I76.Net;

public static partial class SnapshotCodec
{
    /// <summary>
    /// Reads what <see cref="Emit"/> wrote of one kind of entity: the base's entries carry over,
    /// a removal marker drops one, and every other entry is rebuilt the way
    /// <see cref="EncodeBody"/> built it: the steps of the changed groups, the position group
    /// against the prediction, then the cold bytes.
    /// </summary>
    private static void ReadEntries(ref NetReader r, uint tick, float ts, Dictionary<int, EntityRec>? b,
        Dictionary<int, EntityRec> into, List<int>? fresh, List<int>? removed,
        Dictionary<int, EntityRec>? baseCars, bool car)
    {
        if (b is not null) foreach (var (s, rec) in b) into[s] = rec;
        var gs = car ? CarState.Groups : RoundState.Groups;
        int vel = car ? 6 : 3;
        int numC = car ? 0 : 1;
        int n = JoinAccept.Count(ref r, 65536);
        int serial = 0;
        Span<int> steps = stackalloc int[23];
        for (int k = 0; k < n; k++)
        {
            serial += (int)r.VarU();
            uint head = r.VarU();
            // A body of the single value 1 marks a removal.
            if (head == 1)
            {
                into.Remove(serial);
                removed?.Add(serial);
                continue;
            }
            int mask = (int)(head >> 1);
            bool coarse = (head & 1) != 0;
            var b0 = b?.GetValueOrDefault(serial);
            var coldE = b0?.Cold ?? Array.Empty<byte>();
            bool fromCold = b0 is null && !car;
            byte[]? cold = fromCold ? XorDelta.Read(ref r, coldE) : null;
            int[]? from = fromCold ? FromShooter(cold!, baseCars, tick, ts) : null;
            int[] q = (int[])(b0?.Hot ?? from ?? (car ? CarZero : RoundZero)).Clone();
            if (q.Length != (car ? CarZero.Length : RoundZero.Length)) throw new WireException($"entity {serial} of {q.Length} channels");
            steps.Clear();
            for (int g = 0; g < gs.Length; g++)
                if ((mask & (1 << g)) != 0 && g != vel)
                {
                    var (at, c) = gs[g];
                    for (int i = at; i < at + c; i++) steps[i] = r.VarI();
                }
            for (int g = 0; g < gs.Length; g++) if (g != numC)
            {
                if (coarse && (g == 5 || g == 4)) continue;
                var (at, c) = gs[g];
                for (int i = at; i < at + c; i++) q[i] = Apply(q[i], steps[i], coarse ? CoarseUnits[i] : 1, car, i);
            }
            var (ng, nn) = gs[numC];
            for (int i = ng; i < ng + nn; i++)
            {
                int u = coarse ? CoarseUnits[i] : 1;
                int p = from?[i] ?? Pred(b0, q, tick, ts, i - ng, car);
                q[i] = Clamp(p + (double)steps[i] * u);
            }
            if ((mask & (1 << vel)) != 0 && !fromCold) cold = XorDelta.Read(ref r, coldE);
            into[serial] = new EntityRec(q, cold ?? coldE, tick);
            fresh?.Add(serial);
        }
    }
}
