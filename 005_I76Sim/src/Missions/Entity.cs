using System.Numerics;
using I76.Sim.Ai;
using I76.Sim.Collision;
using I76.Sim.Damage;
using I76.Sim.Fsm;
using I76.Sim.Math;
using I76.Sim.Save;
using I76.Sim.Vehicles;

namespace I76.Sim.Missions;

/// <summary>One thing in a running mission — a player car, a bot, or scenery.</summary>
/// <remarks>
/// A named class, because the three different places want the same thing to be looked at and kept.
/// The mission's script refers to an entity by the address of its record in the mission, and that
/// record stays put while the mission runs, so a reference to an entity is a reference that stays valid.
/// </remarks>
public sealed class Entity
{
    // --- identity and placement ---

    /// <summary>Team 8.</summary>
    /// <remarks>
    /// The top bit of an entity's flags is its team's own bit, rather than team 8's as it would be
    /// to write a 4-bit team into two adjacent bits the way the other teams are written.
    /// </remarks>
    public const uint Team8 = 2147483648;

    /// <summary>How far a bot's lane reaches unless its game sets it otherwise.</summary>
    public const float DefaultNavReach = 40f;

    /// <summary>The most items a snapshot may give any one list.</summary>
    private const int MaxCount = 1 << 24;

    /// <summary>
    /// Starting values only matter for a fresh entity, because Load overwrites every saved field.
    /// The -10 ticks, the -100 damage time, PlanState 2 and KillerSeat -1 are the state a placement
    /// begins with.
    /// </summary>
    public Entity(string name, byte[] id, uint type, uint objectFlags)
    {
        Name = name;
        Id = id;
        Type = type;
        // Team is read from these flags. The top bit (2147483648) means team 8, and it is checked
        // first. Otherwise the team is bits 16 to 18, so team 3 is 196608. TeamFlags keeps only
        // the low three bits of any other number, so 9 writes team 1's bit and 0 writes no bit.
        ObjectFlags = objectFlags;
        StaticRot = Rows.Identity;
        ShotTick = -10;
        RammedTick = -10;
        AttackedTick = -10;
            Ai = new AiBlock();
            Stack = new List<int>();
            Depth = -1;
            Waypoints = new List<Vector3>();
            PlanState = 2;
            LastDamageTime = -100f;
            SkillA = SkillB = 3;
            Aggression = 4;
            // Avoid defaults to on for every type except 9, the same type IsHeli falls back on
            // when there is no Vehicle. A snapshot can still change it.
            Avoid = Type != 9;       // everything but a heli
            MaxAttackers = 1;
            Road = new RoadPos();
            // The ring always has four slots. Save writes exactly that many floats with no count,
            // so resizing it changes the snapshot layout.
            ClearanceRing = [1, 1, 1, 1];
            // Only element 0 of this array is ever saved or loaded.
            SnapshotPath = new Vector3[1];
            WaypointBridge = new List<bool>();
            Controls = new Queue<(float, float, float, int)>();
            ControlDone = true;
            NavReach = DefaultNavReach;
            KillerSeat = -1;
        }

    /// <summary>Its placement name — "bot.shrike0", "player0", whatever the .fit gave it.</summary>
    public string Name { get; }
    /// <summary>Its 24 bytes of id.</summary>
    public byte[] Id { get; }
    /// <summary>Its object type — 9 a heli.</summary>
    public uint Type { get; }
        /// <summary>Its object flags.</summary>
        public uint ObjectFlags { get; }
        /// <summary>Its team, 1 to 8.</summary>
        public int Team => (ObjectFlags & Team8) == Team8 ? 8 : (int)((ObjectFlags >> 16) & 7);

    /// <summary>An object flags word with a team's bit set.</summary>
    public static uint TeamFlags(int team) => team == 8 ? Team8 : (uint)((team & 7) << 16);

    /// <summary>Whether this one is a helicopter.</summary>
        public bool IsHeli => Vehicle?.ObjectClass == 9u
            || Vehicle == null && Type == 9;

        /// <summary>
        /// The dynamic body it drives with, if it has one — what distinguishes a car from a piece
        /// of scenery.
        /// </summary>
        public Vehicle? Vehicle
        {
            get;
            set;
        }

