using System.Text;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace I76.Formats.Fsm;

/// <summary>
/// A mission script's names, as docs/mission-scripts.md, "Names". What the file records is the ids are numbers and the behavior is bytes; a sidecar
/// gives them names, and a name is used over a number when there is one, and a number when there is none. It is data, not a build input: re-cutting a
/// mission mints all the ids, and a script is found by its routine's body hash when the mission has been re-cut too, so a mission's names are one
/// file per generation rather than one for the work.
/// </summary>
public sealed class ScriptNames
{
    /// <summary>What the script is for.</summary>
    public string? Mission { get; set; }
    /// <summary>The FSM's file name this is the names of, because ids are minted in file order and a rebuilt FSM changes what they point at.</summary>
    public string? Fsm { get; set; }
    /// <summary>Thread names, by id (the thread's `#N`).</summary>
    public Dictionary<string, Note> Threads { get; } = [];
    /// <summary>Routines, by their stable key (their `@` + body hash): a name, the routine's fields' and variables' names, and its steps' names.</summary>
    public Dictionary<string, ScriptEntry> Scripts { get; } = [];
    /// <summary>Globals, by key, after `globalv`/`globaln`.</summary>
    public Dictionary<string, Note> Globals { get; } = [];
    /// <summary>Actors (the map's `type=`), by their per-mission key.</summary>
    public Dictionary<string, Note> Actors { get; } = [];
    /// <summary>Paths, by their per-mission key.</summary>
    public Dictionary<string, Note> Paths { get; } = [];
    /// <summary>Sounds, by their per-mission key.</summary>
    public Dictionary<string, Note> Sounds { get; } = [];

    public class Note
    {
        /// <summary>Short enough for a diff and for a line.</summary>
        public string? Name { get; set; }
        /// <summary>Another name the key is known by.</summary>
        public string? Alias { get; set; }
        /// <summary>What it is for, beyond one line.</summary>
        public string? Description { get; set; }
        /// <summary>
        /// A note is empty only when all three values are null.
        /// </summary>
        public bool IsEmpty => Name is null && Alias is null && Description is null;
    }

    public sealed class ScriptEntry : Note
    {
        /// <summary>A block-code argument's (`UInt1`) name, by the decompiled argument name (`arg0`, ...).</summary>
        public Dictionary<string, Note> Fields { get; } = [];
        /// <summary>An opcode operand's name, by its reference (`x`, `y`, ...).</summary>
        public Dictionary<string, Note> Variables { get; } = [];
        /// <summary>A step's name, by `step0`, ... (the decompiler's generated names for the FSM's step ids).</summary>
        public Dictionary<string, Note> Steps { get; } = [];
    }

    /// <summary>The names for this script: by routine key when the mission's own names are asked for and have it, otherwise by body hash
    /// (`@` + hash), for a routine that is in another mission too or whose key changed.</summary>
    public ScriptEntry? ScriptNote(string generic, string bodyHash, bool missionNotes)
    {
        // The mission's own entry takes precedence. The body-hash entry is used when mission notes
        // are not asked for, or when the routine key has none.
        if (missionNotes && Scripts.TryGetValue(generic, out var own)) return own;
        return Scripts.GetValueOrDefault("@" + bodyHash);
    }

