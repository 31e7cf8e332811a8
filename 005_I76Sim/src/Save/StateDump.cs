using System.Globalization;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using I76.Sim.Collision;
using I76.Sim.Missions;
using I76.Sim.Session;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;

namespace I76.Sim.Save;

using Math = System.Math;

/// <summary>
/// The round-trip comparator (§7.3): a sorted, diffable rendering of everything
/// the audit calls saveable. A home object prints as its session key, and a
/// reference already dumped prints as the path it was first dumped at, so two
/// independent copies compare equal exactly when their structure does.
///
/// Walks by REACHABILITY: whatever is reachable from the session's instance
/// fields is dumped; delegates and fields the audit marks Transient are not.
/// </summary>
public sealed class StateDump
{
    private readonly StringBuilder _sb = new();

    // Reference objects already dumped, by the path they were first dumped at.
    private readonly Dictionary<object, string> _seen = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<Entity, int> _entityIndex = new(ReferenceEqualityComparer.Instance);

    private static readonly SaveAudit Audit = SaveAudit.All;
    private static readonly Assembly SimAssembly = typeof(SimWorld).Assembly;
    private static readonly Assembly FormatsAssembly = typeof(I76.Formats.Bin).Assembly;
    private readonly Dictionary<MeleePlayer, int> _playerIndex = new(ReferenceEqualityComparer.Instance);

    public static string Of(SimSession s) => new StateDump().Dump(s);

    private void Line(string path, string value) => _sb.Append(path).Append(" = ").Append(value).Append('\n');

    /// <summary>
    /// Every concrete simulation type the traversal visited.
    /// </summary>
    public HashSet<Type> SimTypes { get; } = new();

    /// <summary>The session key of a home object, or null for anything else.</summary>
    private string? Key(object o) => o switch
    {
        Vehicle c  => $"car#{c.NetId:x}",
        Entity e   => _entityIndex.TryGetValue(e, out int i) ? "ent#" + i : "ent?" + e.Name,
        StaticObject b => $"obj#{b.NetId:x}",
        Round r    => $"round#{r.NetId:x}",
        MeleePlayer p => _playerIndex.TryGetValue(p, out int j) ? "player#" + j : "player?",
        _ => null,
    };

    public string Dump(SimSession s)
    {
        if (s.Script is not null)
        {
            // Entity and player keys are list positions, so indexes must be filled before any
            // walking; TryAdd keeps the first index when an object appears twice in the list.
            for (int i = 0; i < s.Script.Host.Entities.Count; i++) _entityIndex.TryAdd(s.Script.Host.Entities[i], i);
            if (s.Script.Melee is { } gk)
                for (int i = 0; i < gk.Players.Count; i++) _playerIndex.TryAdd(gk.Players[i], i);
        }
        // The session walk comes first, so any car, static or damage model reached through it is
        // recorded in the seen table; a later reach of it prints only "@session..." rather than a
        // second copy.
        Value("session", s, deep: true);

        var cars = s.AllCars();
        Line("cars.count", cars.Count.ToString(CultureInfo.InvariantCulture));
        // Each car is dumped under its key, which also stops the "@" shortcut, since Fields skips
        // the seen table.
        foreach (var c in cars) Fields($"cars[{Key(c)}]", c);

        // Statics are part of the world: every static object of the ground is dumped too.
        if (s.World.Ground is IHasStatics wd)
            for (int i = 0; i < wd.World.Objects.Count; i++)
                Fields($"statics[{Key(wd.World.Objects[i])}]", wd.World.Objects[i]);

        if (s.Combat?.Damage is Damage.DamageModel d) Value("damage", d, deep: true);

        return _sb.ToString();
    }

    private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic
        | BindingFlags.Instance | BindingFlags.DeclaredOnly;

    private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new();

    private void Fields(string path, object o, bool home = true)
    {
        var t = o.GetType();
        if (t.Assembly == SimAssembly) SimTypes.Add(t);
        foreach (var f in AllFields(t))
            if (!typeof(Delegate).IsAssignableFrom(f.FieldType))
            {
                // A field the audit does not know has a null kind and is dumped deeply, like a
                // Saved one.
                var kind = Audit.KindOf(f)?.K;
                // A Transient field is not state this round trip carries. A Structural
                // one is not dumped as a whole but shown shallowly: by value, key or count.
                if (kind == SaveKind.Transient) continue;
                var fv = f.GetValue(o);
                var p = path + "." + SaveAudit.NameOf(f);
                // The path uses the audit's name for the field rather than the raw field name.
                if (kind == SaveKind.Structural) Shallow(p, fv);
                else Value(p, fv, deep: true, homeList: IsHome(f));
            }
    }

