using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using I76.Formats.Exe;
using I76.Sim.Ai;
using I76.Sim.Collision;
using I76.Sim.Damage;
using I76.Sim.Fsm;
using I76.Sim.Math;
using I76.Sim.Save;
using I76.Sim.Terrain;
using I76.Sim.Weapons;
using I76.Sim.Vehicles;
using static I76.Sim.Missions.Ptable;

namespace I76.Sim.Missions;

/// <summary>
/// The Cars.exe tactics interpreter, over the same pt_node/tactic tables. Each tick the selector runs
/// the behaviour's tables -- tick behaviour, the first satisfied precondition's enter and
/// on_match, then the transition tables and the rules that score them.
/// </summary>
public sealed class Ptable
{
    public const int TacticsInit = 0;
    public const int DirtCircle = 15;
    public const int DoSearch = 22;
    public const int FollowPath = 23;
    public const int DoEvadeSearch = 24;
    public const int Evade = 25;
    public const int DoRace = 26;
    public const int Race = 27;
    public const int FollowLeader = 30;
    public const int Sit = 31;
    public const int Guard = 32;
    public const int Hide = 33;

    public const float StallLimit = 2f;
    public const float BackStuckTime = 1.5f;
    public const float BackStuckDistance = 1f;

    private const int MaxDepth = 49;

    private readonly ScriptHost host;
    private readonly State[] _states;

    /// <summary>
    /// Throws on first use, not at construction, so a host without a tactics table can still build
    /// this object.
    /// </summary>
    private State[] S => _states ?? throw new InvalidOperationException(
        "Ptable: the script host has no tactics table (TacticsTable.For(install))");

    public Ptable(ScriptHost host)
    {
        this.host = host;
        _states = host.Tactics is { } t ? Bind(t) : null;
    }

    private SimWorld World => host.World;
    private float Dt => host.FrameDelta;
    private float Now => host.Now;
    private int Rand() => World.Rand.Next();

    /// <summary>Orders 0..15 (bar 7) are attack orders that the tactic tables choose for.</summary>
    public static bool IsAttack(int order) => order >= 0 && order <= DirtCircle && order != 7;

    /// <summary>The table state a non-attack order starts in.</summary>
    public static int StateOf(AiOrder order) => order switch
    {
        AiOrder.Goto => DoSearch,
        AiOrder.Evade => DoEvadeSearch,
        AiOrder.Race => DoRace,
        AiOrder.Follow => FollowLeader,
        AiOrder.Sit => Sit,
        AiOrder.Guard => Guard,
        AiOrder.Hide => Hide,
        _ => (int)order,
    };

    public string NameOf(int s)
    {
        var table = host.Tactics;
        if (table is null || s < 0 || s >= table.Length)
            return $"state {s}";
        return table[s].Name;
    }

    // ---- Loading the table ----
    // A table row is data; the predicates it names are code, bound in Bind below by the table's fields.
    // A row naming a routine that has no handler here stops the load.

    private delegate void Handler(Entity e, Entity target);
    private delegate bool Pred(Entity e, Entity target);

    private enum AvoidKind
    {
        KeepSteer = 0,
        Vehicles = 1,
        Terrain = 2,
    }

    private sealed record State(PtEntry Data, Handler Tick, Handler? Enter, Handler? OnMatch,
        Pred[] Pre, (Pred P, int Next)[] Trans, Rule[] Rules);

    private sealed record Rule(PtRule Data, Pred? Test);

    /// <summary>Rules that share a routine but are separate rows in the extract. Everything
    /// else resolves by address only.</summary>
    private static readonly Dictionary<string, string> SameAs = new()
    {
        // dirt_rvs and r_rvs_flee share one function; their matches resolve to the same body.
        ["dirt_rvs.match"] = "r_rvs_flee.match",
        // follow path's entry routine also serves evade, which has no entry of its own.
        ["evade.enter"] = "follow path.enter",
    };

    // The round kinds the avoidance scan dodges.
    private static readonly HashSet<uint> DodgedKinds = [12u, 14, 15, 16, 17, 19];

    private static string Canonical(string key) => SameAs.GetValueOrDefault(key, key);

    /// <summary>Each resolvable slot of the table, its name and the routine it names, scanning by the
    /// offsets the header already gave.</summary>
    public static List<(int entry, string key, string canonical)> SlotKeys(PtEntry[] table)
    {
        // A routine whose address already has a first claim is reported under that first
        // claim's canonical name.
        var first = new Dictionary<uint, string>();
        var list = new List<(int, string, string)>();

        foreach (var d in table)
        {
            void slot(string field, uint fn)
            {
                if (fn == 0)
                    return;
                var key = d.Name + "." + field;
                // The first claim wins. A later key at the same address is still listed, under the
                // earlier key's canonical name.
                if (!first.TryGetValue(fn, out var c))
                    first[fn] = c = key;
                list.Add((d.Id, key, Canonical(c)));
            }

            slot("tick", d.Tick);
            slot("enter", d.Enter);
            slot("match", d.OnMatch);

            for (int i = 0; i < d.Pre.Length; i++)
                slot($"pre{i}", d.Pre[i]);

            for (int i = 0; i < d.Trans.Length; i++)
                slot($"trans{i}", d.Trans[i].Item1);
            foreach (var r in d.Rules)
                slot(r.Name, r.Pred);
        }
        return list;
    }

    /// <summary>
    /// Binding fails on load rather than at run time. A row naming a routine with no handler or
    /// predicate throws here, so a missing name is found when the table loads, not when a car first
    /// reaches that row.
    /// </summary>
    private State[] Bind(PtEntry[] table)
    {
        // Handlers by what each behavior does, predicates by what each clause checks. A body at a
        // shared address stops the load: the rules sharing it can reach an action nothing here models.
        var handlers = new Dictionary<string, Handler>
        {
            ["road_ram.tick"] = (e, t)   => RoadWar(e, t, 0),
            ["rw_flee.tick"] = (e, t)    => RoadWar(e, t, 1),
            ["road_side.tick"] = (e, t)  => RoadWar(e, t, 3),
            ["dirt_ram.tick"] = (e, t)   => DirtCombat(e, t, 0),
            ["dirt_gunner.tick"] = (e, t) => DirtCombat(e, t, 1),
            ["dirt_miner.tick"] = (e, t)  => DirtCombat(e, t, 2),
            ["dirt_brave.tick"] = (e, t)  => DirtCombat(e, t, 3),
            ["dirt_flee.tick"] = (e, t)   => DirtCombat(e, t, 4),
            ["tactic_skid.tick"] = SkidTick,
            ["dirt_standoff.tick"] = StandoffTick,
            ["road_flee.tick"] = RoadFleeTick,
            ["r_rvs_flee.tick"] = RoadFleeTick,
            ["rockford.tick"] = RockfordTick,
            ["dirt_circle.tick"] = CircleTick,
            ["stop_sliding_backward.tick"] = StopSlidingTick,
            ["avoid clsn.tick"] = AvoidTick,
            ["back_away.tick"] = BackAwayTick,
            ["just do it.tick"] = JustDoItTick,
            ["handle too far search.tick"] = PlannerTick,
            ["handle too far follow.tick"] = FollowPathTick,
            ["evade.tick"] = (e, t)      => WeaveTick(e, t, false),
            ["race.tick"] = (e, t)       => WeaveTick(e, t, true),
            ["tactic on deck.tick"] = OnDeckTick,
            ["handle follow leader.tick"] = FollowTick,
            ["sit.tick"] = SitTick,

            ["road_ram.enter"] = RoadRamEnter,
            ["rw_flee.enter"] = RwFleeEnter,
            ["road_side.enter"] = RoadSideEnter,
            ["dirt_ram.enter"] = (e, t)   => DirtEnter(e, t, host.Now + 7f),
            ["dirt_brave.enter"] = (e, t) => DirtEnter(e, t, host.Now + 20 + Rand() % 15),
            ["dirt_gunner.enter"] = (e, t) => DirtEnter(e, t, host.Now + 20 + Rand() % 15),
            ["dirt_miner.enter"] = (e, t)  => DirtEnter(e, t, host.Now + 10 + Rand() % 10),
            ["tactic_skid.enter"] = SkidEnter,
            ["dirt_standoff.enter"] = StandoffEnter,
            ["road_flee.enter"] = RoadFleeEnter,
            ["r_rvs_flee.enter"] = ReverseFleeEnter,
            ["rockford.enter"] = RockfordEnter,
            ["dirt_rvs.enter"] = DirtReverseEnter,
            ["dirt_flee.enter"] = DirtFleeEnter,
            ["dirt_circle.enter"] = CircleEnter,
            ["stop_sliding_backward.enter"] = StopSlidingEnter,
            ["avoid clsn.enter"] = AvoidEnter,
            ["back_away.enter"] = BackAwayEnter,
            ["just do it.enter"] = JustDoItEnter,
            ["handle too far search.enter"] = TooFarEnter,
            ["do search.enter"] = BeginPathFollow,
            ["follow path.enter"] = BeginDriver,
            ["do race.enter"] = BeginRace,
            ["tactic on deck.enter"] = OnDeckEnter,
            ["handle follow leader.enter"] = BeginDriver,
            ["hide.enter"] = HideEnter,

            ["r_rvs_flee.match"] = (e, _) => { e.Vehicle!.Gear = 1; e.Vehicle.DriveState = 3; },
            ["rockford.match"] = (e, _) => Forward(e.Vehicle!),
            ["avoid clsn.match"] = AvoidMatch,
            ["back_away.match"] = BackAwayMatch,
            ["just do it.match"] = (e, _) => FlipGear(e.Vehicle!),
            ["tactic on deck.match"] = (e, t) => e.AttackCommit = t,
            ["hide.match"] = HideMatch,
        };

        var preds = new Dictionary<string, Pred>
        {
            ["road_ram.pre0"] = (_, _) => true,
            ["road_ram.pre1"] = (_, t) => IsVehicle(t),
            ["road_ram.pre2"] = FrontIntact,
            ["road_ram.pre3"] = SharesRoad,
            ["rw_flee.pre2"] = CloseAndHurt,
            ["dirt_ram.pre2"] = OffRoadAllowed,
            ["dirt_brave.pre1"] = (e, _) => ForwardGunLoaded(e),
            ["dirt_standoff.pre2"] = StandoffWeapon,
            ["road_flee.pre1"] = SameRoad,
            ["dirt_rvs.pre1"] = (e, t) => e.Vehicle!.Speed < 5f && Dist(e, t) < 40f,

            ["road_ram.trans0"] = OnDeckNeeded,
            ["road_ram.trans1"] = LosLost,
            ["road_ram.trans2"] = TooFar,
            ["road_ram.trans3"] = SlidingBackward,
            ["road_ram.trans4"] = (e, t) => AvoidTrigger(e, t, AvoidKind.KeepSteer),
            ["dirt_gunner.trans4"] = (e, t) => AvoidTrigger(e, t, AvoidKind.Vehicles),
            ["rw_flee.trans2"] = (e, t) => AvoidTrigger(e, t, AvoidKind.Terrain),
            ["road_ram.trans5"] = BoxedIn,
            ["dirt_brave.trans6"] = SkidChance,
            ["avoid clsn.trans0"] = AvoidToBackAway,
            ["back_away.trans0"] = BackAwayToJustDoIt,
            ["handle too far search.trans0"] = SearchComplete,
            ["road_ram.clsnDmg"] = (e, _) => e.RammedTick == host.FsmTick,
            ["road_ram.timeUp"] = (e, _) => host.Now > e.TacticDeadline,
            ["tactic_skid.clsnTime"] = (e, _) => host.Now > e.EscapeTimer,
            ["road_ram.termRW"] = TermRoadWar,
            ["road_side.termSd"] = (e, t) => Motion(t).Speed < 5f && Dist(e, t) < 30f,
            ["dirt_brave.termRW"] = TermDirtWar,
            ["road_flee.termflee"] = TermFlee,
            ["rockford.termRock"] = TermRock,
            ["stop_sliding_backward.termRev"] = (e, t) => !SlidingBackward(e, t),
            ["back_away.termBK"] = TermBackAway,
            ["handle too far search.termTF"] = TermTooFar,
            ["handle too far search.termSrch"] = TermSearch,
            ["handle too far follow.termFllw"] = TermFollow,
            ["tactic on deck.termOndk"] = (e, t) => SlotAvailable(e, t),
            ["handle los.termJam"] = (e, t) => !LosLost(e, t),
        };

        // Every slot is checked before any is bound. A key known here, or listed in SameAs, must
        // resolve to its own canonical name. If two of them share one address in this table,
        // binding them to separate handlers would diverge from the table, so the load stops.
        var slots = SlotKeys(table);
        // sim-lock: Ptable.Bind
        foreach (var (_, key, canonical) in slots)
        {
            if (!handlers.ContainsKey(key) && !preds.ContainsKey(key) && !SameAs.ContainsKey(key))
                continue;
            if (Canonical(key) != canonical)
                throw new InvalidDataException(
                    $"Ptable: {key} shares {canonical}'s function in this executable; the port binds them apart");
        }

        // Each key maps to the name its address was first claimed under, so rows sharing an
        // address look up one shared handler.
        var bySlot = slots.ToDictionary(k => k.key, k => k.canonical);

        Handler bind(PtEntry d, string field) => handlers.TryGetValue(bySlot[d.Name + "." + field], out var h)
            ? h
            : throw new InvalidDataException($"Ptable: no handler for {d.Name}.{field} ({bySlot[d.Name + "." + field]})");
        Pred bindp(PtEntry d, string field) => preds.TryGetValue(bySlot[d.Name + "." + field], out var f)
            ? f
            : throw new InvalidDataException($"Ptable: no predicate for {d.Name}.{field} ({bySlot[d.Name + "." + field]})");

        // A zero routine address means the slot is empty. An empty tick becomes a no-op and an
        // empty enter or match becomes null. A rule with no predicate keeps a null Test and can
        // never match.
        return [.. table.Select(d => new State(
            d,
            d.Tick == 0 ? static (_, _) => { } : bind(d, "tick"),
            d.Enter == 0 ? null : bind(d, "enter"),
            d.OnMatch == 0 ? null : bind(d, "match"),
            Pre: [.. d.Pre.Select((a, i) => bindp(d, $"pre{i}"))],
            Trans: [.. d.Trans.Select((t, i) => (bindp(d, $"trans{i}"), t.Next))],
            Rules: [.. d.Rules.Select(r => new Rule(r, r.Pred == 0 ? null : bindp(d, r.Name)))]))];
    }

    // ---- The selector ----