    public static ScriptNames Read(string yaml)
    {
        var stream = new YamlStream();
        try
        {
            stream.Load(new StringReader(yaml));
        }
        catch (YamlException e)
        {
            throw new ScriptError($"names, line {e.Start.Line}: {e.Message}");
        }
        var r = new ScriptNames();
        // An empty file, or one whose root is not a mapping, gives an empty set of names rather
        // than an error.
        if (stream.Documents.Count == 0 || stream.Documents[0].RootNode is not YamlMappingNode root) return r;
        foreach (var (key, value) in root.Children)
        {
            var k = ((YamlScalarNode)key).Value ?? "";
            switch (k)
            {
                case "mission": r.Mission = Scalar(value); break;
                case "fsm": r.Fsm = Scalar(value); break;
                case "threads": Notes(value, r.Threads, nameFirst: true); break;
                case "globals": Notes(value, r.Globals, nameFirst: true); break;
                case "actors": Notes(value, r.Actors, nameFirst: false); break;
                case "paths": Notes(value, r.Paths, nameFirst: false); break;
                case "sounds": Notes(value, r.Sounds, nameFirst: false); break;
                case "scripts":
                    if (value is YamlMappingNode scripts)
                        foreach (var (name, body) in scripts.Children)
                        {
                            var e = new ScriptEntry();
                            // `Fill` reads only `name`, `alias` and `description`. The loop below
                            // reads `fields`, `variables` and `steps` from the same mapping.
                            Fill(e, body, nameFirst: true);
                            if (body is YamlMappingNode m)
                                foreach (var (mk, mv) in m.Children)
                                    switch (((YamlScalarNode)mk).Value)
                                    {
                                        case "fields": Notes(mv, e.Fields, nameFirst: true); break;
                                        case "variables": Notes(mv, e.Variables, nameFirst: true); break;
                                        case "steps": Notes(mv, e.Steps, nameFirst: true); break;
                                    }
                            // A later entry with the same key replaces an earlier one.
                            r.Scripts[((YamlScalarNode)name).Value ?? ""] = e;
                        }
                    break;
                // Unknown top-level keys are errors with their line number. Unknown keys inside an
                // entry are ignored by `Fill` and by the script switch.
                default: throw new ScriptError($"names, line {key.Start.Line}: unknown key '{k}'");
            }
        }
        return r;
    }

    /// <summary>
    /// An empty or missing scalar counts as no value, so a blank `name:` left from the template
    /// reads as null.
    /// </summary>
    private static string? Scalar(YamlNode n) => n is YamlScalarNode s && s.Value is { Length: > 0 } v ? v : null;

    private static void Notes(YamlNode n, Dictionary<string, Note> into, bool nameFirst)
    {
        if (n is not YamlMappingNode m) return;
        foreach (var (key, value) in m.Children)
        {
            var note = new Note();
            Fill(note, value, nameFirst);
            into[((YamlScalarNode)key).Value ?? ""] = note;
        }
    }

    private static void Fill(Note note, YamlNode v, bool nameFirst)
    {
        // Shorthand `key: text` fills the name for threads, globals and scripts, but fills the
        // description for actors, paths and sounds.
        if (v is YamlScalarNode)
        {
            if (nameFirst) note.Name = Scalar(v);
            else note.Description = Scalar(v);
            return;
        }
        if (v is not YamlMappingNode m) return;
        foreach (var (key, value) in m.Children)
            switch (((YamlScalarNode)key).Value)
            {
                case "name": note.Name = Scalar(value); break;
                case "alias": note.Alias = Scalar(value); break;
                case "description": note.Description = Scalar(value); break;
            }
    }

    /// <summary>A sidecar with everything the decompiler left blank, and the routine hashes to find it again by.</summary>
    public static string Template(MissionScriptDecompiler.Result r, string fsmHash)
    {
        var s = r.Script;
        var sb = new StringBuilder();
        sb.Append("# names for ").Append(s.Mission ?? "a mission").Append("'s script (docs/mission-scripts.md, \"Names\"); fill in what is known, delete the rest\n");
        if (s.Mission is { } m) sb.Append("mission: ").Append(m).Append('\n');
        sb.Append("fsm: ").Append(fsmHash).Append('\n');
        sb.Append("threads:\n");
        // Each entry is written as an empty `{}` mapping so the file parses before anything is
        // filled in. The trailing comment is a hint for whoever edits the file.
        foreach (var t in s.Threads) sb.Append("  ").Append(t.Name).Append(": {}   # runs ").Append(t.Script).Append('\n');
        sb.Append("scripts:\n");
        // `Scripts`, `Routines` and `BodyHashes` are indexed together, so they must have the same
        // order and length.
        for (var i = 0; i < s.Scripts.Count; i++)
        {
            var d = s.Scripts[i];
            var fr = r.Routines[i];
            sb.Append("  ").Append(d.Name).Append(":   # or @").Append(r.BodyHashes[i]).Append(" for this routine in every mission\n");
            sb.Append("    name:\n");
            if (d.Fields.Count > 0) sb.Append("    fields: {").Append(string.Join(", ", d.Fields.Select(f => f.Name + ": "))).Append("}\n");
            if (d.Variables.Count > 0) sb.Append("    variables: {").Append(string.Join(", ", d.Variables.Select(f => f.Name + ": "))).Append("}\n");
            if (fr.States.Count > 0) sb.Append("    steps: {").Append(string.Join(", ", Enumerable.Range(0, fr.States.Count).Select(i => $"step{i}: "))).Append("}\n");
        }
        sb.Append("globals:\n");
        foreach (var g in s.Globals) sb.Append("  ").Append(g.Name).Append(": {}   # ").Append(g.Value).Append('\n');
        sb.Append("actors:\n");
        foreach (var a in s.Actors) sb.Append("  ").Append(a.Key).Append(": {}\n");
        sb.Append("sounds:\n");
        foreach (var sn in s.Sounds) sb.Append("  ").Append(sn.Key).Append(": {}   # ").Append(sn.File).Append('\n');
        return sb.ToString();
    }

