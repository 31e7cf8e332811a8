/*
 * Saves and restores the interpreter's changing state as a snapshot. That state is the global data
 * table, the tick count and watchdog flag, the warnings already logged, the actor handles, the
 * co-op counter copies, the grounded path heights, and each thread's registers, arguments and
 * stack. AuditFields sorts the fields into those written by Save, those rebuilt by construction,
 * and one that lives only within a single instruction. Save and Load must read and write the same
 * fields in the same order. Load overwrites a VM already built for the same program and seat
 * count, and throws a mismatch when its data length, program actor count, counter keys or thread
 * count differ. A pointer is stored as its data flag, its index and its owning thread's position
 * in Threads, so Load can resolve it against the threads it already holds.
 */
using I76.Sim.Save;

namespace I76.Sim.Fsm;

/// <summary>Captures everything the interpreter's state is made of.</summary>
public sealed partial class FsmVm
{
    /// <summary>
    /// The variables, threads and diagnostic state. The program and its actor list are the
    /// mission's, rebuilt by the load that precedes this read.
    /// </summary>
    /// <remarks>
    /// The per-seat copies of the co-op counters (<c>_shadows</c>) are saved as well.
    /// </remarks>
    internal static void AuditFields(SaveAudit a)
    {
        // Each field under Saved is written by Save below. The Structural fields are not written,
        // because the constructor and CoopSetup make them again from the program and the host.
        a.For<FsmVm>()
            .Saved(nameof(Data), nameof(Threads), nameof(Actors), nameof(TickCount),
                nameof(Watchdog), nameof(_warned), nameof(_shadows), nameof(_grounded))
            .Structural("the mission's program and the script host, and the session's rand stream",
                nameof(_p), nameof(_host), nameof(_rand))
            .Structural("co-op's group slots and routines, found again from the program and the seats by the build",
                nameof(_group), nameof(_coop), nameof(Routines), nameof(_personalCams),
                nameof(CameraSites), nameof(GateSites))
            .Transient("set and taken within one instruction", nameof(_restart));
        a.For<Thread>()
            .Saved(nameof(Thread.Stack), nameof(Thread.Args), nameof(Thread.Pc), nameof(Thread.Fp),
                nameof(Thread.Sp), nameof(Thread.Cond), nameof(Thread.Finished), nameof(Thread.Index),
                nameof(Thread.Match), nameof(Thread.Prefer), nameof(Thread.Scene),
                nameof(Thread.SceneDepth), nameof(Thread.GatePc), nameof(Thread.GateSince))
            .Structural("a co-op per-human copy, made again by the build",
                nameof(Thread.Bound), nameof(Thread.Source), nameof(Thread.LeaveMap));
        a.For<Slot>().Saved(nameof(Slot.Value), nameof(Slot.Ptr));
        a.For<CoopRoutines.Cell>()
            .Structural("a co-op counter's cell, found in the program by the build (the snapshot checks it)",
                nameof(CoopRoutines.Cell.Thread), nameof(CoopRoutines.Cell.Index));
        a.For<Ref>().Saved(nameof(Ref.Data), nameof(Ref.Index), nameof(Ref.T));
    }

    /// <summary>
    /// Any field added or reordered here must be read at the same point in Load.
    /// </summary>
    internal void Save(SaveWriter w)
    {
        w.Ints(Data);
        w.Int(TickCount);
        w.Bool(Watchdog);
        // Hash-set order varies from run to run, so the warnings are written sorted.
        var warned = _warned.OrderBy(s => s, StringComparer.Ordinal).ToList();
        w.VarU((uint)warned.Count);
        foreach (var s in warned) w.Str(s);
        // Actors past the program's own list were added at run time and are written whole.
        w.Int(_p.Actors.Count);
        w.VarU((uint)Actors.Count);
        for (int i = 0; i < Actors.Count; i++)
        {
            var (id, label, o) = Actors[i];
            if (i >= _p.Actors.Count) { w.Str(id); w.Bytes(label); }
            w.Obj(o);
        }

        // Sorting by thread, then index, gives a stable order. A null entry is a counter whose
        // per-seat copy Counted has not yet created, and it is marked with a false flag.
        var shadows = _shadows.OrderBy(kv => kv.Key.Thread).ThenBy(kv => kv.Key.Index).ToList();
        w.VarU((uint)shadows.Count);
        foreach (var (key, shadow) in shadows)
        {
            w.Int(key.Thread);
            w.Int(key.Index);
            w.Bool(shadow != null);
            if (shadow != null) w.Ints(shadow);
        }

        // _grounded is a SortedDictionary, so its pairs already come out in path order.
        w.VarU((uint)_grounded.Count);
        foreach (var (path, y) in _grounded) { w.Int(path); w.F32(y); }
        w.VarU((uint)Threads.Count);
        foreach (var t in Threads)
        {
            w.Int(t.Index);
            w.Int(t.Pc);
            w.Int(t.Fp);
            w.Int(t.Sp);
            w.Bool(t.Cond);
            w.Bool(t.Finished);
            w.Obj(t.Match);
            w.Int(t.Prefer);
            w.Int(t.Scene);
            w.Int(t.SceneDepth);
            w.Int(t.GatePc);
            w.F32(t.GateSince);
            w.VarU((uint)t.Args.Count);
            foreach (var r in t.Args) WriteRef(w, r);
            // Trailing empty slots are left out.
            var live = t.Stack.Length;
            while (live > 0 && t.Stack[live - 1] is { Value: 0, Ptr: null }) live--;
            // For example, a stack whose slots from 10 onward are all zero with no pointer writes
            // live = 10. Load clears the whole stack first, so the omitted slots come back empty.
            w.VarU((uint)live);
            for (int i = 0; i < live; i++)
            {
                w.Int(t.Stack[i].Value);
                // A flag comes before each slot's pointer, so Load knows whether to read a Ref.
                if (t.Stack[i].Ptr is { } ptr) { w.Bool(true); WriteRef(w, ptr); }
                else w.Bool(false);
            }
        }
    }