    /// <summary>sim-twin: Car.build_tactic + Car.do_tactic</summary>
    public void Issue(Entity e, Entity? target, AiOrder order, bool resetAlways)
    {
        if (e.Vehicle is null) return;
        // sim-lock: Ptable.Issue
        if (target is { Removed: true })
        { Brake(e); return; }

        bool attack = IsAttack((int)order);
        if (attack && target is null) { Brake(e); return; }

        var stack = e.Stack;
        // The chain is reused only when the order kind is unchanged and the target is the same
        // object. That means attack for attack, or the same non-attack start state. A new target,
        // a new order, resetAlways or an empty stack forces a fresh decision.
        if (e.Depth != -1 && !resetAlways && stack.Count > 0
            && (attack ? IsAttack(stack[0]) && ReferenceEquals(e.LastTarget, target)
                       : !IsAttack(stack[0]) && stack[0] == StateOf(order) && ReferenceEquals(e.LastTarget, target)))
        {
            // retreat to the deepest state whose chain still holds
            int s = stack[e.Depth];
            // The walk starts at the deepest state and unwinds. Each matching rule runs that
            // state's on_match and pops one level. At depth 0 a match instead replaces the root:
            // attacks re-choose through the matching rule's weights, other orders restart their
            // fixed state. The first state whose rules all fail stops the walk.
            while (true)
            {
                int r = MatchingRule(e, target, s);
                if (r < 0) break;

                S[s].OnMatch?.Invoke(e, target);
                if (e.Depth >= 1) { e.Depth--; stack.RemoveAt(stack.Count - 1); s = stack[e.Depth]; continue; }

                // The root is replaced in place, not pushed, so depth stays 0 and the stack keeps
                // one entry.
                s = attack ? ChooseTactic(e, target, s, r) : StateOf(order);
                stack[0] = s;
                S[s].Enter?.Invoke(e, target);
                break;
            }
            Tick(e, target, s);
            Fire(e, target, order);
            return;
        }

        // fresh decision
        e.LastTarget = target;
        int start = attack ? ChooseTactic(e, target, 0, 0) : StateOf(order);
        stack.Clear();
        stack.Add(start);
        e.Depth = 0;
        S[start].Enter?.Invoke(e, target);
        Tick(e, target, start);
        Fire(e, target, order);
    }

    private int MatchingRule(Entity e, Entity target, int s)
    {
        var rules = S[s].Rules;
        for (int i = 0; i < rules.Length; i++)
            if (rules[i].Test is { } p && p(e, target)) return i;
        return -1;
    }

    /// <summary>sim-twin: do_tactic's transition walk -- up to 64 jumps, a 49 cap on the stack</summary>
    private void Tick(Entity e, Entity target, int s)
    {
        S[s].Tick(e, target);
        for (int j = 0; j < 64; j++)
        {
            int next = -1;
            // Transitions are tested in table order and the first true predicate wins. Order in
            // the table is priority.
            foreach (var (p, n) in S[s].Trans)
                if (p(e, target)) { next = n; break; }
            if (next < 0) break;

            s = next;
            if (e.Depth < MaxDepth)
            {
                e.Depth++;
                e.Stack.Add(s);
                S[s].Enter?.Invoke(e, target);
                S[s].Tick(e, target);
            }
            else host.Log("Ptable stack overflow");
        }
    }

    /// <summary>sim-twin: Car.calc_sum (find_attack_state)</summary>
    public int ChooseTactic(Entity e, Entity target, int s, int r)
    {
        // sim-lock: Ptable.ChooseTactic
        int agg = e.Aggression;
        // Aggression outside 0..4 is logged and clamped, because it indexes the five weight rows.
        if (agg is < 0 or > 4)
        {
            host.Log("calc_sum - agg out of bounds");
            agg = System.Math.Clamp(agg, 0, 4);
        }
        var rule = S[s].Rules[r].Data;
        // Copied so that zeroing a rejected option never writes into the shared rule data.
        var w = rule.Weights[agg].ToArray();
        int sum = w.Sum();
        for (int tries = 1; sum > 0; tries++)
        {
            int pick = Rand() % sum;
            int k = 0;
            // Zero weights are never chosen, because w[k] <= pick holds for any pick >= 0.
            while (w[k] <= pick) { pick -= w[k]; k++; }
            int si = rule.Options[k];

            bool viable = S[si].Pre.All(p => p(e, target));
            if (viable) return si;

            sum -= w[k];
            w[k] = 0;
            if (tries >= 18) break;
        }
        return DirtCircle;
    }

    /// <summary>sim-twin: do_tactic's engine binding block -- the turret aims at whatever the behaviour is
    /// attacking; a follower aims only while its follow flag is set</summary>
    private void Fire(Entity e, Entity? target, AiOrder order)
    {
        var aim = order == AiOrder.Follow ? (e.FollowFlag != 0 ? e.FollowRef : null) : target;
        // sim-lock: Ptable.Fire
        if (aim is null || aim == e) return;
        host.FireAt(e, aim);
    }

    // ---- Per-frame upkeep ----

    /// <summary>sim-twin: ai_articulate's end-of-frame bookkeeping</summary>
    public void EndFrame()
    {
        // sim-lock: Ptable.EndFrame
        _planDenied = false;
        // A holder that did not plan this frame gives up the slot, and its half-built search is
        // dropped, so the next car can start clean.
        if (!_planned && _planHolder is { } h)
        { h.Search = null; _planHolder = null; }
        _planned = false;

        // handle_los charges the one shared budget once all handle_los callers in the frame are counted
        if (JammerActive())
        {
            // If no caller was granted this frame, _losTurn has run past the caller count, so the
            // rotation wraps to the first caller.
            if (!_losGranted) _losTurn = 0;
            _losGranted = false;
            _losCaller = 0;
        }
    }

    // sim-lock: Ptable planner members
    private Entity? _planHolder;
    private bool _planDenied;
    private bool _planned;
    private int _losCaller, _losTurn;
    private bool _losGranted;

    /// <summary>sim-twin: handle_too_far_search/follow's planner admission -- only the holder may write
    /// PathState, so no two cars ever share a half-built path</summary>
    private bool CanPlan(Entity e) => _planHolder is { } h ? ReferenceEquals(h, e) : !_planDenied;
    private void Denied() => _planDenied = true;
    /// <summary>
    /// The holder is kept only while its search is still in flight (PlanState 1); a finished or
    /// instant plan passes null and frees the slot.
    /// </summary>
    private void Planned(Entity? holder) { _planned = true; _planHolder = holder; }

    /// <summary>sim-twin: handle_los's frame budget. Counts every caller whether or not it got the frame.</summary>
    private bool LosBudget()
    {
        // sim-lock: Ptable.LosBudget
        bool granted = false;
        if (!_losGranted && _losCaller == _losTurn)
        {
            _losTurn++;
            _losGranted = true;
            granted = true;
        }
        _losCaller++;
        return granted;
    }

    // ---- Driver glue (ai_steer / ai_throttle / ai_drive) ----

    /// <summary>sim-twin: the longitudinal traction envelope</summary>
    private float Traction(Vehicle v, float m) => World.Step.TractionLimit(v, m, World.IsFar(v));

    private void Steer(Entity e, float heading)
        => AiDriver.Steer(e.Vehicle!, e.Ai, World.Ground, heading, Dt, World.IsFar(e.Vehicle!));

    private void Throttle(Entity e, float speed)
        => AiDriver.Throttle(e.Vehicle!, e.Ai, World.Ground, speed, Dt, m => Traction(e.Vehicle!, m));

    /// <summary>sim-twin: ai_brake -- the largest brake for the car's traction</summary>
    private void Brake(Entity e)
    {
        // sim-lock: Ptable.Brake
        if (e.Vehicle is { } v)
            v.Throttle = Traction(v, -1f) * 0.9999f;
    }

    private void FloorIt(Entity e)
    {
        // sim-lock: Ptable.FloorIt
        var v = e.Vehicle!;
        v.Throttle = Traction(v, 1f) * 0.9999f;
    }

    /// <summary>sim-twin: full_throttle -- the car's own traction ceiling, allowed to creep up at the
    /// per-class accel rate instead of snapping onto it</summary>
    private void FullThrottle(Entity e)
    {
        // sim-lock: Ptable.FullThrottle
        var v = e.Vehicle!;
        float factor = e.Ai.AccelFactor, t = v.Throttle;
        v.Throttle = MathF.Min(t + (Traction(v, 1f) - t) * factor, 0.75f + 0.25f * factor);
    }

    /// <summary>sim-twin: ai_steer's clamp limit</summary>
    private float SteerLimit(Entity e) => AiDriver.SteerLimit(e.Vehicle!, World.Ground, World.IsFar(e.Vehicle!));

    private static void Forward(Vehicle v)
    {
        // sim-lock: Ptable.Forward
        v.Handbrake = 0;
        v.Gear = 1;
        v.DriveState = 3;
    }

    private static void Reverse(Vehicle v)
    {
        v.Handbrake = 0;
        v.Gear = -1;
        v.DriveState = 1;
    }

    /// <summary>sim-twin: flip_gear</summary>
    private static void FlipGear(Vehicle v)
    {
        if (MathF.Abs(v.Gear - 1) < 0.0001f) { v.Gear = -1; v.DriveState = 1; }
        else { v.Gear = 1; v.DriveState = 3; }
    }

    /// <summary>sim-twin: ai_cruise's reference speed, from the wheels' grip and the steer gain</summary>
    public static float Cruise(Vehicle v)
    {
        // sim-lock: Ptable.Cruise
        float grip = v.Wheels.Sum(w => w.Grip);
        return grip < 0f || v.P.SteerGain <= 0f ? 1f : MathF.Sqrt(7.84f * grip / v.P.SteerGain);
    }

    // Helicopters cruise at a fixed speed instead of reading wheels.
    private static float Cruise(Entity e) => e.IsHeli ? 10f : Cruise(e.Vehicle!);

    // ---- World queries ----

    private static Vector3 Pos(Entity e) => e.Position;
    /// <summary>physics-convention: compass heading, y = atan2(x, z), 0 = north (+z).</summary>
    private static float Heading(Vector3 d) => MathF.Atan2(d.X, d.Z);
    private static float Hdg(Entity e)
    {
        // sim-lock: Ptable.Hdg
        var v = e.Vehicle;
        return v is null ? Heading(e.Rot.Forward) : AiDriver.Heading(v);
    }
    private static float Brg(Entity a, Entity b) => Heading(AimPointOf(b) - AimPointOf(a));
    /// <summary>sim-twin: Sim.calc_dist -- horizontal only</summary>
    private static float Dist(Entity a, Entity b)
    {
        // sim-lock: Ptable.Dist
        var d = AimPointOf(b) - AimPointOf(a);
        return MathF.Sqrt(d.X * d.X + d.Z * d.Z);
    }
    /// <summary>sim-twin: Sim.spatial_distance</summary>
    private static float Spatial(Entity a, Entity b) => Vector3.Distance(AimPointOf(a), AimPointOf(b));
    private static float Delta(float a, float b) => AiDriver.AngleDelta(a, b);
    private static (Vector3 Vel, float Speed) Motion(Entity? e)
    {
        var v = e?.Vehicle;
        return v is null ? (Vector3.Zero, 0f) : (v.Vel, v.Speed);
    }
    private static bool IsVehicle(Entity? e) => e?.Vehicle is not null;

    /// <summary>sim-twin: Car.centre_offset</summary>
    private static Vector3 AimPointOf(Entity o)
    {
        // A static object is measured from its centre; a vehicle or a plain entity from its
        // position.
        if (o.Vehicle is null && o.Static is { } s) return s.Centre;
        return o.Position;
    }

    /// <summary>sim-twin: Sim.closest_approach_time</summary>
    private static float ClosestTime(Vector3 ps, Vector3 vs, Vector3 pt, Vector3 vt)
    {
        // sim-lock: Ptable.ClosestTime
        var vr = vt - vs;
        float vr2 = vr.LengthSquared();
        return vr2 < 0.01f ? 1e7f : Vector3.Dot(ps - pt, vr) / vr2;
    }

    /// <summary>sim-twin: Car.position_offset + Car.centre_offset -- a static stays where it stands</summary>
    private static Vector3 Predict(Entity o, float t)
        => o.Vehicle is { } p ? TargetPredictor.Predict(p, t) : AimPointOf(o);

    /// <summary>sim-twin: Sim.octant_99 -- which of eight 45 degree sectors the target sits in relative
    /// to the searcher. Sectors run clockwise starting with "directly ahead".</summary>
    public static int Octant(float a, float b)
    {
        float d = b - a;
        // Makes d non-negative so the sector count never goes below zero.
        if (b < a) d += MathF.PI * 2;
        // Kept as a shifted angle before the floor so the 45 degree bins have their edges at pi/8
        // offsets.
        d = d <= MathF.PI * 1.875f ? d + MathF.PI * 0.125f : d - MathF.PI * 1.875f;
        int o = (int)MathF.Floor(d * (8 / MathF.PI / 2));
        return System.Math.Clamp(o, 0, 7);
    }

    // ---- Path following (follow_path_init / ai_path_score / ai_driver) ----

    /// <summary>sim-twin: follow_path_init</summary>
    private void BeginPathFollow(Entity e, Entity? a)
    {
        StartPath(e);
        e.PlanState = 2;
        e.Arrived = false;
        Forward(e.Vehicle!);
    }

    /// <summary>sim-twin: do_search_init + follow_path_init -- copies Path to NavPath (nav_index 0) and
    /// starts an empty follow_path driving off it</summary>
    private static void StartPath(Entity e)
    {
        e.NavPath = e.Path;
        e.NavIndex = 0;
        e.Waypoints.Clear();
        e.WaypointBridge.Clear();
        e.WaypointIndex = 0;
    }

    /// <summary>sim-twin: do_race_init -- pick the nav point nearest the car then advance while it points
    /// at the travel direction</summary>
    private void BeginRace(Entity e, Entity? a)
    {
        // sim-lock: Ptable.BeginRace
        bool alreadyArrived = e.Arrived;
        BeginPathFollow(e, a);
        // A race that has already arrived keeps the nav index that follow init set. Otherwise it
        // starts from the nearest point and moves on while the car is already past that point
        // along its segment.
        if (alreadyArrived || e.NavPath is not { Count: > 0 } path) return;

        var pos = Pos(e);
        int best = 0;
        float bestD = float.MaxValue;
        for (int i = 0; i < path.Count; i++)
        {
            float d = new Vector2(path[i].X - pos.X, path[i].Z - pos.Z).LengthSquared();
            if (d < bestD) { bestD = d; best = i; }
        }
        int origin = best;
        do
        {
            var seg = best < path.Count - 1 ? path[best + 1] : path[0];
            // Stops on the first point still ahead of the car (Ahead above -0.1 means not behind).
            // The do-while covers a full lap at most.
            if (Ahead(path[best], seg, pos) <= -0.1f) break;
            best = (best + 1) % path.Count;
        } while (best != origin);
        e.NavIndex = best;
    }

    /// <summary>sim-twin: handle_too_far_search/follow's tick -- one planner owner per frame; everyone
    /// else idles at cruise and retries. Heli vehicles take NavPath directly.</summary>
    private void PlannerTick(Entity e, Entity? a)
    {
        // The stamp is pushed far back so the terrain avoidance check counts this frame as more
        // than a second after any plan.
        e.PlanStamp = -10f;
        if (CanPlan(e))
        {
            e.ReachedLeg = false;
            if (e.IsHeli)
            {
                e.Waypoints.Clear();
                e.WaypointBridge.Clear();
                e.WaypointIndex = 0;
                // the fresh path is just the next nav point
                if (e.NavPath is { } np && e.NavIndex < np.Count)
                {
                    e.Waypoints.Add(np[e.NavIndex]);
                    e.WaypointBridge.Add(false);
                }
                e.PlanState = 0;
            }
            else
                e.PlanState = PlanPath(e);
            // Only a search still in flight holds the slot.
            Planned(e.PlanState == 1 ? e : null);
        }
        else
            Denied();

        // A car still searching creeps at a quarter of cruise with the wheel centred.
        if (e.PlanState == 0)
        { e.ReachedEnd = false; return; }
        Throttle(e, Cruise(e) * 0.25f);
        e.Vehicle!.Steer = 0f;
    }

