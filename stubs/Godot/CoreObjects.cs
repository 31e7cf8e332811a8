// Stand-in for the Godot 4 engine (not the engine's code): objects, names, Variant, Callable, signals,
// the engine's array/dictionary types and GD. Signals are lists of Callables kept per object; emitting
// calls them in order; ToSignal's awaiter resumes on the next emission.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Godot;

public sealed class StringName : IEquatable<StringName>
{
    readonly string _s;
    public StringName() { _s = ""; }
    public StringName(string s) { _s = s ?? ""; }
    public bool IsEmpty => _s.Length == 0;
    public static implicit operator StringName(string s) => s == null ? null : new StringName(s);
    public static implicit operator string(StringName n) => n?._s;
    public static bool operator ==(StringName a, StringName b) => a is null ? b is null : b is not null && a._s == b._s;
    public static bool operator !=(StringName a, StringName b) => !(a == b);
    public bool Equals(StringName o) => o is not null && o._s == _s;
    public override bool Equals(object o) => o is StringName n && n._s == _s || o is string s && s == _s;
    public override int GetHashCode() => _s.GetHashCode();
    public override string ToString() => _s;
}

public sealed class NodePath : IEquatable<NodePath>
{
    readonly string _s;
    public NodePath() { _s = ""; }
    public NodePath(string s) { _s = s ?? ""; }
    public bool IsEmpty => _s.Length == 0;
    public static implicit operator NodePath(string s) => s == null ? null : new NodePath(s);
    public static implicit operator string(NodePath p) => p?._s;
    public bool Equals(NodePath o) => o is not null && o._s == _s;
    public override bool Equals(object o) => o is NodePath p && p._s == _s;
    public override int GetHashCode() => _s.GetHashCode();
    public override string ToString() => _s;
}

public partial class GodotObject : IDisposable
{
    static long _nextId;
    readonly Dictionary<StringName, List<(Callable c, uint flags)>> _signals = new();
    Dictionary<StringName, Variant> _meta;
    internal bool _freed;

    public GodotObject() { _id = (ulong)System.Threading.Interlocked.Increment(ref _nextId); }
    readonly ulong _id;
    public ulong GetInstanceId() => _id;
    public static bool IsInstanceValid(GodotObject instance) => instance is not null && !instance._freed;

    public virtual void _Notification(int what) { }
    internal void Notification(int what) => _Notification(what);
    public void Free() { if (_freed) return; OnFree(); _freed = true; }
    internal virtual void OnFree() { }
    public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    protected virtual void Dispose(bool disposing) { }

    public class MethodName { }
    public class SignalName { }

    public enum ConnectFlags : long { Deferred = 1, Persist = 2, OneShot = 4, ReferenceCounted = 8 }