        /// <summary>Its entry's static-mesh position record — its place for whatever has no drive here.</summary>
        public Vector3 StaticPosition { get; set; }

    /// <summary>That record's orientation.</summary>
    public Rows StaticRot { get; set; }

    /// <summary>Its position — the drive's own where it has one.</summary>
    public Vector3 Position => Vehicle?.Pos.ToVector3() ?? StaticPosition;

    /// <summary>Its orientation — the drive's own where it has one.</summary>
    public Rows Rot => Vehicle?.Rot ?? StaticRot;

    /// <summary>Its static-mesh record, if it has one.</summary>
    public StaticObject? Static
    {
        get;
        set;
    }

    /// <summary>Whether it is gone.</summary>
    /// <remarks>The drive's own flag where it has one, the record's own otherwise, so a thing the damage picture killed is gone without anything here going to see to it.</remarks>
    private bool _dead;

    public bool Dead
    {
        // When a Vehicle is attached, only its Dead flag counts, and the setter's _dead is
        // ignored. Without a Vehicle, either _dead or a destroyed static record makes the entity
        // dead.
        get => Vehicle != null ? (Vehicle.Flags & VehicleFlags.Dead) != 0 : _dead || Static?.Destroyed == true;
        // This only writes _dead. It does not mark a Vehicle dead, so setting it on a car leaves
        // Dead unchanged.
        set => _dead = value;
    }

    /// <summary>Whether this one has been taken out of the picture for good.</summary>
    /// <remarks>
    /// Its slot is never reused — the script, the affinity keys and the bots' orders all hold places
    /// in the entity list, so compacting it would have them still dealing with a car nobody can see.
    /// </remarks>
    public bool Removed { get; set; }

    /// <summary>Its health, where it has one.</summary>
    /// <remarks>
    /// Its heli's, its emplacement's or its drive's, its placement's otherwise — and where it has
    /// none of them it is whole until it is marked dead.
    /// </remarks>
    public float Health => Vehicle?.Heli is { } h ? h.HealthPercent
        : Vehicle?.Emplacement is { } a ? a.HealthPercent
        : Vehicle?.Health is { } v ? v.HealthPercent()
        : Static is { } s ? s.HealthPercent()
        : _dead ? 0 : 100;

    // --- with a bot's behaviour on it ---

    /// <summary>Its brain — its pace and fire multipliers.</summary>
    public AiBlock Ai { get; }

    // --- what has happened to it ---

    public int ShotTick;
    public int RammedTick;
    public int AttackedTick;
    public Entity? LastRammer;
    public Entity? LastShooter;
    public Entity? LastAttacker;
    public bool KilledByPlayer;

    // --- its orders ---

    public AiOrder? Order;
    public Entity? OrderTarget;
    public Entity? FollowRef;
    public IReadOnlyList<Vector3>? Path;
    public float OrderSpeed;
    public float FollowF1;
    public float FollowF2;
    public int FollowFlag;
    public bool Arrived;
    public bool AtFollow;

    // --- its script and its route ---

    public readonly List<int> Stack;
    public int Depth;
    public Entity? LastTarget;
    public IReadOnlyList<Vector3>? NavPath;
    public int NavIndex;
    public readonly List<Vector3> Waypoints;
    public int WaypointIndex;
    public int PlanState;
    public bool ReachedLeg;
    public bool ReachedEnd;
    public float WeaveTimer;
    public bool Weave;
    public float LastDamageTime;
    public int SkillA;
    public int SkillB;
    public int Aggression;
    public bool Avoid;

    // --- its tactics ---

    public int MaxAttackers;
    public float TacticDeadline;
    public Entity? AttackCommit;
    public readonly RoadPos Road;
    public int TacticStage;
    public Vector3 SavedForward;
    public int OnDeckMode;
    public float LosSeen;
    public float EscapeTimer;

    // --- its obstacle avoidance ---

    public bool AvoidSkip;
    public float AvoidSpeed;
    public float BackSteer;
    public float AvoidStart;
    public float ImpactTime;
    public Entity? Obstacle;
    public float AvoidSteer;
    public float BackHeading;
    public float BackHeight;
    public readonly float[] ClearanceRing;
    public float StallTime;
    public Vector3 BackStart;
    public float BackFarthest;

    // --- its path search ---

