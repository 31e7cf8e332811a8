/*
 * compiles a parsed mission script source into a fresh FsmChunk, taking from the mission's
 * existing chunk only its emptiness flag, its path table and its path names. the chunk is filled
 * in a fixed order: actors, paths, sounds and globals are indexed first so that values, variable
 * initialisers and thread arguments can name them; scripts are then lowered to routines and
 * emitted in two passes; threads are bound last to routine addresses. the passes share the
 * name-to-index tables, the operation directory that grows as missing operations are met, and the
 * list of code references that CodeRef appends to and the second pass resolves. every source
 * problem surfaces as a ScriptError whose text names the script, step, rule or action.
 */
using System.Globalization;
using I76.Formats.Mission.Edit;

namespace I76.Formats.Fsm;

// a source into a chunk: its own tables and code. the operation directory is
// the source's (or the engine's standard list where it has none) and grows by
// the operations the source names that it lacks
public static class MissionScriptCompiler
{
    /// <summary>
    /// into is the mission's current chunk bytes; an empty array means the mission has none yet,
    /// and the result is then marked WasEmpty. placements are the mission's object placements,
    /// searched only for actors given by object name.
    /// </summary>
    public static FsmChunk Compile(MissionScriptSource doc, byte[] into,
        IReadOnlyList<byte[]>? placements = null)
    {
        FsmChunk target = into.Length == 0
            ? new FsmChunk { WasEmpty = true } : FsmChunk.Read(into);
        // a missing placements list counts as an empty one, so any actor given by object name then
        // fails in FindPlacement.
        return new Compiler(doc, target, placements ?? Array.Empty<byte[]>()).Run();
    }


