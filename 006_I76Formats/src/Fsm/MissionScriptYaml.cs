/*
 * Converts a MissionScriptSource to and from YAML text. Writing builds a small tree of Y records
 * (scalars, mappings and lists, each marked for flow or block style) in a fixed section order. It
 * streams that tree through a YamlDotNet Emitter, then edits the text to add two header comment
 * lines and blank lines between sections. Reading loads the text with YamlDotNet's representation
 * model and walks the root mapping section by section, handing conditions, actions, operands and
 * values to the ScriptText parsers. Shared helpers check node shapes and allowed keys, and they
 * turn every failure into a ScriptError that starts with the YAML line.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.RepresentationModel;

namespace I76.Formats.Fsm;

/// <summary>
/// Mission scripts as YAML
/// (schema: mission-script.schema.json, next to this file and written at the top of
/// a saved file; the language: docs/mission-scripts.md). Round-trips through
/// MissionScriptSource.
/// </summary>
public static class MissionScriptYaml
{
    /// <summary>
    /// Written after "$schema=" in the first header line of each saved file, so a YAML language
    /// server can find the schema.
    /// </summary>
    public const string SchemaUrl =
        "https://schemas.example/src/I76.Formats/Fsm/mission-script.schema.json";

    /// <summary>Reads the JSON Schema shipped with this assembly.</summary>
    public static string Schema()
    {
        using Stream stream = typeof(MissionScriptYaml).Assembly.GetManifestResourceStream("mission-script.schema.json")!;
        using StreamReader reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    // A YAML value. Plain: true writes a scalar bare; otherwise a scalar is single-quoted only when it
    // would read as something else, so Extermination_II: 1 stays 1 and Let_The_Show_Begin stays an ID.
    // Flow: true writes [a, b, 1] and {k: v}. YM.Add leaves out an absent value.
    private abstract record Y;
    private sealed record YS(string V, bool Plain = false) : Y;
    private sealed record YM(List<(string K, Y V)> Items, bool Flow = false) : Y
    {
        /// <summary>
        /// Returns the same mapping so that adds can be chained; items keep insertion order, which
        /// becomes the output key order.
        /// </summary>
        public YM Add(string k, Y? v) { if (v is not null) { Items.Add((k, v)); } return this; }
    }
    private sealed record YL(List<Y> Items, bool Flow = false) : Y;
    private static YS S(string s) => new YS(s);
    private static YS? SOpt(string? s) => s is null ? null : new YS(s);
    /// <summary>
    /// Invariant culture keeps the digits and minus sign independent of the machine's locale, and
    /// Plain writes the number bare so that it reads back as a number.
    /// </summary>
    private static YS N(int v) => new YS(v.ToString(CultureInfo.InvariantCulture), true);

    /// <summary>
    /// Emits the sections in the order mission, prototypes, actors, paths, sounds, globals,
    /// scripts, threads; the section maps from actors onward are always added, even when empty.
    /// Fields that the reader fills in by itself are left out, such as a label equal to its key or
    /// an empty positional argument list.
    /// </summary>
    public static string Write(MissionScriptSource d)
    {
        YM r = new YM(new List<(string, Y)>());
        r.Add("mission", SOpt(d.Mission));
        // A null prototype list writes nothing, while an empty list writes "prototypes: []", so
        // the reader can tell the two apart.
        if (d.Prototypes is { } ps)
        {
            r.Add("prototypes", new YL(ps.Select(S).Cast<Y>().ToList(), Flow: true));
        }
        YM actors = new YM(new List<(string, Y)>());
        foreach (ActorDef a in d.Actors)
        {
            YM m = new YM(new List<(string, Y)>(), Flow: true);
            // The reader starts each label as the key, so a label is written only when it differs
            // from the key.
            if (a.Label != a.Key)
            {
                m.Add("label", S(a.Label));
            }
            m.Add("object", SOpt(a.Object));
            // The id is written as lowercase hex, 16 digits for the 8 bytes that Hex8 requires on
            // reading.
            if (a.Id is { } id) { m.Add("id", S(Convert.ToHexString(id).ToLowerInvariant())); }
            m.Add("alias", SOpt(a.Alias)).Add("description", SOpt(a.Description));
            actors.Add(a.Key, m);
        }
        r.Add("actors", actors);
        YM paths = new YM(new List<(string, Y)>());
        foreach (PathDef p in d.Paths)
        {
            YM m = new YM(new List<(string, Y)>(), Flow: true);
            if (p.Label != p.Key)
            {
                m.Add("label", S(p.Label));
            }
            m.Add("points", N(p.Points)).Add("description", SOpt(p.Description));
            paths.Add(p.Key, m);
        }
        r.Add("paths", paths);
        YM sounds = new YM(new List<(string, Y)>());
        foreach (SoundDef s in d.Sounds)
        {
            // A sound without a description collapses to "key: file"; the reader accepts that
            // scalar form as the file.
            sounds.Add(s.Key, s.Description is null
                ? S(s.File)
                : new YM(new List<(string, Y)> { ("file", S(s.File)), ("description", S(s.Description)) }, Flow: true));
        }
        r.Add("sounds", sounds);
        YM globals = new YM(new List<(string, Y)>());
        foreach (GlobalDef g in d.Globals)
        {
            // Same short form as sounds: an undescribed global is written as just its value.
            globals.Add(g.Name, g.Description is null
                ? Val(g.Value)
                : new YM(new List<(string, Y)> { ("value", Val(g.Value)), ("description", S(g.Description)) }, Flow: true));
        }
        r.Add("globals", globals);
        YM scripts = new YM(new List<(string, Y)>());
        foreach (ScriptDef s in d.Scripts)
        {
            scripts.Add(s.Name, Script(s));
        }
        r.Add("scripts", scripts);
        YM threads = new YM(new List<(string, Y)>());
        foreach (ThreadDef t in d.Threads)
        {
            YM m = new YM(new List<(string, Y)>(), Flow: true);
            m.Add("script", S(t.Script));
            // Named arguments win over positional ones. Positional arguments are written only when
            // there are some, because the reader supplies an empty positional list when args is
            // absent.
            if (t.Named is { } named)
            {
                m.Add("args", new YM(named.Select(x => (x.Item1, (Y)S(x.Item2))).ToList(), Flow: true));
            }
            else if (t.Positional is { Count: > 0 } pos)
            {
                m.Add("args", new YL(pos.Select(S).Cast<Y>().ToList(), Flow: true));
            }
            m.Add("alias", SOpt(t.Alias)).Add("description", SOpt(t.Description));
            threads.Add(t.Name, m);
        }
        r.Add("threads", threads);

        // A "\n" newline gives LF line endings on every platform; the split on '\n' below relies
        // on this.
        StringWriter w = new StringWriter { NewLine = "\n" };
        // Sets a two-space indent and indents sequences under their key. The very wide line width
        // keeps long conditions from being wrapped onto several lines.
        Emitter emitter = new Emitter(w, new EmitterSettings(2, int.MaxValue, false, 1024, false, true, "\n", false));
        emitter.Emit(new StreamStart());
        // Implicit document start and end keep the "---" and "..." markers out of the output.
        emitter.Emit(new DocumentStart(null, null, true));
        Emit(emitter, r);
        emitter.Emit(new DocumentEnd(isImplicit: true));
        emitter.Emit(new StreamEnd());
        string body = w.ToString();
        StringBuilder sb = new StringBuilder();
        // Two header comment lines: the schema hint and a title that names the mission when there
        // is one.
        sb.Append("# yaml-language-server: $schema=").Append(SchemaUrl).Append('\n');
        sb.Append("# I26 mission script").Append(d.Mission is { } m0 ? " for " + m0 : "").Append(" (the format: docs/mission-scripts.md)\n");
        // A blank line before each top-level key and before each script.
        bool inScripts = false;
        // Any line that starts at column 0 is a top-level key and gets a blank line before it.
        // Inside scripts, a line with exactly two leading spaces starts a new script. For example,
        // "scripts:" sets inScripts, "  patrol:" gets a blank line, "    steps:" does not, and
        // "threads:" clears inScripts again.
        foreach (string line in body.Split('\n'))
        {
            // Drops empty lines, including the one left by the final newline, so the only blank
            // lines are the ones inserted here.
            if (line.Length == 0) { continue; }
            if (line[0] != ' ' && line[0] != '-')
            {
                sb.Append('\n');
                inScripts = line.StartsWith("scripts:", StringComparison.Ordinal);
            }
            else if (inScripts && line.Length > 2 && line[0] == ' ' && line[1] == ' '
                && line[2] != ' ' && line[2] != '-')
            {
                sb.Append('\n');
            }
            sb.Append(line).Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// A reference value is written as its text, and a number is written bare through N.
    /// </summary>
    private static Y Val(ScriptValue v) => v.IsRef ? S(v.ToString()) : N(v.Number);

    /// <summary>
    /// Keys come in the order alias, description, then either asm alone or fields, variables,
    /// guards and steps.
    /// </summary>
    private static Y Script(ScriptDef s)
    {
        YM m = new YM(new List<(string, Y)>());
        m.Add("alias", SOpt(s.Alias)).Add("description", SOpt(s.Description));
        // An asm script returns early, because the reader rejects asm together with steps, fields,
        // variables or guards.
        if (s.Asm is { } asm)
        {
            m.Add("asm", new YL(asm.Select(S).Cast<Y>().ToList(), false));
            return m;
        }
        if (s.Fields.Count > 0)
        {
            // If no field has a description, the fields are written as a flow list of names.
            // Otherwise they form a block list where described fields become {name, description}
            // maps and the rest stay bare names.
            m.Add("fields", s.Fields.All(f => f.Description is null)
                ? new YL(s.Fields.Select(f => (Y)S(f.Name)).ToList(), Flow: true)
                : new YL(s.Fields.Select(f => (Y)(f.Description is null ? S(f.Name) : new YM(
                    new List<(string, Y)> { ("name", S(f.Name)), ("description", S(f.Description)) }, Flow: true))).ToList(), Flow: false));
        }
        if (s.Variables.Count > 0)
        {
            // Flow style only when no variable has a description and there are at most 8, e.g.
            // three plain variables give {a: 0, b: null, c: 1}; nine give a block mapping.
            YM v = new YM(new List<(string, Y)>(), Flow: s.Variables.All(x => x.Description is null) && s.Variables.Count <= 8);
            foreach (VariableDef d in s.Variables)
            {
                // A missing init is written as a bare null, which Init on the read side turns back
                // into a missing init.
                Y init = d.Init is { } x ? Val(x) : new YS("null", true);
                v.Add(d.Name, d.Description is null ? init : new YM(
                    new List<(string, Y)> { ("value", init), ("description", S(d.Description)) }, Flow: true));
            }
            m.Add("variables", v);
        }
        if (s.Guards.Count > 0)
        {
            m.Add("guards", new YL(s.Guards.Select(Rule).Cast<Y>().ToList(), Flow: false));
        }
        // Steps are always written, even as an empty list, because the reader throws on a non-asm
        // script with no steps.
        m.Add("steps", Nodes(s.Steps));
        return m;
    }

    private static YL Nodes(List<ScriptNode> nodes) => new YL(nodes.Select(Node).ToList(), Flow: false);

    /// <summary>
    /// Turns a step node into a mapping whose shape key (repeat, do, wait_until or wait) matches
    /// what ReadNode requires: exactly one such key.
    /// </summary>
    private static Y Node(ScriptNode n)
    {
        if (n is ScriptRepeat rep)
        {
            return new YM(new List<(string, Y)> { ("repeat", Nodes(rep.Steps)) });
        }
        // Every node that is not a repeat is treated as a step.
        ScriptStep st = (ScriptStep)n;
        YM m = new YM(new List<(string, Y)>());
        m.Add("id", SOpt(st.Id)).Add("description", SOpt(st.Description));
        switch (st.Kind)
        {
            case StepKind.Do:
                // A do step always writes its list, even as "do: []", so that the shape key is
                // present for the reader.
                m.Add("do", Actions(st.Rules[0].Then, true));
                m.Add("goto", Goto(st.Rules[0].Goto));
                break;
            case StepKind.WaitUntil:
                // The condition is this step's single rule; then and goto are omitted when empty,
                // and ReadNode places them back on that rule.
                m.Add("wait_until", CondY(st.Rules[0].When));
                m.Add("then", Actions(st.Rules[0].Then, false));
                m.Add("goto", Goto(st.Rules[0].Goto));
                break;
            default:
                // An empty rule list is written as "wait: []", since an empty block sequence has
                // no item lines to show.
                m.Add("wait", new YL(st.Rules.Select(Rule).Cast<Y>().ToList(), Flow: st.Rules.Count == 0));
                break;
        }
        // An empty while_waiting list is still written as [], which reads back as an empty list
        // rather than null.
        if (st.WhileWaiting is { } below) { m.Add("while_waiting", Actions(below, true)); }
        return m;
    }

    /// <summary>
    /// When is always written, because the reader requires it for guards and wait rules. Then and
    /// goto are left out when empty, and nested steps are added only when present.
    /// </summary>
    private static YM Rule(ScriptRule r)
    {
        YM m = new YM(new List<(string, Y)>());
        m.Add("when", CondY(r.When));
        m.Add("then", Actions(r.Then, false));
        m.Add("goto", Goto(r.Goto));
        if (r.Steps is { } body) { m.Add("steps", Nodes(body)); }
        return m;
    }

    private static YS CondY(ScriptCond c)
    {
        string s = ScriptText.Cond(c);
        // Only the texts true and false are written bare, so they stay booleans to YAML readers
        // instead of being single-quoted by NotAString.
        return new YS(s, s is "true" or "false");
    }

    /// <summary>
    /// The default kind means there is no goto, so the key is left out.
    /// </summary>
    private static Y? Goto(ScriptGoto g) => g.Kind != default(GotoKind) ? S(g.ToString()) : null;

    /// <summary>
    /// Returns null for no actions unless emptyList asks for [], and returns a bare scalar for one
    /// plain action. Any other case, including any call, becomes a block list.
    /// </summary>
    private static Y? Actions(List<ScriptAction> a, bool emptyList)
    {
        if (a.Count == 0)
        {
            return emptyList ? new YL(new List<Y>(), Flow: true) : null;
        }
        if (a.Count == 1 && !a[0].IsCall)
        {
            return S(ScriptText.Action(a[0]));
        }
        return new YL(a.Select(Action).ToList(), Flow: false);
    }

    /// <summary>
    /// A call becomes {call: name, args: [...]}, and a literal number argument is written bare so
    /// it stays numeric.
    /// </summary>
    private static Y Action(ScriptAction a)
    {
        if (!a.IsCall)
        {
            return S(ScriptText.Action(a));
        }
        return new YM(new List<(string, Y)>
        {
            ("call", S(a.Call!)),
            ("args", new YL(a.Args.Select(x =>
                (Y)new YS(ScriptText.Operand(x), x is ScriptOperand.Literal l && !l.Value.IsRef)).ToList(), Flow: true))
        }, Flow: true);
    }

    // A scalar that YAML would read as something other than a string.
    private static readonly Regex NotAString = new Regex(
        @"^(|~|null|Null|NULL|true|True|TRUE|false|False|FALSE|yes|Yes|YES|no|No|NO|on|On|ON|off|Off|OFF|y|Y|n|N|" +
        @"[-+]?[0-9_]+|0o[0-7]+|0x[0-9a-fA-F]+|" +
        @"[-+]?(\.[0-9]+|[0-9][0-9_]*(\.[0-9_]*)?)([eE][-+]?[0-9]+)?|" +
        @"[-+]?\.(inf|Inf|INF)|\.(nan|NaN|NAN))$");

    /// <summary>
    /// Recursively turns a Y tree into emitter events: one scalar, or a start event, the children
    /// in order, and an end event.
    /// </summary>
    private static void Emit(IEmitter e, Y y)
    {
        switch (y)
        {
            case YS s:
                // Style is chosen in this order: text with a newline is double-quoted, then Plain
                // is honoured, then NotAString forces single quotes. Anything else is left to the
                // emitter. For example, S("1") becomes '1' while N(1) becomes 1.
                ScalarStyle style = s.V.Contains('\n') ? ScalarStyle.DoubleQuoted
                    : s.Plain ? ScalarStyle.Plain
                    : NotAString.IsMatch(s.V) ? ScalarStyle.SingleQuoted : ScalarStyle.Any;
                e.Emit(new Scalar(AnchorName.Empty, TagName.Empty, s.V, style, true, true));
                break;
            case YM m:
                e.Emit(new MappingStart(AnchorName.Empty, TagName.Empty, true, m.Flow ? MappingStyle.Flow : MappingStyle.Block));
                foreach (var (k, v) in m.Items)
                {
                    // Keys go through S as well, so a key such as "1" or "yes" is single-quoted
                    // and stays a string.
                    Emit(e, S(k));
                    Emit(e, v);
                }
                e.Emit(new MappingEnd());
                break;
            case YL l:
                e.Emit(new SequenceStart(AnchorName.Empty, TagName.Empty, true, l.Flow ? SequenceStyle.Flow : SequenceStyle.Block));
                foreach (Y i in l.Items)
                {
                    Emit(e, i);
                }
                e.Emit(new SequenceEnd());
                break;
        }
    }

    // ---- reader -------------------------------------------------------------

    public static MissionScriptSource Read(string text)
    {
        // Loads the text and rebuilds the source. Only the first document is used, and any unknown
        // top-level key is an error.
        YamlStream stream = new YamlStream();
        try
        {
            stream.Load(new StringReader(text));
        }
        catch (YamlException x)
        {
            // Parse errors from YamlDotNet are rethrown as a ScriptError in the same "line N:
            // message" form as this reader's own errors.
            throw new ScriptError($"line {x.Start.Line}: {x.Message}");
        }
        // Text with no document, such as an empty string, reads as an empty source.
        if (stream.Documents.Count == 0)
        {
            return new MissionScriptSource();
        }
        YamlMappingNode root = Map(stream.Documents[0].RootNode, "the file");
        MissionScriptSource d = new MissionScriptSource();
        foreach (var (k, v) in Entries(root, "the file", "mission", "prototypes", "actors", "paths", "sounds", "globals", "scripts", "threads"))
        {
            switch (k)
            {
                case "mission":
                    d.Mission = Opt(v);
                    break;
                case "prototypes":
                    // Every prototype must be a scalar.
                    d.Prototypes = Seq(v, k).Select(x => Str(x, k)).ToList();
                    break;
                case "actors":
                    foreach (var (name, n) in Entries(Map(v, k), k))
                    {
                        // Actor keys must pass ScriptText.IsKey; globals, scripts and threads are
                        // not checked this way.
                        Key(name, n, "actor");
                        ActorDef a = new ActorDef { Key = name, Label = name };
                        // Shorthand form: a bare scalar under the key is the object.
                        if (n is YamlScalarNode)
                        {
                            a.Object = Str(n, name);
                        }
                        else
                        {
                            foreach (var (f, face) in Entries(Map(n, $"actor {name}"), $"actor {name}", "label", "object", "id", "alias", "description"))
                            {
                                switch (f)
                                {
                                    case "label": a.Label = Str(face, f); break;
                                    case "object": a.Object = Str(face, f); break;
                                    // The actor key is passed in so that the error names the
                                    // actor.
                                    case "id": a.Id = Hex8(face, name); break;
                                    case "alias": a.Alias = Opt(face); break;
                                    case "description": a.Description = Opt(face); break;
                                }
                            }
                        }
                        d.Actors.Add(a);
                    }
                    break;
                case "paths":
                    foreach (var (name, n) in Entries(Map(v, k), k))
                    {
                        Key(name, n, "path");
                        PathDef p = new PathDef { Key = name, Label = name };
                        // A path can be a mapping, or a scalar that becomes its label; an empty or
                        // null scalar leaves the label as the key.
                        if (n is YamlMappingNode)
                        {
                            foreach (var (f, face) in Entries(Map(n, $"path {name}"), $"path {name}", "label", "points", "description"))
                            {
                                switch (f)
                                {
                                    case "label": p.Label = Str(face, f); break;
                                    case "points": p.Points = Int(face, f); break;
                                    case "description": p.Description = Opt(face); break;
                                }
                            }
                        }
                        else if (Opt(n) is { } short_) { p.Label = short_; }
                        d.Paths.Add(p);
                    }
                    break;
                case "sounds":
                    foreach (var (name, n) in Entries(Map(v, k), k))
                    {
                        Key(name, n, "sound");
                        // Scalar form sets only the file; the mapping form needs a file key and
                        // may add a description.
                        if (n is YamlScalarNode)
                        {
                            d.Sounds.Add(new SoundDef { Key = name, File = Str(n, name) });
                        }
                        else
                        {
                            string? file = null, note = null;
                            foreach (var (f, face) in Entries(Map(n, $"sound {name}"), $"sound {name}", "file", "description"))
                            {
                                // Entries allows only file and description, so every other key
                                // here is description.
                                if (f == "file") { file = Str(face, f); } else { note = Opt(face); }
                            }
                            d.Sounds.Add(new SoundDef { Key = name, File = file ?? throw Err(n, $"sound {name}: no file"), Description = note });
                        }
                    }
                    break;
                case "globals":
                    foreach (var (name, n) in Entries(Map(v, k), k))
                    {
                        // A scalar is parsed straight into the value. In mapping form a value key
                        // is required, enforced by had.
                        if (n is YamlScalarNode)
                        {
                            d.Globals.Add(new GlobalDef { Name = name, Value = Value(n) });
                        }
                        else
                        {
                            GlobalDef g = new GlobalDef { Name = name };
                            bool had = false;
                            foreach (var (f, face) in Entries(Map(n, $"global {name}"), $"global {name}", "value", "description"))
                            {
                                if (f == "value") { g.Value = Value(face); had = true; }
                                else { g.Description = Opt(face); }
                            }
                            if (!had) { throw Err(n, $"global {name}: no value"); }
                            d.Globals.Add(g);
                        }
                    }
                    break;
                case "scripts":
                    foreach (var (name, n) in Entries(Map(v, k), k))
                    {
                        // Each script is read and checked by ReadScript in document order.
                        d.Scripts.Add(ReadScript(name, n));
                    }
                    break;
                case "threads":
                    foreach (var (name, n) in Entries(Map(v, k), k))
                    {
                        string? script = null;
                        // Script starts empty and is set after the loop, which throws if no script
                        // key was seen.
                        ThreadDef t = new ThreadDef { Name = name, Script = "" };
                        foreach (var (f, face) in Entries(Map(n, $"thread {name}"), $"thread {name}", "script", "args", "alias", "description"))
                        {
                            switch (f)
                            {
                                case "script":
                                    script = Str(face, f);
                                    break;
                                case "args":
                                    // A list gives positional arguments; anything else must be a
                                    // mapping and gives named pairs in document order.
                                    if (face is YamlSequenceNode seq)
                                    {
                                        t.Positional = seq.Children.Select(c => Str(c, f)).ToList();
                                    }
                                    else
                                    {
                                        t.Named = Entries(Map(face, $"thread {name} args"), $"thread {name} args").Select(e => (e.K, Str(e.V, e.K))).ToList();
                                    }
                                    break;
                                case "alias":
                                    t.Alias = Opt(face);
                                    break;
                                case "description":
                                    t.Description = Opt(face);
                                    break;
                            }
                        }
                        t.Script = script ?? throw Err(n, $"thread {name}: no script");
                        // Without args the positional list is empty, never null, matching the
                        // writer, which omits an empty positional list.
                        if (t.Named is null && t.Positional is null) { t.Positional = new List<string>(); }
                        d.Threads.Add(t);
                    }
                    break;
            }
        }
        return d;
    }

    /// <summary>
    /// Reads one script mapping. After the loop it checks that asm excludes steps, fields,
    /// variables and guards, and that a script without asm has a steps key.
    /// </summary>
    private static ScriptDef ReadScript(string name, YamlNode n)
    {
        ScriptDef s = new ScriptDef { Name = name };
        bool hadSteps = false;
        foreach (var (k, v) in Entries(Map(n, $"script {name}"), $"script {name}", "alias", "description", "fields", "variables", "guards", "steps", "asm"))
        {
            // Where feeds error messages, e.g. "script patrol fields".
            string where = $"script {name} {k}";
            switch (k)
            {
                case "alias": s.Alias = Opt(v); break;
                case "description": s.Description = Opt(v); break;
                case "fields":
                    foreach (YamlNode f in Seq(v, where))
                    {
                        // A field is a bare name or a {name, description} map, and the map form
                        // must have a name.
                        if (f is YamlScalarNode) { s.Fields.Add(new FieldDef { Name = Str(f, where) }); continue; }
                        string? fname = null, fnote = null;
                        foreach (var (fk, fv) in Entries(Map(f, where), where, "name", "description"))
                        {
                            if (fk == "name") { fname = Str(fv, fk); } else { fnote = Opt(fv); }
                        }
                        s.Fields.Add(new FieldDef { Name = fname ?? throw Err(f, $"{where}: a field without a name"), Description = fnote });
                    }
                    break;
                case "variables":
                    foreach (var (vn, vv) in Entries(Map(v, where), where))
                    {
                        // A scalar is the init on its own, where an unquoted null leaves it unset;
                        // a mapping may give value and description.
                        if (vv is YamlScalarNode)
                        {
                            s.Variables.Add(new VariableDef { Name = vn, Init = Init(vv) });
                            continue;
                        }
                        VariableDef variable = new VariableDef { Name = vn };
                        foreach (var (vk, vx) in Entries(Map(vv, $"{where} {vn}"), $"{where} {vn}", "value", "description"))
                        {
                            if (vk == "value") { variable.Init = Init(vx); } else { variable.Description = Opt(vx); }
                        }
                        s.Variables.Add(variable);
                    }
                    break;
                case "guards":
                    s.Guards = Seq(v, where).Select(x => ReadRule(x, where, true)).ToList();
                    break;
                case "steps":
                    s.Steps = ReadNodes(v, where);
                    // An empty "steps:" still counts, since Seq turns an empty scalar into an
                    // empty list.
                    hadSteps = true;
                    break;
                case "asm":
                    s.Asm = Seq(v, where).Select(x => Str(x, where)).ToList();
                    break;
            }
        }
        if (s.Asm is not null && (hadSteps || s.Fields.Count > 0 || s.Variables.Count > 0 || s.Guards.Count > 0))
        {
            throw Err(n, $"script {name}: asm or steps, not both");
        }
        if (s.Asm is null && !hadSteps)
        {
            throw Err(n, $"script {name}: no steps");
        }
        return s;
    }

    /// <summary>
    /// Numbers each item by position so errors read like "script patrol steps 2".
    /// </summary>
    private static List<ScriptNode> ReadNodes(YamlNode n, string where)
    {
        List<ScriptNode> list = new List<ScriptNode>();
        int rule = 0;
        foreach (YamlNode it in Seq(n, where))
        {
            list.Add(ReadNode(it, $"{where} {rule++}"));
        }
        return list;
    }

    private static ScriptNode ReadNode(YamlNode n, string where)
    {
        // All entries are collected first, because the shape check below needs every key before
        // any step is built.
        List<(string K, YamlNode V)> entries = Entries(Map(n, where), where, "id", "description",
            "do", "wait_until", "wait", "then", "goto", "while_waiting", "repeat").ToList();
        HashSet<string> keys = entries.Select(e => e.K).ToHashSet();
        // Counts the shape keys present; zero or two of do, wait_until, wait and repeat is an
        // error.
        int shape = new[] { "do", "wait_until", "wait", "repeat" }.Count(keys.Contains);
        if (shape != 1)
        {
            throw Err(n, $"{where}: a step is one of do, wait_until, wait, repeat");
        }
        if (keys.Contains("repeat"))
        {
            if (keys.Count != 1)
            {
                throw Err(n, $"{where}: a repeat has only its steps");
            }
            // Repeat is the only key here, so it is entry zero.
            return new ScriptRepeat { Steps = ReadNodes(entries[0].V, $"{where} repeat") };
        }
        ScriptStep s = new ScriptStep();
        ScriptRule rule = new ScriptRule();
        // One rule is filled in whatever order the keys come, so "then" before "wait_until" works;
        // for a do step its condition is always true.
        foreach (var (k, v) in entries)
        {
            switch (k)
            {
                case "id": s.Id = Str(v, k); break;
                case "description": s.Description = Opt(v); break;
                case "do":
                    s.Kind = StepKind.Do;
                    rule.When = ScriptCond.True;
                    rule.Then = ReadActions(v, where);
                    break;
                case "wait_until":
                    s.Kind = StepKind.WaitUntil;
                    rule.When = Cond(v, where);
                    break;
                case "then": rule.Then = ReadActions(v, where); break;
                case "goto": rule.Goto = ReadGoto(v); break;
                case "wait":
                    s.Kind = StepKind.Wait;
                    int i = 0;
                    // The counter numbers each rule for error messages, e.g. "… 0 rule 1".
                    s.Rules = Seq(v, where).Select(x => ReadRule(x, $"{where} rule {i++}", true)).ToList();
                    break;
                case "while_waiting": s.WhileWaiting = ReadActions(v, where); break;
            }
        }
        if (s.Kind == StepKind.Wait)
        {
            // A wait keeps then and goto inside its rules, so top-level ones are rejected.
            if (keys.Contains("then") || keys.Contains("goto")) { throw Err(n, $"{where}: then and goto of a wait go in its rules"); }
        }
        else
        {
            // A do step's actions come from the do list, so a separate then is rejected.
            if (s.Kind == StepKind.Do && keys.Contains("then")) { throw Err(n, $"{where}: a do step's actions are the do list"); }
            // Do and wait_until steps end up with exactly the one rule, which the writer's
            // Rules[0] relies on.
            s.Rules = new List<ScriptRule> { rule };
        }
        return s;
    }

    /// <summary>
    /// Reads when, then, goto and nested steps. Needing when is checked only after all keys are
    /// seen, and nested steps rule out a goto.
    /// </summary>
    private static ScriptRule ReadRule(YamlNode n, string where, bool needWhen)
    {
        ScriptRule r = new ScriptRule();
        bool when = false;
        foreach (var (k, v) in Entries(Map(n, where), where, "when", "then", "goto", "steps"))
        {
            switch (k)
            {
                case "when": r.When = Cond(v, where); when = true; break;
                case "then": r.Then = ReadActions(v, where); break;
                case "goto": r.Goto = ReadGoto(v); break;
                case "steps": r.Steps = ReadNodes(v, where + " steps"); break;
            }
        }
        if (needWhen && !when) { throw Err(n, $"{where}: a rule needs when (when: true for always)"); }
        if (r.Steps is not null && r.Goto.Kind != default(GotoKind)) { throw Err(n, $"{where}: steps or goto, not both"); }
        return r;
    }

    private static ScriptGoto ReadGoto(YamlNode n)
    {
        string s = Str(n, "goto");
        // Keywords are matched first, so "stop" is never taken as a step id; any other identifier
        // becomes a goto to a step.
        return s switch
        {
            "stop" => new ScriptGoto(GotoKind.Stop, null),
            "restart" => new ScriptGoto(GotoKind.Restart, null),
            "next" => new ScriptGoto(GotoKind.Next, null),
            "continue" => new ScriptGoto(GotoKind.Continue, null),
            "break" => new ScriptGoto(GotoKind.Break, null),
            _ when ScriptText.IsIdentifier(s) => new ScriptGoto(GotoKind.Step, s),
            _ => throw Err(n, $"goto '{s}': a step id, stop, restart, next, continue or break"),
        };
    }

    /// <summary>
    /// A list gives one action per item, and a single scalar or map gives a one-item list.
    /// </summary>
    private static List<ScriptAction> ReadActions(YamlNode n, string where)
    {
        if (n is YamlSequenceNode seq)
        {
            return seq.Children.Select(x => ReadAction(x, where)).ToList();
        }
        return new List<ScriptAction> { ReadAction(n, where) };
    }

    /// <summary>
    /// A mapping is a call with optional args, each arg parsed as an operand under its own line
    /// number. A scalar is parsed as a plain action.
    /// </summary>
    private static ScriptAction ReadAction(YamlNode n, string where)
    {
        if (n is YamlMappingNode m)
        {
            string? call = null;
            List<ScriptOperand> args = new List<ScriptOperand>();
            foreach (var (k, v) in Entries(m, where, "call", "args"))
            {
                if (k == "call") { call = Str(v, k); } else { args = Seq(v, where).Select(x => Wrap(x, () => ScriptText.ParseOperand(Str(x, where)))).ToList(); }
            }
            // The call action is built with the literal "call" first, then the parsed arguments
            // and the script name, which must be present.
            return new ScriptAction("call", args, call ?? throw Err(n, $"{where}: call needs a script"));
        }
        return Wrap(n, () => ScriptText.ParseAction(Str(n, where)));
    }

    private static ScriptCond Cond(YamlNode n, string where) => Wrap(n, () => ScriptText.ParseCond(Str(n, where)));
    /// <summary>
    /// Global and variable values are parsed as text through ScriptText, with errors carrying this
    /// node's line.
    /// </summary>
    private static ScriptValue Value(YamlNode n) => Wrap(n, () => ScriptText.ParseValue(Str(n, "value")));

    // A variable's init may be an unquoted null.
    private static ScriptValue? Init(YamlNode n)
        => n is YamlScalarNode { Style: ScalarStyle.Any or ScalarStyle.Plain, Value: null or "" or "~" or "null" } ? null : Value(n);

    /// <summary>
    /// A ScriptError from a ScriptText parser gets this node's line added. One that already starts
    /// with "line " passes through unchanged, so nested Wraps never add a second prefix.
    /// </summary>
    private static T Wrap<T>(YamlNode n, Func<T> f)
    {
        try { return f(); }
        catch (ScriptError e) when (!e.Message.StartsWith("line ", StringComparison.Ordinal))
        {
            throw Err(n, e.Message);
        }
    }

    /// <summary>
    /// Throws unless ScriptText.IsKey accepts the key; the message lists the allowed characters.
    /// </summary>
    private static void Key(string key, YamlNode n, string what)
    {
        if (!ScriptText.IsKey(key))
        {
            throw Err(n, $"{what} '{key}': a key is letters, digits, _ . - ");
        }
    }

    private static byte[] Hex8(YamlNode n, string key)
    {
        // Spaces are removed first, so "00 11 22 33 44 55 66 77" and "0011223344556677" both give
        // 8 bytes.
        string s = Str(n, "id").Replace(" ", "", StringComparison.Ordinal);
        try
        {
            byte[] b = Convert.FromHexString(s);
            if (b.Length == 8) { return b; }
        }
        catch (FormatException) { }
        // Bad hex and a wrong length end in the same error.
        throw Err(n, $"actor {key}: id is 16 hex digits (the placement's 8-byte name)");
    }

    private static ScriptError Err(YamlNode n, string m) => new ScriptError($"line {n.Start.Line}: {m}");

    /// <summary>
    /// A missing or empty value counts as an empty mapping, so "actors:" with nothing after it is
    /// allowed.
    /// </summary>
    private static YamlMappingNode Map(YamlNode n, string where)
    {
        return n as YamlMappingNode ?? (n is YamlScalarNode { Value: null or "" } ? new YamlMappingNode() : throw Err(n, $"{where}: expected a mapping"));
    }

    /// <summary>
    /// Like Map, an empty scalar gives an empty list; any other scalar or a mapping is an error.
    /// </summary>
    private static IEnumerable<YamlNode> Seq(YamlNode n, string where)
    {
        return n switch
        {
            YamlSequenceNode s => s.Children,
            YamlScalarNode { Value: null or "" } => new List<YamlNode>(),
            _ => throw Err(n, $"{where}: expected a list"),
        };
    }

    /// <summary>
    /// Needs a scalar with a value; lists and mappings throw.
    /// </summary>
    private static string Str(YamlNode n, string where)
    {
        return n is YamlScalarNode s && s.Value is { } v ? v : throw Err(n, $"{where}: expected a scalar");
    }

    /// <summary>
    /// An unquoted "", "~" or "null" gives null, but a quoted 'null' keeps the text; lists and
    /// mappings also give null.
    /// </summary>
    private static string? Opt(YamlNode n)
        => n is YamlScalarNode { Value: { } v } s && (v is not ("" or "~" or "null") || s.Style != ScalarStyle.Plain) ? v : null;

    /// <summary>
    /// Only a leading sign is allowed, so "-3" passes while "1_000", "1.0" and padded text fail.
    /// </summary>
    private static int Int(YamlNode n, string where)
    {
        return int.TryParse(Str(n, where), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int v)
            ? v
            : throw Err(n, $"{where}: expected a number");
    }

    /// <summary>
    /// Yields entries lazily in document order. An unknown key throws only when it is reached,
    /// after earlier entries are handled, and an empty allowed list accepts any key.
    /// </summary>
    private static IEnumerable<(string K, YamlNode V)> Entries(YamlMappingNode m, string where, params string[] allowed)
    {
        foreach (var (key, v) in m.Children)
        {
            // Keys must be scalars; a list or map used as a key throws here.
            string k = Str(key, where);
            if (allowed.Length > 0 && !allowed.Contains(k))
            {
                throw Err(key, $"{where}: unknown key '{k}' (one of {string.Join(", ", allowed)})");
            }
            yield return (k, v);
        }
    }
}
