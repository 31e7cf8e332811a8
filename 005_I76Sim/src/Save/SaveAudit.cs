using System.Numerics;
using System.Reflection;
using I76.Sim.Ai;
using I76.Sim.Collision;
using I76.Sim.Damage;
using I76.Sim.Fsm;
using I76.Sim.Missions;
using I76.Sim.Session;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;

namespace I76.Sim.Save;

/// <summary>Every field the class audit checks, with what it is for and why - built once, read by the test.</summary>
/// <remarks>
/// Reflection over the <i>declared</i> fields of every audited type, so the walk is by declaring type
/// rather than by base depth.
/// </remarks>
public sealed class SaveAudit
{
    /// <summary>The fields named against each type, built once at class-load (a cheap reflection pass) for the tests.</summary>
    public static SaveAudit All { get; } = Build();

    private readonly Dictionary<Type, Dictionary<string, (SaveKind K, string Why)>> _types = new();

    public IReadOnlyCollection<Type> Types => _types.Keys;

    /// <summary>The fields named against <paramref name="t"/>, null when the type is not audited.</summary>
    public IReadOnlyDictionary<string, (SaveKind K, string Why)>? Of(Type t) =>
        _types.GetValueOrDefault(t);

    /// <summary>What a declared field is for, null when its type is not audited or the field is not named.</summary>
    public (SaveKind K, string Why)? KindOf(FieldInfo f) =>
        f.DeclaringType is { } t && _types.TryGetValue(t, out var m) && m.TryGetValue(NameOf(f), out var kw)
            ? kw
            : null;

    /// <summary>An auto-property's compiler backing name is <c>&lt;Name&gt;k__BackingField</c>; the bare name is the one everything else is named by.</summary>
    public static string NameOf(FieldInfo f) =>
        f.Name is ['<', .. var rest] && rest.IndexOf('>') is var i and > 0
            ? rest[..i]
            : f.Name;

    /// <summary>Every declared instance field of <paramref name="t"/>, public or not.</summary>
    public static IEnumerable<FieldInfo> FieldsOf(Type t) => t.GetFields(
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);

    /// <summary>The fields <paramref name="t"/> is audited on, opening a slot for a type with none yet.</summary>
    public Entry For(Type t) => new(_types.TryGetValue(t, out var m) ? m : _types[t] = new(), t);

    /// <summary>See <see cref="For(Type)"/>.</summary>
    public Entry For<T>() => For(typeof(T));

    /// <summary>
    /// Every audited type, each naming its own fields.
    /// </summary>
    private static SaveAudit Build()
    {
        var a = new SaveAudit();
        // Each type registers only its own declared fields. An entry added twice throws, so the
        // class initializer fails on the first duplicate.
        SimSession.AuditFields(a);
        SimWorld.AuditFields(a);
        VehicleSave.AuditFields(a);
        Combat.AuditFields(a);
        DamageModel.AuditFields(a);
        StaticObject.AuditFields(a);
        MissionScript.AuditFields(a);
        ScriptHost.AuditFields(a);
        Entity.AuditFields(a);
        PathSearch.AuditFields(a);
        FsmVm.AuditFields(a);
        MeleeGame.AuditFields(a);
        return a;
    }

    /// <summary>One audited type's fields, named by kind; every kind but <see cref="SaveKind.Saved"/> needs a reason.</summary>
    public sealed class Entry(Dictionary<string, (SaveKind K, string Why)> m, Type t)
    {
        private Entry Add(SaveKind k, string why, string[] names)
        {
            // Saved fields are the only kind allowed an empty reason; whitespace counts as empty.
            if (k != SaveKind.Saved && string.IsNullOrWhiteSpace(why))
                throw new ArgumentException($"{t.Name}: a {k} field needs a reason");
            foreach (var name in names)
            {
                // Names added earlier in the same call stay registered when a later name throws as
                // a duplicate.
                if (!m.TryAdd(name, (k, why)))
                    throw new InvalidOperationException($"{t.Name}.{name} is audited twice");
            }
            return this;
        }

        public Entry Saved(params string[] names) => Add(SaveKind.Saved, "", names);
        public Entry Structural(string why, params string[] names) => Add(SaveKind.Structural, why, names);
        public Entry Derived(string why, params string[] names) => Add(SaveKind.Derived, why, names);
        public Entry Transient(string why, params string[] names) => Add(SaveKind.Transient, why, names);
    }
}

/// <summary>An append-only byte stream for a snapshot. Strings are length-prefixed, so they may contain anything.</summary>
/// <remarks>
/// <see cref="Ensure"/> grows the buffer to at least double, or to what is needed, in one step.
/// </remarks>
public sealed class SaveWriter
{
    /// <summary>The reference table the Car, Ent, Obj and Path writers go through.</summary>
    internal SaveRefs Refs { get; }

