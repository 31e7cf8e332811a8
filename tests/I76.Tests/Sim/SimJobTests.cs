using I76.Sim.Collision;
using I76.Sim.Session;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;
using Xunit;

namespace I76.Tests.Sim;

/// <summary>One test per job S1-S10, through the code as the programs join it.</summary>
public class SimJobTests
{
    [Fact]
    public void S1_BuildsTheMissionScene()
    {
        var (_, s) = SimFixture.Build();
        Assert.NotNull(s.World.Player);
        Assert.Equal("vppirna1.vcf", s.World.Player!.Definition);
        Assert.Equal(2, s.World.Vehicles.Count);
        Assert.All(s.World.Vehicles, v => Assert.True(v.Health is not null && v.Loadout is not null && s.World.Step.TractionLimit(v, 1) > 0));
        Assert.NotNull(s.World.Player.Armory);
        Assert.Equal(2, s.Statics.Objects.Count);
        Assert.IsType<WorldGround>(s.World.Ground);
        Assert.NotNull(s.Script?.Vm);
        Assert.Same(s.Combat, s.Script!.Combat);
        Assert.Same(s.Damage, s.Combat.Damage);
    }

    [Fact]
    public void S2_TicksMoveTheCarAndFireItsGuns()
    {
        var s = SimFixture.Session();
        var car = s.World.Player!;
        var start = car.Pos;
        for (int i = 0; i < 60; i++) s.Tick([SimFixture.Throttle()]);
        Assert.Equal(60, s.Ticks);
        Assert.True(System.Math.Abs(car.Pos.Z - start.Z) > 1, $"moved {car.Pos.Z - start.Z}");
        // The enemy stands ahead, facing the player: the guns hit it.
        var enemy = s.World.Vehicles.Single(v => v != car);
        float health = enemy.Health!.HealthPercent();
        int shots = 0, hits = 0;
        for (int i = 0; i < 40; i++)
        {
            s.Tick([new CarInput { Buttons = i < 20 ? CarButtons.Fire : 0 }]);
            shots += s.Combat.Events.OfType<ShotFired>().Count(e => e.Shooter == car);
            hits += s.Combat.Events.OfType<Impact>().Count(e => e.Victim == enemy);
            // Each hit sets off its own effect, the explosion right after it.
            var ev = s.Combat.Events;
            Assert.All(ev.OfType<Impact>(), i => Assert.IsType<Explosion>(ev.ElementAtOrDefault(ev.IndexOf(i) + 1)));
            s.Combat.Events.Clear();
        }
        Assert.True(shots > 0);
        Assert.True(hits > 0);
        Assert.True(enemy.Health.HealthPercent() < health);
        // Driven on, the car runs into the enemy and pushes it, never passing through.
        double enemyZ = enemy.Pos.Z;
        for (int i = 0; i < 300; i++)
        {
            s.Tick([SimFixture.Throttle()]);
            Assert.True(car.Pos.Z < enemy.Pos.Z);
        }
        Assert.True(enemy.Pos.Z > enemyZ + 10);
        var half = SimFixture.Session();
        var box = half.World.Player!;
        // A dropped slick lies where it falls, its life running down; a car on it is struck by it and oiled, and not once off it.
        var gun = box.Armory!.Weapons[0].Def;
        var slick = new Round { Kind = 12, Shooter = box, Def = gun, Ord = gun.Ordnance!, Pos = box.Pos.ToVector3() + new System.Numerics.Vector3(8, 1, 0), Vel = new(0, -5, 0), Life = 30 };
        half.Combat.Rounds.Add(slick);
        for (int i = 0; i < 5; i++) half.Tick([default]);
        var lies = slick.Pos;
        box.Pos = box.Pos with { X = lies.X, Z = lies.Z };
        half.Tick([default]);
        Assert.True(slick.Settled && half.Combat.Rounds.Contains(slick) && slick.Pos == lies && slick.Life < 30 && (box.Flags & VehicleFlags.Oiled) != 0);
        Assert.Contains(half.Combat.Events.OfType<Impact>(), e => e.Kind == 12 && e.Victim == box);
        box.Pos.X -= 30;
        half.Tick([default]);
        Assert.Equal(0u, (uint)(box.Flags & VehicleFlags.Oiled));
        // At half throttle the gearbox takes top gear on its shift line, well before full throttle's 106 km/h.
        for (int i = 0; i < 200 && box.Engine.Gear < 4; i++) half.Tick([SimFixture.Throttle(16000)]);
        Assert.True(box.Engine.Gear == 4 && box.Speed * 3.6f < 90, $"gear {box.Engine.Gear} at {box.Speed * 3.6f} km/h");
        // A far car's cheap step brakes on its handbrake as the full step does.
        var far = half.World.Vehicles.Single(v => v != box);
        far.Vel = far.Rot.Forward * 10f; far.Speed = 10f; far.Throttle = 0.5f; far.Handbrake = 1;
        for (int i = 0; i < 20; i++) half.World.Step.CheapFrame(far, 0.05f, false);
        Assert.True(far.Speed < 10f, $"speed {far.Speed}");
    }