    /// <summary>A pointer into the global table (no thread), or into a thread's stack.</summary>
    private void WriteRef(SaveWriter w, Ref r)
    {
        w.Bool(r.Data);
        w.Int(r.Index);
        // The owner is the thread's position in Threads, not its Index, and -1 marks a global
        // cell. A pointer into a thread missing from Threads cannot be written.
        int owner = r.T is { } t ? Threads.IndexOf(t) : -1;
        if (r.T != null && owner < 0)
            throw new InvalidOperationException("snapshot: an FSM pointer into a thread the VM does not run");
        w.Int(owner);
    }

    private Ref ReadRef(SaveReader r)
    {
        bool data = r.Bool();
        int index = r.Int();
        int owner = r.Int();
        // -1 is the only negative value allowed. Any owner outside the thread list is a format
        // error, not a mismatch.
        if (owner != -1 && (owner < 0 || owner >= Threads.Count))
            throw new SnapshotFormatException($"FSM thread {owner} of {Threads.Count}");
        Thread? t = owner == -1 ? null : Threads[owner];
        return new Ref(data, index, t);
    }

    /// <summary>
    /// The VM is overwritten in place, so it must already be built from the same program with the
    /// same co-op seats.
    /// </summary>
    internal void Load(SaveReader r)
    {
        var data = r.Ints();
        if (data.Length != Data.Length) throw r.Mismatch($"the FSM's data has {Data.Length} cells, the snapshot's {data.Length}");
        data.CopyTo(Data, 0);
        TickCount = r.Int();
        Watchdog = r.Bool();
        _warned.Clear();
        for (int n = r.Count(); n > 0; n--) _warned.Add(r.Str() ?? "");
        if (r.Int() != _p.Actors.Count)
            throw r.Mismatch("the FSM's actor table");
        int actors = r.Count();
        // Actors added at run time are dropped and read back afresh. The program's own entries
        // keep their id and label, and only their handle is replaced.
        Actors.RemoveRange(_p.Actors.Count, Actors.Count - _p.Actors.Count);
        for (int i = 0; i < actors; i++)
            if (i < _p.Actors.Count)
            {
                var (id, label, _) = Actors[i];
                Actors[i] = (id, label, r.Obj());
            }
            else
            {
                string id = r.Str() ?? "";
                var label = r.Bytes();
                Actors.Add((id, label, r.Obj()));
            }

        int shadows = r.Count();
        // CoopSetup fixed the counter keys, so both the count and each key must match. Only the
        // per-seat array, or null, is restored.
        if (shadows != _shadows.Count) throw r.Mismatch("the FSM's co-op counters");
        for (int i = 0; i < shadows; i++)
        {
            var key = new CoopRoutines.Cell(r.Int(), r.Int());
            if (!_shadows.ContainsKey(key)) throw r.Mismatch("an FSM co-op counter");
            _shadows[key] = r.Bool() ? r.Ints() : null;
        }

        _grounded.Clear();
        for (int n = r.Count(); n > 0; n--)
        {
            int path = r.Int();
            float y = r.F32();
            // Ground writes the saved height back into the path's first point, so the program's
            // paths take up the saved heights again.
            if (path < 0 || path >= _p.Paths.Count || _p.Paths[path].Points.Count == 0)
                throw r.Mismatch($"a grounded FSM path {path}");
            Ground(path, y);
        }

        if (r.Count() != Threads.Count)
            throw r.Mismatch("the FSM's threads");
        foreach (var t in Threads)
        {
            // Threads are matched by order, so the snapshot must list them as Threads does.
            if (r.Int() != t.Index) throw r.Mismatch("an FSM thread's index");
            t.Pc = r.Int();
            t.Fp = r.Int();
            t.Sp = r.Int();
            t.Cond = r.Bool();
            t.Finished = r.Bool();
            t.Match = r.Obj();
            t.Prefer = r.Int();
            t.Scene = r.Int();
            t.SceneDepth = r.Int();
            t.GatePc = r.Int();
            t.GateSince = r.F32();
            t.Args.Clear();
            // Every thread already exists, so ReadRef can resolve pointers into threads that are
            // loaded later in this loop.
            for (int n = r.Count(); n > 0; n--) t.Args.Add(ReadRef(r));
            int live = r.Count(t.Stack.Length);
            // Cleared first so a thread's old frames cannot survive into a load that
            // recorded fewer.
            Array.Clear(t.Stack);
            for (int i = 0; i < live; i++)
            {
                t.Stack[i].Value = r.Int();
                t.Stack[i].Ptr = r.Bool() ? ReadRef(r) : null;
            }
        }
    }
}
