using I76.Sim.Ai;
using I76.Sim.Damage;
using I76.Sim.Math;
using I76.Sim.Rng;
using I76.Sim.Save;
using I76.Sim.Vehicles;

namespace I76.Sim.Missions;

/// <summary>
/// A melee: the human and the roster's bots start at the map's spawn points, score kills (or laps,
/// or captures), come back at the regeneration points after dying, and the match is over once the
/// goal or the time limit is reached.
/// </summary>
public sealed class MeleeGame
{
    /// <summary>A spawn or regeneration point: its heading and position.</summary>
    public readonly record struct Spot(Rows Rot, Double3 Pos);

    /// <summary>The team names of a team melee, by team from 1.</summary>
    public static string[] TeamNames => CtfGame.TeamNames;

    /// <summary>A team's name in a melee of the given kind; team 0 (no team) has none.</summary>
    public static string TeamName(MeleeKind kind, int team) => team <= 0 ? "" : CtfGame.TeamName(team);

    /// <summary>Points a kill scores.</summary>
    public const int KillPoints = 100;

    public required SimWorld World { get; init; }
    public required ScriptHost Host { get; init; }
    public required CrtRand Rand { get; init; }
    /// <summary>The bots' car files, one bot each.</summary>
    public IReadOnlyList<string> Roster { get; init; } = [];
    /// <summary>The human's car file.</summary>
    public required string PlayerCar { get; init; }
    public MeleeRules Rules { get; init; } = MeleeRules.SinglePlayer;
    /// <summary>Builds a car from its file; the flag says whether a human drives it.</summary>
    public required Func<string, bool, Vehicle> Build { get; init; }
    /// <summary>Blows up a car (the damage model's destroy), for a car left behind.</summary>
    public Action<Vehicle>? Explode { get; set; }
    public CtfGame? Ctf { get; set; }

    public List<Spot> Spawns { get; } = new();
    public List<Spot>[] TeamSpawns { get; } = [new(), new(), new(), new(), new()];
    public List<Spot> Regens { get; } = new();
    /// <summary>A race's checkpoints by number, 99 the finish.</summary>
    public Dictionary<int, Double3> Checkpoints { get; } = new();
    public List<MeleePlayer> Players { get; } = new();

    /// <summary>Seconds since the start.</summary>
    public float Clock { get; private set; }
    public bool Over { get; private set; }
    public MeleePlayer? Winner { get; private set; }

    /// <summary>A car took the field: the car and its definition file.</summary>
    public event Action<Vehicle, string>? Spawned;
    /// <summary>A car left the field for good.</summary>
    public event Action<Vehicle>? Removed;
    /// <summary>The human's car was rebuilt after a death.</summary>
    public event Action<Vehicle>? PlayerRenewed;

    private readonly Dictionary<MeleePlayer, RaceTracker> _race = new();
    private int _nextSpawn;

    /// <summary>The human's player, null when the match has none.</summary>
    public MeleePlayer? Human => Players.FirstOrDefault(p => !p.IsBot);
    public bool PlayerDestroyed => Human?.Destroyed ?? false;
    public int Kills => Human?.Kills ?? 0;
    public int Score => Human?.Score ?? 0;

    /// <summary>Puts the human and every bot on the field, the human first: in the car the mission build
    /// placed for the player when there is one.</summary>
    public void Start()
    {
        if (World.Player is { } own && Host.Of(own) is { } seat) Seat(own, seat, PlayerCar, "Player", 0);
        else Add(PlayerCar, "Player", 0, 0);
        for (int i = 0; i < Roster.Count; i++)
            Add(Roster[i], $"Bot {i + 1}{BotNames.Suffix}", 1, Rules.TeamPlay ? 1 + (i + 1) % 2 : 0);
    }

    /// <summary>Adds a driver in a fresh car at the next free spawn; skill 0 is the human.</summary>
    public MeleePlayer Add(string car, string name, int botSkill, int team = 0)
    {
        bool human = botSkill == 0;
        var v = Build(car, human);
        var spot = NextSpot(team);
        v.Rot = spot.Rot;
        v.Pos = spot.Pos;
        VehicleStep.PrimeWheels(v, World.Ground);
        World.Vehicles.Add(v);
        if (human && World.Player is null) World.Player = v;
        var e = new Entity(name, [], 1u, 0x10u | (uint)(System.Math.Clamp(team, 0, 7) << 16)) { Vehicle = v };
        Host.Add(e);
        return Seat(v, e, car, name, botSkill);
    }

    private MeleePlayer Seat(Vehicle v, Entity e, string car, string name, int botSkill)
    {
        bool human = botSkill == 0;
        var p = new MeleePlayer { Car = v, Entity = e, Name = name, CarFile = car, BotSkill = botSkill, BotSlot = human ? -1 : Players.Count(x => x.IsBot) };
        Players.Add(p);
        // A bot drives and shoots the better the higher its skill: Easy at half, Vigilante at full.
        if (!human) e.Ai.SetSkill(25 * (botSkill + 1), 25 * (botSkill + 1));
        if (Rules.Kind == MeleeKind.Race && Checkpoints.Count > 0) _race[p] = new RaceTracker(Checkpoints);
        Spawned?.Invoke(v, car);
        return p;
    }