    /// <summary>The home lists (§1): their elements are dumped in full, each under its key.</summary>
    private static bool IsHome(FieldInfo f) =>
        f.DeclaringType == typeof(ScriptHost) && SaveAudit.NameOf(f) == nameof(ScriptHost.Entities)
        || f.DeclaringType == typeof(Combat) && SaveAudit.NameOf(f) == nameof(Combat.Rounds)
        || f.DeclaringType == typeof(MeleeGame) && SaveAudit.NameOf(f) == nameof(MeleeGame.Players);

    /// <summary>The fields of <paramref name="t"/> in class-layout order — base first,
    /// ascending metadata token within each — not in reflection's and not alphabetical.
    /// Cached per type.</summary>
    private static FieldInfo[] AllFields(Type t)
    {
        // The cache is static and shared across dumps, so lookups and inserts are serialized.
        lock (FieldCache)
        {
        // A cache hit returns early; the assignment writes back the same array.
        if (FieldCache.TryGetValue(t, out var fs)) return FieldCache[t] = fs;
        // Base first; within each class its own declared fields in ascending token order.
        var chain = new List<Type>();
        // The chain is built from the most derived type upward with Insert(0), so base-class
        // fields print first; object and ValueType contribute nothing.
        for (var b = t; b is not null && b != typeof(object) && b != typeof(ValueType); b = b.BaseType)
            chain.Insert(0, b);
        var declared = new List<FieldInfo>();
        // Ordering by metadata token gives declaration order within a class, independent of the
        // order reflection returns.
        foreach (var b in chain.SelectMany(k => SaveAudit.FieldsOf(k).OrderBy(f => f.MetadataToken))) { declared.Add(b); }
        return (FieldCache[t] = declared.ToArray());
        }
    }

    // A structural field shown by what it holds, without walking into its contents.
    private void Shallow(string path, object? v)
    {
        switch (v)
        {
            case null: Line(path, "null"); return;
            case Delegate: return;
        }
        var t = v.GetType();
        // Leaf is tried before Key, so a primitive or string is never mistaken for a home object.
        if (Leaf(v) is { } leaf) { Line(path, leaf); return; }          // value/string via ToString
        if (Key(v) is { } key) { Line(path, key); return; }          // home object by session key
        // A simulation value struct is printed in full, not by identity.
        if (t.IsValueType && t.Assembly == SimAssembly) { Value(path, v, deep: true); return; }
        // A primitive array is printed in full too.
        if (v is Array && t.GetElementType()!.IsPrimitive) { Value(path, v, deep: true); return; }
        // Any other collection prints only its type name and count, so a structural list with the
        // same size but different contents compares equal here.
        if (v is System.Collections.ICollection col) { Line(path, $"{Name(t)} ({col.Count})"); return; }
        Line(path, Name(t));
    }

    // A generic type by its readable name: List`1 prints as List<Int32>.
    private static string Name(Type t)
    {
        if (!t.IsGenericType) return t.Name;
        var tick = t.Name.IndexOf('`');
        // Nested generic arguments are named recursively: Dictionary`2 of Int32 and List`1 of
        // Single prints as Dictionary<Int32,List<Single>>.
        return (tick < 0 ? t.Name : t.Name[..tick]) + "<" + string.Join(",", t.GetGenericArguments().Select(Name)) + ">";
    }

    /// <summary>
    /// The "R" format with the invariant culture gives a text that parses back to the same float,
    /// with a "." decimal point on every machine.
    /// </summary>
    private static string F(float f) => f.ToString("R", CultureInfo.InvariantCulture);
    private static string D(double d) => d.ToString("R", CultureInfo.InvariantCulture);

