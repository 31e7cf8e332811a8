/*
 * Runs xUnit checks on the simulation's rules. Sessions built the same way and ticked with the
 * same inputs must agree, and snapshots must refuse a session with another rate, build or byte
 * format. The checks also cover melee goal scoring, ground queries and angle wrapping, coop-gate
 * detection in mission bytecode, and road routing. Melee snapshots must rebuild their cars on
 * restore, bots must fire, and a FrameStarting hook must be able to drive the car.
 */
using System.Numerics;
using I76.Sim.Ai;
using I76.Sim.Missions;
using I76.Sim.Save;
using I76.Sim.Session;
using I76.Sim.Weapons;
using Xunit;

namespace I76.Tests.Sim;

/// <summary>The rules the jobs rest on: determinism, the snapshot's refusals, scoring.</summary>
public class SimRuleTests
{
    [Fact]
    public void TwoRunsWithTheSameInputsAgree()
    {
        var a = SimFixture.Session();
        var b = SimFixture.Session();
        for (int i = 0; i < 30; i++)
        {
            // Both sessions get the same input struct each tick, so any difference in their states
            // comes from the simulation itself; Fire is added on ticks 0, 7, 14, 21 and 28.
            var input = new CarInput { Buttons = CarButtons.Analog | (i % 7 == 0 ? CarButtons.Fire : 0), Throttle = 20000, Steer = 32000 };
            a.Tick([input]);
            b.Tick([input]);
        }
        // At full lock the car slides, its tyres holding the spin down.
        Assert.InRange(a.World.Player!.AngVel.Y, -3, 3);
        Assert.Equal(a.StateHash(), b.StateHash());
        // Besides the hash, the full dumps must also match.
        Assert.Equal(StateDump.Of(a), StateDump.Of(b));
    }

    [Fact]
    public void RestoreRefusesAnotherRateOrBuild()
    {
        var s = SimFixture.Session();
        var snap = s.Snapshot();
        var (_, setup) = SimFixture.Build();
        // A fresh setup at another rate must reject the snapshot taken at the fixture's rate.
        var faster = new SimSession(setup, SessionOptions.SinglePlayer, SimRate.R40);
        Assert.Throws<SnapshotMismatchException>(() => faster.Restore(snap));
        var (_, setup2) = SimFixture.Build();
        // Same rate but another mission: the exception message must name the mission it met.
        var other = new SimSession(setup2, SessionOptions.SinglePlayer, SimRate.R20) { Build = new SessionBuild { Mission = "t02" } };
        var ex = Assert.Throws<SnapshotMismatchException>(() => other.Restore(snap));
        Assert.Contains("t02", ex.Message);
        // Three arbitrary bytes are not a snapshot at all, which raises a format error rather than
        // a mismatch.
        Assert.Throws<SnapshotFormatException>(() => s.Restore([1, 2, 3]));
    }

    [Fact]
    public void EveryFieldOfTheSessionTypesIsAudited()
    {
        var audit = SaveAudit.All;
        foreach (var t in new[] { typeof(SimSession), typeof(Combat), typeof(MeleeGame), typeof(Driver), typeof(MeleePlayer) })
        {
            var named = audit.Of(t);
            Assert.NotNull(named);
            // Any field added to one of these five types without an audit entry under its NameOf
            // key fails here, and the message names the type and field.
            foreach (var f in SaveAudit.FieldsOf(t))
                Assert.True(named!.ContainsKey(SaveAudit.NameOf(f)), $"{t.Name}.{SaveAudit.NameOf(f)} is not audited");
        }
    }

