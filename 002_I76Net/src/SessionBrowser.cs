using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using LiteNetLib;
using LiteNetLib.Layers;
using I76.Net.Anet;

namespace I76.Net;

/// <summary>A place from ANET, carrying what you need to actually get there.</summary>
public sealed record AnetListing(string Server, int Port, AnetSession Session);

/// <summary>The game browser. It finds games on the LAN, at a given address and on an
/// ANET server, whose list it polls as new games come online, and it sends the UDP
/// introductions that make a join to a listed game work across NATs.</summary>
public sealed partial class SessionBrowser : IDisposable
{
    public IReadOnlyList<Found> Sessions => _found;
    public int Version { get; private set; }
    public bool Nitro { get; init; }

    /// <summary>A game found, either by an answer to a probe or in an ANET list.</summary>
    public sealed record Found(
        SessionInfo Info, IPEndPoint EndPoint, double Seen,
        AnetListing? Anet = null, int Ping = -1);

    readonly EventBasedNetListener _listener = new();
    readonly NetManager _net;
    readonly AnetLayer _layer;
    readonly Stopwatch _clock = Stopwatch.StartNew();
    readonly List<Found> _found = [];
    AnetClient? _anet;
    readonly byte[] _query = Discovery.Query();
    readonly Dictionary<string, Task<IPAddress?>> _resolved = [];
    readonly Dictionary<IPEndPoint, double> _asked = []; // probes in flight, for the ping
    int _anetSeen = -1; // how many sessions the last list named
    readonly HashSet<ulong> _answered = []; // listed games that have replied
    readonly Dictionary<ulong, double> _listedAt = [];    // when each was first listed
    readonly Dictionary<ulong, double> _introducedAt = [];
    public double IntroduceAfter { get; init; } = 2;
    public double IntroduceEvery { get; init; } = 15; // keeps a NAT pinhole open
    public double Timeout { get; init; } = 3.5;

    public SessionBrowser(PacketLayerBase? inner = null)
    {
        _layer = new AnetLayer(inner);
        _net = new NetManager(_listener, _layer)
        { UnconnectedMessagesEnabled = true, IPv6Enabled = false, AutoRecycle = true };

        _listener.NetworkReceiveUnconnectedEvent += (ep, reader, _) =>
        {
            var info = SessionInfo.TryRead(reader.GetRemainingBytesSpan());
            // Answers from any other protocol version are dropped before they can touch the list.
            if (info is null || info.Version != Protocol.Version) return;

            double now = _clock.Elapsed.TotalSeconds;
            ep = AnetLayer.Normal(ep); // a dialled hostname probes the address it resolved to
            // Ping is in milliseconds. A probe sent at 10.000 s and answered at 10.045 s gives 45.
            // Answers to broadcasts were never recorded in _asked, so they get -1.
            int ping = _asked.TryGetValue(ep, out double sent) ? (int)((now - sent) * 1000) : -1;
            // an answer from a listed game keeps its listing: the answering socket is
            // matched against either address the listing gave
            int same = _found.FindIndex(f => f.Anet is { } a &&
                (a.Session.Master.ToEndPoint().Equals(ep) || a.Session.KeyAddress.ToEndPoint().Equals(ep)));
            if (same >= 0)
            {
                var prev = _found[same];
                // The listing's Id is kept so that _answered, _listedAt and _introducedAt, which
                // are keyed by that Id, stay matched to this entry.
                var fresh = info with { Id = prev.Info.Id };
                _answered.Add(prev.Info.Id);
                // Ping jitter within 20 ms does not bump Version, so the list isn't redrawn for
                // noise.
                if (!SameInfo(prev.Info, fresh) || Math.Abs(prev.Ping - ping) > 20) Version++;
                // EndPoint becomes the socket that actually answered, which may be either of the
                // two listed addresses.
                _found[same] = prev with { Info = fresh, Ping = ping >= 0 ? ping : prev.Ping, EndPoint = ep };
                return;
            }
            int i = _found.FindIndex(f => f.Info.Id == info.Id);
            // Seen is set only for entries found directly; Expire drops them once they go Timeout
            // seconds without an answer.
            if (i < 0) { _found.Add(new(info, ep, now, Ping: ping)); Version++; }
            else
            {
                if (!SameInfo(_found[i].Info, info)) Version++;
                _found[i] = _found[i] with { Info = info, Seen = now, Ping = ping >= 0 ? ping : _found[i].Ping };
            }
        };
        _net.Start();
    }

    // the offer is remade on every answer, so it changes even when nothing does
    static bool SameInfo(SessionInfo a, SessionInfo b)
        => a with { Drivers = [], MapHash = null } == b with { Drivers = [], MapHash = null }
        && a.Drivers.SequenceEqual(b.Drivers)
        && (a.MapHash ?? []).AsSpan().SequenceEqual(b.MapHash ?? []);

