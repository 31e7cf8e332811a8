using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace I76.Formats.Fsm;

/// <summary>
/// Turns a mission's FSM chunk into editable script source. Actors, paths, sounds, globals, scripts
/// and threads get names, taken from a notes file where it gives usable ones. Each script's states
/// are laid out as nested steps with guards and gotos, and a script kept as raw instructions is
/// listed as assembly.
/// </summary>
public static class MissionScriptDecompiler
{
    public sealed class Result
    {
        public required MissionScriptSource Script { get; init; }
        public required FsmChunk Chunk { get; init; }
        /// <summary>The call structure the code was cut into, in script order.</summary>
        public required List<FsmRoutine> Routines { get; init; }
        /// <summary>One fingerprint per script, for hanging notes on.</summary>
        public required List<string> BodyHashes { get; init; }
        public List<string> Warnings { get; } = [];
    }

    /// <summary>Parses the chunk and structures its scripts, together with any warnings that came up.</summary>
    public static Result Decompile(byte[] payload, string? mission = null, ScriptNames? names = null)
        => new Builder(FsmChunk.Read(payload), mission, names, ChunkHash(payload)).Run();

    /// <summary>What a notes file is keyed under when it has one per FSM chunk — a hash of the
    /// payload bytes.</summary>
    public static string ChunkHash(byte[] payload)
        => Convert.ToHexString(SHA256.HashData(payload))[..16].ToLowerInvariant();

    /// <summary>One fingerprint for a routine's bytes, RELOCATABLE: branch targets become offsets from
    /// the routine's own start and prototype operands become the prototype's name, while the opcodes
    /// stay absolute. Without that, adding a line above a routine would move every note filed under it.</summary>
    public static string RoutineHash(IReadOnlyList<FsmInstr> code, int from, int to, IReadOnlyList<string> protos)
    {
        var s = new StringBuilder();
        for (int p = from; p < to; p++)
        {
            int op = code[p].Op, arg = code[p].Arg;
            s.Append(op).Append(' ');
            // A branch target is written relative to the routine's start, so the hash survives the
            // routine moving. For example, a routine at 40 that branches to 45 contributes 5
            // wherever it sits. Targets outside the routine come out negative or past its length,
            // but they are still stable.
            if (FsmOp.Branches(op)) s.Append(arg - from);
            else if (op == 13 && arg >= 0 && arg < protos.Count) s.Append(protos[arg]);
            else s.Append(arg);
            s.Append(';');
        }
        // Only 12 hex digits, 48 bits of the SHA-256, are kept. That is enough to tell one chunk's
        // routines apart while staying short for a key in notes.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s.ToString())))[..12].ToLowerInvariant();
    }

