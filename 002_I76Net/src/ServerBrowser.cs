using System.Diagnostics;
using I76.Net.Anet;

namespace I76.Net;

/// <summary>One place a server could be reached.</summary>
public sealed partial record ServerSource(string Name, string Address, (string Host, int Port)? Anet, (string Host, int Port)? Direct)
{
    /// <summary>
    /// Reads the two places a server could be from the address itself: without a port it is
    /// asked both of the anet directory at the well-known port and directly; the well-known
    /// port alone means the directory, any other port means asking directly.
    /// </summary>
    public static ServerSource Parse(string name, string address) =>
        !Discovery.TryParseAddress(address, out var host, out var port) ? new(name, address, null, null) :
        new(
            name, address,
            // The directory is reached at the well-known port; a name with its own port is
            // not believed to be registered over there.
            AnetClient.HasPort(address) && port != AnetWire.ServerPort ? null : (host, AnetWire.ServerPort),
            // The ping goes to the same place the player types into Join.
            AnetClient.HasPort(address) && port == AnetWire.ServerPort ? null : (host, port));
}

/// <summary>
/// Where one place's quiz currently stands. The waiting has already happened inside it, so
/// the front end only ever reads this - it never decides when an answer has gone quiet.
/// </summary>
public enum ServerState
{
    Connecting,     // nothing decided yet
    Online,         // answered, with the games it is running
    NotAnswering,   // nothing answered in time, or the directory reports the place down
    NotFound,       // the directory or the lookup says there is no such name
    Offline,
    NoAddress,      // nothing to ask at all
}

/// <summary>The games one server reports, with the state of the server itself.</summary>
public sealed record ServerGroup(ServerSource Source, ServerState State, IReadOnlyList<SessionBrowser.Found> Games)
{
    /// <summary>The line under the server's name in the browser.</summary>
    public string Status => Games.Count > 0 ? (Games.Count == 1 ? "1 game" : $"{Games.Count} games")
        : State switch
        {
            ServerState.Online => "no games",
            ServerState.NotAnswering => "not answering",
            ServerState.NotFound => "not found",
            ServerState.NoAddress => "no address",
            _ => "connecting...",
        };
}

/// <summary>
/// Asks every configured server for its games and keeps the sessions of the ones that
/// answer. The waiting for an answer that can never come lives here, once, so the browser
/// and the multiplayer screen cannot disagree about it.
/// </summary>
public sealed class ServerBrowser : IDisposable
{
    /// <summary>For how long an answerless place is given the benefit of the doubt.</summary>
    public double AnswerWait { get; init; } = 6;

    /// <summary>Bumped whenever what the servers answer for changes; gates the repaint.</summary>
    public int Version { get; private set; }

    public bool Nitro { get; init; }

    /// <summary>
    /// Replaces the configured places. A place already present keeps its browser and what it
    /// has already heard.
    /// </summary>
    public void Watch(IReadOnlyList<ServerSource> sources)
    {
        // Snapshot of the current slots; any entry still left in it after the loop is no longer
        // configured and has its browser disposed.
        var old = _slots.ToList();
        _slots.Clear();
        foreach (var s in sources)
        {
            // Matched on where the place is asked, so a renamed entry keeps its quiz.
            var i = old.FindIndex(o => o.Source.Anet == s.Anet && o.Source.Direct == s.Direct);
            if (i >= 0)
            {
                old[i].Source = s;
                _slots.Add(old[i]);
                old.RemoveAt(i);
            }
            else _slots.Add(new(s));
        }
        foreach (var o in old) o.Browser?.Dispose();
        // The cached groups hold the old sources and order, so they are dropped and rebuilt on
        // next read.
        _groups = null;
        Version++;
    }