    /// <summary>
    /// Built lazily on first read and only when the ground holds statics; Save records whether this
    /// has happened.
    /// </summary>
    internal BridgeLinks? Bridges => _bridges ??= World.Ground is IHasStatics hs ? BridgeLinks.From(hs.World) : null;
    internal BridgeLinks? BuiltBridges => _bridges;
    // sim-lock: Ptable.bridgeUnknown
    private BridgeLinks? _bridges;

    /// <summary>sim-twin: ai_full_path_search</summary>
    private int PlanPath(Entity e)
    {
        // sim-lock: Ptable.PlanPath
        e.Waypoints.Clear();
        e.WaypointBridge.Clear();
        e.WaypointIndex = 0;

        if (e.NavPath is not { } np || e.NavIndex >= np.Count)
        { e.Search = null; return 0; }

        var goal = new Vector2(np[e.NavIndex].X, np[e.NavIndex].Z);
        var pos = Pos(e);

        // A search in flight keeps going, with its goal moved to the current nav point. A new one
        // first tries the road network, which answers at once.
        if (e.Search is { } s)
            s.Goal = goal;
        else
        {
            // The road network answers a ground car by a walk over piece links; the grid search is the
            // fallback for what the network does not span. One answers a query; the other is
            // a search in flight, frame after frame.
            if (host.Roads is { } roads
                && RoadRoute.TryRoute(roads, PathSearch.Round(pos.X), PathSearch.Round(pos.Z),
                                      goal.X, goal.Y, e.DetourLimit) is { } chain)
            {
                SetWaypoints(e, chain);
                e.Search = null;
                return 0;
            }
            e.Search = s = PathSearch.Begin(new Vector2(pos.X, pos.Z), goal, Bridges);
        }

        // Step reports false until the search finishes, so a car can hold the planner across
        // several frames.
        if (!s.Step(World.Ground, e.Avoid))
            return 1;                       // still working -- spread across frames

        SetWaypoints(e, RoadRoute.BuildWaypoints(host.Roads, World.Ground, s.Chain(), Bridges, e.DetourLimit));
        e.Search = null;
        return 0;
    }

    /// <summary>sim-twin: ai_path_reset -- the waypoint follower's page, each point with its
    /// bridge-deck flag</summary>
    private static void SetWaypoints(Entity e, List<PathNode> w)
    {
        e.Waypoints.Clear();
        e.WaypointBridge.Clear();
        foreach (var n in w)
        {
            e.Waypoints.Add(new Vector3(n.X, 0, n.Z));
            // A flag of 2 marks a bridge deck; the terrain avoidance skips its static scan there.
            e.WaypointBridge.Add(n.Flag == 2f);
        }
        e.WaypointIndex = 0;
    }

    /// <summary>sim-twin: ai_path_score's Ahead term (Vec2.Ahead)</summary>
    private static float Ahead(Vector3 a, Vector3 b, Vector3 p)
    {
        // sim-lock: Ptable.Ahead
        var ab = new Vector2(b.X - a.X, b.Z - a.Z);
        var ap = new Vector2(p.X - a.X, p.Z - a.Z);
        // Too short a segment or too near a point reads as 1, that is ahead, so the walk stops
        // there.
        if (ab.LengthSquared() < 0.0001f || ap.LengthSquared() < 0.0001f) return 1f;
        return Vector2.Dot(Vector2.Normalize(ab), Vector2.Normalize(ap));
    }

    /// <summary>sim-twin: ai_path_score's waypoint advance</summary>
    private void Advance(Entity e)
    {
        // sim-lock: Ptable.Advance
        if (e.ReachedEnd) return;
        var pos = Pos(e);
        var pts = e.Waypoints;
        while (!e.ReachedEnd && pts.Count > 0)
        {
            int i = e.WaypointIndex;
            if (i >= pts.Count) break;
            var d = new Vector2(pts[i].X - pos.X, pts[i].Z - pos.Z);
            if (i == pts.Count - 1)
            {
                // The last point counts as reached within 10 (100 squared). The first point needs
                // about 26.9 (725 squared). Middle points advance once the car is no longer behind
                // them along the next segment.
                if (d.LengthSquared() >= 100f) break;
                e.ReachedEnd = true;
                e.ReachedLeg = true;
                break;
            }
            if (i == 0)
            {
                if (d.LengthSquared() >= 725f) break;
                e.WaypointIndex = 1;
            }
            else
            {
                if (Ahead(pts[i], pts[i + 1], pos) <= -0.1f) break;
                e.WaypointIndex = i + 1;
            }
        }

        // the run to a commanded nav point: reaching it advances to the next one
        if (e.PlanState != 1 && e.NavPath is { Count: > 0 } ap && e.NavIndex < ap.Count)
        {
            int n = e.NavIndex;
            if (new Vector2(ap[n].X - pos.X, ap[n].Z - pos.Z).LengthSquared()
                < e.NavReach * e.NavReach)
            {
                e.ReachedLeg = true;
                e.NavIndex = n + 1;
                if (ap.Count == n + 1)
                {
                    e.Arrived = true;
                    e.NavIndex = 0;
                }
            }
        }
    }

    /// <summary>sim-twin: ai_path_score's heading target</summary>
    private float PathHeading(Entity e, bool offset, float look)
    {
        var W = e.Waypoints;
        var pos = Pos(e);
        Vector3 side(int i)
        {
            var p = W[i];
            if (!offset) return p;
            // a unit copy of the travel direction, permissively normalised so a coincident pair
            // gives a near-zero offset
            var t = i < 1 ? (W.Count > 1 ? W[1] - W[0] : W[0] - pos) : W[i] - W[i - 1];
            float l2 = t.X * t.X + t.Z * t.Z;
            // A zero-length leg uses a factor of 0.2, so coincident points give a near-zero
            // sideways offset instead of a division by zero.
            float r = l2 is > -0.0001f and < 0.0001f ? 0.2f : 1f / MathF.Sqrt(l2);
            // Shifts the point 5 units to one side of the leg's direction.
            return new Vector3(p.X - 5 * r * t.Z, p.Y, p.Z + 5 * r * t.X);
        }

        if (W.Count == 0) return AiDriver.Heading(e.Vehicle!);
        if (e.IsHeli) look = 24f;

        int i1 = System.Math.Min(e.WaypointIndex, W.Count - 1);
        var target = side(i1);
        var d = target - pos;
        float dist = new Vector2(d.X, d.Z).Length();
        // When the current point lies beyond the look distance, or is the last one, it is aimed at
        // directly. Otherwise the rest of the look distance is carried along the following legs.
        if (look * look < dist * dist || i1 == W.Count - 1)
            return Heading(d);

        float left = look - dist;
        var from = target;
        for (int i = i1 + 1; i < W.Count; i++)
        {
            var to = side(i);
            float seg = new Vector2(to.X - from.X, to.Z - from.Z).Length();
            if (left < seg) { var lerp = from + (to - from) * (left / seg); return Heading(lerp - pos); }
            left -= seg;
            from = to;
        }
        return Heading(W[i1] - pos);
    }

    private void BeginDriver(Entity e, Entity? a) => Forward(e.Vehicle!);

    /// <summary>sim-twin: follow_path.tick -- full steer, cruise target from the speed label</summary>
    private void FollowPathTick(Entity e, Entity? a)
    {
        var v = e.Vehicle!;
        Advance(e);
        Steer(e, PathHeading(e, offset: false, look: 11f));
        v.Gear = 1;
        v.DriveState = 3;

        // sim-lock: Ptable.FollowPathTick
        // A car steering hard into a turn eases to cruise; otherwise it runs at the speed label.
        bool turning = !e.IsHeli && MathF.Abs(v.Steer) > 0.45f;
        Throttle(e, turning ? Cruise(e) : e.OrderSpeed);
    }

    /// <summary>True when no team-0 vehicle is within 80 of the point.</summary>
    private bool NoTeam0Near(Vector3 p)
    {
        foreach (var o in host.Entities)
            if (o.Vehicle is not null && o.Team == 0 && Vector3.DistanceSquared(p, o.Position) < 6400f)
                return false;
        return true;
    }

    /// <summary>sim-twin: do_evade_search/do_race.tick -- a weave offset swapped every 2..5 s while the
    /// target is close and no team-0 car is near (a race only within 20 s of damage); otherwise the
    /// plain path follower</summary>
    private void WeaveTick(Entity e, Entity? target, bool race)
    {
        var v = e.Vehicle!;
        Advance(e);

        if (e.WeaveTimer < Now)
        {
            e.Weave = !e.Weave;
            // The weave side flips every 2 to 5 s.
            e.WeaveTimer = Rand() % 4 + Now + 2f;
        }

        // 8100 is 90 squared. A race weaves only within 20 s of its last damage.
        bool onIt = target is not null && Vector3.DistanceSquared(target.Position, Pos(e)) < 8100f
                    && NoTeam0Near(Pos(e))
                    && (!race || Now < e.LastDamageTime + 20f);

        float steer = onIt ? PathHeading(e, e.Weave, 22f) : PathHeading(e, false, 11f);
        // Steer above this cap drops the target speed to cruise.
        float cap = onIt ? 0.6f : (race ? 0.5f : 0.4f);

        Steer(e, steer);
        Throttle(e, e.IsHeli || MathF.Abs(v.Steer) <= cap ? e.OrderSpeed : Cruise(e));
    }

    private static bool TermSearch(Entity e, Entity? a) => e.Arrived || !ReferenceEquals(e.NavPath, e.Path);
    private static bool TermFollow(Entity e, Entity? a) => e.ReachedEnd || e.ReachedLeg || e.WaypointIndex >= e.Waypoints.Count;
    private static bool SearchComplete(Entity e, Entity? a) => e.PlanState == 0;

    // ---- do_sit ----
    // sim-twin: do_sit -- wheels straight, brake held.
    private void SitTick(Entity e, Entity? a)
    {
        var v = e.Vehicle!;
        v.Steer = 0;
        v.Throttle = -1;
    }

    // ---- do_hide ----
    // sim-twin: do_hide's enter -- the engine is stopped (with its sound event when it was running)
    // and the drive state cleared.
    private void HideEnter(Entity e, Entity? a)
    {
        var v = e.Vehicle!;
        if ((v.Flags & VehicleFlags.EngineOn) != 0 && !v.IsHeli)
            host.Damage?.Events.Add(new EngineStopped(v));
        v.Flags &= ~VehicleFlags.EngineOn;
        v.DriveState = 0;
    }

    // ---- tactic_hide ----
    // sim-twin: tactic_hide's on_match -- ignites the vehicle through the damage model, or raises the
    // fire flags directly when there is none, then sets drive state 3.
    private void HideMatch(Entity e, Entity? a)
    {
        var v = e.Vehicle!;
        if (host.Damage is { } damage)
            damage.Ignite(v);
        else
        {
            v.Flags |= VehicleFlags.FlagChopperDisabled;
            v.Timer = 0;
        }
        v.DriveState = 3;
    }

    // ---- Behaviours ----

    /// <summary>sim-twin: do_follow_leader_init/tick -- track the slot point off the leader with full
    /// steer, hold cruise speed or close/clamp on the gap</summary>
    private void FollowTick(Entity e, Entity? leader)
    {
        var v = e.Vehicle!;
        if (leader is null) { Brake(e); return; }

        float hdg = AiDriver.Heading(v);
        var selfVel = v.Vel;
        var (sv, mag) = Motion(leader);
        var lv = sv;
        // The follow point is the offset (FollowF1, 0, FollowF2) in the leader's frame.
        var slot = leader.Position + leader.Rot.ToWorld(new Vector3(e.FollowF1, 0, e.FollowF2));
        var pos = Pos(e);
        var delta = slot - pos;
        float dist = delta.Length();
        e.AtFollow = dist < 2.5f;

        // sim-lock: Ptable.FollowTick
        Steer(e, dist < 1e-6f ? hdg : Heading(delta));
        float steer = v.Steer;

        float cruise = Cruise(e);
        // With the leader almost stopped, the car brakes within 4; beyond that it closes at 0.3
        // per unit of gap.
        if (mag < 1f)
        {
            if (steer >= 0.4f) Throttle(e, cruise);
            else if (dist < 4f) Brake(e);
            else Throttle(e, MathF.Max(0f, (dist - 1f) * 0.3f));
            return;
        }

        if (MathF.Abs(steer) < 0.4f)
        {
            if (dist > 150f) Throttle(e, 1000f);
            else if (dist > 50f) Throttle(e, mag + MathF.Max(0f, (dist - 2f) * 0.7f));
            else Throttle(e, mag + MathF.Max(0f, dist - 1f) * 0.4f);
            return;
        }

        if (dist < 100f && mag > 5f)
        {
            var d1 = v.Rot.Forward;
            var d2 = leader.Rot.Forward;
            // When the car is alongside and ahead of its slot, both heading the same way, the aim
            // moves ahead of the slot by 4 times the gap and the car drops to 0.75 of the leader's
            // speed, so it falls back in.
            if (Vector3.Dot(d1, d2) > 0.7f && Vector3.Dot(delta, d1) < 0f)
            {
                slot += d2 * (4 * dist);
                delta = slot - pos;
                Steer(e, Heading(delta));
                Throttle(e, 0.75f * mag);
                return;
            }
            float fct = ClosestTime(pos, selfVel, slot, lv);
            Throttle(e, fct > 0f ? mag - 5f : cruise);
            return;
        }
        Throttle(e, cruise);
    }

    /// <summary>sim-twin: do_ram -- chase the target's predicted point, up to 5 s ahead</summary>
    private void InterceptRam(Entity e, Entity target)
    {
        var v = e.Vehicle!;
        var pos = Pos(e);
        var tv = Motion(target).Vel;
        float tm = System.Math.Clamp(
            ClosestTime(pos, v.Vel, AimPointOf(target), tv),
            0.01f, 5f);
        var tp = Predict(target, tm);

        Throttle(e, 1000f);
        Steer(e, Heading(tp - pos));
    }

    /// <summary>sim-twin: tactic_on_deck's tick</summary>
    private void OnDeckTick(Entity e, Entity? t)
    {
        float d = Dist(e, t!);
        // Inside 50 the mode switches to fleeing, past 160 it switches to attacking, and in
        // between it toggles when the 4 to 8 s deadline runs out.
        if (d < 50f) { e.OnDeckMode = 0; e.TacticDeadline = host.Now + 4 + Rand() % 5; }
        else if (d > 160f) { e.OnDeckMode = 1; e.TacticDeadline = host.Now + 4 + Rand() % 5; }
        else if (host.Now >= e.TacticDeadline) { e.OnDeckMode = e.OnDeckMode == 0 ? 1 : 0; e.TacticDeadline = host.Now + 4 + Rand() % 5; }

        bool road = SharesRoad(e, t!);
        if (e.OnDeckMode == 0)
        {
            if (road) RoadFleeTick(e, t);
            else DirtCombat(e, t!, 4);
        }
        else
        {
            if (road) RoadWar(e, t, 3);
            else DirtCombat(e, t!, 2);
        }
    }

    // sim-twin: tactic_on_deck's enter clears the on-deck slot, so displacing an attacker
    // does not leave it holding the slot.
    private void OnDeckEnter(Entity e, Entity? t)
    {
        Forward(e.Vehicle!);
        e.AttackCommit = null;
        e.TacticDeadline = host.Now + 3 + Rand() % 5;
        // Inside 30 the car always starts in flee mode.
        e.OnDeckMode = Dist(e, t!) >= 30f ? Rand() % 2 : 0;
    }

