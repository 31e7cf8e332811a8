namespace I76.Net.Hud;

/// <summary>
/// Keyboard reach down the leaderboard: rows when it fits, then 25 at a time -
/// the paging key the original scoring screen had, and what <see cref="ScoreEntry.PerPage"/>
/// has always been reserved for.
/// </summary>
public static class BoardCursor
{
    /// <summary>Which row a point lands on, in <paramref name="rows"/>' order.</summary>
    public static int RowAt(IReadOnlyList<(HudRect r, int slot)> rows, float x, float y)
    {
        foreach (var (b, slot) in rows)
            if (x >= b.X && x < b.Right && y >= b.Y && y < b.Bottom) return slot;
        return -1;
    }

    /// <summary>The slot the cursor lands on when it walks from
    /// <paramref name="slot"/> <paramref name="delta"/> rows down the sorted
    /// list. Player rows only: a bot's row has no slot a Kick could name, and
    /// the arrows are how you reach Kick. Off the end of the list the answer is
    /// no slot (-1) and <b>edge</b> says which end - <b>edge</b> 1 means past
    /// the bottom, <b>-1</b> past the top - for the layer that pages carry the
    /// walk onto.</summary>
    public static (int slot, int edge) Step(IReadOnlyList<ScoreLine> lines, int slot, int delta)
    {
        // Only player rows are walkable, so bot rows are skipped entirely.
        var ids = lines.Where(l => l.Kind == ScoreLineKind.Player).Select(l => l.Slot).ToList();
        if (ids.Count == 0) return (-1, 0);
        int i = ids.IndexOf(slot);
        // A slot no longer in the list restarts at the first player row when moving down or zero,
        // and at the last row when moving up, with no edge.
        if (i < 0) return (delta >= 0 ? ids[0] : ids[^1], 0);
        int j = i + delta;
        // Past either end the result is no slot plus the edge direction, and it never wraps
        // around.
        if (j < 0) return (-1, -1);
        if (j >= ids.Count) return (-1, 1);
        return (ids[j], 0);
    }

    /// <summary>The slot at either end of the list - what Home and End land
    /// on, first or last row.</summary>
    public static int End(IReadOnlyList<ScoreLine> lines, bool last)
    {
        var rows = lines.Where(l => l.Kind == ScoreLineKind.Player).ToList();
        return rows.Count == 0 ? -1 : (last ? rows[^1] : rows[0]).Slot;
    }

    /// <summary>Names a boot would carry, before asking.</summary>
    public static bool CanBoot(bool host, ScoreLine l) =>
        host && l.Kind == ScoreLineKind.Player && !l.Me && l.Slot >= 0;

    /// <summary>One row's boot click: the first click ASKS - the x turns red
    /// on that row and names it (R84) - and a second on the armed row boots
    /// (R85). <paramref name="asked"/> is the armed slot; the first pick is
    /// <see cref="BootPick.Ask"/>.</summary>
    public static BootPick Boot(bool host, ScoreLine l, int asked, bool doubleClick)
    {
        if (!CanBoot(host, l)) return BootPick.None;
        // Clicking any row other than the armed one arms that row instead of booting it, so each
        // boot takes two separate clicks on the same row.
        if (l.Slot != asked) return BootPick.Ask;
        // A double click on the armed row does nothing, so the two clicks of a double click can
        // never arm and boot in one gesture.
        return doubleClick ? BootPick.None : BootPick.Boot;
    }
}
