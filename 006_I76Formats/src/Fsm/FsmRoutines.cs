using System;
using System.Collections.Generic;
using System.Linq;
namespace I76.Formats.Fsm;
/// <summary>
/// Routines, restored: a flat agent program is cut into routines of states and
/// rules, and each routine is said back to check that it reads as it was written.
/// A routine that cannot be parsed or does not survive the round trip is carried
/// as its raw instructions.
/// </summary>
public static class FsmRoutines
{
    /// <summary>The built-in conditions a rule's condition may test.</summary>
    public static readonly HashSet<string> Predicates = new(StringComparer.OrdinalIgnoreCase)
    {
        "true", "false", "isEqual", "isGreater", "isLesser", "test", "isWithin",
        "isShot", "hpLesser", "ammoLesser", "isRammed", "isDead", "isLit",
        "timeGreater", "timeLesser", "isArrived", "isEqualId", "isWithinNav",
        "isWithinSqNav", "isWithinEnemy", "isAttacked", "camIsArrived", "isKeypress",
        "allBlgDead", "allEnemyDead", "isAtFollow", "controlDone", "isCBEmpty",
        "canSee", "isAirborne", "isGroovesFault",
    };

    /// <summary>Cut a flat agent program.</summary>
    /// <param name="entries">The instructions a jump or a prototype calls; a routine
    /// never runs on past one of them.</param>
    public static List<FsmRoutine> Split(IReadOnlyList<FsmInstr> code,
                                          IReadOnlyList<string> protos,
                                          IEnumerable<int> entries,
                                          Func<int, int?> fieldsOf)
    {
        // Entries outside the program are dropped, so a bad entry index cannot force a cut; the
        // sorted order lets the raw-piece scan take the first entry past i.
        var cuts = new SortedSet<int>(entries.Where(e => e >= 0 && e < code.Count));
        var rs = new List<FsmRoutine>();
        int i = 0;
        while (i < code.Count)
        {
            FsmRoutine r = null;
            int end;
            try
            {
                // A fresh parser per routine, because the parser keeps the current routine's local
                // count in a field that Stmt reads.
                var pr = new Parser(code, protos, cuts);
                (r, end) = pr.Routine(i, fieldsOf(i));
                // Say it back, and keep the parse only if what comes out is what
                // was written.
                var so = Codegen.Emit(r, i, protos.Count, x => x);
                // The count check also turns away a parse that emitted more instructions than were
                // read, before the element-by-element comparison.
                if (so.Count != end - i ||
                    !so.SequenceEqual(code.Skip(i).Take(end - i))) r = null;
            }
            catch (ParseError) { r = null; end = i; }
            if (r == null)
            {
                int stop = code.Count;
                // The first entry strictly after i; an entry at i itself must not stop the piece,
                // or it would be empty and the loop would never advance.
                foreach (var c in cuts) if (c > i) { stop = c; break; }
                // The raw piece runs to the next entry, the next routine start, or
                // the end of what was parsed, whichever comes first.
                for (int k = Math.Max(end, i + 1); k < stop; k++)
                    if (IsRoutineStart(code, k)) { stop = k; break; }
                // A parse that read further than i but failed the round trip still bounds the
                // piece, so the raw piece never swallows code past the parse. For example, i = 10,
                // end = 40 and the next routine start at 55 give a piece of 10..39.
                if (end > i && end < stop) stop = end;
                // Stop is always greater than i here, so the raw piece holds at least one
                // instruction and the outer loop always moves forward.
                rs.Add(new FsmRoutine { Pc = i, Asm = code.Skip(i).Take(stop - i).ToList() });
                i = stop;
                continue;
            }
            rs.Add(r);
            i = end;
        }
        return rs;
    }

    /// <summary>
    /// Only this exception is caught as a failed parse; any other exception thrown while splitting
    /// escapes Split.
    /// </summary>
    private sealed class ParseError : Exception { public ParseError(string m) : base(m) { } }

    /// <summary>
    /// A routine opens with its locals - pushed values and allocLocals - and a jump
    /// to the instruction right after it.
    /// </summary>
    public static bool IsRoutineStart(IReadOnlyList<FsmInstr> code, int pc)
    {
        while (pc < code.Count && (code[pc].Op == FsmOp.PushImm || code[pc].Op == FsmOp.Alloc)) pc++;
        // The jump must land on the very next instruction. For example, two pushed locals at 100
        // and 101 followed by a jump at 102 to 103 make a start at 100.
        if (pc < code.Count && code[pc].Op == FsmOp.Jump) return code[pc].Arg == pc + 1;
        return false;
    }