    [Fact]
    public void S9_TheGoalResolvesFromTheKind()
    {
        // Race resolves to Laps and Ctf to Captures; MaxScore passes through as the goal value by
        // default, but a Race reports 0 whatever MaxScore says.
        Assert.Equal(MeleeGoal.Laps, new MeleeRules { Kind = MeleeKind.Race }.ResolvedGoal);
        Assert.Equal(MeleeGoal.Captures, new MeleeRules { Kind = MeleeKind.Ctf }.ResolvedGoal);
        Assert.Equal(250, new MeleeRules { MaxScore = 250 }.ResolvedValue);
        Assert.Equal(0, new MeleeRules { Kind = MeleeKind.Race, MaxScore = 250 }.ResolvedValue);
        // A captures match reads the best member, not the team's total.
        var rows = new[] { (1, 0, 2), (1, 0, 2), (2, 0, 3) };
        // The assertions read the first item as the team and the last as the count. Captures takes
        // the best single row, 3, while kills sum team 1's rows, 2 + 2 = 4, which beats team 2's
        // 3.
        Assert.Equal(3, GoalCount.Leader(MeleeGoal.Captures, true, rows));
        Assert.Equal(4, GoalCount.Leader(MeleeGoal.Kills, true, rows));
    }

    [Fact]
    public void TheGroundCarriesOnStructureRoofsAndHeadingsWrap()
    {
        var (_, setup) = SimFixture.Build();
        // The deck's top is at y 12 over x and z 1000 to 1010.
        var box = setup.Statics.AddBox("deck", 11, new Vector3(1000, 10, 1000), new Vector3(1010, 12, 1010));
        var ground = setup.Ground;
        // A probe at or a little under the deck stands on it; one well under it stays on the terrain.
        Assert.Equal(12f, ground.Query(1005, 12.2, 1005).Height, 3);
        Assert.Equal(12f, ground.Query(1005, 11.6, 1005).Height, 3);
        // At 10.5 the probe is too far below the top, so it gets the bare terrain height.
        Assert.Equal(ground.BareHeight(1005, 1005), ground.Query(1005, 10.5, 1005).Height, 3);
        // At x 1020 the probe is outside the box, so even at 12.2 it reads bare terrain.
        Assert.Equal(ground.BareHeight(1020, 1005), ground.Query(1020, 12.2, 1005).Height, 3);
        // The two headings lie 0.2 apart across the ±π seam, so the delta comes back as +0.2 and
        // not about −6.08.
        Assert.Equal(0.2f, AiDriver.AngleDelta(MathF.PI - 0.1f, -MathF.PI + 0.1f), 4);
    }

    [Fact]
    public void ACoopGateIsFoundByTheFormatsOpcodes()
    {
        // loadcell-inst (player cell), exec iswithin, branch-if-false past the body,
        // loadcell (the zone), exec triggergate, return: the numbers are 006's FsmOp.
        var code = new (uint, uint)[] { (5, unchecked((uint)-2)), (13, 0), (9, 5), (4, 2), (13, 1), (12, 0) };
        var p = new I76.Formats.Mission.FsmProgram(["iswithin", "triggergate"], [], [], [], [(0, 1, [0])], [42], code, true);
        var sites = I76.Sim.Fsm.CoopGates.Analyze(p, v => v == 42);
        var site = Assert.Single(sites).Value;
        // The test is the iswithin exec at index 1, and the gate is the triggergate exec at index
        // 4. ArgOp and Arg are taken from the (4, 2) load just before it.
        Assert.Equal((1, 4, 4u, 2), (site.Test, site.GatePc, site.ArgOp, site.Arg));
        // When no value satisfies the predicate, no site is reported.
        Assert.Empty(I76.Sim.Fsm.CoopGates.Analyze(p, v => v == 7));
    }

