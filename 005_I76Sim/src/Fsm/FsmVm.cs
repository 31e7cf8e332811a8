using System.Numerics;
using I76.Formats.Mission;
using I76.Sim.Ai;
using I76.Sim.Rng;
using I76.Sim.Save;

namespace I76.Sim.Fsm;

using FsmOp = I76.Formats.Fsm.FsmOp;

/// <summary>
/// Runs a mission FSM against a host. One instance per mission load; the program
/// (<see cref="FsmProgram"/>) is the compiled table.
/// </summary>
/// <remarks>
/// Every program thread starts at once, with its arguments bound to cells of the global
/// data table; each tick walks a thread until it returns or yields. Arguments to a
/// primitive are references, either into the global table or into a thread's stack,
/// so a primitive can both read and write them.
/// </remarks>
public sealed partial class FsmVm
{
    /// <summary>
    /// One script thread: its own value stack, frame and stack pointers, and the condition flag the
    /// last test left. Several threads may share a source entry when co-op copies an exit thread.
    /// </summary>
    public sealed class Thread
    {
        /// <summary>
        /// Fixed at 1024 slots with no bounds check on push, so a script that nests calls too
        /// deeply faults with an index error.
        /// </summary>
        public Slot[] Stack = new Slot[1024];
        /// <summary>
        /// Filled by ArgLocal and ArgLocalRef and cleared after every Prototype, so it only holds
        /// the arguments of the primitive about to run.
        /// </summary>
        public readonly List<Ref> Args = new();
        public int Pc, Fp, Sp;
        public bool Cond;
        public bool Finished;
        /// <summary>The group member the last test matched; cleared when the thread yields.</summary>
        public object? Match;
        /// <summary>The seat of the human <see cref="Match"/> was taken from.</summary>
        public int Prefer = -1;
        /// <summary>
        /// Position in Threads; saved pointers name a thread by this position, so Threads must
        /// never be reordered.
        /// </summary>
        public int Index;
        /// <summary>The co-op seat this copy is bound to; <c>-1</c> for none.</summary>
        public int Bound = -1;
        /// <summary>
        /// The program thread this one was started from; Start reads its entry point and arguments
        /// here.
        /// </summary>
        public int Source;
        /// <summary>An exit thread, copied once per co-op seat.</summary>
        public bool LeaveMap;
        /// <summary>The seat whose personal camera this thread drives, or <c>-1</c>.</summary>
        public int Scene = -1;
        /// <summary>Pushes on the personal camera not yet popped.</summary>
        public int SceneDepth;
        /// <summary>The instruction a gate is being held open at, or <c>-1</c>.</summary>
        public int GatePc = -1;
        public float GateSince;
    }

    /// <summary>
    /// A reference to an int cell: Data true means Data[Index], otherwise slot Index of thread T's
    /// stack. T is null for global cells.
    /// </summary>
    public readonly record struct Ref(bool Data, int Index, Thread? T);

    /// <summary>
    /// A stack cell holds either a plain value or, when Ptr is set, a reference that ArgLocalRef
    /// passes on in place of the slot.
    /// </summary>
    public struct Slot
    {
        public int Value;
        public Ref? Ptr;
    }

    private readonly FsmProgram _p;
    private readonly IFsmHost _host;
    private readonly CrtRand _rand;
    private readonly HashSet<string> _warned = new();
    /// <summary>
    /// Set by failAllObj when a seat abandons; Step restarts the thread after the primitive
    /// returns.
    /// </summary>
    private bool _restart;

    public int[] Data { get; }
    public IEnumerable<IReadOnlyList<Vector3>> PathsDebug => _p.Paths.Select(p => p.Points);
    public List<Thread> Threads { get; } = new();
    public int TickCount { get; private set; }
    public bool Watchdog { get; private set; }
    /// <summary>Scripted vehicles by their <c>INSTANCE_ID</c> label, with the looked-up handle.</summary>
    public List<(string Id, byte[] Label, object? Obj)> Actors { get; } = new();

    internal FsmProgram Program => _p;

    public FsmVm(FsmProgram p, IFsmHost host, CrtRand rand)
    {
        _p = p;
        _host = host;
        _rand = rand;
        // Cloned so the program's initial table stays intact while the running copy is written.
        Data = (int[])p.Data.Clone();
        foreach (var (id, label) in p.Actors)
            Actors.Add((id, label, host.FindByInstanceId(label)));

        for (int i = 0; i < p.Threads.Count; i++)
        {
            var t = new Thread { Index = i, Source = i };
            Start(t);
            Threads.Add(t);
        }

        if (host.CoopSeats > 0) CoopSetup();
    }

    /// <summary>
    /// Builds the thread's first frame: argument pointers into the global table, a zero saved frame
    /// pointer, then the return address. With 2 arguments, Sp ends at 4 and Fp at 3.
    /// </summary>
    private void Start(Thread t)
    {
        var (pc, nargs, argOffsets) = _p.Threads[t.Source];
        Array.Clear(t.Stack);
        t.Args.Clear();
        for (int i = 0; i < nargs; i++)
            t.Stack[i].Ptr = new Ref(true, argOffsets[i], null);
        t.Sp = nargs;
        // The zero saved frame pointer lets the final Return drop Sp to 0 or below, which ends the
        // thread.
        t.Stack[t.Sp++].Value = 0;
        t.Fp = t.Sp;
        t.Stack[t.Sp++].Value = pc;
        t.Pc = pc;
        t.Cond = false;
        t.Match = null;
        t.GatePc = -1;
        // Restarting a thread must also release any personal camera it still held.
        EndScene(t);
    }

    // ===================================================================== co-op

    private readonly HashSet<int> _group = new();
    private bool _coop;
    private readonly SortedDictionary<int, float> _grounded = new();