    // ---- Road war (do_road_war) ----
    // The action table, indexed by mode, lateral tier, distance bucket and the two relative classes.
    private static readonly int[,,,,] RoadWarTable = BuildRoadWarTable();

    /// sim-twin: atomic_road_war_dispatch's selector row data -- indices mode × lateral × bucket × relclass(attacker) × relclass(target)
    private static int[,,,,] BuildRoadWarTable()
    {
        var t = new int[4, 3, 3, 4, 4];
        void Row(int mode, int lat, int bucket, string s)
        {
            var f = s.Replace(" ", "");
            for (int k = 0; k < 16; k++)
                t[mode, lat, bucket, k / 4, k % 4] = f[k] - '0';
        }
        for (int lat = 0; lat < 3; lat++)
            for (int b = 0; b < 3; b++)
            {
                Row(0, lat, b, "0000 0000 0000 0000");
                Row(1, lat, b, "2222 2222 2222 2222");
                Row(3, lat, b, "0000 0000 0000 0000");
            }
        foreach (int lat in new[] { 0, 2 })
        {
            Row(2, lat, 0, "3646 2336 2444 2633");
            Row(2, lat, 1, "3646 4444 4444 4444");
            Row(2, lat, 2, "4444 4444 4444 4444");
            Row(3, lat, 0, "3646 2336 2444 2633");
        }
        Row(2, 1, 0, "3444 2333 2333 2333");
        Row(2, 1, 1, "5353 4444 4444 4444");
        Row(2, 1, 2, "4444 4444 4444 4444");
        Row(3, 1, 0, "3444 2333 2333 2333");
        return t;
    }

    /// sim-twin: do_road_war/rw_flee's shared routine -- both locate the target, orient both road positions toward each other, read the distance bucket and lateral tier plus each one's relative class, then run it through the selector below
    private void RoadWar(Entity a, Entity? t, int mode)
    {
        var Rm = a.Road;
        var Rt = t!.Road;
        var roads = host.Roads;
        if (roads is null) { Brake(a); return; }
        roads.Resolve(Pos(a), Rm);
        roads.Resolve(t.Position, Rt);
        if (Rm.Seg is null || Rt.Seg is null) { Brake(a); return; }
        int d1 = DirTo(Rm, Rt);
        Rm.Dir = d1;
        // Both positions face each other, so LaneUpdate measures each car's side relative to the
        // other.
        Rt.Dir = -d1;
        int dist = System.Math.Abs(Rm.Idx - Rt.Idx);
        // Distance buckets: 0 on the same road point, 1 for 1..8 points apart, 2 for 9 or more.
        int bucket = dist == 0 ? 0 : dist >= 9 ? 2 : 1;
        LaneUpdate(Pos(a), Rm);
        LaneUpdate(t.Position, Rt);
        Rm.Cls = RelClass(a, Rm, bucket, t);
        Rt.Cls = RelClass(t, Rt, bucket, a);
        // The lateral tier needs more than 2 of separation to count as a side. The attacker is
        // tier 2 when it is further left (lower Off) than the target by more than 2, and tier 0
        // when it is further right by more than 2; otherwise tier 1.
        int lat = Rm.Off < Rt.Off - 2f ? 2 : Rm.Off > Rt.Off + 2f ? 0 : 1;
        // sim-lock: Ptable.RoadWarDispatch
        int action = RoadWarTable[mode, lat, bucket, Rm.Cls, Rt.Cls];
        float h;
        switch (action)
        {
            case 0:  // pursue own lane 20 m ahead, aimed at the target's off
                RoadPursuit(a, Rm, 20f, Rt.Off, out h);
                break;
            case 1:  // pursue own lane 20 m ahead 5 m past the target's off
                RoadPursuit(a, Rm, 20f, Rt.Off + 5f, out h);
                break;
            case 2:  // turn the other way along the road and run 10 m or 0 m off the centre
            {
                float fo = Rt.Off < 5f ? 10f : 0f;
                // This only turns the car round for this frame's pursuit; the next RoadWar call
                // sets Dir again.
                Rm.Dir = -Rm.Dir;
                RoadPursuit(a, Rm, 20f, fo, out h);
                break;
            }
            case 3:
                InterceptRam(a, t);
                return;
            case 4:  // catch-up pursuit: 4 m in from the target's off, clamped
            case 6:
                RoadCatchUp(a, Rm, Rt, 20f, t);
                return;
            case 5:  // held station beside the target's lane
                // With the target outside 0..10 the car keeps the lane for its own direction;
                // inside that band it takes the lane opposite the target.
                float o = Rt.Off < 0f || Rt.Off > 10f ? (Rm.Dir == 1 ? 1.7f : 8.2f)
                                                      : (Rt.Off < 5f ? 10f : 0f);
                RoadPursuit(a, Rm, 20f, o, out h);
                break;
            default:
                host.Log("Unknown atomic behavior in road war");
                return;
        }
        Steer(a, h);
        var v = a.Vehicle!;
        float ad = MathF.Abs(v.Steer);
        // The steer magnitude picks the throttle: above 0.75 it is cruise, above 0.5 it is 30,
        // otherwise 100.
        Throttle(a, ad > 0.75f ? Cruise(a) : ad > 0.5f ? 30f : 100f);
    }

    /// sim-twin: road_war_direction_to -- +1 toward strictly-greater Idx on the same piece (or toward the next piece), else -1
    private static int DirTo(RoadPos Rm, RoadPos Rt)
    {
        if (Rm.Seg == Rt.Seg) return Rm.Idx < Rt.Idx ? 1 : -1;
        var s = Rm.Seg!;
        while (!s.End)
        {
            var n = s.Next;
            if (n is null) break;
            if (s == Rt.Seg) return 1;
            s = n;
        }
        return s == Rt.Seg ? 1 : -1;
    }

    /// sim-twin: road_war_classify_position_and_lane -- the side and distance off the road line, computed against Dir's forward piece
    private static void LaneUpdate(Vector3 pos, RoadPos R)
    {
        var fp = R.Seg!;
        int fi = R.Idx;
        var a = fp[R.Idx];
        if (!RoadNetwork.NextPoint(ref fp, R.Dir, ref fi))
        { R.Band = 2; R.Off = 3.45f; return; }
        var b = fp[fi];
        var fwd = b - a;
        float l = fwd.LengthSquared();
        var fp2 = l > 0f ? a + fwd * (Vector3.Dot(pos - a, fwd) / l) : a;
        var radial = pos - fp2;
        float rl = radial.Length();
        var n = rl > 0f ? radial / rl : Vector3.Zero;
        // A signed side test using the road's forward direction and the unit radial. Which sign
        // means right flips with Dir.
        float sgn = -(b.Z - a.Z) * n.X + (b.X - a.X) * n.Z + (b.Y - a.Y) * n.Y;
        bool rightSide = R.Dir == 1 ? sgn > 0f : sgn < 0f;
        // On the left side, Off is negative, with band 1 inside 5 and band 0 beyond. On the right
        // side, the bands run 2, 3, 4 and 5 in 5-unit steps: 3 units out gives band 2, and 12
        // gives band 4.
        if (!rightSide) { R.Off = -rl; R.Band = rl < 5f ? 1 : 0; return; }
        R.Off = rl;
        R.Band = rl < 5f ? 2 : rl < 10f ? 3 : rl < 15f ? 4 : 5;
    }

    /// sim-twin: record_relative_class -- bucket 0 classes the other's bearing from this car (4 classes); otherwise the cosine of this car's heading against the forward piece, straight = class 0
    private static int RelClass(Entity o, RoadPos R, int bucket, Entity other)
    {
        if (bucket < 1)
        {
            float rel = Brg(o, other) - Hdg(o);
            if (rel < 0f) rel += MathF.PI * 2f;
            if (rel > MathF.PI * 1.75f) return 0;
            // Example: a relative bearing of pi/2 gives floor((3pi/4) * 2/pi) = floor(1.5) = 1.
            // Above 1.75pi, the bearing wraps back into class 0, so class 0 spans ahead from both
            // sides.
            return System.Math.Clamp((int)MathF.Floor((rel + MathF.PI / 4f) * (2f / MathF.PI)), 0, 3);
        }
        var fp = R.Seg!;
        int fi = R.Idx;
        if (!RoadNetwork.NextPoint(ref fp, R.Dir, ref fi)) return 2;
        var fwd = fp[fi] - R.Seg![R.Idx];
        var hd = o.Rot.Forward;
        float c = Vector3.Dot(hd, fwd);
        if (c < -0.707f) return 2;
        if (c > 0.707f) return 0;
        return hd.Y * fwd.Y - (hd.X + hd.Z) * fwd.X <= 0f ? 1 : 3;
    }

    /// sim-twin: road_war_pursue -- heading to the look-ahead point on the road line shifted off metres sideways; refuses when no next point exists
    private static bool RoadPursuit(Entity a, RoadPos R, float look, float off, out float h)
    {
        var pos = Pos(a);
        var fp = R.Seg!;
        int fi = R.Idx;
        if (!RoadNetwork.NextPoint(ref fp, R.Dir, ref fi))
        {
            h = Heading(a.Rot.Forward);
            return false;
        }
        var a8 = R.Seg![R.Idx];
        var fwd = fp[fi] - a8;
        float l = fwd.Length();
        // The sideways vector is scaled to length |off|, and its sign follows Dir, so a positive
        // offset always means the same side relative to travel. For a zero-length piece it is left
        // unscaled rather than divided by zero.
        var pp = new Vector3(-fwd.Z, fwd.Y, fwd.X);
        if (l <= -0.0001f || l >= 0.0001f)
            pp *= R.Dir * off / l;
        var p4 = a8 + pp;
        // sim-lock: Ptable.RoadPursuit
        var d1 = p4 - pos;
        float l0 = d1.Length();
        // If the offset point is farther than the look distance, it is aimed at directly.
        // Otherwise the rest of the look distance is walked along the offset road line.
        if (look < l0)
        {
            h = MathF.Atan2(d1.X, d1.Z);
            return true;
        }
        fp = R.Seg;
        fi = R.Idx;
        if (!RoadNetwork.NextPoint(ref fp, R.Dir, ref fi))
        {
            h = MathF.Atan2(d1.X, d1.Z);
            return false;
        }
        float rem = look - l0;
        for (; ; )
        {
            var q4 = fp[fi] + pp;
            var d2 = q4 - p4;
            l = d2.Length();
            if (rem <= l)
            {
                var p5 = q4 + d2 * (l > 0f ? rem / l : 0f);
                h = MathF.Atan2(p5.X - pos.X, p5.Z - pos.Z);
                return true;
            }
            p4 = q4;
            if (!RoadNetwork.NextPoint(ref fp, R.Dir, ref fi))
                break;
            rem -= l;
        }
        h = MathF.Atan2(p4.X - pos.X, p4.Z - pos.Z);
        return false;
    }

    /// sim-twin: road_war_catchup_pursuit -- 4 m in from the target's off, clamped to -10..20, closing on the target's speed plus 5 per point of gap
    private void RoadCatchUp(Entity a, RoadPos Rm, RoadPos Rt, float look, Entity t)
    {
        // The target's offset +4, clamped: below -12 it becomes -10 and above 22 it becomes 20.
        // The throttle is the target speed plus 5 per road point of gap: 3 points behind a car at
        // 20 gives 35.
        float o = Rt.Off < -12f ? -10f : Rt.Off > 22f ? 20f : Rt.Off + 4f;
        RoadPursuit(a, Rm, look, o, out float h);
        Steer(a, h);
        var v = a.Vehicle!;
        if (MathF.Abs(v.Steer) > 0.6f)
        {
            Throttle(a, Cruise(a));
            return;
        }
        var (_, rm) = Motion(t);
        Throttle(a, rm + 5 * System.Math.Abs(Rt.Idx - Rm.Idx));
    }

    /// sim-twin: do_road_flee/do_reverse_flee's shared routine -- turn back at the road's ends, otherwise run away from a target on the same road in the lane opposite it, then pursue the road line at 50 or cruise
    private void RoadFleeTick(Entity e, Entity? t)
    {
        var Rm = e.Road;
        var roads = host.Roads;
        if (roads is null) { Brake(e); return; }
        roads.Resolve(Pos(e), Rm);
        var p0 = Rm.Seg;
        if (p0 is null) { Brake(e); return; }
        float o5 = Rm.Off;
        // Within 5 points of either end of the road, the car turns to face back in and holds a
        // fixed lane offset (8.2 or 1.7). These checks come before any target test.
        if (p0.End && Rm.Idx > p0.Count - 5)
        {
            Rm.Dir = -1;
            o5 = 8.2f;
        }
        else if ((p0.Prev is null || p0.Prev.End) && Rm.Idx < 5)
        {
            Rm.Dir = 1;
            o5 = 1.7f;
        }
        else if (IsVehicle(t))
        {
            var Rt = t!.Road;
            roads.Resolve(t.Position, Rt);
            if (Rt.Seg is not null && Rt.Seg.Road == p0.Road)
            {
                o5 = Rm.Off;
                int d6 = DirTo(Rm, Rt);
                Rm.Dir = d6;
                LaneUpdate(Pos(e), Rm);
                Rt.Dir = -d6;
                LaneUpdate(t.Position, Rt);
                // After the target's lane is measured, the car's own direction is reversed so that
                // it runs away. A target near the centre line (under 3.5) sends the car to 8.2,
                // and a target far out (over 6.5) sends it to 1.7.
                Rm.Dir = -Rm.Dir;
                float o3 = Rt.Off;
                if (o3 < 3.5f) o5 = 8.2f;
                else if (o3 > 6.5f) o5 = 1.7f;
            }
        }
        // A Dir that is still unset falls back to +1 at offset 1.7, so the pursuit always has a
        // direction.
        if (Rm.Dir is not (-1 or 1))
        {
            Rm.Dir = 1;
            o5 = 1.7f;
        }
        Rm.Off = o5;
        // When no road point lies ahead, the steer and throttle are left as they were this frame.
        if (RoadPursuit(e, Rm, 9f, o5, out Rm.Heading))
        {
            Steer(e, Rm.Heading);
            Throttle(e, t is not null && Dist(e, t) <= 50f && MathF.Abs(e.Vehicle!.Steer) <= 0.65f
                ? 50f
                : Cruise(e));
        }
    }

    // ---- Dirt combat (do_dirt_combat) ----
    // Six rule blocks, one per mode, each 5 distance bands by 8 by 8 octants; each hex digit selects
    // an action in DirtCombat below.

    // sim-lock: Ptable.dirtDecode
    private static readonly byte[,,,] DirtTable = BuildDirtTable();