    public float PlanStamp;
    public Vector3[] SnapshotPath;
    public readonly List<bool> WaypointBridge;
    public PathSearch? Search;

    // --- its scripted controls ---

    public readonly Queue<(float Braccel, float Steer, float Reverse, int Brake)> Controls;
    public bool ControlDone;
    public bool ScriptDriven;

    /// <summary>Set on a bot's entity every frame by its game.</summary>
    public float DetourLimit;
    /// <summary>Set on a bot's entity every frame by its game.</summary>
    public float NavReach;

    /// <summary>Its own route, where one was handed in at placement.</summary>
    public List<Vector3>? OwnPath;

    public bool Lights;
    public bool Siren;
    public Entity? CoopAim;
    public int KillerSeat;
    public Entity? ExtraOf;
    public bool Scaled;

    public override string ToString() => Name;

    /// <summary>
    /// Every member named here must match a real field or property by name, either as Saved or
    /// Structural. A member added to Entity without being listed here, and without being written in
    /// Save and read in Load, would not survive a snapshot.
    /// </summary>
    internal static void AuditFields(SaveAudit a)
    {
        a.For<Entity>()
            .Structural("the placement it stands for; a melee's entities are made again from the snapshot's entity table",
                "Name", "Id", "Type", "ObjectFlags", "Vehicle", "Static")
            .Structural("set on a bot's entity every frame by its game", "DetourLimit", "NavReach")
            .Saved("OwnPath")
            .Saved("StaticPosition", "StaticRot", "_dead", "Removed", "ShotTick", "RammedTick", "AttackedTick",
                "LastRammer", "LastShooter", "LastAttacker", "KilledByPlayer", "Order", "OrderTarget", "FollowRef",
                "Path", "OrderSpeed", "FollowF1", "FollowF2", "FollowFlag", "Arrived", "AtFollow", "Ai", "Stack",
                "Depth", "LastTarget", "NavPath", "NavIndex", "Waypoints", "WaypointIndex", "PlanState",
                "ReachedLeg", "ReachedEnd", "WeaveTimer", "Weave", "LastDamageTime", "SkillA", "SkillB",
                "Aggression", "Avoid", "MaxAttackers", "TacticDeadline", "AttackCommit", "Road", "TacticStage",
                "SavedForward", "OnDeckMode", "LosSeen", "EscapeTimer", "AvoidSkip", "AvoidSpeed", "BackSteer",
                "AvoidStart", "ImpactTime", "Obstacle", "AvoidSteer", "BackHeading", "BackHeight", "ClearanceRing",
                "StallTime", "BackStart", "BackFarthest", "PlanStamp", "SnapshotPath", "WaypointBridge", "Search",
                "Controls", "ControlDone", "ScriptDriven", "Lights", "Siren", "CoopAim", "KillerSeat", "ExtraOf",
                "Scaled");
        a.For<AiBlock>()
            .Saved("Skill", "AccelFactor", "CommandSpeed", "FireAccuracy", "FireSkill");
        a.For<RoadPos>()
            .Saved("Idx", "Dir", "Band", "Cls", "A960", "Off", "Heading", "Seg");
        a.For<RoadPiece>()
            .Structural("the mission's roads (a road record names its piece by its place in them)",
                "Road", "Points", "Left", "Centre", "Next", "Prev", "End");
    }

        // --- kept for the snapshot to put back ---