    /// <summary>The co-op routines found in the program; in singleplayer this is empty.</summary>
    public CoopRoutines.Analysis Routines { get; private set; } = CoopRoutines.Analysis.None;
    /// <summary>Per-seat copies of the co-op counters, created on first use.</summary>
    private readonly Dictionary<CoopRoutines.Cell, int[]?> _shadows = new();
    /// <summary>The instructions that push a camera meant for one player only.</summary>
    private readonly HashSet<int> _personalCams = new();

    /// <summary>The cameras found in the program.</summary>
    public IReadOnlyList<CoopCameras.Site> CameraSites { get; private set; } = Array.Empty<CoopCameras.Site>();

    /// <summary>The gates found in the program, by instruction (<see cref="CoopGates"/>).</summary>
    public IReadOnlyDictionary<int, CoopGates.Site> GateSites { get; private set; } = new Dictionary<int, CoopGates.Site>();

    // ==================================================== co-op exit point

    private void CoopSetup()
    {
        _coop = true;
        // Group members are the actor slots whose vehicle is a human player's; in co-op these
        // labels stand for the whole group.
        for (int a = 0; a < Actors.Count; a++)
            if (Actors[a].Obj is { } o && _host.IsPlayerHandle(o)) _group.Add(a);

        Routines = CoopRoutines.Analyze(_p, i => _group.Contains(i),
            i => i >= 0 && i < Actors.Count && Actors[i].Obj is { } o ? _host.Team(o) : null);
        CameraSites = CoopCameras.Analyze(_p, i => _group.Contains(i));
        foreach (var s in CameraSites)
            if (s.Kind == CoopCameras.Kind.Personal) _personalCams.Add(s.Pc);
        GateSites = CoopGates.Analyze(_p, i => _group.Contains(i));
        // A null entry marks a counter whose per-seat copies are made on first use from the
        // counter's current value.
        foreach (var counter in Routines.Counters.Keys) _shadows[counter] = null;

        // Each exit thread is bound to the first seat and copied once for every other seat.
        foreach (int s in Routines.LeaveMapThreads)
        {
            // Binding the original to seat 0 means the copies only need seats 1 and up, one exit
            // thread per seat in all.
            Threads[s].Bound = 0;
            Threads[s].LeaveMap = true;
            for (int seat = 1; seat < _host.CoopSeats; seat++)
            {
                var t = new Thread { Index = Threads.Count, Source = s, Bound = seat, LeaveMap = true };
                Start(t);
                Threads.Add(t);
            }
        }
    }

