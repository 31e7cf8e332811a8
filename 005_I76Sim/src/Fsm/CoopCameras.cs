using I76.Formats.Mission;

namespace I76.Sim.Fsm;

using FsmOp = I76.Formats.Fsm.FsmOp;

/// <summary>
/// Sorts the camera pushes of a mission script for coop play. Who a camera is
/// trained on is <i>data</i> in these scripts: the argument to camobjobj /
/// camobjdir / camposobj / camtransobj / camf12 is an object pointer, and
/// popcam carries no argument at all.
///
/// A push/pop <b>on the player</b>, started by the player being airborne or in
/// a zone, that does nothing but frame the player's car, is the player's own
/// moment. Everything else is a story shot.
/// </summary>
public static class CoopCameras
{
    /// <param name="isPlayer">The slot at a cell holds the player, not an
    /// NPC.</param>
    public static IReadOnlyList<Site> Analyze(FsmProgram p, Func<int, bool> isPlayer)
    {
        var sites = new List<Site>();
        var entriesSorted = CoopRoutines.Entries(p).ToList();
        var cache = new Dictionary<int, List<CoopRoutines.Op>>();
        for (int pc = 0; pc < p.Code.Length; pc++)
        {
            // Only pushcam sites are classified; every other op is skipped before any routine is
            // decoded.
            if (p.Code[pc].Opcode != FsmOp.Exec) continue;
            if (Name(p, pc) != "pushcam") continue;
            // Entries are assumed sorted ascending, so the last entry at or below pc owns this
            // push; a pc before every entry falls back to routine 0.
            int i = entriesSorted.FindLastIndex(e => e <= pc);
            int entry = i < 0 ? 0 : entriesSorted[i];
            int end = i + 1 < entriesSorted.Count ? entriesSorted[i + 1] : p.Code.Length;
            // Decoding is cached per entry, so a routine holding several pushcams is decoded once.
            if (!cache.TryGetValue(entry, out var ops)) cache[entry] = ops = CoopRoutines.Decode(p, entry, end);
            sites.Add(Classify(p, isPlayer, pc, entry, end, ops));
        }
        return sites;
    }

    /// <summary>Zone conditions.</summary>
    private static readonly HashSet<string> Zone = new(StringComparer.Ordinal) { "iswithinsqnav", "iswithinnav", "iswithin" };

    private static readonly HashSet<string> Condition = new(StringComparer.Ordinal)
    {
        "isairborne","iswithinsqnav","iswithinnav","iswithin","isdead","isequal","isgreater","islesser",
        "isarrived","timegreater","timelesser","iskeypress","isshot","isrammed","isattacked","ishit",
        "hplesser","isequalid","isatfollow","isgroovesfault","iscbempty","iswithinenemy",
    };

    /// <summary>Everything a thread wrapped in a push/pop is allowed to do.</summary>
    private static readonly HashSet<string> Allowed = new(StringComparer.Ordinal)
    {
        "popcam","null","starttimer","timegreater","timelesser","isairborne","iswithinsqnav","iswithinnav","iswithin","iskeypress",
    };

    /// <summary>
    /// Which argument is the <i>object</i>, not a direction or a buffer.
    /// </summary>
    private static readonly Dictionary<string, int[]> CamObjects = new(StringComparer.Ordinal)
    {
        ["camobjobj"]   = new[] { 0, 4 },
        ["camobjdir"]   = new[] { 0 },
        ["camposobj"]   = new[] { 2 },
        ["camtransobj"] = new[] { 3 },
        ["camf12"]      = new[] { 0, 1 },
        ["camposdir"]   = Array.Empty<int>(),
        ["camtransdir"] = Array.Empty<int>(),
    };

    public enum Kind
    {
        /// <summary>A story shot.</summary>
        Story,
        /// <summary>
        /// A short push/pop on the player, started by the player.
        /// </summary>
        Personal,
    }