    // --- the parser ---

    private sealed class Parser
    {
        private readonly IReadOnlyList<FsmInstr> _code;
        private readonly IReadOnlyList<string> _protos;
        private readonly SortedSet<int> _entries;
        private int _nloc;

        public Parser(IReadOnlyList<FsmInstr> code, IReadOnlyList<string> protos,
                      SortedSet<int> entries)
        {
            _code = code; _protos = protos; _entries = entries;
        }

        /// <summary>
        /// Reads past either end come back as (0, 0), so lookahead near the edges needs no bounds
        /// checks; this relies on op 0 matching none of the opcodes tested.
        /// </summary>
        private (int op, int arg) At(int pc) =>
            pc < 0 || pc >= _code.Count ? (0, 0) : (_code[pc].Op, _code[pc].Arg);

        public (FsmRoutine r, int end) Routine(int pc, int? fields)
        {
            int start = pc;
            var lo = new List<int?>();
            while (At(pc).op is FsmOp.Alloc or FsmOp.PushImm)
            {
                var (op, arg) = At(pc);
                if (op == FsmOp.Alloc)
                {
                    // The 1..1024 range turns away counts that would flood the local list from
                    // data that is not really a routine.
                    if (arg <= 0 || arg > 1024) throw new ParseError($"allocLocals {arg}");
                    for (int k = 0; k < arg; k++) lo.Add(null);
                }
                else lo.Add(arg);
                pc++;
            }
            // Statements use this to tell where the scratch slots past the locals begin.
            _nloc = lo.Count;
            // Every routine hops over its own run of locals to its first state.
            var (jo, to) = At(pc);
            if (jo != FsmOp.Jump || to != pc + 1) throw new ParseError($"routine {start}: no jump to its first state");
            pc++;

            var pcs = new List<int>();
            var built = new List<(FsmState s, List<int> g)>();
            do
            {
                pcs.Add(pc);
                var (st, insn, next) = State(pc);
                built.Add((st, insn));
                pc = next;
            } while (pc < _code.Count && !IsRoutineStart(_code, pc) && !_entries.Contains(pc));

            var index = new Dictionary<int, int>();
            // Rules are resolved only after every state is read, because a rule may jump forward
            // to a state that has not been parsed yet.
            for (int k = 0; k < pcs.Count; k++) index[pcs[k]] = k;
            foreach (var (st, insn) in built)
                for (int j = 0; j < st.Rules.Count; j++)
                    if (!st.Rules[j].Exit.IsReturn)
                    {
                        var u = st.Rules[j];
                        if (!index.TryGetValue(insn[j], out var t))
                            throw new ParseError($"a rule jumps to {insn[j]}, not a state of its routine");
                        // A jump target becomes the index of a state; a jump into the middle of a
                        // state fails the parse.
                        u.Exit = FsmExit.To(t);
                    }

            var r = new FsmRoutine { Pc = start, Locals = lo, States = built.Select(x => x.s).ToList() };
            // Fields supplied by the caller take precedence over the inferred count.
            r.Fields = fields ?? InferFields(r);
            Validate(r);
            return (r, pc);
        }

        /// <summary>
        /// The parameter count: the one value every return gives back, or else one
        /// less than the highest parameter any statement reads.
        /// </summary>
        private static int InferFields(FsmRoutine r)
        {
            var rets = r.States.SelectMany(s => s.Rules).Where(u => u.Exit.IsReturn).Select(u => u.Exit.Value).Distinct().ToList();
            // Every return must give back the field count, so a single distinct return value
            // settles it.
            if (rets.Count == 1) return rets[0];
            int span = 1;
            foreach (var s in AllStmts(r))
                foreach (var a in s.Args)
                    if (a.Kind == FsmArgKind.Param) span = Math.Max(span, a.Value);
            // Parameter n is field n - 1, because Validate accepts parameters from 2 to Fields +
            // 1. For example, reading parameters up to 4 gives 3 fields; with none read the result
            // is 0.
            return span - 1;
        }

