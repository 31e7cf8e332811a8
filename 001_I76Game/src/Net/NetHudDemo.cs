/*
 * Builds a fixed, made-up multiplayer HUD frame from a comma-separated environment string, so
 * scoreboard, feed, chat, death, round-end and final screens can be shown without a network
 * session. FromEnvironment splits the string into a player count and a set of option tokens, and
 * the constructor stores them. Each call to Frame regenerates the player rows from a random
 * generator seeded by the player count, so every frame of one demo shows the same rows and only
 * the feed ages move with t. The Classic property is read on each Frame call and changes the
 * board's paging and sort order.
 */
using System.Collections.Generic;
using System.Linq;
using I76.Net;
using I76.Net.Hud;
using I76.Sim.Missions;

namespace I76.Game.Net;

/// <summary>
/// A scripted multiplayer match for the HUD: a populated scoreboard and feed,
/// team play, kill and flag lines, people talking, death, round-over and final
/// screens, without the network. The match is described by the comma-separated
/// <c>I76_NET_HUD_DEMO</c> string: a player count, then the parts to show.
/// </summary>
public sealed class NetHudDemo
{
    private static readonly string[] Names =
    {
        "Groove Champion", "Taurus", "Skeeter", "Jade Wilson", "Natalie",
        "Antonio Malochio", "Sweet Wheels", "Boogie Down", "Funky Fresh", "Smokey",
        "Foxy Lady", "Dirty Harry", "Big Daddy", "Disco Inferno", "Sugar Ray",
        "Mr. Pink", "Cleopatra Jones", "Shaft", "Superfly", "Dolemite",
        "Coffy", "Slaughter", "Black Caesar", "Truck Turner", "Cotton Comes",
        "Willie Dynamite", "Hammer", "Detroit 9000", "Blacula", "Friday Foster",
        "Sheba Baby", "Hell Up", "Trouble Man", "Across 110th", "Cool Breeze",
        "Mean Johnny", "Gordon's War", "Three Tough", "Bucktown", "Abby",
        "Darktown Strutter", "Mack", "Penitentiary", "Disco Godfather", "Car Wash",
        "Cooley High", "Cornbread", "Uptown", "Let's Do It", "Sparkle",
        "Bingo Long", "Mahogany", "Lady Sings", "Wattstax", "Brothers",
        "Greased Lightning", "J.D.'s Revenge", "Monkey Hustle", "Petey Wheatstraw",
        "Black Belt", "TNT Jackson", "Savage Sisters", "Ebony", "Stryker",
    };

    /// <summary>
    /// Always within 1..64 after the constructor's clamp.
    /// </summary>
    private readonly int _players;
    /// <summary>
    /// The option tokens after the count; Has tests membership.
    /// </summary>
    private readonly HashSet<string> _what;
    /// <summary>
    /// Name shown for my own row, taken from a "me:" token; null when there is none or nothing
    /// follows the prefix.
    /// </summary>
    private readonly string? _me;

    private NetHudDemo(int players, IEnumerable<string> what)
    {
        _players = System.Math.Clamp(players, 1, 64);
        _what = new HashSet<string>(what);
        var me = _what.FirstOrDefault(w => w.StartsWith("me:", System.StringComparison.Ordinal));
        // For example, "me:Ace" gives "Ace", while a bare "me:" gives null.
        _me = me is { Length: > 3 } ? me[3..] : null;
    }

