using I76.Formats.Mission;
namespace I76.Formats.Fsm;

/// <summary>Which PATH GLOB each primitive reads, traced through the text.</summary>
public sealed class FsmPathUse
{
    public IReadOnlyList<PathUse> Uses { get; }

    /// <summary>Path-reading calls whose argument was not a recognized constant or
    /// a thread parameter. These are the places this decode is not known to be
    /// right, and they are named rather than guessed at.</summary>
    public IReadOnlyList<(int Thread, int Pc)> Untraced { get; }

    /// <summary>True when every path read was traced to a literal index.</summary>
    public bool Complete => Untraced.Count == 0;

    public int Count { get; }

    FsmPathUse(List<PathUse> uses, List<(int, int)> untraced, int count)
    { Uses = uses; Untraced = untraced; Count = count; }

    /// <summary>An attribution with no uses over <paramref name="count"/> paths.</summary>
    public static FsmPathUse None(int count) => new(new(), new(), count);

    /// <summary>Uses of one path, in (thread, pc) order.</summary>
    public IEnumerable<I76.Formats.Fsm.PathUse> Of(int index) => Uses.Where(u => u.Path == index);

    // A call walk per thread, from its entry address, carrying which slot
    // holds each parameter at that call site. Anything not traced to a
    // constant is named in Untraced, not resolved.

    public static readonly IReadOnlyDictionary<string, int> PathSlot = new Dictionary<string, int>(
        StringComparer.OrdinalIgnoreCase)
    {
        ["goto"] = 1, ["evade"] = 1, ["race"] = 1,
        ["teleport"] = 1, ["teleportOffset"] = 1,
        ["isWithinNav"] = 0, ["isWithinSqNav"] = 0,
        ["camPosObj"] = 0, ["camPosDir"] = 0, ["camTransObj"] = 0, ["camTransDir"] = 0,
    };

    readonly record struct Arg(char Kind, // i literal, c constant, p parameter, l local, ? unknown/other
                               int Value);

    static IEnumerable<(int At, string Name, Arg[] Args)> Decode(FsmProgram p, int from, int to)
    {
        var slot = new Dictionary<int, (int v, int stmt)>();   // slot -> value, and the statement it was pushed in
        var args = new List<Arg>();                            // current statement's arguments
        var pushed = new List<Arg>();                          // pushes since the last `par 0`
        int sp = 1, statement = 0;
        for (int pc = from; pc < to && pc < p.Code.Length; pc++)
        {
            var (op, a) = p.Code[pc];
            int imm = (int)a;
            switch (op)
            {
                case 1: slot[sp++] = (imm, statement); pushed.Add(new('i', imm)); break;        // PUSH
                case 2: slot.Remove(sp++); pushed.Add(new('?', 0)); break;                      // PUSHF
                case 3: slot.Remove(sp++); pushed.Add(imm < 0
                            ? new('p', -imm)            // thread parameter names count down -1,-2,...
                            : new('l', imm)); break;    // local: the repeat counter, a VNAME
                // A slot's literal is used only if it was pushed in the current statement. A value
                // left over from an earlier statement reads as a local or parameter instead.
                case 4: args.Add(imm >= 1 && slot.TryGetValue(imm, out var v) && v.stmt == statement
                                 ? new('i', v.v) : imm < 0 ? new('p', -imm) : new('l', imm)); break;
                case 5: args.Add(imm < 0 ? new('p', -imm) : new('l', imm)); break;              // LDGL
                // Declared slots are cleared so a literal pushed before them cannot be read back
                // through them.
                case 6: for (int k = 0; k < imm; k++) slot.Remove(sp + k); sp += imm; break;    // DECL
                case 7: sp -= imm; break;                                                       // UNDECL
                // A `par 0` yields an empty name with the pushes as its values. Walk treats this
                // as a call into code at the operand address.
                case 11: yield return (pc, "", pushed.ToArray()); statement++; pushed.Clear(); args.Clear(); break; // par 0
                // Jumps and halts end the current expression, so pushes before them are not
                // attributed to a later call.
                case 8: case 9: case 10: case 12: statement++; pushed.Clear(); break;           // returns end an expression
                case 13:                                                                        // call
                    yield return (pc, imm >= 0 && imm < p.Prototypes.Count ? p.Prototypes[imm] : "?",
                                  args.ToArray());
                    args.Clear(); pushed.Clear(); statement++; break;
            }
        }
    }

