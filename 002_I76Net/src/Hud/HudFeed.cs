namespace I76.Net.Hud;

/// <summary>One persistent feed line: kind, text, the local-clock time it
/// arrived, and - for death lines - who and what the sim named, with their
/// teams folded in. That's the cheapest INV8 can get: the renderer paints the
/// <i>row</i>, so the line's names ride as colours exactly the way the
/// scoreboard's names do.</summary>
public sealed record FeedEntry(FeedKind Kind, string Text, double At)
{
    /// <summary>The victim, kill lines only: the line reads <c>Who
    /// What</c>, so a renderer knows where the one name and its verb sit.</summary>
    public string? Who { get; init; }
    public string? What { get; init; }
    public int WhoTeam { get; init; }
    public int WhatTeam { get; init; }

    /// <summary>You acted: painted your colour, and kept when the cap trims
    /// something to make room.</summary>
    public bool ByMe { get; init; }

    /// <summary>Done to you: local fraggers are the reason the feed exists at
    /// all, so this is the line that must never be the one trimmed.</summary>
    public bool OnMe { get; init; }
}

/// <summary>
/// The picture-in-picture feed's lifecycle, pure: ordered lines, the
/// "+N more" rollup that lets a 16-player furball collapse into
/// "EXE killed BOT3, BOT5 +18 more", and expiry. Sim-free,
/// and knows nothing of rates or rows - the renderer turns lines into pixels.
/// </summary>
public sealed class HudFeed
{
    /// <summary>At most this many lines are added per <see cref="Window"/>; the
    /// rest roll into <see cref="More"/>.</summary>
    public const int Burst = 4;
    public const double Window = 2.0;
    /// <summary>Non-chat lifetime: the EXE's splatcon_timerlimit default is 10s.</summary>
    public const double Life = 10.0;
    /// <summary>Chat stays this long - the EXE's msg_timerlimit default.</summary>
    public const double ChatLife = 30.0;
    /// <summary>Hard cap on lines kept (oldest dropped first).</summary>
    public const int Keep = 100;
    /// <summary>Chat-only cap; kills need the window instead.</summary>
    public const int KeepChat = 40;

    private readonly List<FeedEntry> _lines = [];
    private double _windowAt = double.NegativeInfinity;
    private int _inWindow;

    public IReadOnlyList<FeedEntry> Lines => _lines;

    /// <summary>Count of lines that arrived past the window cap since the
    /// window's start - the spammy stretch of a furball. Cleared by
    /// <see cref="Expire"/> once it too has aged out.</summary>
    public int More { get; private set; }
    public double MoreAt { get; private set; }

    /// <summary>Add a line at its <see cref="FeedEntry.At"/>. Kills are
    /// rate-limited to <see cref="Burst"/> per <see cref="Window"/>; the rest
    /// increment <see cref="More"/> instead of being kept. Returns whether it
    /// was kept.</summary>
    public bool Add(FeedEntry e)
    {
        // Only kill and death lines are rate limited, and chat along with any other kind is always
        // kept.
        bool rateLimited = e.Kind is FeedKind.Kill or FeedKind.YouDied or FeedKind.YourKill;
        if (rateLimited)
        {
            // A window opens at the first limited line that is Window seconds or more after the
            // last window start. With Burst 4, five kills at t=0,0.1,0.2,0.3,0.4 keep four and add
            // one to More.
            if (e.At - _windowAt >= Window) { _windowAt = e.At; _inWindow = 0; }
            // The overflowing line is counted rather than stored. MoreAt tracks the newest
            // overflow, which is what Expire ages the rollup against.
            if (++_inWindow > Burst) { More++; MoreAt = e.At; return false; }
        }
        _lines.Add(e);
        while (_lines.Count > Keep) _lines.RemoveAt(0);
        return true;
    }

    /// <summary>Drop non-chat lines older than <see cref="ChatLife"/> and cap
    /// chat at <see cref="KeepChat"/> (chat ages out on count alone).</summary>
    public void Expire(double now)
    {
        // Non-chat lines age out against ChatLife, not Life. Chat is never removed here and is
        // only trimmed by count below.
        _lines.RemoveAll(l => l.Kind != FeedKind.Chat && now - l.At > ChatLife);
        // Each pass removes the earliest chat line in list order and rescans, so non-chat lines
        // keep their positions.
        while (_lines.Count(l => l.Kind == FeedKind.Chat) > KeepChat)
        {
            // Oldest chat first - skip lines that aren't chat.
            for (int i = 0; i < _lines.Count; i++)
                if (_lines[i].Kind == FeedKind.Chat) { _lines.RemoveAt(i); break; }
        }
        // The rollup clears once Life seconds pass since the last overflow, measured with a strict
        // greater-than.
        if (More > 0 && now - MoreAt > Life) More = 0;
    }

    /// <summary>The newest lines still due, at most <paramref name="max"/>,
    /// returned oldest first. A renderer with a page's worth of height keeps
    /// them all; one at a scene's wants the last few, the way the old Halo
    /// console scrolled.</summary>
    public List<FeedEntry> Recent(double now, double life, int max,
        Func<FeedEntry, bool>? which = null)
    {
        var s = new List<FeedEntry>();
        // The scan runs newest first so max keeps the latest lines, and the reverse at the end
        // restores oldest-first order.
        for (int i = _lines.Count - 1; i >= 0 && s.Count < max; i--)
        {
            var l = _lines[i];
            if (now - l.At > life) continue;
            if (which != null && !which(l)) continue;
            s.Add(l);
        }
        s.Reverse();
        return s;
    }

    /// <summary>Fade-out alpha for a line of given age: solid until
    /// <paramref name="life"/> minus <paramref name="fade"/>, then a linear
    /// ramp to 0 by <paramref name="life"/>. 0 once expired.</summary>
    public static float Alpha(double age, double life, double fade = 1.5)
    {
        // With life 10 and fade 1.5, alpha is 1 up to age 8.5, 0.5 at 9.25, and 0 from 10 on.
        if (age <= life - fade) return 1f;
        if (age >= life) return 0f;
        return (float)((life - age) / fade);
    }
}