    /// sim-twin: dirt_combat_dispatch's decode table -- indices mode × distance band × my-octant × other-octant
    private static byte[,,,] BuildDirtTable()
    {
        var table = new byte[6, 5, 8, 8];
        string[] dirt0 =
        [
            "55555555 55455555 33444444 32222000 73224001 12220000 14444441 55555545",
            "55555555 55455555 33444444 22222000 72224000 02220000 14444441 55555545",
            "55555555 55445555 33444444 22444000 72224000 02224440 14444441 55555445",
            "55555555 55445555 33444444 33224201 72224000 13000001 14444441 55555445",
            "55555555 55445555 33444444 22222222 32224000 00000000 14444441 55555445",
        ];
        string[] dirt1 =
        [
            "71866683 aa488663 33888888 22888000 73228001 02228880 18888881 a166668a",
            "71866680 aa866663 33888888 22888800 73228001 02288880 18886681 a166668a",
            "71666663 aa866663 33888888 22444400 73244401 02244440 14446641 a166664a",
            "71566653 aa555663 33444444 22444400 73244401 02244440 14446641 a166665a",
            "55555555 55555555 33444444 22444400 73244401 02244440 14444441 55555555",
        ];
        string[] dirtMiner =
        [
            "72220000 aaaaaaaa 33222233 32222223 b0004222 11000000 11110001 aaaaaaaa",
            "73330111 aaaaaaaa 32222233 33222223 b0004222 11000000 11110001 aaaaaaaa",
            "a3355511 33333a33 33222233 32222223 b0004222 11000000 11110001 111a1111",
            "a3555551 33333333 33222233 32222223 b0004222 11000000 11110001 11111111",
            "55555555 55446555 33444444 22222222 32224000 00000000 14444441 55556445",
        ];
        string[] dirtBrave =
        [
            "88666688 8a488668 33888888 22888000 73228001 02228880 18888881 a166888a",
            "88866688 88866668 33888888 22888800 72228000 02288880 18886681 88666688",
            "66666666 66866666 22444444 22444400 72244400 02244440 04446640 66666646",
            "66566656 66565666 22444444 22444400 72244401 02244440 04446640 66665656",
            "55555555 55555555 22444444 22444400 72244400 02244440 04444440 55555555",
        ];
        string[] dirtFlee =
        [
            "70007222 00000000 11111111 11111111 73337111 33333333 33333333 33333333",
            "70007222 00000000 11111111 11111111 73337111 33333333 33333333 33333333",
            "70007222 00000000 11111111 11111111 73337111 33333333 33333333 33333333",
            "55666665 55446655 33444444 33224201 72224000 13000001 14444441 55566445",
            "55555555 55446555 33444444 22222222 32224000 00000000 14444441 55556445",
        ];
        string[] dirtRvs =
        [
            "70007222 00000000 11111111 11111111 73337111 33333333 33333333 33333333",
            "70007222 00000000 11111111 11111111 73337111 33333333 33333333 33333333",
            "70007222 00000000 11111111 11111111 73337111 33333333 33333333 33333333",
            "eeeeeeee eeeeeeee 33eeeeee 22eeee00 7322e001 022eeee0 1eee66e1 ee6666ee",
            "55555555 55555555 33444444 22444400 73244401 02244440 14444441 55555555",
        ];
        // Each string is 64 hex digits for one distance band: digit k goes to my octant k / 8 and
        // the other's octant k % 8.
        void Row(int mode, int d, string s)
        {
            var f = s.Replace(" ", "");
            for (int k = 0; k < 64; k++)
                table[mode, d, k / 8, k % 8] = Convert.ToByte(f[k].ToString(), 16);
        }
        for (int d = 0; d < 5; d++)
        {
            Row(0, d, dirt0[d]);
            Row(1, d, dirt1[d]);
            Row(2, d, dirtMiner[d]);
            Row(3, d, dirtBrave[d]);
            Row(4, d, dirtFlee[d]);
            Row(5, d, dirtRvs[d]);
        }
        return table;
    }

    /// sim-twin: dirt_gunner/brave/miner/flee's shared routine, mode is the caller -- measures distance and the two octants, then executes the action the table selects
    private void DirtCombat(Entity a, Entity t, int mode)
    {
        float fa = Hdg(a);
        float tb = Brg(a, t);
        int oa = Octant(fa, tb);
        float fb = 0, brg = 0;
        int ob;
        if (!IsVehicle(t))
            ob = 4;
        else
        {
            fb = Hdg(t);
            brg = Brg(t, a);
            // A static target, or a sliding vehicle, is treated as sitting in octant 4.
            ob = (t.Vehicle!.Flags & VehicleFlags.Sliding) != 0 ? 4 : Octant(fb, brg);
        }
        float d = Dist(a, t);
        // Distance bands start at 9, 24, 60 and 200: 30 m gives band 2.
        int band = d < 9f ? 0 : d < 24f ? 1 : d < 60f ? 2 : d < 200f ? 3 : 4;
        // sim-lock: Ptable.DirtCombatDispatch
        byte b = DirtTable[mode, band, oa, ob];
        switch (b)
        {
            case 0:  // cruise, Steer(fa - 45 deg)
                Throttle(a, Cruise(a));
                Steer(a, fa - MathF.PI / 4f);
                return;
            case 1:  // full throttle, Steer(fa - 45 deg)
                Throttle(a, 1000f);
                Steer(a, fa - MathF.PI / 4f);
                return;
            case 2:  // cruise, Steer(fa + 45 deg)
                Throttle(a, Cruise(a));
                Steer(a, fa + MathF.PI / 4f);
                return;
            case 3:  // full throttle, Steer(fa + 45 deg)
                Throttle(a, 1000f);
                Steer(a, fa + MathF.PI / 4f);
                return;
            case 4:  // approach and pursue
                Pursue(a, t);
                return;
            case 5:  // intercept the predicted point at full throttle: do_ram
                InterceptRam(a, t);
                return;
            case 6:  // match the target's motion: do_shadow
                Shadow(a, t, fa, d);
                return;
            case 7:  // full throttle, veer 45 deg by the target's turn and which side it is on
            {
                float turn = Delta(fb, brg);
                float veer = MathF.Abs(Delta(fa, tb)) < MathF.PI / 2f
                    ? (turn <= 0f ? MathF.PI / 4f : -MathF.PI / 4f)
                    : (turn >= 0f ? MathF.PI / 4f : -MathF.PI / 4f);
                Throttle(a, 1000f);
                Steer(a, fa + veer);
                return;
            }
            case 8:  // pursue, braking when close and lined up
            {
                float dfa = MathF.Abs(Delta(fa, tb));
                Pursue(a, t);
                if (d < 24f && dfa < 0.19f) Brake(a);
                return;
            }
            case 10:  // full throttle, hold heading
                Throttle(a, 1000f);
                Steer(a, fa);
                return;
            case 11:  // cruise, hold heading
                Throttle(a, Cruise(a));
                Steer(a, fa);
                return;
            case 14:  // pursue, braking when within 140 and lined up
            {
                float dfa = MathF.Abs(Delta(fa, tb));
                Pursue(a, t);
                if (d < 140f && dfa < 0.1f) Brake(a);
                return;
            }
            case 12:
            case 13:
                return;
            default:
                host.Log("Unknown ai combat state");
                return;
        }
    }

    /// sim-twin: do_approach_and_pursue -- steer at the target's predicted point and pick the throttle
    /// from the gap (less 20 m) and the target's speed
    private void Pursue(Entity a, Entity t)
    {
        // sim-lock: Ptable.Pursue
        var v = a.Vehicle!;
        var pos = Pos(a);
        Vector3 delta;
        float vi = 0f, fct = 0f;
        if (!IsVehicle(t))
            delta = AimPointOf(t) - pos;
        else
        {
            var mav = v.Vel;
            if (ForwardWeapons(a).FirstOrDefault() is { } fw)
                mav += v.Rot.Forward * fw.Def.Speed;
            var (tv, mt) = Motion(t);
            vi = mt;
            fct = System.Math.Clamp(ClosestTime(pos, mav, AimPointOf(t), tv),
                0.01f, 5f);
            delta = Predict(t, fct) - pos;
        }
        float h = MathF.Atan2(delta.X, delta.Z);
        // The gap is measured less 20, never below 0. Example: with the target at 10 m/s and 50 m
        // away (30 after the cut), the throttle is 10 + 29 * 0.4 = 21.6. Beyond 150 after the cut
        // it floors it.
        float dist = MathF.Max(delta.Length() - 20f, 0f);
        Steer(a, h);
        bool validSteer = MathF.Abs(v.Steer) < 0.4f;

        // the target is not moving, I'm not moving and my heading is more than 0.19 rad away from h
        if (vi < 1f && v.Speed < 0.0001f && MathF.Abs(Delta(Hdg(a), h)) >= 0.19f)
            validSteer = false;

        if (vi >= 1f)
        {
            if (validSteer)
            {
                if (dist > 150f) Throttle(a, 1000f);
                else if (dist < 1f) Throttle(a, vi * 0.5f);
                else if (dist > 50f) Throttle(a, vi + MathF.Max(0f, (dist - 2f) * 0.7f));
                else Throttle(a, vi + MathF.Max(0f, dist - 1f) * 0.4f);
                return;
            }
            if (dist < 100f)
            {
                // close and going the same direction with the target behind the nose: ease off
                if (Vector3.Dot(t.Rot.Forward, v.Rot.Forward) > 0.7f
                    && Vector3.Dot(v.Rot.Forward, delta) < 0f)
                {
                    Throttle(a, vi * 0.75f);
                    return;
                }
                if (fct > 0f)
                {
                    Throttle(a, vi - 5);
                    return;
                }
            }
        }
        else if (validSteer)
        {
            if (dist < 4f) Brake(a);
            else Throttle(a, (dist - 1f) * 0.3f);
            return;
        }
        Throttle(a, Cruise(a));
    }

    /// sim-twin: do_shadow -- steer along the shadow velocity; with the target moving, match that
    /// speed while the pedal is light, otherwise close to 60 m and stop
    private void Shadow(Entity a, Entity t, float head, float dist)
    {
        var s0 = ShadowVelocity(a, t);
        float h = MathF.Abs(s0.X) < 0.0001f && MathF.Abs(s0.Z) < 0.0001f
            ? head : MathF.Atan2(s0.X, s0.Z);
        Steer(a, h);
        if (Motion(t).Speed >= 1f)
        {
            if (MathF.Abs(a.Vehicle!.Throttle) > 0.4f) Throttle(a, Cruise(a));
            else Throttle(a, s0.Length());
        }
        else if (MathF.Abs(Delta(head, h)) >= 0.19f) Throttle(a, Cruise(a));
        else if (dist >= 60f) Throttle(a, (dist - 60) * 0.2f);
        else Brake(a);
    }

    /// sim-twin: do_shadow_init + shm_pos_to_goal_velocity
    private static Vector3 ShadowVelocity(Entity a, Entity t)
    {
        var (v0, m0) = Motion(a);
        var bv = AimPointOf(t) - Pos(a);
        // The look-ahead time is distance / (own speed + 25), clamped to 0.4..1.75 s. Example: 100
        // away at 15 m/s gives 2.5, which clamps to 1.75.
        float ach = System.Math.Clamp(bv.Length() / (m0 + 25f), 0.4f, 1.75f);
        var s0 = (Predict(t, ach) - Pos(a)) / ach;
        float l = s0.Length();
        var s1 = l <= 25f
            ? (l > 0.0001f ? s0 * (0.9f * m0 / l) : s0 * 1000f)
            : s0 * (1f - 25 / l);
        // The scaled velocity is used only if it keeps some of the current motion; otherwise it is
        // the raw one.
        if (Vector3.Dot(v0, s1) > 0f) return s1;
        return s0;
    }

    /// sim-twin: dirt_brave's skid branch gate -- rand % odds then enough speed and lateral demand
    private bool SkidChance(Entity e, Entity? t)
    {
        if (e.IsHeli || !IsVehicle(t)) return false;
        if (Rand() % SkidOdds(e.Ai.Skill) != 0) return false;
        var v = e.Vehicle!;
        if (v.Speed < 12f) return false;

        // the grip envelope: friction grip against the steer gain times speed squared
        float grip = v.Wheels.Sum(w => w.Grip) * 7.84f;
        float s = v.Speed;
        float ls = v.P.SteerGain;
        // The steer-gain response is capped by grip: above the speed where gain * s^2 exceeds
        // grip, the lateral demand is grip / s instead of gain * s.
        float steer = ls * s * s <= grip
            ? v.Steer * ls * s
            : v.Steer * grip / s;
        return MathF.Abs(steer * s) > 13f;
    }

    // sim-twin: dirt_brave's skid chance odds -- skilled cars drift less
    internal static int SkidOdds(float skill) => (int)((1d - skill) * 40d) + 8;

    /// <summary>
    /// Forward weapons are those whose mount points within about 16 degrees of straight ahead
    /// (forward Z above 0.96).
    /// </summary>
    private static IEnumerable<Weapon> ForwardWeapons(Entity e)
        => e.Vehicle?.Armory?.Weapons.Where(w => w.BaseRot.Forward.Z > 0.96f) ?? [];

    /// sim-twin: tactic_rockford's front_chass_dead flag -- ram only while intact
    private static bool FrontIntact(Entity e, Entity? a)
        => e.Vehicle!.Health is not { } h || h.Chassis[0] > 0;

    /// sim-twin: dirt_brave enter's ammo-sum>0 -- could open fire now
    private static bool ForwardGunLoaded(Entity e)
        => ForwardWeapons(e).Any(w => w.Ammo != 0);

    /// sim-twin: dirt_standoff enter's can-fire gate -- class 3 unconditionally, class 4 tiers 1-4
    /// and 101-103 with ammo
    private static bool StandoffWeapon(Entity e, Entity? t)
    {
        if (!IsVehicle(t)) return true;
        var loadout = e.Vehicle!.Armory?.Weapons ?? [];
        int n = System.Math.Min(ForwardWeapons(e).Count(), loadout.Count);
        // Only as many loadout slots as there are forward weapons are checked, taken from the
        // front of the loadout.
        for (int i = 0; i < n; i++)
        {
            var w = loadout[i];
            if (w.Def.Class == 4)
            {
                uint tier = w.Def.Tier;
                // Class 4 counts only for tiers 1..4 or 101..103 with ammo left; class 3 counts
                // without any ammo test.
                if ((tier is >= 1 and <= 4 or >= 101 and <= 103) && w.Ammo != 0)
                    return true;
            }
            else if (w.Def.Class == 3)
                return true;
        }
        return false;
    }

    /// <summary>True unless the target is a vehicle on road surface class 2..4</summary>
    private static bool OutsideRoadClass(Entity? t) => t?.Vehicle is not { } v || v.Surface is < 2 or > 4;

    /// <summary>sim-twin: the preconditions' same_rdw_pce half -- a helicopter holds no road piece</summary>
    private bool SharesRoad(Entity e, Entity? t)
    {
        // sim-lock: Ptable.SameRoad
        if (e.IsHeli || OutsideRoadClass(t)) return false;
        return ResolveBoth(e, t);
    }

    /// <summary>sim-twin: follow_path_failure's same_rdw_pce half</summary>
    private bool SameRoad(Entity e, Entity? t)
        => !e.IsHeli && IsVehicle(t) && ResolveBoth(e, t);

    /// <summary>sim-twin: two vehicles' road resolves agreeing on one shared road</summary>
    private bool ResolveBoth(Entity e, Entity? t)
    {
        var roads = Roads;
        if (roads is null) return false;
        var p = Pos(e);
        roads.Resolve(p, e.Road);
        roads.Resolve(t!.Position, t.Road);
        return e.Road.Seg is { } es && t.Road.Seg is { } ts && es.Road == ts.Road;
    }

    /// <summary>sim-twin: within 80 and hurt by the aggression's measure</summary>
    private static bool CloseAndHurt(Entity e, Entity? a) => Dist(e, a!) < 80 && e.Health < 17f * e.Aggression + 30;

    /// <summary>sim-twin: dirt_battle's first row -- off-road class, or no shared road</summary>
    private bool OffRoadAllowed(Entity e, Entity? a) => OutsideRoadClass(a) || !SharesRoad(e, a);