        /// <summary>
        /// Every argument must lie inside the routine's frame, and every return must
        /// give back the routine's parameter count.
        /// </summary>
        private static void Validate(FsmRoutine r)
        {
            foreach (var s in AllStmts(r))
                foreach (var a in s.Args)
                {
                    bool ok = a.Kind switch
                    {
                        FsmArgKind.Param => a.Value >= 2 && a.Value <= r.Fields + 1,
                        FsmArgKind.Local or FsmArgKind.LocalValue => a.Value >= 1 && a.Value <= r.Locals.Count,
                        _ => true,
                    };
                    if (!ok) throw new ParseError($"argument {a} outside the routine's frame");
                }
            foreach (var u in r.States.SelectMany(s => s.Rules))
                if (u.Exit.IsReturn && u.Exit.Value != r.Fields)
                    throw new ParseError($"return {u.Exit.Value} in a routine of {r.Fields} parameters");
        }

        // --- a state: rules, then the body done every frame ---

        private (FsmState s, List<int> conds, int end) State(int pc)
        {
            int startPc = pc;
            var s = new FsmState();
            var conds = new List<int>();
            while (true)
            {
                var rule = Rule(pc);
                if (rule == null) break;
                s.Rules.Add(rule.Value.rule);
                conds.Add(rule.Value.cond);
                pc = rule.Value.next;
            }
            while (true)
            {
                var st = Stmt(pc);
                if (st == null) break;
                s.During.Add(st.Value.stmt);
                pc = st.Value.next;
            }
            var (op, arg) = At(pc);
            // A state ends with a yield whose operand is its own first address, which is how the
            // next frame re-enters it.
            if (op != FsmOp.Yield || arg != startPc)
                throw new ParseError($"state {startPc}: no yield to itself at {pc}");
            return (s, conds, pc + 1);
        }

        /// <summary>One statement: a prototype executed on the arguments it references,
        /// or a routine called with the arguments pushed before it.</summary>
        private (FsmStmt stmt, int next)? Stmt(int pc)
        {
            int start = pc;
            var refs = new List<FsmArg>();
            var pushed = new List<FsmArg>();
            // An immediate is parked in the next scratch slot past the locals; a
            // reference to that slot reads it back as the immediate.
            var parked = new Dictionary<int, int>();
            // Scratch slots are numbered from one past the locals, so with 3 locals the first
            // immediate parks in slot 4.
            int slot = _nloc + 1;
            while (At(pc).op is FsmOp.PushImm or FsmOp.PushLocalAddr or FsmOp.PushLocal or FsmOp.ArgLocalAddr or FsmOp.ArgLocal)
            {
                var (op, arg) = At(pc);
                switch (op)
                {
                    case FsmOp.PushImm:
                        pushed.Add(FsmArg.Imm(arg));
                        // Only a PushImm records a value; value and reference pushes still use up
                        // a slot without recording one, keeping the numbering in step with the
                        // emitter.
                        parked[slot++] = arg;
                        break;
                    case FsmOp.ArgLocalAddr:
                        // A store into a parked slot is read back as the immediate itself; any
                        // other slot is a real local.
                        refs.Add(parked.TryGetValue(arg, out var value) ? FsmArg.Imm(value) : FsmArg.Local(arg));
                        break;
                    case FsmOp.ArgLocal:
                        // A negative operand means a parameter, so -3 reads parameter 3.
                        refs.Add(arg < 0 ? FsmArg.Param(-arg) : FsmArg.LocalValue(arg));
                        break;
                    case FsmOp.PushLocal:
                        pushed.Add(arg < 0 ? FsmArg.Param(-arg) : FsmArg.LocalValue(arg));
                        slot++;
                        break;
                    default:
                        pushed.Add(FsmArg.Local(arg));
                        slot++;
                        break;
                }
                pc++;
            }
            var (next, target) = At(pc);
            if (next == FsmOp.Exec)
            {
                if (target < 0 || target >= _protos.Count)
                    throw new ParseError($"exec {target}: no such prototype");
                pc++;
                // The optional Start that follows is the emitter's immediate count and is
                // consumed, not checked.
                if (At(pc).op == FsmOp.Free) pc++;
                // An exec takes the references, while a call takes the pushes; each kind of
                // statement ignores the other list.
                return (new FsmStmt(target, refs, -1), pc);
            }
            if (next == FsmOp.Call)
                return (new FsmStmt(-1, pushed, target), pc + 1);
            // Pushes left without an exec or a call mean this is not a statement, so the parse
            // fails rather than losing them.
            if (pc != start)
                throw new ParseError($"argument pushes at {start} not followed by an operation");
            return null;
        }

