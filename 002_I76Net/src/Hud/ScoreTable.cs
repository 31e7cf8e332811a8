/*
 * Builds the in-game scoreboard by ranking player rows on a mode-dependent metric, optionally
 * grouping them under team summary lines, and paging the result into a ScoreView. Players calls
 * Ranks for each player's place and Teams for the team lines and their order, then sorts, pages
 * and marks the rows. In the host view the viewer is left out of the paged pool, pages hold nine
 * numbered rows, and the viewer's row is added back. In other views the viewer's row is pinned
 * onto any page that lacks it.
 */
namespace I76.Net.Hud;

public sealed record ScoreLine(ScoreLineKind Kind, string Name, int Team, int Score, int Kills, int Deaths)
{
    public int Slot { get; init; } = -1;
    public string Mark { get; init; } = "";
    public int Rank { get; init; }
    public int Ping { get; init; }
    public bool Alive { get; init; } = true;
    public bool Me { get; init; }
    public bool IsHost { get; init; }
    public bool Pinned { get; init; }
    public int Members { get; init; }
}

public sealed record ScoreView(IReadOnlyList<ScoreLine> Lines, int Page, int Pages,
    int First, int Last, int Total, IReadOnlyList<(byte Slot, string Name)> Numbered);

public static class ScoreTable
{
    public const int ClassicRows = 10;
    public const int ModernRows = 32;
    public const int HostRows = 9;

    /// <summary>
    /// Ceiling division clamped to at least one page: 21 rows at 10 per page gives (21 + 9) / 10 =
    /// 3, and 0 rows still gives 1.
    /// </summary>
    public static int PageCount(int rows, int per)
        => Math.Max(1, (rows + Math.Max(1, per) - 1) / Math.Max(1, per));

    /// <summary>
    /// The default mode ranks by score and every other mode ranks by kills.
    /// </summary>
    public static int Metric(Sim.Missions.MeleeKind kind, int score, int kills)
        => kind == default(Sim.Missions.MeleeKind) ? score : kills;

    // Competition ranking: ties share the best place, the next value skips the tied places.
    public static int[] Ranks(IReadOnlyList<int> values)
    {
        // Each place is one plus the count of strictly higher values, so [5, 7, 7, 3] yields [3,
        // 1, 1, 4]; the cost is quadratic in the number of values.
        var ranks = new int[values.Count];
        for (var i = 0; i < values.Count; i++)
        {
            var place = 0;
            for (var j = 0; j < values.Count; j++)
                if (values[j] > values[i]) place++;
            ranks[i] = place + 1;
        }
        return ranks;
    }

    public static List<ScoreLine> Teams(IReadOnlyList<PlayerRow> rows,
                                        Sim.Missions.MeleeKind kind, Func<int, string> teamName)
    {
        // Rows with team 0 or below produce no team line; under CTF a team's kills are its best
        // member's kills rather than the sum.
        var teams = rows.Where(p => p.Team > 0).GroupBy(p => p.Team).Select(g => new ScoreLine(
            ScoreLineKind.Team, teamName(g.Key), g.Key,
            g.Sum(p => p.Score),
            kind == Sim.Missions.MeleeKind.CTF ? g.Max(p => p.Kills) : g.Sum(p => p.Kills),
            g.Sum(p => p.Deaths))
        { Members = g.Count() }).ToList();
        var ranks = Ranks(teams.Select(t => Metric(kind, t.Score, t.Kills)).ToList());
        // Teams that tie on rank are ordered by the lower team number.
        return teams.Select((t, i) => t with { Rank = ranks[i] })
                    .OrderBy(t => t.Rank).ThenBy(t => t.Team).ToList();
    }