    [Fact]
    public void S3_SnapshotRestoresTheSameState()
    {
        var s = SimFixture.Session();
        for (int i = 0; i < 10; i++) s.Tick([SimFixture.Throttle()]);
        var snap = s.Snapshot();
        ulong hash = s.StateHash();
        for (int i = 0; i < 15; i++) s.Tick([SimFixture.Throttle()]);
        Assert.NotEqual(hash, s.StateHash());
        // A structure shot down after the snapshot stands solid again.
        var house = s.Setup.Statics.Objects.First(o => o.Nodes.Count > 0);
        s.Setup.Damage.DestroyStructure(house);
        var r = s.Restore(snap);
        Assert.True(house.Solid);
        Assert.Empty(r.Created);
        Assert.Empty(r.Dropped);
        Assert.Equal(10, s.Ticks);
        Assert.Equal(hash, s.StateHash());
        Assert.Equal(SimRate.R20, I76.Sim.Save.SnapshotHeader.Read(snap).Rate);
        // A scripted single-player mission checkpoints once at the start of real play.
        var policy = I76.Sim.Save.CheckpointPolicy.For(s, true)!;
        s.Tick([default]);
        Assert.Equal("start", policy.Due(s));
        Assert.Null(policy.Due(s));
    }

    [Fact]
    public void S4_TheMissionScriptRuns()
    {
        var s = SimFixture.Session();
        var vm = s.Script!.Vm!;
        Assert.Equal(2, vm.Actors.Count);
        Assert.All(vm.Actors, a => Assert.NotNull(a.Obj));
        for (int i = 0; i < 20; i++) s.Tick([default]);
        Assert.True(vm.TickCount > 0);
        Assert.True(s.Script.Host.Now > 0);
        Assert.Null(s.Script.Result);
        // An attack order given once stands: the enemy closes on the player, who stands 196 m away.
        var host = s.Script.Host;
        var enemy = host.Entities.Single(e => e.Vehicle is { } v && v != s.World.Player);
        host.Order(enemy, host.Player, I76.Sim.Ai.AiOrder.Attack);
        for (int i = 0; i < 100; i++) s.Tick([default]);
        Assert.True(System.Numerics.Vector3.Distance(enemy.Position, host.Player!.Position) < 120);
        // A sit order is no attack: the car leaves its tactic for the sit state.
        host.Order(enemy, null, I76.Sim.Ai.AiOrder.Sit);
        Assert.Equal([I76.Sim.Missions.Ptable.Sit], enemy.Stack);
        // A goto drives the path: the search plans each leg, the follower drives it, and the car passes the path's points.
        host.Order(enemy, null, I76.Sim.Ai.AiOrder.Goto, vm.PathsDebug.First(), 20);
        for (int i = 0; i < 500 && enemy.NavIndex < 2; i++) s.Tick([default]);
        Assert.Equal(2, enemy.NavIndex);
        // A race drives the path too: it plans each leg and weaves along it past the next point.
        host.Order(enemy, host.Player, I76.Sim.Ai.AiOrder.Race, vm.PathsDebug.First(), 20);
        int from = enemy.NavIndex;
        for (int i = 0; i < 300 && enemy.NavIndex == from; i++) s.Tick([default]);
        Assert.NotEqual(from, enemy.NavIndex);
        // In co-op, a camera the player's zone starts, framing only the player until its timer pops it, is the player's own.
        string msn = SimFixture.Vfs().Install.FindMission("t01")!;
        byte[] cam = I76.Formats.Fsm.MissionScriptFile.Compile("""
            actors: {player: {id: '76707069726e6131'}, enemy: {id: 766367636f757231}}
            globals: {me: actor.player}
            scripts:
              cam:
                fields: [who]
                variables: {t: 0}
                steps:
                  - {wait_until: "isWithinNav(path.loop, who, 300)", then: [pushCam(), "camObjDir(who, 0, 300, -800, 0, 0, 0)", startTimer(t)]}
                  - {wait_until: "timeGreater(*t, 2)", then: [popCam()], goto: stop}
            threads: {one: {script: cam, args: [me]}}
            """, File.ReadAllBytes(msn));
        var program = new I76.Formats.Mission.MissionFile(msn, cam).ReadFsmProgram()!;
        Assert.Equal(I76.Sim.Fsm.CoopCameras.Kind.Personal, I76.Sim.Fsm.CoopCameras.Analyze(program, a => a == 0).Single().Kind);
    }