        private bool IsOrBranch(int pc)
        {
            var (op, skip) = At(pc);
            var (jop, end) = At(pc + 1);
            // An or is a branch over the jump right after it, followed by a jump to the end of the
            // right side, which must itself start another condition item.
            bool ok = op == FsmOp.BranchIfFalse && skip == pc + 2 && jop == FsmOp.Jump;
            if (ok)
            {
                var item = At(end).op;
                ok = item is FsmOp.BranchIfFalse or FsmOp.Not;
            }
            return ok;
        }

        /// <summary>
        /// One condition: built-in tests joined by `not`, `and` and `or`, up to the
        /// branch that ends it. Anything that is not a built-in test is no condition.
        /// </summary>
        private (List<(Item kind, int at, int end, FsmStmt stmt)> items, int end)? CondItems(int pc)
        {
            var items = new List<(Item kind, int at, int end, FsmStmt stmt)>();
            while (true)
            {
                var (op, arg) = At(pc);
                if (op == FsmOp.Not) { items.Add((Item.Not, pc, 0, null)); pc++; continue; }
                if (op == FsmOp.BranchIfFalse)
                {
                    if (IsOrBranch(pc))
                    {
                        items.Add((Item.Or, pc, At(pc + 1).arg, null));
                        pc += 2;
                        continue;
                    }
                    // A branch landing on another condition item is an and; any other branch
                    // closes the condition.
                    if (At(arg).op is FsmOp.BranchIfFalse or FsmOp.Not)
                    {
                        items.Add((Item.And, pc, arg, null));
                        pc++;
                        continue;
                    }
                    return (items, pc);
                }
                (FsmStmt stmt, int next)? st;
                try { st = Stmt(pc); }
                catch (ParseError) { return null; }
                // A call or an exec of a prototype outside Predicates means there is no rule here;
                // the code is left for the statement parser.
                if (st == null || st.Value.stmt.IsCall || !Predicates.Contains(_protos[st.Value.stmt.Proto]))
                    return null;
                items.Add((Item.Term, pc, 0, st.Value.stmt));
                pc = st.Value.next;
            }
        }

        private enum Item { Term, Not, And, Or }

        /// <summary>Left to right: each join's right side is the items up to the
        /// place its jump goes to.</summary>
        private (FsmExpr e, int i) Expr(List<(Item kind, int at, int end, FsmStmt stmt)> items, int i, int end)
        {
            int AtItem(int c) => c < items.Count ? items[c].at : end;
            if (items[i].kind != Item.Term)
                throw new ParseError($"a condition at {items[i].at} starts with {items[i].kind}");
            FsmExpr lhs = new FsmExpr.Term(items[i].stmt);
            i++;
            while (i < items.Count && AtItem(i) < end)
            {
                var (kind, pos, jumpTo, _) = items[i];
                if (kind == Item.Not) { lhs = new FsmExpr.Not(lhs); i++; continue; }
                if (kind == Item.Term) throw new ParseError($"two terms in a row at {pos}");
                if (jumpTo > end) throw new ParseError($"{kind} at {pos} jumps to {jumpTo}, past {end}");
                int s = i + 1, o = s;
                while (o < items.Count && items[o].at < jumpTo) o++;
                if (s >= items.Count || items[s].at >= jumpTo)
                    throw new ParseError($"{kind} at {pos} has no right side");
                // The right side is parsed only up to the join's own jump target, which nests the
                // joins.
                var rhs = Expr(items, s, jumpTo).e;
                lhs = kind == Item.And ? new FsmExpr.And(lhs, rhs) : new FsmExpr.Or(lhs, rhs);
                i = o;
            }
            return (lhs, i);
        }