    /// <summary>The demo described by <c>I76_NET_HUD_DEMO</c>, or null when unset.</summary>
    public static NetHudDemo? FromEnvironment()
    {
        var spec = System.Environment.GetEnvironmentVariable("I76_NET_HUD_DEMO");
        if (spec is not { Length: > 0 })
            return null;
        // Empty and blank tokens are dropped and the rest are trimmed, so "12, board,,chat" yields
        // 12 players and the options board and chat.
        var tokens = spec.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries
            | System.StringSplitOptions.TrimEntries);
        // The first token is always taken as the count; if it is not an integer the count falls
        // back to 8, and that token is still skipped below rather than read as an option.
        var players = tokens.Length > 0 && int.TryParse(tokens[0], out var n) ? n : 8;
        return new NetHudDemo(players, tokens.Skip(1));
    }

    /// <summary>True when the demo string asks for <paramref name="w"/>.</summary>
    private bool Has(string w) => _what.Contains(w);

    /// <summary>The frame at time <paramref name="t"/> (seconds; drives the feed's ages).</summary>
    public NetHudFrame Frame(double t, bool host = false)
    {
        bool ctf = Has("ctf"), race = Has("race");
        // A CTF match is always a team round.
        bool teams = Has("teamplay") || Has("teams") || ctf;
        // CTF takes precedence over race, and anything else is a destruction match.
        MeleeKind kind = ctf ? MeleeKind.Dogfight : race ? MeleeKind.Race : MeleeKind.Destruction;
        int teamCount = ctf ? 4 : 4;
        // The demo string can make this frame a host's or a client's.
        host = (host || Has("host")) && !Has("client");
        var f = new NetHudFrame
        {
            T = t, Kind = kind,
            Goal = ctf ? MeleeGoal.CaptureTheFlag : race ? MeleeGoal.LapRace : MeleeGoal.FragLimit,
            TeamPlay = teams, GoalValue = ctf ? 5 : race ? 5 : 2000,
            TimeLimit = Has("timeup") || ctf ? 900 : 0, Clock = Has("timeup") ? 900 : 312.4f,
            HasScores = true, MySlot = 2, Ping = 48, Host = host, Pad = Has("pad"),
        };

        var rows = new List<PlayerRow>();
        // The seed depends only on the player count, so for 8 players it is 57 on every call and
        // the random columns do not flicker between frames.
        var rng = new System.Random(_players * 7 + 1);
        for (var i = 0; i < _players; i++)
        {
            // Teams cycle over 1..4 by slot, so slots 0 to 7 get 1,2,3,4,1,2,3,4; without teams
            // every row has team 0.
            int team = teams ? 1 + i % teamCount : 0;
            int kills = race ? rng.Next(0, 5) : ctf ? 0 : rng.Next(0, 16);
            int deaths = rng.Next(0, 12);
            // Only destruction matches get a score; for example, 5 kills, 3 deaths and a draw of 2
            // give 500 - 60 + 20 = 460.
            int score = kind == MeleeKind.Destruction ? kills * 100 - deaths * 20 + rng.Next(0, 5) * 10 : 0;
            // Fixed rows: slot 0 the top scorer, slot 2 (me) close behind.
            if (i == 0 && kind == MeleeKind.Destruction) { kills = 17; score = 1640; }
            if (i == 2 && kind == MeleeKind.Destruction) { kills = 9; score = 850; deaths = 4; }
            // The "me:" name replaces the generated name only for the row at the initial MySlot of
            // 2. The ping column is 24 plus a draw below 160, so it lies between 24 and 183.
            rows.Add(new PlayerRow((byte)i, i == f.MySlot && _me is not null ? _me : Names[i],
                (byte)team, score, kills, deaths, (ushort)(24 + rng.Next(0, 160)), 100 + i,
                rng.Next(0, 6) != 0));
        }
        if (race)
            rows[System.Math.Min(2, rows.Count - 1)] = rows[System.Math.Min(2, rows.Count - 1)] with { Kills = 3 };
        if (ctf)
        {
            // Captures per team, carried in the Kills column.
            var caps = new[] { 3, 1, 2, 0 };
            for (var i = 0; i < rows.Count; i++)
                rows[i] = rows[i] with { Kills = caps[rows[i].Team - 1] };
        }
        f.MyTeam = rows[System.Math.Min(2, rows.Count - 1)].Team;
        // MySlot is clamped only after the rows exist, so small matches still point at a real row.
        f.MySlot = System.Math.Min(2, rows.Count - 1);

        var counts = rows.Select(p => ((int)p.Team, p.Score, p.Kills)).ToList();
        f.Leader = GoalCount.Leader(f.Goal, teams, counts);
        var me = rows[f.MySlot];
        // In team play my goal count is the leader value over my own team's rows; otherwise it is
        // my score under a frag limit, or my kills for other goals.
        f.Mine = teams
            ? GoalCount.Leader(f.Goal, true, counts.Where(r => r.Item1 == me.Team))
            : f.Goal == MeleeGoal.FragLimit ? me.Score : me.Kills;

        // Place is ranked against team totals in team play and against individual players
        // otherwise, and Field is the number of entries in that list.
        var teamLines = teams
            ? ScoreTable.Teams(rows, kind, f.TeamName).Select(x => ScoreTable.Metric(kind, x.Score, x.Kills)).ToList()
            : rows.Select(p => ScoreTable.Metric(kind, p.Score, p.Kills)).ToList();
        f.Field = teamLines.Count;
        int myMetric;
        if (teams)
        {
            var mine = ScoreTable.Teams(rows, kind, f.TeamName).First(x => x.Team == me.Team);
            myMetric = ScoreTable.Metric(kind, mine.Score, mine.Kills);
        }
        else
            myMetric = ScoreTable.Metric(kind, me.Score, me.Kills);
        f.Place = ScoreTable.Place(myMetric, teamLines);
        f.GoalLine = NetHud.GoalLine(f.Goal, f.GoalValue, f.TimeLimit, f.Clock, true, f.Leader);
        if (ctf)
        {
            // One flag per team for the score box.
            f.Flags.Add((1, 1, null, 3));
            // Nm is a local function declared further down; local functions are in scope across
            // the whole method. The last tuple value per team matches caps, and team 2's entry
            // names slot 0's player, the same player the feed reports taking that flag.
            f.Flags.Add((2, 4, Nm(0), 1));
            f.Flags.Add((3, 2, null, 2));
            f.Flags.Add((4, 1, null, 0));
        }
        f.ScoresHint = Has("hint");
        if (Has("board") || Has("teams"))
        {
            // Classic boards sort by stats only outside team play, and page with 10 lines instead
            // of 32. HostSlot is my slot when hosting, otherwise 0. "page2" asks for page index 1.
            f.Board = ScoreTable.Players(rows, new ScoreContext(
                kind, teams, f.MySlot, host, Classic && !teams ? ScoreOrder.Stats : ScoreOrder.Score,
                PageSize: Classic ? 10 : 32) { HostSlot = host ? f.MySlot : 0 },
                page: Has("page2") ? 1 : 0, teamName: f.TeamName);
        }
        if (Has("locked") && f.Board is { } lb)
        {
            // A locked board, its cursor on the fourth player row.
            f.BoardLocked = true;
            // Falls back to -1 when the board has fewer than four player lines.
            f.BoardCursor = lb.Lines.Where(l => l.Kind == ScoreLineKind.Player).Skip(3).Select(l => l.Slot).DefaultIfEmpty(-1).First();
        }

        // The feed, spaced out behind t.
        var feed = new HudFeed();
        void Add(FeedEntry e) => feed.Add(e);
        // Slots wrap by the row count, so in a 4-player match Nm(7) names slot 3.
        string Nm(int slot) => rows[slot % rows.Count].Name;
        int Tm(int slot) => rows[slot % rows.Count].Team;
        string Kl(int v, int? k) => NetLines.Kill(Nm(v), k is { } kk ? Nm(kk) : null);
        // The feed is placed between t - 7 and t - 0.5, so the entries show different ages.
        double tt = t - 6;
        // Join lines: one, or nine in a big match.
        {
            const int firstJoin = 5;
            // Big matches join slots 5, 8, 11 up to 29, which wrap; with 20 players slot 29
            // becomes slot 9.
            for (int k = 0; k < (_players > 16 ? 9 : 1); k++)
                Add(new FeedEntry(FeedKind.Join,
                    NetLines.Join(false, teams, Nm(firstJoin + k * 3), f.TeamName(Tm(firstJoin + k * 3))), tt - 1)
                    {
                        Who = Nm(firstJoin + k * 3), WhoTeam = Tm(firstJoin + k * 3),
                    });
        }
        Add(new FeedEntry(FeedKind.Kill, Kl(3, 0), tt + 1.5)
        {
            Who = Nm(0), What = Nm(3), WhoTeam = Tm(0), WhatTeam = Tm(3),
        });
        Add(new FeedEntry(FeedKind.Kill, Kl(4, f.MySlot), tt + 3.5)
        {
            Who = Nm(f.MySlot), What = Nm(4), WhoTeam = Tm(f.MySlot), WhatTeam = Tm(4), ByMe = true,
        });
        Add(new FeedEntry(FeedKind.Kill, Kl(6, null), tt + 4) { What = Nm(6), WhatTeam = Tm(6) });
        if (ctf)
            Add(new FeedEntry(FeedKind.System, $"*** {Nm(0)} has taken the {f.TeamName(2)} flag!", tt + 4.5));
        // "ready" also adds this line, because the ready screen follows my death.
        if (Has("dead") || Has("ready"))
            Add(new FeedEntry(FeedKind.Kill, Kl(f.MySlot, 1), tt + 5) { Who = Nm(1), What = Nm(f.MySlot), WhoTeam = Tm(1), WhatTeam = Tm(f.MySlot), OnMe = true });
        Add(new FeedEntry(FeedKind.Leave, NetLines.Leave(false, Nm(7)), tt + 5.5) { Who = Nm(7), WhoTeam = Tm(7) });
        if (Has("chat") || Has("typing"))
        {
            // ct is incremented before each use, so the six chat lines land at t - 7.7 through t -
            // 1.2, 1.3 seconds apart; a who of -1 posts as the server with team 0.
            double ct = t - 9;
            foreach (var (who, text) in new[] { (0, "nice wheels, chump"), (f.MySlot, "come say that to my 50 cal"),
                                                (5, "anyone seen the flag?"), (-1, "Round ends in 5 minutes"),
                                                (1, "Taurus, cover the bridge"), (3, "on my way. that piranha is toast") })
                Add(new FeedEntry(FeedKind.Chat, NetLines.Chat(who < 0 ? "Server" : Nm(who), text), ct += 1.3)
                { Who = who < 0 ? "Server" : Nm(who), What = text, WhoTeam = who < 0 ? 0 : Tm(who), ByMe = who == f.MySlot });
        }
        if (Has("longchat"))
        {
            // Length stress: long chat lines and a long system line.
            double lt = t - 25;
            foreach (var (who, text) in new[] {
                (0, "ok so the plan is we all meet at the gas station on the east side, then drive up the ridge road together and take the bridge before the others get there"),
                (f.MySlot, "wwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwwww"),
                (5, "copy that"), (1, "who took my parking spot?"), (3, "sorry boss"),
                (-1, "Round ends in 5 minutes and the arena will be restarted with the next map in the rotation"),
                (0, "nice shot"), (4, "thx"), (2, "brb"), (6, "gg")})
                Add(new FeedEntry(FeedKind.Chat, NetLines.Chat(who < 0 ? "Server" : Nm(who), text), lt += 1.7)
                { Who = who < 0 ? "Server" : Nm(who), What = text, WhoTeam = who < 0 ? 0 : Tm(who), ByMe = who == f.MySlot });
            Add(new FeedEntry(FeedKind.System, "*** The host has changed the game's options: the game's simulation rate is 60 Hz, for everyone in the game", t - 2));
        }
        f.Feed = feed;
        f.ChatKey = "Backspace"; f.NewCarKey = "Ctrl+Delete"; f.ChatHint = f.NewCarHint = true;
        f.CbKey = "C"; f.CbHint = true;
        if (Has("cb"))
        {
            f.CbTx = true;
            // Two players talking on the CB.
            f.CbTalking = [(Nm(2), Tm(2)), (Nm(5), Tm(5))];
        }
        if (Has("typing"))
        {
            f.ChatOpen = true;
            f.ChatText = Has("longchat") ? "this is a very long line that i am typing and it keeps going on and on past the end of the window so it has to scroll" : "meet me at the gas station";
        }
        if (Has("dead"))
            f.Death = new NetHudFrame.DeathInfo(Nm(1), Tm(1), false, 3.4, 5, "Space", null);
        // "ready" overrides "dead" when both are given, passing -1 instead of 3.4 and adding a car
        // name.
        if (Has("ready"))
            f.Death = new NetHudFrame.DeathInfo(Nm(1), Tm(1), false, -1, 5, "Space", "Leprechaun Grifter");
        // Later end options overwrite earlier ones: timeup replaces end-lose, which replaces
        // end-win.
        if (Has("end-win"))
            f.End = new NetHudFrame.EndInfo($"*** You have reached the maximum score! You win!", true, false,
                Nm(f.MySlot), Tm(f.MySlot), 20, t - 1);
        if (Has("end-lose"))
            f.End = new NetHudFrame.EndInfo(race ? $"*** {Nm(0)} has completed 5 laps! You lose, chump!"
                : $"*** {Nm(0)} has reached the maximum score! You lose, chump!",
                false, false, Nm(0), Tm(0), 20, t - 1);
        if (Has("timeup"))
            f.End = new NetHudFrame.EndInfo(null, true, true, null, 0, 0, t - 1);
        if (Has("final"))
        {
            // The round's last word: everyone's result, own row lit.
            var ranked = rows.OrderByDescending(p => ScoreTable.Metric(kind, p.Score, p.Kills)).ToList();
            var ranks = ScoreTable.Ranks(ranked.Select(p => ScoreTable.Metric(kind, p.Score, p.Kills)).ToList());
            f.Final = new NetHudFrame.FinalInfo(ranked.Select((p, i) =>
                new NetHudFrame.Standing(ranks[i], p.Name, p.Team,
                    ScoreTable.Metric(kind, p.Score, p.Kills), p.Kills, p.Deaths, p.Slot == f.MySlot)).ToList(), 11.2);
            // And the screen under it.
            f.End ??= new NetHudFrame.EndInfo("*** " + Nm(0) + " has reached the maximum score! You lose, chump!",
                false, false, Nm(0), Tm(0), 20, t - 9);
        }
        if (Has("invite"))
            f.Prompt = new NetHudFrame.PromptInfo(NetHudFrame.PromptKind.Invite, "Cleopatra Jones");
        // "boot" overrides "invite" when both are given.
        if (Has("boot"))
            f.Prompt = new NetHudFrame.PromptInfo(NetHudFrame.PromptKind.Boot, Nm(5));
        return f;
    }

    /// <summary>Classic board: 10 lines a page, stats order outside team play; otherwise 32 lines a page.</summary>
    public bool Classic { get; set; }
}
