using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using I76.Net;
using I76.Server;
using I76.Sim.Missions;
using Environment = System.Environment;
namespace I76.Game.Net;

/// <summary>One multiplayer session: either a listen server or a host we're playing on.
/// A node, so it polls its network inside Godot's _Process (it has no thread of its own)
/// and shuts down — host included — when it leaves the tree.</summary>
public partial class NetSession : Node
{
    /// <summary>The session we're playing, poll-able from Godot's _Process.</summary>
    public MeleeClient Client { get; } = new();
    /// <summary>The hosted session, when this machine is a listen server.</summary>
    public NetMeleeServer? Server { get; private set; }

    /// <summary>The stand-by server for host migration: it sits ready while we play,
    /// and becomes Server when this machine takes over as host.
    /// Null until EnableMigration.</summary>
    public MigrationStandby? Standby { get; private set; }

    /// <summary>Set while the session is being carried over to the next scene, so leaving
    /// the tree doesn't shut it down.</summary>
    public bool Carrying { get; set; }

    private bool _logging;
    /// <summary>The lag simulator that Join puts in front of the host when the
    /// I76_NET_LAG environment variable asks for one.</summary>
    private LagProxy? _lag;

    public override void _Ready() => ProcessMode = ProcessModeEnum.Always;   // keep networking through pause and picker overlays
    public override void _Process(double delta) => Client.Poll();

    /// <summary>Starts a listen server here. It is built on a worker thread so the
    /// game isn't held up while it starts.</summary>
    public async Task<NetMeleeServer> Host(ServerOptions o)
    {
        // The server is constructed on a worker thread but its Log handler is attached and Start
        // called afterwards, so nothing it logs while starting is printed here.
        Server = await Task.Run(() => new NetMeleeServer(o));
        Server.Log += (m) => GD.Print("[server] " + m);
        Server.Start();
        GD.Print($"listen server: {o.Arena} on UDP {Server.Port}");
        // A plain deathmatch with no goal logs only the arena and port; any other kind or goal
        // also logs the rules.
        if (o.Kind != MeleeKind.Deathmatch || o.Goal != MeleeGoal.None)
            GD.Print($"listen server: {o.Kind}, goal {o.Goal} {o.GoalValue}, {o.CtfTeams} teams");
        return Server;
    }

    /// <summary>Joins a host directly: name, car, team, and optional config, password and paint.
    /// I76_NET_LAG ("ms[,loss[,jitter]]") routes the connection through a local lag proxy.</summary>
    public void Join(string host, int port, string name, string car, int team,
                     byte[]? config = null, string password = "", byte[]? paint = null)
    {
        var lag = Environment.GetEnvironmentVariable("I76_NET_LAG");
        if (!string.IsNullOrEmpty(lag))
        {
            // Parts past the first are optional: "80" means 80 ms, no loss, and jitter of a tenth
            // of the delay, 8 ms.
            var p = lag.Split(',');
            int ms = int.Parse(p[0]);
            // Loss is read with the invariant culture so "0.5" parses the same on every locale;
            // the delay and jitter use the current culture and must be whole numbers.
            float loss = p.Length > 1 ? float.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture) : 0f;
            int jitter = p.Length > 2 ? int.Parse(p[2]) : ms / 10;
            // The proxy talks IPv4, and "localhost" may resolve to ::1 first — so take the host's IPv4 address.
            var upstream = System.Net.Dns.GetHostAddresses(host).First(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            _lag = new LagProxy(new System.Net.IPEndPoint(upstream, port), ms, loss, jitter);
            GD.Print($"network: through a lag proxy, {ms} ms ±{jitter} each way, {loss}% lost");
            // The client then connects to the local proxy instead of the host, and the proxy
            // forwards to the real address.
            port = _lag.Port; host = "127.0.0.1";
        }
        Client.Connect(host, port, name, car, (byte)team, config, password, paint);
    }

    /// <summary>Joins a host found through a lobby server's session, optionally checking
    /// the connection through the given check servers first.</summary>
    public void JoinVia(string server, int serverPort, I76.Net.Anet.AnetSession game,
                        string name, string car, int team, byte[]? config = null,
                        string password = "", IReadOnlyList<(string Host, int Port)>? checkServers = null,
                        byte[]? paint = null)
    {
        // The log handler is attached at most once, whether JoinVia or EnableMigration runs first,
        // so messages never print twice.
        if (!_logging) { _logging = true; Client.Log += (m) => GD.Print("network: " + m); }
        Client.ConnectVia(server, serverPort, game, name, car, (byte)team, config, default, password, checkServers, paint);
    }

    /// <summary>Host migration: sets up a stand-by server that lets this machine be named
    /// the new host. When that happens, the standby's server becomes Server here and this
    /// game keeps playing against it.</summary>
    public void EnableMigration(string install)
    {
        // Calling this again does nothing, so the standby and the takeover handler are never added
        // twice.
        if (Standby != null) return;
        if (!_logging) { _logging = true; Client.Log += (m) => GD.Print("network: " + m); }
        Standby = new MigrationStandby(install, (m) => GD.Print("[server] " + m));
        Client.CanHost = true;
        Client.Standby = Standby;
        Client.HostTakenOver += () =>
        {
            var s = Standby.Server;
            // If the standby has no server yet, the current one stays in place.
            if (s == null) return;
            // The old server is disposed before it is replaced, so it doesn't keep holding its
            // port.
            Server?.Dispose();
            Server = s;
            GD.Print($"network: this game took over as host, on UDP {s.Port}");
        };
    }

    public override void _ExitTree()
    {
        // The next scene owns the session now, so nothing here may be disposed.
        if (Carrying) return;   // the next scene picks the session up
        Standby?.Dispose();
        I76.Formats.Vfs.GameInstall.SessionMapDir = null;
        Client.Dispose(); _lag?.Dispose(); Server?.Dispose(); Server = null;
    }
}
