using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Formats.Input;
using I76.Formats.Shell;
using I76.Net;
using I76.Sim.Missions;
using Environment = System.Environment;

namespace I76.Game.Shell;

/// <summary>The Options info popup over the MELEE game list (desc.fil ref-44 / ref-50). ref-44's
/// screen is 622 x 264. It is an Info Squares overlay, not a real joined session: there is no
/// MELEE_CAR_SETUP / MELEE_GAME here and LeaveGame is not scheduled.</summary>
public sealed class SessionPopup : ShellScreen
{
    /// <summary>NITRO48.FIL melee_opt_info art slot; ref-44 is its 622 x 349 view (ref-140).</summary>
    private Sprite? _nitroArt;

    /// <summary>Live session from a background refresh. It never restarts this modal's click hold
    /// and only recomputes when the server row actually changed.</summary>
    public required SessionInfo Info { get; set; }

    public Func<SessionInfo>? Live { get; init; }

    /// <summary>The already-resolved type label. The menu column's "Co-op lobby <game>" form is not
    /// repeated here (ref-44 vs ref-50).</summary>
    public required string Type { get; init; }
    public required MeleeData Data { get; init; }
    public required ShellFont Font { get; init; }
    public required System.Action Closed { get; init; }

    /// <summary>Open/info-square rule copy sent by the login listener (16-64 text bytes). ref-50's
    /// multi-page reader is live wire behaviour, not derivable from the saved packet samples; this
    /// client shows that same 16-64 byte field as one paged text region.</summary>
    public string? Rules { get; init; }

    /// <summary>Explicit peer rule rows included in the search/join packet (88-byte name extension,
    /// rules flag bit 0x02). When supplied, Nitro ref-140's clickable ranking list is displayed.</summary>
    public IReadOnlyList<string>? RuleRows { get; init; }
    private int _scroll;
    private const int Rows = 8;
    private int _rulesScroll;
    private const int RuleRowsShown = 4;

    public override bool EscapeOpensOptions => false;

    /// <summary>Splits the rule copy at sentence breaks into pages that fit <paramref name="width"/>.</summary>
    public static List<string> RulePages(string rules, int width, Func<string, int> measure)
    {
        var pages = new List<string>();
        string page = "";
        // Splitting on ". " drops the separator, so each join puts ". " back; a final sentence
        // keeps any trailing period it had. Empty or separator-only rules give no pages.
        foreach (string sentence in rules.Split(". ", StringSplitOptions.RemoveEmptyEntries))
        {
            string joined = page.Length == 0 ? sentence : page + ". " + sentence;
            // A sentence wider than the width on its own still becomes a page by itself; only a
            // non-empty page is ever closed, so no page is empty.
            if (page.Length > 0 && measure(joined) > width)
            {
                pages.Add(page);
                page = sentence;
            }
            else page = joined;
        }
        // Flushes the last partial page; for rules "A. B" with both fitting, the result is the
        // single page "A. B".
        if (page.Length > 0) pages.Add(page);
        return pages;
    }

    public override void Enter()
    {
        // Prefer a Nitro menu159/160 platform export when GameAssets shipped one. The FIL pair are
        // clipped overlays (160 x 111 + 160 x 111) and fail to materialize as one popup.
        if (Shell.Install.IsNitro && RuleRows is not null) _nitroArt = Shell.Db.BankNative(30)[12];
        Draw();
    }

    private bool NitroLayout => _nitroArt is not null;
    private int X => 9;
    private int Y => NitroLayout ? 66 : 108;
    private const int W = 622;
    private int H => NitroLayout ? 349 : 264;