    [Fact]
    public void S5_TripInventoryFitsRepairsAndCarriesSalvage()
    {
        var vfs = SimFixture.Vfs();
        var db = I76.Sim.Trip.PartsDatabase.Build(vfs);
        var car = I76.Sim.Trip.TripCar.FromVcf(vfs.Read("vppirna1.vcf"), n => VehicleFactory.EngineCompId(vfs, n));
        var inv = I76.Sim.Trip.TripInventory.FromCar(car, db, vfs);
        Assert.Equal("Red box", inv.MakeModel.Trim());
        Assert.Equal(1500f, inv.VehicleMass);
        Assert.Contains(inv.Nodes, n => n.Part.Type == I76.Sim.Trip.PartsDatabase.TypeEngine && n.Part.Id == "Box engine");
        Assert.Contains(inv.Nodes, n => n.Part.Type == I76.Sim.Trip.PartsDatabase.TypeWheel);
        // Buying: a catalogue part fitted on the first weapon slot replaces what stood there.
        int gun = inv.Slots.FindIndex(x => x.Type == I76.Sim.Trip.PartsDatabase.TypeFront);
        var rockets = db.ByStem("grkt.gdf")!;
        inv.Install(gun, new I76.Sim.Trip.PartNode(rockets, rockets.MaxHp, I76.Sim.Trip.PartState.Van), catalogue: true);
        Assert.Same(rockets, inv.InSlot(gun)!.Part);
        var engine = inv.Nodes.First(n => n.Part.Type == I76.Sim.Trip.PartsDatabase.TypeEngine);
        engine.Health = 10;
        Assert.True(inv.QueueRepair(engine));
        inv.MissionWon(null, [new("gmlight.gdf", 40)], db, () => 0);
        Assert.Equal(engine.Part.MaxHp, engine.Health);
        Assert.Contains(inv.Nodes, n => n.State == I76.Sim.Trip.PartState.Field && n.Part.Stem == "gmlight.gdf" && n.Health == 40);
        // A mission state with no entry for a fitted gun's hardpoint leaves that gun's health as it was.
        inv.ApplyState(inv.State() with { Weapons = [] });
        Assert.Equal(rockets.MaxHp, inv.InSlot(gun)!.Health);
        var back = I76.Sim.Trip.TripInventory.Load(inv.Save(), db, vfs)!;
        Assert.Equal(inv.Nodes.Count, back.Nodes.Count);
    }