    private Spot NextSpot(int team)
    {
        var list = Rules.Kind == MeleeKind.Ctf && team is >= 1 and <= 5 && TeamSpawns[team - 1].Count > 0 ? TeamSpawns[team - 1] : Spawns;
        if (list.Count == 0) return new Spot(Rows.Identity, default);
        return list[_nextSpawn++ % list.Count];
    }

    /// <summary>One frame: the clock, the bots' orders, the respawns, the race gates, the flags and the end.</summary>
    public void Frame(float dt)
    {
        if (Over) return;
        Clock += dt;
        foreach (var p in Players)
        {
            if (p.Destroyed)
            {
                // A human comes back when it asks (a network game's players); bots and a single player's own car by themselves.
                if (p.RespawnAt is { } at && Clock >= at && (p.IsBot || p.RespawnWanted || !Rules.Network)) Respawn(p);
                continue;
            }
            if (DamageModel.IsDead(p.Car) && p.Death is null) Credit(p.Car, p.Car);
            if (_race.TryGetValue(p, out var race) && race.Update(p.Car.Pos)) p.Kills = race.Laps;
            // A bot goes after the nearest other live car.
            if (p.IsBot && Nearest(p) is { } prey) Host.Order(p.Entity, prey.Entity, AiOrder.Attack);
        }
        Ctf?.Update(Players, p => !p.Destroyed, dt);
        var goal = Rules.ResolvedValue;
        if (goal > 0 && Players.FirstOrDefault(p => Counted(p) >= goal) is { } won) End(won);
        else if (Rules.TimeLimit > 0 && Clock >= Rules.TimeLimit) End(Players.OrderByDescending(Counted).FirstOrDefault());
    }

    /// <summary>A player's count in the goal: points for a points goal, else kills (which hold laps or captures).</summary>
    public int Counted(MeleePlayer p) => Rules.ResolvedGoal == MeleeGoal.Points ? p.Score : p.Kills;

    private void End(MeleePlayer? winner) { Over = true; Winner = winner; }

    private MeleePlayer? Nearest(MeleePlayer me) => Players
        .Where(o => o != me && !o.Destroyed && (o.Team == 0 || o.Team != me.Team))
        .OrderBy(o => (o.Car.Pos.ToVector3() - me.Car.Pos.ToVector3()).LengthSquared())
        .FirstOrDefault();

    /// <summary>The damage model's kill hook: the victim dies and waits to respawn, its killer scores.</summary>
    public void Credit(Vehicle victim, object killer)
    {
        var dead = Players.FirstOrDefault(p => p.Car == victim);
        if (dead is null || dead.Destroyed) return;
        var by = killer is Vehicle kv ? Players.FirstOrDefault(p => p.Car == kv) : null;
        dead.Destroyed = true;
        dead.Deaths++;
        dead.RespawnAt = Clock + Rules.RespawnDelay;
        dead.Death = new DeathCredit(by, Clock);
        Ctf?.CarrierGone(dead);
        // Self-kills and team kills score nothing; a race and a capture game count laps and captures instead.
        if (by is not null && by != dead && (by.Team == 0 || by.Team != dead.Team) && Rules.Kind == MeleeKind.DeathMatch)
        {
            by.Kills++;
            by.Score += KillPoints;
        }
    }

    /// <summary>A dead driver's <see cref="Session.CarCommands.RaiseDead"/>: it comes back once its delay has passed.</summary>
    internal void Raise(Vehicle car)
    {
        if (Players.FirstOrDefault(p => p.Car == car) is { Destroyed: true } p) p.RespawnWanted = true;
    }

    private void Respawn(MeleePlayer p)
    {
        var car = p.NextCar ?? p.CarFile;
        Rebuild(p.Car, Build(car, !p.IsBot), Rand, !p.IsBot, Rules.Network);
        p.CarFile = car; p.NextCar = null; p.CarEpoch++;
        p.Car.NetGeneration++;
        var spot = Regens.Count > 0 ? Regens[Rand.Next() % Regens.Count] : NextSpot(p.Team);
        p.Car.Rot = spot.Rot;
        p.Car.Pos = spot.Pos;
        VehicleStep.PrimeWheels(p.Car, World.Ground);
        p.Destroyed = false; p.RespawnAt = null; p.Death = null; p.RespawnWanted = false;
        if (!p.IsBot) PlayerRenewed?.Invoke(p.Car);
    }