    /// <summary>Folds several missions' sidecars into one, every table by its keys as they are; where two sidecars have the same key, the last one read
    /// wins. The mission is the first one given, the FSM the last one given.</summary>
    public static ScriptNames Merge(IEnumerable<ScriptNames> all)
    {
        var r = new ScriptNames();
        foreach (var m in all)
        {
            // The first non-null mission is kept, and each later non-null FSM replaces the
            // previous one.
            r.Mission ??= m.Mission;
            if (m.Fsm is not null) r.Fsm = m.Fsm;
            foreach (var (dst, src) in new (Dictionary<string, Note>, Dictionary<string, Note>)[] {
                (m.Threads, r.Threads), (m.Globals, r.Globals), (m.Actors, r.Actors), (m.Paths, r.Paths), (m.Sounds, r.Sounds)})
                foreach (var (k, v) in dst) src[k] = v;
            // Script entries are replaced whole, not merged field by field. A later file's entry
            // drops an earlier one's fields, variables and steps.
            foreach (var (k, v) in m.Scripts) r.Scripts[k] = v;
        }
        return r;
    }
}

public sealed class ScriptError(string message) : Exception(message);

/// <summary>Reading and writing the decompiler's text form of conditions, actions and operands.</summary>
public static class ScriptText
{
    /// <summary>The comparisons, in the decompiler's vocabulary (`==`, `>`, `<`); `>=` and `<=` are not operators the opcodes have, and write
    /// `!(a < b)` (`!(a == b)`) instead.</summary>
    private static readonly Dictionary<string, string> Compare = new(StringComparer.OrdinalIgnoreCase) { ["isEqual"] = "==", ["isGreater"] = ">", ["isLesser"] = "<" };
    private static readonly Dictionary<string, string> CompareOp = new() { ["=="] = "isEqual", [">"] = "isGreater", ["<"] = "isLesser" };

    /// <summary>Words of the text form that are not names.</summary>
    public static readonly HashSet<string> Reserved = new(StringComparer.Ordinal) { "true", "false", "null", "stop", "restart", "next", "continue", "break", "actor", "path", "sound" };

    public static bool IsIdentifier(string s) => s.Length > 0 && (char.IsAsciiLetter(s[0]) || s[0] == '_') && s.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');
    /// <summary>An id in names.yaml: a word, not starting with `-` or `.` (both are how YAML reads a number).</summary>
    public static bool IsKey(string s) => s.Length > 0 && s[0] is not '-' and not '.' && s.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <summary>
    /// An operand of any other kind prints as `?`.
    /// </summary>
    public static string Operand(ScriptOperand o) => o switch { ScriptOperand.Name n => n.Id, ScriptOperand.Deref d => "*" + d.Id, ScriptOperand.Literal l => l.Value.ToString(), _ => "?" };

    /// <summary>An action as it is on a line: a call's operands in its parentheses, and `true` and `false` without any. To read, a bare name and an
    /// empty call are the same call.</summary>
    public static string Action(ScriptAction a) => a.Args.Count == 0 && (a.Op.Equals("true", StringComparison.OrdinalIgnoreCase) || a.Op.Equals("false", StringComparison.OrdinalIgnoreCase)) ? a.Op : a.Op + "(" + string.Join(", ", a.Args.Select(Operand)) + ")";