    static void Walk(FsmProgram p, int thread, int from, Dictionary<int, Arg> param,
        HashSet<PathUse> uses, HashSet<(int, int)> untraced, HashSet<string> seen)
    {
        string key = from + ":" + string.Join(",", param.OrderBy(kv => kv.Key)
                                                         .Select(kv => $"{kv.Key}{kv.Value.Kind}{kv.Value.Value}"));
        Arg Bind(Arg a) => a.Kind == 'p' ? param.GetValueOrDefault(a.Value, new('?', 0)) : a.Kind == 'l' ? new('?', 0) : a;
        // The key is the entry address plus the bound arguments, so a callee reached again with
        // the same bindings is walked once. This also ends recursion. Past 4096 distinct keys,
        // further calls are dropped.
        if (!seen.Add(key) || seen.Count > 4096) return;

        // Only the statements execution can reach.
        var hull = Reachable(p, from);
        // Decode scans every instruction from the lowest to the highest reachable address, including
        // unreachable gaps between them. The next check skips anything outside the reachable set.
        foreach (var (at, name, vals) in Decode(p, hull.Min, hull.Max + 1))   // Reachable is a set; Decode, whatever it scans, keeps this to execution's
        {
            if (!hull.Contains(at)) continue;
            if (name.Length == 0)
            {
                int callee = (int)p.Code[at].Item2;
                var next = new Dictionary<int, Arg>();
                // Arguments bind to parameter numbers counting down from Length+1. With three
                // values, the first binds to 4, the second to 3 and the last to 2, matching the
                // numbering used for the thread's own bytes.
                for (int i = 0; i < vals.Length; i++) next[vals.Length + 1 - i] = Bind(vals[i]);
                if (callee >= 0 && callee < p.Code.Length) Walk(p, thread, callee, next, uses, untraced, seen);
            }
            else if (PathSlot.TryGetValue(name, out int slot))
            {
                // A primitive called with fewer values than its path slot needs is listed as
                // untraced.
                var a = slot < vals.Length ? Bind(vals[slot]) : new Arg('?', 0);
                // A 'c' argument is an index into Data, and the entry there is the path. An 'i'
                // argument is the path itself. Anything else, or a negative result, is listed as
                // untraced.
                int idx = a.Kind is 'c' && a.Value >= 0 && a.Value < p.Data.Length ? p.Data[a.Value]
                        : a.Kind is 'i' ? a.Value : -1;
                if (idx < 0) untraced.Add((thread, at));
                else uses.Add(new PathUse(idx, name, thread, at));
            }
        }
    }

    public static FsmPathUse Of(FsmProgram p)
    {
        // Empty code yields no uses and no untraced calls, so Complete is true.
        if (p.Code.Length == 0) return None(p.Paths.Count);
        var uses = new HashSet<PathUse>();
        var untraced = new HashSet<(int, int)>();
        for (int t = 0; t < p.Threads.Count; t++)
        {
            int entry = p.Threads[t].Item1;
            // A thread whose entry is outside the code is skipped. It adds nothing to Uses or
            // Untraced.
            if (entry < 0 || entry >= p.Code.Length) continue;
            var (_, paramCount, bytes) = p.Threads[t];
            var param = new Dictionary<int, Arg>();
            // Only as many bytes as both the count and the array allow are bound. Parameters
            // without a byte resolve to unknown through Bind.
            for (int i = 0; i < paramCount && i < bytes.Length; i++) param[paramCount + 1 - i] = new('c', bytes[i]);
            Walk(p, t, entry, param, uses, untraced, new());
        }
        var ordered = new List<PathUse>();
        // The list is sorted by pc first and thread second. The sets above have already removed
        // duplicate entries.
        foreach (var u in uses.OrderBy(u => u.Pc).ThenBy(u => u.Thread)) ordered.Add(u);
        return new(ordered, [.. untraced], p.Paths.Count);
    }
    // Code reachable by execution, following control flow — unconditional and conditional
    // jumps in, everything else by falling through to the next instruction.
    static SortedSet<int> Reachable(FsmProgram p, int start)
    {
        var seen = new SortedSet<int>();
        var work = new Stack<int>();
        work.Push(start);
        while (work.Count > 0)
        {
            int at = work.Pop();
            // Out-of-range targets and addresses already visited are dropped, so loops terminate.
            if (at < 0 || at >= p.Code.Length || !seen.Add(at)) continue;
            var (op, arg) = p.Code[at];
            switch (op)
            {
                case 12: break;                                                 // halt
                case 8: case 10: work.Push((int)arg); break;                    // unconditional jumps
                case 9: work.Push((int)arg); work.Push(at + 1); break;          // conditional jump
                default: work.Push(at + 1); break;                              // includes `par 0`, PUSHed from
            }
        }
        return seen;
    }
}
