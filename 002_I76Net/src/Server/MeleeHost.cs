using System.Text.RegularExpressions;
using I76.Formats.Assembly;
using I76.Formats.Shell;
using I76.Formats.Vfs;
using I76.Net;
using I76.Sim.Missions;
using I76.Sim.Rng;
using I76.Sim.Save;
using I76.Sim.Session;
using I76.Sim.Trip;
using I76.Sim.Vehicles;

namespace I76.Server;

/// <summary>
/// The hosted game itself: the arena or co-op mission built through <see cref="MissionSetup"/>,
/// the session that steps it, and who drives in it - the players' seats and the bots.
/// Only the server's thread touches it; others go through <see cref="NetMeleeServer.Invoke"/>.
/// </summary>
public sealed class MeleeHost
{
    /// <summary>A player's place in the game: their car and the input queued for it.</summary>
    public sealed class Seat
    {
        public required byte Slot { get; init; }
        public required string Name { get; init; }
        public required MeleePlayer Actor { get; set; }
        internal byte Team { get; init; }
        internal string CarFile { get; set; } = "";
        internal byte[]? Paint { get; set; }
        /// <summary>The player's own car file, checked, when they sent one.</summary>
        internal byte[]? Vcf { get; set; }
        /// <summary>The round trip to the player, in milliseconds.</summary>
        public int Rtt { get; set; }
        internal InputQueue Inputs { get; set; } = new();
        /// <summary>The session's driver of the car, who takes the seat's inputs.</summary>
        internal Driver? Driver { get; set; }
        /// <summary>The input the car was given on the last tick.</summary>
        internal CarInput LastInput { get; set; }
        internal Vehicle Car => Actor.Car;
    }

    /// <summary>A computer player: it holds a slot and scores like a player.</summary>
    public sealed class Bot
    {
        public required byte Slot { get; init; }
        public required string Name { get; init; }
        public required MeleePlayer Player { get; init; }
    }

    public MissionSetup Setup { get; }
    public SimSession Session { get; }
    /// <summary>The melee; null in a co-op mission.</summary>
    public MeleeGame? Game => Setup.Melee;
    internal string Arena { get; }
    public List<Seat> Seats { get; } = [];
    public List<Bot> Bots { get; } = [];
    /// <summary>The serial each car goes by on the wire.</summary>
    internal Dictionary<Vehicle, int> Serials { get; } = [];
    /// <summary>The co-op seat cars the mission was built with, host's seat first.</summary>
    internal IReadOnlyList<string> CoopCars { get; } = [];

    readonly AssetVfs _vfs;
    PartsDatabase? _parts;
    /// <summary>The install's files, as the game was built from them.</summary>
    internal AssetVfs Vfs => _vfs;
    /// <summary>The install's parts, that players' own car files are checked against.</summary>
    internal PartsDatabase Parts => _parts ??= PartsDatabase.Build(_vfs);
    readonly ServerOptions _o;
    int _nextSerial = 0x800000;