    private void Draw()
    {
        Sprite list = _nitroArt ?? Shell.Db.Bank(36)[13];
        if (list is null) Frame.Fill(X, Y, W, H, 15);
        else Frame.Blit(list, X, Y);
        // ref-44's 3D chrome: an offset slab behind the panel
        Frame.Fill(X + 6, Y + H, W, 6, 15);
        Frame.Fill(X + W, Y + 6, 6, H, 15);
        void Text(int x, int y, string s, int? fit = null) =>
            Frame.Text(Font, X + x, Y + y, fit is int w ? AddressBookPopup.Fit(Font, s, w) : s);
        // table row 1 (LIMIT is right-aligned on the composite; MAP prefixes the level name there,
        // while raw are-lev.fil-named material still shows the bare name).
        string area = MeleeScreen.AreaOf(Shell.Install, Info);
        string listed = MeleeScreen.ListedName(Shell.Install, Info);
        int y;
        if (NitroLayout)
        {
            // NITROCTR_END.MN(AC) spreads match/options across two rows.
            Text(20, 34, listed, 154);
            Text(20, 78, NetLines.SessionType(Info), 154);
            Text(210, 34, NetLines.SessionLimit(Info), 154);
            Text(210, 79, area, 154);
            Text(210, 125, Info.Locked ? "Required" : "None");
            IReadOnlyList<string>? rows = RuleRows;
            // RuleRows is non-null whenever NitroLayout holds, because Enter only loads the Nitro
            // art when RuleRows is set.
            for (int i = 0; i < RuleRowsShown && _rulesScroll + i < rows!.Count; i++)
                Text(425, 52 + 17 * i, rows[_rulesScroll + i], 180);
            y = 173;
        }
        else
        {
            int ty = 33;
            Text(20, ty, listed, 150);
            Text(181, ty, Info.Coop ? (Info.Lobby ? $"Co-op lobby {Type}" : $"Co-op {Type}") : Type, 126);
            Text(314, ty, Info.MaxScore > 0 ? Info.MaxScore.ToString() : "None");
            Text(459, ty, Info.TeamPlay ? "Yes" : "No");
            Text(488, ty, area, 128);
            y = 91;
        }
        // table 2
        foreach (var d in Info.Drivers.Skip(_scroll).Take(Rows))
        {
            string car = Data.CarName(d.Car ?? "", d.Model);
            Text(18, y, d.Name ?? "", NitroLayout ? 156 : 160);
            Text(NitroLayout ? 180 : 184, y, car, 270);
            Text(NitroLayout ? 457 : 460, y, TeamName(d.Team), 145);
            y += 17;
        }
        // footer (ref-44)
        bool more = Info.Drivers.Count > Rows;
        int fy = NitroLayout ? 322 : 238;
        if (!NitroLayout && Rules is not null)
        {
            // The footer line narrows to 330 when the driver range label also sits at x 380 on the
            // same row.
            int width = more ? 330 : 510;
            List<string> pages = RulePages(Rules, width, Font.Measure);
            // At least 1 so the modulo below never divides by zero; the page counter in Tick only
            // advances when more than one page exists.
            _rulesPages = Math.Max(1, pages.Count);
            // The modulo keeps an old page index valid after a refresh or a width change leaves
            // fewer pages.
            Text(18, fy, pages.Count > 0 ? pages[_rulesPage % _rulesPages] : "", width);
        }
        if (NitroLayout && Info.RateHz > 0)
            Text(210, fy, $"Sim rate {Info.RateHz} Hz");
        if (more)
            Text(NitroLayout ? 18 : 380, fy,
                $"{_scroll + 1}-{Math.Min(_scroll + Rows, Info.Drivers.Count)} of {Info.Drivers.Count}");
    }

    private string TeamName(int team)
    {
        if (!Info.TeamPlay) return NitroLayout ? "Not a team game" : "N/A";
        if (Info.Kind == MeleeKind.Ctf) return team is >= 1 and <= 4 ? CtfGame.TeamName(team) : "Unknown";
        if (team >= 1 && team <= MeleeScreen.Teams.Count) return MeleeScreen.Teams[team - 1];
        return NitroLayout ? "Unknown" : "N/A";
    }