    /// <summary>
    /// Compile makes a new instance for each call; the tables below are filled during Run and never
    /// reset.
    /// </summary>
    private sealed class Compiler(MissionScriptSource doc, FsmChunk target,
        IReadOnlyList<byte[]> placements)
    {
        // the names of the chunk's directory: the source's own where it has
        // one, the engine's where it has none
        private readonly List<string> _protos =
            [.. doc.Prototypes ?? (IEnumerable<string>)FsmVocabulary.Standard];
        /// <summary>
        /// name-to-index tables, ordinal and so case-sensitive; Run replaces each with the one
        /// Index builds, so a lookup before its table is built finds nothing.
        /// </summary>
        private Dictionary<string, int> _actors = new(StringComparer.Ordinal);
        private Dictionary<string, int> _paths = new(StringComparer.Ordinal);
        private Dictionary<string, int> _sounds = new(StringComparer.Ordinal);
        private Dictionary<string, int> _globals = new(StringComparer.Ordinal);
        private Dictionary<string, int> _scripts = new(StringComparer.Ordinal);
        // an entry an operand addresses: a script of this source by index and
        // offset, or a literal address
        private readonly List<(int Script, int Offset, int Literal)> _refs = [];

        public FsmChunk Run()
        {
            FsmChunk c = new() { WasEmpty = target.WasEmpty, PathTable = target.PathTable };
            // actors are indexed before globals because a global's value may name an actor; each
            // entry takes the actor's explicit id or, lacking one, the single placement of the
            // mission with that object name.
            _actors = Index(doc.Actors.Select(a => a.Key), "actor");
            foreach (ActorDef a in doc.Actors)
                c.Actors.Add(new FsmActorEntry(a.Label, a.Id ?? FindPlacement(a)));

            // PATHS
            //   only the names travel; a source that names paths must name
            //   the mission's own, in the same order
            List<PathEntry> existing = target.Paths;
            string[] names = doc.Paths.Count == 0
                ? MissionScriptDecompiler.Keys(existing.Select(x => x.Name))
                : [.. doc.Paths.Select(x => x.Key)];
            // the source's paths are compared by label, not by key, against the mission's names:
            // count and order must both match, e.g. labels a,b against mission names b,a fail even
            // though the sets are equal.
            if (doc.Paths.Count > 0 && (existing.Count != doc.Paths.Count
                || !existing.Select(x => x.Name).SequenceEqual(doc.Paths.Select(x => x.Label))))
                throw new ScriptError("the source names " + doc.Paths.Count + " paths ("
                    + Short(doc.Paths.Select(x => x.Label)) + "), the mission has " + existing.Count
                    + " (" + Short(existing.Select(x => x.Name)) + "): paths are edited with "
                    + "the path tool; decompile the mission again");
            _paths = Index(names, "path");

            // sound indices follow source order, and the chunk's sound list is filled in that same
            // order, so index n is the n-th file.
            _sounds = Index(doc.Sounds.Select(x => x.Key), "sound");
            foreach (SoundDef x in doc.Sounds)
                c.Sounds.Add(x.File);

            // a global's index is its position in Data; its value goes through Value, so it is a
            // number or the index of an actor, path or sound.
            _globals = Index(doc.Globals.Select(x => x.Name), "global");
            foreach (GlobalDef g in doc.Globals)
                c.Data.Add(Value(g.Value, "global " + g.Name));

            // two passes: a branch counts the instructions before it, and a
            // routine calls a later one. the first measures the routines with
            // every address at 0, the second emits them at their bases
            _scripts = Index(doc.Scripts.Select(x => x.Name), "script");
            // Routine resolves every operation the scripts name, so the directory reaches its
            // final size before either pass and both passes see the same prototype count.
            List<FsmRoutine> routines = [.. doc.Scripts.Select(Routine)];
            List<int> bases = [];
            int size = 0;
            foreach (FsmRoutine r in routines)
            {
                bases.Add(size);
                // the first pass only measures: every address is 0, and bases[i] is the sum of the
                // sizes before routine i, e.g. sizes 5 and 8 give bases 0 and 5 and a total of 13.
                size += FsmRoutines.Codegen.Emit(r, size, _protos.Count, _ => 0).Count;
            }
            for (int i = 0; i < routines.Count; i++)
            {
                List<FsmInstr> code = FsmRoutines.Codegen.Emit(routines[i], bases[i], _protos.Count, Addr);
                // if a routine emitted with real addresses came out at another size than measured,
                // every later base would be off, so the compile stops here.
                if (bases[i] != c.Code.Count)
                    throw new InvalidOperationException("routine size changed between passes");
                c.Code.AddRange(code);
            }

            foreach (ThreadDef t in doc.Threads)
            {
                // CodeRef appends a new reference for this thread, so it is _refs[^1] in the named
                // case below; the routine is its resolved address.
                int routine = Addr(CodeRef(t.Script, "thread " + t.Name));
                List<int> args;
                if (t.Named is not null)
                {
                    // globals under the script's own field names; exhaustive,
                    // and at most one to a name
                    (int s, int base0, _) = _refs[^1];
                    // s is -1 for a literal @N address, and a nonzero offset points inside a
                    // script; both are refused.
                    if (s < 0 || base0 != 0)
                        throw new ScriptError("thread " + t.Name
                            + ": fields by name need a script's start (use a list)");
                    ScriptDef sd = doc.Scripts[s];
                    if (sd.Asm is not null)
                        throw new ScriptError("thread " + t.Name + ": script " + sd.Name
                            + " is raw instructions; give its arguments as a list");
                    Dictionary<string, string> bound = new(StringComparer.Ordinal);
                    foreach ((string name, string global) in t.Named)
                        if (!bound.TryAdd(name, global))
                            throw new ScriptError("thread " + t.Name + ": field " + name + " twice");
                    // every bound name must be a field of the script, and the loop after requires
                    // every field to be bound, so names and fields match one to one.
                    foreach (string name in bound.Keys)
                        if (!sd.Fields.Any(x => x.Name == name))
                            throw new ScriptError("thread " + t.Name + ": script " + sd.Name
                                + " has no field " + name);
                    args = [];
                    // arguments go in the script's field order, not the order written in the
                    // thread, e.g. fields x,y bound as y=g1, x=g0 give the indices of g0 then g1.
                    foreach (FieldDef f in sd.Fields)
                    {
                        if (!bound.TryGetValue(f.Name, out string? g))
                            throw new ScriptError("thread " + t.Name + ": field " + f.Name
                                + " of " + sd.Name + " is not bound");
                        args.Add(Global(g, "thread " + t.Name));
                    }
                }
                else
                    args = [.. (t.Positional ?? []).Select(g => Global(g, "thread " + t.Name))];

                // the limit applies to named and positional arguments alike; 40 is the largest
                // count accepted.
                if (args.Count > 40)
                    throw new ScriptError($"thread {t.Name}: {args.Count} arguments "
                        + "(at most 40)");
                c.Threads.Add(new FsmThreadEntry(routine, args.ToArray()));
            }

            // the directory, with the operations the compile appended
            c.Prototypes.AddRange(_protos);
            return c;

            // an entry's address, from the bases the first pass measured
            int Addr(int id)
            {
                (int script, int offset, int literal) = _refs[id];
                // a script reference resolves to that script's base from the first pass plus its
                // offset, e.g. script 1 at base 5 with offset 2 gives 7; a literal reference
                // returns its number unchanged.
                return script >= 0 ? bases[script] + offset : literal;
            }
        }

        /// <summary>
        /// for error messages: at most six names are listed, with ", ..." when there are more, and
        /// "none" for an empty sequence.
        /// </summary>
        private static string Short(IEnumerable<string> s)
        {
            List<string> l = [.. s];
            return l.Count == 0 ? "none"
                : string.Join(", ", l.Take(6)) + (l.Count > 6 ? ", ..." : "");
        }

        // each key gets the next index; a name twice is an error
        private static Dictionary<string, int> Index(IEnumerable<string> keys, string what)
        {
            // the index is the count so far, so keys get 0, 1, 2 ... in order; matching is
            // ordinal, so names that differ only in case are distinct.
            Dictionary<string, int> map = new(StringComparer.Ordinal);
            foreach (string key in keys)
                if (!map.TryAdd(key, map.Count))
                    throw new ScriptError("two " + what + "s named " + key);
            return map;
        }

        // the placement of an actor given by object name: exactly one
        // placement of the mission must carry that name
        private byte[] FindPlacement(ActorDef a)
        {
            string? name = a.Object;
            if (name is null or "")
                throw new ScriptError("actor " + a.Key + ": neither id nor object");
            List<byte[]> matches = [.. placements.Where(p => MissionScriptDecompiler.ObjectName(p)
                .Equals(name, StringComparison.OrdinalIgnoreCase))];
            // none and several are both errors, and the message gives the count found.
            if (matches.Count != 1)
                throw new ScriptError("actor " + a.Key + ": "
                    + (matches.Count == 0 ? "no" : matches.Count.ToString(CultureInfo.InvariantCulture))
                    + " placements named " + name + " in the mission; give its id");
            return matches[0];
        }


        // the word a value takes: a number as it is, a reference by the
        // index of its table
        private int Value(ScriptValue v, string where)
        {
            // a value without a reference kind is a plain number and is returned as is.
            if (v.Kind is not { } kind)
                return v.Number;
            // any kind other than actor or path is looked up among the sounds.
            Dictionary<string, int> map = kind switch
            {
                RefKind.Actor => _actors,
                RefKind.Path => _paths,
                _ => _sounds,
            };
            if (!map.TryGetValue(v.Key, out int n))
                throw new ScriptError(where + ": no " + ScriptValue.RefPrefix(kind) + " "
                    + v.Key);
            return n;
        }

        // a thread's argument is a global of the source, by name
        private int Global(string name, string where)
            => _globals.TryGetValue(name, out int i) ? i
                : throw new ScriptError(where + ": no global " + name);


        private int CodeRef(string s, string where)
        {
            s = s.Trim();
            // "@" with decimal digits is a literal address; anything else after "@" falls through
            // and is looked up as a script name.
            if (s.StartsWith('@'))
            {
                if (int.TryParse(s[1..], NumberStyles.None, CultureInfo.InvariantCulture,
                        out int lit))
                {
                    _refs.Add((-1, 0, lit));
                    return _refs.Count - 1;
                }
            }
            int plus = s.IndexOf('+');
            string name = plus < 0 ? s : s[..plus].Trim();
            int offset = 0;
            // the offset must be plain decimal digits straight after '+', with no sign or spaces,
            // e.g. "main+3" gives offset 3 while "main+ 3" is an error.
            if (plus >= 0 && !int.TryParse(s[(plus + 1)..], NumberStyles.None,
                    CultureInfo.InvariantCulture, out offset))
                throw new ScriptError(where + ": '" + s + "' is not script or script+N");
            if (!_scripts.TryGetValue(name, out int script))
                throw new ScriptError(where + ": no script " + name);
            _refs.Add((script, offset, 0));
            return _refs.Count - 1;
        }

        // an operation the directory lacks is appended under the engine's
        // canonical spelling; a name the engine does not know is an error
        private int Proto(string name, string where)
        {
            // an exact match wins over a case-insensitive one, and among case-insensitive matches
            // the first in the directory wins.
            int i = _protos.IndexOf(name);
            // a procedure named in another case is the same procedure
            if (i < 0)
                i = _protos.FindIndex(p => p.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (i >= 0)
                return i;
            // only names the engine's vocabulary knows can be added, and the canonical spelling is
            // what enters the directory, so later lookups in any case find it.
            string? canon = FsmVocabulary.Canonical(name);
            if (canon is null)
                throw new ScriptError(where + ": no operation " + name);
            _protos.Add(canon);
            return _protos.Count - 1;
        }


        /// <summary>
        /// a script is either raw instructions, translated line by line, or structured steps, where
        /// each flattened step becomes one state.
        /// </summary>
        private FsmRoutine Routine(ScriptDef sd)
        {
            string where = "script " + sd.Name;

            if (sd.Asm is not null)
            {
                int i = 0;
                // i counts the lines from 0 so each error names the instruction's position.
                return new FsmRoutine { Asm = [.. sd.Asm.Select(l => AsmLine(l, $"{where} instruction {i++}"))] };
            }

            // the frame: parameters below the step results below the variables
            Dictionary<string, (bool Param, int I)> names = new(StringComparer.Ordinal);
            // fields and variables share one namespace, so a variable may not reuse a field's
            // name; each entry records whether it is a parameter and its position in its own list.
            for (int i = 0; i < sd.Fields.Count; i++)
                if (!names.TryAdd(Ident(sd.Fields[i].Name, where), (true, i)))
                    throw new ScriptError(where + ": " + sd.Fields[i].Name + " twice");
            for (int i = 0; i < sd.Variables.Count; i++)
                if (!names.TryAdd(Ident(sd.Variables[i].Name, where), (false, i)))
                    throw new ScriptError(where + ": " + sd.Variables[i].Name + " twice");
            // F is the field count; parameter addressing and the return exits below both depend on
            // it.
            int F = sd.Fields.Count;

            if (sd.Steps.Count == 0)
                throw new ScriptError(where + ": no steps");
            (List<ScriptLayout.Flat> flat, Dictionary<ScriptRule, int> arms) = ScriptLayout.Flatten(sd.Steps);
            // step ids map to the flattened index of their step, so a goto by id lands on that
            // state; ids pass the same identifier check as names.
            Dictionary<string, int> ids = [];
            foreach (ScriptLayout.Flat f in flat)
                if (f.Step.Id is { } id && !ids.TryAdd(Ident(id, where), f.Index))
                    throw new ScriptError(where + ": two steps with id " + id);

            // guards are rules every state checks, so they may not carry steps of their own.
            List<(ScriptRule R, int I)> guards = [.. sd.Guards.Select((g, i) => (g, i))];
            foreach ((ScriptRule r, int i) in guards)
                if (r.Steps is not null)
                    throw new ScriptError($"{where} guard {i}: a guard has no steps");

            List<FsmState> states = [];
            foreach (ScriptLayout.Flat at in flat)
            {
                string w = where + " step " + (at.Step.Id ?? "#" + at.Index);
                FsmState st = new();
                // guards come first in each state's rule list, ahead of the step's own rules, and
                // are built with no step, so their gotos are limited to stop or a step id.
                foreach ((ScriptRule r, int i) in guards)
                    st.Rules.Add(Rule(r, null, $"{where} guard {i}"));

                // a do or a wait_until step carries exactly one rule
                if (at.Step.Kind is StepKind.Do or StepKind.WaitUntil && at.Step.Rules.Count != 1)
                    throw new ScriptError($"{w}: a {at.Step.Kind} step has one rule");
                // only a wait names its rules by position in messages; a do or wait_until has just
                // the one.
                for (int i = 0; i < at.Step.Rules.Count; i++)
                    st.Rules.Add(Rule(
                        at.Step.Rules[i],
                        at,
                        at.Step.Kind == StepKind.Wait ? $"{w} rule {i}" : w));

                // a state with nothing to do while waiting still gets one statement, a call to the
                // null operation with no arguments, which adds null to the directory where it is
                // missing.
                if (at.Step.WhileWaiting is { } during)
                    st.During.AddRange(during.Select((a, i) => Act(a, $"{w} while_waiting {i}")));
                else
                    st.During.Add(new FsmStmt(Proto("null", w), [], -1));
                states.Add(st);
            }

            // locals keep their initial value where the variable has one, null otherwise.
            return new FsmRoutine
            {
                Fields = F,
                Locals = [.. sd.Variables.Select(v => v.Init is { } init
                    ? (int?)Value(init, where + " variable " + v.Name) : null)],
                States = states,
            };

            // fields are addressed as parameters counted from the far end, Param(F + 1 - i): with
            // three fields, field 0 is Param(4) and field 2 is Param(2). variables are Local(i +
            // 1), counted from 1.
            FsmArg Addr(ScriptOperand o, string at) => o switch
            {
                ScriptOperand.Name n when names.TryGetValue(n.Id, out var k) => k.Param
                    ? FsmArg.Param(F + 1 - k.I) : FsmArg.Local(k.I + 1),
                ScriptOperand.Name n => throw new ScriptError($"{at}: {n.Id} is no field or variable of {sd.Name}"),
                // * takes a variable, never a field
                ScriptOperand.Deref d when names.TryGetValue(d.Id, out var k) && !k.Param => FsmArg.LocalValue(k.I + 1),
                ScriptOperand.Deref d => throw new ScriptError($"{at}: *{d.Id}: * takes a variable"),
                ScriptOperand.Literal l => FsmArg.Imm(Value(l.Value, at)),
                _ => throw new InvalidOperationException(),
            };

            // a call to a script has operation -1 and a code reference; an operation call has
            // target -1.
            FsmStmt Act(ScriptAction a, string at)
            {
                if (a.Call is { } script)
                    return new FsmStmt(-1, [.. a.Args.Select(x => Addr(x, at))], CodeRef(script, at));
                // the operation is resolved before its arguments are read
                int op = Proto(a.Op, at);
                return new FsmStmt(op, [.. a.Args.Select(x => Addr(x, at))], -1);
            }

            // conditions nest freely with not, and and or; each leaf is an operation test, never a
            // script call.
            FsmExpr Cond(ScriptCond e, string at) => e switch
            {
                ScriptCond.Test { Op.IsCall: true } => throw new ScriptError(at + ": a call is not a condition"),
                ScriptCond.Test t => OpCheck(t, at),
                ScriptCond.Not n => new FsmExpr.Not(Cond(n.E, at)),
                ScriptCond.And a => new FsmExpr.And(Cond(a.L, at), Cond(a.R, at)),
                ScriptCond.Or o => new FsmExpr.Or(Cond(o.L, at), Cond(o.R, at)),
                _ => throw new InvalidOperationException(),
            };

            // an operation passes as a test if it is a known predicate, or if the engine's
            // vocabulary does not know it but the directory holds it, that is, an operation only
            // the source's own directory names.
            FsmExpr OpCheck(ScriptCond.Test t, string at)
            {
                // a condition is computed by a procedure that sets it; a
                // known procedure that sets none is a statement
                if (!FsmRoutines.Predicates.Contains(t.Op.Op)
                    && (FsmVocabulary.IsKnown(t.Op.Op) || !_protos.Contains(t.Op.Op)))
                    throw new ScriptError(at + ": " + t.Op.Op + " is not a test (it sets no condition)");
                return new FsmExpr.Term(Act(t.Op, at));
            }

            // a target of -1 ends the routine
            FsmExit Target(int n) => n != -1 ? FsmExit.To(n) : FsmExit.Return(F);

            // a rule with steps jumps to the first state of its arm; any other follows its goto
            // relative to the step, resolved to a flattened index or to a return.
            FsmExit Exit(ScriptRule r, ScriptLayout.Flat? at, string w)
            {
                if (r.Steps is not null)
                {
                    if (r.Goto.Kind != GotoKind.Default)
                        throw new ScriptError(w + ": a rule with steps of its own has no goto");
                    return FsmExit.To(arms[r]);
                }
                switch (r.Goto.Kind)
                {
                    // default goes to the step's continuation, restart to the step itself and next
                    // to the following step; all three need a step, so a guard falls to the error
                    // below.
                    case GotoKind.Default:
                        if (at is not null) return Target(at.Cont);
                        break;
                    case GotoKind.Stop:
                        return FsmExit.Return(F);
                    case GotoKind.Restart:
                        if (at is not null) return Target(at.Index);
                        break;
                    case GotoKind.Next:
                        if (at is not null)
                            return at.Next is int n
                                ? Target(n)
                                : throw new ScriptError(w + ": goto next in the last step of a list");
                        break;
                    // continue and break go to the enclosing repeat's two targets; with no loop
                    // the rule falls to the error below.
                    case GotoKind.Continue:
                        if (at?.Loop is var (c, _)) return Target(c);
                        break;
                    case GotoKind.Break:
                        if (at?.Loop is var (_, b)) return Target(b);
                        break;
                    // a goto by id works for guards and steps alike.
                    case GotoKind.Step:
                        return ids.TryGetValue(r.Goto.Step, out int s)
                            ? Target(s) : throw new ScriptError(w + ": no step " + r.Goto.Step);
                }
                // reached only by a guard whose goto is neither stop nor a step id, or by a step's
                // continue or break outside any repeat.
                throw new ScriptError(at is null
                    ? w + ": a guard's goto is stop or a step id"
                    : $"{w}: goto {r.Goto} outside a repeat");
            }

            FsmRule Rule(ScriptRule r, ScriptLayout.Flat? at, string w)
            {
                // a step's rule may carry steps only in a wait; guards with steps were already
                // refused in Routine.
                if (at is not null && r.Steps is not null && at.Step.Kind != StepKind.Wait)
                    throw new ScriptError(w + ": only the rules of a wait have steps of their own");
                return new FsmRule
                {
                    Cond = Cond(r.When, w),
                    Body = [.. r.Then.Select((a, i) => Act(a, $"{w} action {i}"))],
                    Exit = Exit(r, at, w),
                };
            }
        }

        // a name must be an identifier and no reserved word
        private static string Ident(string s, string where)
        {
            if (!ScriptText.IsIdentifier(s) || ScriptText.Reserved.Contains(s))
                throw new ScriptError(where + ": '" + s + "' is not a usable name");
            return s;
        }

        // an instruction by its mnemonic, or by opN where it has none
        private FsmInstr AsmLine(string line, string where)
        {
            // splits at the first run of whitespace into a mnemonic and the rest, which stays a
            // single operand.
            string[] parts = line.Trim().Split((char[]?)null, 2,
                StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                throw new ScriptError(where + ": empty");
            // the opcode is the mnemonic's position in the table, matched ignoring case; empty
            // table entries are skipped, so those codes can only be written as opN.
            int code = Array.FindIndex(FsmOp.Mnemonics, m => m.Length > 0
                && m.Equals(parts[0], StringComparison.OrdinalIgnoreCase));
            // opN must be lowercase op followed by decimal digits, e.g. op42 gives code 42.
            if (code < 0 && parts[0].StartsWith("op", StringComparison.Ordinal)
                && int.TryParse(parts[0][2..], NumberStyles.None, CultureInfo.InvariantCulture,
                    out int raw))
                code = raw;
            if (code < 0)
                throw new ScriptError(where + ": no instruction " + parts[0]);
            // an instruction written without an operand takes 0.
            string operand = parts.Length > 1 ? parts[1].Trim() : "0";

            // a branch takes a script address
            if (FsmOp.Branches(code))
                return new FsmInstr(code, CodeRef(operand, where));
            // a constructor takes the procedure in its operand, as #N or by
            // name
            if (code == 13)
                return operand.StartsWith('#')
                    && int.TryParse(operand[1..], NumberStyles.AllowLeadingSign,
                        CultureInfo.InvariantCulture, out int arg)
                    ? new FsmInstr(code, arg)
                    : new FsmInstr(code, Proto(operand, where));
            // every other instruction takes a signed decimal integer.
            if (!int.TryParse(operand, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture,
                    out int literal))
                throw new ScriptError(where + ": '" + operand + "' is not a number");
            return new FsmInstr(code, literal);
        }
    }
}