    /// <summary>sim-twin: road war ends when the target left the road class, or the road runs on</summary>
    private bool TermRoadWar(Entity e, Entity? t)
    {
        // sim-lock: Ptable.TermRoadWar
        if (e.Road.Seg is not { } ownSeg || t is null || t.Road.Seg is not { } targetSeg || ownSeg.Road != targetSeg.Road)
            return false;   // either side unresolved, or they left one road
        if (OutsideRoadClass(t)) return true;
        var p = ownSeg;
        int i = e.Road.Idx;
        // The road war ends while road still lies ahead in the car's direction. With the cars on
        // different roads, or either one unresolved, it never ends here.
        return RoadNetwork.NextPoint(ref p, e.Road.Dir, ref i);
    }

    /// <summary>sim-twin: dirt_brave's close branch -- within 35 of a static target's radius</summary>
    private static bool TermDirtWar(Entity e, Entity? t)
        => t is not null && !IsVehicle(t) && Dist(e, t) < (t.Static?.Radius ?? 0) + 35;

    /// <summary>sim-twin: do_road_flee's end -- road ahead and more than 160 away</summary>
    private bool TermFlee(Entity e, Entity? t)
    {
        if (e.Road.Seg is not { } p) return false;
        int i = e.Road.Idx;
        return RoadNetwork.NextPoint(ref p, e.Road.Dir, ref i) && Dist(e, t!) > 160f;
    }

    /// <summary>sim-twin: tactic_rockford.termRock -- deadline or u-turn'd heading</summary>
    private bool TermRock(Entity e, Entity? a)
        => Now > e.TacticDeadline || Vector3.Dot(e.Rot.Forward, e.SavedForward) < -0.85f;

    // ---- do_skid ----
    // sim-twin: do_skid's enter -- full steer lock to the current side with the handbrake thrown for
    // one tick, the escape timer half a second out.
    private void SkidEnter(Entity e, Entity? a)
    {
        var v = e.Vehicle!;
        v.Steer = v.Steer >= 0 ? 1 : -1;
        v.Handbrake = 1;
        e.EscapeTimer = Now + 0.5f;
        e.TacticStage = 1;
    }

    private void SkidTick(Entity e, Entity? a)
    {
        // The handbrake set on enter survives exactly one tick: stage 1 is cleared first, and the
        // next tick releases it.
        if (e.TacticStage == 0) e.Vehicle!.Handbrake = 0;
        else e.TacticStage = 0;
        FullThrottle(e);
    }

    /// <summary>sim-twin: dirt_circle's tick -- the heading advanced one unit a frame, at fixed speed</summary>
    private void CircleTick(Entity e, Entity? a)
    {
        Throttle(e, 10f);
        // The target heading is always 1 rad past the current one, so the steer stays pinned to
        // one side.
        Steer(e, Hdg(e) + 1);
    }

    // ---- do_dirt_standoff ----
    // sim-twin: stage 0 approaches and stops when lined up; once the target is inside 70, stage 1 turns
    // away from it at full throttle.
    private void StandoffTick(Entity e, Entity? t)
    {
        float h = Hdg(e), d = Dist(e, t!);
        // sim-lock: Ptable.Standoff
        if (e.TacticStage == 0 || d >= 70)
        {
            e.TacticStage = 0;
            float tgt = Brg(e, t!);
            Steer(e, tgt);
            if (MathF.Abs(Delta(h, tgt)) < 0.1f) Brake(e);
            else Throttle(e, Cruise(e));
            return;
        }
        float r = Brg(e, t!) + 3.14f;
        // Turns the bearing roughly half a circle to face away; 3.14 and 6.24 stand in for pi and
        // 2pi.
        if (r > 3.14f) r = 6.24f - r;
        Steer(e, r);
        FullThrottle(e);
    }

    /// <summary>sim-twin: tactic_on_deck.termOndk -- true while fewer than the target's maximum
    /// attackers are committed to it</summary>
    private bool SlotAvailable(Entity e, Entity? t)
    {
        if (!IsVehicle(t)) return true;
        // sim-lock: Ptable.SlotAvailable
        int held = 0;
        foreach (var o in host.Entities)
        {
            if (o.Vehicle is null || ReferenceEquals(o, t) || ReferenceEquals(o, e) || o.Dead) continue;
            // Dead cars, the target and this car are not counted. The slot is full as soon as
            // MaxAttackers others are committed.
            if (ReferenceEquals(o.AttackCommit, t) && ++held >= t!.MaxAttackers) return false;
        }
        return true;
    }

    /// <summary>sim-twin: road_ram.trans0 -- a human target whose attacker slots are full</summary>
    private bool OnDeckNeeded(Entity e, Entity? t)
    {
        // sim-lock: Ptable.OnDeckNeeded
        return host.IsHumanEntity(t) && !SlotAvailable(e, t);
    }

    /// <summary>sim-twin: car_jamming -- whether a jammer is running: the player's, or any present co-op
    /// seat's (for a human target, only that target's own). Never during a net session.</summary>
    private bool JammerActive(Entity? t = null)
    {
        // sim-lock: Ptable.jammEnt
        if (host.Combat?.NetSession == true) return false;
        var coop = host.Coop;
        if (coop is null)
            return Specials.Jamming(host.Player?.Vehicle, World.Time, false);
        foreach (var s in coop.Seats)
            if (s.Present && Specials.Jamming(s.Car, World.Time, false)
                && (t is null || t == s.Entity || !host.IsHumanEntity(t)))
                return true;
        return false;
    }

    /// <summary>sim-twin: handle_los -- under a jammer, sight is lost 5 s after the last sighting</summary>
    private bool LosLost(Entity e, Entity? t)
    {
        if (!JammerActive(t)) { e.LosSeen = Now; return false; }
        // Under a jammer, a sighting needs both the frame's budget slot and a clear line. Without
        // one, the last sighting ages and sight is lost after 5 s.
        if (LosBudget() && t is not null && LineOfSight(e, t))
            e.LosSeen = Now;
        return Now > e.LosSeen + 5f;
    }

    /// sim-twin: the line's reading. With combat present, Combat.CanSee decides; otherwise the line
    /// 1.5 above both ends is stepped every 5 units against the bare ground.
    private bool LineOfSight(Entity a, Entity b)
    {
        if (host.Combat is { } combat && a.Vehicle is { } va && ((object?)b.Vehicle ?? b.Static) is { } vb)
            return combat.CanSee(va, vb);
        var p = Pos(a) + new Vector3(0f, 1.5f, 0f);
        var q = AimPointOf(b) + new Vector3(0f, 1.5f, 0f);
        // At least 2 steps, one per 5 units: 23 apart gives 4 steps and 3 inner samples. The ends
        // themselves are not tested.
        int steps = System.Math.Max(2, (int)(Vector3.Distance(p, q) / 5f));
        for (int i = 1; i < steps; i++)
        {
            var c = Vector3.Lerp(p, q, i / (float)steps);
            if (c.Y < World.Ground.BareHeight(c.X, c.Z)) return false;
        }
        return true;
    }

    /// <summary>sim-twin: the far-range tests -- a helicopter at 720, a static at 200, a vehicle 30
    /// vertical or 180 spatial</summary>
    private static bool TooFar(Entity e, Entity? t)
    {
        if (t is null) return false;
        if (e.IsHeli) return Dist(e, t) > 720f;
        if (!IsVehicle(t))
        {
            // sim-lock: Ptable.TooFarStatic
            return Dist(e, t) > 200f;
        }
        // A vertical gap above 30 counts as too far before the spatial test.
        if (MathF.Abs(t.Position.Y - Pos(e).Y) > 30f) return true;
        return Spatial(e, t) > 180f;
    }

    /// <summary>In a forward gear but rolling backward.</summary>
    private static bool SlidingBackward(Entity e, Entity? a)
    {
        var v = e.Vehicle!;
        // A 0.05 margin keeps a car at rest from reading as sliding.
        return v.Gear > 0f && Vector3.Dot(v.Rot.Forward, v.Vel) + 0.05f < 0f;
    }

    /// <summary>Traction has stayed near zero for four ticks with the pedal down: boxed in when the
    /// way ahead is blocked, or after the stall limit.</summary>
    private bool BoxedIn(Entity e, Entity? a)
    {
        var v = e.Vehicle!;
        // One ring slot per FSM tick, taken modulo 4. The extra +4 and second modulo keep the
        // index in 0..3 when the tick count is negative.
        e.ClearanceRing[(host.FsmTick % 4 + 4) % 4] = Traction(v, 1f);
        if (!e.ClearanceRing.All(c => c < 0.1f) || v.Throttle <= 0f)
        {
            e.StallTime = 0f;
            return false;
        }
        if (BlockedInGear(e)) return true;
        e.StallTime += Dt;
        // StallTime accumulates only while all four ring samples stay below 0.1 and the pedal is
        // down. Any break resets it to 0.
        return e.StallTime >= StallLimit;
    }

    /// <summary>sim-twin: the stop-sliding-backward steer release</summary>
    private void StopSlidingEnter(Entity e, Entity? a)
    {
        var v = e.Vehicle!;
        float L = SteerLimit(e);
        v.Handbrake = 0;
        // The steer snaps to full lock opposite to its current side; the tick then holds that
        // side.
        v.Steer = v.Steer >= 0 ? -L : L;
    }

    private void StopSlidingTick(Entity e, Entity? a)
    {
        var v = e.Vehicle!;
        Brake(e);
        float L = SteerLimit(e);
        v.Steer = v.Steer <= 0 ? -L : L;
    }

    // ---- avoid clsn ----

    /// sim-twin: do_avoid_clsn's trigger. On the terrain pass the static scan is skipped on bridge
    /// decks and on road surfaces (on class 6 only while the leg runs along the heading).
    /// sim-lock: Ptable.AvoidTrigger
    private bool AvoidTrigger(Entity e, Entity? target, AvoidKind which)
    {
        if (!e.Avoid) return false;
        var v = e.Vehicle!;
        bool skip = false, vehOnly = true;
        if (which == AvoidKind.Terrain)
        {
            vehOnly = false;
            if (Now >= e.PlanStamp + 1)
            {
                int n = e.WaypointIndex;
                // On a bridge deck, or on surface classes 2, 3, 4 or 7, the static scan is
                // skipped. On class 6 it is skipped only while the car's heading is within 1 rad
                // of the current leg. None of this applies within 1 s of a plan stamp.
                if (n < e.WaypointBridge.Count && e.WaypointBridge[n])
                    skip = true;
                else
                    skip = v.Surface switch
                    {
                        2 or 3 or 4 or 7 => true,
                        6 => n >= 1 && n < e.Waypoints.Count && MathF.Abs(Delta(Hdg(e),
                             Heading(e.Waypoints[n] - e.Waypoints[n - 1]))) < 1f,
                        _ => false,
                    };
            }
        }
        bool result = Candidate(e, v.Steer, v.Throttle, out var obstacle, out float outSteer,
            out e.EscapeTimer, skip, vehOnly, out e.ImpactTime);
        e.Obstacle = obstacle;
        if (which == AvoidKind.KeepSteer)
        {
            e.AvoidSteer = outSteer;
            // On the ramming pass, a hit on the target itself is not an obstacle.
            if (ReferenceEquals(obstacle, target)) result = false;
        }
        // About one hit in four on a vehicle sounds the horn.
        if (which == AvoidKind.Terrain && result && IsVehicle(obstacle) && Rand() % 4 == 0)
            Horn(e);
        return result;
    }

    internal void Horn(Entity e)
    {
        // sim-lock: Ptable.Horn
        var v = e.Vehicle;
        if (v is null) return;
        // A looping horn sets the siren flag; otherwise one honk is queued for the step.
        if (v.HornLoops) e.Siren = true;
        else World.Step.Honks.Add(v);
    }

    private bool AvoidToBackAway(Entity e, Entity? a)
        => !e.IsHeli && (SlidingBackward(e, a) || BlockedInGear(e));

    /// <summary>sim-twin: blocked_ahead's short probe -- 2, 4.5 and 7 ahead along the travel direction,
    /// blocked on impassable ground (in a forward gear) or a height step outside -3..3.4</summary>
    private bool ProbeShort(Entity e)
    {
        // sim-lock: Ptable.ProbeShort
        var v = e.Vehicle!;
        var p = Pos(e);
        var IG = World.Ground;
        var travel = Travel(v.Rot.Forward, v.Gear);
        float ref0 = IG.BareHeight(p.X, p.Z);
        foreach (float step in new[] { 2f, 4.5f, 7f })
        {
            var q = p + travel * step;
            if (v.Gear > 0 && IG.Impassable(q.X, q.Z)) return true;
            float g1 = IG.BareHeight(q.X, q.Z);
            if (g1 - ref0 < -3f || g1 - ref0 > 3.4f) return true;
            ref0 = g1;
        }
        return false;
    }

    // sim-twin: blocked_ahead -- the short probe, then a 7 m sweep against every vehicle's box, then
    // three parallel rays against the solid statics within reach.
    // sim-lock: Ptable.wallProbe
    private bool BlockedInGear(Entity e)
    {
        if (ProbeShort(e)) return true;
        var v = e.Vehicle!;
        var p = Pos(e);
        var step = v.Rot.Forward * (7 * v.Gear);

        foreach (var o in host.Entities)
        {
            if (ReferenceEquals(o, e)) continue;
            if (o.Vehicle is not { } o2 || o.Removed) continue;
            if (OriginSweepHitsBox(p, step, o.Position, o2)) return true;
        }

        var travel = Travel(v.Rot.Forward, v.Gear);
        var side = new Vector3(travel.Z, 0, -travel.X);
        // The ray reaches 7 beyond the car's longer end, front or rear.
        float len = 7f + MathF.Max(v.BoxZ[3], -v.BoxZ[0]);
        if (World.Ground is IHasStatics ising)
            foreach (var so in ising.World.Objects)
            {
                if (!so.Solid || (so.Polys.Count + so.Boxes.Count) == 0) continue;
                if (Vector3.DistanceSquared(so.Centre, p) > (so.Radius + len) * (so.Radius + len))
                    continue;
                foreach (float side2 in new[] { -1f, 0f, 1f })
                {
                    var from = p + side * side2 + new Vector3(0, 1, 0);
                    if (WallHit(so, from, travel * len) is not null) return true;
                }
            }
        return false;
    }

    /// sim-twin: blocked_ahead's ray against a static's polys and boxes -- the nearest hit on a face
    /// that is not walkable (normal Y at most 0.4), or none
    private static float? WallHit(StaticObject so, Vector3 p, Vector3 v)
    {
        float best = float.MaxValue;
        var (dist, pg) = StaticWorld.RayMesh(so.Polys, p, v, 1f);
        if (pg is not null && pg.N.Y <= 0.4f) best = dist;
        if (StaticWorld.RayBoxes(so.Boxes, p, v, 1f) is { } hit && hit.Item2.Y <= 0.4f && hit.Item1 < best)
            best = hit.Item1;
        return best == float.MaxValue ? null : best;
    }