    /// <summary>Whether the seat's human is alive and away from every exit point.</summary>
    private bool InBounds(int seat)
    {
        // A dead or missing human counts as out of bounds.
        if (_host.Human(seat) is not { } o) return false;
        var p = _host.Position(o);
        foreach (var lt in Routines.LeaveMap)
        {
            // Only exits whose path cell holds a valid path with at least one point are checked;
            // the test is a square of half-width Edge on X and Z, height ignored.
            if (lt.PathCell is >= 0 and var pc && pc < Data.Length
                && Data[pc] is >= 0 and var pi && pi < _p.Paths.Count && _p.Paths[pi].Points.Count > 0)
            {
                var k = _p.Paths[pi].Points[0];
                if (MathF.Abs(k.X - p.X) < lt.Edge && MathF.Abs(k.Z - p.Z) < lt.Edge) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A thread is tied to one seat either by co-op binding or by the personal scene it opened;
    /// binding wins.
    /// </summary>
    private static int Pin(Thread t) => t.Bound >= 0 ? t.Bound : t.Scene;

    /// <summary>End a thread's personal scene, telling the host unless it already stopped.</summary>
    private void EndScene(Thread t)
    {
        if (t.Scene >= 0) _host.EndPersonalScene(t.Scene);
        t.Scene = -1;
        t.SceneDepth = 0;
    }

    // ==================================================== isWithin's gate

    /// <summary>
    /// The argument names a vehicle of the human group, so the test reads over the group
    /// rather than one vehicle.
    /// </summary>
    private bool Group(Thread t, int i) => _coop && _group.Contains(V(t, i)) && O(t, i) != null;

    /// <summary>
    /// Seconds a gate waits for stragglers, and the distance past the gate line that counts as
    /// through.
    /// </summary>
    public const float GateHoldSeconds = 30, GateClear = 3;

    /// <summary>
    /// Holds a group's arrival test at an open gate: while some living human is still on
    /// the near side of the gate the answer is no, and once the hold time has run out those
    /// humans are brought through to the one furthest ahead and the answer is yes.
    /// </summary>
    private bool GateHold(Thread t, Vector3 zone, bool cond)
    {
        // Only a shared thread at a known gate instruction is held.
        if (!_coop || Pin(t) >= 0 || !GateSites.TryGetValue(t.Pc, out var site)) return cond;
        // A failed test still runs the gate logic while this thread is already holding this gate,
        // so the hold can time out and pass.
        if (!cond && t.GatePc != t.Pc) return false;
        // The gate's vehicle argument is read the same way the instruction would have read it,
        // following a pointer if the slot holds one.
        var r = site.ArgOp == FsmOp.ArgLocal
            ? t.Stack[t.Fp + site.Arg].Ptr ?? new Ref(false, t.Fp + site.Arg, t)
            : new Ref(false, t.Fp + site.Arg, t);
        int i = Get(r);
        object? obj = i >= 0 && i < Actors.Count ? Actors[i].Obj : null;
        // The gate is open only while its vehicle is still there.
        if (obj == null || _host.IsRemoved(obj)
                        || _host.OpenGate(obj) is not { } gate) { t.GatePc = -1; return cond; }
        var (at, f) = gate;
        // The gate's horizontal normal: its forward direction turned a quarter turn, so Side gives
        // signed distance across the gate line.
        var n = Vector3.Normalize(new Vector3(-f.Z, 0, f.X));
        float Side(Vector3 w) => (w.X - at.X) * n.X + (w.Z - at.Z) * n.Z;
        float s = Side(zone);
        // A zone within a unit of the gate line has no clear side, so no hold applies.
        if (MathF.Abs(s) < 1) { t.GatePc = -1; return cond; }
        s = MathF.Sign(s);
        // The humans short of the gate are held; the one furthest past it is the one the
        // others are brought to.
        var blockers = new List<int>();
        int ahead = -1;
        // Starting at GateClear means only a human at least GateClear past the line can be the one
        // others are brought to.
        float lead = GateClear;
        for (int seat = 0; seat < _host.CoopSeats; seat++)
        {
            if (!_host.HumanAlive(seat) || _host.Human(seat) is not { } m) continue;
            float along = Side(_host.Position(m)) * s;
            if (along < GateClear) blockers.Add(seat);
            else if (along >= lead) { lead = along; ahead = seat; }
        }
        if (blockers.Count == 0) { t.GatePc = -1; return true; }
        // Nobody has got through yet, so there is no one to bring the others to.
        if (ahead < 0) { t.GatePc = -1; return false; }
        // The hold clock starts the first time this gate is held, not on every tick.
        if (t.GatePc != t.Pc) { t.GatePc = t.Pc; t.GateSince = _host.Now; _host.Log($"co-op: gate held open for seat{(blockers.Count > 1 ? "s" : "")} {string.Join(", ", blockers)} behind it"); }
        if (_host.Now - t.GateSince < GateHoldSeconds) return false;
        foreach (int b in blockers) _host.BringThrough(b, ahead);
        t.GatePc = -1;
        return true;
    }

    /// <summary>
    /// The living humans a group test walks: only the pinned seat's for a pinned thread,
    /// otherwise the last matched (or preferred) seat first and then every other seat.
    /// </summary>
    private IEnumerable<object> Members(Thread t)
    {
        if (Pin(t) >= 0)
        {
            if (_host.HumanAlive(Pin(t)) && _host.Human(Pin(t)) is { } pinned) yield return pinned;
            yield break;
        }

        int n = _host.CoopSeats;
        // The seat matched or preferred last time is tried first, so repeated tests keep following
        // the same human.
        int first = t.Match is { } m ? _host.HumanSeat(m) : t.Prefer;
        if (first >= 0 && first < n && _host.HumanAlive(first) && _host.Human(first) is { } head)
            yield return head;
        for (int seat = 0; seat < n; seat++)
            if (seat != first && _host.HumanAlive(seat) && _host.Human(seat) is { } o)
                yield return o;
    }

    /// <summary>
    /// Whether <paramref name="test"/> holds for any member of the group; the first one it
    /// holds for becomes the thread's match.
    /// </summary>
    private bool Any(Thread t, Func<object, bool> test)
    {
        foreach (var o in Members(t))
            if (test(o)) { t.Match = o; t.Prefer = _host.HumanSeat(o); return true; }
        return false;
    }

    /// <summary>
    /// Runs <paramref name="test"/> on the vehicle named by argument <paramref name="i"/>,
    /// or over the group when the argument names it.
    /// </summary>
    private bool Test(Thread t, int i, Func<object, bool> test)
    {
        if (Group(t, i)) return Any(t, test);

        var o = O(t, i);
        return o != null && test(o);
    }

    /// <summary>
    /// The vehicle an action works on: for the group, the pinned seat's human, else the
    /// thread's match, else the lead's.
    /// </summary>
    private object? Act(Thread t, int i)
    {
        if (!Group(t, i)) return O(t, i);
        if (Pin(t) >= 0) return _host.Human(Pin(t));
        return t.Match ?? _host.Human(_host.LeadSeat);
    }

    /// <summary>
    /// The vehicles a setting applies to: the one named, the pinned seat's human, or every
    /// human of the group.
    /// </summary>
    private IEnumerable<object> All(Thread t, int i)
    {
        if (!Group(t, i)) { if (O(t, i) is { } o) yield return o; yield break; }
        if (Pin(t) >= 0) { if (_host.Human(Pin(t)) is { } o) yield return o; yield break; }
        for (int seat = 0; seat < _host.CoopSeats; seat++)
            if (_host.Human(seat) is { } o) yield return o;
    }

    private object? Aim(Thread t, int i, object commanded)
    {
        if (!Group(t, i)) return O(t, i);
        if (t.Bound >= 0) return _host.Human(t.Bound);
        return _host.NearestHuman(commanded) ?? _host.Human(_host.LeadSeat);
    }

    /// <summary>
    /// Run a co-op counter primitive against its per-seat copies, leaving the counter at
    /// the maximum over the seats. Returns false when the argument is no co-op counter.
    /// </summary>
    private bool Counted(Thread t, Func<int, int> op)
    {
        // False sends the primitive to the plain path: no co-op counters exist, or the argument is
        // not one of them.
        if (_shadows.Count == 0 || t.Args.Count == 0) return false;
        var r = t.Args[0];
        // Stack cells are keyed by thread index; -2 stands for a stack reference with no thread
        // and matches no counter.
        int owner = r.Data ? -1 : r.T?.Index ?? -2;
        var key = new CoopRoutines.Cell(owner, r.Index);
        if (!_shadows.TryGetValue(key, out var shadow)) return false;
        if (shadow == null)
        {
            shadow = new int[_host.CoopSeats];
            Array.Fill(shadow, Get(r));
            _shadows[key] = shadow;
        }

        // A bound or matched thread changes only its own seat's copy; otherwise every seat's copy
        // changes.
        int seat = t.Bound >= 0 ? t.Bound : t.Match is { } m ? _host.HumanSeat(m) : -1;
        for (int i = 0; i < shadow.Length; i++)
            if (seat < 0 || i == seat) shadow[i] = op(shadow[i]);
        // The shared cell always holds the highest seat's count, so script tests see the
        // furthest-ahead player.
        Set(r, shadow.Max());
        return true;
    }

    // ===================================================================== tick

    public void Tick()
    {
        foreach (var t in Threads)
        {
            // A personal camera the host has dropped is forgotten.
            if (t.Scene >= 0 && !_host.PersonalSceneActive(t.Scene) && !t.Finished)
            { t.Scene = -1; t.SceneDepth = 0; }
            if (!t.Finished && Step(t)) { t.Finished = true; EndScene(t); }
        }
        TickCount++;
    }

    /// <summary>
    /// Stack references must carry a thread; a stack Ref with null T throws here.
    /// </summary>
    private int Get(Ref r) => r.Data ? Data[r.Index] : r.T!.Stack[r.Index].Value;

    private void Set(Ref r, int v)
    {
        if (r.Data)
        {
            Data[r.Index] = v;
            return;
        }

        var t = r.T!;
        t.Stack[r.Index].Value = v;
        // Writing a value replaces any pointer the slot held, so later ArgLocalRef reads this slot
        // itself.
        t.Stack[r.Index].Ptr = null;
    }

    /// <returns>true when the thread returned (or hit an error) and won't run again</returns>
    private bool Step(Thread t)
    {
        for (int steps = 0; ; steps++)
        {
            // Past 800 steps in one tick the watchdog flag is raised for diagnostics, and stays
            // raised.
            if (steps > 800) Watchdog = true;
            // A thread that never yields is cut off at 1000 instructions and resumes at the same
            // pc next tick.
            if (steps >= 1000)
            {
                _host.Log($"FSM watchdog: thread {t.Index} ran 1000 instructions; the original exits here");
                t.Match = null;
                return false;
            }

            if (t.Pc < 0 || t.Pc >= _p.Code.Length)
            {
                _host.Log($"FSM thread {t.Index}: pc {t.Pc} out of range");
                return true;
            }

            var (op, arg) = _p.Code[t.Pc];
            int a = (int)arg;
            switch ((int)op)
            {
                case FsmOp.PushImm:
                    t.Stack[t.Sp++] = new Slot { Value = a };
                    t.Pc++;
                    break;
                case FsmOp.PushLocalAddr:
                    t.Stack[t.Sp++] = new Slot { Ptr = new Ref(false, t.Fp + a, t) };
                    t.Pc++;
                    break;
                case FsmOp.PushLocal:
                    t.Stack[t.Sp++] = t.Stack[t.Fp + a];
                    t.Pc++;
                    break;
                case FsmOp.ArgLocalAddr:
                    t.Args.Add(new Ref(false, t.Fp + a, t));
                    t.Pc++;
                    break;
                case FsmOp.ArgLocal:
                    var slot = t.Stack[t.Fp + a];
                    t.Args.Add(slot.Ptr ?? new Ref(false, t.Fp + a, t));
                    t.Pc++;
                    break;
                // Alloc adds to Sp and Free subtracts, each by the instruction's argument.
                case FsmOp.Alloc:
                    t.Sp += a;
                    t.Pc++;
                    break;
                case FsmOp.Free:
                    t.Sp -= a;
                    t.Pc++;
                    break;
                case FsmOp.Jump:
                    t.Pc = a;
                    break;
                case FsmOp.BranchIfFalse:
                    // JumpFalse falls through when the last test held and jumps when it did not.
                    t.Pc = t.Cond ? t.Pc + 1 : a;
                    break;
                case FsmOp.Yield:
                    t.Pc = a;
                    // Match only lives within one run between yields.
                    t.Match = null;
                    return false;
                case FsmOp.Call:
                {
                    // The caller's frame pointer and the return address are pushed as plain ints.
                    t.Stack[t.Sp++].Value = t.Fp;
                    t.Fp = t.Sp;
                    t.Stack[t.Sp++].Value = t.Pc + 1;
                    t.Pc = a;
                    break;
                }
                case FsmOp.Return:
                {
                    // The frame layout from Call is saved Fp at Fp-1 and return pc at Fp; n is the
                    // caller's argument count to drop as well.
                    int fp = t.Fp, n = a;
                    t.Pc = t.Stack[fp].Value;
                    t.Sp = fp - (n + 1);
                    t.Fp = t.Stack[fp - 1].Value;
                    // Returning from the outermost frame, whose saved slot Start placed at index
                    // nargs, leaves Sp at or below zero and ends the thread.
                    if (t.Sp <= 0) return true;
                    break;
                }
                case FsmOp.Exec:
                    Exec(t, a);
                    // Args are cleared before checking _restart, so Start begins the restarted
                    // thread with an empty argument list.
                    t.Args.Clear();
                    t.Pc++;
                    if (_restart)
                    {
                        _restart = false;
                        Start(t);
                        return false;
                    }

                    break;
                case FsmOp.Not:
                    t.Cond = !t.Cond;
                    t.Pc++;
                    break;
                default:
                    _host.Log($"Unknown fsm assembler instuction {op} at {t.Pc}");
                    return false;
            }
        }
    }

    // ===================================================================== exec

    /// <summary>
    /// Runs one primitive of one thread. The case label is the prototype's script name,
    /// lower-cased.
    /// </summary>
    private void Exec(Thread t, int proto)
    {
        // An out-of-range prototype yields an empty name and lands in the default case.
        string name = proto >= 0 && proto < _p.Prototypes.Count ? _p.Prototypes[proto] : "";
        var h = _host;
        switch (name.ToLowerInvariant())
        {
            case "behave":
            case "do":
                Warn($"FSM: {name} is not implimented");
                break;

            case "test":
            case "islit":
                Warn($"FSM: {name} is not implimented");
                t.Cond = false;
                break;

            case "playscene":
                h.Log($"FSM: playScene has no case in the interpreter; the original aborts");
                break;
            case "setid":
            case "set":
                int v = V(t, 1);
                // A co-op counter takes the value through its per-seat copies; any other cell is
                // written directly.
                if (Counted(t, _ => v)) break;
                W(t, 0, v);
                break;
            case "inc":
                if (Counted(t, x => x + 1)) break;
                W(t, 0, V(t, 0) + 1);
                break;
            case "dec":
                if (Counted(t, x => x - 1)) break;
                W(t, 0, V(t, 0) - 1);
                break;
            case "rand":
                int bound = V(t, 1);
                // A zero bound yields 0 instead of a division by zero; a negative result is
                // possible when the bound is negative.
                W(t, 0, bound == 0 ? 0 : _rand.Next() % bound);
                break;
            case "starttimer":
                // Times are stored as whole seconds, rounded: 12.6 s becomes 13.
                W(t, 0, (int)(h.Now + 0.5f));
                break;

            case "true":
                t.Cond = true;
                break;
            case "false":
                t.Cond = false;
                break;
            case "isequal":
                t.Cond = V(t, 0) == V(t, 1);
                break;
            case "isgreater":
                t.Cond = V(t, 0) > V(t, 1);
                break;
            case "islesser":
                t.Cond = V(t, 0) < V(t, 1);
                break;
            case "timegreater":
                // True once now exceeds start plus arg 1 seconds; the +0.5 puts a 0.5 s margin on
                // the comparison.
                t.Cond = V(t, 0) + V(t, 1) < (int)h.Now + 0.5f;
                break;
            case "timelesser":
                t.Cond = (int)h.Now + 0.5f < V(t, 0) + V(t, 1);
                break;
            case "isdead":
                // The group reads as dead once none of its humans is left alive.
                t.Cond = Group(t, 0) ? !Members(t).Any()
                    : O(t, 0) is { } du && h.IsDead(du);
                break;
            case "isequalid":
                t.Cond = EqualId(t);
                break;
            case "iswithin":
            {
                float r = V(t, 2);
                bool Near(object x, object y) => Vector3.DistanceSquared(h.Position(x), h.Position(y)) < r * r;
                bool ga = Group(t, 0), gb = Group(t, 1);
                // Group against group always holds while any human is alive and the radius is
                // nonzero.
                if (ga && gb) t.Cond = Any(t, _ => 0 < r * r);
                else if (ga)
                {
                    var o = O(t, 1);
                    t.Cond = o != null && GateHold(t, h.Position(o), Any(t, m => Near(m, o)));
                }
                else if (gb)
                {
                    var o = O(t, 0);
                    t.Cond = o != null && GateHold(t, h.Position(o), Any(t, m => Near(o, m)));
                }
                else
                {
                    var oa = O(t, 0);
                    var ob = O(t, 1);
                    t.Cond = oa != null && ob != null && Near(oa, ob);
                }

                break;
            }
            case "iswithinnav":
            case "iswithinsqnav":
            {
                // 'isWithinNav' tests the distance to the nav's first point against arg 2;
                // 'isWithinSqNav' tests each axis against the same number.
                var path = N(t, 0);
                float rn = V(t, 2);
                // O is still called so a removed vehicle in arg 1 is forgotten even when the path
                // is missing.
                if (path == null || path.Count == 0) { O(t, 1); t.Cond = false; break; }
                // Any case of the name other than isWithinNav selects the per-axis test.
                bool sq = !name.Equals("isWithinNav", StringComparison.OrdinalIgnoreCase);
                bool Near(object o)
                {
                    var p = h.Position(o);
                    float dx = path[0].X - p.X, dz = path[0].Z - p.Z;
                    return sq ? MathF.Abs(dx) < rn && MathF.Abs(dz) < rn : dx * dx + dz * dz < rn * rn;
                }
                t.Cond = Test(t, 1, Near);
                // A group may be held at a gate on its way to the point.
                if (Group(t, 1)) t.Cond = GateHold(t, path[0], t.Cond);
                break;
            }
            // Whether an enemy vehicle is within arg 1 of the vehicle (or of any group member).
            case "iswithinenemy":
                float r2 = V(t, 1);
                bool NearEnemy(object o)
                {
                    var p = h.Position(o);
                    int team = h.Team(o);
                    foreach (var x in h.AiVehicles)
                    {
                        // Team 0 counts as neutral and is never an enemy; the squared distance
                        // ignores height.
                        if (ReferenceEquals(x, o) || h.Team(x) == team || h.Team(x) == 0 || h.IsDead(x)) continue;
                        var e = h.Position(x);
                        if ((e.X - p.X) * (e.X - p.X) + (e.Z - p.Z) * (e.Z - p.Z) < r2 * r2) return true;
                    }
                    return false;
                }
                t.Cond = Test(t, 0, NearEnemy);
                break;
            case "hplesser":
                int pct = V(t, 2);
                t.Cond = Test(t, 0, o => h.HealthPercent(o) < pct);
                break;
            case "isairborne":
                t.Cond = Test(t, 0, h.IsAirborne);
                break;
            case "isarrived":
                // The Consume tests read an event the host then forgets, so testing twice in one
                // tick can give different answers.
                t.Cond = Test(t, 0, h.ConsumeArrived);
                break;
            case "isatfollow":
                t.Cond = Test(t, 0, h.ConsumeAtFollow);
                break;
            case "isshot":
                t.Cond = Test(t, 0, h.ConsumeShot);
                break;
            case "isrammed":
                t.Cond = Test(t, 0, h.ConsumeRammed);
                break;
            case "isattacked":
                t.Cond = Test(t, 0, h.ConsumeAttacked);
                break;
            case "isgroovesfault":
                // In co-op the human who made the kill becomes the thread's match.
                var fault = O(t, 0);
                t.Cond = fault != null && h.KilledByPlayer(fault);
                if (!t.Cond || !_coop) break;
                // fault is non-null here because Cond is true only when it was found.
                int killer = h.KillerSeat(fault!);
                if (killer < 0 || h.Human(killer) is not { } k) break;
                t.Match = k;
                break;
            case "allenemydead":
                var ea = O(t, 0);
                int team = ea == null ? 0 : h.Team(ea);
                // With no enemies left, All returns true, so an empty field counts as all dead.
                t.Cond = h.AiVehicles.Where(x => h.Team(x) != team && h.Team(x) != 0).All(h.IsDead);
                break;
            case "allblgdead":
                // With no structures, this also holds.
                t.Cond = h.Structures.All(h.IsDead);
                break;
            case "cansee":
                bool alA = Group(t, 0), alB = Group(t, 1);
                if (alA && !alB)
                {
                    var b = O(t, 1);
                    t.Cond = b != null && Any(t, a => h.CanSee(a, b));
                }
                else if (alB && !alA)
                {
                    var a = O(t, 0);
                    t.Cond = a != null && Any(t, b => h.CanSee(a, b));
                }
                else
                {
                    var ca = Act(t, 0);
                    var cb = Act(t, 1);
                    t.Cond = ca != null && cb != null && h.CanSee(ca, cb);
                }

                break;
            case "ammolesser":
                t.Cond = false;
                break;
            case "iscbempty":
                t.Cond = h.CbEmpty;
                break;
            // A thread with a personal camera asks that camera; otherwise the shared one.
            case "camisarrived":
                t.Cond = t.Scene >= 0 ? h.PersonalCameraArrived(t.Scene) : h.CameraArrived();
                break;
            case "iskeypress":
                // A skip press is only read by shared camera threads, never by personal-scene
                // ones.
                t.Cond = t.Scene < 0 && h.SkipPressed();
                break;
            case "controldone":
                var cdu = Act(t, 0);
                t.Cond = cdu != null && h.ControlDone(cdu);
                break;
            // An unmatched shared group thread asks for whoever last did it to any human.
            case "whorammed":
            case "whoshot":
            case "whoattacked":
                int which = name.Equals("whoRammed", StringComparison.OrdinalIgnoreCase) ? 0
                    : name.Equals("whoShot", StringComparison.OrdinalIgnoreCase) ? 1 : 2;
                // which is 0 for rammed, 1 for shot, 2 for attacked.
                object? atk = Group(t, 0) && t.Bound < 0 && t.Match == null
                    ? h.HumansLastAttacker(which) : Act(t, 0) is { } v0 ? h.LastAttacker(v0, which) : null;
                if (atk == null) Warn($"FSM {name} called but nobody has done it yet");
                // With no attacker, ActorIndex(null) finds any cleared actor slot or adds a null
                // entry.
                W(t, 1, ActorIndex(atk));
                break;
            case "nearestblg":
            case "nearestenemy":
                var no = O(t, 0);
                if (no == null) break;
                int team2 = h.Team(no);
                // For the group, the distance is to the nearest of its members.
                var from = Group(t, 0) ? Members(t).Select(h.Position).ToList()
                    : new List<Vector3> { h.Position(no) };
                // An empty group falls back to the named vehicle's position.
                if (from.Count == 0) from.Add(h.Position(no));
                // The first candidate at the smallest squared distance wins.
                bool WantBlg = name.Equals("nearestBlg", StringComparison.OrdinalIgnoreCase);
                var found = (WantBlg ? h.Structures.Where(x => !h.IsDead(x))
                                 : h.AiVehicles.Where(x => h.Team(x) != team2 && h.Team(x) != 0 && !h.IsDead(x)))
                    .MinBy(x =>
                        {
                            var v = h.Position(x);
                            return from.Min(m => (v.X - m.X) * (v.X - m.X) + (v.Z - m.Z) * (v.Z - m.Z));
                        })
                    ;
                // With no living structure left, the last one is taken.
                if (found == null && WantBlg)
                {
                    found = h.Structures.LastOrDefault();
                    if (found == null) Warn("FSM nearestEnemy could not find any buildings");
                    W(t, 1, ActorIndex(found));
                    break;
                }

                // No enemy left writes Actors.Count, one past the table, which later O lookups
                // read as nothing.
                if (found == null) { W(t, 1, Actors.Count); break; }
                W(t, 1, ActorIndex(found));
                break;

            case "attack":
                var ao = Act(t, 0);
                if (ao == null) break;
                h.Order(ao, Aim(t, 1, ao), AiOrder.Attack);
                break;
            case "sit":
                var so = Act(t, 0);
                if (so == null) break;
                h.Order(so, null, AiOrder.Sit);
                break;
            case "hide":
                var ho = Act(t, 0);
                if (ho == null) break;
                h.Order(ho, null, AiOrder.Hide);
                break;
            case "guard":
                var go = Act(t, 0);
                if (go == null) break;
                h.Order(go, Aim(t, 1, go), AiOrder.Guard);
                break;
            case "goto":
                var toO = Act(t, 0);
                if (toO == null) break;
                h.Order(toO, null, AiOrder.Goto, N(t, 1), V(t, 2));
                break;
            case "evade":
                var evO = Act(t, 0);
                if (evO == null) break;
                h.Order(evO, Aim(t, 3, evO), AiOrder.Evade, N(t, 1), V(t, 2));
                break;
            case "race":
                var raO = Act(t, 0);
                if (raO == null) break;
                h.Order(raO, Aim(t, 3, raO), AiOrder.Race, N(t, 1), V(t, 2));
                break;
            case "follow":
                var flO = Act(t, 0);
                if (flO == null) break;
                h.Order(flO, Aim(t, 1, flO), AiOrder.Follow, null, 0,
                    V(t, 3), V(t, 4), V(t, 5), Aim(t, 2, flO));
                break;
            case "setskill":
                foreach (var o in All(t, 0)) h.SetSkill(o, V(t, 1), V(t, 2));
                break;
            case "setagg":
                foreach (var o in All(t, 0)) h.SetAggression(o, V(t, 1));
                break;
            case "toggleavoid":
                foreach (var o in All(t, 0)) h.SetAvoid(o, null);
                break;
            case "setavoid":
                foreach (var o in All(t, 0)) h.SetAvoid(o, V(t, 1));
                break;
            case "setmaxattackers":
                foreach (var o in All(t, 0)) h.SetMaxAttackers(o, V(t, 1));
                break;

            case "cb":
            {
                var cb = S(t, 0);
                if (cb == null) break;
                if (t.LeaveMap && t.Bound >= 0) h.LeaveWarning(t.Bound, cb, 3);
                else h.CbSay(cb, null, 3);
                break;
            }
            case "cbprior":
                var cbp = S(t, 0);
                if (cbp == null) break;
                if (t.LeaveMap && t.Bound >= 0) h.LeaveWarning(t.Bound, cbp, V(t, 1));
                else h.CbSay(cbp, null, V(t, 1));
                break;
            case "cbfrom":
                var cf = S(t, 0);
                if (cf == null) break;
                if (t.LeaveMap && t.Bound >= 0) h.LeaveWarning(t.Bound, cf, 3);
                else h.CbSay(cf, Act(t, 1), 3);
                break;
            case "cbfromprior":
                var cfp = S(t, 0);
                if (cfp == null) break;
                // An exit copy speaks to its own seat, a thread with a personal camera to
                // that camera's seat, and everything else to everyone.
                if (t.LeaveMap && t.Bound >= 0) h.LeaveWarning(t.Bound, cfp, V(t, 2));
                else if (t.Scene >= 0) h.LeaveWarning(t.Scene, cfp, V(t, 2));
                else h.CbSay(cfp, Act(t, 1), V(t, 2));
                break;
            case "killcb":
                h.CbKill();
                break;
            case "stopcb":
                h.CbStop();
                break;
            case "success":
                h.ObjectiveSuccess(V(t, 0));
                break;
            case "fail":
                h.ObjectiveFail(V(t, 0));
                break;
            case "reveal":
                h.ObjectiveReveal(V(t, 0));
                break;
            case "successall":
                h.EndMission(true, V(t, 0), -2);
                break;
            case "failall":
                h.EndMission(false, V(t, 0), -2);
                break;
            case "failallobj":
                // A per-seat exit copy whose mission-fail mode is 2 can let just that seat
                // abandon; the thread then restarts instead of failing everyone.
                if (t.LeaveMap && t.Bound >= 0 && V(t, 1) == 2 && h.Abandon(t.Bound, InBounds))
                { _restart = true; break; }
                // Mode is passed down by one, so a script's 0 reaches the host as -1.
                h.EndMission(false, V(t, 0), V(t, 1) - 1);
                break;
            case "teleport":
            case "teleportoffset":
            {
                var path = N(t, 1);
                if (O(t, 0) == null || path == null || path.Count == 0) break;
                int tDeg = V(t, 3);
                if (tDeg is < 0 or > 360) h.Log($"teleport angle out of bounds {tDeg}");
                // The nav point is dropped onto the ground where there is ground under it.
                float? groundY = h.GroundHeight(path[0].X, path[0].Z);
                // Grounding changes the shared path for every later user and is saved so loads
                // repeat it.
                if (groundY is { } gy) Ground(V(t, 1), gy);
                var toP = path[0];
                if (name.Equals("teleportOffset", StringComparison.OrdinalIgnoreCase))
                    toP += new Vector3(V(t, 4) / 100f, 0, V(t, 5) / 100f);
                // A shared group thread moves the lead and forms the others up on it.
                if (Group(t, 0) && t.Bound < 0)
                {
                    int lead = h.LeadSeat;
                    if (h.Human(lead) is not { } veh) break;
                    h.Teleport(veh, toP, tDeg, V(t, 2));
                    h.FormUp(lead);
                    break;
                }

                if (Act(t, 0) is not { } tv) break;
                h.Teleport(tv, toP, tDeg, V(t, 2));
                break;
            }

            case "destroy":
                // An unmatched shared group thread destroys every living human; ToList takes them
                // before any is destroyed.
                if (Group(t, 0) && t.Bound < 0 && t.Match == null)
                { foreach (var o in Members(t).ToList()) h.Destroy(o); break; }
                if (Act(t, 0) is not { } dv) break;
                h.Destroy(dv);
                break;
            case "startcar":
                foreach (var o in All(t, 0)) h.StartCar(o);
                break;
            case "setlights":
                foreach (var o in All(t, 0)) h.SetLights(o, V(t, 1) != 0);
                break;
            case "setsiren":
                foreach (var o in All(t, 0)) h.SetSiren(o, V(t, 1) != 0);
                break;
            case "triggergate":
                var gv = O(t, 0);
                if (gv == null) break;
                h.TriggerGate(gv);
                break;
            case "control":
                var cu = Act(t, 0);
                if (cu == null) break;
                h.Control(cu, V(t, 1), V(t, 2), null, null);
                break;
            case "controlall":
                var cuA = Act(t, 0);
                if (cuA == null) break;
                h.Control(cuA, V(t, 1), V(t, 2), V(t, 3), V(t, 4));
                break;
            case "drivecontrol":
                var dcA = Act(t, 0);
                if (dcA == null) break;
                h.DriveControl(dcA);
                break;
            case "playmovie":
                var mv = S(t, 0);
                if (mv == null) break;
                h.PlayMovie(mv);
                break;
            case "popcam":
            case "camf12":
            case "camobjobj":
            case "camobjdir":
            case "camposobj":
            case "camposdir":
            case "pushcam":
            case "camtransobj":
            case "camtransdir":
            {
                bool doCam = name.Equals("pushCam", StringComparison.OrdinalIgnoreCase);
                bool doPop = name.Equals("popCam", StringComparison.OrdinalIgnoreCase);
                // A push at a personal camera site opens a personal scene for one seat: the
                // bound seat, else the matched human's, else the preferred one, else the lead.
                if (doCam && t.Scene < 0 && _coop && _personalCams.Contains(t.Pc))
                {
                    int seat = t.Bound >= 0 ? t.Bound
                        : t.Match is { } mo ? h.HumanSeat(mo)
                        : t.Prefer >= 0 ? t.Prefer : h.LeadSeat;
                    // A seat with no human leaves the push on the shared camera.
                    if (seat >= 0 && h.Human(seat) != null)
                    {
                        t.Scene = seat;
                        t.SceneDepth = 0;
                    }
                }
                int[] argv = Enumerable.Range(0, t.Args.Count).Select(i => V(t, i)).ToArray();
                // The vehicles the camera looks at, by argument position.
                var objs = Enumerable.Range(0, t.Args.Count).Select(_ => (object?)null).ToArray();
                IReadOnlyList<Vector3>? path = null;
                switch (name.ToLowerInvariant())
                {
                    case "camobjobj":
                        objs[0] = Act(t, 0);
                        if (objs.Length > 4) objs[4] = Act(t, 4);
                        break;
                    case "camobjdir":
                        if (objs.Length > 0) objs[0] = Act(t, 0);
                        break;
                    case "camposobj":
                        path = N(t, 0);
                        if (objs.Length > 2) objs[2] = Act(t, 2);
                        break;
                    case "camposdir":
                        path = N(t, 0);
                        break;
                    case "camtransobj":
                        path = N(t, 0);
                        if (objs.Length > 3) objs[3] = Act(t, 3);
                        break;
                    case "camtransdir":
                        path = N(t, 0);
                        break;
                    case "camf12":
                        if (objs.Length > 1) { objs[0] = Act(t, 0); objs[1] = Act(t, 1); }
                        break;
                }

                if (t.Scene >= 0)
                {
                    if (doCam) t.SceneDepth++;
                    h.PersonalCamera(t.Scene, name, argv, objs, path);
                    // The personal scene ends with the pop that empties it.
                    if (doPop && --t.SceneDepth <= 0)
                    {
                        t.Scene = -1;
                        break;
                    }
                }
                else h.Camera(name, argv, objs, path);
                break;
            }
            case "setheliheight":
                foreach (var o in All(t, 0)) h.SetHeliHeight(o, V(t, 1));
                break;
            case "setartillery":
                foreach (var o in All(t, 0)) h.SetArtillery(o, V(t, 1));
                break;
            case "setartilleryrate":
                foreach (var o in All(t, 0)) h.SetArtilleryRate(o, V(t, 1));
                break;
            case "salvage":
                var sv = S(t, 0);
                if (sv == null) break;
                h.Salvage(sv);
                break;
            case "setuserradar":
                Warn($"FSM: {name} not yet handled here");
                break;
            case "null":
                break;

            default:
                h.Log($"FSM: unknown prototype {name}");
                break;
        }
    }

    /// <summary>
    /// A missing argument reads as 0 and a write to one is dropped.
    /// </summary>
    private int V(Thread t, int i) => i < t.Args.Count ? Get(t.Args[i]) : 0;
    private void W(Thread t, int i, int v) { if (i < t.Args.Count) Set(t.Args[i], v); }
    private object? O(Thread t, int i)
    {
        int idx = V(t, i);
        if (idx < 0 || idx >= Actors.Count) return null;
        var (id, label, obj) = Actors[idx];
        // A vehicle the host has removed is forgotten, so later lookups find nothing.
        if (obj != null && _host.IsRemoved(obj)) { Actors[idx] = (id, label, null); return null; }
        return obj;
    }

    /// <summary>Sets the height of a path's first point and remembers it.</summary>
    private void Ground(int path, float y)
    {
        var pts = _p.Paths[path].Points;
        // Changes the program's own path list, so the height is kept for every later teleport and
        // lookup.
        pts[0] = new Vector3(pts[0].X, y, pts[0].Z);
        _grounded[path] = y;
    }

    private IReadOnlyList<Vector3>? N(Thread t, int i)
    {
        int idx = V(t, i);
        return idx >= 0 && idx < _p.Paths.Count ? _p.Paths[idx].Points : null;
    }

    private string? S(Thread t, int i)
    {
        int idx = V(t, i);
        return idx >= 0 && idx < _p.Sounds.Count ? _p.Sounds[idx] : null;
    }

    private int ActorIndex(object? o)
    {
        // In co-op a human's vehicle is found under a label outside the group.
        bool seat = _coop && o != null && _host.HumanSeat(o) >= 0;
        for (int i = 0; i < Actors.Count; i++)
            if (Actors[i].Obj == o && (!seat || !_group.Contains(i))) return i;
        // A vehicle without a label gets a new actor entry.
        Actors.Add(($"NoLabel{Actors.Count}", Array.Empty<byte>(), o));
        return Actors.Count - 1;
    }

    /// <summary>
    /// 'isEqualId' with the group on one side: true when the other side is a human's vehicle
    /// (the pinned seat's, for a pinned thread), which then becomes the thread's match.
    /// </summary>
    private bool EqualId(Thread t)
    {
        bool ga = Group(t, 0), gb = Group(t, 1);
        if (!ga && !gb) return O(t, 0) == O(t, 1);
        // Group compared with group is always equal.
        if (ga && gb) return true;
        object? o = ga ? O(t, 1) : O(t, 0);
        int seat;
        // A pinned thread matches only its own seat's human.
        if (o == null || (seat = _host.HumanSeat(o)) < 0 || Pin(t) >= 0 && seat != Pin(t)) return false;
        t.Match = o;
        t.Prefer = seat;
        return true;
    }

    private void Warn(string what)
    {
        // Each distinct message is logged once per interpreter, and the set is saved so a load
        // does not log it again.
        if (_warned.Add(what)) _host.Log(what);
    }
}
