
namespace I76.Net;

/// <summary>Which entities' bytes each peer's next snapshot carries.</summary>
public sealed class SnapshotPlanner
{
    public const float MaxAgeSeconds = 1f;

    uint _swept;
    readonly Dictionary<int, (float Credit, uint Tick)> _cars = new(), _rounds = new();

    /// <summary>Entries deferred by the byte budget across the match.</summary>
    public long Deferred;

    /// <summary>Grows an entity's credit by this tick's accrual and reports it with the
    /// age in ticks.</summary>
    public float Grow(bool car, int serial, float growth, uint tick, out uint age)
    {
        var d = car ? _cars : _rounds;
        // A serial seen for the first time starts at its stagger, so ties spread out.
        var (credit, since) = d.TryGetValue(serial, out var v) ? v : (Stagger(serial), tick);
        credit += growth;
        d[serial] = (credit, since);
        // Unsigned subtraction, so the age stays correct across tick wraparound.
        age = tick - since;
        return credit;
    }

    public static float Stagger(int serial) => (float)(serial * 0.6180339887498948482 % 1.0);

    /// <summary>Zero the credit of the entries sent and count the ones deferred.</summary>
    public void Sent(EntryPlan plan, uint tick)
    {
        var d = plan.Car ? _cars : _rounds;
        foreach (var e in plan.Entries)
            if (e.Selected) d[e.Serial] = (0, tick);
            else if (e.Sendable) Deferred++;
    }

    /// <summary>At most once every 64 ticks, forget the serials that are no longer live.</summary>
    public void Sweep(uint tick, IReadOnlyList<(int, EntityRec)> cars, IReadOnlyList<(int, EntityRec)> rounds)
    {
        // Unsigned difference works across wraparound; the first sweep happens once tick reaches
        // 64.
        if (tick - _swept < 64) return;
        _swept = tick;
        Dropped(_cars, cars);
        Dropped(_rounds, rounds);
    }

    internal static void Dropped(Dictionary<int, (float, uint)> d, IReadOnlyList<(int, EntityRec)> live)
    {
        // When there are no more tracked serials than live ones, the sweep skips the set build;
        // stale keys can outlast a sweep this way.
        if (d.Count <= live.Count) return;
        var keep = new HashSet<int>(live.Select(x => x.Item1));
        foreach (int k in d.Keys.Where(k => !keep.Contains(k)).ToList()) d.Remove(k);
    }

    /// <summary>Selects every sendable entry if all fit the budget; otherwise the essential
    /// ones, then the rest by priority while they fit, and finally drops the last picks
    /// until the measured size is within the budget. Returns the measured size.</summary>
    public static int Select(EntryPlan cars, EntryPlan rounds, int budget)
    {
        int all = 0, cheap = 0;
        foreach (var plan in new[] { cars, rounds })
            foreach (var e in plan.Entries)
                if (e.Sendable) { all += e.Length + 2; if (!e.Essential) cheap++; }

        if (all + Ten <= budget)
        {
            foreach (var plan in new[] { cars, rounds })
                for (int i = 0; i < plan.Entries.Count; i++)
                    if (plan.Entries[i].Sendable) { var list = plan.Entries; var x = list[i]; x.Selected = true; list[i] = x; }
            return SnapshotCodec.Size(cars) + SnapshotCodec.Size(rounds);
        }

        // Essential entries are always selected; the rest compete for what is left.
        var picks = new Pick[cheap];
        int n = 0;
        foreach (var plan in new[] { cars, rounds })
        {
            var list = plan.Entries;
            for (int i = 0; i < list.Count; i++)
                if (list[i].Sendable)
                    if (list[i].Essential) { var x = list[i]; x.Selected = true; list[i] = x; }
                    else picks[n++] = new Pick(list[i].Priority, list[i].Serial, plan == cars, i, list[i].Length);
        }

        int used = SnapshotCodec.Size(cars) + SnapshotCodec.Size(rounds);
        // Highest priority first; ties break on the lower serial.
        Array.Sort(picks, (a, b) => a.Priority == b.Priority
            ? a.Serial.CompareTo(b.Serial) : b.Priority.CompareTo(a.Priority));

        int took = 0;
        for (int i = 0; i < picks.Length; i++)
        {
            var p = picks[i];
            // Adding uses an estimate of one byte per entry, so the true size is measured again
            // afterwards.
            if (used + p.Length + 1 > budget) continue;
            var list = (p.Car ? cars : rounds).Entries;
            { var y = list[p.Index]; y.Selected = true; list[p.Index] = y; }
            used += p.Length + 1;
            // Packs the accepted picks at the front in order, so the trim loop removes the
            // lowest-priority ones first.
            picks[took++] = p;
        }

        used = SnapshotCodec.Size(cars) + SnapshotCodec.Size(rounds);
        for (int i = took - 1; i >= 0 && used > budget; i--)
        {
            var p = picks[i];
            var list = (p.Car ? cars : rounds).Entries;
            { var y = list[p.Index]; y.Selected = false; list[p.Index] = y; }
            used -= p.Length + 1;
            // The running estimate is trusted only while it is over budget; once it dips under,
            // the real size is measured to decide whether to stop.
            if (used <= budget) used = SnapshotCodec.Size(cars) + SnapshotCodec.Size(rounds);
        }
        return used;
    }

    // Headroom over the summed entry lengths before everything is simply selected.
    const int Ten = 10;

    readonly record struct Pick(float Priority, int Serial, bool Car, int Index, int Length);
}
