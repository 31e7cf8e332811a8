using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;

namespace I76.Net.Anet;

/// <summary>A datagram path to anet servers: the game's own socket, or another.</summary>
public interface IAnetTransport
{
    int LocalPort { get; }
    void Send(IPEndPoint to, ReadOnlySpan<byte> datagram);
    /// <summary>Datagrams from this server, from now on.</summary>
    ConcurrentQueue<byte[]> Listen(IPEndPoint server);
    void Unlisten(IPEndPoint server);
}

/// <summary>
/// Reaches a listed game through anet: asks a server to introduce this end to the host, and
/// probes the host's addresses until one answers with the host's karma. A server that cannot
/// be reached, or a host that never answers through it, moves on to the next server in the
/// list; only exhausting the list gives up.
/// </summary>
public sealed class AnetJoiner : IDisposable
{
    readonly IAnetTransport _t;
    readonly AnetSession _game;
    readonly Action<IPEndPoint, byte[]> _send;
    readonly ushort _species;
    readonly AnetAddress? _private;
    readonly Stopwatch _clock = Stopwatch.StartNew();
    readonly List<IPEndPoint> _targets;
    readonly List<(string Host, int Port)> _servers = [];
    AnetClient? _client;
    int _server = -1;
    double _started, _nextProbe;
    bool _asked;
    uint _nonce = (uint)Random.Shared.Next();

    /// <summary>Seconds a server gets to make the introduction work.</summary>
    public double GiveUpAfter { get; init; } = 10;
    /// <summary>Other servers to try, in order, after the first.</summary>
    public IReadOnlyList<(string host, int port)> CheckServers { get; init; } = [];
    /// <summary>The host's address once it has answered a probe.</summary>
    public IPEndPoint? Reached { get; private set; }
    /// <summary>Why joining gave up.</summary>
    public string? Failed { get; private set; }
    public string? Stage { get; private set; }
    public event Action<string>? Log;

    public AnetJoiner(IAnetTransport transport, string serverHost, int serverPort, AnetSession game,
        Action<IPEndPoint, byte[]> sendUnconnected, ushort species = 18726, AnetAddress? privateOverride = null)
    {
        _t = transport;
        _game = game;
        _send = sendUnconnected;
        _species = species;
        _private = privateOverride;
        _servers.Add((serverHost, serverPort));
        _targets = AnetHost.Targets(game.Master, game.KeyAddress);
    }

    void Next(double now, string? why)
    {
        _client?.Dispose();
        _client = null;
        _asked = false;
        if (why != null) Log?.Invoke(why);
        // The first call adds the check servers behind the one given.
        if (_server < 0) _servers.AddRange(CheckServers);
        if (++_server >= _servers.Count)
        {
            Failed = why ?? "no anet server could reach the host";
            Stage = null;
            return;
        }
        var (host, port) = _servers[_server];
        _client = new AnetClient(_t, host, port, _species, () => _clock.Elapsed.TotalSeconds, _game.Karma)
            { PrivateOverride = _private, Reconnect = false };
        _client.Log += m => Log?.Invoke(m);
        _started = now;
        Stage = $"Contacting {_client.Name}...";
    }

    public void Update()
    {
        if (Reached != null || Failed != null) return;
        double now = _clock.Elapsed.TotalSeconds;
        if (_client == null) { Next(now, null); if (_client == null) return; }
        var c = _client!;
        c.Update();
        if (c.State == AnetState.Offline) { Next(now, $"{c.Name} {c.Problem ?? "is not answering"}"); return; }
        if (now - _started > GiveUpAfter) { Next(now, $"the host did not answer through {c.Name}"); return; }
        if (!_asked && c.IndirectJoin(_game))
        {
            _asked = true;
            Stage = $"Asking {c.Name} to introduce us to \"{_game.Name}\"...";
        }
        // Probes go out from the start: a host on the same network answers without an introduction.
        if (now >= _nextProbe)
        {
            _nextProbe = now + HolePunch.Interval;
            foreach (var ep in _targets) _send(ep, HolePunch.Message(HolePunch.Kind.JoinerProbe, _game.Karma, _nonce++));
        }
    }

    /// <summary>Takes a probe or an answer from the host. Returns false when the packet is not one.</summary>
    public bool HandleUnconnected(IPEndPoint from, ReadOnlySpan<byte> data)
    {
        if (!HolePunch.TryRead(data, out var kind, out ushort karma, out uint nonce)) return false;
        if (karma != _game.Karma || Reached != null) return true;
        var ep = AnetLayer.Normal(from);
        // The host's own probe opened the path from its side: answering it lets it hear us.
        if (kind == HolePunch.Kind.HostProbe) _send(ep, HolePunch.Message(HolePunch.Kind.JoinerProbe, karma, nonce));
        else if (kind == HolePunch.Kind.Answer)
        {
            Reached = ep;
            Stage = null;
            Log?.Invoke($"the host answered from {ep}");
        }
        return true;
    }

    public void Dispose() { _client?.Dispose(); _client = null; }
}
