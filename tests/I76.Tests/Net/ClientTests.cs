/*
 * Runs the melee client against a NetMeleeServer on loopback. Serve starts a server with test
 * options, Join connects a client, and each test polls through Loop.Until until the state it
 * expects appears. The tests cover acceptance with input and events, refusals with their reasons,
 * the input filter on car commands, the co-op lobby, and a bot's steering and firing. Server-side
 * state is read and changed only through Invoke. Loop, used by the other network tests too, bounds
 * every wait at 15 seconds.
 */
using Xunit;
using System.Diagnostics;
using I76.Net;
using I76.Server;
using I76.Sim.Session;

namespace I76.Tests.Net;

/// <summary>The client against the project's own server, on loopback and the tiny install.</summary>
public class ClientTests
{
    internal static readonly Lazy<string> Tiny = TinyInstalls.Once("net-tiny");

    /// <summary>A started server on a free port, with i26-server's defaults for the arena.</summary>
    internal static NetMeleeServer Serve(Func<ServerOptions, ServerOptions>? with = null)
    {
        // Callers pass a with-expression over these defaults; null leaves them as they are, and
        // the server is started before it is returned.
        NetMeleeServer s = new((with ?? (o => o))(new ServerOptions { Install = Tiny.Value, Arena = "m05", Port = 0, Rounds = false }));
        s.Start();
        return s;
    }

    internal static MeleeClient Join(NetMeleeServer s, string name = "Ann", string password = "", string car = "vppirna1.vcf")
    {
        MeleeClient c = new();
        c.Connect("127.0.0.1", s.Port, name, car, 0, null, password);
        return c;
    }

    [Fact] // N1
    public void A_client_is_accepted_sends_input_and_reads_snapshots_and_events()
    {
        using var s = Serve();
        using var c = Join(s);
        // The state only reaches Joined while Poll is called, so the wait drives it.
        Assert.True(Loop.Until(() => c.State == ClientState.Joined, c.Poll));
        c.SendInput(new CarInput { Buttons = CarButtons.ThrottleUp });
        s.Chat("hello");
        List<NetEvent> seen = [];
        Assert.True(Loop.Until(() =>
        {
            while (c.Events.TryDequeue(out var b)) seen.AddRange(b.Events);
            // AckedInput of at least 1 shows the server took the throttle input; the server's Chat
            // arrives with sender -1.
            return c.AckedInput >= 1 && seen.Contains(new ChatEvent(-1, "hello"));
        }, c.Poll));
        // The newest snapshot's car with the serial from the accept message must sit within 1 unit
        // of the server's car in X and Z.
        var own = c.Snapshots.Values[^1].Cars.Single(x => x.Serial == c.Accept!.CarSerial);
        // Invoke runs the lambda against the server's own state, so the position comes from the
        // server, not the client.
        var at = s.Invoke(h => h.Seats.Single(x => x.Name == "Ann").Actor.Car.Pos);
        Assert.InRange(own.Pos.X - at.X, -1, 1);
        Assert.InRange(own.Pos.Z - at.Z, -1, 1);
    }

    [Theory]
    [InlineData("", 0, Protocol.NeedsPassword)]
    [InlineData("nope", 0, Protocol.WrongPassword)]
    [InlineData("pw", 1, "The game is full")]
    [InlineData("pw", 0, "Your car carries weapons the host restricts")]
    public void A_refused_join_says_why(string password, int bots, string why)
    {
        // One seat, a password and a ban on all weapons, so each row trips one check first: an
        // empty password gives NeedsPassword, a wrong one WrongPassword, the right one with a bot
        // finds the single seat full, and with no bot the armed car is refused.
        using var s = Serve(o => o with
        {
            Password = "pw", MaxPlayers = 1, Bots = bots, Restrictions = I76.Sim.Trip.WeaponRestrictions.Parse("all", null, out _)!,
        });
        using var c = Join(s, password: password);
        Assert.True(Loop.Until(() => c.State == ClientState.Rejected, c.Poll));
        // StartsWith lets the server add detail after the reason.
        Assert.StartsWith(why, c.Reason);
    }