    private static string? Leaf(object v) => v switch
    {
        bool b    => b ? "true" : "false",
        float f  => F(f),
        double d => D(d),
        string s => "\"" + s + "\"",
        // Enums first: they are IConvertible too, and would print as bare numbers only.
        Enum e   => System.Convert.ChangeType(e, Enum.GetUnderlyingType(e.GetType()), CultureInfo.InvariantCulture)?.ToString() + " " + e,
        IConvertible c when v.GetType().IsPrimitive => c.ToString(CultureInfo.InvariantCulture),
        Vector2 v2 => $"({F(v2.X)}, {F(v2.Y)})",
        Vector3 v3 => $"({F(v3.X)}, {F(v3.Y)}, {F(v3.Z)})",
        Quaternion q => $"({F(q.X)}, {F(q.Y)}, {F(q.Z)}, {F(q.W)})",
        // A format-layer object is a leaf naming its source.
        _ when v.GetType().Assembly == FormatsAssembly => StaticName(v),
        _ => null,
    };

    /// <summary>
    /// A <see cref="I76.Formats"/> object is never round-tripped, so to the save it
    /// is a leaf: its type name, followed by its <c>File</c> or else its <c>Name</c>
    /// when that is a string.
    /// </summary>
    private static string StaticName(object v)
    {
        var t = v.GetType();
        var nameProp = t.GetProperty("File") ?? t.GetProperty("Name");
        // The File or Name property must be public and hold a string; otherwise only the type name
        // is printed.
        if (nameProp?.GetValue(v) is not string name) return t.Name;
        return $"{t.Name}:{name}";
    }

