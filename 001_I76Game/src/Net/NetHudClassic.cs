/*
 * Builds a Godot overlay and refreshes it from one NetHudFrame on each Show call. _Ready loads the
 * optional font first, then creates every label through Make, so the font applies to all of them.
 * It puts one column label per HudLayout.ClassicTabs entry, plus a red cursor, under a board
 * control. Show turns the frame into table rows with Rows and fills the info text, then calls
 * Place to size everything to the viewport. Only after that does it write the column text, the
 * console lines (wrapped by Tail), the prompt, the banner and the chat entry. Tail and the entry
 * trimming read label sizes that Place has just set.
 */
using System.Collections.Generic;
using System.Linq;
using I76.Net.Hud;
using I76.Sim.Missions;
using Godot;

namespace I76.Game.Net;

/// <summary>
/// The classic multiplayer overlay: a measured score table pinned to the bottom edge with
/// "#" "Player Name" then the mode's columns and "ping", the title left and the page
/// footer right; a console for recent messages; the chat prompt beside it; the goal line,
/// the connection notes and the death and end-of-round banners.
/// </summary>
public partial class NetHudClassic : Control
{
    private static readonly Color Red = new(1f, 0.0f, 0.0f, 1.0f);

    /// <summary>
    /// One label per tab stop; each holds a whole column of the table, with its cells joined by
    /// newlines.
    /// </summary>
    private readonly List<Label> _cols = new();
    /// <summary>
    /// The rect and slot of each Entry line on the board, cleared and rebuilt by every Show call.
    /// </summary>
    private readonly List<(HudRect Rect, int Slot)> _rows = new();
    private Label _info, _feed, _banner, _prompt, _entry;
    private Control _board;
    private ColorRect _cursor;