    /// <summary>Builds <paramref name="arena"/> (or, with <paramref name="coopCars"/>, the co-op
    /// mission with one seat per car) from the install the options name.</summary>
    public MeleeHost(ServerOptions o, string arena, IReadOnlyList<string>? coopCars = null)
    {
        _o = o;
        Arena = arena;
        GameInstall install = new(o.Install);
        _vfs = new AssetVfs(install);
        string path = install.FindMission(arena) ?? throw new FileNotFoundException("no arena " + arena + " in " + o.Install);
        ModelAssembler asm = new(_vfs);
        MissionWorld world = new(_vfs, asm, path);
        CrtRand rand = new((uint)o.Seed);
        CoopSetup? coop = null;
        MeleeRules? rules = null;
        List<string>? roster = null;
        if (coopCars != null)
        {
            CoopCars = coopCars;
            Setup = CoopMission.Build(_vfs, world, asm, coop = new CoopSetup(coopCars)
            {
                DamageFactor = o.CoopDamage, ExtraEnemies = o.CoopScale, RollingStart = o.CoopRollingStart,
            }, rand, o.Seed);
        }
        else
        {
            (MeleeKind fileKind, int fileTeams) = ServerOptions.KindOf(path);
            (MeleeKind startKind, int startTeams) = ServerOptions.KindOf(o.Arena);
            // The AI cars are the arena's roster, taken in turn from the AI car list.
            roster = [.. Enumerable.Range(0, o.Ai).Select(i => o.AiCars[i % o.AiCars.Count])];
            Setup = MissionSetup.Build(_vfs, world, asm, null, default, false, rand, roster, rules = new MeleeRules
            {
                Network = true, TeamPlay = o.TeamPlay, MaxScore = o.MaxScore, TimeLimit = o.TimeLimit,
                // The starting arena's own kind and team count (i26-server's defaults) are no choice: each round's arena plays its own.
                Kind = Equals(o.Kind, default(MeleeKind)) || Equals(o.Kind, startKind) ? fileKind : o.Kind,
                Goal = o.Goal, GoalValue = o.GoalValue, CtfTeams = o.CtfTeams == startTeams ? fileTeams : o.CtfTeams, IgnitionStaysOn = o.IgnitionStaysOn,
            }, o.Seed);
        }
        Setup.Combat.TurretSlew1997 = o.Turrets1997;
        // What the game was built from rides in its savestates, so a successor can build the same.
        Session = new SimSession(Setup, SessionOptions.Network, o.Rate)
        {
            IgnitionStaysOn = o.IgnitionStaysOn,
            Build = new SessionBuild
            {
                Mission = arena, Install = SessionBuild.InstallIdentity(install, arena), Script = coop != null,
                Melee = roster, Rules = rules, Coop = coop,
            },
        };
        foreach (Vehicle v in Setup.World.Vehicles) SerialOf(v);
        // The game's own Start would seat a local player; here the seats come as players join, and
        // the roster's AI cars take the field now, with no slot of their own.
        // Computer cars take the teams in turn, every one of a capture the flag game's.
        int teams = Math.Max(2, Game?.Rules.CtfTeams ?? 2);
        for (int i = 0; i < (Game?.Roster.Count ?? 0); i++)
            Spawn("", Game!.Roster[i], (byte)(i % teams + 1), null, 1);
        // Bots take the slots after the players' seats, from the top down.
        for (int i = 0; i < o.Bots && Game != null; i++)
        {
            string choice = i < o.BotChoices.Count ? o.BotChoices[i] : "";
            // "", "-" and "random" leave the car to the bot car list.
            string car = choice.ToLowerInvariant() is "" or "-" or "random" ? o.BotCars[i % o.BotCars.Count] : ParseCarSpec(choice) ?? o.BotCars[i % o.BotCars.Count];
            // Past the name pool a bot's name gets a number, as a player's name already playing does, so each can be named.
            string name = MeleeDrivers.Bot(i) + (i >= MeleeDrivers.Names.Length ? " " + (i / MeleeDrivers.Names.Length + 1) : "");
            byte slot = (byte)(Protocol.MaxSeats - 1 - i);
            Bots.Add(new Bot { Slot = slot, Name = name, Player = Spawn(name, car, (byte)(i % teams + 1), null, (int)o.BotSkill, slot) });
        }
    }

    /// <summary>The wire serial of a car, given it on first sight.</summary>
    internal int SerialOf(Vehicle v)
    {
        if (Serials.TryGetValue(v, out int s)) return s;
        // A car that has a vehicle id already (from the session, or a restored game) keeps it;
        // the server numbers its own from the top half, clear of the session's.
        if (v.NetId >> 24 == (int)NetKind.Vehicle) s = v.NetId & 0xFFFFFF;
        else v.NetId = (int)NetKind.Vehicle << 24 | (s = _nextSerial++);
        Serials[v] = s;
        return s;
    }