    /// <summary>Rebuilds a car in place from a freshly built one of the same file: its parts, arms,
    /// health and flags, at rest. The car keeps its identity (net id) and place.</summary>
    public static void Rebuild(Vehicle car, Vehicle fresh, CrtRand rand, bool human, bool network = false)
    {
        car.P = fresh.P; car.Engine = fresh.Engine;
        car.FrontRight = fresh.FrontRight; car.FrontLeft = fresh.FrontLeft;
        car.RearRight = fresh.RearRight; car.RearLeft = fresh.RearLeft;
        car.MiddleRight = fresh.MiddleRight; car.MiddleLeft = fresh.MiddleLeft;
        car.Definition = fresh.Definition; car.EngineNumber = fresh.EngineNumber; car.Ignition = fresh.Ignition;
        car.BoxX = fresh.BoxX; car.BoxY = fresh.BoxY; car.BoxZ = fresh.BoxZ;
        car.ObjectClass = fresh.ObjectClass; car.Loadout = fresh.Loadout;
        var old = car.Armory;
        car.Armory = fresh.Armory;
        car.Armory?.InheritLinks(old);
        car.Build = fresh.Build;
        car.Health = fresh.Health ?? (fresh.Build is { } b && fresh.ObjectClass != 9 ? VehicleDamage.Create(car, b, human, rand, network) : null);
        car.Heli = fresh.Heli; car.Emplacement = fresh.Emplacement;
        car.Flags = fresh.Flags;
        car.Vel = car.AngVel = car.Accel = default;
        car.Speed = car.Steer = car.Throttle = 0; car.Gear = fresh.Gear; car.Handbrake = 0;
        car.DriveState = fresh.DriveState;
        car.Rec.Clear();
        car.Wreck = false; car.Timer = 0;
    }

    internal void Save(SaveWriter w)
    {
        w.F32(Clock); w.Bool(Over); w.Int(_nextSpawn);
        w.Int(Winner is null ? -1 : Players.IndexOf(Winner));
        w.VarU((ulong)Players.Count);
        foreach (var p in Players)
        {
            w.Car(p.Car); w.Ent(p.Entity); w.Str(p.Name); w.Int(p.BotSkill); w.Int(p.BotSlot);
            w.Str(p.CarFile); w.Str(p.NextCar); w.Int(p.CarEpoch);
            w.Int(p.Score); w.Int(p.Kills); w.Int(p.Deaths); w.Bool(p.Destroyed); w.NF32(p.RespawnAt);
            w.Bool(p.RespawnWanted); w.F32(p.RegenAt); w.Bool(p.OffPad);
            w.Bool(p.Death is not null);
            if (p.Death is { } d) { w.Int(d.Killer is null ? -1 : Players.IndexOf(d.Killer)); w.F32(d.At); }
            w.Bool(p.Brain is not null); p.Brain?.Save(w);
        }
    }

    internal void Load(SaveReader r)
    {
        Clock = r.F32(); Over = r.Bool(); _nextSpawn = r.Int();
        int winner = r.Int();
        Players.Clear();
        var killers = new List<(MeleePlayer, int, float)>();
        for (int n = r.Count(); n > 0; n--)
        {
            var p = new MeleePlayer { Car = r.Car()!, Entity = r.Ent()!, Name = r.Str() ?? "", BotSkill = r.Int(), CarFile = "" };
            p.BotSlot = r.Int(); p.CarFile = r.Str() ?? ""; p.NextCar = r.Str(); p.CarEpoch = r.Int();
            p.Score = r.Int(); p.Kills = r.Int(); p.Deaths = r.Int(); p.Destroyed = r.Bool(); p.RespawnAt = r.NF32();
            p.RespawnWanted = r.Bool(); p.RegenAt = r.F32(); p.OffPad = r.Bool();
            if (r.Bool()) killers.Add((p, r.Int(), r.F32()));
            p.Brain = r.Bool() ? BotBrain.Load(r) : null;
            Players.Add(p);
        }
        foreach (var (p, k, at) in killers) p.Death = new DeathCredit(k >= 0 && k < Players.Count ? Players[k] : null, at);
        Winner = winner >= 0 && winner < Players.Count ? Players[winner] : null;
        _race.Clear();
        if (Rules.Kind == MeleeKind.Race && Checkpoints.Count > 0)
            foreach (var p in Players) _race[p] = new RaceTracker(Checkpoints);
    }

    internal static void AuditFields(SaveAudit a)
    {
        a.For<MeleeGame>()
            .Saved("Players", "Clock", "Over", "Winner", "_nextSpawn")
            .Structural("the mission build's world, host, rand stream, roster, rules and car builder",
                "World", "Host", "Rand", "Roster", "PlayerCar", "Rules", "Build", "Explode", "Ctf")
            .Structural("the map's markers, read by the mission build", "Spawns", "TeamSpawns", "Regens", "Checkpoints")
            .Derived("each racer's gate tracker, made again for the players", "_race")
            .Transient("the game layer's hooks", "Spawned", "Removed", "PlayerRenewed");
        a.For<MeleePlayer>()
            .Saved("Car", "Entity", "Name", "BotSlot", "BotSkill", "CarFile", "NextCar", "CarEpoch", "Score", "Kills",
                "Deaths", "Destroyed", "RespawnAt", "RespawnWanted", "Brain", "RegenAt", "OffPad", "Death")
            .Structural("the player's paint, chosen in the shell", "Paint");
        BotBrain.AuditFields(a);
    }
}