    [Fact]
    public void S6_CarChecksAndWeaponRestrictions()
    {
        var vfs = SimFixture.Vfs();
        var db = I76.Sim.Trip.PartsDatabase.Build(vfs);
        Assert.NotNull(I76.Sim.Trip.CarConfigCheck.Check(vfs, db, "vppirna", vfs.Read("vppirna1.vcf"), out var error));
        Assert.Equal("", error);
        var ban = I76.Sim.Trip.WeaponRestrictions.Parse("2:2, nitrousoxide", vfs, out error);
        Assert.Equal("", error);
        Assert.Equal(["grkt.gdf"], ban.Violations(vfs, ["gmlight.gdf", "grkt.gdf"]));
        Assert.Equal([2], ban.SpecialViolations([2, 3]));
        I76.Sim.Trip.WeaponRestrictions.Parse("lasers", vfs, out error);
        Assert.Contains("lasers", error);
    }

    [Fact]
    public void S7_DamageWearsAndKillsACar()
    {
        var (_, setup) = SimFixture.Build();
        var enemy = setup.World.Vehicles.First(v => v != setup.World.Player);
        float before = enemy.Health!.HealthPercent();
        var hit = new DamagePacket { Mask = 1, Attacker = setup.World.Player, Kind = I76.Sim.Damage.DamageKind.Shot };
        hit.Ch[0] = 30;
        setup.Damage.Apply(enemy, hit, new System.Numerics.Vector3(0, 0.5f, 2));
        Assert.True(enemy.Health.HealthPercent() < before);
        // A tyre, brake or suspension nicked for 3 hit points keeps nearly all its grip or strength.
        var (tyre, brake, susp) = (enemy.Health.Wheels.First(), enemy.Health.Brake!, enemy.Health.Suspension!);
        float grip = tyre.Wheel.Grip;
        foreach (var part in new I76.Sim.Damage.Part[] { tyre, brake, susp })
        {
            var nick = new DamagePacket { Mask = 1 };
            nick.Ch[0] = 3;
            part.Apply(nick);
        }
        Assert.Equal(grip * tyre.Hp / tyre.Max, tyre.Wheel.Grip, 0.001f);
        Assert.InRange(enemy.P.BrakeStrength, 0.9f, 1f);
        Assert.InRange(enemy.P.ChassisGrip, 0.9f, 1f);
        // A worn part is the health, in percent: half an engine is half health.
        enemy.Health.Engine!.Hp = enemy.Health.Engine.Max / 2;
        Assert.Equal(0.5f, enemy.Health.GaugeFraction(), 0.02f);
        var killed = new List<Vehicle>();
        setup.Damage.Killed += killed.Add;
        setup.Damage.Destroy(enemy);
        Assert.True(I76.Sim.Damage.DamageModel.IsDead(enemy));
        Assert.Equal([enemy], killed);
        Assert.Contains(setup.Combat.Events, e => e is Explosion);
        Assert.Contains(setup.Damage.Events, e => e is I76.Sim.Damage.VehicleKilled k && k.Vehicle == enemy);
        // Shots wear the house part they strike, which its health reads.
        var s = SimFixture.Session();
        var car = s.World.Player!;
        var house = s.Setup.Statics.Objects.First(o => o.Centre.X > 1300);
        car.Pos = new(1300, 10, 1280);
        car.Rot = new(new(0, 0, -1), System.Numerics.Vector3.UnitY, new(1, 0, 0));
        for (int i = 0; i < 100; i++) s.Tick([new CarInput { Buttons = CarButtons.Fire }]);
        Assert.InRange(house.HealthPercent(), 1f, 99f);
        // A destroyed part soaks a quarter of its maximum and hands the rest back to spill on.
        var d = SimFixture.Build().Item2.World.Player!.Health!;
        int slot = d.Rows[0].First(i => i >= 0 && i != 6 && d.Slots[i] is not null);
        var wreck = d.Slots[slot]!;
        wreck.Hp = 0;
        var rest = new DamagePacket { Mask = 1 };
        rest.Ch[0] = wreck.Max;
        int left = d.ComponentLoop(0, rest, false, 100, I76.Sim.Rng.CrtRand.Oracle([d.Rows[0].IndexOf(slot)]), out _, out _, out _);
        Assert.Equal(wreck.Max - wreck.Max / 4, left);
    }

