using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;

namespace I76.Sim.Session;

/// <summary>Field-wise single-level copy for the freeze-and-copy render/presentation surfaces. Collection references are copied
/// by reference. A compiled delegate per concrete type: no per-hand-off reflection.</summary>
public static class FieldCopy
{
    /// <summary>
    /// MemberwiseClone is protected on object; binding it as an open-instance delegate lets any
    /// object be cloned without reflection per call.
    /// </summary>
    private static readonly System.Func<object, object> ShallowCopy = (System.Func<object, object>)Delegate.CreateDelegate(
        typeof(System.Func<object, object>), typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!);
    private static readonly ConcurrentDictionary<Type, Action<object, object>> Copiers = new();

    /// <summary>Field-wise copy of every instance field of runtime type T (base chain included): value fields by value, reference
    /// fields by reference. No constructor runs.</summary>
    public static T Clone<T>(T o) where T : class => (T)ShallowCopy(o);
    /// <summary>Copy every writable (non-readonly) instance field of the runtime type, base chain included, from `from` into `to`
    /// (same runtime type) — the no-alloc counterpart of Clone; references and arrays copied by reference.</summary>
    public static void Into(object from, object to)
    {
        // The compiled copier casts both arguments to one type, so mismatched types are rejected
        // up front.
        if (from.GetType() != to.GetType()) throw new ArgumentException($"{from.GetType()} into {to.GetType()}");
        // Build runs once per runtime type; under concurrent first calls GetOrAdd may build more
        // than once but keeps one delegate.
        Copiers.GetOrAdd(from.GetType(), Build)(from, to);
    }

    private static Action<object, object> Build(Type t)
    {
        var f = Expression.Parameter(typeof(object), "from"); var d = Expression.Parameter(typeof(object), "to");
        var a = Expression.Variable(t, "a"); var b = Expression.Variable(t, "b");
        var body = new System.Collections.Generic.List<Expression> { Expression.Assign(a, Expression.Convert(f, t)), Expression.Assign(b, Expression.Convert(d, t)) };
        // DeclaredOnly with a walk up the base chain reaches private base fields, which GetFields
        // on the derived type leaves out.
        for (var ty = t; ty is not null && ty != typeof(object); ty = ty.BaseType)
            foreach (var fi in ty.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!fi.IsInitOnly && !fi.IsLiteral) body.Add(Expression.Assign(Expression.Field(b, fi), Expression.Field(a, fi)));
        return Expression.Lambda<Action<object, object>>(Expression.Block(new[] { a, b }, body), f, d).Compile();
    }
}