        /// <summary>
        /// An entity's mutable state: what the entity's placement is, what its bot is ordered to do,
        /// how it has stood up to what has hit it.
        /// </summary>
        /// <remarks>
        /// Not its takeoff altitude, because the engine's own clock ticks the engine's own frames and
        /// this one the whole ones across them. Not its fire cooldown either: the shooting action
        /// resets it to ten seconds at every shot and an encoded enemy keeps no ammunition, so there
        /// is nothing in it to put back.
        /// </remarks>
        internal void Save(SaveWriter w, IReadOnlyList<RoadPiece>? pieces)
        {
            // Load reads these values in exactly this order with no tags, so any insertion,
            // removal or type change here must be mirrored in Load at the same position.
            w.V3(StaticPosition);
            w.Rows(StaticRot);
            w.Bool(_dead);
            w.Bool(Removed);
            // A presence flag comes before the list, so a null OwnPath and an empty one restore as
            // different states.
            w.Bool(OwnPath != null);
            if (OwnPath != null)
            {
                w.VarU((uint)OwnPath.Count);
                foreach (var p in OwnPath)
                {
                    w.V3(p);
                }
            }
            w.Int(ShotTick);
            w.Int(RammedTick);
            w.Int(AttackedTick);
            w.Ent(LastRammer);
            w.Ent(LastShooter);
            w.Ent(LastAttacker);
            w.Bool(KilledByPlayer);
            // Order goes through as a nullable int so that "no order" is kept apart from order
            // value 0.
            w.NInt(Order is { } o ? (int)o : null);
            w.Ent(OrderTarget);
            w.Ent(FollowRef);
            w.Path(Path);
            w.F32(OrderSpeed);
            w.F32(FollowF1);
            w.F32(FollowF2);
            w.Int(FollowFlag);
            w.Bool(Arrived);
            w.Bool(AtFollow);
            // Its pace multipliers.
            w.F32(Ai.Skill);
            w.F32(Ai.AccelFactor);
            w.F32(Ai.CommandSpeed);
            w.F32(Ai.FireAccuracy);
            w.F32(Ai.FireSkill);
            // The slot stack, then the entity's own stack depth.
            w.Ints(Stack);
            w.Int(Depth);
            w.Ent(LastTarget);
            // The lane — where the way onward hangs over a split.
            w.Path(NavPath);
            w.Int(NavIndex);
            // Its own route — the junction waypoints it walks off its road's leg.
            w.VarU((uint)Waypoints.Count);
            foreach (var q in Waypoints)
            {
                w.V3(q);
            }

            w.Int(WaypointIndex);
            w.Int(PlanState);
            w.Bool(ReachedLeg);
            w.Bool(ReachedEnd);
            w.F32(WeaveTimer);
            w.Bool(Weave);
            w.F32(LastDamageTime);
            w.Int(SkillA);
            w.Int(SkillB);
            w.Int(Aggression);
            w.Bool(Avoid);
            // What the tactical layer has fixed on it: its connection budget, the end of its timed
            // phase, and the car it is pressed on.
            w.Int(MaxAttackers);
            w.F32(TacticDeadline);
            w.Ent(AttackCommit);
            // Its place on its road and, where its anchor pointer stood, the piece.
            w.Int(Road.Idx);
            w.Int(Road.Dir);
            w.Int(Road.Band);
            w.Int(Road.Cls);
            w.F32(Road.A960);
            w.F32(Road.Off);
            w.F32(Road.Heading);
            // A road piece is written as its index in the mission's roads, with -1 for none.
            // Having a piece but no road list cannot be written, so it throws instead of writing
            // an index that could not be read back.
            w.Int(Road.Seg == null ? -1
                : pieces != null ? IndexOf(pieces, Road.Seg)
                : throw new InvalidOperationException("snapshot: a road piece without roads"));
            // The racing policy FSM's per-stage timer (+0x298) and its saved entry heading (+0x29C).
            w.Int(TacticStage);
            w.V3(SavedForward);
            // The on-deck coastdown (+0x2AC / +0x2B0) and its overtake-probe timer (+0x2B4).
            w.Int(OnDeckMode);
            w.F32(LosSeen);
            w.F32(EscapeTimer);
            // The obstacle avoidance FSM's per-phase supporting state (+0x2B8..+0x340).
            w.Bool(AvoidSkip);
            w.F32(AvoidSpeed);
            w.F32(BackSteer);
            w.F32(AvoidStart);
            w.F32(ImpactTime);
            w.Ent(Obstacle);
            w.F32(AvoidSteer);
            w.F32(BackHeading);
            w.F32(BackHeight);
            // There is no count before these values; Load relies on ClearanceRing.Length being the
            // same on both sides.
            foreach (var c in ClearanceRing)
            {
                w.F32(c);
            }

            w.F32(StallTime);
            w.V3(BackStart);
            w.F32(BackFarthest);
            // Its path's neighbourhood and band flags, which its search rebuilds from.
            w.F32(PlanStamp);
            // Only the first point is kept. Load writes it back into the existing array, so the
            // array must already have at least one element.
            w.V3(SnapshotPath[0]);
            w.VarU((uint)WaypointBridge.Count);
            foreach (var b in WaypointBridge)
            {
                w.Bool(b);
            }

            // Its per-frame path search, which its replan initialises and its search resumes.
            w.Bool(Search != null);
            Search?.Save(w);
            // Its scripted control queue.
            w.VarU((uint)Controls.Count);
            // Each control is written as three floats and then an int. Load rebuilds the tuple in
            // that same field order and enqueues in the same sequence, so queue order is
            // preserved.
            foreach (var (a, t, d, rest) in Controls)
            {
                w.F32(a);
                w.F32(t);
                w.F32(d);
                w.Int(rest);
            }

            w.Bool(ControlDone);
            // Whether its route was authored and handed in at placement rather than derived from
            // the placement's waypoints by the overland planner.
            w.Bool(ScriptDriven);
            // The lights and the siren — the emergency flag from the script.
            w.Bool(Lights);
            w.Bool(Siren);
            w.Ent(CoopAim);
            // The seat that claimed its kill count. Held, because a seat that already counted its
            // own kill must not count it twice under a run the snapshot is laid over.
            w.Int(KillerSeat);
            // The entity this one is an extra of.
            w.Ent(ExtraOf);
            // Whether the term a race sets the little car's values with has been applied to it,
            // so a restore does not apply it twice.
            w.Bool(Scaled);
        }