    [Fact]
    public void S8_PlayerInputIsShaped()
    {
        var q = new CommandQueue();
        q.Push(CarCommands.Lights | CarCommands.Reverse);
        q.Push(CarCommands.Reverse);
        Assert.Equal(CarCommands.Lights | CarCommands.Reverse, q.Take());
        Assert.Equal(CarCommands.Reverse, q.Take());
        var typer = new CheatTyper();
        Cheat got = Cheat.None;
        foreach (char c in "xgetdown") got = typer.Push(0x300 | c);
        Assert.Equal(Cheat.GetDown, got);
        Assert.Equal(CarCommands.CheatGetDown, CheatTyper.Command(got));
        var input = new CarInput { Buttons = CarButtons.ThrottleUp | CarButtons.Hardpoint3, Commands = CarCommands.Target, Steer = -5 };
        Span<byte> b = stackalloc byte[CarInput.Size];
        input.Write(b);
        Assert.Equal(input, CarInput.Read(b));
        Assert.Equal(30000, new I76.Net.InputQueue().Check(SimFixture.Throttle()).Throttle);
        Assert.True(input.Hardpoint(2));
        var state = new DriverState();
        float throttle = 0, steer = 0;
        KeyRamp.Apply(ref state, input, 0.05f, null, ref throttle, ref steer);
        Assert.True(throttle > 0);
    }

    [Fact]
    public void S9_AMeleeScoresKillsAndEnds()
    {
        var rules = new I76.Sim.Missions.MeleeRules { Kind = I76.Sim.Missions.MeleeKind.DeathMatch, Goal = I76.Sim.Missions.MeleeGoal.Kills, GoalValue = 1 };
        var (_, setup) = SimFixture.Build("m05", ["vcgcour1.vcf"], rules);
        var game = setup.Melee!;
        game.Start();
        Assert.Equal(2, game.Players.Count);
        Assert.Equal(2, setup.World.Vehicles.Count);
        Assert.Equal(8, game.Spawns.Count);
        var (me, bot) = (game.Players[0], game.Players[1]);
        Assert.True(bot.IsBot && !me.IsBot);
        Assert.True(I76.Sim.Missions.BotNames.IsBot(bot.Name));
        Assert.Same(setup.World.Player, me.Car);
        for (int i = 0; i < 500 && !I76.Sim.Damage.DamageModel.IsDead(bot.Car); i++)
        {
            var shot = new DamagePacket { Mask = 7, Attacker = me.Car };
            shot.Ch[0] = shot.Ch[1] = shot.Ch[2] = shot.Ch[3] = 500;
            setup.Damage.Apply(bot.Car, shot, new System.Numerics.Vector3(0, 0.5f, 2));
        }
        Assert.True(I76.Sim.Damage.DamageModel.IsDead(bot.Car), $"flags {bot.Car.Flags} hp {bot.Car.Health?.HealthPercent()} deaths {bot.Deaths}");
        Assert.Equal(1, me.Kills);
        Assert.Equal(100, me.Score);
        Assert.Equal(1, bot.Deaths);
        game.Frame(0.05f);
        Assert.True(game.Over);
    }

    [Fact]
    public void S10_DevToolsTeleportRepairAndGodMode()
    {
        var s = SimFixture.Session();
        var car = s.World.Player!;
        Assert.True(DevTools.Teleport(s, car, 1300, 1300, 90));
        Assert.Equal(1300, car.Pos.X, 3);
        car.Health!.Armour[0] = 1;
        Assert.True(DevTools.Repair(s, car));
        Assert.Equal(car.Health.ArmourMax[0], car.Health.Armour[0]);
        Assert.True(DevTools.SetGodMode(s, true));
        Assert.True(DevTools.GodMode(s));
        Assert.NotEmpty(DevLandmarks.Of(s, (1280, 1180, 0)));
    }
}