    /// sim-twin: the ray-vs-box primitive -- a swept point against a vehicle's oriented box
    public static bool OriginSweepHitsBox(Vector3 p, Vector3 sweep, Vector3 origin, Vehicle o)
    {
        var pl = o.Rot.ToLocal(p - origin);
        var d = o.Rot.ToLocal(sweep);
        float t0 = float.NegativeInfinity, t1 = 1f;
        // A slab test against the box in the other car's frame. A hit needs entry within the sweep
        // (t at most 1) and not behind the start (t0 at least 0), so a start inside the box does
        // not count.
        return Slab(pl.X, d.X, o.BoxX[0], o.BoxX[3], ref t0, ref t1)
               && Slab(pl.Y, d.Y, o.BoxY[1], o.BoxY[3], ref t0, ref t1)
               && Slab(pl.Z, d.Z, o.BoxZ[0], o.BoxZ[3], ref t0, ref t1)
               && t0 >= 0f;
    }

    private static bool Slab(float x, float dx, float min, float max, ref float t0, ref float t1)
    {
        // A ray parallel to a slab hits only if it already lies between the faces.
        if (MathF.Abs(dx) < 1e-6f) return x >= min && x <= max;
        float a = (min - x) / dx, b = (max - x) / dx;
        if (a > b) (a, b) = (b, a);
        if (b < 0f) return false;
        t0 = MathF.Max(t0, a);
        t1 = MathF.Min(t1, b);
        return t0 <= t1;
    }

    /// <summary>
    /// The escape timer was set to enter time + 4, so EscapeTimer - 4 + BackStuckTime means 1.5 s
    /// since the back-off began. If the car has not got BackStuckDistance away from the start by
    /// then, it moves to just do it.
    /// </summary>
    private bool BackAwayToJustDoIt(Entity e, Entity? a)
    {
        // sim-lock: Ptable.BackAwayToJustDoIt
        if (Now >= e.EscapeTimer - 4f + BackStuckTime && e.BackFarthest < BackStuckDistance) return true;
        if (!ProbeShort(e)) return false;
        var pos = Pos(e);
        var heading = e.Rot.Forward;
        var ig = World.Ground.BareHeight(pos.X, pos.Z);
        return World.Ground.BareHeight(pos.X + 5 * heading.X, pos.Z + 5 * heading.Z) - ig < 0.1f;
    }

    private static Vector3 Travel(Vector3 forward, float gear)
    {
        // sim-lock: Ptable.Travel
        var dir = new Vector3(forward.X * gear, 0f, forward.Z * gear);
        float l = dir.Length();
        // With a zero gear or a vertical forward, it falls back to +Z so the probes still have a
        // direction.
        return l > 0.000001f ? dir / l : Vector3.UnitZ;
    }

    /// sim-twin: square_centre_size -- a square around the car and the point 50 ahead in the travel
    /// direction, padded by 3
    private static (float minX, float minZ, float maxX, float maxZ) LookBox(Entity e)
    {
        var pos = Pos(e);
        var end = pos + Travel(e.Rot.Forward, e.Vehicle?.Gear ?? 1f) * 50f;
        return (MathF.Min(pos.X, end.X) - 3, MathF.Min(pos.Z, end.Z) - 3,
                MathF.Max(pos.X, end.X) + 3, MathF.Max(pos.Z, end.Z) + 3);
    }

    private static bool Overlap((float minX, float minZ, float maxX, float maxZ) a,
                                (float minX, float minZ, float maxX, float maxZ) b)
        => a.minX <= b.maxX && b.minX <= a.maxX && a.minZ <= b.maxZ && b.minZ <= a.maxZ;

    /// <summary>sim-twin: do_avoid_clsn's body -- predicts the car one frame on, then scans in order:
    /// the ground ahead for steps and impassable cells, the other vehicles in the look box (their
    /// boxes at the closest-approach time, clamped to 0..3), the solid statics in the look box, and
    /// last, by chance, incoming rounds.</summary>
    private bool Candidate(Entity e, float steer, float throttle, out Entity? obstacle,
        out float outSteer, out float outVal, bool skipStatic, bool vehOnly,
        out float tImpact)
    {
        var v = e.Vehicle!;
        obstacle = null;
        outSteer = 0f;
        outVal = 0.5f;
        tImpact = float.MaxValue;

        var (pos, vel, rot) = World.Step.Predict(v, Dt, World.IsFar(v),
            World.IsHuman(v), steer, throttle);
        var travel = Travel(rot.Forward, v.Gear);
        var perp = new Vector3(travel.Z, 0, -travel.X);
        float speed = vel.Length();
        var IG = World.Ground;

        if (!skipStatic)
        {
            // sim-lock: Ptable.wallRay
            float max = MathF.Max(20f, BackStuckTime * speed), prev1 = IG.BareHeight(pos.X - perp.X * 2.5f, pos.Z - perp.Z * 2.5f), prev0 = IG.BareHeight(pos.X + perp.X * 2.5f, pos.Z + perp.Z * 2.5f), g8 = v.Gear < 0f ? -2.5f : 2.5f;
            for (float d = 2.5f; d <= max; d += 2.5f)
            {
                var q = pos + travel * d;
                float cur1 = IG.BareHeight(q.X - perp.X * 2.5f, q.Z - perp.Z * 2.5f), cur0 = IG.BareHeight(q.X + perp.X * 2.5f, q.Z + perp.Z * 2.5f), dh = cur1 - prev1;
                // It tests both side tracks 2.5 off the centre line: a drop below -1, a rise above
                // 1.5, or a cross-slope over 1.5 counts as a hit. The impassable test uses the
                // track on the side given by the gear sign.
                if (IG.Impassable(q.X - perp.X * g8, q.Z - perp.Z * g8) || dh < -1f || dh > BackStuckTime
                    || cur0 - prev0 < -1f || cur0 - prev0 > BackStuckTime
                    || MathF.Abs(cur1 - cur0) > BackStuckTime)
                {
                    tImpact = speed < 0.0001f ? float.MaxValue : d / speed;
                    outVal = MathF.Min(d, 0.5f);
                    return true;
                }
                prev1 = cur1;
                prev0 = cur0;
            }
        }

        var box = LookBox(e);
        foreach (var o in host.Entities)
        {
            if (ReferenceEquals(o, e)) continue;
            if (o.Vehicle is not { } vv || o.Removed || vv.Wreck) continue;
            if (!Overlap(box, LookBox(o))) continue;

            // sim-lock: Ptable.candidate
            var rel = o.Position - pos;
            // sim-lock: Ptable.BoundSpan
            if (rel.X * rel.X + rel.Z * rel.Z > 10000f) continue;
            if (skipStatic && vv.Emplacement is not null) continue;
            // the front cone: a vehicle behind or well to the side of the motion is not considered
            if (!vehOnly && (Vector3.Dot(rel, vel) is var f && (f < 0
                || f * f < 0.25f * rel.LengthSquared() * vel.LengthSquared())))
                continue;

            var tv = vv.Vel - vel;
            float vrLen2 = tv.LengthSquared();
            // tImpact takes the raw closest-approach time of each vehicle tested, so after the
            // loop it holds the last one examined. The clamped copy limits the prediction to 0..3
            // s.
            float time = vrLen2 < 0.01f ? 1e7f : -Vector3.Dot(rel, tv) / vrLen2;
            tImpact = time;
            time = System.Math.Clamp(time, 0f, 3f);

            var po = pos + vel * time;
            var pt = o.Position + vv.Vel * time;

            // the other box's points against a 2.5 by 1.3 window around this car
            // sim-lock: Ptable.paintRect
            foreach (var vert in Hull(vv))
            {
                var d2 = pt + vv.Rot.ToWorld(vert) - po;
                // Corners, edge midpoints and two centre-line points of the other box are checked
                // against a window of 2.5 along and 1.3 across this car's predicted spot.
                float dot = Vector3.Dot(d2, perp);
                if (MathF.Abs(Vector3.Dot(d2, travel)) < 2.5f && MathF.Abs(dot) < 1.3f)
                {
                    outSteer = 1f;
                    // A moving obstacle (5 or faster) gets a fixed 0.3; a slow one gets its
                    // approach time, capped at 0.5.
                    outVal = vv.Speed >= 5f ? 0.3f : MathF.Min(time, 0.5f);
                    obstacle = o;
                    return true;
                }
            }
        }

        if (!skipStatic && IG is IHasStatics statics)
        {
            var ray = travel * 50f;
            foreach (var so in statics.World.Objects)
            {
                if (!so.Solid || so.Type == 4u || so.Polys.Count + so.Boxes.Count == 0) continue;
                if (so.Centre.X + so.Radius < box.minX || so.Centre.X - so.Radius > box.maxX
                    || so.Centre.Z + so.Radius < box.minZ || so.Centre.Z - so.Radius > box.maxZ)
                    continue;
                foreach (float side in new[] { -1f, 0f, 1f })
                {
                    var from = pos + perp * side + new Vector3(0, 1, 0);
                    if (WallHit(so, from, ray) is { } hit)
                    {
                        outSteer = 1f;
                        outVal = 1.25f;
                        // The hit fraction of the 50-unit ray is scaled back to distance, then
                        // divided by speed to give a time.
                        tImpact = speed < 0.0001f ? float.MaxValue : hit * 50f / speed;
                        return true;
                    }
                }
            }
        }

        // Incoming rounds are checked only by chance. The roll must beat 850 + 150 * (1 - skill)
        // out of 1000: about 15% per call at skill 1, and never at skill 0.
        if (Rand() % 1000 > 850f + 150f * (1f - e.Ai.Skill)
            && IncomingRound(e, ref tImpact, out float ro))
        {
            outSteer = 1f;
            outVal = ro + 0.5f;
            return true;
        }

        // The outputs are reset here so a clear scan never leaks values left by a vehicle that was
        // tested but missed.
        outSteer = 0f;
        outVal = 0.5f;
        return false;
    }

    /// <summary>sim-twin: do_avoid_clsn's incoming-round scan -- the first dodged round within a 200
    /// square that passes within 5 of the car inside 3 s</summary>
    private bool IncomingRound(Entity e, ref float tImpact, out float time)
    {
        time = 0f;
        if (host.Combat is not { } combat || e.Vehicle is not { } vv) return false;
        var epos = e.Position;
        var vel = vv.Vel;
        float ss = vel.LengthSquared();
        foreach (var round in combat.Rounds)
        {
            if (!DodgedKinds.Contains(round.Kind)) continue;
            // A round counts when it lies in a 200 square around the car and the car's motion
            // brings its position within 5 of the round inside 0.001..3 s. The first such round in
            // list order wins.
            var rel = epos - round.Pos;
            if (MathF.Abs(rel.X) > 200 || MathF.Abs(rel.Z) > 200)
                continue;
            // sim-lock: Ptable.ttc
            float ttc = ss < 0.01f ? 1e7f : -Vector3.Dot(vel, rel) / ss;
            tImpact = ttc;
            if (ttc is < 0.001f or > 3f) continue;
            if ((rel + vel * ttc).Length() < 5f)
            {
                time = ttc;
                return true;
            }
        }
        return false;
    }

    /// <summary>The points of a vehicle's box the avoidance scan tests: corners, edge midpoints and
    /// two points along the centre line, at mid height.</summary>
    private static IEnumerable<Vector3> Hull(Vehicle v)
    {
        float cy = (v.BoxY[1] + v.BoxY[3]) / 2, x0 = v.BoxX[0], x3 = v.BoxX[3],
            z0 = v.BoxZ[0], z3 = v.BoxZ[3], mx = (x0 + x3) / 2, mz = (z0 + z3) / 2;

        foreach (var c in new[]
        {
            new Vector3(x0, cy, z0), new Vector3(x3, cy, z0),
            new Vector3(x3, cy, z3), new Vector3(x0, cy, z3),
            new Vector3(mx, cy, z0), new Vector3(mx, cy, z3),
            new Vector3(x0, cy, mz), new Vector3(x3, cy, mz),
            new Vector3(mx, cy, (z0 + mz) / 2), new Vector3(mx, cy, (mz + z3) / 2),
        }) yield return c;
    }

    /// <summary>sim-twin: do_input_analysis -- searches steer and throttle for a combination the
    /// avoidance scan reads as clear, and leaves the car on the first one found (or the fallback).</summary>
    private float InputSearch(Entity e, Entity? obstacle)
    {
        var v = e.Vehicle!;
        float cap = SteerLimit(e), steer = v.Steer, speed = v.Speed, cruise = Cruise(e);
        // The side to try first flips once the escape timer has run out, so a second search tries
        // the other way.
        bool forwards = Now >= e.EscapeTimer ? steer < 0 : steer > 0;
        float goal = steer, thr = v.Throttle;

        bool blocked(float s, float t, out float val)
            => Candidate(e, s, t, out _, out _, out val, false, true, out _);

        // With the wheel almost straight, steer is searched before throttle: plus then minus at
        // 0.25, 0.5 and so on, up to the steer limit. The first clear pair is applied. Otherwise
        // it takes the pair with the highest scan value seen, or 0.5 when none was tested.
        if (MathF.Abs(steer) < 0.05f)
        {
            // dead-centre branch: the throttle lead first, then steer out from zero in 0.25 rad
            // steps until something reads clear
            Throttle(e, 0.1f * cruise + 0.9f * speed);
            thr = v.Throttle;
            float best = float.MinValue;
            for (float m = 0.25f; m <= cap + 1e-4f; m += 0.25f)
                foreach (float s in new[] { MathF.Min(m, cap), -MathF.Min(m, cap) })
                {
                    if (!blocked(s, thr, out float val))
                    {
                        v.Steer = s;
                        v.Throttle = thr;
                        return val;
                    }
                    if (val >= best) { best = val; goal = s; }
                }
            v.Steer = goal;
            v.Throttle = thr;
            return best == float.MinValue ? 0.5f : best;
        }

        var oc = obstacle?.Vehicle;
        bool sameFacing = oc is not null
            ? Vector3.Dot(oc.Rot.Forward, v.Rot.Forward) > 0.7f
            : speed > 15f;

        // one throttle lead toward cruise when the obstacle is stopped or facing the same way,
        // otherwise a 0.2 ladder up to the ceiling and down to the traction floor
        var thrs = new List<float>();
        // A non-short-circuit OR; both sides are cheap and side-effect free.
        if (Motion(obstacle).Speed <= 2f | sameFacing)
        {
            Throttle(e, speed <= cruise
                ? 0.9f * cruise + 0.1f * speed
                : 0.1f * cruise + 0.9f * speed);
            thrs.Add(v.Throttle);
        }
        else
        {
            // The throttle ladder runs 0, 0.2 ... up to the ceiling, then -0.2 ... down to the
            // reverse traction limit. Forwards uses a ceiling of 1, and otherwise the traction
            // limit.
            float hi = forwards ? 1f : Traction(v, 1f);
            for (float th = 0f; th <= hi + 1e-4f; th += 0.2f) thrs.Add(th);
            float lo = Traction(v, -1f);
            for (float th = -0.2f; th >= lo - 1e-4f; th -= 0.2f) thrs.Add(th);
        }

        float last = 0.5f;
        bool haveLast = false;
        foreach (float th in thrs)
        {
            if (!blocked(steer, th, out float val))
            {
                v.Steer = steer;
                v.Throttle = th;
                return val;
            }
            // The first blocked throttle is kept as the throttle for the steer sweep below.
            if (!haveLast) { haveLast = true; thr = th; last = val; }
        }

        // steer outward from the current angle at the first throttle tried, the forwards side first
        var up = new List<float>();
        var down = new List<float>();
        for (float s = steer + 0.25f; s <= cap + 1e-4f; s += 0.25f) up.Add(MathF.Min(s, cap));
        for (float s = steer - 0.25f; s >= -cap - 1e-4f; s -= 0.25f) down.Add(MathF.Max(s, -cap));
        foreach (float s in forwards ? up.Concat(down) : down.Concat(up))
        {
            if (!blocked(s, thr, out float val))
            {
                v.Steer = s;
                v.Throttle = thr;
                return val;
            }
            last = val;
        }

        v.Steer = forwards ? cap : -cap;
        v.Throttle = thr;
        return last;
    }