    public sealed record Site(int Pc, int Routine, Kind Kind, string Trigger, string Frames, string Why);

    private static Site Classify(FsmProgram p, Func<int, bool> isPlayer, int pc, int entry,
        int end, List<CoopRoutines.Op> ops)
    {
        // Threads starting at this entry decide whose cell a pointer names; with none, ownership
        // stays unknown.
        var threads = Enumerable.Range(0, p.Threads.Count).Where(t => p.Threads[t].StartPc == entry).ToList();
        // Whose entry it is, whether that is the player's decision.
        bool Player(int n) => threads.Count > 0 && threads.All(t =>
        {
            // Every such thread must resolve the cell to the player, so one NPC thread sharing the
            // routine makes the argument not the player's.
            int c = CoopRoutines.CellOf(p, t, n);
            return c >= 0 && c < p.Data.Length && isPlayer(p.Data[c]);
        });
        bool ArgIsPlayer(CoopRoutines.Arg a) => a.Kind == 'p' && Player(a.Value);

        // The condition this watch sits behind: the last test before the yield.
        int yield = ops.FindIndex(o => o.Pc == pc);
        CoopRoutines.Op? test = null;
        // Only tests since the previous yield count, so a condition from an earlier wait never
        // becomes this push's trigger.
        for (int i = yield - 1; i >= 0 && ops[i].Name != "<yield>"; i--)
            if (Condition.Contains(ops[i].Name)) { test = ops[i]; break; }
        string trigger = test is { } t0
            ? t0.Name == "isairborne" && t0.Args.Any(ArgIsPlayer) ? "the player is airborne"
              : Zone.Contains(t0.Name) && t0.Args.Any(ArgIsPlayer) ? "the player is in a zone"
              : t0.Name
            : "none (the script's own moment)";

        // Within: everything the thread does until its pop.
        var set = ops.ToDictionary(o => o.Pc);
        var sub = new HashSet<int>();
        var st = new Stack<int>();
        st.Push(pc + 1);
        var frames = new SortedSet<string>(); var unsafeEffects = new SortedSet<string>(); bool call = false, notPlayer = false; string? bad = null;
        while (st.Count > 0)
        {
            int n = st.Pop();
            // Starting at pc + 1 and refusing anything below entry keeps the walk inside this
            // routine after the push; the 400-op cap bounds loops and runaway jumps.
            if (n < entry || n >= p.Code.Length || !sub.Add(n) || sub.Count > 400) continue;
            var (o, a) = p.Code[n];
            switch (o)
            {
                case FsmOp.Return: continue;
                case FsmOp.Jump: case FsmOp.Yield: st.Push((int)a); continue;
                // A conditional jump may go either way, so both the fall-through and the target
                // are walked.
                case FsmOp.BranchIfFalse: st.Push(n + 1); st.Push((int)a); continue;
                // A goto is noted but still falls through, so the rest of the thread is checked
                // too.
                case FsmOp.Call: call = true; break;
                case FsmOp.Exec:
                    string f = Name(p, n);
                    // The walk ends at popcam, so ops after the pop never affect the verdict.
                    if (f == "popcam") continue;
                    // An op the decoder did not record yields no arguments, so object slots are
                    // simply not checked.
                    if (!set.TryGetValue(n, out var opn)) opn = default;
                    var argv = opn.Args ?? Array.Empty<CoopRoutines.Arg>();
                    if (CamObjects.TryGetValue(f, out var objSlots))
                    {
                        bool mine = true;
                        // A slot past the decoded argument count is ignored rather than treated as
                        // an NPC.
                        foreach (int i in objSlots) if (i < argv.Length && !ArgIsPlayer(argv[i])) { mine = false; notPlayer = true; }
                        frames.Add(f + (objSlots.Length == 0 ? "" : mine ? " on the player" : " on others"));
                    }
                    else if (f == "cbfromprior" && argv.Length >= 2 && ArgIsPlayer(argv[1])) unsafeEffects.Add("the player's own CB line");
                    else if (!Allowed.Contains(f) || (f == "isairborne" && !argv.Any(ArgIsPlayer)))
                    {
                        unsafeEffects.Add(f);
                        bad ??= "does " + f;
                    }
                    break;
            }
            st.Push(n + 1);
        }
        // Example: frames {camobjdir on the player} and effects {popcam-free cbfromprior line}
        // give "camobjdir on the player; the player's own CB line".
        string framed = string.Join(" + ", frames) + (unsafeEffects.Count == 0 ? "" : (frames.Count == 0 ? "" : "; ") + string.Join(", ", unsafeEffects));
        // Without a thread there is no whose-scene to reason about.
        if (threads.Count == 0)
            return new Site(pc, entry, Kind.Story, trigger, framed, "in a called routine: whose scene it is, is not known here");
        // Checks run from ownership outward; the first failing rule becomes the reason, so their
        // order decides which reason is reported.
        if (test is null)
            return new Site(pc, entry, Kind.Story, trigger, framed, "begins unconditionally (the script's own moment)");
        if (trigger != "the player is airborne" && trigger != "the player is in a zone")
            return new Site(pc, entry, Kind.Story, trigger, framed, "triggered by " + test.Value.Name + ", not by the player");
        // A zone's cue present in the thread is itself the "this is the
        // player" — up to the point the thread does something else too.
        if (trigger == "the player is in a zone" && !Dedicated(p, entry))
            return new Site(pc, entry, Kind.Story, trigger, framed, "a zone's cue inside a thread that does other things too");
        // A called routine could do anything, so any goto keeps the shot shared.
        if (call) return new Site(pc, entry, Kind.Story, trigger, framed, "calls a routine");
        if (bad is not null) return new Site(pc, entry, Kind.Story, trigger, framed, bad);
        if (frames.Count == 0)
            return new Site(pc, entry, Kind.Story, trigger, framed, "sets no camera on the player");
        if (notPlayer) return new Site(pc, entry, Kind.Story, trigger, framed, "frames something other than the player");
        // Reached only when the player triggered it, nothing disallowed ran, and every camera
        // framed the player.
        return new Site(pc, entry, Kind.Personal, trigger, framed, "a short moment of the player's own, framing their car");
    }