    private void Value(string path, object? v, bool deep, bool homeList = false)
    {
        if (v is null) { Line(path, "null"); return; }
        if (v is Delegate) return;    // not state
        if (Leaf(v) is { } leaf) { Line(path, leaf); return; }
        var t = v.GetType();
        // Keys are checked before the seen table, so a home object met many times prints its key
        // each time rather than an "@" path.
        if (Key(v) is { } key) { Line(path, key); return; }  // home object: its own dump says the rest
        if (!t.IsValueType)                              // references and arrays: identity matters
        {
            // Only reference types are tracked; a struct is printed in full each time it is met,
            // since boxing would give each occurrence a new identity.
            if (_seen.TryGetValue(v, out var first)) { Line(path, "@" + first); return; } // close cycles; siblings dump
            _seen[v] = path;
        }

        if (v is IList<Poly> polys)
            Line(path, Geometry(polys.SelectMany(PolyFloats), polys.Count));
        else if (v is IList<NodeBox> boxes)
            Line(path, Geometry(boxes.SelectMany(BoxFloats), boxes.Count));
        else if (v is Random)
            Fields(path, v);
        else
        {
            // A priority queue: every item in its unordered storage, then the count.
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(PriorityQueue<,>))
            {
                // Unordered storage follows heap layout, so two queues with the same items but a
                // different insert history can render differently.
                var unordered = (System.Collections.IEnumerable)t.GetProperty("UnorderedItems")!.GetValue(v)!;
                int i = 0;
                foreach (var e in unordered) Value($"{path}[{i++}]", e, deep);
                Line(path + ".count", i.ToString(CultureInfo.InvariantCulture));
                return;
            }
            if (v is System.Collections.IDictionary dict)
            {
                // Entries sorted by their key's rendering, ordinally.
                var pairs = new List<(string k, object? v)>();
                // Keys are rendered through KeyString, so home objects sort by session key; two
                // keys that render alike both print under the same path.
                foreach (System.Collections.DictionaryEntry e in dict) pairs.Add((KeyString(e.Key), e.Value));
                pairs.Sort((a, b) => string.CompareOrdinal(a.k, b.k));
                Line(path + ".count", pairs.Count.ToString(CultureInfo.InvariantCulture));
                foreach (var (k, val) in pairs) {
                    Value(path + "[" + k + "]", val, deep);
                }
            }
            else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(HashSet<>))
                Line(path, "{" + string.Join(", ", ((System.Collections.IEnumerable)v).Cast<object>().Select(KeyString).OrderBy(x => x, StringComparer.Ordinal)) + "}");
            // Arrays, lists and queues are dumped element by element, in order
            // (`Queue<>` implements IEnumerable, not IList).
            else if (v is System.Collections.IEnumerable enumerable
                && (v is System.Array || v is System.Collections.IList ||
                    (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Queue<>))))
            {
                var items = enumerable.Cast<object>().ToList();
                int n = items.Count;
                // Trimming applies only to value-element arrays longer than 64; shorter arrays and
                // reference arrays always print every slot, nulls included.
                if (v is System.Array && t.GetElementType()!.IsValueType && n > 64)
                {
                    // Preallocated value arrays: a trailing default entry is unused capacity.
                    var zero = Activator.CreateInstance(t.GetElementType()!);
                    while (n > 0 && object.Equals(items[n - 1], zero)) n--;
                    // The full length is printed before the trimmed count, so a restored array of
                    // a different capacity still shows up as a difference.
                    Line(path + ".length", items.Count.ToString(CultureInfo.InvariantCulture));
                }
                Line(path + ".count", n.ToString(CultureInfo.InvariantCulture));
                for (int i = 0; i < n; i++)
                {
                    var item = items[i];
                    // In a home list, an element with a key is dumped in full under that key; an
                    // element without one falls back to its index.
                    if (homeList && item is not null && Key(item) is { } k)
                        Fields(path + "[" + k + "]", item);
                    else
                        Value($"{path}[{i}]", item, deep);
                }
            }
            else
                Fields(path, v);                                // any other object: walk every field
        }
    }

    private string KeyString(object? k) =>
        k is null ? "null"
        : Key(k) ?? Leaf(k) ?? (k is ITuple tp ? "(" + string.Join(",", Enumerable.Range(0, tp.Length).Select(i => KeyString(tp[i]))) + ")" : k.GetType().Name);

    /// <summary>Every float of a poly: its plane, its node and its vertices.</summary>
    private static IEnumerable<float> PolyFloats(Poly p)
    {
        var fs = new List<float> { p.N.X, p.N.Y, p.N.Z, p.D, p.Node };
        fs.AddRange(p.V.SelectMany(v => new[] { v.X, v.Y, v.Z }));
        return fs;
    }

    /// <summary>A box's rotation, origin, bounds, radius and node.</summary>
    private static IEnumerable<float> BoxFloats(NodeBox b) =>
        new[] { b.Rot.Right.X, b.Rot.Right.Y, b.Rot.Right.Z,
                b.Rot.Up.X, b.Rot.Up.Y, b.Rot.Up.Z,
                b.Rot.Forward.X, b.Rot.Forward.Y, b.Rot.Forward.Z,
                b.Origin.X, b.Origin.Y, b.Origin.Z,
                b.Min.X, b.Min.Y, b.Min.Z, b.Max.X, b.Max.Y, b.Max.Z,
                b.Radius, b.Node };

    /// <summary>One geometry line: the count (the structural fact) and a hash of
    /// every coordinate (the content). A count alone passes a round trip that
    /// kept the right number of items at the wrong places.</summary>
    private static string Geometry(IEnumerable<float> fs, int count)
    {
        // FNV-1a over the raw bit pattern of each float, so -0 and 0, or two NaN payloads, hash
        // differently, and swapping two coordinates changes the hash.
        ulong h = 14695981039346656037;      // FNV-1a: small, and order matters
        foreach (var f in fs) { h = (h ^ BitConverter.SingleToUInt32Bits(f)) * 1099511628211; }
        return $"{count} ({h:x16})";
    }

    /// <summary>
    /// The first line (with a little context) where two dumps disagree, rather than
    /// a bare True: a round-trip failure is otherwise a large diff with nothing
    /// saying where the two copies part company.
    /// </summary>
    public static string? FirstDifference(string a, string b, int context = 3)
    {
        // Null means equal; split on '\n' matches the line ending Line writes.
        if (a == b) return null;
        var al = a.Split('\n');
        var bl = b.Split('\n');
        int i = 0;
        while (i < al.Length && i < bl.Length && al[i] == bl[i]) i++;

        var sb = new StringBuilder($"dumps differ at line {i + 1}:\n");
        // The window runs from context lines before the first mismatch to context lines after it,
        // clamped to the longer dump; a missing line shows as "<end>".
        for (int k = Math.Max(0, i - context); k < Math.Min(Math.Max(al.Length, bl.Length), i + context + 1); k++)
        {
            var x = k < al.Length ? al[k] : "<end>";
            var y = k < bl.Length ? bl[k] : "<end>";
            // Matching lines are indented two spaces; a differing pair prints the first dump's
            // line with "-" and the second's with "+".
            sb.Append(x == y ? "  " : "- ").Append(x).Append('\n');
            if (x != y) sb.Append("+ ").Append(y).Append('\n');
        }
        return sb.ToString();
    }
}
