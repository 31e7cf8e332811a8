using Xunit;
using I76.Formats.Assembly;
using I76.Formats.Mission;
using I76.Formats.Vfs;
using I76.Net;
using I76.Sim.Math;
using I76.Sim.Missions;
using LiteNetLib;

namespace I76.Tests.Net;

/// <summary>The client's mirror of the game (N1), on the tiny install's arena.</summary>
public class MirrorTests
{
    static readonly Lazy<string> Tiny = TinyInstalls.Once("net-tiny");

    [Fact] // N1
    public void The_mirror_draws_the_hosts_cars_where_its_snapshots_put_them()
    {
        var vfs = new AssetVfs(new GameInstall(Tiny.Value));
        var asm = new ModelAssembler(vfs);
        var world = new MissionWorld(vfs, asm, vfs.Install.FindMission("m05")!);
        var setup = MissionSetup.Build(vfs, world, asm, null, default, false, null, [], new MeleeRules { Network = true });
        using var host = new LoopbackHost();
        host.OnJoin = j => host.Send(w => new JoinAccept(0, 5, "m05.msn", 0, j.Car, false, 10, 0, 5,
            [new CarInfo(5, j.Car, 0, 0, j.Name), new CarInfo(6, "vcgcour1.vcf", -1, 0, "Bot")], []).Write(w));
        using var client = new MeleeClient();
        client.Connect("127.0.0.1", host.Port, "Ann", "vppirna1.vcf");
        Assert.True(Loop.Until(() => client.State == ClientState.Joined, host.Poll, client.Poll));
        var mirror = new ClientWorld(setup, client.Accept!);
        Assert.Equal([5, 6], mirror.Cars.Keys.Order());
        Assert.Same(setup.World.Player, mirror.Own!.Vehicle);

        // The bot drives along x at 10 m/s; twenty ticks of it arrive.
        for (uint t = 1; t <= 20; t++)
        {
            var bot = new CarState { Serial = 6, Generation = 1, Pos = new Double3(100 + t * 0.5, 12, 100), Vel = new(10, 0, 0), Rot = Rows.Identity };
            host.Send(w => ClientTests.WriteSnapshot(w, t, new CarState { Serial = 5, Generation = 1, Pos = new Double3(80, 12, 80), Rot = Rows.Identity }, bot),
                DeliveryMethod.Unreliable);
        }
        Assert.True(Loop.Until(() => client.NewestTick == 20, host.Poll, client.Poll));
        for (int i = 0; i < 5; i++) mirror.Advance(0.05, client);
        var drawn = mirror.Cars[6];
        Assert.True(drawn.Present);
        // Drawn where the track stands at the render tick, the host's clock a little delayed.
        Assert.InRange(drawn.Vehicle.Pos.X - (100 + 0.5 * mirror.RenderTick), -0.6, 0.6);
        Assert.InRange(drawn.Vehicle.Pos.X, 107.0, 112.5);
        Assert.Equal(100, drawn.Vehicle.Pos.Z, 1);
        Assert.Equal(80, mirror.Own.Vehicle.Pos.X, 1);

        // The own car's motion as the host stepped it: the prediction takes it up and runs on.
        var own = mirror.Own.Vehicle;
        var driver = mirror.Session.AddDriver(own);
        var motion = new NetWriter();
        OwnMotion.Capture(own, driver, true).Write(motion);
        mirror.Session.RemoveDriver(driver);
        host.Send(w =>
        {
            var f = new SnapFrame();
            SnapshotCodec.WriteHead(w, 21, 0, 0, null, null, motion.ToArray(), null, f);
            SnapshotCodec.WriteCars(w, 21, 0.05f, null, [], null, f);
            SnapshotCodec.WriteRounds(w, 21, 0.05f, null, [], null, f);
            SnapshotCodec.WriteTail(w, []);
        });
        Assert.True(Loop.Until(() => client.NewestTick == 21, host.Poll, client.Poll));
        var predictor = new OwnCarPredictor(mirror, client);
        predictor.Reconcile();
        Assert.True(predictor.Ready);
        Assert.Equal(1, predictor.Reconciles);
        predictor.Step(1, new I76.Sim.Session.CarInput { Throttle = 20000 });
        Assert.Equal(own.Pos, predictor.Pos);
    }
}
