using I76.Formats.Mission;

namespace I76.Sim.Fsm;

/// <summary>
/// Recognises two kinds of routine from the script bytecode alone, without relying on names
/// of missions or prototypes:
/// <list type="bullet">
/// <item>LEAVE MAP: a detect thread that tests whether the player is within a volume and
/// fails all objectives when he leaves it.</item>
/// <item>Counters: cells a listener increments after a friendly-fire or civilian-kill test.</item>
/// </list>
/// </summary>
public static class CoopRoutines
{
    /// <summary>What a recognised counter tallies.</summary>
    public enum Counter
    {
        /// <summary>Hits credited to a named attacker on a friendly.</summary>
        FriendlyFire,
        /// <summary>Civilians killed.</summary>
        CivilianKill
    }

    /// <summary>A decoded routine call. <paramref name="Args"/> are the operands pushed before the call, in order.</summary>
    internal readonly record struct Op(int Pc, string Name, Arg[] Args);

    /// <summary>One call's operand. Kind 'p' = machine parameter, 'l' = local slot, 'i' = immediate.</summary>
    internal readonly record struct Arg(char Kind, int Value)
    {
        /// <summary>An immediate operand.</summary>
        public static Arg Imm(int v) => new('i', v);

        /// <summary>A machine parameter.</summary>
        public static Arg Param(int n) => new('p', n);

        /// <summary>A local slot.</summary>
        public static Arg Local(int n) => new('l', n);

        /// <summary>True when this operand is the immediate <paramref name="v"/>.</summary>
        public bool IsImm(int v) => Kind == 'i' && Value == v;
    }

    /// <summary>
    /// The leave-map threads and the counter cells recognised in one program.
    /// </summary>
    public sealed record Analysis(IReadOnlyList<LeaveMapThread> LeaveMap, IReadOnlyDictionary<Cell, Counter> Counters)
    {
        /// <summary>No special routine recognised.</summary>
        public static readonly Analysis None = new(Array.Empty<LeaveMapThread>(), new Dictionary<Cell, Counter>());

        /// <summary>The threads that look for a leaver.</summary>
        public IEnumerable<int> LeaveMapThreads => LeaveMap.Select(x => x.Thread);
    }

    /// <summary>A counter the listener increments. <paramref name="Thread"/> is -1 for a cell the routine was handed.</summary>
    public readonly record struct Cell(int Thread, int Index);

    /// <summary>
    /// One detect thread's look for a leaver. <paramref name="PathCell"/> is the cell the caller
    /// named for the volume, -1 when it is not a bare machine parameter. <paramref name="Edge"/>
    /// is the second-highest test value, or the only one.
    /// </summary>
    public sealed record LeaveMapThread(int Thread, int PathCell, int Edge);

    /// <summary>The block entry points: every thread start, every thread-start operand, and every label after op 12.</summary>
    internal static SortedSet<int> Entries(FsmProgram p)
    {
        var starts = new SortedSet<int>(p.Threads.Select(t => t.Item1));
        for (int i = 0; i < p.Code.Length; i++)
        {
            var (op, a) = p.Code[i];
            if (op == 11) starts.Add((int)a);
            // A call followed directly by a label starts a new block at that label.
            if (op == 12 && i + 1 < p.Code.Length && p.Code[i + 1].Item1 == 6)         // Call -> Label
                starts.Add(i + 1);
        }
        // Starts outside the code are dropped, which keeps every block range inside the code
        // array.
        starts.RemoveWhere(x => x < 0 || x >= p.Code.Length);
        return starts;
    }

