using Xunit;
using AnetStandIn;
using I76.Net;
using I76.Net.Anet;
using I76.Sim.Missions;
using LiteNetLib;

namespace I76.Tests.Net;

/// <summary>Finding games: asking one directly, and the anet listings through the stand-in listing server on 127.0.0.1.</summary>
public class FindingTests
{
    static SessionInfo Info(string name) => new(42, 26, name, "test.msn", 1, 8, false, false, 10, 0f, false, []);

    [Fact] // N2
    public void A_game_asked_at_its_address_answers_with_its_listing()
    {
        using var host = new LoopbackHost { Info = Info("Ann's game") };
        using var browser = new SessionBrowser();
        browser.Ask("127.0.0.1", host.Port);
        Assert.True(Loop.Until(() => browser.Sessions.Count == 1, host.Poll, browser.Poll));
        var found = browser.Sessions[0];
        Assert.Equal("Ann's game", found.Info.Name);
        Assert.Equal(host.Port, found.EndPoint.Port);
        Assert.True(found.Ping >= 0);
    }

    internal static AnetGame Game(string name) => new(name, 8, 1, true,
        new I26SessionTag(26, false, false, false, false, MeleeKind.DeathMatch, 2, MeleeGoal.Kills, "test.msn").Write());

    internal static NetManager Socket(out AnetLayer layer)
    {
        layer = new AnetLayer();
        var n = new NetManager(new EventBasedNetListener(), layer) { UnconnectedMessagesEnabled = true, IPv6Enabled = false };
        n.Start();
        return n;
    }

    [Fact] // N3
    public void A_browser_lists_the_games_an_anet_server_holds()
    {
        using var server = new AnetListingServer();
        var net = Socket(out var layer);
        var lister = new AnetClient(new LiteNetAnetTransport(net, layer), "127.0.0.1", server.Port, 18726);
        lister.Publish(Game("Listed game"));
        using var browser = new SessionBrowser();
        browser.List("127.0.0.1", server.Port);
        Assert.True(Loop.Until(() => browser.Sessions.Count == 1, () => { net.PollEvents(); lister.Update(); }, browser.Poll));
        var found = browser.Sessions[0];
        Assert.Equal("Listed game", found.Info.Name);
        Assert.Equal("test", found.Info.Arena);
        Assert.Equal(server.Port, found.Anet!.Port);
        Assert.Equal($"Listing 127.0.0.1:{server.Port}", browser.ServerStatus);

        lister.Dispose();   // withdrawn: the list follows
        Assert.True(Loop.Until(() => browser.Sessions.Count == 0, net.PollEvents, browser.Poll));
        net.Stop();
    }

    [Fact] // N4
    public void A_game_listed_on_anet_is_joined_through_it()
    {
        using var server = new AnetListingServer();
        using var host = new LoopbackHost();
        var anet = new AnetHost(new LiteNetAnetTransport(host.Net, host.Layer), [("127.0.0.1", server.Port)],
            () => Game("Hosted"), (ep, d) => host.Net.SendUnconnectedMessage(d, ep));
        host.Unconnected = (ep, d) => anet.HandleUnconnected(ep, d);
        var browseNet = Socket(out var browseLayer);
        var browse = new AnetClient(new LiteNetAnetTransport(browseNet, browseLayer), "127.0.0.1", server.Port, 18726);
        void Poll() { host.Poll(); anet.Update(); browseNet.PollEvents(); browse.Update(); }
        Assert.True(Loop.Until(() => browse.Sessions.Count == 1, Poll));
        Assert.True(anet.AnyListed);
        var game = browse.Sessions.Values.Single();
        Assert.Equal(anet.Karma, game.Karma);

        // The server passes an introduction on to the host, which probes back.
        Assert.True(browse.IndirectJoin(game));
        Assert.True(Loop.Until(() => anet.Introductions == 1, Poll));

        using var client = new MeleeClient();
        client.ConnectVia("127.0.0.1", server.Port, game, "Ann", "car.vcf");
        Assert.True(Loop.Until(() => client.State == ClientState.Joined, Poll, client.Poll));
        Assert.Equal("Ann", host.Request!.Name);
        Assert.True(anet.Answered >= 1);
        browse.Dispose(); anet.Dispose(); browseNet.Stop();
    }
}