    /// <summary>A player's car, built and put on the arena's next spawn point (a team's own, in
    /// capture the flag).</summary>
    internal MeleePlayer Spawn(string name, string car, byte team, byte[]? paint, int botSkill = 0, int botSlot = -1)
    {
        MeleeGame game = Game ?? throw new InvalidOperationException("a co-op mission has no melee seats");
        MeleePlayer p = game.Add(car, name, botSkill, _o.TeamPlay || game.Rules.Kind == MeleeKind.Ctf ? team : 0);
        p.Car.Paint = p.Paint = paint is { Length: > 0 } ? Formats.Imaging.CarPaint.FromBytes(paint) : _o.PaintOfCar?.Invoke(car);
        if (botSkill == 0) Setup.World.Humans.Add(p.Car);
        else p.BotSlot = botSlot;
        SerialOf(p.Car);
        return p;
    }

    /// <summary>Takes a player's car out of the game.</summary>
    internal void Remove(MeleePlayer p)
    {
        if (Session.Drivers.FirstOrDefault(d => d.Car == p.Car) is { } d) Session.RemoveDriver(d);
        // A flag it carried goes back to its base.
        Game?.Ctf?.CarrierGone(p);
        Game?.Players.Remove(p);
        Setup.World.Vehicles.Remove(p.Car);
        Setup.World.Humans.Remove(p.Car);
        if (Setup.World.Player == p.Car) Setup.World.Player = null;
        p.Entity.Removed = true;
        Serials.Remove(p.Car);
    }

    /// <summary>A seat for a joining player: in a melee a fresh car; in co-op the mission's car of
    /// the next free seat.</summary>
    internal Seat TakeSeat(byte slot, string name, string car, byte team, byte[]? paint, MeleePlayer? actor = null)
    {
        if (actor != null) car = actor.CarFile;
        else if (Game != null) actor = Spawn(name, car, team, paint);
        else
        {
            // Co-op: a player takes the first of the mission's human cars no seat holds.
            Vehicle v = Setup.Humans.FirstOrDefault(h => !Seats.Any(x => x.Car == h)) ?? Setup.Humans[^1];
            int index = Setup.Humans.ToList().IndexOf(v);
            // An empty seat car is the mission's own car for that seat.
            car = index < CoopCars.Count && CoopCars[index].Length > 0 ? CoopCars[index]
                : Setup.Cars.FirstOrDefault(x => x.Vehicle == v).File ?? car;
            actor = new MeleePlayer { Car = v, Entity = Setup.Script?.Host.Of(v) ?? new Entity(name, [], 1u, 16u), Name = name, CarFile = car };
        }
        Seat s = new() { Slot = slot, Name = name, Actor = actor, Team = team, CarFile = car, Paint = paint, Inputs = new InputQueue(_o.Rate),
            Driver = Session.Drivers.FirstOrDefault(d => d.Car == actor.Car) ?? Session.AddDriver(actor.Car) };
        Seats.Add(s);
        return s;
    }

    /// <summary>One step of the game: each player's car gets its next queued input.</summary>
    public void Tick()
    {
        var drivers = Session.Drivers;
        CarInput[] inputs = new CarInput[drivers.Count];
        foreach (Seat s in Seats)
        {
            CarInput input = s.LastInput = s.Inputs.Next();
            for (int i = 0; i < drivers.Count; i++) if (drivers[i] == s.Driver) inputs[i] = input;
        }
        Session.Tick(inputs);
    }

    /// <summary>The car a spec names: "MODEL" or "MODEL:VARIANT" ("vppirna", "vppirna1.vcf",
    /// "vppirna:2"); null when it names none.</summary>
    public static string? ParseCarSpec(string spec)
    {
        Match m = Regex.Match(spec.Trim().ToLowerInvariant(), @"^([a-z][a-z0-9_]*?)(\d*)(\.vcf)?(?::(\d{1,2}))?$");
        if (!m.Success) return null;
        string variant = m.Groups[4].Success ? m.Groups[4].Value : m.Groups[2].Value.Length > 0 ? m.Groups[2].Value : "1";
        return m.Groups[1].Value + variant + ".vcf";
    }
}
