using System.Diagnostics;
using System.Net;
using I76.Sim;

namespace I76.Net.Anet;

/// <summary>
/// One client per master server, each given the game's description once a second, and probe bursts that help peers
/// reach this game.
/// </summary>
public sealed class AnetHost : IDisposable
{
    private readonly Func<AnetGame> _describe;
    private readonly Action<IPEndPoint, byte[]> _sendUnconnected;
    private readonly List<AnetClient> _clients = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly List<(List<IPEndPoint> to, double until)> _bursts = new();
    private double _nextDescribe, _nextProbe;
    /// <summary>
    /// Nonces are random and increment per probe, so repeated probes from one burst differ.
    /// </summary>
    private uint _nonce = (uint)Random.Shared.Next();
    public int Answered, Introductions;

    public const int MaxBursts = 16;
    public const int PredictSpan = 8;

    /// <summary>Messages from the clients.</summary>
    public event Action<string>? Log;
    public IReadOnlyList<AnetClient> Servers => _clients;

    /// <summary>A number for the peer to answer to. See HolePunch.</summary>
    public ushort Karma { get; } = (ushort)Random.Shared.Next(1, 65536);

    /// <param name="sendUnconnected">Send on the shared socket to a fixed address. Unconnected traffic only.</param>
    public AnetHost(IAnetTransport transport, IEnumerable<(string host, int port)> servers, Func<AnetGame> describe, Action<IPEndPoint, byte[]> sendUnconnected, ushort species = 18726, AnetAddress? privateOverride = null)
    {
        _describe = describe;
        _sendUnconnected = sendUnconnected;
        foreach (var (host, port) in servers)
        {
            var c = new AnetClient(transport, host, port, species, () => _clock.Elapsed.TotalSeconds, Karma) { PrivateOverride = privateOverride };
            c.Log += m => Log?.Invoke(m);
            c.RequestOpen += (seen, reported) => Introduce(seen, reported);
            _clients.Add(c);
        }
    }

    /// <summary>The endpoints worth probing for a peer: where it seemed to be, where it said it was, and the ports around
    /// where it seemed to be, in both directions.</summary>
    public static List<IPEndPoint> Targets(AnetAddress seen, AnetAddress reported)
    {
        var to = new List<IPEndPoint>();
        // Contains keeps each endpoint once, even when the reported and seen addresses coincide,
        // and it keeps the first-added order.
        void add(IPEndPoint e) { if (!to.Contains(e)) to.Add(e); }
        if (!seen.IsZero) add(seen.ToEndPoint());
        if (!reported.IsZero) add(reported.ToEndPoint());
        if (!seen.IsZero)
        {
            var ep = seen.ToEndPoint();
            for (int delta = 1; delta <= PredictSpan; delta++)
                foreach (int port in new[] { ep.Port + delta, ep.Port - delta })
                    if (port is > 0 and <= 65535) add(new(ep.Address, port));
        }
        return to;
    }

    /// <summary>A peer wants to reach this game: probe where it seemed to be and its neighbours until it answers
    /// or the burst runs out.</summary>
    private void Introduce(AnetAddress seen, AnetAddress reported)
    {
        Introductions++;
        var to = Targets(seen, reported);
        if (to.Count == 0) return;
        // Only one burst per peer at a time, keyed on where it was first heard.
        _bursts.RemoveAll(b => b.to[0].Equals(to[0]));
        // Past 16 bursts a new peer gets no probes at all, not even the first round.
        if (_bursts.Count >= MaxBursts) return;
        // Each burst lasts 10 seconds, and probes repeat every 0.2 s in Update.
        _bursts.Add((to, _clock.Elapsed.TotalSeconds + 10));
        foreach (var ep in to) _sendUnconnected(ep, HolePunch.Message(HolePunch.Kind.HostProbe, Karma, _nonce++));
    }

    public void Update()
    {
        double now = _clock.Elapsed.TotalSeconds;
        if (now >= _nextDescribe)
        {
            _nextDescribe = now + 1;
            var g = _describe();
            foreach (var c in _clients) c.Publish(g);
        }
        foreach (var c in _clients) c.Update();

        if (now >= _nextProbe && _bursts.Count > 0)
        {
            _nextProbe = now + HolePunch.Interval;
            _bursts.RemoveAll(b => b.until < now);
            foreach (var (to, _) in _bursts)
                foreach (var ep in to) _sendUnconnected(ep, HolePunch.Message(HolePunch.Kind.HostProbe, Karma, _nonce++));
        }
    }

    /// <summary>Answers a punch probe that arrived on the shared socket. Returns false when the packet is not a probe.</summary>
    public bool HandleUnconnected(IPEndPoint from, ReadOnlySpan<byte> data)
    {
        if (!HolePunch.TryRead(data, out var kind, out ushort karma, out uint nonce)) return false;
        // Returning true claims the packet as a probe even when it is ignored, so the caller does
        // not treat it as game traffic.
        if (karma != Karma || kind == HolePunch.Kind.HostProbe) return true;   // not ours, or not meant for this side
        if (kind == HolePunch.Kind.JoinerProbe)
        {
            _sendUnconnected(from, HolePunch.Message(HolePunch.Kind.Answer, Karma, nonce));
            Answered++;
        }
        // A peer that has been heard from needs no more probing.
        var ep = AnetLayer.Normal(from);
        _bursts.RemoveAll(b => b.to.Contains(ep));
        return true;
    }

    /// <summary>One line per master server, saying whether this game is listed there.</summary>
    public string Status => string.Join("; ", _clients.Select(c => c.State switch
    {
        AnetState.Idle or AnetState.Connecting => "Contacting " + c.Name + "...",
        AnetState.Online => c.Listed ? "Listed on " + c.Name : "Contacting " + c.Name + "...",
        _ => "Not listed: " + c.Name + " " + (c.Problem ?? "is not answering"),
    }));

    public bool AnyListed => _clients.Any(c => c.Listed);

    public void Dispose()
    {
        foreach (var c in _clients) c.Dispose();
    }
}
