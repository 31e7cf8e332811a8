using Xunit;
using I76.Net;
using I76.Sim.Math;
using I76.Sim.Session;
using LiteNetLib;

namespace I76.Tests.Net;

public class ClientTests
{
    internal static void WriteSnapshot(NetWriter w, uint tick, params CarState[] cars)
    {
        var f = new SnapFrame();
        SnapshotCodec.WriteHead(w, tick, tick, 0, null, null, null, null, f);
        SnapshotCodec.WriteCars(w, tick, 0.05f, null, [.. cars.Select(c => (c.Serial, c.Rec(tick)))], null, f);
        SnapshotCodec.WriteRounds(w, tick, 0.05f, null, [], null, f);
        SnapshotCodec.WriteTail(w, []);
    }

    internal static (LoopbackHost Host, MeleeClient Client) Joined()
    {
        var host = new LoopbackHost();
        var client = new MeleeClient();
        client.Connect("127.0.0.1", host.Port, "Ann", "car.vcf");
        Assert.True(Loop.Until(() => client.State == ClientState.Joined, host.Poll, client.Poll));
        return (host, client);
    }

    [Fact] // N1
    public void A_client_is_accepted_sends_input_and_reads_snapshots_and_events()
    {
        var (host, client) = Joined();
        using var _h = host; using var _c = client;
        Assert.Equal("Ann", host.Request!.Name);
        Assert.Equal(5, client.Accept!.CarSerial);

        client.SendInput(new CarInput { Throttle = 1000 });
        Assert.True(Loop.Until(() => host.Of(MsgType.Input).Count > 0, host.Poll, client.Poll));
        var r = new NetReader(host.Of(MsgType.Input)[0]);
        var input = InputMessage.Read(ref r);
        Assert.Equal(1u, input.Tick);
        Assert.Equal(1000, input.Inputs[0].Throttle);

        var car = new CarState { Serial = 5, Pos = new Double3(10, 2, -30), Rot = Rows.AboutY(0.5f) };
        host.Send(w => WriteSnapshot(w, 7, car), DeliveryMethod.Unreliable);
        host.Send(w => new EventBatch(7, [new ChatEvent(-1, "hello"), new KillEvent(5, 0, 2)]).Write(w));
        Assert.True(Loop.Until(() => client.Snapshots.Count == 1 && client.Events.Count == 1, host.Poll, client.Poll));
        var got = client.Snapshots[7].Cars.Single();
        Assert.Equal(10, got.Pos.X, 2);
        Assert.Equal(-30, got.Pos.Z, 2);
        Assert.Equal(car.Rot.Forward.X, got.Rot.Forward.X, 3);
        Assert.Equal(7u, client.NewestTick);
        var events = client.Events.Dequeue();
        Assert.Equal("hello", Assert.IsType<ChatEvent>(events.Events[0]).Text);
        Assert.Equal(new KillEvent(5, 0, 2), events.Events[1]);
    }

    [Fact]
    public void A_refused_join_says_why()
    {
        using var host = new LoopbackHost { Refuse = j => j.Password == "" ? Protocol.NeedsPassword : null };
        using var client = new MeleeClient();
        client.Connect("127.0.0.1", host.Port, "Ann", "car.vcf");
        Assert.True(Loop.Until(() => client.State == ClientState.Rejected, host.Poll, client.Poll));
        Assert.Equal(Protocol.NeedsPassword, client.Reason);
    }

    [Fact]
    public void A_peer_may_self_destruct_reset_and_stamp_but_not_cheat_or_skip()
    {
        var sent = new CarInput { Commands = CarCommands.SelfDestruct | CarCommands.ResetUpright | CarCommands.Stamper | CarCommands.Special1
            | CarCommands.CheatGetDown | CarCommands.Poetry | CarCommands.SkipLatch };
        Assert.Equal(CarCommands.SelfDestruct | CarCommands.ResetUpright | CarCommands.Stamper | CarCommands.Special1, new InputQueue().Check(sent).Commands);
        Assert.True(new InputQueue { AllowSkip = true }.Check(sent).Has(CarCommands.SkipLatch));
    }

    [Fact]
    public void A_bad_packet_is_counted_and_the_game_goes_on()
    {
        var (host, client) = Joined();
        using var _h = host; using var _c = client;
        host.Send(w => w.U8(250));                                                // no such message
        host.Send(w => { w.U8((byte)MsgType.Events); w.U32(1); w.VarU(3); });       // three events promised, none there
        host.Send(w => new EventBatch(2, [new ChatEvent(0, "still here")]).Write(w));
        Assert.True(Loop.Until(() => client.Events.Count == 1, host.Poll, client.Poll));
        Assert.Equal(2, client.Malformed);
        Assert.Equal(ClientState.Joined, client.State);
    }

    [Fact] // N11
    public void The_coop_lobby_comes_and_goes_over_the_wire()
    {
        using var host = new LoopbackHost();
        host.OnJoin = j => host.Send(w => new LobbyState("coop1.msn", 4, 1, 0, 2,
            [new LobbyMember(0, "Host", "car.vcf", true), new LobbyMember(1, j.Name, "", false)]).Write(w));
        using var client = new MeleeClient();
        client.Connect("127.0.0.1", host.Port, "Ann", Protocol.MissionCar);
        Assert.True(Loop.Until(() => client.State == ClientState.InLobby, host.Poll, client.Poll));
        Assert.Equal("Ann", client.Lobby!.Me!.Name);
        Assert.False(client.Lobby.IsHost);

        client.SendLobbySet(true, "van.vcf", [1, 2]);
        client.SendLobbyStart(false);
        host.Send(w => new LobbyChat("Host", "ready?").Write(w));
        Assert.True(Loop.Until(() => host.Of(MsgType.LobbyStart).Count > 0 && client.LobbyLines.Count > 0, host.Poll, client.Poll));
        var r = new NetReader(host.Of(MsgType.LobbySet)[0]);
        var set = LobbySet.Read(ref r);
        Assert.True(set.Ready);
        Assert.Equal("van.vcf", set.Car);
        Assert.Equal(new byte[] { 1, 2 }, set.Config);
        Assert.Equal("ready?", client.LobbyLines.Dequeue().Text);
    }

    [Fact] // N9
    public void A_bot_steers_at_the_nearest_car_and_fires_when_it_is_ahead()
    {
        var (host, client) = Joined();
        using var _h = host; using var _c = client;
        var me = new CarState { Serial = 5, Rot = Rows.Identity };
        host.Send(w => WriteSnapshot(w, 3, me, new CarState { Serial = 6, Pos = new Double3(50, 0, 0), Rot = Rows.Identity }));
        Assert.True(Loop.Until(() => client.Snapshots.Count == 1, host.Poll, client.Poll));
        var bot = new BotDriver(false, 1);
        var turn = bot.Next(client);
        Assert.True(turn.Steer < 0);
        Assert.Equal(0, (int)(turn.Buttons & CarButtons.Weapon));

        host.Send(w => WriteSnapshot(w, 4, me, new CarState { Serial = 6, Pos = new Double3(0, 0, 100), Rot = Rows.Identity }));
        Assert.True(Loop.Until(() => client.Snapshots.Count == 2, host.Poll, client.Poll));
        var ahead = bot.Next(client);
        Assert.Equal(0, ahead.Steer);
        Assert.NotEqual(0, (int)(ahead.Buttons & CarButtons.Weapon));
    }
}
