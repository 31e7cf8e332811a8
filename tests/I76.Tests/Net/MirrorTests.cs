using Xunit;
using I76.Formats.Assembly;
using I76.Formats.Mission;
using I76.Formats.Vfs;
using I76.Net;
using I76.Sim.Missions;
using I76.Sim.Session;

namespace I76.Tests.Net;

/// <summary>The client's mirror of the game and the own car's prediction (N1), against the server on the tiny install's arena.</summary>
public class MirrorTests
{
    [Fact] // N1
    public void The_mirror_draws_the_hosts_cars_and_the_host_confirms_the_predicted_own_car()
    {
        using var s = ClientTests.Serve(o => o with { Bots = 1 });
        using var client = ClientTests.Join(s);
        Assert.True(Loop.Until(() => client.State == ClientState.Joined, client.Poll));
        var vfs = new AssetVfs(new GameInstall(ClientTests.Tiny.Value));
        var asm = new ModelAssembler(vfs);
        var world = new MissionWorld(vfs, asm, vfs.Install.FindMission("m05")!);
        var setup = MissionSetup.Build(vfs, world, asm, null, default, false, null, [], new MeleeRules { Network = true });
        // The bot is a wreck before the mirror first sees it: the mirror wrecks it too.
        s.Invoke(h => h.Bots[0].Player.Car.Flags |= I76.Sim.Vehicles.VehicleFlags.Destroyed);
        Assert.True(Loop.Until(() => client.Snapshots.Count > 0 && client.Snapshots.Values[0].Cars.Any(c => c.Serial != client.Accept!.CarSerial && (c.Flags & I76.Sim.Vehicles.VehicleFlags.Destroyed) != 0), client.Poll));
        var mirror = new ClientWorld(setup, client.Accept!);
        bool wrecked = false;
        Assert.Equal(2, mirror.Cars.Count);
        Assert.Same(setup.World.Player, mirror.Own!.Vehicle);

        // The player holds still and fires: the host sends the car's motion, then confirms it by the
        // prediction's hash, and counts the shots the prediction drew at once.
        var predictor = new OwnCarPredictor(mirror, client);
        var fire = new CarInput { Buttons = CarButtons.Fire };
        Assert.True(Loop.Until(() =>
        {
            client.SendInput(fire);
            predictor.Step(client.InputTick, fire);
            mirror.Advance(0.05, client);
            wrecked |= setup.Damage.Events.Any(e => e is I76.Sim.Damage.VehicleKilled k && k.Vehicle != mirror.Own!.Vehicle);
            predictor.Reconcile();
            Thread.Sleep(45);
            return predictor.Confirmed > 0 && predictor.Shots!.Predicted > 0;
        }, client.Poll), $"{predictor.Reconciles} reconciles, {predictor.Confirmed} confirmed, {predictor.Shots!.Predicted} shots");
        Assert.True(predictor.Ready);
        Assert.True(wrecked);
        var bot = mirror.Cars.Values.Single(m => m != mirror.Own);
        Assert.True(bot.Present);
        var at = s.Invoke(h => h.Bots[0].Player.Car.Pos);
        Assert.InRange(Math.Abs(bot.Vehicle.Pos.X - at.X) + Math.Abs(bot.Vehicle.Pos.Z - at.Z), 0, 10);
    }

    [Fact] // N1
    public void A_tracks_lag_settles_a_tenth_of_a_tick_a_tick_and_its_jump_fades()
    {
        var track = new CarTrack();
        track.Add(new CarState { SampleTick = 0 });
        track.Add(new CarState { SampleTick = 4 });   // a 4-tick gap asks for a lag of 3
        track.Step(6, 1, 0.05f);
        Assert.Equal(0.1, track.Extra, 6);
        track.Add(new CarState { SampleTick = 6, Pos = new(1, 0, 0) });   // moves what the last frame drew by 0.95 m
        track.Step(7, 1, 0.05f);
        Assert.InRange(track.Offset.Length(), 0.5, 0.7);   // e^-0.5 of it is left after a 0.05 s tick
    }
}
