/*
 * Tests finding and joining games through anet listings on 127.0.0.1. AnetListingServer holds the
 * listings, an AnetClient over a LiteNetLib NetManager publishes or browses them, and
 * SessionBrowser reads them as a player's list. Game builds a listing whose tag is an encoded
 * I26SessionTag, and Socket makes an IPv4 socket routed through an AnetLayer. The join test has
 * the listing server introduce a client to a real melee host.
 */
using Xunit;
using AnetStandIn;
using I76.Net;
using I76.Net.Anet;
using I76.Sim.Missions;
using LiteNetLib;

namespace I76.Tests.Net;

/// <summary>Finding games: the anet listings through the stand-in listing server on 127.0.0.1.</summary>
public class FindingTests
{
    internal static AnetGame Game(string name) => new(name, 8, 1, true,
        new I26SessionTag(26, false, false, false, false, MeleeKind.DeathMatch, 2, MeleeGoal.Kills, "test.msn").Write());

    internal static NetManager Socket(out AnetLayer layer)
    {
        layer = new AnetLayer();
        // Unconnected messages are on for the listing traffic and IPv6 is off; the socket is
        // started here, and callers stop it.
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
        // Both sides must be pumped: the lister's NetManager and Update to publish, and the
        // browser's Poll to read.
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

    [Fact] // N3
    public void An_anet_server_given_as_an_IPv6_address_is_not_found()
    {
        var net = Socket(out var layer);
        using var anet = new AnetClient(new LiteNetAnetTransport(net, layer), "::1", 21157, 18726);
        anet.Update();   // anet addresses are IPv4: the client goes offline rather than throwing
        Assert.Equal((AnetState.Offline, "was not found"), (anet.State, anet.Problem));
        net.Stop();
    }

    [Fact] // N4
    public void A_game_listed_on_anet_is_joined_through_it()
    {
        using var server = new AnetListingServer();
        using var host = ClientTests.Serve(o => o with { Name = "Hosted" });
        // ListOn registers the host with the listing server, where the browsing client then finds
        // it.
        host.ListOn([("127.0.0.1", server.Port)]);
        var browseNet = Socket(out var browseLayer);
        var browse = new AnetClient(new LiteNetAnetTransport(browseNet, browseLayer), "127.0.0.1", server.Port, 18726);
        void Poll() { browseNet.PollEvents(); browse.Update(); }
        Assert.True(Loop.Until(() => browse.Sessions.Count == 1, Poll));
        var game = browse.Sessions.Values.Single();
        // The server passes an introduction on to the host, which probes back.
        Assert.True(browse.IndirectJoin(game));
        using var client = new MeleeClient();
        // ConnectVia goes through the listing server's address and the found game instead of the
        // host's port.
        client.ConnectVia("127.0.0.1", server.Port, game, "Ann", "vppirna1.vcf");
        Assert.True(Loop.Until(() => client.State == ClientState.Joined, Poll, client.Poll));
        // Checked on the host: the joined player sits in its only seat.
        Assert.Equal("Ann", host.Invoke(h => h.Seats.Single().Name));
        browse.Dispose(); browseNet.Stop();
    }
}
