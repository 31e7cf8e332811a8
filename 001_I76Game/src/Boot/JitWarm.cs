/*
 * Collects the method and constructor handles of the given assemblies and JIT-compiles them in
 * parallel, returning how many were prepared. A static flag lets only the first call do the work.
 * Generic, abstract and bodiless methods and static constructors are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace I76.Game.Boot;

/// <summary>Prepares (JIT-compiles) the methods of the given assemblies in parallel, once per run.</summary>
public static class JitWarm
{
    /// <summary>
    /// Set to 1 by the first Prepare, so later or concurrent calls return 0 at once.
    /// </summary>
    private static int _done;

    public static int Prepare(params Assembly[] assemblies)
    {
        if (Interlocked.Exchange(ref _done, 1) == 1) return 0;
        var handles = new List<RuntimeMethodHandle>();
        foreach (var asm in assemblies)
        {
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.OfType<Type>().ToArray(); }
            foreach (var type in types)
            {
                if (type.ContainsGenericParameters) continue;
                IEnumerable<MethodBase> ms;
                try
                {
                    const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic
                                           | BindingFlags.Instance | BindingFlags.Static
                                           | BindingFlags.DeclaredOnly;
                    ms = ((MethodBase[])type.GetMethods(all))
                         .Concat(type.GetConstructors(all));
                }
                catch { continue; }
                foreach (var m in ms)
                    if (!m.IsAbstract && !m.ContainsGenericParameters && m.GetMethodBody() != null
                        && m is not System.Reflection.ConstructorInfo { IsStatic: true })
                        handles.Add(m.MethodHandle);
            }
        }
        int n = 0;
        // Uses a quarter of the cores, at least one: 16 cores give 4, and 2 cores give 0, which is
        // raised to 1.
        Parallel.ForEach(handles,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 4) },
            h => { try { RuntimeHelpers.PrepareMethod(h); Interlocked.Increment(ref n); } catch { } });
        return n;
    }
}
