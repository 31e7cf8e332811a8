/*
 * Keeps one connection to an anet server, mirrors the game sessions that server lists, and can
 * publish a game hosted here. The constructor starts the host lookup, and each poll of Update
 * advances the state: Resolving, then Connecting, then Online, falling to Offline and retrying
 * with a growing delay. While connected, Update feeds datagrams from the transport's queue into a
 * DpioLink. Each packet the link delivers goes to Handle, which either raises RequestOpen or
 * applies table changes to the session list. Publish only stores the game; SyncPublication sends
 * it once the client is online, and Dispose withdraws it before closing the link.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace I76.Net.Anet;

public sealed class AnetClient : IDisposable
{
    /// <summary>
    /// The most sessions kept from the server's table.
    /// </summary>
    public const int MaxSessions = 512;

    private readonly IAnetTransport _t;
    private readonly Func<double> _clock;
    private readonly byte[] _sessionsKey;
    /// <summary>
    /// Yields the first IPv4 address, or null when there is none; Update polls it and never blocks
    /// on it.
    /// </summary>
    private Task<IPAddress?> _lookup;
    private IPEndPoint? _server;
    /// <summary>
    /// Replaced by each Connect with the transport's queue for the resolved server.
    /// </summary>
    private ConcurrentQueue<byte[]> _inbox;
    private DpioLink? _link;
    private DptabReader _tab = new();
    private readonly Dictionary<ulong, AnetSession> _sessions = [];
    /// <summary>
    /// After each GoOffline the delay doubles up to 30 seconds: 2, 4, 8, 16, 30, 30. Going online
    /// resets it to 2.
    /// </summary>
    private double _retryAt;
    private double _backoff = 2;
    private AnetGame? _game;
    /// <summary>
    /// The last publication sent, kept to skip identical resends and to delete an entry whose
    /// subkey changed.
    /// </summary>
    private byte[]? _publishedSubkey, _publishedRaw;
    private readonly ushort _karma;
    private bool _disposed;

    public string Host { get; }
    public int Port { get; }
    public ushort Species { get; }

    public string Name => Port == AnetWire.ServerPort ? Host : $"{Host}:{Port}";
    public AnetState State { get; private set; }
    public string? Problem { get; private set; }
    public AnetAddress? PublicAddress { get; private set; }

    /// <summary>
    /// Where this machine answers, overriding what the socket says.
    /// </summary>
    public AnetAddress? PrivateOverride { get; init; }

    public AnetAddress PrivateAddress { get; private set; }
    public bool Reconnect { get; init; } = true;
    /// <summary>
    /// The link measures in seconds and this reports milliseconds; it is 0 while there is no link.
    /// </summary>
    public int Rtt => (int) ((_link?.Rtt ?? 0) * 1000);

    public IReadOnlyDictionary<ulong, AnetSession> Sessions => _sessions;

    /// <summary>
    /// Goes up whenever an answer brings a session, and when one is removed.
    /// </summary>
    public int Version { get; private set; }

    public bool Listed => _publishedRaw != null && State == AnetState.Online;

    public event Action<string>? Log;

    public event Action<AnetAddress, AnetAddress>? RequestOpen;

    public AnetClient(IAnetTransport transport, string host, int port, ushort species, Func<double>? clock = null,
                      ushort karma = 0)
    {
        // Random.Next(1, 65536) gives 1 to 65535, so the karma is never zero.
        _karma = karma != 0 ? karma : (ushort) Random.Shared.Next(1, 65536);
        _t = transport;
        Host = host;
        Port = port <= 0 ? AnetWire.ServerPort : port;
        Species = species;
        _sessionsKey = AnetWire.SessionsKey(species);
        var sw = Stopwatch.StartNew();
        _clock = clock ?? (() => sw.Elapsed.TotalSeconds);
        // Lookup starts at once, so a new client begins in Resolving.
        Resolve();
    }

    public static bool TryParse(string text, out string host, out int port)
    {
        var ok = Discovery.TryParseAddress(text, out host, out port);
        // Without an explicit port, the default server port replaces whatever the parser returned.
        if (ok && !HasPort(text)) port = AnetWire.ServerPort;
        return ok;
    }

    public static bool HasPort(string text)
    {
        text = text.Trim();
        // "host:1234" counts as having a port, while "::1" does not, because it has more than one
        // colon. A bracketed address counts only with "]:".
        return text.StartsWith('[') ? text.Contains("]:") : text.Count(c => c == ':') == 1;
    }

    private void Resolve()
    {
        State = AnetState.Resolving;
        if (IPAddress.TryParse(Host, out var literal))
        {
            // An IPv6 literal yields null, so Update goes offline with "was not found".
            _lookup = Task.FromResult<IPAddress?>(literal.AddressFamily == AddressFamily.InterNetwork ? literal : null);
            return;
        }

        var host = Host;
        _lookup = Task.Run<IPAddress?>(async () =>
        {
            try
            {
                // DNS failures and invalid names become null rather than a faulted task.
                return (await Dns.GetHostAddressesAsync(host)).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            }
            catch (SocketException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        });
    }

    public void Publish(AnetGame? game)
    {
        _game = game;
        SyncPublication();
    }

    public bool IndirectJoin(AnetSession s)
    {
        if (State != AnetState.Online || _link == null) return false;
        _link.Send(AnetWire.IndirectJoinPacket(s.Subkey()), _clock());
        Log?.Invoke($"{Name}: asked to be introduced to \"{s.Name}\" at {s.Master}");
        return true;
    }

    public void Update()
    {
        if (_disposed) return;
        var now = _clock();

        if (State == AnetState.Resolving)
        {
            var task = _lookup;
            // Still pending: nothing else runs, and the check repeats on the next Update.
            if (task is not { IsCompleted: true }) return;
            var ip = task.Result;
            if (ip == null)
            {
                GoOffline("was not found", now);
                return;
            }

            _server = new IPEndPoint(ip, Port);
            // Connect sets Connecting, so the same call goes on to pump the new link below.
            Connect(now);
        }

        if (State == AnetState.Offline)
        {
            if (Reconnect && now >= _retryAt)
            {
                // Only a lookup that never succeeded is repeated; later retries reuse the endpoint
                // already resolved.
                if (_server == null)
                {
                    Resolve();
                    return;
                }

                Connect(now);
            }

            return;
        }

        if (_link == null || _inbox == null) return;
        while (_inbox.TryDequeue(out var d)) _link.Receive(d, now);
        _link.Update(now);
        while (_link.Delivered.TryDequeue(out var data)) Handle(data);

        // Runs once per connection. The public address is whatever the link reports the server
        // saw. The login is sent, then any game stored by Publish is published.
        if (State == AnetState.Connecting && _link.Established)
        {
            State = AnetState.Online;
            Problem = null;
            _backoff = 2;
            PublicAddress = _link.SeenAs;
            Log?.Invoke($"{Name}: online; we are {PublicAddress?.ToString() ?? "?"} to it, {PrivateAddress} here");
            _link.Send(AnetWire.Login(Species), now);
            SyncPublication();
        }

        if (_link.Closed) GoOffline(_link.CloseReason ?? "closed the connection", now);
    }

    private void Connect(double now)
    {
        // The override wins; otherwise this is the source address the OS would choose toward the
        // server, paired with the transport's local port.
        PrivateAddress = PrivateOverride ?? AnetAddress.Local(_server!.Address, _t.LocalPort);
        _inbox = _t.Listen(_server);
        // Listen can hand back a queue already in use, so datagrams left from an earlier
        // connection are dropped here.
        while (_inbox.TryDequeue(out _)) { }
        var server = _server!;
        _link = new DpioLink(d => _t.Send(server, d));
        _tab = new DptabReader();
        // Cleared so that reaching Online publishes the game afresh on the new connection.
        _publishedRaw = _publishedSubkey = null;
        State = AnetState.Connecting;
        _link.Open(now, AnetWire.SynBody(PrivateAddress));
    }

    private void GoOffline(string why, double now)
    {
        // Only the transition is logged, so repeated failures while offline stay quiet.
        if (State != AnetState.Offline) Log?.Invoke(Name + ": offline (" + why + ")");
        State = AnetState.Offline;
        Problem = why;
        _link = null;
        _publishedRaw = _publishedSubkey = null;
        if (_sessions.Count > 0)
        {
            _sessions.Clear();
            Version++;
        }

        _retryAt = now + _backoff;
        _backoff = Math.Min(_backoff * 2, 30);
    }

    private void Handle(byte[] p)
    {
        // Packets that begin Initial then RequestOpen are introduction requests, not table data.
        // Ones that fail to parse are dropped.
        if (p.Length >= 2 && p[0] == AnetWire.Initial && p[1] == AnetWire.RequestOpen)
        {
            var r = AnetWire.ReadRequestOpen(p);
            if (r != null)
            {
                Log?.Invoke($"{Name}: REQUEST_OPEN for {r.Value.Seen} / {r.Value.Reported}");
                RequestOpen?.Invoke(r.Value.Seen, r.Value.Reported);
            }

            return;
        }

        foreach (var change in _tab.Read(p))
        {
            // Changes under any other key are ignored. A null value removes the session.
            if (!change.Key.AsSpan().SequenceEqual(_sessionsKey)) continue;
            var id = AnetSession.IdOf(change.Subkey);
            if (change.Value == null)
            {
                if (_sessions.Remove(id)) Version++;
                continue;
            }

            var s = AnetSession.Unpack(change.Subkey, change.Value);
            if (s == null) continue;
            // Once 512 sessions are held, new ids are skipped, but sessions already held still
            // update.
            if (!_sessions.ContainsKey(id) && _sessions.Count >= MaxSessions) continue;
            _sessions[id] = s;
            Version++;
        }
    }

    private void SyncPublication()
    {
        // Without a link or a public address nothing is sent; the stored game goes out when Update
        // reaches Online.
        if (State != AnetState.Online || _link == null || PublicAddress is not { } pub) return;
        var now = _clock();
        if (_game == null)
        {
            // Withdrawing sends the last subkey with a null value.
            if (_publishedSubkey is { } sk) _link.Send(AnetWire.Small(4, [AnetWire.KeyMySessions], [(sk, null)]), now);
            _publishedSubkey = _publishedRaw = null;
            return;
        }

        var s = new AnetSession(PrivateAddress, _karma, pub, _game.MaxPlayers, _game.Players, _game.Open ? AnetSession.FlagsOpen : 0x20,
                                _game.Name, "", _game.User);
        var raw = s.PackRaw(Species, _server == null ? null : AnetAddress.From(_server));
        var sub = s.Subkey();
        // An unchanged record and subkey send nothing, so repeated Publish calls with the same
        // game are cheap.
        if (_publishedRaw != null && raw.AsSpan().SequenceEqual(_publishedRaw) &&
            sub.AsSpan().SequenceEqual(_publishedSubkey)) return;
        // A changed subkey would leave the old entry on the server, so it is deleted first.
        if (_publishedSubkey is { } old && !old.AsSpan().SequenceEqual(sub))
            _link.Send(AnetWire.Small(4, [AnetWire.KeyMySessions], [(old, null)]), now);
        _link.Send(AnetWire.Small(4, [AnetWire.KeyMySessions], [(sub, raw)]), now);
        _publishedRaw = raw;
        _publishedSubkey = sub;
        Log?.Invoke($"{Name}: published \"{_game.Name}\" {_game.Players}/{_game.MaxPlayers} at {pub} (here {PrivateAddress})");
    }

    public void Dispose()
    {
        if (_disposed) return;
        var now = _clock();
        var link = _link;
        if (link is { Closed: false })
        {
            Publish(null);
            // The withdrawal is queued, and the link is updated three times at the same clock
            // reading before Close.
            for (var i = 0; i < 3; i++) link.Update(now);
            link.Close(now);
        }

        if (_server != null) _t.Unlisten(_server);
        // After this, Update returns at once.
        _disposed = true;
    }
}