        /// <summary>
        /// A road piece as the stream names one: by its place in the mission's roads.
        /// </summary>
        private static int IndexOf(IReadOnlyList<RoadPiece> pieces, RoadPiece p)
        {
            // The match is by reference, not by value, so a piece that is equal to one in the list
            // but is a different object is not found. The search is linear in the number of
            // pieces.
            for (var i = 0; i < pieces.Count; i++)
            {
                if (ReferenceEquals(pieces[i], p))
                {
                    return i;
                }
            }

            // The whole save fails rather than writing an index that would point at a different
            // piece on load.
            throw new InvalidOperationException("snapshot: a road piece not in the mission's roads");
        }

        /// <summary>Puts back what <see cref="Save"/> wrote, in the same order.</summary>
        internal void Load(SaveReader r, IReadOnlyList<RoadPiece>? pieces, BridgeLinks links)
        {
            StaticPosition = r.V3();
            StaticRot = r.Rows();
            _dead = r.Bool();
            Removed = r.Bool();
            if (r.Bool())
            {
                OwnPath = new List<Vector3>();
                // Count caps every list at 1 << 24 (16777216) items, so a corrupt count cannot
                // make the reader allocate without bound.
                for (var n = r.Count(MaxCount); n > 0; n--)
                {
                    OwnPath.Add(r.V3());
                }
            }
            else
            {
                OwnPath = null;
            }

            ShotTick = r.Int();
            RammedTick = r.Int();
            AttackedTick = r.Int();
            LastRammer = r.Ent();
            LastShooter = r.Ent();
            LastAttacker = r.Ent();
            KilledByPlayer = r.Bool();
            Order = r.NInt() is { } o ? (AiOrder)o : null;
            OrderTarget = r.Ent();
            FollowRef = r.Ent();
            Path = r.Path();
            OrderSpeed = r.F32();
            FollowF1 = r.F32();
            FollowF2 = r.F32();
            FollowFlag = r.Int();
            Arrived = r.Bool();
            AtFollow = r.Bool();
            Ai.Skill = r.F32();
            Ai.AccelFactor = r.F32();
            Ai.CommandSpeed = r.F32();
            Ai.FireAccuracy = r.F32();
            Ai.FireSkill = r.F32();
            // Stack, Waypoints, WaypointBridge and Controls are readonly. They are cleared and
            // refilled, not replaced, so any outside holder of these lists sees the restored
            // contents.
            Stack.Clear();
            Stack.AddRange(r.Ints());
            Depth = r.Int();
            LastTarget = r.Ent();
            NavPath = r.Path();
            NavIndex = r.Int();
            Waypoints.Clear();
            for (var n = r.Count(MaxCount); n > 0; n--)
            {
                Waypoints.Add(r.V3());
            }

            WaypointIndex = r.Int();
            PlanState = r.Int();
            ReachedLeg = r.Bool();
            ReachedEnd = r.Bool();
            WeaveTimer = r.F32();
            Weave = r.Bool();
            LastDamageTime = r.F32();
            SkillA = r.Int();
            SkillB = r.Int();
            Aggression = r.Int();
            Avoid = r.Bool();
            MaxAttackers = r.Int();
            TacticDeadline = r.F32();
            AttackCommit = r.Ent();
            Road.Idx = r.Int();
            Road.Dir = r.Int();
            Road.Band = r.Int();
            Road.Cls = r.Int();
            Road.A960 = r.F32();
            Road.Off = r.F32();
            Road.Heading = r.F32();
            var seg = r.Int();
            // Any negative value, not just -1, restores as no piece. A non-negative index must
            // fall inside the list handed in, or the load fails with a mismatch.
            if (seg >= 0)
            {
                if (pieces == null || seg >= pieces.Count)
                {
                    throw r.Mismatch($"road piece {seg}");
                }

                Road.Seg = pieces[seg];
            }
            else
            {
                Road.Seg = null;
            }

            TacticStage = r.Int();
            SavedForward = r.V3();
            OnDeckMode = r.Int();
            LosSeen = r.F32();
            EscapeTimer = r.F32();
            AvoidSkip = r.Bool();
            AvoidSpeed = r.F32();
            BackSteer = r.F32();
            AvoidStart = r.F32();
            ImpactTime = r.F32();
            Obstacle = r.Ent();
            AvoidSteer = r.F32();
            BackHeading = r.F32();
            BackHeight = r.F32();
            // This loops over the ring's own length, matching the four floats that Save wrote.
            for (var i = 0; i < ClearanceRing.Length; i++)
            {
                ClearanceRing[i] = r.F32();
            }

            StallTime = r.F32();
            BackStart = r.V3();
            BackFarthest = r.F32();
            PlanStamp = r.F32();
            SnapshotPath[0] = r.V3();
            WaypointBridge.Clear();
            for (var n = r.Count(MaxCount); n > 0; n--)
            {
                WaypointBridge.Add(r.Bool());
            }

            // The path search needs the bridge links to rebuild itself. Nothing else in this
            // entity uses them.
            Search = r.Bool() ? PathSearch.Load(r, links) : null;
            Controls.Clear();
            for (var n = r.Count(MaxCount); n > 0; n--)
            {
                // The arguments are evaluated left to right, so the reads happen in the order Save
                // wrote the fields.
                Controls.Enqueue((r.F32(), r.F32(), r.F32(), r.Int()));
            }

            ControlDone = r.Bool();
            ScriptDriven = r.Bool();
            Lights = r.Bool();
            Siren = r.Bool();
            CoopAim = r.Ent();
            KillerSeat = r.Int();
            ExtraOf = r.Ent();
            Scaled = r.Bool();
        }
    }