    /// <summary>
    /// Does the routine do nothing but watch the player it is framing, and be
    /// done?
    /// </summary>
    private static bool Dedicated(FsmProgram p, int entry)
    {
        var seen = new HashSet<int>();
        var st = new Stack<int>();
        st.Push(entry);
        while (st.Count > 0)
        {
            int n = st.Pop();
            // Unlike the pushcam walk, this one starts at the entry and has a 600-op cap, covering
            // the whole routine rather than just the push span.
            if (n < 0 || n >= p.Code.Length || !seen.Add(n) || seen.Count > 600) continue;
            var (o, a) = p.Code[n];
            switch (o)
            {
                case FsmOp.Return: continue;
                case FsmOp.Jump: case FsmOp.Yield: st.Push((int)a); continue;
                case FsmOp.BranchIfFalse: st.Push(n + 1); st.Push((int)a); continue;
                case FsmOp.Call: return false;
                case FsmOp.Exec:
                {
                    string f = Name(p, n);
                    if (!Allowed.Contains(f) && !CamObjects.ContainsKey(f)
                        && f != "pushcam" && f != "cbfromprior") return false;
                    break;
                }
            }
            st.Push(n + 1);
        }
        return true;
    }

    private static string Name(FsmProgram p, int pc)
    {
        if (p.Code[pc].Opcode != FsmOp.Exec) return "";
        int id = (int)p.Code[pc].Param;
        // An out-of-range prototype id gives the empty name, which matches no known op.
        if (id < 0 || id >= p.Prototypes.Count) return "";
        return p.Prototypes[id].ToLowerInvariant();
    }
}