    /// <summary>Ask every local server for its game. The loopback probes straight at its
    /// ports because broadcast doesn't reach them on some machines. I76_LAN_BROADCAST, where
    /// set, is the address the broadcast goes to instead.</summary>
    public void SearchLan(int basePort = Protocol.DefaultPort)
    {
        var lan = IPAddress.TryParse(Environment.GetEnvironmentVariable("I76_LAN_BROADCAST"), out var a) ? a : null;
        for (int p = basePort; p < basePort + Discovery.PortsSearched; p++)
        {
            // Both sends go to every port, so one local server can answer twice; the answers merge
            // by Id into a single entry.
            if (lan is null) _net.SendBroadcast(_query, p);
            else _net.SendUnconnectedMessage(_query, new IPEndPoint(lan, p));
            _net.SendUnconnectedMessage(_query, new IPEndPoint(IPAddress.Loopback, p));
        }
        Expire();
    }

    /// <summary>Ask one private game at a specific address. Returns false once the name
    /// is known to resolve to nothing; while it still resolves, the caller retries and
    /// the game gets asked once it has.</summary>
    public bool Ask(string host, int port)
    {
        Expire();
        if (!IPAddress.TryParse(host, out var ip))
        {
            if (!_resolved.TryGetValue(host, out var resolving))
                _resolved[host] = resolving = Task.Run(async () =>
                {
                    try
                    {
                        return (await Dns.GetHostAddressesAsync(host))
                            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                    }
                    catch (SocketException) { return null; }
                    catch (ArgumentException) { return null; }
                });
            // While the lookup is pending, each retry reuses the same task, so a name is looked up
            // only once.
            if (!resolving.IsCompleted) return true;
            // A faulted lookup counts as resolving to no address.
            ip = resolving.IsCompletedSuccessfully ? resolving.Result : null;
        }
        if (ip is null) return false;
        AskAt(new IPEndPoint(ip, port));
        return true;
    }

    /// <summary>Has a name resolved to nothing.</summary>
    public bool NotFound(string host)
        => _resolved.TryGetValue(host, out var t) && t.IsCompleted
        && (!t.IsCompletedSuccessfully || t.Result is null);

    void AskAt(IPEndPoint ep)
    {
        _asked[ep] = _clock.Elapsed.TotalSeconds;
        _net.SendUnconnectedMessage(_query, ep);
    }

    /// <summary>List sessions from an ANET server, and keep the list current. Every
    /// listed game is also asked directly.</summary>
    public void List(string host, int port = AnetWire.ServerPort)
    {
        // Switching to a different server disposes the old client before a new one is made.
        if (_anet is { } c && (c.Host != host || c.Port != port))
        {
            c.Dispose();
            _anet = null;
            DropListed(); // another server's list isn't this one's games
        }
        // The client sends through this browser's own NetManager and layer, so ANET traffic and
        // direct probes leave from the same socket.
        _anet ??= new AnetClient(new LiteNetAnetTransport(_net, _layer), host, port, 18726);
        foreach (var f in _found)
            if (f.Anet is { } a)
            { // at each address the session gave, the master one and its key address
                AskAt(a.Session.Master.ToEndPoint());
                if (a.Session.KeyAddress != a.Session.Master) AskAt(a.Session.KeyAddress.ToEndPoint());
            }
    }

    /// <summary>User-facing ANET connection state.</summary>
    public string? ServerStatus => _anet switch
    {
        { State: AnetState.Online } a => $"Listing {a.Name}",
        { State: AnetState.Offline } a => $"{a.Name} {a.Problem ?? "is not answering"}",
        { } a => $"Contacting {a.Name}...",
        _ => null,
    };

    /// <summary>The ANET connection, so the host can list its game through the same one
    /// the browser uses.</summary>
    public AnetClient? Server => _anet;

    void DropListed()
    {
        if (_found.RemoveAll(f => f.Anet is not null) > 0) Version++;
        _anetSeen = -1; // the next list has to be applied even if it has the same count
    }

    void Expire()
    {
        double now = _clock.Elapsed.TotalSeconds;
        // a listed game stays until another list replaces it, not until it stops replying
        if (_found.RemoveAll(f => f.Anet is null && now - f.Seen > Timeout) > 0) Version++;
    }

    public void Poll()
    {
        // Events are polled first so that answers that have just arrived mark games as answered
        // before Introduce runs.
        _net.PollEvents();
        if (_anet is null) return;
        _anet.Update();
        SyncListed();
        Introduce();
    }

    /// <summary>Ask ANET to introduce this end to each listed game that hasn't answered,
    /// first a little after it was listed and then at intervals.</summary>
    void Introduce()
    {
        // Introductions are requested only while the ANET connection is online.
        if (_anet is not { State: AnetState.Online } c) return;
        double now = _clock.Elapsed.TotalSeconds;
        foreach (var f in _found)
            if (f.Anet is { } a && !_answered.Contains(f.Info.Id)
                && _listedAt.TryGetValue(f.Info.Id, out double t) && now - t >= IntroduceAfter
                && (!_introducedAt.TryGetValue(f.Info.Id, out double at) || now - at >= IntroduceEvery))
            {
                // With the defaults, a game listed at 100 s is introduced at 102 s, then at 117 s
                // and 132 s, until it answers.
                _introducedAt[f.Info.Id] = now;
                c.IndirectJoin(a.Session);
            }
    }

    /// <summary>
    /// The ANET client is disposed before the NetManager it sends through is stopped.
    /// </summary>
    public void Dispose() { _anet?.Dispose(); _net.Stop(); }
}