    /// <summary>Asks every place again; the wait for an answer starts with the first ask.</summary>
    public void Refresh()
    {
        foreach (var s in _slots)
        {
            if (!s.Source.Valid) continue;
            // The browser is created lazily on the first ask, so a slot that was never refreshed
            // reports Connecting rather than NotAnswering.
            s.Browser ??= new SessionBrowser(null) { Nitro = Nitro };
            // Since is set only once, on the first ask; later refreshes do not restart the wait,
            // so a place silent for AnswerWait seconds stays NotAnswering.
            if (s.Since < 0) s.Since = _clock.Elapsed.TotalSeconds;
            if (s.Source.Direct is { } d) s.Browser.Ask(d.Host, d.Port);
            if (s.Source.Anet is { } a) s.Browser.List(a.Host, a.Port);
        }
    }

    public void Poll()
    {
        var changed = false;
        foreach (var s in _slots)
        {
            s.Browser?.Poll();
            // What the server currently answers for. Version catches everything quietly in
            // between without the browser having to enumerate it.
            var now = (s.Browser?.Version ?? 0, StateOf(s));
            if (now != s.Seen) { s.Seen = now; changed = true; }
        }
        // One bump per poll however many slots changed, so the repaint runs at most once.
        if (changed) { _groups = null; Version++; }
    }

    private ServerState StateOf(Slot s)
    {
        if (!s.Source.Valid) return ServerState.NoAddress;
        if (s.Browser is not { } b) return ServerState.Connecting;
        // With the default wait of 6, a place first asked at 10.0 s counts as waited from 16.0 s
        // on.
        var waited = _clock.Elapsed.TotalSeconds - s.Since >= AnswerWait;
        if (s.Source.Anet is not null && b.Server is { } anet)
        {
            // anet's verdict is safer to believe than silence: the directory certainly heard
            // the place, so no amount of waiting makes "not found" a mistake.
            ServerState? verdict = anet switch
            {
                { State: AnetState.Online } => ServerState.Online,
                // "was not found" is the directory's own verdict on the name.
                { State: AnetState.Offline, Problem: "was not found" } => ServerState.NotFound,
                // A directory still connecting or unreachable leaves the verdict to the direct ping.
                _ when s.Source.Direct is not null => null,
                { State: AnetState.Offline } => ServerState.NotAnswering,
                _ => waited ? ServerState.NotAnswering : ServerState.Connecting,
            };
            if (verdict is { } v) return v;
        }
        // Reached when there is no directory entry or the directory has not answered yet; the
        // direct ping then decides.
        if (s.Source.Direct is { } d)
        {
            if (b.NotFound(d.Host)) return ServerState.NotFound;
            // Any session heard directly counts as online, even before the wait is over.
            if (b.Sessions.Count > 0) return ServerState.Online;
            if (waited) return ServerState.NotAnswering;
        }
        return ServerState.Connecting;
    }

    /// <summary>One group per configured server, in the order they were configured.</summary>
    public IReadOnlyList<ServerGroup> Groups => _groups ??=
        [.. _slots.Select(s => new ServerGroup(s.Source, s.Seen.Item2,
            s.Browser is { } b ? [.. b.Sessions] : (IReadOnlyList<SessionBrowser.Found>)[]))];

    /// <summary>The same games flattened; each one carries the address it was answered from.</summary>
    public IEnumerable<SessionBrowser.Found> Games => Groups.SelectMany(g => g.Games);

    public void Dispose()
    {
        foreach (var s in _slots) s.Browser?.Dispose();
        _slots.Clear();
        _groups = null;
    }

    private sealed class Slot(ServerSource source)
    {
        public ServerSource Source = source;
        public SessionBrowser? Browser;
        /// <summary>
        /// A negative value marks a place not yet asked.
        /// </summary>
        public double Since = -1;                       // when this place was first asked
        /// <summary>
        /// The -1 version never matches a real browser version, so the first poll always marks the
        /// slot as changed.
        /// </summary>
        public (int, ServerState) Seen = (-1, ServerState.Connecting);
    }

    private List<ServerGroup>? _groups;
    private readonly List<Slot> _slots = [];
    private readonly Stopwatch _clock = Stopwatch.StartNew();
}