    /// <summary>
    /// Stack-simulates one block for its calls, recording yields and negations as markers.
    /// </summary>
    internal static List<Op> Decode(FsmProgram p, int from, int to)
    {
        var ops = new List<Op>();
        var labels = new Dictionary<int, (int V, int Pc)>();
        var stack = new List<Arg>();
        // The stack position starts at 1 because labels are only matched for positions of at least
        // 1. The pc value counts calls, so a pushed value is tied to the call it feeds.
        int sp = 1, pc = 0;
        for (int i = from; i < to && i < p.Code.Length; i++)
        {
            var (op, a) = p.Code[i];
            int imm = (int)a;
            switch (op)
            {
                case 1: labels[sp++] = (imm, pc); break;           // Push
                case 2: case 3: labels.Remove(sp++); break;        // Ptr, PtrF
                case 4:                                            // Ld: an argument read back out
                    // An argument read back from a labelled position becomes an immediate only if
                    // it was pushed since the last call. An older push at the same position is
                    // treated as a local slot instead.
                    stack.Add(imm >= 1 && labels.TryGetValue(imm, out var q) && q.Pc == pc ? Arg.Imm(q.V)
                            : imm < 0 ? Arg.Param(-imm) : Arg.Local(imm));
                    break;
                case 5:                                            // Idx: r = p[i]
                    stack.Add(imm < 0 ? Arg.Param(-imm) : Arg.Local(imm));
                    break;
                case 6:                                            // Label
                    // Newly labelled positions forget any earlier push, so a stale immediate is
                    // never read back.
                    for (int k = 0; k < imm; k++) labels.Remove(sp + k);
                    sp += imm;
                    break;
                case 7: sp -= imm; break;                          // Unlabel
                case 8: case 9: case 11: pc++; break;              // Fn, Proc, Call
                case 10:                                           // YIELD
                    ops.Add(new Op(i, "<yield>", Array.Empty<Arg>())); pc++;
                    break;
                case 14:                                           // NOT: recorded so a negated test is visible
                    ops.Add(new Op(i, "<not>", Array.Empty<Arg>()));
                    break;
                case 13:                                           // Call(externalId)
                    // An external id outside the prototype table gets an empty name, which no
                    // recogniser matches.
                    ops.Add(new Op(i, imm >= 0 && imm < p.Prototypes.Count ? p.Prototypes[imm].ToLowerInvariant() : "",
                        [.. stack]));
                    // Operands belong to one call only, so the next call starts with an empty
                    // stack.
                    stack.Clear();
                    pc++;
                    break;
            }
        }
        return ops;
    }

    /// <summary>
    /// The cell a thread's declared operand <paramref name="n"/> refers to; -1 when it is out of range.
    /// </summary>
    internal static int CellOf(FsmProgram p, int thread, int n)
    {
        var (_, Pc0, decl) = p.Threads[thread];
        // Declared operands are counted back from the thread's start. For example, with Pc0 = 5,
        // operand 2 is decl[4] and operand 6 is out of range.
        int i = Pc0 + 1 - n;
        return i < 0 || i >= Pc0 || i >= decl.Length ? -1 : decl[i];
    }

    /// <summary>
    /// Recognise the routines for one program. The caller supplies whether a data value names a
    /// player (<paramref name="isPlayer"/>) and its team (<paramref name="team"/>); a cell whose
    /// team is unknown never counts as friendly.
    /// </summary>
    public static Analysis Analyze(FsmProgram p, Func<int, bool> isPlayer, Func<int, int?> team)
    {
        int Param(int thread, int x) => CellOf(p, thread, x);
        bool PlayerCell(int cell) => cell >= 0 && cell < p.Data.Length && isPlayer(p.Data[cell]);
        // Team 2 never counts as friendly, and neither does a value whose team is unknown.
        bool Friendly(int cell) => cell >= 0 && cell < p.Data.Length && team(p.Data[cell]) is { } t && t != 2;

        var entries = Entries(p).ToList();
        var ops = new Dictionary<int, List<Op>>();                  // decoded once per entry point
        for (int i = 0; i < entries.Count; i++)
            ops[entries[i]] = Decode(p, entries[i], i + 1 < entries.Count ? entries[i + 1] : p.Code.Length);

        var leaveMap = new List<LeaveMapThread>();
        var counters = new Dictionary<Cell, Counter>();
        // Cells also incremented by a handler that does not qualify; these are dropped at the end.
        var dead = new HashSet<Cell>();
        for (int th = 0; th < p.Threads.Count; th++)
        {
            // A thread whose start fell outside the code was dropped from the entry points and has
            // no decoded block.
            if (!ops.TryGetValue(p.Threads[th].Item1, out var seq)) continue;

            if (LeaveMap(seq) is { } found)
            {
                var (pos, flag, edge) = found;
                int cell = Param(th, pos);
                if (PlayerCell(cell)) leaveMap.Add(new(th, Param(th, flag), edge));
            }

            foreach (var (counter, credited, whoTo, arg) in Counted(seq))
            {
                // A parameter operand is resolved through the thread's declaration and keyed with
                // thread -1, so threads handed the same cell share one counter.
                var key = arg.Kind == 'p' ? new Cell(-1, Param(th, arg.Value))       // routine parameter: cell passed in
                    : new Cell(th, p.Threads[th].Item2 + 1 + arg.Value);             // own slot
                // An operand that cannot be resolved gives -1 and is ignored rather than keyed.
                if (key.Index < 0) continue;
                // TryAdd keeps the kind from the first qualifying handler. When whoTo is -1, as
                // for a civilian-kill test, no player check is made on the target.
                if (Friendly(Param(th, credited)) && (whoTo < 0 || PlayerCell(Param(th, whoTo)))) counters.TryAdd(key, counter);
                else dead.Add(key);
            }
        }
        foreach (var key in dead) counters.Remove(key);
        return new(leaveMap, counters);
    }

