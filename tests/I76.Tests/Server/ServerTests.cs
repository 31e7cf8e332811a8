using System.Reflection;
using I76.Formats.Installers;
using I76.Net;
using I76.Server;
using I76.Tests.Net;
using Xunit;

namespace I76.Tests.Server;

/// <summary>i26-server's jobs (D1-D7) and the server's join rules, on loopback against the tiny
/// install. Each server listens on a free port and every wait is bounded.</summary>
public class ServerTests
{
    static readonly Lazy<string> Tiny = TinyInstalls.Once("srv-tiny");

    static ServerOptions Options(string arena = "m05") => new() { Install = Tiny.Value, Arena = arena, Port = 0, Rounds = false, MaxPlayers = 8 };

    /// <summary>Polls the clients until <paramref name="done"/> holds or 15 s pass.</summary>
    static bool Until(Func<bool> done, params MeleeClient[] clients) => Loop.Until(done, [.. clients.Select(c => (Action)c.Poll)]);

    static MeleeClient Join(NetMeleeServer s, string name, string password = "")
    {
        MeleeClient c = new();
        c.Connect("127.0.0.1", s.Port, name, "vppirna1.vcf", 0, null, password);
        return c;
    }

    /// <summary>Runs Program's own Run (the program's start) and returns its exit code and output.</summary>
    static (int Code, string Out) Run(params string[] args)
    {
        Assembly a;
        try { a = Assembly.Load("i26-server"); } catch (FileNotFoundException) { a = typeof(ServerTests).Assembly; }
        MethodInfo run = a.GetType("Program")!.GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Static)!;
        TextWriter o = Console.Out, e = Console.Error;
        StringWriter w = new();
        Console.SetOut(w); Console.SetError(w);
        try { return ((int)run.Invoke(null, [args])!, w.ToString()); }
        finally { Console.SetOut(o); Console.SetError(e); }
    }

    [Fact] // D1
    public void HelpListsTheFlags()
    {
        var (code, text) = Run("--help");
        Assert.Equal(0, code);
        Assert.Contains("--bots-to PORT", text);
        Assert.Contains("[--turrets]", text);
    }

    [Fact] // D6
    public async Task TheGameIsListedOnTheAnetServerItIsGiven()
    {
        using AnetStandIn.AnetListingServer anet = new();
        var run = Task.Run(() => Run("--install", Tiny.Value, "--arena", "miss16/m05.msn", "--port", "0", "--name", "Listed", "--time-limit", "1", "--once", "--anet", "127.0.0.1:" + anet.Port));
        using SessionBrowser b = new();
        b.List("127.0.0.1", anet.Port);
        Assert.True(Until(() => { b.Poll(); return b.Sessions.Any(x => x.Info.Name == "Listed"); }));
        Assert.Equal(0, (await run).Code);
    }

    [Fact] // D7
    public void TheGameIsFoundThroughInstallOrTheEnvironmentAndAMissingFolderExitsTwo()
    {
        var (code, text) = Run("--install", Path.Combine(Tiny.Value, "nowhere"));
        Assert.Equal(2, code);
        Assert.Contains("no such folder", text);
        // Found: the run gets as far as checking the rotation against that install.
        (code, text) = Run("--install", Tiny.Value, "--rotate", "nosuch");
        Assert.Equal(2, code);
        Assert.Contains("no arena nosuch in " + Tiny.Value, text);
        // A co-op mission is checked and played as given, --rotate or not (the rotation's first arena was built in its place).
        var coop = Task.Run(() => Run("--install", Tiny.Value, "--port", "0", "--coop", "nosuch", "--rotate", "m05"));
        Assert.True(coop.Wait(15000));
        Assert.Equal(2, coop.Result.Code);
        Environment.SetEnvironmentVariable("I76_INSTALL", Tiny.Value);
        try { (code, text) = Run("--rotate", "nosuch"); }
        finally { Environment.SetEnvironmentVariable("I76_INSTALL", null); }
        Assert.Equal(2, code);
        Assert.Contains("no arena nosuch in " + Tiny.Value, text);
        // After the one-time unpacking into the program's folder/i76, the program's folder (searched first) is no install.
        string app = Directory.CreateTempSubdirectory("srv-app").FullName, i76 = Path.Combine(app, "i76");
        TinyInstall.InstallWriter.Write(i76);
        try { Assert.Equal(i76, Assert.Single(GameDiscovery.Discover([app, i76], [])).InstallDir); }
        finally { Directory.Delete(app, true); }
    }

    [Fact]
    public void BadBotCarsAndRestrictionsStopTheRunBeforeItListens()
    {
        foreach (string[] bad in new[] { new[] { "--bot-car", "0=vppirna" }, ["--bot-car", "65=vppirna"], ["--bot-car", "1=not a car"], ["--restrict", "no such weapon"] })
        {
            var (code, text) = Run([.. new[] { "--install", Tiny.Value }, .. bad]);
            Assert.Equal(2, code);
            // Contains: other tests running beside this one may write to the console too.
            Assert.Contains(bad[0] + ":", text);
        }
    }

    [Fact] // D2
    public void AnArenaWithAiAndBotsLetsAPlayerInPlaysARoundAndStartsTheNext()
    {
        using NetMeleeServer s = new(Options() with { Ai = 2, Bots = 1, Password = "pw", TimeLimit = 2, Rounds = true, RoundPause = 1, Rotation = ["m05"],
            Restrictions = I76.Sim.Trip.WeaponRestrictions.Parse("nitro", null, out _) });
        Assert.Single(s.Host.Bots);
        Assert.Equal(3, s.Host.Setup.World.Vehicles.Count);
        s.Start();
        // A restricted special keeps a car out, as a restricted weapon does.
        byte[] nitro = new I76.Formats.Vfs.AssetVfs(new I76.Formats.Vfs.GameInstall(Tiny.Value)).TryRead("vppirna1.vcf")!;
        nitro[System.Text.Encoding.ASCII.GetString(nitro).IndexOf("SPEC") + 8] = 2;
        using MeleeClient n = new();
        n.Connect("127.0.0.1", s.Port, "Nix", "vppirna1.vcf", 0, nitro, "pw");
        Assert.True(Until(() => n.State == ClientState.Rejected, n));
        Assert.EndsWith("NitrousOxide", n.Reason);
        using MeleeClient c = Join(s, "Ann", "pw");
        Assert.True(Until(() => c.State == ClientState.Joined && c.Scores is { Players.Count: 2 } && c.NewestTick > 0, c));
        // A new car the install lacks is refused (its respawn stopped the server).
        c.SendReconfigure("zzz", []);
        Assert.True(Until(() => c.ReconfigureAnswers.TryDequeue(out ReconfigureAnswer? a) && a is { Taken: false, Text: "The host has no car zzz1.vcf" }, c));
        // One taken is the car of the next round too (it went back to the join's).
        c.SendReconfigure("vdstag", []);
        Assert.True(Until(() => c.ReconfigureAnswers.TryDequeue(out ReconfigureAnswer? a) && a.Taken, c));
        Assert.True(Until(() => c.Rounds == 1 && c.Accept != null, c));
        Assert.Equal("vdstag1.vcf", c.Accept!.Car);
    }

    [Fact] // D2, G6: the kill feed, the game's end
    public void APlayersKillReachesTheClientAsAKillEvent()
    {
        using NetMeleeServer s = new(Options() with { Bots = 1, TimeLimit = 8 });
        s.Start();
        using MeleeClient c = Join(s, "Eve");
        Assert.True(Until(() => c.State == ClientState.Joined && c.NewestTick > 0, c));
        int own = c.Accept!.CarSerial, bot = s.Invoke(h =>
        {
            I76.Sim.Vehicles.Vehicle victim = h.Bots[0].Player.Car;
            // Shots from the player's car until the bot's car dies.
            for (int i = 0; i < 100 && !I76.Sim.Weapons.Combat.IsDead(victim); i++)
            {
                I76.Sim.Weapons.DamagePacket p = new() { Mask = 1, Kind = I76.Sim.Damage.DamageKind.Shot, Attacker = h.Seats[0].Actor.Car };
                p.Ch[0] = 1000;
                h.Setup.Damage.Apply(victim, p, System.Numerics.Vector3.Zero);
            }
            return (int)(victim.NetId & 0xFFFFFF);
        });
        List<NetEvent> seen = [];
        Assert.True(Until(() =>
        {
            while (c.Events.TryDequeue(out EventBatch? b)) seen.AddRange(b.Events);
            return seen.Contains(new KillEvent(bot, own, (int)I76.Sim.Damage.DamageKind.Shot));
        }, c));
        Assert.Contains(new KilledEvent(bot, false), seen);
        Assert.True(Until(() => c.Scores?.Players.FirstOrDefault(x => x.Name == "Eve") is { Kills: 1 }, c));
        Assert.True(Until(() => c.State == ClientState.GameOver, c));
        Assert.Equal("Eve won with 100 points", c.Reason);
    }

    [Fact] // D2, G6: a dead player's key ("Space: come back")
    public void ADeadPlayerComesBackWhenItAsks()
    {
        using NetMeleeServer s = new(Options() with { Bots = 1 });
        s.Start();
        using MeleeClient c = Join(s, "Eve");
        Assert.True(Until(() => c.State == ClientState.Joined && c.NewestTick > 0, c));
        bool Dead() => s.Invoke(h => h.Seats[0].Actor.Destroyed);
        bool Send(I76.Sim.Session.CarCommands cmd, Func<bool> until) =>
            Until(() => { c.SendInput(new() { Commands = cmd }); Thread.Sleep(40); return until(); }, c);
        Assert.True(Send(I76.Sim.Session.CarCommands.SelfDestruct, Dead));
        // The delay passes and the wreck waits for its driver.
        Assert.True(Send(0, () => s.Invoke(h => h.Seats[0].Actor.RespawnAt is { } at && h.Game!.Clock > at + 0.5f)));
        Assert.True(Send(I76.Sim.Session.CarCommands.RaiseDead, () => !Dead()));
    }

    [Fact] // D3
    public void ACoopLobbyWaitsUntilStarted()
    {
        using NetMeleeServer s = new(Options("t01") with { Coop = "t01", Lobby = true, MaxPlayers = 2, InviteOnly = true });
        s.Start();
        Assert.True(s.InLobby);
        Assert.Equal("nobody is in the lobby", s.StartLobby(false));
        using MeleeClient c = Join(s, "Bea");
        Assert.True(Until(() => s.InvitesWaiting == 1, c));
        s.AnswerInvite(InviteAnswer.Allow);
        Assert.True(Until(() => c.State == ClientState.InLobby && s.LobbyPlayers.Count == 1, c));
        Assert.Equal("not everyone is ready", s.StartLobby(false));
        // A join still waiting for its invite's answer is not in the lobby: the ready player starts without it.
        using MeleeClient d = Join(s, "Cy");
        Assert.True(Until(() => s.InvitesWaiting == 1, c, d));
        // A car the install lacks is not taken: the mission was built without a seat for Bea, who waited for good.
        c.SendLobbySet(false, "zzz");
        c.SendLobbySet(true);
        Assert.True(Until(() => c.State == ClientState.Joined && c.Accept?.Coop != null, c, d));
        Assert.False(s.InLobby);
        // Let in after the start, it finds no seat (it was put in Bea's car).
        Assert.Equal("Cy", s.AnswerInvite(InviteAnswer.Allow));
        Assert.True(Until(() => d.State == ClientState.Disconnected, c, d));
        Assert.Equal("The mission has started", d.Reason);
        // With no lobby the mission's clock starts with its first player, not with the server.
        using NetMeleeServer auto = new(Options("t01") with { Coop = "t01" });
        auto.Start();
        Thread.Sleep(300);
        using MeleeClient e = Join(auto, "Dot");
        Assert.True(Until(() => e.Accept != null, e));
        Assert.Equal(0u, e.Accept!.ServerTick);
        // A ready player left alone when the other goes starts the mission, as a ready box does (it waited for good).
        using NetMeleeServer two = new(Options("t01") with { Coop = "t01", Lobby = true });
        two.Start();
        using MeleeClient g = Join(two, "Gus"), h = Join(two, "Hal");
        Assert.True(Until(() => g.State == ClientState.InLobby && two.LobbyPlayers.Count == 2, g, h));
        g.SendLobbySet(true);
        Assert.True(Until(() => two.LobbyPlayers.Any(x => x.Ready), g, h));
        h.Dispose();
        Assert.True(Until(() => g.State == ClientState.Joined, g));
    }

    [Fact] // D4
    public void InvitesKicksBansAndMutesActOnThePlayersThere()
    {
        using NetMeleeServer s = new(Options() with { Bots = 1, InviteOnly = true });
        s.Start();
        string bot = s.Host.Bots[0].Name;
        List<string> asked = [];
        s.InviteAsked += asked.Add;
        using MeleeClient a = Join(s, "Cal"), b = Join(s, "Dee");
        Assert.True(Until(() => s.InvitesWaiting == 2, a, b));
        Assert.Equal("Cal", s.PendingInvite?.Name);
        Assert.Equal("Cal", s.AnswerInvite(InviteAnswer.Hold));
        Assert.Equal("Dee", s.AnswerInvite(InviteAnswer.Refuse));
        Assert.Equal("Cal", s.AnswerInvite(InviteAnswer.Allow));
        Assert.Null(s.AnswerInvite(InviteAnswer.Allow));
        Assert.Equal(new[] { "Cal", "Dee", "Cal" }, asked);
        Assert.True(Until(() => a.State == ClientState.Joined && b.State == ClientState.Disconnected, a, b));
        Assert.Equal(Protocol.InviteDeclined, b.Reason);
        Assert.Null(s.CbMute("cal", true));
        Assert.True(Until(() => a.CbMuted, a));
        Assert.Equal(new[] { "Cal" }, s.CbMuted);
        Assert.Null(s.Kick(s.Host.Bots[0].Slot));
        Assert.Equal("nobody named " + bot, s.Kick(bot));
        Assert.Null(s.Ban("Cal"));
        Assert.True(Until(() => a.State == ClientState.Disconnected, a));
        Assert.Equal(Protocol.Banned, a.Reason);
        Assert.Equal(new[] { "Cal" }, s.Banned);
        Assert.Null(s.Unban("cal"));
        Assert.Equal("cal is not banned", s.Unban("cal"));
        // A join asked about that leaves hands the question to the next (nobody was asked).
        using MeleeClient e = Join(s, "Eli");
        Assert.True(Until(() => s.InvitesWaiting == 1, e));
        using MeleeClient f = Join(s, "Fay");
        Assert.True(Until(() => s.InvitesWaiting == 2, e, f));
        e.Dispose();
        Assert.True(Until(() => asked[^1] == "Fay", f));
        // Past the name pool a bot's name gets a number, so a ban by name reaches one bot (it reached none).
        using NetMeleeServer many = new(Options() with { Bots = 8, MaxPlayers = 9, Rounds = true, TimeLimit = 1, RoundPause = 1 });
        Assert.Null(many.Ban("Dusty (bot)"));
        Assert.Equal(7, many.Invoke(h => h.Bots.Count));
        // A banned bot stays out of the next round (it came back).
        MeleeHost first = many.Host;
        many.Start();
        Assert.True(Until(() => many.Host != first && many.Invoke(h => h.Bots.Count) == 7));
    }

    [Fact] // D5, on a locked add-on arena
    public void BenchmarkBotsJoinARunningServerDirectlyAndThroughTheLagProxy()
    {
        File.Copy(Path.Combine(Tiny.Value, "miss16", "m05.msn"), Path.Combine(Tiny.Value, "ADDON", "x05.msn"), true);
        using NetMeleeServer s = new(Options("x05") with { Password = "pw" });
        s.Start();
        Type bots = typeof(ServerTests).Assembly.GetType("I76.ServerTool.Bots") ?? Assembly.Load("i26-server").GetType("I76.ServerTool.Bots")!;
        foreach (string? lag in new[] { null, "20,0,5" })
        {
            var one = (IDisposable)Activator.CreateInstance(bots, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                [s.Port, 2, (double)s.Host.Session.TickSeconds, lag, (Action<string>)(_ => { }), "pw"], null)!;
            try { Assert.True(Until(() => s.Invoke(h => h.Seats.Count == 2 && (lag == null || h.Seats.All(x => x.Rtt >= 35))))); }
            finally { one.Dispose(); }
            Assert.True(Until(() => s.Invoke(h => h.Seats.Count) == 0));
        }
    }

    [Fact] // D2: an add-on arena is offered and streamed before the join
    public void AnAddOnArenaIsSentToAPlayerWhoLacksIt()
    {
        File.Copy(Path.Combine(Tiny.Value, "miss16", "m05.msn"), Path.Combine(Tiny.Value, "ADDON", "x05.msn"), true);
        using NetMeleeServer s = new(Options("x05") with { MapBytesPerSecond = 16 * 1024, Rounds = true, RoundPause = 1, TimeLimit = 6, Rotation = ["x05", "m05"], HostMigration = true });
        Assert.Contains("add-on map", s.MapNote);
        s.Start();
        using MeleeClient c = Join(s, "Lu"), m = Join(s, "Mi");
        using MigrationStandby standby = new(Tiny.Value, _ => { });
        (c.CanHost, c.Standby) = (true, standby);
        Assert.True(Until(() => c.State == ClientState.MapOffered, c));
        c.DownloadMap(new MapCache(Path.Combine(Tiny.Value, "cache-" + Guid.NewGuid().ToString("N"))));
        Assert.True(Until(() => c.State == ClientState.Joined, c));
        // The game plays it from there: its session's map folder shadows the install's.
        I76.Formats.Vfs.GameInstall.SessionMapDir = c.MapDir;
        try { Assert.StartsWith(c.MapDir!, new I76.Formats.Vfs.GameInstall(Tiny.Value).FindMission("x05")); }
        finally { I76.Formats.Vfs.GameInstall.SessionMapDir = null; }
        // One who never fetched it goes on to the next round's arena all the same; the one who did plays that
        // stock arena from the install, not from the last round's map folder.
        Assert.True(Until(() => m.State == ClientState.Joined && m.Accept?.Arena == "m05" && c.Accept?.Arena == "m05", m, c));
        Assert.Null(c.MapDir);
        // The next round's accept clears the successor the player knew: they are told it again.
        Assert.True(Until(() => c.Successor != null, m, c));
    }

    [Fact] // G6: CTF flags, announcements
    public void ACtfArenaSeatsPlayersInTheirTeamsAndSendsTheFlags()
    {
        using NetMeleeServer s = new(Options("c01.cf2"));
        // A combat arena rotated in after it is played as combat.
        Assert.Equal(I76.Sim.Missions.MeleeKind.DeathMatch, new MeleeHost(Options("c01.cf2") with { Kind = I76.Sim.Missions.MeleeKind.Ctf }, "m05").Game!.Rules.Kind);
        // A three-team arena rotated in after it has its own three teams.
        File.Copy(Path.Combine(Tiny.Value, "miss16", "c01.cf2"), Path.Combine(Tiny.Value, "ADDON", "c03.cf3"), true);
        MeleeHost three = new(Options("c01.cf2") with { Bots = 3 }, "c03.cf3");
        Assert.Equal(3, three.Game!.Rules.CtfTeams);
        // Its bots play for every team (they took teams 1 and 2 only).
        Assert.Equal([1, 2, 3], three.Bots.Select(b => b.Player.Team));
        s.Start();
        using MeleeClient a = new(), b = new();
        a.Connect("127.0.0.1", s.Port, "Red", "vppirna1.vcf", 1);
        b.Connect("127.0.0.1", s.Port, "Green", "vppirna1.vcf", 2);
        // With a player in each team both flags stand at home (state 1), not inactive.
        Assert.True(Until(() => b.Snapshots.Count > 0 && b.Snapshots.Values[^1].Flags is { Count: 2 } f
            && f.All(x => x.State == 1) && f[0].Team == 1 && f[1].Team == 2, a, b));
        // The players are told they play by teams.
        Assert.True(a.Accept!.TeamPlay);
        b.Dispose();
        Assert.True(Until(() => a.Events.Any(x => x.Events.Any(e => e is ChatEvent { From: -1, Text: "*** The Gang Green team has left the game!" })), a));
        // A carrier who goes (a bot booted, a player leaving) gives the flag back to its base; it stayed carried by nobody there.
        using NetMeleeServer t = new(Options("c01.cf2") with { Bots = 2 });
        var flag = t.Invoke(h => h.Game!.Ctf!.Flags.First(f => f.Team != h.Bots[0].Player.Team));
        for (int k = 0; k < 200 && flag.State != I76.Sim.Missions.CtfFlag.Carried; k++)
            t.Invoke(h =>
            {
                h.Bots[0].Player.Car.Pos = new(flag.HomePos.X - 6 + k * 0.05, flag.HomePos.Y + 0.5, flag.HomePos.Z);
                h.Bots[0].Player.Car.Vel = new(10, 0, 0);
                h.Game!.Ctf!.Update(h.Game.Players, p => !p.Destroyed, 0.05f);
            });
        Assert.Equal(I76.Sim.Missions.CtfFlag.Carried, flag.State);
        Assert.Null(t.Kick(t.Host.Bots[0].Slot));
        Assert.Equal(I76.Sim.Missions.CtfFlag.Home, flag.State);
        // The end tells the winner's captures, and the standings rank by them (every score is 0).
        using NetMeleeServer u = new(Options("c01.cf2") with { Bots = 2, GoalValue = 1 });
        u.Start();
        using MeleeClient d = Join(u, "Dan");
        Assert.True(Until(() => d.State == ClientState.Joined && d.NewestTick > 0, d));
        // A capture for the second bot's team.
        byte won = u.Invoke(h => { typeof(I76.Sim.Missions.MeleePlayer).GetProperty("Kills")!.SetValue(h.Bots[1].Player, 1); return h.Bots[1].Slot; });
        List<NetEvent> end = [];
        Assert.True(Until(() => { while (d.Events.TryDequeue(out EventBatch? e)) end.AddRange(e.Events); return end.OfType<GameOverEvent>().Any(); }, d));
        Assert.Equal(new EndEvent(false, (sbyte)won, 2, 1), end.OfType<EndEvent>().Single());
        Assert.Equal((won, 1), end.OfType<GameOverEvent>().Single().Standings[0]);
    }

    [Fact] // D2: --upload
    public void UnderAnUploadLimitEveryCarStillReachesThePlayer()
    {
        using NetMeleeServer s = new(Options() with { Ai = 3, UploadBytesPerSecond = 1 });
        s.Start();
        using MeleeClient c = Join(s, "Mo");
        HashSet<int> seen = [];
        Assert.True(Until(() => { foreach (var x in c.Snapshots.Values) foreach (var car in x.Cars) seen.Add(car.Serial); return seen.Count == 4; }, c),
            $"{seen.Count} cars seen, last snapshot {c.LastSnapshotSize} bytes, {c.Snapshots.Count} snapshots");
    }

    [Fact]
    public void ALanQueryIsAnsweredWithTheGame()
    {
        using NetMeleeServer s = new(Options() with { Name = "Tiny game", Bots = 1, Password = "pw" });
        s.Start();
        using SessionBrowser b = new();
        b.Ask("127.0.0.1", s.Port);
        Assert.True(Until(() => { b.Poll(); return b.Sessions.Count == 1; }));
        SessionInfo i = b.Sessions[0].Info;
        Assert.Equal(("Tiny game", "m05", 1, true), (i.Name, i.Arena, i.Players, i.Locked));
    }

    [Fact]
    public void CarSpecsAndRotationsParse()
    {
        Assert.Equal("vppirna1.vcf", MeleeHost.ParseCarSpec("vppirna"));
        Assert.Equal("vppirna2.vcf", MeleeHost.ParseCarSpec("VPPIRNA:2"));
        Assert.Equal("vcgcour3.vcf", MeleeHost.ParseCarSpec("vcgcour3.vcf"));
        Assert.Null(MeleeHost.ParseCarSpec("not a car"));
        Assert.Equal(new[] { "m05.cbt", "r01" }, RoundPlan.ParseRotation(" miss16/m05.cbt, ,r01 "));
    }
}
