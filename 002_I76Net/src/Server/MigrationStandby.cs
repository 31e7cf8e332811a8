using I76.Formats.Vfs;
using I76.Net;
using I76.Sim.Missions;
using I76.Sim.Save;

namespace I76.Server;

/// <summary>
/// Host migration on a player's machine: it checks each savestate the host sends, and when this
/// machine is named to take over, starts a server from the handed-over state on the port the
/// player was using, for everyone to rejoin.
/// </summary>
public sealed class MigrationStandby(string install, Action<string> log) : IHostSuccessor, IDisposable
{
    /// <summary>The server this machine became, once it took over; null before.</summary>
    public NetMeleeServer? Server { get; private set; }
    /// <summary>Where the host's map was downloaded to, when it was one this game lacked.</summary>
    public string? MapDir { get; set; }

    /// <summary>A complete savestate from the host: checked now, so a state that can't be used
    /// fails while the host is still there.</summary>
    public void Prepare(byte[] state) => SnapshotHeader.Read(state);

    /// <summary>Starts the server from the handed-over state, on the port the player's own
    /// connection used.</summary>
    public Task TakeOver(MigrationHandoff h) => Task.Run(() =>
    {
        SnapshotHeader head = SnapshotHeader.Read(h.State);
        if (MapDir != null) GameInstall.SessionMapDir = MapDir;
        // The game is built again as the old host built it, then given the handed-over state.
        SessionBuild b = head.Build;
        MeleeRules r = b.Rules ?? MeleeRules.SinglePlayer;
        ServerOptions defaults = new();
        NetMeleeServer s = new(defaults with
        {
            Install = install, Arena = b.Mission, Port = h.Port, Rate = head.Rate, ListenHost = true, HostMigration = true,
            Ai = b.Melee?.Count ?? 0, AiCars = b.Melee is { Count: > 0 } m ? m : defaults.AiCars,
            Kind = r.Kind, TeamPlay = r.TeamPlay, MaxScore = r.MaxScore, TimeLimit = r.TimeLimit, Goal = r.Goal,
            GoalValue = r.GoalValue, CtfTeams = r.CtfTeams, IgnitionStaysOn = r.IgnitionStaysOn,
        });
        s.Log += log;
        s.Resume(h);
        s.MigrationOwner = h.Slot;
        s.Start();
        log($"took over as host on UDP {s.Port} at tick {h.NewestSeen}");
        Server = s;
    });

    public void Dispose() => Server?.Dispose();
}