    /// <summary>
    /// Recognises the leave-map routine: at least two <c>iswithinsqnav(pos, flag, n)</c> tests on
    /// the same parameter pair, one of them with n of at least 250, and a <c>failallobj</c> call
    /// whose second operand is 2. Returns the flag, the position and the edge value.
    /// </summary>
    internal static (int Pos, int Flag, int Edge)? LeaveMap(List<Op> ops)
    {
        var w = ops.Where(o => o.Name == "iswithinsqnav" && o.Args.Length == 3
            && o.Args[0].Kind == 'p' && o.Args[1].Kind == 'p' && o.Args[2].Kind == 'i').ToList();
        if (w.Count < 2 || !w.Any(o => o.Args[2].Value >= 250)) return null;

        var shared = w.Select(o => (o.Args[0].Value, o.Args[1].Value)).Distinct().ToList();
        // All qualifying tests must name the same pair of parameters. Two different volumes or
        // positions rule the thread out.
        if (shared.Count != 1) return null;

        if (!ops.Any(o => o.Name == "failallobj" && o.Args.Length == 2 && o.Args[1].IsImm(2))) return null;

        // Equal heights collapse first. For example, tests at 300, 250 and 250 give 300 and 250,
        // so the edge is 250. A lone 300 gives an edge of 300.
        var heights = w.Select(o => o.Args[2].Value).Distinct().OrderDescending().ToList();
        int edge = heights.Count > 1 ? heights[1] : heights[0];
        return (shared[0].Item2, shared[0].Item1, edge);
    }

    /// <summary>
    /// Every counter a listener increments after a friendly-fire or civilian-kill test, in call
    /// order: for each test, the first <c>inc</c> before the next yield.
    /// </summary>
    internal static IEnumerable<(Counter Counter, int Cell, int WhoTo, Arg Arg)> Counted(List<Op> ops)
    {
        // The credited attacker, as asked of a who-query and stored in a local.
        var whoOf = new Dictionary<int, int>();                     // local slot -> queried parameter

        for (int i = 0; i < ops.Count; i++)
        {
            var o = ops[i];
            // A later query into the same local overwrites the earlier one, so the most recent
            // query before a test is the one credited.
            if (o.Name is "whoattacked" or "whoshot" or "whorammed" && o.Args.Length == 2
                && o.Args[0].Kind == 'p' && o.Args[1].Kind == 'l') whoOf[o.Args[1].Value] = o.Args[0].Value;
            else
            {
                Counter counter; int cell, whoTo = -1;
                Arg who, key;
                if (o.Name == "isequalid" && o.Args.Length == 2)
                {
                    (who, key) = (o.Args[0], o.Args[1]);
                    // The operands may come in either order. They are normalised so that `who` is
                    // the local holding the queried attacker and `key` is the parameter it is
                    // compared with.
                    if (who.Kind == 'p' && key.Kind == 'l') (who, key) = (key, who);
                    // A comparison on a local that no who-query has filled is not a friendly-fire
                    // test.
                    if (who.Kind != 'l' || key.Kind != 'p' || !whoOf.TryGetValue(who.Value, out var t)) continue;
                    counter = Counter.FriendlyFire; cell = t; whoTo = key.Value;
                }
                else if (o.Name == "isgroovesfault" && o.Args.Length == 1 && o.Args[0].Kind == 'p')
                {
                    counter = Counter.CivilianKill; cell = o.Args[0].Value;
                }
                else continue;

                // A test immediately followed by a negation means the branch runs when the test
                // fails, so its increment is not counted.
                if (i + 1 < ops.Count && ops[i + 1].Name == "<not>") continue;          // a negated test is skipped
                // Only the first increment before the next yield is taken. A yield ends the
                // handler's reaction to this test, so later increments belong to something else.
                for (int j = i + 1; j < ops.Count && ops[j].Name != "<yield>"; j++)
                    if (ops[j].Name == "inc" && ops[j].Args.Length == 1 && ops[j].Args[0].Kind is 'l' or 'p')
                    {
                        yield return (counter, cell, whoTo, ops[j].Args[0]);
                        break;
                    }
            }
        }
    }
}
