/*
 * Drives the game's network side end to end. NetSession hosts a server on loopback and joins it,
 * and the test steps the session's frame until chat, a reconfigure answer and a ban arrive, always
 * shutting down through _ExitTree. The other tests call the HUD and CB helpers directly: the goal
 * line text, the score board from an environment-driven demo frame shown by the classic HUD, and
 * the CB command parser with its name matching.
 */
using I76.Game.Net;
using I76.Net;
using I76.Net.Hud;
using I76.Server;
using I76.Sim.Missions;
using I76.Tests.Net;
using Xunit;

namespace I76.Tests.GameNet;

/// <summary>The game's multiplayer side (G6) as the game joins it: a NetSession that hosts and joins on
/// loopback against the tiny install, and the HUD's and CB's rules. Every wait is bounded.</summary>
public class GameNetTests
{
    /// <summary>
    /// Lazy defers building until Value is first read, so the install is made on first use.
    /// </summary>
    static readonly Lazy<string> Tiny = TinyInstalls.Once("gnet-tiny");

    /// <summary>Runs the session's frame until <paramref name="done"/> holds or 15 s pass.</summary>
    static bool Until(Func<bool> done, NetSession net) => Loop.Until(done, () => net._Process(0.005));

    [Fact] // G6
    public async Task The_game_hosts_a_melee_joins_it_chats_to_the_console_and_is_banned_from_it()
    {
        var net = new NetSession();
        // The try/finally makes _ExitTree shut the session down even when an assertion fails.
        try
        {
            // Port 0 is passed and the real port is read back from server.Port for the join.
            var server = await net.Host(new ServerOptions { Install = Tiny.Value, Arena = "m05", Port = 0, Rounds = false, MaxPlayers = 8, InviteOnly = true, ListenHost = true });
            var log = new List<string>();
            // The handler locks the list because it may be raised on another thread while the test
            // reads it under the same lock.
            server.Log += m => { lock (log) log.Add(m); };
            net.Join("127.0.0.1", server.Port, "Groove", "vppirna1.vcf", 0);
            // The wait also needs the scores to list one player, so the chat below is sent after
            // the client appears on the board.
            Assert.True(Until(() => net.Client.State == ClientState.Joined && net.Client.Scores is { Players.Count: 1 }, net));
            net.Client.SendChat("hello from the game");
            Assert.True(Until(() => { lock (log) return log.Any(l => l.Contains("hello from the game")); }, net));
            // A taken reconfigure names the car it takes.
            net.Client.SendReconfigure("vppirna1.vcf", null);
            Assert.True(Until(() => net.Client.ReconfigureAnswers.Count > 0, net));
            Assert.Equal(new ReconfigureAnswer(true, "vppirna1.vcf"), net.Client.ReconfigureAnswers.Dequeue());
            // The ban names "groove" while the client joined as "Groove", so the match ignores
            // case; Ban returns null here.
            Assert.Null(server.Ban("groove"));
            Assert.True(Until(() => net.Client.State == ClientState.Disconnected, net));
            Assert.Equal(Protocol.Banned, net.Client.Reason);
        }
        finally { net._ExitTree(); }
    }

    [Fact]
    public void The_goal_line_shows_time_left_a_bare_count_only_for_laps_and_captures_and_the_target()
    {
        // 300 less 235 leaves 65 seconds, shown as 00H:01M:05S.
        Assert.Equal("00H:01M:05S Minutes Remaining", NetHud.GoalLine(MeleeGoal.Points, 0, 300, 235, true, 3));
        Assert.Equal("3 Laps Completed", NetHud.GoalLine(MeleeGoal.Laps, 0, 0, 0, true, 3));
        // With all the time values at 0, a points goal shows an empty line.
        Assert.Equal("", NetHud.GoalLine(MeleeGoal.Points, 0, 0, 0, true, 3));
        Assert.Equal("2 of 5 Flag Captures", NetHud.GoalLine(MeleeGoal.Captures, 5, 0, 0, true, 2));
        // A kills goal yields an empty line even with a target of 5; only laps and captures get a
        // count.
        Assert.Equal("", NetHud.GoalLine(MeleeGoal.Kills, 5, 0, 0, false, 2));
    }

    [Fact]
    public void The_board_lists_players_by_score_and_my_place_is_my_rank_on_it()
    {
        // The demo reads its setup from I76_NET_HUD_DEMO, here six players and the board; the
        // finally clears it so other tests don't see it.
        Environment.SetEnvironmentVariable("I76_NET_HUD_DEMO", "6,board");
        NetHudFrame f;
        try { f = NetHudDemo.FromEnvironment()!.Frame(0); }
        finally { Environment.SetEnvironmentVariable("I76_NET_HUD_DEMO", null); }
        var players = f.Board!.Lines.Where(l => l.Kind == ScoreLineKind.Player).ToList();
        Assert.Equal(6, players.Count);
        // Scores must already be listed in descending order.
        Assert.Equal(players.Select(l => l.Score).OrderByDescending(s => s), players.Select(l => l.Score));
        // The frame's Place must equal the rank on the line flagged as this player.
        Assert.Equal(f.Place, players.Single(l => l.Me).Rank);
        var classic = new NetHudClassic();
        // _Ready runs first so the classic HUD is set up before Show fills its rows.
        classic._Ready();
        classic.Show(f);
        // The classic board must keep the same slot order as the frame's player lines.
        Assert.Equal(players.Select(l => l.Slot), classic.BoardRows.Select(r => r.Slot));
    }

    [Fact]
    public void CB_commands_switch_the_channel_and_mute_only_one_player_by_name()
    {
        var said = new List<string>();
        using var client = new MeleeClient();
        // NameOf and TeamOf return fixed values, and Say collects every reply so each command's
        // feedback is read through said[^1].
        var cb = new CbVoice
        {
            Client = client, NameOf = s => "", TeamOf = s => 0, Say = said.Add,
            Players = () => [(1, "Rob"), (2, "Ron"), (3, "Ann")],
        };
        Assert.True(cb.Command("/cb off"));
        Assert.False(cb.Enabled);
        // A partial name mutes no one even though it begins both Rob and Ron; the full name does,
        // and IsMuted then ignores case.
        Assert.True(cb.Command("/mute ro"));
        Assert.Contains("no one called", said[^1]);
        Assert.True(cb.Command("/mute rob"));
        Assert.True(cb.IsMuted("ROB"));
        Assert.True(cb.Command("/unmute rob"));
        Assert.False(cb.IsMuted("Rob"));
        // /cbmute is refused for this client with a host-only reply.
        Assert.True(cb.Command("/cbmute Ann"));
        Assert.StartsWith("CB: only the host", said[^1]);
        // Plain text is not a command, so Command returns false.
        Assert.False(cb.Command("hello"));
    }
}