    private void Scroll(int rows)
    {
        // The upper bound is the last full page start, never below 0, so a short list never
        // scrolls; for 11 drivers and 8 rows it is 3.
        int next = Math.Clamp(_scroll + rows, 0, Math.Max(0, Info.Drivers.Count - Rows));
        // Skips the redraw when a wheel or key press hits a limit.
        if (next == _scroll) return;
        _scroll = next;
        Draw();
    }

    private void ScrollRules(int rows)
    {
        int next = Math.Clamp(_rulesScroll + rows, 0, Math.Max(0, (RuleRows?.Count ?? 0) - RuleRowsShown));
        if (next == _rulesScroll) return;
        _rulesScroll = next;
        Draw();
    }
    /// <summary>
    /// Hit boxes are exclusive on all four sides and in panel-relative coordinates.
    /// </summary>
    private bool In((int, int, int, int) r, Vector2I p) =>
        r.Item1 < p.X - X && p.X - X < r.Item2 && r.Item3 < p.Y - Y && p.Y - Y < r.Item4;

    // Rule list spinners as (left, right, top, bottom) inside the panel.
    private static readonly (int, int, int, int) RulesUp = (408, 424, 34, 49);
    private static readonly (int, int, int, int) RulesDown = (408, 424, 123, 138);
    private PadRegion Reg((int a, int b, int c, int d) r) =>
        PadRegion.Of((r.a + X, r.b + X, r.c + Y, r.d + Y));
    public override IReadOnlyList<PadRegion> PadRegions => NitroLayout
        ? [Reg(RulesUp), Reg(RulesDown), Reg(Done)] : [Reg(Done)];

    public override void Tick()
    {
        if (Shell.Keys.Contains(Key.Escape) || Shell.Keys.Contains(Key.Enter) || Shell.Keys.Contains(Key.KpEnter))
        {
            Close();
            return;
        }
        var live = Live?.Invoke();
        // Reference comparison: the same object handed back again does not cause a redraw.
        if (live is not null && !ReferenceEquals(live, Info))
        {
            Info = live;
            // The new driver list may be shorter, so the old scroll is clamped to the new range
            // before drawing.
            _scroll = Math.Clamp(_scroll, 0, Math.Max(0, Info.Drivers.Count - Rows));
            Draw();
        }
        // Multi-page rules rotate on their own, one page every RulesPageMs (3 s).
        if (_rulesPages > 1 && Environment.TickCount64 - _rulesPageAt >= RulesPageMs)
        {
            _rulesPage = (_rulesPage + 1) % _rulesPages;
            _rulesPageAt = Environment.TickCount64;
            Draw();
        }
        if (Shell.Wheel != 0) Scroll(Shell.WheelRows);
        if (Shell.Keys.Contains(Key.Down)) Scroll(1);
        if (Shell.Keys.Contains(Key.Up)) Scroll(-1);
        if (Shell.Keys.Contains(Key.Pagedown)) Scroll(Rows);
        if (Shell.Keys.Contains(Key.Pageup)) Scroll(-Rows);
        // Keys are handled before clicks, so a key press and a click in one tick both take effect.
        if (!Shell.Clicked) return;
        Vector2I m = Shell.Mouse;
        if (NitroLayout && In(RulesUp, m))
        {
            Shell.Sound(82);
            ScrollRules(-1);
            return;
        }
        if (NitroLayout && In(RulesDown, m))
        {
            Shell.Sound(82);
            ScrollRules(1);
            return;
        }
        if (In(Done, m)) Close();
    }

    private long _rulesPageAt = Environment.TickCount64;
    private int _rulesPage, _rulesPages = 1;
    private const int RulesPageMs = 3000;

    private (int, int, int, int) Done => NitroLayout ? (538, 608, 321, 336) : (537, 609, 235, 252);
    private void Close()
    {
        Shell.Sound(82);
        // Restores the panel plus its 6 px slab on the right and bottom, matching Draw's offsets.
        Frame.Restore(X, Y, W + 6, H + 6);
        Shell.Modal(null);
        Closed();
    }
}