    public static ScoreView Players(IReadOnlyList<PlayerRow> rows, ScoreContext c, int page,
                                    Func<int, string> teamName)
    {
        var kind = c.Kind;
        // Places are computed within each team only when ranked order meets team play; otherwise a
        // single group spans all rows.
        var grouped = c.Order == ScoreOrder.Ranked && c.TeamPlay;
        var rank = new Dictionary<byte, int>();
        foreach (var group in grouped ? rows.GroupBy(p => (int)p.Team) : rows.GroupBy(_ => 0))
        {
            var stage = group.ToList();
            var ranks = Ranks(stage.Select(p => Metric(kind, p.Score, p.Kills)).ToList());
            for (var i = 0; i < stage.Count; i++) rank[stage[i].Slot] = ranks[i];
        }
        var teams = Teams(rows, kind, teamName);
        var teamOrder = teams.Select((t, i) => (t.Team, i)).ToDictionary(x => x.Team, x => x.i);

        IEnumerable<PlayerRow> ordered = rows.OrderBy(p => p.Slot);
        if (c.Order == ScoreOrder.Ranked)
            ordered = rows.OrderBy(p => grouped ? teamOrder.GetValueOrDefault(p.Team, int.MaxValue) : 0)
                          .ThenBy(p => rank[p.Slot])
                          .ThenByDescending(p => p.Kills)
                          .ThenBy(p => p.Deaths)
                          .ThenBy(p => p.Slot);
        var sorted = ordered.ToList();
        // Maps each slot to its overall sorted index; ToDictionary throws if two rows share a
        // slot.
        var position = sorted.Select((p, i) => (p.Slot, i)).ToDictionary(x => x.Slot, x => x.i);

        // The host is never paged, so nine other players fill each page and the host's row is
        // added separately below.
        var pool = c.Host ? sorted.Where(p => p.Slot != c.MySlot).ToList() : sorted;
        var per = c.Host ? HostRows : Math.Max(1, c.PerPage);
        var pages = PageCount(pool.Count, per);
        // PageCount is at least 1, so the clamp range is never empty and an out-of-range request
        // lands on the first or last page.
        page = Math.Clamp(page, 0, pages - 1);

        var page_rows = pool.Skip(page * per).Take(per).ToList();
        // Host numbering follows on-page order, so each row's mark is its index here plus one.
        var numbered = c.Host ? page_rows.Select(p => (p.Slot, p.Name)).ToList()
                              : new List<(byte Slot, string Name)>();

        var pinned = false;
        var mine = sorted.FirstOrDefault(p => p.Slot == c.MySlot);
        // When the viewer is off this page, their row is added and the page is re-sorted by
        // overall position. This always happens for the host, who is not in the pool, but only
        // non-hosts flag the row as pinned.
        if (mine is not null && !page_rows.Contains(mine))
        {
            pinned = !c.Host;
            page_rows.Add(mine);
            page_rows.Sort((a, b) => position[a.Slot].CompareTo(position[b.Slot]));
        }

        var lines = new List<ScoreLine>();
        var stage_id = -1;
        foreach (var p in page_rows)
        {
            // stage_id starts at -1, so the first row checks for a team line, and a new line is
            // added each time the team changes.
            if (grouped && p.Team != stage_id)
            {
                stage_id = p.Team;
                if (teams.FirstOrDefault(t => t.Team == p.Team) is { } band) lines.Add(band);
            }
            var me = p.Slot == c.MySlot;
            var mark = c.Host ? (me ? "H" : "" + (numbered.FindIndex(n => n.Slot == p.Slot) + 1))
                              : (me ? ">" : "");
            lines.Add(new ScoreLine(ScoreLineKind.Player, p.Name, p.Team, p.Score, p.Kills, p.Deaths)
            { Slot = p.Slot, Mark = mark, Rank = rank[p.Slot], Ping = p.Ping, Alive = p.Alive,
              Me = me, IsHost = c.Host ? me : p.Slot == c.HostSlot, Pinned = me && pinned });
        }
        // With 25 pooled rows at 10 per page, page 2 shows 21 to 25; an empty pool gives 0 to 0.
        var first = pool.Count == 0 ? 0 : page * per + 1;
        var last = Math.Min(pool.Count, (page + 1) * per);
        return new ScoreView(lines, page, pages, first, last, pool.Count, numbered);
    }

    // The Score / Kills / Deaths labels are per mode, not a generic scoreboard.
    public static (string Score, string Kills, string Deaths) Heads(Sim.Missions.MeleeKind kind)
        => kind switch
        {
            Sim.Missions.MeleeKind.Race => ("Laps", "", "Deaths"),
            Sim.Missions.MeleeKind.CTF => ("Captures", "", "Deaths"),
            _ => ("Score", "Kills", "Deaths"),
        };

    public static int Place(int mine, IEnumerable<int> everyone)
        => 1 + everyone.Count(v => v > mine);
}