    private byte[] _b = new byte[64 * 1024];
    private int _n;

    internal SaveWriter(SaveRefs refs) => Refs = refs;

    public int Length => _n;
    public byte[] ToArray() => _b.AsSpan(0, _n).ToArray();

    private void Ensure(int k)
    {
        if (_n + k <= _b.Length) return;
        // Growth at least doubles, so appends cost amortised constant time; a single large write
        // grows straight to its exact need.
        Array.Resize(ref _b, System.Math.Max(_b.Length * 2, _n + k));
    }

    public void U8(byte v) { Ensure(1); _b[_n++] = v; }
    public void Bool(bool v) => U8(v ? (byte)1 : (byte)0);
    public void VarU(ulong v)
    {
        // Ten bytes is the maximum length of a 64-bit LEB128 value (ceiling of 64/7), so the loop
        // can write without checking bounds.
        Ensure(10);
        // Seven bits go out per byte, least significant first, with the high bit marking a
        // continuation. For example, 300 is written as AC 02.
        while (v >= 0x80) { _b[_n++] = (byte)(v | 0x80); v >>= 7; }
        _b[_n++] = (byte)v;
    }
    /// <summary>Zigzag, so small negatives cost as few bytes as small positives.</summary>
    public void VarI(long v) => VarU((ulong)((v << 1) ^ (v >> 63)));
    public void Int(int v) => VarI(v);
    /// <summary>Unsigned, so a value with its high bit set costs no spare byte as it would through VarI.</summary>
    public void U32(uint v) => VarU(v);
    /// <summary>
    /// The raw bits are stored in little-endian order through BitConverter, so NaN payloads and -0
    /// round-trip exactly.
    /// </summary>
    public void F32(float v) { Ensure(4); BitConverter.TryWriteBytes(_b.AsSpan(_n), BitConverter.SingleToUInt32Bits(v)); _n += 4; }
    public void F64(double v) { Ensure(8); BitConverter.TryWriteBytes(_b.AsSpan(_n), BitConverter.DoubleToUInt64Bits(v)); _n += 8; }
    public void V2(Vector2 v) { F32(v.X); F32(v.Y); }
    public void V3(Vector3 v) { F32(v.X); F32(v.Y); F32(v.Z); }
    public void Rows(Math.Rows r) { V3(r.Right); V3(r.Up); V3(r.Forward); }
    public void D3(Math.Double3 d) { F64(d.X); F64(d.Y); F64(d.Z); }
    public void Str(string? s)
    {
        if (s is null) { VarU(0); return; }
        var n = System.Text.Encoding.UTF8.GetByteCount(s);
        // The prefix is length plus one, so 0 means null and 1 means an empty string, and the two
        // stay distinct.
        VarU((ulong)n + 1); Ensure(n);
        _n += System.Text.Encoding.UTF8.GetBytes(s, _b.AsSpan(_n));
    }
    /// <summary>
    /// There is no null marker here, so an empty span writes a length of 0 only.
    /// </summary>
    public void Bytes(ReadOnlySpan<byte> b) { VarU((ulong)b.Length); Ensure(b.Length); b.CopyTo(_b.AsSpan(_n)); _n += b.Length; }

    // Nullable helpers keep the reference fields idiomatic at the class sites.
    public void NF32(float? v) { Bool(v is { }); if (v is { } x) F32(x); }
    public void NInt(int? v) { Bool(v is { }); if (v is { } x) Int(x); }
    /// <summary>A four-character tag, one byte per character, so the file's chunks read by eye.</summary>
    public void Tag(string fourcc) { foreach (var c in fourcc) U8((byte)c); }
    public void NV3(Vector3? v) { Bool(v is { }); if (v is { } x) V3(x); }
    public void NRows(Math.Rows? v) { Bool(v is { }); if (v is { } x) Rows(x); }
    public void Ints(IReadOnlyList<int> a) { VarU((ulong)a.Count); foreach (var x in a) Int(x); }

    /// <summary>A reference, written through <see cref="SaveRefs"/>.</summary>
    public void Car(Vehicles.Vehicle? v) => Refs.WriteCar(this, v);
    public void Ent(Entity? e) => Refs.WriteEntity(this, e);
    public void Obj(object? o) => Refs.WriteObject(this, o);
    /// <summary>A path, written as a reference like any other.</summary>
    public void Path(IReadOnlyList<Vector3>? p) => Refs.WritePath(this, p);
}

/// <summary>A snapshot's bytes do not read back as a valid snapshot.</summary>
public class SnapshotFormatException : Exception
{
    public SnapshotFormatException(string message) : base(message) { }
}

/// <summary>A structural mismatch, told apart from other format faults.</summary>
public sealed class SnapshotMismatchException : SnapshotFormatException
{
    public SnapshotMismatchException(string message) : base(message) { }
}