        /// <summary>
        /// A rule: a condition, its branch past the rule, the body done when it holds,
        /// and a jump to another state or a return.
        /// </summary>
        private (FsmRule rule, int cond, int next)? Rule(int pc)
        {
            var condWork = CondItems(pc);
            // A condition with no items means there is no rule at pc.
            if (condWork is not { items: { Count: > 0 } items, end: var condEnd })
                return null;
            var parsed = Expr(items, 0, condEnd);
            var e = parsed.e;
            if (parsed.i != items.Count)
                throw new ParseError($"condition at {pc} does not end at its branch");
            // The closing branch's operand is where the rule ends; it is checked against the real
            // end below.
            int cond = At(condEnd).arg;
            pc = condEnd + 1;
            var body = new List<FsmStmt>();
            while (true)
            {
                var st = Stmt(pc);
                if (st == null) break;
                body.Add(st.Value.stmt);
                pc = st.Value.next;
            }
            var (op, arg) = At(pc);
            FsmExit exit;
            // The state index is filled in later by Routine; here it is -1 and the raw address
            // travels back through the returned int.
            if (op == FsmOp.Jump) exit = FsmExit.To(-1);
            else if (op == FsmOp.Return) exit = FsmExit.Return(arg);
            else throw new ParseError($"rule at {pc}: no jump or return (op {op})");
            pc++;
            if (pc != cond)
                throw new ParseError($"rule's branch skips to {cond}, the rule ends at {pc}");
            // For a jump, arg is its raw target address; for an exit, it is unused by the caller.
            return (new FsmRule { Cond = e, Body = body, Exit = exit }, arg, pc);
        }
    }

    /// <summary>
    /// The order (condition terms, body, then During) is the order the arguments are checked, so
    /// the first bad one reported is the earliest of these.
    /// </summary>
    public static IEnumerable<FsmStmt> AllStmts(FsmRoutine r)
    {
        foreach (var s in r.States)
        {
            foreach (var u in s.Rules)
            {
                foreach (var t in u.Cond.Terms()) yield return t;
                foreach (var x in u.Body) yield return x;
            }
            foreach (var x in s.During) yield return x;
        }
    }

    // --- codegen: say it back, check against the file ---

    public static class Codegen
    {
        public static List<FsmInstr> Emit(FsmRoutine r, int @base, int protoCount,
                                          Func<int, int> target)
        {
            var k = new EmitContext { @base = @base, target = target, protoCount = protoCount, o = new List<FsmInstr>() };
            if (r.Asm != null)
            {
                // Carried as written; only branch targets are mapped.
                foreach (var i in r.Asm) k.o.Add(FsmOp.Branches(i.Op) ? i with { Arg = k.target(i.Arg) } : i);
                return k.o;
            }
            k.nloc = r.Locals.Count;
            // Coalesce every consecutive run of nulls (unread slots) into a SINGLE allocLocals N.
            int nullRun = 0;
            foreach (var v in r.Locals)
            {
                if (!v.HasValue) { nullRun++; continue; }
                // Runs of null slots are merged, so two adjacent allocLocals in the input would
                // not survive the round trip and fall back to raw.
                if (nullRun > 0) { k.o.Add(new FsmInstr(FsmOp.Alloc, nullRun)); nullRun = 0; }
                k.o.Add(new FsmInstr(FsmOp.PushImm, v.Value));
            }
            if (nullRun > 0) k.o.Add(new FsmInstr(FsmOp.Alloc, nullRun));
            k.o.Add(new FsmInstr(FsmOp.Jump, Here(ref k) + 1));

            var first = new int[r.States.Count];
            var jumps = new List<(int at, int state)>();
            for (int si = 0; si < r.States.Count; si++)
            {
                first[si] = Here(ref k);
                var s = r.States[si];
                foreach (var u in s.Rules)
                {
                    CondCode(u.Cond, ref k);
                    int jz = k.o.Count;
                    // This is a placeholder for the rule's branch, patched below once the end of
                    // the rule is known.
                    k.o.Add(default);
                    foreach (var st in u.Body) StmtCode(st, ref k);
                    if (u.Exit.IsReturn) k.o.Add(new FsmInstr(FsmOp.Return, u.Exit.Value));
                    else
                    {
                        // A rule names its next state by its index; the jump is filled
                        // in once every state's address is known.
                        if (u.Exit.Value < 0 || u.Exit.Value >= r.States.Count)
                            throw new ArgumentException($"a rule goes to state {u.Exit.Value} of {r.States.Count}");
                        jumps.Add((k.o.Count, u.Exit.Value));
                        k.o.Add(new FsmInstr(FsmOp.Jump, 0));
                    }
                    // The branch skips past the whole rule, exit included, which matches the check
                    // in Rule.
                    k.o[jz] = new FsmInstr(FsmOp.BranchIfFalse, Here(ref k));
                }
                foreach (var st in s.During) StmtCode(st, ref k);
                k.o.Add(new FsmInstr(FsmOp.Yield, first[si]));
            }
            // Every state's first address is known only now, so the forward jumps are patched
            // last.
            foreach (var (at, state) in jumps) k.o[at] = new FsmInstr(FsmOp.Jump, first[state]);
            return k.o;
        }