    public static string Cond(ScriptCond c) => c switch
    {
        ScriptCond.Test t when IsComparison(t) => $"{Operand(t.Op.Args[0])} {Compare[t.Op.Op]} {Operand(t.Op.Args[1])}",
        ScriptCond.Test t => Action(t.Op),
        ScriptCond.Not n when n.E is ScriptCond.Not || (n.E is ScriptCond.Test nt && !IsComparison(nt)) => "!" + Cond(n.E),
        ScriptCond.Not n => "!(" + Cond(n.E) + ")",
        ScriptCond.And a => (a.L is ScriptCond.And or ScriptCond.Or ? "(" + Cond(a.L) + ")" : Cond(a.L)) + " && " + (a.R is ScriptCond.Or ? "(" + Cond(a.R) + ")" : Cond(a.R)),
        ScriptCond.Or o => (o.L is ScriptCond.And or ScriptCond.Or ? "(" + Cond(o.L) + ")" : Cond(o.L)) + " || " + (o.R is ScriptCond.And ? "(" + Cond(o.R) + ")" : Cond(o.R)),
        _ => "?",
    };
    /// <summary>A comparison opcode that is not written as a call and has two operands reads as `x == y`; anything else stays a call.</summary>
    static bool IsComparison(ScriptCond.Test t) => t.Op is { IsCall: false, Args.Count: 2 } && Compare.ContainsKey(t.Op.Op);