    /// <summary>Keys the names actually get written under, one per given name, in order. Every
    /// character but ASCII letters, digits, '-', '.' and '_' is replaced by '_', a leading '-' or '.'
    /// gets a '_' in front, and a key already used is suffixed until it is unique.</summary>
    public static string[] Keys(IEnumerable<string> labels)
    {
        var used = new HashSet<string>();
        var keys = new List<string>();
        foreach (string label in labels)
        {
            var sb = new StringBuilder();
            foreach (char c in label) sb.Append(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.' || c == '_' ? c : '_');
            // An empty label would give an empty key, so it becomes "_". Several empty labels
            // become "_", "_2", ….
            string basic = sb.Length == 0 ? "_" : sb.ToString();
            // The prefix only goes in front. "-x" becomes "_-x" and keeps its original characters.
            if (basic[0] is '-' or '.') basic = "_" + basic;
            string key = basic;
            // The first duplicate gets "_2", then "_3" and so on. "a b" and "a_b" both clean to
            // "a_b", so the second becomes "a_b_2". A later label that is literally "a_b_2" then
            // becomes "a_b_2_2".
            for (int k = 2; !used.Add(key); k++) key = $"{basic}_{k}";
            keys.Add(key);
        }
        return [.. keys];
    }

    /// <summary>An actor's id as text, with the high bit of each byte cleared.</summary>
    public static string ObjectName(byte[] id) => Bin.CStr(id.Select(x => (byte)(x & 127)).ToArray());

    sealed class Builder
    {
        FsmChunk _chunk;
        string? _mission;
        ScriptNames? _names;
        string? _hash;
        readonly List<string> _warn;
        List<FsmRoutine> _routines;
        readonly List<string> _scriptNames;
        readonly List<int> _starts, _ends;
        readonly List<string> _hashes;
        string[] _actorKeys, _pathKeys, _soundKeys;
        readonly List<ScriptNames.ScriptEntry?> _notes;

        public Builder(FsmChunk c, string? mission, ScriptNames? names, string hash)
        {
            _chunk = c; _mission = mission; _names = names; _hash = hash; _warn = [];
            _routines = []; _scriptNames = []; _starts = []; _ends = []; _hashes = []; _notes = [];
            _actorKeys = _pathKeys = _soundKeys = [];
        }

        /// <summary>Whether the notes apply to this chunk as a whole: they name no chunk, or this one.</summary>
        bool MissionNotes => _names != null && (_names.Fsm == null || _names.Fsm == _hash);

        public Result Run()
        {
            string? recorded = _names?.Fsm;
            // Notes keyed to another chunk still apply by script hash. Actor, path, sound, global
            // and thread names are then ignored, because MissionNotes is false.
            if (recorded != null && recorded != _hash)
                _warn.Add($"the names were written for FSM chunk {recorded}, this one is {_hash}: only names keyed by a script's hash apply");

            var src = new MissionScriptSource { Mission = _mission };
            // The prototype table is written out only when it differs from the standard one. Most
            // sources carry none.
            if (!_chunk.Prototypes.SequenceEqual(FsmVocabulary.Standard)) src.Prototypes = [.. _chunk.Prototypes];

            _actorKeys = Keys(_chunk.Actors.Select(a => a.Label));
            for (int k = 0; k < _chunk.Actors.Count; k++)
            {
                var a = _chunk.Actors[k];
                // Notes are looked up by the cleaned key, not the raw label, so a renamed
                // duplicate finds its own entry.
                var note = MissionNotes ? _names!.Actors.GetValueOrDefault(_actorKeys[k]) : null;
                src.Actors.Add(new ActorDef { Key = _actorKeys[k], Label = a.Label, Id = a.Id,
                    Object = ObjectName(a.Id), Alias = note?.Alias, Description = note?.Description });
            }
            var paths = _chunk.Paths;
            _pathKeys = Keys(paths.Select(p => p.Name));
            for (int k = 0; k < paths.Count; k++)
                src.Paths.Add(new PathDef { Key = _pathKeys[k], Label = paths[k].Name, Points = paths[k].Points.Count,
                    Description = MissionNotes ? _names!.Paths.GetValueOrDefault(_pathKeys[k])?.Description : null });
            // Sounds are keyed by file name without extension. A name with no such part keeps the
            // whole string.
            _soundKeys = Keys(_chunk.Sounds.Select(s => Path.GetFileNameWithoutExtension(s) is { Length: > 0 } f ? f : s));
            for (int k = 0; k < _chunk.Sounds.Count; k++)
                src.Sounds.Add(new SoundDef { Key = _soundKeys[k], File = _chunk.Sounds[k],
                    Description = MissionNotes ? _names!.Sounds.GetValueOrDefault(_soundKeys[k])?.Description : null });

            // A routine starts wherever a thread enters and wherever an opcode-11 instruction points.
            var depthAt = new Dictionary<int, int>();
            // TryAdd keeps the cell count of the first thread entering at a pc. A later thread
            // with another count at the same pc does not change the depth passed to the split.
            foreach (var t in _chunk.Threads) depthAt.TryAdd(t.StartPc, t.Cells.Length);
            var starts = _chunk.Threads.Select(t => t.StartPc)
                .Concat(_chunk.Code.Where(i => i.Op == 11).Select(i => i.Arg));
            _routines = FsmRoutines.Split(_chunk.Code, _chunk.Prototypes, starts, pc => depthAt.TryGetValue(pc, out int d) ? d : null);

            // Where each script's code starts and ends once it is emitted again.
            int code = 0;
            foreach (var r in _routines)
            {
                // Emitting here only measures each routine's length. Starts and ends are running
                // sums: lengths 5 and 3 give [0,5) and [5,8). CodeRef, the thread lookup and the
                // hashes all rely on these ranges.
                int n = FsmRoutines.Codegen.Emit(r, code, _chunk.Prototypes.Count, x => x).Count;
                _starts.Add(code); _ends.Add(code + n); code += n;
            }

            // Script names, from the notes where they give a usable one.
            var idGlobal = new HashSet<string>();
            for (int k = 0; k < _routines.Count; k++)
            {
                string generic = $"script{k}";
                _hashes.Add(RoutineHash(_chunk.Code, _starts[k], _ends[k], _chunk.Prototypes));
                var note = _names?.ScriptNote(generic, _hashes[k], MissionNotes);
                _notes.Add(note);
                _scriptNames.Add(Pick(generic, note?.Name, idGlobal, "script"));
            }
            var fieldUse = new List<Dictionary<int, HashSet<FsmSlot>>>();
            var localUse = new List<Dictionary<int, HashSet<FsmSlot>>>();
            foreach (var r in _routines)
            {
                var f = new Dictionary<int, HashSet<FsmSlot>>();
                var v = new Dictionary<int, HashSet<FsmSlot>>();
                if (r.Asm == null) foreach (var s in FsmRoutines.AllStmts(r))
                {
                    if (s.IsCall) continue;
                    for (int k = 0; k < s.Args.Count; k++)
                    {
                        var slot = FsmVocabulary.SlotOf(_chunk.Prototypes[s.Proto], k);
                        // A field written as an actor and read as an actor counts as one kind of
                        // use. Typed only turns a value into a reference when exactly one kind is
                        // seen.
                        if (slot == FsmSlot.OutActor) slot = FsmSlot.Actor;
                        var arg = s.Args[k];
                        // Param operands count back from the end of the fields. With 3 fields,
                        // Value 2 maps to field 2 and Value 4 to field 0. Locals count from 1, so
                        // Value 1 is variable 0.
                        if (arg.Kind == FsmArgKind.Param) Add(f, r.Fields + 1 - arg.Value, slot);
                        else if (arg.Kind == FsmArgKind.Local) Add(v, arg.Value - 1, slot);
                    }
                }
                fieldUse.Add(f); localUse.Add(v);
            }

            // How each data cell is used, through the fields of the scripts the threads run.
            var cellUse = new Dictionary<int, HashSet<FsmSlot>>();
            var threadScript = new List<int>();
            foreach (var t in _chunk.Threads)
            {
                // This is -1 when the thread enters somewhere other than a script's start, for
                // example mid-routine. Such a thread's cells get no typing and are listed
                // positionally.
                int script = _starts.IndexOf(t.StartPc);
                threadScript.Add(script);
                // Cells map to fields by position only when the counts agree. Otherwise a cell
                // could be typed by an unrelated field's use.
                if (script < 0 || _routines[script].Asm != null || _routines[script].Fields != t.Cells.Length) continue;
                // The k check drops field indexes out of range for this thread. A stray Param
                // value must not index past Cells.
                foreach (var (k, fs) in fieldUse[script]) { if (k >= 0 && k < t.Cells.Length) foreach (var s in fs) Add(cellUse, t.Cells[k], s); }
            }

            var idGlobalG = new HashSet<string>();
            var globalNames = new List<string>();
            for (int k = 0; k < _chunk.Data.Count; k++)
            {
                // Globals are keyed by position ("g3"), since data cells have no label of their
                // own.
                var note = MissionNotes ? _names!.Globals.GetValueOrDefault($"g{k}") : null;
                string name = Pick($"g{k}", note?.Name, idGlobalG, "global");
                globalNames.Add(name);
                src.Globals.Add(new GlobalDef { Name = name, Value = Typed(_chunk.Data[k], cellUse.GetValueOrDefault(k)), Description = note?.Description });
            }
            for (int k = 0; k < _routines.Count; k++) src.Scripts.Add(Script(k, fieldUse[k], localUse[k]));

            var idThread = new HashSet<string>();
            for (int k = 0; k < _chunk.Threads.Count; k++)
            {
                var t = _chunk.Threads[k];
                var note = MissionNotes ? _names!.Threads.GetValueOrDefault($"thread{k}") : null;
                var th = new ThreadDef { Name = Pick($"thread{k}", note?.Name, idThread, "thread"), Alias = note?.Alias, Description = note?.Description, Script = CodeRef(t.StartPc) };
                // Every cell is checked before globalNames is indexed by cell, both in the named
                // and the positional listing.
                foreach (int c in t.Cells) if (c < 0 || c >= _chunk.Data.Count) throw new ScriptError($"thread {k} names data cell {c} of {_chunk.Data.Count}");
                int script = threadScript[k];
                // Extra bytes in a thread's entry cannot be represented in the source, so they
                // stop the build rather than being dropped.
                if (t.Spare.Length > 0) throw new ScriptError($"thread {k} has data past its parameters in its table entry");
                if (script >= 0 && _routines[script].Asm == null && _routines[script].Fields == t.Cells.Length)
                    // Each field of the script paired with the global its cell holds.
                    th.Named = [.. src.Scripts[script].Fields.Select((f, j) => (f.Name, globalNames[t.Cells[j]]))];
                else th.Positional = [.. t.Cells.Select(c => globalNames[c])];
                src.Threads.Add(th);
            }

            var result = new Result { Script = src, Chunk = _chunk, Routines = _routines, BodyHashes = _hashes };
            result.Warnings.AddRange(_warn);
            return result;
        }

        static void Add(Dictionary<int, HashSet<FsmSlot>> d, int k, FsmSlot s)
        { if (!d.TryGetValue(k, out var set)) d[k] = set = []; set.Add(s); }

        /// <summary>A value as a reference when it is used in exactly one kind of slot that names an
        /// actor, path or sound in range; a plain number otherwise.</summary>
        ScriptValue Typed(int v, IReadOnlyCollection<FsmSlot>? use)
        {
            // A cell or variable used as two kinds of slot, or not used at all, stays a plain
            // number rather than guessing one reference.
            if (use == null || use.Count != 1) return new ScriptValue(v, null, null);
            return Ref(use.First(), v) ?? new ScriptValue(v, null, null);
        }

        ScriptValue? Ref(FsmSlot slot, int v) => slot switch
        {
            FsmSlot.Actor when v >= 0 && v < _actorKeys.Length => ScriptValue.Ref(RefKind.Actor, _actorKeys[v]),
            FsmSlot.Path when v >= 0 && v < _pathKeys.Length => ScriptValue.Ref(RefKind.Path, _pathKeys[v]),
            FsmSlot.Sound when v >= 0 && v < _soundKeys.Length => ScriptValue.Ref(RefKind.Sound, _soundKeys[v]),
            _ => null,
        };

        /// <summary>The generic name, unless the notes give a usable identifier that is not reserved
        /// and not yet taken.</summary>
        string Pick(string generic, string? wanted, HashSet<string> used, string what)
        {
            // A note that repeats the generic name is treated like no note and gives no warning.
            if (!string.IsNullOrEmpty(wanted) && wanted != generic)
            {
                if (!ScriptText.IsIdentifier(wanted) || ScriptText.Reserved.Contains(wanted))
                    _warn.Add($"{what} {generic}: '{wanted}' is not a usable name");
                else if (!used.Add(wanted)) _warn.Add($"{what} {generic}: '{wanted}' is taken");
                else return wanted;
            }
            // The generic name is reserved even on fallback. A later note asking for it is then
            // reported as taken, not silently duplicated.
            used.Add(generic);
            return generic;
        }

        /// <summary>A code address as the script it falls in, plus the offset when it is not the
        /// script's start; '@' and the address when it falls in none.</summary>
        string CodeRef(int pc)
        {
            for (int q = 0; q < _starts.Count; q++)
                if (pc >= _starts[q] && pc < _ends[q])
                    return pc == _starts[q] ? _scriptNames[q] : _scriptNames[q] + "+" + (pc - _starts[q]);
            return "@" + pc;
        }

        /// <summary>Names one script's fields, variables and steps and lays its states out as nested
        /// steps, with the rules every state starts with alike as the script's guards.</summary>
        ScriptDef Script(int k, Dictionary<int, HashSet<FsmSlot>> fieldUse, Dictionary<int, HashSet<FsmSlot>> localUse)
        {
            var r = _routines[k];
            var note = _notes[k];
            var s = new ScriptDef { Name = _scriptNames[k], Alias = note?.Alias, Description = note?.Description };
            // A routine kept as raw instructions is listed as assembly.
            if (r.Asm != null) { s.Asm = [.. r.Asm.Select(Asm)]; return s; }
            var idLocal = new HashSet<string>();
            var fields = new List<string>();
            for (int j = 0; j < r.Fields; j++)
            {
                var fn = note?.Fields.GetValueOrDefault($"f{j}");
                string name = Pick($"f{j}", fn?.Name, idLocal, s.Name + " field");
                fields.Add(name); s.Fields.Add(new FieldDef { Name = name, Description = fn?.Description });
            }
            var vars = new List<string>();
            for (int j = 0; j < r.Locals.Count; j++)
            {
                var ln = note?.Variables.GetValueOrDefault($"v{j}");
                string name = Pick($"v{j}", ln?.Name, idLocal, s.Name + " variable");
                vars.Add(name);
                var init = r.Locals[j] is int v ? Typed(v, localUse.GetValueOrDefault(j)) : (ScriptValue?)null;
                s.Variables.Add(new VariableDef { Name = name, Init = init, Description = ln?.Description });
            }

            // The guards: with two states or more, the leading rules that all states share.
            int guards = 0;
            if (r.States.Count >= 2)
                while (r.States.All(q => q.Rules.Count > guards) && r.States.All(q => q.Rules[guards].Same(r.States[0].Rules[guards]))) guards++;

            // A return exit becomes -1 for the structurer. The guard rules are left out because
            // they appear once, as the script's guards.
            var arms = r.States.Select(q => q.Rules.Skip(guards).Select(u => u.Exit.IsReturn ? -1 : u.Exit.Value).ToList() as IReadOnlyList<int>).ToList();
            var st = new ScriptLayout.Structurer(arms);
            var nodes = st.Run();
            var steps = new ScriptStep[r.States.Count];
            var ruleOf = new Dictionary<(int s, int k), ScriptRule>();
            // Block fills steps[] and ruleOf as it walks. Both must be complete before the order
            // check and the goto pass below.
            s.Steps = Block(nodes);

            // The flattened steps must come in the states' order.
            var (blocks, branchAt) = ScriptLayout.Flatten(s.Steps);
            for (int p = 0; p < blocks.Count; p++)
                if (!ReferenceEquals(blocks[p].Step, steps[p])) throw new InvalidOperationException($"{s.Name}: the nesting does not keep the states' order");

            // Step ids the notes give, settled before any goto needs one.
            var ids = new string?[steps.Length];
            var usedIds = new HashSet<string>();
            for (int i = 0; i < steps.Length; i++)
            {
                var sn = note?.Steps.GetValueOrDefault($"step{i}");
                if (!string.IsNullOrEmpty(sn?.Name)) ids[i] = Pick($"step{i}", sn!.Name, usedIds, s.Name + " step");
                steps[i].Description = sn?.Description;
            }

            // Every rule without a branch gets its goto; a branch must start where its rule goes.
            for (int i = 0; i < blocks.Count; i++)
                for (int q = guards; q < r.States[i].Rules.Count; q++)
                {
                    var h = ruleOf[(i, q)];
                    if (h.Steps != null)
                    {
                        // A rule holding a branch has no goto of its own. Its target must be
                        // exactly the branch's first state, and a return can never hold a branch.
                        if (branchAt[h] != r.States[i].Rules[q].Exit.Value || r.States[i].Rules[q].Exit.IsReturn)
                            throw new InvalidOperationException($"{s.Name}: a branch does not start where its rule goes");
                        continue;
                    }
                    h.Goto = Goto(r.States[i].Rules[q].Exit, blocks[i]);
                }

            for (int q = 0; q < guards; q++)
            {
                var g0 = r.States[0].Rules[q];
                s.Guards.Add(new ScriptRule { When = Cond(g0.Cond), Then = [.. g0.Body.Select(Action)],
                    Goto = g0.Exit.IsReturn ? new ScriptGoto(GotoKind.Stop, null) : new ScriptGoto(GotoKind.Step, StepName(g0.Exit.Value)) });
            }

            // Ids are written last because StepName may still assign ids while the gotos and
            // guards are built.
            for (int i = 0; i < steps.Length; i++) steps[i].Id = ids[i];
            return s;

            List<ScriptNode> Block(List<ScriptLayout.Structurer.Node> nodes)
            {
                var a = new List<ScriptNode>();
                foreach (var node in nodes)
                {
                    if (node is ScriptLayout.Structurer.RepeatNode rep) { a.Add(new ScriptRepeat { Steps = Block(rep.Body) }); continue; }
                    var state = node as ScriptLayout.Structurer.StateNode;
                    if (state == null) continue;
                    var step = r.States[state.State];
                    var ss = new ScriptStep();
                    steps[state.State] = ss;
                    for (int q = guards; q < step.Rules.Count; q++)
                    {
                        var rule = step.Rules[q];
                        var hr = new ScriptRule { When = Cond(rule.Cond), Then = [.. rule.Body.Select(Action)] };
                        ruleOf[(state.State, q)] = hr;
                        ss.Rules.Add(hr);
                    }

                    // A rule that leads into a branch holds the branch's steps.
                    if (st.Arms.TryGetValue(state.State, out var arms))
                        foreach (var (rule, arm, target) in arms) ss.Rules[rule].Steps = Block(st.Branches[(state.State, arm)]);

                    // A lone call of the "null" prototype means nothing runs while waiting, so it
                    // is shown as absent rather than as one action.
                    ss.WhileWaiting = step.During.Count == 1 && !step.During[0].IsCall && _chunk.Prototypes[step.During[0].Proto] == "null"
                        ? null : [.. step.During.Select(Action)];
                    // A single unconditional rule without a branch is StepKind.Do. A single
                    // conditional rule is WaitUntil. Anything else, or any branch, is Wait.
                    ss.Kind = ss.Rules.Count == 1 && ss.Rules[0].When.IsTrue && ss.Rules[0].Steps == null ? StepKind.Do
                        : ss.Rules.Count == 1 && ss.Rules[0].Steps == null ? StepKind.WaitUntil : StepKind.Wait;
                    a.Add(ss);
                }
                return a;
            }

            string StepName(int i)
            {
                if (ids[i] == null)
                {
                    string id = $"step{i}";
                    while (!usedIds.Add(id)) id += "_"; // a tail can mint one a step already holds
                    ids[i] = id;
                }
                return ids[i]!;
            }

            ScriptGoto Goto(FsmExit e, ScriptLayout.Flat f)
            {
                int exit = e.IsReturn ? -1 : e.Value;
                // Falling through to the next step is checked first, so an exit that is also a
                // stop, restart or loop target is still written as the default.
                if (exit == f.Cont) return ScriptGoto.Default;
                if (exit == -1) return new(GotoKind.Stop, null);
                if (exit == f.Index) return new(GotoKind.Restart, null);
                // Continue goes to the enclosing loop's start and Break to its exit. These are
                // checked only after the plainer cases.
                if (f.Loop is (int c, _) && exit == c) return new(GotoKind.Continue, null);
                if (f.Loop is (_, int o) && exit == o) return new(GotoKind.Break, null);
                return new(GotoKind.Step, StepName(exit));
            }

            ScriptCond Cond(FsmExpr e) => e switch
            {
                FsmExpr.Term t => new ScriptCond.Test(Action(t.Op)),
                FsmExpr.Not n => new ScriptCond.Not(Cond(n.E)),
                FsmExpr.And a => new ScriptCond.And(Cond(a.L), Cond(a.R)),
                FsmExpr.Or o => new ScriptCond.Or(Cond(o.L), Cond(o.R)),
                _ => throw new InvalidOperationException(),
            };

            ScriptAction Action(FsmStmt u)
            {
                if (u.IsCall) return new ScriptAction("call", [.. u.Args.Select((a, i) => Operand(a, "", i))], CodeRef(u.CallTarget));
                var p = _chunk.Prototypes[u.Proto];
                return new ScriptAction(p, [.. u.Args.Select((a, i) => Operand(a, p, i))], null);
            }

            ScriptOperand Operand(FsmArg a, string p, int i) => a.Kind switch
            {
                FsmArgKind.Param => new ScriptOperand.Name(fields[r.Fields + 1 - a.Value]),
                FsmArgKind.Local => new ScriptOperand.Name(vars[a.Value - 1]),
                FsmArgKind.LocalValue => new ScriptOperand.Deref(vars[a.Value - 1]),
                // Constants in an actor, path or sound slot read as references; the rest stay numbers.
                _ => new ScriptOperand.Literal(Ref(FsmVocabulary.SlotOf(p, i), a.Value) ?? new ScriptValue(a.Value, null, null)),
            };
        }

        /// <summary>One instruction as text: its mnemonic, then a branch's target as a script
        /// reference, a prototype operand as the prototype's name, or the plain number.</summary>
        string Asm(FsmInstr i)
        {
            // Only opcodes 1 to 14 have mnemonics. Others print as "op" and the number.
            string m = i.Op is > 0 and < 15 ? FsmOp.Mnemonics[i.Op] : "op" + i.Op;
            // A prototype whose name is not an identifier prints as "#" and its index, so the
            // listing still reads back as one token.
            var a = !FsmOp.Branches(i.Op) ? i.Op == 13 && i.Arg >= 0 && i.Arg < _chunk.Prototypes.Count && ScriptText.IsIdentifier(_chunk.Prototypes[i.Arg]) ? _chunk.Prototypes[i.Arg]
                : i.Op == 13 ? "#" + i.Arg : i.Arg.ToString(CultureInfo.InvariantCulture) : CodeRef(i.Arg);
            return m + " " + a;
        }
    }
}