    [Fact]
    public void ARoadAnswersARouteAlongIt()
    {
        Vector3[] line = [.. Enumerable.Range(0, 11).Select(i => new Vector3(i * 10, 0, 0))];
        var road = new RoadNetwork([new RoadPiece { Points = line, Left = line, Centre = new Vector2(50, 0), End = true }]);
        // The goal lies 5 off the end of an eleven-point line from x 0 to 100. Every node but the
        // last is flagged 1, and the last is the goal itself with flag 0.
        var route = RoadRoute.TryRoute(road, 0, 0, 100, 5, 0)!;
        Assert.Equal(new PathNode(0, 0, 1), route[0]);
        Assert.Equal(new PathNode(100, 5, 0), route[^1]);
        Assert.All(route.SkipLast(1), n => Assert.Equal(1f, n.Flag));
        // Backwards too, and nothing for a goal far off the road.
        Assert.Equal(new PathNode(100, 0, 1), RoadRoute.TryRoute(road, 100, 0, 0, 0, 0)![0]);
        Assert.Null(RoadRoute.TryRoute(road, 0, 0, 100, 300, 0));
        // The grid search, whose open set stays ordered as cheaper routes are found, takes the road
        // beside it rather than three dear diagonals across the open ground.
        var search = PathSearch.Begin(new Vector2(1010, 1000), new Vector2(1040, 1030));
        while (!search.Step(new RoadAt(1000), false)) { }
        Assert.Contains(search.Chain(), n => n.Item3);
    }

    /// <summary>Open ground with one road along x = <paramref name="x"/>.</summary>
    private sealed class RoadAt(int x) : I76.Sim.Terrain.IGround
    {
        public (float Height, Vector3 Normal) Query(double px, double y, double z) => (0, Vector3.UnitY);
        /// <summary>
        /// Only the column whose truncated x equals the road's x has surface 2; all other ground is
        /// surface 0 and flat at height 0.
        /// </summary>
        public int SurfaceId(double px, double z) => (int)px == x ? 2 : 0;
        public I76.Sim.Terrain.Surface Surface(int id) => default;
    }

    [Fact]
    public void AMeleeRestoresIntoAFreshBuildMakingItsCarsAgain()
    {
        var (_, setup) = SimFixture.Build("m05", ["vcgcour1.vcf"]);
        setup.Melee!.Start();
        var s = new SimSession(setup, SessionOptions.SinglePlayer, SimRate.R20);
        for (int i = 0; i < 5; i++) s.Tick([]);
        var snap = s.Snapshot();
        ulong hash = s.StateHash();
        var (_, fresh) = SimFixture.Build("m05", ["vcgcour1.vcf"]);
        var t = new SimSession(fresh, SessionOptions.SinglePlayer, SimRate.R20);
        var r = t.Restore(snap);
        // The fresh build holds only the first player, so restore must create exactly one car. It
        // must be the second player's, with the same object now held by the melee.
        var made = Assert.Single(r.Created);
        Assert.Equal("vcgcour1.vcf", made.Definition);
        Assert.Equal(2, fresh.Melee!.Players.Count);
        Assert.Same(made, fresh.Melee.Players[1].Car);
        Assert.Equal(hash, t.StateHash());
    }

    [Fact]
    public void MeleeBotsAreArmedAndFire()
    {
        var (_, setup) = SimFixture.Build("m05", ["vcgcour1.vcf", "vcgcour1.vcf"]);
        setup.Melee!.Start();
        // Start must have given every vehicle weapons before any tick.
        Assert.All(setup.World.Vehicles, v => Assert.NotEmpty(v.Armory!.Weapons));
        var s = new SimSession(setup, SessionOptions.SinglePlayer, SimRate.R20);
        int shots = 0;
        // Clearing the events after each tick makes each shot count once.
        for (int i = 0; i < 200; i++) { s.Tick([]); shots += s.Combat.Events.OfType<ShotFired>().Count(); s.Combat.Events.Clear(); }
        Assert.True(shots > 0);
    }

    [Fact]
    public void AFrameStartingHookDrivesTheCarWithNoKeysHeld()
    {
        // The game's drive test sets the car's throttle from FrameStarting: the drivers' keys must not undo it.
        var s = SimFixture.Session();
        var car = s.World.Player!;
        // The hook sets the throttle before every tick, and the default inputs that follow must
        // not reset it to zero.
        s.FrameStarting += () => car.Throttle = 0.9999f;
        for (int i = 0; i < 60; i++) s.Tick([default]);
        Assert.True(car.Speed > 1, $"speed {car.Speed}, flags {car.Flags}");
    }
}
