using Xunit;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using I76.Formats.Mission;
using I76.Net;
using I76.Net.Hud;
using I76.Sim.Missions;
using I76.Sim.Session;

namespace I76.Tests.Net;

public class SessionTests
{
    sealed class Successor(Func<MigrationHandoff, LoopbackHost> start) : IHostSuccessor
    {
        public byte[]? Prepared;
        public MigrationHandoff? Handoff;
        public LoopbackHost? Host;
        public void Prepare(byte[] state) => Prepared = state;
        public Task TakeOver(MigrationHandoff h) { Handoff = h; Host = start(h); return Task.CompletedTask; }
    }

    [Fact] // N5
    public void The_named_successor_takes_the_game_over_and_rejoins_it()
    {
        var state = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
        var standby = new Successor(h => new LoopbackHost(h.Port)
        {
            // The new host lets the old seat back in with its token.
            Refuse = j => j.Rejoin is (0, 9) ? null : "not this seat",
        });
        var (host, client) = ClientTests.Joined();
        using var _c = client;
        client.CanHost = true;
        client.Standby = standby;
        host.Send(w => new SuccessorInfo(0, "Ann", [], 7, 9, "Host").Write(w));
        foreach (int at in new[] { 0, 1100, 2200 })
            host.Send(w => MigrationBuffer.WriteStatePiece(w, 1, 40, state, at, Math.Min(1100, state.Length - at)));
        host.Send(w => MigrationBuffer.WriteLog(w, 41, false, true, [(0, new CarInput { Steer = 5 })]));
        Assert.True(Loop.Until(() => client.MigrationLink?.Log.Count == 1, host.Poll, client.Poll));
        Assert.Equal(state, standby.Prepared);

        var bye = new LiteNetLib.Utils.NetDataWriter();
        bye.Put(HostMigration.HostLeavingReason);
        host.Net.DisconnectPeer(host.Peer!, bye);
        host.Poll();
        Assert.True(Loop.Until(() => client.Migrations == 1, host.Poll, client.Poll, () => standby.Host?.Poll()));
        host.Dispose();
        standby.Host!.Dispose();
        Assert.True(client.BecameHost);
        Assert.Equal(ClientState.Joined, client.State);
        Assert.Equal(state, standby.Handoff!.State);
        Assert.Equal(41u, Assert.Single(standby.Handoff.Log).Tick);
        Assert.Equal((short)5, standby.Handoff.Log[0].Inputs[0].Steer);
    }

    [Fact] // N6
    public void A_map_the_joiner_lacks_comes_down_in_chunks_and_is_checked()
    {
        var dir = Directory.CreateTempSubdirectory("n002map").FullName;
        try
        {
            var files = new Dictionary<string, byte[]> { ["mymap.msn"] = RandomNumberGenerator.GetBytes(2500), ["mymap.ter"] = RandomNumberGenerator.GetBytes(700) };
            var list = files.Select(f => new MapOfferFile(f.Key, (uint)f.Value.Length, SHA256.HashData(f.Value))).ToList();
            var offer = new MapOffer("mymap.msn", MapFileSet.HashOf("mymap.msn", list.Select(f => (f.Name, (long)f.Size, f.Sha256))), true, "", list);
            using var host = new LoopbackHost();
            host.OnJoin = _ => host.Send(w => offer.Write(w));
            using var client = new MeleeClient();
            client.Connect("127.0.0.1", host.Port, "Ann", "car.vcf");
            Assert.True(Loop.Until(() => client.State == ClientState.MapOffered, host.Poll, client.Poll));
            client.DownloadMap(new MapCache(Path.Combine(dir, "cache")));
            Assert.True(Loop.Until(() => host.Of(MsgType.MapRequest).Count == 1, host.Poll, client.Poll));
            var r = new NetReader(host.Of(MsgType.MapRequest)[0]);
            foreach (var (file, from) in MapRequest.Read(ref r).From)
            {
                var bytes = files[list[file].Name];
                for (int at = (int)from; at < bytes.Length; at += 1000)
                    host.Send(w => MapChunk.Write(w, file, (uint)at, bytes.AsSpan(at, Math.Min(1000, bytes.Length - at))));
            }
            Assert.True(Loop.Until(() => host.Of(MsgType.MapReady).Count == 1, host.Poll, client.Poll));
            Assert.Equal(offer.Hash, host.Of(MsgType.MapReady)[0]);
            foreach (var (name, bytes) in files) Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(client.MapDir!, name)));
        }
        finally { Directory.Delete(dir, true); }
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