    public Error Connect(StringName signal, Callable callable, uint flags = 0)
    {
        // Connecting the same callable twice adds a second entry, so it runs twice per emission
        // and Disconnect removes only one entry. Godot refuses a repeat connection with an error
        // unless ReferenceCounted is set.
        if (!_signals.TryGetValue(signal, out var list)) _signals[signal] = list = new();
        list.Add((callable, flags));
        return Error.Ok;
    }
    internal void Disconnect(StringName signal, Callable callable)
    {
        if (_signals.TryGetValue(signal, out var list)) { int i = list.FindIndex(e => e.c.Equals(callable)); if (i >= 0) list.RemoveAt(i); }
    }
    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        if (!_signals.TryGetValue(signal, out var list) || list.Count == 0) return Error.Unavailable;
        foreach (var (c, flags) in list.ToArray())
        {
            if ((flags & (uint)ConnectFlags.OneShot) != 0) list.Remove((c, flags));
            if ((flags & (uint)ConnectFlags.Deferred) != 0) SceneTree.Deferred(() => c.Call(args));
            else c.Call(args);
        }
        return Error.Ok;
    }
    public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new(source, signal);

    public void CallDeferred(StringName method, params Variant[] args) => SceneTree.Deferred(() => Callable.Invoke(this, method, args));

    public void Set(StringName property, Variant value)
    {
        var p = FindProperty(GetType(), property);
        // Looks the property up by the given name, then by its Pascal form (position_x gives
        // PositionX), and stores an unknown name as metadata. Godot ignores a set to a property
        // the object lacks and keeps metadata apart.
        if (p != null) p.SetValue(this, Variant.ToObject(value, p.PropertyType)); else SetMeta(property, value);
    }
    public Variant Get(StringName property)
    {
        var p = FindProperty(GetType(), property);
        // An unknown name reads back metadata of that name, or Nil; Godot's Get gives null for an
        // unknown property and never reads metadata.
        return p != null ? Variant.From(p.GetValue(this)) : GetMeta(property);
    }
    /// <summary>A snake_case engine name as the C# member's PascalCase.</summary>
    internal static string Pascal(string name) => string.Concat(name.Split('_').Select(w => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..]));
    internal static PropertyInfo FindProperty(Type t, string name)
    {
        string pascal = Pascal(name);
        return t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            ?? t.GetProperty(pascal, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
    }

    public void SetMeta(StringName name, Variant value) => (_meta ??= new())[name] = value;
    public Variant GetMeta(StringName name, Variant @default = default) => _meta != null && _meta.TryGetValue(name, out var v) ? v : @default;
    public bool HasMeta(StringName name) => _meta != null && _meta.ContainsKey(name);

    public override string ToString() => $"<{GetType().Name}#{_id}>";

    static readonly System.Collections.Concurrent.ConcurrentDictionary<(Type, string), bool> _overrides = new();
    /// <summary>Whether this object's class overrides an engine virtual (the engine only calls those).</summary>
    internal bool Overrides(string method) => _overrides.GetOrAdd((GetType(), method), k =>
    {
        var m = k.Item1.GetMethod(k.Item2, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        return m != null && m.GetBaseDefinition().DeclaringType != m.DeclaringType;
    });
}

public partial class RefCounted : GodotObject { }

public enum Error : long
{
    Ok = 0, Failed = 1, Unavailable = 2, Unconfigured = 3, Unauthorized = 4, ParameterRangeError = 5, OutOfMemory = 6,
    FileNotFound = 7, FileBadDrive = 8, FileBadPath = 9, FileNoPermission = 10, FileAlreadyInUse = 11, FileCantOpen = 12,
    FileCantWrite = 13, FileCantRead = 14, FileUnrecognized = 15, FileCorrupt = 16, FileMissingDependencies = 17, FileEof = 18,
    CantOpen = 19, CantCreate = 20, InvalidData = 30, InvalidParameter = 31, AlreadyExists = 32, DoesNotExist = 33, Busy = 44,
}

public sealed class SignalAwaiter : INotifyCompletion
{
    bool _done;
    Action _cont;
    public Variant[] Result { get; private set; } = Array.Empty<Variant>();
    public SignalAwaiter(GodotObject source, StringName signal)
    {
        source.Connect(signal, Callable.FromArgs(args => { _done = true; Result = args; var c = _cont; _cont = null; c?.Invoke(); }), (uint)GodotObject.ConnectFlags.OneShot);
    }
    public SignalAwaiter GetAwaiter() => this;
    public bool IsCompleted => _done;
    public void OnCompleted(Action continuation) { if (_done) continuation(); else _cont = continuation; }
    public Variant[] GetResult() => Result;
}

public readonly partial struct Callable : IEquatable<Callable>
{
    readonly Delegate _d;
    readonly Func<Variant[], Variant> _args;
    public GodotObject Target { get; }
    public StringName Method { get; }

    public Callable(GodotObject target, StringName method) { Target = target; Method = method; _d = null; _args = null; }
    Callable(Delegate d, Func<Variant[], Variant> args) { _d = d; _args = args; Target = d?.Target as GodotObject; Method = d?.Method.Name; }

    public static Callable From(Action a) => new(a, _ => { a(); return default; });
    public static Callable From<T0>(Action<T0> a) => new(a, v => { a(v.Length > 0 ? Variant.As<T0>(v[0]) : default); return default; });
    public static Callable From<T0, T1>(Action<T0, T1> a) => new(a, v => { a(Variant.As<T0>(v[0]), Variant.As<T1>(v[1])); return default; });
    public static Callable From<TResult>(Func<TResult> f) => new(f, _ => Variant.From(f()));
    public static Callable From<T0, TResult>(Func<T0, TResult> f) => new(f, v => Variant.From(f(Variant.As<T0>(v[0]))));
    internal static Callable FromArgs(Action<Variant[]> a) => new(a, v => { a(v); return default; });

    internal Variant Call(params Variant[] args)
    {
        if (_args != null) return _args(args);
        return Target is null ? default : Invoke(Target, Method, args);
    }
    public void CallDeferred(params Variant[] args) { var self = this; SceneTree.Deferred(() => self.Call(args)); }

    internal static Variant Invoke(GodotObject target, string method, Variant[] args)
    {
        string pascal = GodotObject.Pascal(method);
        var ms = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .Where(m => (m.Name == method || m.Name == pascal) && m.GetParameters().Length >= args.Length
                && m.GetParameters().Skip(args.Length).All(p => p.HasDefaultValue)).ToArray();
        if (ms.Length == 0) { GD.PushError($"Method '{method}' not found on {target.GetType().Name}"); return default; }
        var m = ms.OrderBy(x => x.GetParameters().Length).First();
        var ps = m.GetParameters();
        var call = ps.Select((p, i) => i < args.Length ? Variant.ToObject(args[i], p.ParameterType) : p.DefaultValue).ToArray();
        return Variant.From(m.Invoke(target, call));
    }

    public bool Equals(Callable o) => _d != null ? Equals(_d, o._d) : o._d == null && ReferenceEquals(Target, o.Target) && Method == o.Method;
    public override bool Equals(object o) => o is Callable c && Equals(c);
    public override int GetHashCode() => _d?.GetHashCode() ?? HashCode.Combine(Target, Method);
}

public readonly partial struct Variant : IEquatable<Variant>
{
    public enum Type : long
    {
        Nil, Bool, Int, Float, String, Vector2, Vector2I, Rect2, Rect2I, Vector3, Vector3I, Transform2D, Vector4, Vector4I,
        Plane, Quaternion, Aabb, Basis, Transform3D, Projection, Color, StringName, NodePath, Rid, Object, Callable, Signal,
        Dictionary, Array, PackedByteArray, PackedInt32Array, PackedInt64Array, PackedFloat32Array, PackedFloat64Array,
        PackedStringArray, PackedVector2Array, PackedVector3Array, PackedColorArray, PackedVector4Array, Max,
    }
    readonly object _o;
    Variant(object o) { _o = o; }
    public object Obj => _o;
    /// <summary>
    /// A Vector4I or a Vector4[] reports Type.Object here, while Godot reports Vector4I and
    /// PackedVector4Array.
    /// </summary>
    public Type VariantType => _o switch
    {
        null => Type.Nil, bool => Type.Bool, int or long or uint or short or ushort or byte or sbyte or ulong => Type.Int,
        float or double => Type.Float, string => Type.String, Godot.Vector2 => Type.Vector2, Godot.Vector2I => Type.Vector2I,
        Godot.Rect2 => Type.Rect2, Godot.Rect2I => Type.Rect2I, Godot.Vector3 => Type.Vector3, Godot.Vector3I => Type.Vector3I,
        Godot.Transform2D => Type.Transform2D, Godot.Vector4 => Type.Vector4, Godot.Plane => Type.Plane,
        Godot.Quaternion => Type.Quaternion, Godot.Aabb => Type.Aabb, Godot.Basis => Type.Basis, Godot.Transform3D => Type.Transform3D,
        Godot.Projection => Type.Projection, Godot.Color => Type.Color, Godot.StringName => Type.StringName, Godot.NodePath => Type.NodePath,
        Godot.Rid => Type.Rid, GodotObject => Type.Object, Godot.Callable => Type.Callable, Collections.Dictionary => Type.Dictionary,
        Collections.Array => Type.Array, byte[] => Type.PackedByteArray, int[] => Type.PackedInt32Array, long[] => Type.PackedInt64Array,
        float[] => Type.PackedFloat32Array, double[] => Type.PackedFloat64Array, string[] => Type.PackedStringArray,
        Godot.Vector2[] => Type.PackedVector2Array, Godot.Vector3[] => Type.PackedVector3Array, Godot.Color[] => Type.PackedColorArray,
        _ => Type.Object,
    };

    public static Variant From<T>(T value) => value is Variant v ? v : new(value);
    internal static Variant From(object value) => value is Variant v ? v : new(value);
    public static T As<T>(Variant v) => (T)ToObject(v, typeof(T));
    public T As<T>() => As<T>(this);

    internal static object ToObject(Variant v, System.Type t)
    {
        var o = v._o;
        if (t == typeof(Variant)) return v;
        if (o == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
        if (t.IsInstanceOfType(o)) return o;
        if (t == typeof(string)) return o.ToString();
        if (t == typeof(StringName)) return new StringName(o.ToString());
        if (t == typeof(NodePath)) return new NodePath(o.ToString());
        if (t.IsEnum) return Enum.ToObject(t, Convert.ToInt64(o));
        if (o is IConvertible && typeof(IConvertible).IsAssignableFrom(t)) return Convert.ChangeType(o, t, System.Globalization.CultureInfo.InvariantCulture);
        if (t == typeof(Godot.Vector2) && o is Godot.Vector2I v2) return (Godot.Vector2)v2;
        return o;
    }

    public bool AsBool() => _o is bool b ? b : _o != null && Convert.ToDouble(_o) != 0;
    public int AsInt32() => _o == null ? 0 : Convert.ToInt32(_o);
    public long AsInt64() => _o == null ? 0 : Convert.ToInt64(_o);
    public float AsSingle() => _o == null ? 0 : Convert.ToSingle(_o);
    public double AsDouble() => _o == null ? 0 : Convert.ToDouble(_o);
    public string AsString() => _o switch { null => "", bool b => b ? "true" : "false", IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture), _ => _o.ToString() };
    public Godot.Rid AsRid() => _o is Godot.Rid r ? r : default;
    public Godot.Vector2I AsVector2I() => _o is Godot.Vector2I v ? v : default;
    public int[] AsInt32Array() => _o as int[] ?? Array.Empty<int>();
    public Godot.Vector2[] AsVector2Array() => _o as Godot.Vector2[] ?? Array.Empty<Godot.Vector2>();
    public Godot.Vector3[] AsVector3Array() => _o as Godot.Vector3[] ?? Array.Empty<Godot.Vector3>();
    public Godot.Vector2 AsVector2() => _o is Godot.Vector2 v ? v : default;
    public Collections.Dictionary AsGodotDictionary() => _o as Collections.Dictionary;

    public static implicit operator Variant(bool v) => new(v);
    public static implicit operator Variant(int v) => new(v);
    public static implicit operator Variant(long v) => new(v);
    public static implicit operator Variant(uint v) => new(v);
    public static implicit operator Variant(ulong v) => new(v);
    public static implicit operator Variant(float v) => new(v);
    public static implicit operator Variant(double v) => new(v);
    public static implicit operator Variant(string v) => new(v);
    public static implicit operator Variant(StringName v) => new(v);
    public static implicit operator Variant(NodePath v) => new(v);
    public static implicit operator Variant(Godot.Vector2 v) => new(v);
    public static implicit operator Variant(Godot.Vector2I v) => new(v);
    public static implicit operator Variant(Godot.Vector3 v) => new(v);
    public static implicit operator Variant(Godot.Vector3I v) => new(v);
    public static implicit operator Variant(Godot.Vector4 v) => new(v);
    public static implicit operator Variant(Godot.Color v) => new(v);
    public static implicit operator Variant(Godot.Rect2 v) => new(v);
    public static implicit operator Variant(Godot.Rect2I v) => new(v);
    public static implicit operator Variant(Godot.Basis v) => new(v);
    public static implicit operator Variant(Godot.Transform3D v) => new(v);
    public static implicit operator Variant(Godot.Transform2D v) => new(v);
    public static implicit operator Variant(Godot.Quaternion v) => new(v);
    public static implicit operator Variant(Godot.Aabb v) => new(v);
    public static implicit operator Variant(Godot.Plane v) => new(v);
    public static implicit operator Variant(Godot.Projection v) => new(v);
    public static implicit operator Variant(Godot.Rid v) => new(v);
    public static implicit operator Variant(Godot.Callable v) => new(v);
    public static implicit operator Variant(GodotObject v) => new(v);
    public static implicit operator Variant(Collections.Array v) => new(v);
    public static implicit operator Variant(Collections.Dictionary v) => new(v);
    public static implicit operator Variant(byte[] v) => new(v);
    public static implicit operator Variant(int[] v) => new(v);
    public static implicit operator Variant(long[] v) => new(v);
    public static implicit operator Variant(float[] v) => new(v);
    public static implicit operator Variant(double[] v) => new(v);
    public static implicit operator Variant(string[] v) => new(v);
    public static implicit operator Variant(Godot.Vector2[] v) => new(v);
    public static implicit operator Variant(Godot.Vector3[] v) => new(v);
    public static implicit operator Variant(Godot.Color[] v) => new(v);
    public static implicit operator Variant(Godot.Vector4[] v) => new(v);
    public static explicit operator string[](Variant v) => v._o as string[] ?? Array.Empty<string>();
    public static explicit operator byte[](Variant v) => v._o as byte[] ?? Array.Empty<byte>();
    public static explicit operator int[](Variant v) => v.AsInt32Array();
    public static explicit operator Godot.Vector2[](Variant v) => v.AsVector2Array();
    public static explicit operator Godot.Vector3[](Variant v) => v.AsVector3Array();
    public static explicit operator Godot.Vector2I(Variant v) => v.AsVector2I();
    public static explicit operator Collections.Dictionary(Variant v) => v.AsGodotDictionary();

    public static explicit operator bool(Variant v) => v.AsBool();
    public static explicit operator int(Variant v) => v.AsInt32();
    public static explicit operator long(Variant v) => v.AsInt64();
    public static explicit operator float(Variant v) => v.AsSingle();
    public static explicit operator double(Variant v) => v.AsDouble();
    public static explicit operator string(Variant v) => v.AsString();
    public static explicit operator Godot.Vector2(Variant v) => v.AsVector2();
    public static explicit operator Godot.Vector3(Variant v) => v._o is Godot.Vector3 x ? x : default;

    public bool Equals(Variant o) => Equals(_o, o._o);
    public override bool Equals(object o) => o is Variant v && Equals(v);
    public override int GetHashCode() => _o?.GetHashCode() ?? 0;
    public override string ToString() => AsString();
}

public static partial class GD
{
    static Random _rng = new();
    static string Join(object[] what) => string.Concat(what.Select(w => w is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : w?.ToString() ?? "<null>"));
    public static void Print(params object[] what) { var s = Join(what); Console.WriteLine(s); OS.Log(s, false); }
    public static void PrintErr(params object[] what) { var s = Join(what); Console.Error.WriteLine(s); OS.Log(s, true); }
    internal static void PushError(params object[] what) => PrintErr("ERROR: " + Join(what));
    public static void PushWarning(params object[] what) => PrintErr("WARNING: " + Join(what));
    public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);
    public static Resource Load(string path) => ResourceLoader.Load(path);
    public static float Randf() => _rng.NextSingle();
    public static double RandRange(double from, double to) => from + _rng.NextDouble() * (to - from);
    public static int RandRange(int from, int to) => _rng.Next(Math.Min(from, to), Math.Max(from, to) + 1);
    /// <summary>
    /// The cast keeps only the seed's low 32 bits, so seeds that differ only in their high bits
    /// give the same numbers. System.Random is not Godot's generator, so no seed repeats Godot's
    /// sequence.
    /// </summary>
    public static void Seed(ulong seed) => _rng = new Random((int)seed);
}

public partial class RandomNumberGenerator : RefCounted
{
    Random _r = new();
    ulong _seed;
    /// <summary>
    /// Seeding folds the high 32 bits into the low ones before the cast, so unlike GD.Seed all 64
    /// bits count; the numbers still differ from Godot's.
    /// </summary>
    public ulong Seed { get => _seed; set { _seed = value; _r = new Random((int)(value ^ value >> 32)); } }
    /// <summary>
    /// State is only a stored value here: setting it does not move the generator, and draws do not
    /// change it. In Godot, State saves and restores the generator's position.
    /// </summary>
    public ulong State { get; set; }
    public float Randf() => _r.NextSingle();
    public float RandfRange(float from, float to) => from + _r.NextSingle() * (to - from);
    public int RandiRange(int from, int to) => _r.Next(Math.Min(from, to), Math.Max(from, to) + 1);
}