        internal struct EmitContext
        {
            public int @base;                   // the absolute address of o[0]
            public List<FsmInstr> o;            // the instructions emitted so far, appended in order
            public Func<int, int> target;       // an old branch operand to an absolute one
            public int protoCount;              // the table's size - a prototype index past it has no home
            public int nloc;                    // the machine's locals - an imm argument parks in the first slot past them
        }

        // The next instruction's address is exactly `@base + o.Count`.
        internal static int Here(ref EmitContext k) => k.@base + k.o.Count;

        internal static void StmtCode(FsmStmt s, ref EmitContext k)
        {
            if (s.IsCall)
            {
                foreach (var a in s.Args)
                    k.o.Add(a.Kind switch
                    {
                        FsmArgKind.Param => new FsmInstr(FsmOp.PushLocal, -a.Value),
                        FsmArgKind.Imm => new FsmInstr(FsmOp.PushImm, a.Value),
                        FsmArgKind.LocalValue => new FsmInstr(FsmOp.PushLocal, a.Value),
                        _ => new FsmInstr(FsmOp.PushLocalAddr, a.Value),
                    });
                // A call's target goes through the same mapping as branch operands.
                k.o.Add(new FsmInstr(FsmOp.Call, k.target(s.CallTarget)));
                return;
            }
            if (s.Proto < 0 || s.Proto >= k.protoCount) throw new ArgumentException($"prototype {s.Proto} is not in the table");
            int imms = 0;
            foreach (var a in s.Args)
                switch (a.Kind)
                {
                    case FsmArgKind.Imm:
                        // An immediate is parked in the next scratch slot past the
                        // routine's locals and referenced from there.
                        imms++;
                        k.o.Add(new FsmInstr(FsmOp.PushImm, a.Value));
                        // The slot numbering restarts for each statement, mirroring Stmt's
                        // per-statement parked slots.
                        k.o.Add(new FsmInstr(FsmOp.ArgLocalAddr, k.nloc + imms));
                        break;
                    case FsmArgKind.Param:
                        k.o.Add(new FsmInstr(FsmOp.ArgLocal, -a.Value));
                        break;
                    case FsmArgKind.Local:
                        k.o.Add(new FsmInstr(FsmOp.ArgLocalAddr, a.Value));
                        break;
                    default:
                        k.o.Add(new FsmInstr(FsmOp.ArgLocal, a.Value));
                        break;
                }
            k.o.Add(new FsmInstr(FsmOp.Exec, s.Proto));
            // Start carries the number of parked immediates; it is emitted only when there is at
            // least one.
            if (imms > 0) k.o.Add(new FsmInstr(FsmOp.Free, imms));
        }

        internal static void CondCode(FsmExpr e, ref EmitContext k)
        {
            switch (e)
            {
                case FsmExpr.Term t:
                    StmtCode(t.Op, ref k);
                    return;
                case FsmExpr.Not n:
                    CondCode(n.E, ref k);
                    // Not follows its operand, which is why the parser applies it to the term to
                    // its left.
                    k.o.Add(new FsmInstr(FsmOp.Not, 0));
                    return;
                case FsmExpr.And a:
                    CondCode(a.L, ref k);
                    int j1 = k.o.Count;
                    k.o.Add(default);
                    CondCode(a.R, ref k);
                    // The And branch skips over its right side, so its target marks where the
                    // right side ends.
                    k.o[j1] = new FsmInstr(FsmOp.BranchIfFalse, Here(ref k));
                    return;
                case FsmExpr.Or z:
                    CondCode(z.L, ref k);
                    // This branch hops over the jump that follows it; the jump then skips the
                    // right side.
                    k.o.Add(new FsmInstr(FsmOp.BranchIfFalse, Here(ref k) + 2));
                    int j = k.o.Count;
                    k.o.Add(default);
                    CondCode(z.R, ref k);
                    k.o[j] = new FsmInstr(FsmOp.Jump, Here(ref k));
                    return;
            }
        }
    }
}