    /// <summary>
    /// A font path set at construction; when it is null or fails to load, the labels keep the theme
    /// font.
    /// </summary>
    public string LeeFont { get; init; }
    private Font _lee;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        var ff = new FontFile { Antialiasing = TextServer.FontAntialiasing.None };
        // _lee must be set before any Make call, because Make only applies the font if _lee is
        // already loaded.
        if (LeeFont != null && ff.LoadDynamicFont(LeeFont) == Error.Ok) _lee = ff;
        AddChild(_board = new Control { MouseFilter = MouseFilterEnum.Ignore });
        _board.AddChild(_cursor = new ColorRect { Color = Red, MouseFilter = MouseFilterEnum.Ignore });
        // Make parents each label to this control, so the column label is moved under _board and
        // its positions become board-relative; the column count equals the number of tab stops.
        foreach (float _ in HudLayout.ClassicTabs) { var l = Make(18, HorizontalAlignment.Left); RemoveChild(l); _board.AddChild(l); _cols.Add(l); }
        (_feed, _entry) = (Make(18, HorizontalAlignment.Left), Make(18, HorizontalAlignment.Left));
        _info = Make(16, HorizontalAlignment.Right);
        // Both anchors sit on the right edge, and Place gives negative offsets so the box extends
        // leftward from there.
        _info.AnchorLeft = _info.AnchorRight = 1f;
        (_prompt, _banner) = (Make(20, HorizontalAlignment.Center), Make(34, HorizontalAlignment.Center));
        // Prompt and banner stretch from the left anchor to the right edge, so their centred text
        // sits mid-screen.
        _prompt.AnchorRight = _banner.AnchorRight = 1f;
    }

    /// <summary>
    /// Creates a label with a fixed warm colour, a black outline of size 5 and the optional font,
    /// and adds it to this control.
    /// </summary>
    private Label Make(int size, HorizontalAlignment align)
    {
        var l = new Label { HorizontalAlignment = align, MouseFilter = MouseFilterEnum.Ignore };
        l.AddThemeFontSizeOverride("font_size", size);
        if (_lee != null) l.AddThemeFontOverride("font", _lee);
        l.AddThemeColorOverride("font_color", new Color(1f, 0.92f, 0.75f, 1f));
        l.AddThemeColorOverride("font_outline_color", Colors.Black);
        l.AddThemeConstantOverride("outline_size", 5);
        AddChild(l);
        return l;
    }

    /// <summary>
    /// Uses two scales: s from HudLayout.ClassicScale for the table, console and entry, and a
    /// separate factor for the info, prompt and banner; boardLines sets the board's height.
    /// </summary>
    private void Place(Vector2 v, int boardLines)
    {
        float s = HudLayout.ClassicScale(v.Y);
        int size = (int)System.Math.Round(18f * s);
        foreach (Label l in _cols.Append(_feed).Append(_entry))
        {
            l.AddThemeFontSizeOverride("font_size", size);
            // Rows are spaced 20 units apart at this size; the box's own spacing is the
            // gap beyond glyph height, so zero is the exact fit.
            l.AddThemeConstantOverride("line_spacing",
                (int)System.Math.Round(20f * s - l.GetThemeFont("font").GetHeight(size)));
        }
        // Never below 1, so sizes never shrink under their 720-pixel values; at a height of 1080
        // it is 1.5, giving info 24, prompt 30 and banner 51.
        float scale = System.Math.Max(1f, v.Y / 720f);
        _info.AddThemeFontSizeOverride("font_size", (int)(16 * scale));
        _info.OffsetLeft = -420 * scale;             // a right-anchored label grows
        _info.OffsetRight = -16 * scale;             // leftward off the right edge
        _info.OffsetTop = 12 * scale;
        _prompt.AddThemeFontSizeOverride("font_size", (int)(20 * scale));
        _banner.AddThemeFontSizeOverride("font_size", (int)(34 * scale));
        // Eight console lines, matching the cap of 8 that Show passes to Tail.
        HudRect c = HudLayout.ClassicConsole(v.X, v.Y, 8);
        _feed.Position = new Vector2(c.X, c.Y);
        _feed.Size = new Vector2(c.W, c.H);
        HudRect e = HudLayout.ClassicEntry(v.X, v.Y);
        _entry.Position = new Vector2(e.X, e.Y);
        _entry.Size = new Vector2(e.W, e.H);
        HudRect b = HudLayout.ClassicBoard(v.X, v.Y, boardLines);
        _board.Position = new Vector2(b.X, b.Y);
        float[] t = HudLayout.ClassicTabs;
        for (int i = 0; i < _cols.Count; i++)
        {
            float x = t[i];
            // A column ends 12 units before the next tab, and the last column gets 120 units; tabs
            // at 0 and 40 give column 0 a width of 28, times s.
            float right = i + 1 < t.Length ? t[i + 1] - 12f : t[i] + 120f;
            _cols[i].Position = new Vector2(x * s, 0f);
            // Every column has the board's height, so the newline-joined cells of different
            // columns line up row by row.
            _cols[i].Size = new Vector2((right - x) * s, b.H);
        }
    }

    /// <summary>Rows the overlay would lay out for this frame (tests).</summary>
    public IReadOnlyList<(HudRect Rect, int Slot)> BoardRows => _rows;

    /// <summary>
    /// Called once per frame; it resizes the overlay to the viewport before laying anything out.
    /// </summary>
    public void Show(NetHudFrame f)
    {
        Vector2 sz = GetViewportRect().Size;
        Position = Vector2.Zero;
        Size = sz;
        var rows = Rows(f);
        // The table and the ping line with key hints appear only when the frame carries a board;
        // otherwise the info holds just the connection and debug notes.
        bool score = rows != null;
        var info = new System.Text.StringBuilder();
        if (score)
        {
            info.Append($"ping {f.Ping} ms");
            if (f.Connection is { } c) info.Append($"  ({c})");
            info.Append('\n');
            if (f.Debug is { } d) info.Append(d).Append('\n');
            if (f.HostStatus is { } hs) info.Append(hs).Append('\n');
            if (f.GoalLine.Length > 0) info.Append(f.GoalLine).Append('\n');
            if (f.ChatHint) info.Append($"{f.ChatKey}: chat\n");
            if (f.NewCarHint) info.Append($"{f.NewCarKey}: self-destruct for a new car\n");
            if (f.CbHint) info.Append($"{f.CbKey}: talk on the CB\n");
        }
        else
        {
            if (f.Connection is { } c) info.Append(c).Append('\n');
            if (f.Debug is { } d) info.Append(d).Append('\n');
        }
        // CB notes are added in both cases, one line per talking player.
        if (f.CbMuted) info.Append("CB: you are muted by the host\n");
        if (f.CbTx) info.Append("CB: you are transmitting\n");
        foreach (var (name, slot) in f.CbTalking) info.Append($"CB: {name}\n");
        _info.Text = info.ToString();
        _board.Visible = score;

        // The row count includes the header and any page or close footer rows that Rows added.
        Place(sz, rows?.Count ?? 0);
        if (rows != null)
            for (int c = 0; c < _cols.Count; c++)
                _cols[c].Text = string.Join('\n', rows.Select(r => r[c]));

        // Rows down the box; under a lock the row at the cursor slot is lit.
        _rows.Clear();
        _cursor.Visible = false;
        var view = f.Board;
        if (view != null)
            for (int i = 0; i < view.Lines.Count; i++)
            {
                var line = view.Lines[i];
                if (line.Kind != ScoreLineKind.Entry) continue;
                HudRect r = HudLayout.ClassicRow(sz.X, sz.Y, i + 1);
                _rows.Add(((r), line.Slot));
                if (f.BoardLocked && line.Slot == f.BoardCursor)
                {
                    _cursor.Visible = true;
                    // The cursor is a child of the board, so the row's Y is made relative by
                    // subtracting the board's Y.
                    _cursor.Position = new Vector2(0f, r.Y - _board.Position.Y);
                    _cursor.Size = new Vector2(r.W, r.H);
                }
            }
        // The console hides behind the board and the final standings.
        _feed.Visible = !_board.Visible && f.Final == null;
        // The banner shows only while the board is hidden.
        _banner.Visible = !_board.Visible;
        // It sits lower (0.66) for death messages and higher (0.22) with a smaller 24 base size
        // for the final standings, leaving room for the list.
        _banner.AnchorTop = _banner.AnchorBottom = f.Final == null ? 0.66f : 0.22f;
        _banner.AddThemeFontSizeOverride("font_size",
            (int)((f.Final == null ? 34 : 24) * System.Math.Max(1f, sz.Y / 720f)));
        int more = f.Feed.More;
        // With chat open, the console asks for a window of double.MaxValue and keeps only chat
        // lines. With chat closed, it asks for a 30-second window and keeps chat lines plus any
        // other line at most 10 s old.
        var feedText = (f.ChatOpen ? f.Feed.Recent(f.T, double.MaxValue, 30, l => l.Kind == FeedKind.Chat)
                                   : f.Feed.Recent(f.T, 30.0, 30,
                                       l => l.Kind == FeedKind.Chat
                                            || f.T - l.At <= 10.0)).Select(l => l.Text).ToList();
        // The count of extra lines is shown only while chat is closed.
        if (more > 0 && !f.ChatOpen) feedText.Add($"... and {more} more");
        // Newest at the bottom where the hand is; wrapped trimmed off the top when they
        // outweigh the console.
        _feed.Text = string.Join('\n', Tail(_feed, feedText,
            _feed.Size.X - 16f * HudLayout.ClassicScale(sz.Y), 8));
        _prompt.Text = f.Prompt switch
        {
            { Kind: NetHudFrame.PromptKind.Boot } p => "Boot " + p.Name + " from the game? (CTRL-Y / CTRL-N) ",
            { } p => "Let " + p.Name + " join the game? (CTRL-Y / CTRL-N) ",
            _ => "",
        };
        // Goal banner: mission over, or dead and waiting.
        if (f.Final is { } fin)
        {
            // Standings are numbered from 1; the countdown is rounded up and clamped at 0, so 2.3
            // shows "3 s" and -0.5 shows "0 s"; only the host sees the Enter hint.
            _banner.Text = "THE MELEE IS OVER\n"
                + string.Join('\n', fin.Standings.Select((x, i) => $"{i + 1}. {x.Name}  {x.Score}"))
                + "\n\n" + (fin.NextRound is double nr
                    ? $"Next round in {System.Math.Max(0, (int)System.Math.Ceiling(nr))} s{(f.Host ? "  (Enter: now)" : "")}   Ctrl+F10 leaves"
                    : "Ctrl+F10 leaves");
        }
        else if (f.Death is { } d && f.Coop)
            _banner.Text = "DESTROYED\n" + (d.Left > 0
                ? $"back beside a teammate in {System.Math.Ceiling(d.Left):0} s"
                : "waiting for a living teammate");
        else if (f.Death is { } d2)
            _banner.Text = "DESTROYED\n" + (d2.Left > 0
                ? $"{d2.RaiseKey} in {System.Math.Ceiling(d2.Left):0} s"
                : $"{d2.RaiseKey}: come back") + "\nEnter: reconfigure"
                + (d2.NextCar is { } nc ? "\nnext car: " + nc : "");
        else _banner.Text = "";
        // floor(T*2) % 2 flips every half second, so at T 0.3 the cursor is "_" and at T 0.7 it is
        // a blank.
        string box = f.ChatOpen ? "Say: " + f.ChatText + (System.Math.Floor(f.T * 2) % 2 == 0 ? "_" : " ") : "";
        // Whole characters while the line fits the console's line width, the oldest
        // trimmed once it no longer does.
        var font = _entry.GetThemeFont("font");
        int px = _entry.GetThemeFontSize("font_size");
        // At least 40 pixels. Dropping characters from the front keeps the newest typed ones
        // visible, and the loop always leaves one character.
        float avail = System.Math.Max(40f, _entry.Size.X - 16f * HudLayout.ClassicScale(sz.Y));
        while (box.Length > 1 && font.GetStringSize(box, fontSize: px).X > avail) box = box[1..];
        _entry.Text = box;
    }

    /// <summary>The newest texts wrapped to the label's width, capped at max — the newest
    /// at the bottom, a long text broken across lines like Label's autowrap.</summary>
    private static List<string> Tail(Label label, List<string> texts, float width, int max)
    {
        var font = label.GetThemeFont("font");
        int px = label.GetThemeFontSize("font_size");
        var lines = new List<string>();
        // Walks the texts newest first and stops once max lines are gathered; each text's lines
        // are added last first, so the final Reverse restores reading order.
        for (int i = texts.Count - 1; i >= 0 && lines.Count < max; i--)
        {
            var row = new List<string>();
            var cur = "";
            foreach (string word in texts[i].Split(' '))
            {
                string w = word;
                string test = cur.Length == 0 ? w : cur + " " + w;
                // Greedy fill: a word joins the current line while the joined string still fits.
                if (font.GetStringSize(test, fontSize: px).X <= width) { cur = test; continue; }
                if (cur.Length > 0) { row.Add(cur); cur = ""; }
                // A word too wide for a whole line is split at its longest prefix that fits,
                // taking at least 1 character and leaving at least 1 as the remainder.
                while (w.Length > 1 && font.GetStringSize(w, fontSize: px).X > width)
                {
                    int cut = 1;
                    while (cut < w.Length - 1 && font.GetStringSize(w[..(cut + 1)], fontSize: px).X <= width) cut++;
                    row.Add(w[..cut]);
                    w = w[cut..];
                }
                cur = w;
            }
            // An empty text still produces one blank line.
            if (cur.Length > 0 || row.Count == 0) row.Add(cur);
            // If the cap is reached partway through a text, that text's top lines are the ones
            // dropped.
            for (int r = row.Count - 1; r >= 0 && lines.Count < max; r--) lines.Add(row[r]);
        }
        lines.Reverse();
        return lines;
    }

    // [title, cols…, ping]; per-mode columns sit one lower in the pressure mode.
    private static List<string[]> Rows(NetHudFrame f)
    {
        // For TailTag and Payload the kills count goes in the first mode column and the middle one
        // stays blank; other modes show score, kills and deaths.
        string[] Cols(int score, int kills, int deaths) => f.Kind is MeleeKind.TailTag or MeleeKind.Payload
            ? [$"{kills}", "", $"{deaths}"]
            : [$"{score}", $"{kills}", $"{deaths}"];
        var (one, frags, deathsCol) = ScoreTable.Heads(f.Kind);
        var v = f.Board;
        if (v == null) return null;
        // Every row has seven cells, and Show reads cell c for each column label.
        var rows = new List<string[]> { new[] { "#", "Player Name", one, frags, deathsCol, "ping", "" } };
        // Team lines get a blank mark, the name with its member count, and blank ping and status
        // cells; player lines get their mark, ping and "dead" when not alive.
        foreach (var l in v.Lines.Select(l => l.Kind == ScoreLineKind.Team
            ? new[] { "", Fit($"{l.Name} ({l.Members})", 20) }.Concat(Cols(l.Score, l.Kills, l.Deaths)).Concat(["", ""]).ToArray()
            : new[] { l.Mark, Fit(l.Name, 20) }.Concat(Cols(l.Score, l.Kills, l.Deaths)).Concat([$"{l.Ping}", l.Alive ? "" : "dead"]).ToArray()))
            rows.Add(l);
        // The page footer appears only when there is more than one page, and it names the wheel
        // while the board is locked.
        if (v.Pages > 1) rows.Add(["", $"{v.First}-{v.Last} of {v.Total}  ({(f.BoardLocked ? "wheel" : "Ctrl+PgUp/PgDn")})", "", "", "", "", ""]);
        // The close hint falls back to Esc when ScoresKey is empty; the boot hint appears only for
        // the host when Numbered is not empty.
        if (f.BoardLocked)
            rows.Add(["", $"({(f.ScoresKey.Length > 0 ? f.ScoresKey : "Esc")}: close{(f.Host && v.Numbered.Count > 0 ? "; click a player to boot" : "")})", "", "", "", "", ""]);
        return rows;
    }

    /// <summary>pmenu's own field: clipped to the width, never ellipsized.</summary>
    private static string Fit(string s, int n) => s.Length <= n ? s : s[..n];
}