/// <summary>
/// A bot's brain — the state the tactical layer (fun_d08870), the seek behaviours (fun_d17b20 and
/// fun_d18480) and the target settlers (fun_af4b0e/fun_af582b/fun_afd811) hold on to between
/// frames, held one to a bot.
/// </summary>
internal sealed class BotBrain
{
    /// <summary>Which slot the tactical layer has settled on.</summary>
    public Entity? Target;

    /// <summary>The next time the settler is to run.</summary>
    public float RetargetAt;

    /// <summary>The last path it worked out — or nothing worked out yet.</summary>
    public List<Vector3>? Path;
    /// <summary>The end of that path.</summary>
    public Vector3 Dest;
    /// <summary>Where the search has got to, a negative number meaning the path has been handed out.</summary>
    public int Plan = -1;
    /// <summary>When the bot last stood still while it was being asked to go anywhere.</summary>
    public float MovedAt;

    // --- the prediction grid's per-cell tickets, one for each owner of a cell ---

    /// <summary>The ticket a car out of the way is being recorded to hold behind, one per owner cell.</summary>
    public int[]? Before;
    /// <summary>Who holds each of those cells.</summary>
    public int[]? Owner;
    /// <summary>How long a car has been ahead of it in a run of the may-bypass phase — the engine's struct [+0x184] and [+0x188].</summary>
    public float AheadSince = -1;
    /// <summary>When the main body last put a raised flag on it — the engine's struct [+0x17C].</summary>
    public float? RaiseAt;
    /// <summary>When the patrol band last recomputed the vehicle's terrain responses — the engine's struct [+0x190].</summary>
    public float PatrolAt;
    /// <summary>The on-deck timer's phase — the engine's struct [+0x2A4].</summary>
    public float Phase;
    /// <summary>The last time the position sample was taken — the engine's struct [+0x26C].</summary>
    public float SampleAt = -1;
    /// <summary>Until when the avoidance FSM holds — the engine's struct [+0x260].</summary>
    public float AvoidUntil;
    /// <summary>Where the car was when that sample was taken — the engine's struct [+0x270].</summary>
    public Vector3 SamplePos;
    /// <summary>How many samples it has stood still for — the engine's struct [+0x27C].</summary>
    public int StillSeconds;
    /// <summary>Whether the close-race term is applied right now — the engine's struct [+0x298+].</summary>
    public bool CarefulRace;
    /// <summary>The region cell its track last stood in, -2 for not yet resolved — the engine's [+0x254].</summary>
    public int LastCur = -2;

