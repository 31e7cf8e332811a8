using Xunit;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using I76.Formats.Assembly;
using I76.Formats.Mission;
using I76.Formats.Vfs;
using I76.Net;
using I76.Net.Hud;
using I76.Server;
using I76.Sim.Missions;
using I76.Sim.Session;

namespace I76.Tests.Net;

public class SessionTests
{
    [Fact] // N5
    public void When_the_host_leaves_the_successor_takes_over_and_the_others_rejoin_it()
    {
        // On an add-on arena: each player readies the map offered on joining, and is not offered it again on rejoining.
        File.Copy(Path.Combine(ClientTests.Tiny.Value, "miss16", "m05.msn"), Path.Combine(ClientTests.Tiny.Value, "ADDON", "x05.msn"), true);
        var s = ClientTests.Serve(o => o with { HostMigration = true, Arena = "x05", Bots = 1 });
        using var standby = new MigrationStandby(ClientTests.Tiny.Value, _ => { });
        using MeleeClient heir = new() { CanHost = true, Standby = standby }, other = new();
        heir.Connect("127.0.0.1", s.Port, "Ivy", "vppirna1.vcf");
        Assert.True(Loop.Until(() => heir.State == ClientState.MapOffered, heir.Poll));
        heir.ReadyMap();
        Assert.True(Loop.Until(() => heir.State == ClientState.Joined && heir.MigrationLink is { States: > 0 }, heir.Poll));
        // One told of the successor and then booted hears why, and the host goes on without the car.
        using MeleeClient kit = ClientTests.Join(s, "Kit");
        Assert.True(Loop.Until(() => kit.State == ClientState.MapOffered, heir.Poll, kit.Poll));
        kit.ReadyMap();
        Assert.True(Loop.Until(() => kit.Successor != null, heir.Poll, kit.Poll));
        Assert.Null(s.Kick("Kit"));
        Assert.True(Loop.Until(() => kit.State == ClientState.Disconnected, heir.Poll, kit.Poll));
        Assert.Equal(Protocol.Booted, kit.Reason);
        // One who joins after the successor was named is told it too; under a name taken ("Ivy 2"), they rejoin by that one.
        other.Connect("127.0.0.1", s.Port, "Ivy", "vppirna1.vcf");
        Assert.True(Loop.Until(() => other.State == ClientState.MapOffered, heir.Poll, other.Poll));
        other.ReadyMap();
        Assert.True(Loop.Until(() => other.Successor != null, heir.Poll, other.Poll));
        // One who never comes back to the new host: their car is given up.
        using MeleeClient lee = ClientTests.Join(s, "Lee");
        Assert.True(Loop.Until(() => lee.State == ClientState.MapOffered, heir.Poll, lee.Poll));
        lee.ReadyMap();
        Assert.True(Loop.Until(() => lee.Successor != null, heir.Poll, other.Poll, lee.Poll));
        int states = heir.MigrationLink!.States;
        // The other predicts its car throughout; after the rejoin it waits for a state that answers one of its inputs,
        // since the new host's first ones answer none and have nothing to replay onto.
        var vfs = new AssetVfs(new GameInstall(ClientTests.Tiny.Value));
        var asm = new ModelAssembler(vfs);
        var mirror = new ClientWorld(MissionSetup.Build(vfs, new MissionWorld(vfs, asm, vfs.Install.FindMission("m05")!), asm, null, default, false, null, [], new MeleeRules { Network = true }), other.Accept!);
        var p = new OwnCarPredictor(mirror, other);
        bool blind = false;
        void Drive()
        {
            // After the rejoin nothing is sent before the new host's first state, so that one answers no input.
            other.Poll();
            if (other.Migrations == 0 || other.NewestTick > 0) { other.SendInput(default); p.Step(other.InputTick, default); }
            bool ready = p.Ready; int n = p.Reconciles;
            mirror.Advance(0.005, other); p.Reconcile();
            blind |= ready && p.Reconciles > n && other.AckedInput == 0;
        }
        // Ticks logged after the state: the new host steps them again and goes on from the newest one seen.
        Assert.True(Loop.Until(() => heir.MigrationLink.States > states && heir.MigrationLink.Log.Count > 10 && p.Ready, heir.Poll, Drive));
        s.Dispose();
        uint seen = heir.NewestTick;
        Assert.True(Loop.Until(() => heir.BecameHost && other.Migrations == 1 && other.State == ClientState.Joined, heir.Poll, Drive));
        int before = p.Reconciles;
        Assert.True(Loop.Until(() => p.Reconciles > before + 2, heir.Poll, Drive));
        Assert.False(blind);
        Assert.True(heir.RejoinAccept!.ServerTick >= seen);
        Assert.Equal(2, standby.Server!.Invoke(h => h.Seats.Count));
        Assert.Equal("Dusty (bot)", standby.Server.Invoke(h => h.Bots.Single().Name));
        Assert.True(Loop.Until(() => standby.Server.Invoke(h => h.Game!.Players.Count) == 3, heir.Poll, Drive));
        // The new host steps the players' cars as the players predict them: as humans', in full.
        Assert.True(standby.Server.Invoke(h => h.Seats.All(s => h.Setup.World.IsHuman(s.Actor.Car) && !h.Setup.World.IsFar(s.Actor.Car))));
    }