    [Fact]
    public void A_peer_may_self_destruct_reset_and_stamp_but_not_cheat_or_skip()
    {
        var sent = new CarInput { Commands = CarCommands.SelfDestruct | CarCommands.ResetUpright | CarCommands.Stamper | CarCommands.Special1
            | CarCommands.CheatGetDown | CarCommands.Poetry | CarCommands.SkipLatch };
        // A default InputQueue keeps self-destruct, reset, stamper and Special1 and strips the
        // cheat, poetry and skip bits; SkipLatch passes only when AllowSkip is set.
        Assert.Equal(CarCommands.SelfDestruct | CarCommands.ResetUpright | CarCommands.Stamper | CarCommands.Special1, new InputQueue().Check(sent).Commands);
        Assert.True(new InputQueue { AllowSkip = true }.Check(sent).Has(CarCommands.SkipLatch));
    }

    [Fact] // N11, G6: co-op
    public void The_coop_lobby_comes_and_goes_over_the_wire()
    {
        // With Lobby on, the client stays in the lobby until it marks itself ready with
        // SendLobbySet(true).
        using var s = Serve(o => o with { Arena = "t01", Coop = "t01", Lobby = true, MaxPlayers = 2 });
        using var c = Join(s, car: Protocol.MissionCar);
        Assert.True(Loop.Until(() => c.State == ClientState.InLobby, c.Poll));
        Assert.Equal("Ann", c.Lobby!.Me!.Name);
        s.Chat("ready?");
        Assert.True(Loop.Until(() => c.LobbyLines.Count > 0, c.Poll));
        // Chat while in the lobby is read from LobbyLines.
        Assert.Equal("ready?", c.LobbyLines.Dequeue().Text);
        c.SendLobbySet(true);
        Assert.True(Loop.Until(() => c.State == ClientState.Joined, c.Poll));
        // Every car of the mission, its own ones too, comes with the file it was built from.
        Assert.All(c.Accept!.Cars, x => Assert.NotEmpty(x.Def));
    }

    [Fact] // N9
    public void A_bot_steers_at_the_nearest_car_and_fires_when_it_is_ahead()
    {
        using var s = Serve(o => o with { Bots = 1 });
        using var c = Join(s);
        var bot = new BotDriver(false, 1);
        CarInput Put(System.Numerics.Vector3 where)
        {
            // Put moves the bot's car to the offset in the first seat's frame through Rot.ToWorld
            // and returns the server tick; waiting for a newer client tick makes the bot read a
            // snapshot with the car already moved.
            int tick = s.Invoke(h => { var me = h.Seats[0].Actor.Car; h.Bots[0].Player.Car.Pos = me.Pos + me.Rot.ToWorld(where); return h.Session.Ticks; });
            Assert.True(Loop.Until(() => c.NewestTick > tick, c.Poll));
            return bot.Next(c);
        }
        Assert.True(Loop.Until(() => c.State == ClientState.Joined, c.Poll));
        var turn = Put(new(50, 0, 0));
        // 50 units to the side gives a negative steer and no fire; 100 along Z, ahead, makes it
        // fire.
        Assert.True(turn.Steer < 0);
        Assert.Equal(0, (int)(turn.Buttons & CarButtons.Weapon));
        Assert.NotEqual(0, (int)(Put(new(0, 0, 100)).Buttons & CarButtons.Weapon));
    }
}

static class Loop
{
    /// <summary>Polls until the condition holds, for at most 15 seconds.</summary>
    public static bool Until(Func<bool> done, params Action[] poll)
    {
        // Each pass runs every poll action, then checks the condition, then sleeps 5 ms, so a
        // state reached in that poll counts; after 15 seconds it returns false instead of
        // throwing, and callers Assert.True the result.
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < 15)
        {
            foreach (var p in poll) p();
            if (done()) return true;
            Thread.Sleep(5);
        }
        return false;
    }
}