    /// <summary>When it last advanced along a route it was given.</summary>
    public float ProgressAt;
    /// <summary>The nearest it has been to the way's end in that run.</summary>
    public float BestDist;
    /// <summary>When it last made a new closest approach.</summary>
    public float BestAt;
    /// <summary>Whether it has set up its grid ownership.</summary>
    public bool Gridded;

    /// <summary>
    /// The field order here is the format. Load reads the same sequence, partly inside an object
    /// initializer, so both methods must change together.
    /// </summary>
    internal void Save(SaveWriter w)
    {
        w.Ent(Target);
        w.F32(RetargetAt);
        w.Path(Path);
        w.V3(Dest);
        w.Int(Plan);
        w.F32(MovedAt);
        // Before and Owner each carry a presence flag, so null and an empty array restore as
        // different states.
        w.Bool(Before != null);
        if (Before != null)
        {
            w.Ints(Before);
        }

        w.Bool(Owner != null);
        if (Owner != null)
        {
            w.Ints(Owner);
        }

        w.F32(AheadSince);
        // RaiseAt is nullable and goes through as a nullable float, so "never raised" stays apart
        // from time 0.
        w.NF32(RaiseAt);
        w.F32(PatrolAt);
        w.F32(Phase);
        w.F32(SampleAt);
        w.F32(AvoidUntil);
        w.V3(SamplePos);
        w.Int(StillSeconds);
        w.Bool(CarefulRace);
        w.Int(LastCur);
        w.F32(ProgressAt);
        w.F32(BestDist);
        w.F32(BestAt);
        w.Bool(Gridded);
    }

    internal static BotBrain Load(SaveReader r)
    {
        // Initializer assignments run in textual order, so these reads follow the first six values
        // Save wrote.
        var b = new BotBrain { Target = r.Ent(), RetargetAt = r.F32(), Path = r.Path() as List<Vector3>, Dest = r.V3(), Plan = r.Int(), MovedAt = r.F32() };
        if (r.Bool())
        {
            b.Before = r.Ints();
        }

        if (r.Bool())
        {
            b.Owner = r.Ints();
        }

        b.AheadSince = r.F32();
        b.RaiseAt = r.NF32();
        b.PatrolAt = r.F32();
        b.Phase = r.F32();
        b.SampleAt = r.F32();
        b.AvoidUntil = r.F32();
        b.SamplePos = r.V3();
        b.StillSeconds = r.Int();
        b.CarefulRace = r.Bool();
        b.LastCur = r.Int();
        b.ProgressAt = r.F32();
        b.BestDist = r.F32();
        b.BestAt = r.F32();
        b.Gridded = r.Bool();
        return b;
    }

    /// <summary>
    /// These names must match the fields of BotBrain. Plan -1, AheadSince -1, SampleAt -1 and
    /// LastCur -2 are starting markers that a snapshot overwrites.
    /// </summary>
    internal static void AuditFields(SaveAudit a)
    {
        a.For<BotBrain>()
            .Saved("Target", "RetargetAt", "Path", "Dest", "Plan", "MovedAt", "Before", "Owner",
                "AheadSince", "RaiseAt", "PatrolAt", "Phase", "SampleAt", "AvoidUntil", "SamplePos",
                "StillSeconds", "CarefulRace", "LastCur", "ProgressAt", "BestDist", "BestAt", "Gridded");
    }
}