    [Fact]
    public void A_map_piece_out_of_place_or_a_file_that_fails_its_check_is_refused()
    {
        var dir = Directory.CreateTempSubdirectory("n002map").FullName;
        try
        {
            var bytes = new byte[100];
            var f = new MapOfferFile("a.msn", 100, SHA256.HashData(bytes));
            var offer = new MapOffer("a.msn", MapFileSet.HashOf("a.msn", [(f.Name, 100L, f.Sha256)]), true, "", [f]);
            using var d = new MapDownload(new MapCache(dir), offer);
            Assert.Throws<WireException>(() => d.Add(new MapChunk(0, 10, bytes.AsMemory(10, 20))));
            d.Add(new MapChunk(0, 0, bytes.AsMemory(0, 60)));
            var wrong = new byte[40];
            wrong[0] = 1;
            Assert.Throws<InvalidDataException>(() => d.Add(new MapChunk(0, 60, wrong)));
            Assert.False(d.Complete);
            // The file that failed its check is asked for again from its start.
            Assert.Equal((0, 0u), Assert.Single(d.Request().From));
            // A cached copy whose file changed is fetched again and replaced.
            Directory.CreateDirectory(d.Cache.Dir(offer.Hash));
            File.WriteAllBytes(Path.Combine(d.Cache.Dir(offer.Hash), "a.msn"), wrong);
            using var again = new MapDownload(d.Cache, offer);
            again.Add(new MapChunk(0, 0, bytes));
            Assert.Equal(d.Cache.Dir(offer.Hash), again.Done);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact] // N7
    public void Voice_goes_through_opus_and_the_jitter_buffer_in_order()
    {
        var enc = new VoiceEncoder();
        var jitter = new JitterBuffer();
        var tone = new float[Lan.Voice.FrameSamples];
        for (int i = 0; i < tone.Length; i++) tone[i] = 0.5f * MathF.Sin(i * 0.3f);
        // Six frames, sent up and read back, arriving with 2 and 3 swapped and 4 lost.
        var frames = new List<VoicePacket>();
        for (ushort s = 0; s < 6; s++)
        {
            var w = new NetWriter();
            new VoicePacket(0, s, VoiceFlags.Talking | (s == 5 ? VoiceFlags.End : 0), enc.Encode(tone)).WriteUp(w);
            var r = new NetReader(w.Span[1..]);
            frames.Add(VoicePacket.ReadUp(ref r, 3));
        }
        foreach (var p in new[] { frames[0], frames[1], frames[3], frames[2], frames[5] }) jitter.Push(p.Seq, p.Flags, p.Opus);
        var kinds = Enumerable.Range(0, 7).Select(_ => jitter.Pull()).ToList();
        Assert.Equal([JitterKind.Frame, JitterKind.Frame, JitterKind.Frame, JitterKind.Frame, JitterKind.Lost, JitterKind.Frame, JitterKind.End],
            kinds.Select(k => k.Kind));
        Assert.Equal(frames[2].Opus, kinds[2].Opus);
        var dec = new VoiceDecoder();
        var pcm = new float[Lan.Voice.FrameSamples];
        dec.Decode(kinds[0].Opus, false, pcm);
        dec.Decode(kinds[1].Opus, false, pcm);
        Assert.True(pcm.Max(MathF.Abs) > 0.1f);
    }

    [Fact]
    public void A_voice_frame_past_the_payload_cap_is_refused()
    {
        var w = new NetWriter();
        new VoicePacket(1, 1, VoiceFlags.Talking, new byte[Lan.Voice.PayloadMax + 1]).WriteDown(w);
        Assert.Throws<WireException>(() => { var r = new NetReader(w.Span[1..]); VoicePacket.ReadDown(ref r); });
    }

    [Fact] // N8
    public void The_lag_proxy_delays_and_drops()
    {
        using var echo = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        _ = Task.Run(async () => { while (true) { var r = await echo.ReceiveAsync(); await echo.SendAsync(r.Buffer, r.RemoteEndPoint); } });
        using var proxy = new LagProxy((IPEndPoint)echo.Client.LocalEndPoint!, 60, 0);
        using var me = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var sw = System.Diagnostics.Stopwatch.StartNew();
        me.Send([1, 2, 3], 3, new IPEndPoint(IPAddress.Loopback, proxy.Port));
        var back = me.ReceiveAsync().Wait(10000);
        Assert.True(back);
        Assert.True(sw.ElapsedMilliseconds >= 110);   // 60 ms each way
        proxy.LossPercent = 100;
        me.Send([4], 1, new IPEndPoint(IPAddress.Loopback, proxy.Port));
        Assert.True(Loop.Until(() => proxy.Dropped == 1));
        Assert.Equal(2, proxy.Forwarded);
    }

    [Fact] // N10
    public void The_scoreboard_goes_as_deltas_and_ranks_for_the_hud()
    {
        var sent = new Dictionary<byte, PlayerRow>();
        var seen = new Dictionary<byte, PlayerRow>();
        PlayerRow Row(byte slot, string name, int score, int ping) => new(slot, name, 1, score, score, 0, (ushort)ping, slot + 10, true);
        Scoreboard Over(Scoreboard b) { var w = new NetWriter(); b.Write(w, sent); var r = new NetReader(w.Span[1..]); return Scoreboard.Read(ref r, seen); }

        Over(new Scoreboard(1, 5f, [Row(0, "Ann", 1, 50), Row(1, "Bob", 3, 80), Row(2, "Cy", 0, 20)]));
        var w2 = new NetWriter();
        var board = new Scoreboard(2, 6f, [Row(0, "Ann", 4, 53), Row(1, "Bob", 3, 80)]);
        board.Write(w2, new Dictionary<byte, PlayerRow>(sent));
        var now = Over(board);
        Assert.True(w2.Length < 20);   // only Ann's score and Cy's leaving went out
        Assert.Equal(["Ann", "Bob"], now.Players.Select(p => p.Name));
        Assert.Equal(50, now.Players[0].Ping);   // a move under PingStep stays what was sent

        var view = ScoreTable.Players(now.Players, new ScoreContext(MeleeKind.DeathMatch, false, 1, false, ScoreOrder.Ranked, 10), 0, _ => "");
        Assert.Equal(["Ann", "Bob"], view.Lines.Select(l => l.Name));
        Assert.Equal(">", view.Lines[1].Mark);

        var feed = new HudFeed();
        for (int i = 0; i < 6; i++) feed.Add(new FeedEntry(FeedKind.Kill, "kill", i * 0.1));
        Assert.Equal(HudFeed.Burst, feed.Lines.Count);
        Assert.Equal(2, feed.More);
    }
}