    /// <summary>A reference (`actor.KEY`, `path.KEY`, `sound.KEY`) or a number (decimal, or hex with `0x`) (docs/mission-scripts.md, "Names").</summary>
    public static ScriptValue ParseValue(string s)
    {
        s = s.Trim();
        // Decimal is tried first, with a sign allowed. A string like `0x10` fails this check and
        // is handled by the hex branch.
        if (int.TryParse(s, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var d)) return new ScriptValue(d);
        // The hex value is read unsigned and then cast. For example, `0xFFFFFFFF` becomes -1, so
        // the full 32-bit range can be written.
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && uint.TryParse(s[2..], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var h)) return new ScriptValue((int)h);
        // The dot must come after at least one character, and only the three prefixes `actor`,
        // `path` and `sound` are accepted. The part after the dot must be a valid `IsKey`.
        if (s.IndexOf('.') is > 0 and var i
            && s[..i] switch { "actor" => RefKind.Actor, "path" => RefKind.Path, "sound" => RefKind.Sound, _ => (RefKind?)null } is { } kind
            && IsKey(s[(i + 1)..])) return ScriptValue.Ref(kind, s[(i + 1)..]);
        throw new ScriptError($"'{s}' is not a number or a reference (actor.KEY, path.KEY, sound.KEY)");
    }

    public static ScriptAction ParseAction(string s) { var l = new Lexer(s); var r = l.Call(allowBare: true); l.End(); return r; }
    public static ScriptCond ParseCond(string s) { var l = new Lexer(s); var r = l.Or(); l.End(); return r; }
    public static ScriptOperand ParseOperand(string s) { var l = new Lexer(s); var r = l.Operand(); l.End(); return r; }

    /// <summary>A hand-rolled recursive descent reader for the decompiler's condition grammar: `or`, `and`, `!`, parentheses, and a call or a comparison.</summary>
    private sealed class Lexer(string src)
    {
        string cfn = src;
        int _i;

        void Ws() { while (_i < cfn.Length && char.IsWhiteSpace(cfn[_i])) _i++; }
        ScriptError Err(string what) => new($"{what} at column {_i + 1} of \"{cfn}\"");
        public void End() { Ws(); if (_i < cfn.Length) throw Err("unexpected '" + cfn[_i..] + "'"); }
        bool Eat(string t)
        {
            Ws();
            // This is an ordinal, prefix-only match at the current position. Near the end of the
            // input, the shorter slice simply fails to match.
            if (string.CompareOrdinal(cfn, _i, t, 0, t.Length) != 0) return false;
            _i += t.Length;
            return true;
        }
        string Word()
        {
            Ws();
            var start = _i;
            while (_i < cfn.Length && (char.IsAsciiLetterOrDigit(cfn[_i]) || cfn[_i] is '-' or '.' or '_' || (cfn[_i] == '+' && _i == start))) _i++;
            return _i == start ? throw Err("expected a name or a number") : cfn[start.._i];
        }
        /// <summary>
        /// Both `||` and `&amp;&amp;` recurse on their right side, so `a || b || c` reads as `Or(a,
        /// Or(b, c))`, and `&amp;&amp;` binds tighter because `Or` is built from `And`.
        /// </summary>
        public ScriptCond Or() { var e = And(); return Eat("||") ? new ScriptCond.Or(e, Or()) : e; }
        ScriptCond And() { var e = Unary(); return Eat("&&") ? new ScriptCond.And(e, And()) : e; }
        ScriptCond Unary()
        {
            Ws();
            // A `!` only negates when it is not the start of `!=`, so `a != b` falls through to
            // the comparison path and gets the "write !(a == b)" error rather than being read as
            // `!` applied to `= b`.
            if (_i < cfn.Length && cfn[_i] == '!' && (_i + 1 >= cfn.Length || cfn[_i + 1] != '=')) { _i++; return new ScriptCond.Not(Unary()); }
            if (Eat("(")) { var e = Or(); return Eat(")") ? e : throw Err("expected ')'"); }
            // A call, or a lone `true`/`false` that is not compared with anything; everything else is an operand compared with another (`x == y`
            // is `isEqual(x, y)`).
            int l0 = _i; Ws(); var l = _i; while (_i < cfn.Length && (char.IsAsciiLetterOrDigit(cfn[_i]) || cfn[_i] == '_')) _i++;
            var word = cfn[l.._i]; Ws();
            // A bare `true` or `false` is a call unless a comparison follows. So `true` is the
            // call `true()`, but `true == x` compares the operand `true` with `x`.
            var isCall = ScriptText.IsIdentifier(word) && ((_i < cfn.Length && cfn[_i] == '(') || (word is "true" or "false" && !NextIsCompare()));
            _i = l0;
            if (isCall) return new ScriptCond.Test(Call(allowBare: true));
            var left = Operand(); Ws();
            // `==` is tried before `>` and `<`. Since `Eat` matches a prefix, `>=` matches `>`,
            // and the `=` left behind is caught on the next line.
            foreach (var (opTok, calleeName) in ScriptText.CompareOp)
                if (Eat(opTok))
                {
                    // For example, `a >= b` is rejected with a hint to write `!(a < b)`, because
                    // the opcodes only have `==`, `>` and `<`.
                    if (opTok is ">" or "<" && _i < cfn.Length && cfn[_i] == '=') throw Err($"no '{opTok}=': write !(a {(opTok == ">" ? "<" : ">")} b)");
                    var right = Operand();
                    return new ScriptCond.Test(new ScriptAction(calleeName, [left, right]));
                }
            if (Eat("!=")) throw Err("no '!=': write !(a == b)");
            throw Err("expected a call or a comparison (==, >, <)");
        }
        /// <summary>A call (`name(a, b)`), or, where allowed, a bare name (`name`); its operands are `*a`, `x`, `1` or `actor.b`.</summary>
        public ScriptAction Call(bool allowBare)
        {
            Ws();
            var s = _i;
            while (_i < cfn.Length && (char.IsAsciiLetterOrDigit(cfn[_i]) || cfn[_i] == '_')) _i++;
            var name = cfn[s.._i];
            if (!IsIdentifier(name)) throw Err("expected an operation name");
            var args = new List<ScriptOperand>();
            if (Eat("("))
            {
                if (!Eat(")"))
                {
                    // After a `(` that is not directly closed, there is at least one operand, so
                    // `f(,)` and `f(a,)` are errors.
                    do args.Add(Operand()); while (Eat(","));
                    if (!Eat(")")) throw Err("expected ',' or ')'");
                }
            }
            else if (!allowBare) throw Err("expected '('");
            return new ScriptAction(name, args);
        }
        /// <summary>Whether a comparison operator (`==`, `>`, `<`) comes next.</summary>
        bool NextIsCompare()
        {
            var i = _i; while (i < cfn.Length && char.IsWhiteSpace(cfn[i])) i++;
            return i < cfn.Length && (cfn[i] is '<' or '>' || (i + 1 < cfn.Length && cfn[i] == '=' && cfn[i + 1] == '='));
        }
        public ScriptOperand Operand()
        {
            Ws();
            if (Eat("*"))
            {
                var id = Word();
                // `*` must be followed by a variable name. For example, `*5` and `*actor.b` are
                // errors.
                return IsIdentifier(id) ? new ScriptOperand.Deref(id) : throw Err("'*" + id + "': * takes a variable");
            }
            if (Eat("&")) throw Err("'&' is not needed: a variable is passed by its address");
            var w = Word();
            // A plain identifier is a variable name. Anything else, such as a number or a dotted
            // reference, goes to `ParseValue`, whose error is reported again here with this
            // column.
            if (IsIdentifier(w) && !w.Contains('.')) return new ScriptOperand.Name(w);
            try { return new ScriptOperand.Literal(ParseValue(w)); }
            catch (ScriptError e) { throw Err(e.Message); }
        }
    }
}