    /// <summary>sim-twin: do_avoid_clsn_init</summary>
    private void AvoidEnter(Entity e, Entity? a)
    {
        var v = e.Vehicle!;
        v.Handbrake = 0;
        v.DriveState = 3;
        v.Gear = 1;
        e.AttackCommit = null;
        AvoidPlan(e, true);
        e.AvoidSpeed = v.Speed;
        e.AvoidStart = Now;
    }

    /// <summary>sim-twin: do_avoid_clsn's tick -- re-plans while the scan still reads a hit</summary>
    private void AvoidTick(Entity e, Entity? t)
    {
        var v = e.Vehicle!;
        // The skip lets inputs planned on enter or after a hard steer stand for one tick.
        if (e.AvoidSkip)
        {
            e.AvoidSkip = false;
            return;
        }
        bool hit = Candidate(e, v.Steer, v.Throttle, out var obstacle, out _, out _, false, true, out e.ImpactTime);
        e.Obstacle = obstacle;
        if (!hit)
        {
            v.Steer = 0f;
            Throttle(e, e.OrderSpeed);
            return;
        }
        AvoidPlan(e, false);
    }

    /// <summary>A distant impact gets an input search; a close one a hard steer away, with the
    /// throttle picked by the obstacle vehicle's speed and bearing.</summary>
    private void AvoidPlan(Entity e, bool enter)
    {
        var v = e.Vehicle!;
        // An impact 1 s or more away gets a search for clear inputs; a closer one gets a hard
        // steer away. On enter, the next tick is skipped so the planned inputs act for one frame
        // before being scanned again.
        if (e.ImpactTime >= 1f)
        {
            float val = InputSearch(e, e.Obstacle);
            // Lower skill gives a longer escape: skill 0 adds 2 s and skill 1 adds none, plus the
            // search's scan value.
            e.EscapeTimer = Now + 2f * (1f - e.Ai.Skill) + val;
            if (enter)
            {
                e.AvoidSkip = true;
                return;
            }
            e.AvoidSkip = false;
            Throttle(e, Cruise(e));
            return;
        }

        float L = SteerLimit(e);
        // 0.9999 of the limit keeps the wheel just inside the clamp.
        v.Steer = v.Steer >= 0f ? -0.9999f * L : 0.9999f * L;
        if (e.Obstacle is { Vehicle: not null } o)
        {
            if (v.Speed < 10f)
                FullThrottle(e);
            else if (v.Speed <= 35f)
            {
                // Sectors 7, 0 and 1 are the obstacle roughly ahead (the forward 135 degrees).
                // There a cruise throttle is set before the full-throttle ramp, so the ramp starts
                // from that value.
                int oct = Octant(Hdg(e), Brg(e, o));
                if (oct <= 1 || oct == 7)
                    Throttle(e, Cruise(e));
                FullThrottle(e);
            }
            else
                Throttle(e, Cruise(e));
        }
        e.EscapeTimer = Now + 2f * (1f - e.Ai.Skill) + 0.5f;
        e.AvoidSkip = true;
    }

    private void AvoidMatch(Entity e, Entity? a)
    {
        // Avoidance running more than 3 s counts as the end of the path.
        if (Now > e.AvoidStart + 3f)
            e.ReachedEnd = true;
    }

    /// <summary>sim-twin: do_clsn_avoid_back -- the wheel goes hard the other way at 95 per cent, the car
    /// brakes or creeps, the gear flips, and the timer is set two seconds out</summary>
    private void BackOff(Entity e)
    {
        var v = e.Vehicle!;
        float L = SteerLimit(e);
        // The hard steer flips direction with the gear sign, so the car turns away whether it is
        // moving forward or backing.
        v.Steer = 0.95f * L * (v.Gear >= 0 ? (v.Steer >= 0 ? -1 : 1) : (v.Steer >= 0 ? 1 : -1));
        if (v.Speed <= 5f) Throttle(e, Cruise(e));
        else Brake(e);
        FlipGear(v);
        e.EscapeTimer = Now + 2f;
        e.BackHeading = Hdg(e);
    }

    private bool TermBackAway(Entity e, Entity? a)
    {
        // sim-lock: Ptable.BackAwayTerm
        return MathF.Abs(e.BackHeight - GroundUnder(e)) > 3f
            || (MathF.Abs(Delta(Hdg(e), e.BackHeading)) >= BackStuckTime && e.Vehicle!.Speed < 1f);
    }

    private void BackAwayMatch(Entity e, Entity? a)
    {
        // sim-lock: Ptable.BackAwayMatch
        Array.Fill(e.ClearanceRing, 1f);
        e.StallTime = 0f;
        Brake(e);
        FlipGear(e.Vehicle!);
    }

    /// <summary>sim-twin: do_clsn_avoid_back_init -- records where the back-off starts, backs off,
    /// and sets the timer four seconds out</summary>
    private void BackAwayEnter(Entity e, Entity? a)
    {
        var v = e.Vehicle!;
        v.Handbrake = 0;
        e.BackSteer = v.Steer;
        e.BackHeight = GroundUnder(e);
        e.BackStart = Pos(e);
        e.BackFarthest = 0f;
        BackOff(e);
        e.EscapeTimer = Now + 4f;
        // Set again after BackOff so that both timer and heading begin from this enter. The 4 s
        // timer replaces the 2 s set inside BackOff.
        e.BackHeading = Hdg(e);
    }

    private void BackAwayTick(Entity e, Entity? a)
    {
        var v = e.Vehicle!;
        var pos = Pos(e);
        // sim-lock: Ptable.BackAwayTick
        {
            float t = new Vector2(pos.X - e.BackStart.X, pos.Z - e.BackStart.Z).Length();
            if (t > e.BackFarthest) e.BackFarthest = t;
        }
        float t1 = Vector3.Dot(v.Rot.Forward, v.Vel);
        // A turn of BackStuckTime radians or more only brakes; the termination test uses the same
        // limit.
        if (MathF.Abs(Delta(Hdg(e), e.BackHeading)) >= BackStuckTime)
        {
            Brake(e);
            return;
        }
        if (t1 > 0.1f)
        {
            Brake(e);
            v.Steer = 0f;
        }
        else if (t1 > -8f)
        {
            FloorIt(e);
            v.Steer = 0f;
        }
        else
        {
            // Backing faster than 8 steers 0.95 of the limit, opposite to the steer held when the
            // back-off began.
            v.Steer = 0.95f * MathF.Abs(SteerLimit(e)) * (e.BackSteer <= 0f ? 1f : -1f);
            Throttle(e, Cruise(e));
        }
    }

    private float GroundUnder(Entity e)
    {
        var p = Pos(e);
        return World.Ground.BareHeight(p.X, p.Z);
    }

    /// <summary>sim-twin: do_just_do_it's enter -- flip the gear, straighten the wheels, and re-arm
    /// the timer</summary>
    private void JustDoItEnter(Entity e, Entity? a)
    {
        var v = e.Vehicle!;
        FlipGear(v);
        v.Steer = 0f;
        e.EscapeTimer = Now + BackStuckTime;
    }

    /// <summary>sim-twin: do_just_do_it's tick -- full throttle out</summary>
    private void JustDoItTick(Entity e, Entity? a) => FloorIt(e);

    // ---- handle too far ----
    // sim-twin: do_too_far's enter -- Path becomes the target's position, OrderSpeed 35, and a
    // fresh path follow starts off it.
    private void TooFarEnter(Entity e, Entity? t)
    {
        var v = e.Vehicle!;
        v.Handbrake = 0;
        // One point, the target's position (or the car's own with no target), becomes the whole
        // path.
        e.SnapshotPath[0] = t?.Position ?? Pos(e);
        e.Path = e.SnapshotPath;
        e.OrderSpeed = 35f;
        e.PlanState = 2;
        StartPath(e);
        v.Gear = 1;
        v.DriveState = 3;
    }

    /// <summary>sim-twin: the too-far search ends once the target is back within 720 (helicopter)
    /// or 180</summary>
    private static bool TermTooFar(Entity e, Entity? t)
        => t is not null && Spatial(e, t) <= (e.IsHeli ? 720f : 180f);

    private RoadNetwork? Roads => host.Roads;

    private void RoadRamEnter(Entity e, Entity? t)
    {
        e.TacticDeadline = host.Now + 5f;
        e.AttackCommit = t;
        e.OrderSpeed = 35f;
    }

    private void RwFleeEnter(Entity e, Entity? t)
    {
        int r = Rand() % 4;
        e.TacticDeadline = IsVehicle(t) ? host.Now + Rand() % 5 + 3f : host.Now + Rand() % 4 + 1f;
        // The car commits to the target with a chance of aggression in 4: aggression 0 never
        // commits, 4 always does.
        e.AttackCommit = r < e.Aggression ? t : null;
        e.OrderSpeed = 35f;
    }

    private void RoadSideEnter(Entity e, Entity? t)
    {
        e.TacticDeadline = host.Now + Rand() % 15 + 25;
        e.AttackCommit = t;
        e.OrderSpeed = 35f;
    }

    private void DirtEnter(Entity e, Entity? t, float deadline)
    {
        e.TacticDeadline = deadline;
        e.AttackCommit = t;
        e.OrderSpeed = 35f;
        Forward(e.Vehicle!);
    }

    private void StandoffEnter(Entity e, Entity? t)
    {
        e.TacticDeadline = host.Now + 7 + Rand() % 10;
        e.TacticStage = 1;
        e.AttackCommit = t;
        e.OrderSpeed = 35f;
        Forward(e.Vehicle!);
    }

    /// sim-twin: road_flee's lane pick -- resolve the road and head for its nearer end
    private void FleeRoad(Entity e)
    {
        var R = e.Road;
        Roads?.Resolve(Pos(e), R);
        R.A960 = 0f;
        if (R.Seg is { } p)
            R.Dir = R.Idx > p.Count / 2 ? -1 : 1;
    }

    private void RoadFleeEnter(Entity e, Entity? t)
    {
        int r = Rand() % 4;
        e.TacticDeadline = IsVehicle(t) ? host.Now + e.Aggression + Rand() % 5 + 6f : host.Now + Rand() % 4 + 1f;
        e.AttackCommit = r < e.Aggression ? t : null;
        e.OrderSpeed = 35f;
        FleeRoad(e);
    }

    // sim-twin: do_reverse_flee -- reversing off along the road
    private void ReverseFleeEnter(Entity e, Entity? t)
    {
        e.TacticDeadline = host.Now + 2 + Rand() % 2;
        e.AttackCommit = t;
        e.OrderSpeed = 35f;
        Reverse(e.Vehicle!);
        FleeRoad(e);
    }

    // ---- tactic_rockford ----

    /// <summary>sim-twin: tactic_rockford's enter</summary>
    private void RockfordEnter(Entity e, Entity? t)
    {
        e.TacticDeadline = host.Now + 7f;
        e.AttackCommit = t;
        e.TacticStage = 0;
        e.SavedForward = e.Rot.Forward;
        Reverse(e.Vehicle!);
    }

    // sim-twin: dirt_rvs.enter -- reverse gear with a 5..8 s deadline
    private void DirtReverseEnter(Entity e, Entity? t)
    {
        e.TacticDeadline = host.Now + 5f + Rand() % 4;
        e.AttackCommit = t;
        e.OrderSpeed = 20f;
        Reverse(e.Vehicle!);
    }

    private void DirtFleeEnter(Entity e, Entity? t)
    {
        int r = Rand() % 4;
        // The flee deadline from a vehicle grows by 0.1 s per point of aggression: 0.3 s at 0, 0.7
        // s at 4.
        e.TacticDeadline = IsVehicle(t) ? host.Now + 0.3f + 0.1f * e.Aggression : host.Now + 0.5f;
        e.AttackCommit = r < e.Aggression ? t : null;
        e.OrderSpeed = 35f;
        Forward(e.Vehicle!);
    }

    private void CircleEnter(Entity e, Entity? a)
    {
        // Circling lasts 30 to 34 s.
        e.TacticDeadline = host.Now + 30f + Rand() % 5;
        e.AttackCommit = null;
        e.OrderSpeed = 35f;
        Forward(e.Vehicle!);
    }

    // ---- The remaining corpus behaviours ----

    /// <summary>sim-twin: tactic_rockford.tick -- reverse straight until 14, snap around with the
    /// handbrake, release once stopped or turned, flip the gear once at rest, then cruise away.</summary>
    private void RockfordTick(Entity e, Entity? a)
    {
        // sim-lock: Ptable.RockfordTick
        var v = e.Vehicle!;
        switch (e.TacticStage)
        {
            case 0:
                if (v.Speed < 14)
                {
                    v.Steer = 0f;
                    FullThrottle(e);
                    break;
                }
                e.TacticStage = 1;
                e.SavedForward = e.Rot.Forward;
                // Snaps around with a random full lock and the handbrake once it is past 14.
                v.Steer = Rand() % 2 == 0 ? -1f : 1f;
                v.Handbrake = 1;
                FullThrottle(e);
                break;
            case 1:
                // The handbrake is released on stopping or after turning more than about 114
                // degrees (dot below -0.4).
                if (v.Speed < 1 || Vector3.Dot(e.Rot.Forward, e.SavedForward) < -0.4f)
                {
                    e.TacticStage = 2;
                    v.Handbrake = 0;
                }
                break;
            case 2:
                if (v.Speed <= 1)
                {
                    e.TacticStage = 3;
                    // At rest the wheel reverses and the gear flips, so the car drives off forward
                    // from the new heading.
                    v.Steer = -v.Steer;
                    FlipGear(v);
                }
                else Brake(e);
                break;
            case 3:
                Throttle(e, Cruise(e));
                break;
            default:
                host.Log("unkown turn state");
                break;
        }
    }

    // ---- Save state ----

    internal static void AuditFields(SaveAudit a)
    {
        // The names listed here must match the fields below, and Save and Load must cover the same
        // set in the same order.
        a.For<Ptable>()
            .Saved(new[] { "_planHolder", "_planDenied", "_planned", "_losCaller", "_losTurn", "_losGranted" })
            .Structural("the behaviour table, bound to its handlers", new[] { "host", "_states" })
            .Derived("the bridge tree, built from the static world when first asked for (the snapshot keeps whether it was)", new[] { "_bridges" });
    }

    internal void Save(SaveWriter w)
    {
        w.Ent(_planHolder);
        w.Bool(_planDenied);
        w.Bool(_planned);
        w.Int(_losCaller);
        w.Int(_losTurn);
        w.Bool(_losGranted);
        w.Bool(_bridges is not null);
    }

    internal void Load(SaveReader r)
    {
        _planHolder = r.Ent();
        _planDenied = r.Bool();
        _planned = r.Bool();
        _losCaller = r.Int();
        _losTurn = r.Int();
        _losGranted = r.Bool();
        // The flag saved only records whether the bridge tree had been built. On load, reading the
        // Bridges getter rebuilds it from the static world rather than reading it from the
        // snapshot.
        _bridges = r.Bool() ? Bridges : null;
    }
}
