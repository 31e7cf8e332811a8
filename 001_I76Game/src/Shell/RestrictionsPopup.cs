/*
 * Shows a modal checklist of weapon restrictions and, when Specials is given, a second page of
 * specials. Enter snapshots both checked arrays and draws; Draw either composes the page over the
 * bank art (building the specials page by wiping the art's words and lettering new ones) or, when
 * Drawn is set, paints an artless form with a pen. The _specials flag picks which rows and checks
 * every draw, hit test and pad region uses. Tick toggles boxes, flips pages and hands control to
 * Close, which on Cancel copies the snapshots back and always calls Closed once, with null on
 * Cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Formats.Shell;
using I76.Sim.Trip;

namespace I76.Game.Shell;

/// <summary>The restrictions checklist: every box click toggles a weapon (or, on the specials
/// page, a special), Done returns the new lists, Cancel restores the ones standing on entry.</summary>
public sealed class RestrictionsPopup : ShellScreen
{
    /// <summary>
    /// Panel origin and size on screen; Box is a check box's edge in pixels. Restores cover W+6 by
    /// H+6 so the 6-pixel shadow strips go too.
    /// </summary>
    const int X = 34, Y = 25, W = 573, H = 430, Box = 12;
    // Buttons as (left, right, top, bottom).
    static readonly (int L, int R, int T, int B) Done = (400, 471, 400, 416), Cancel = (479, 550, 400, 416),
        Page = (18, 108, 400, 416);
    /// <summary>
    /// Art-relative areas: Sheet, TitleWord and SubtitleWord are wiped on the specials page;
    /// TitleCaps, SubtitleWord and AllWord are re-lettered.
    /// </summary>
    static readonly Rect2I Sheet = new(19, 58, 532, 333), TitleWord = new(191, 18, 76, 15), SubtitleWord = new(190, 41, 75, 15), AllWord = new(369, 369, 75, 14),
        TitleCaps = new(191, 18, 76, 13);
    /// <summary>
    /// Areas inside Sheet that the specials wipe skips, keeping their pixels as they are.
    /// </summary>
    static readonly Rect2I[] Kept = [new(318, 367, 18, 18), new(345, 369, 24, 14), new(446, 369, 63, 15)];
    /// <summary>
    /// Indexed by a header's Group, clamped; entry 0 also serves the no-weapons header.
    /// </summary>
    static readonly string[] GroupWords =
        ["NO WEAPONS IN GAME", "SLUG THROWERS", "ARC-FIRE LAUNCHERS", "SELF-PROPELLED PROJECTILES", "FLAMETHROWERS", "DROPPERS"];

    public required ShellFont Font { get; init; }
    public required RestrictionChecklist List { get; init; }
    public SpecialChecklist Specials { get; init; }
    /// <summary>
    /// DrawWeapons boxes and labels only rows from this index on.
    /// </summary>
    public required int Original { get; init; }
    /// <summary>
    /// Panel-relative box positions indexed by a row's Column and Row; BoxAt clamps both indexes.
    /// </summary>
    public required int[] ColumnX { get; init; }
    public required int[] RowY { get; init; }
    public required Action<WeaponRestrictions> Closed { get; init; }

    public override bool EscapeOpensOptions => false;

    /// <summary>
    /// Columns 3 and up form the right-hand side; label keys and x positions split on it.
    /// </summary>
    static bool IsTrench(RestrictionRow r) => r.Column >= 3;

    /// <summary>Whether the row's group on the same side has a row with weapons in two columns;
    /// then 'STD' and 'TRT' are drawn over the pair.</summary>
    bool HasTwin(RestrictionRow r) => Rows.Any(a => !a.IsHeader && a.Group == r.Group && IsTrench(a) == IsTrench(r)
        && Rows.Any(b => !b.IsHeader && b.Group == r.Group && b.Row == a.Row && b.Column != a.Column && IsTrench(b) == IsTrench(r)));

    /// <summary>
    /// Selects DrawDrawn, the panel painted without bank art.
    /// </summary>
    public bool Drawn { get; init; }
    bool _specials;
    /// <summary>
    /// Specials page pixels, built on first use and reused for the popup's life.
    /// </summary>
    byte[] _page;

    public override void Enter()
    {
        // A copy, not the live array, since Close copies it back over List.Checked on Cancel.
        _was = (bool[])List.Checked.Clone();
        _wasSpecials = Specials != null ? (bool[])Specials.Checked.Clone() : [];
        Draw();
    }

    public override void Leave() => _ink.Drop();

    /// <summary>
    /// Out-of-range indexes snap to the ends: a Column of 7 with six ColumnX entries uses
    /// ColumnX[5].
    /// </summary>
    Vector2I BoxAt(RestrictionRow r) => new(ColumnX[Math.Clamp(r.Column, 0, ColumnX.Length - 1)],
        RowY[Math.Clamp(r.Row, 0, RowY.Length - 1)]);
    /// <summary>
    /// Falls back to the weapon list whenever Specials is null, so the page flag alone never
    /// reaches a missing list.
    /// </summary>
    IReadOnlyList<RestrictionRow> Rows => _specials && Specials != null ? Specials.Rows : List.Rows;
    bool[] Checks => _specials && Specials != null ? Specials.Checked : List.Checked;

    // Source column bands mirrored into the wiped word areas of the specials page.
    const int SheetBand0 = 290, SheetBand1 = 318;
    const int SubtitleBand0 = 25, SubtitleBand1 = 125;
    const int TitleBand0 = 30, TitleBand1 = 180;

    void Draw()
    {
        if (Drawn) { DrawDrawn(); return; }
        Sprite art = Shell.Db.BankNative((int)FebFile.Code.RestrictTitle)[43];
        Frame.Restore(X, Y, W + 6, H + 6);
        if (_specials && art != null) DrawSpecials(art); else DrawWeapons(art);
        // A 6-pixel shadow in colour 15 below and right of the panel, offset 6 pixels.
        Frame.Fill(X + 6, Y + H, W, 6, 15);
        Frame.Fill(X + W, Y + 6, 6, H, 15);

        // Checked boxes carry an 'x'.
        IReadOnlyList<RestrictionRow> rows = Rows;
        bool[] checks = Checks;
        // Assumes checks holds at least one entry per row, indexed in the same order.
        for (int i = 0; i < rows.Count; i++)
            if (checks[i]) { Vector2I at = BoxAt(rows[i]); Frame.Text(Font, X + at.X + 1, Y + at.Y - 2, "x"); }
        // The page button is lettered from the art, so it needs both specials and art.
        if (Specials != null && art != null) DrawPageButton(art);
    }

    void DrawBox(Sprite art, Vector2I at)
    {
        byte ink = Ink(art);
        Vector2I o = at + new Vector2I(X, Y);
        Frame.Fill(o.X, o.Y, Box, 1, ink);
        Frame.Fill(o.X, o.Y + Box - 1, Box, 1, ink);
        Frame.Fill(o.X, o.Y, 1, Box, ink);
        Frame.Fill(o.X + Box - 1, o.Y, 1, Box, ink);
    }

    /// <summary>The box colour, the art's own pixel at the second column and row.</summary>
    byte Ink(Sprite art)
        => art != null && ColumnX.Length > 1 && RowY.Length > 1 && art.Width > ColumnX[1] && art.Height > RowY[1]
            ? art.Pixels[RowY[1] * art.Width + ColumnX[1]] : (byte)15;

    void DrawWeapons(Sprite art)
    {
        Frame.Blit(art, X, Y);
        // One label per row and side; drawn from the art's letters where the art is the shipped one.
        HashSet<int> kept = new();
        // Each row's box is drawn, but its label only once per row and side.
        for (int i = Original; i < List.Rows.Count; i++)
        {
            RestrictionRow r = List.Rows[i];
            DrawBox(art, BoxAt(r));
            Vector2I at = BoxAt(r) + new Vector2I(X, Y);
            // Key is row*2 plus side: row 3 gives 6 on the left and 7 on the right, so a twin
            // column pair shares one label.
            if (kept.Add(r.Row * 2 + (r.Column >= 3 ? 1 : 0)))
            {
                // Art letters are used only for low-resolution art; a null HasHdSprite counts as
                // no HD sprite.
                if (art != null && Frame.HasHdSprite?.Invoke(art) != true)
                {
                    bool trench = r.Column >= 3;
                    bool twin = List.Rows.Any(o => o.Row == r.Row && o.Column == r.Column + 1);
                    // Label x: right side 398 if the row has a twin or sits in column 5, else 367;
                    // left side 115 if twin or column 2, else 85.5. Left rows up to 5 drop 1
                    // pixel, others 2.
                    RestrictionLabels.Draw(Frame, art, X, Y,
                        trench ? twin || r.Column == 5 ? 398 : 367 : twin || r.Column == 2 ? 115 : 85.5f,
                        RowY[r.Row] + (!trench && r.Row <= 5 ? 1 : 2), r.Name);
                }
                else Frame.Text(Font, X + (r.Column >= 3 ? 398 : 115), at.Y - 1, r.Name);
            }
        }
    }

    byte[] SpecialsPage(Sprite art)
    {
        if (_page != null) return _page;
        // Reads stay on the untouched source while wiped pixels go into the copy.
        byte[] src = art.Pixels, px = (byte[])src.Clone();
        // Art at other dimensions keeps its words as they are.
        if (art.Width != W || art.Height != H) return _page = px;
        byte[] pal = Frame.Palette;
        int w = art.Width, h = art.Height;
        Dictionary<int, byte> nearest = new();
        // A pixel counts as ink when its palette colour's RGB mean is under 150; outside the art
        // is never ink.
        bool Ink(int x, int y) =>
            x >= 0 && y >= 0 && x < w && y < h && (pal[src[y * w + x] * 3] + pal[src[y * w + x] * 3 + 1] + pal[src[y * w + x] * 3 + 2]) / 3f < 150;
        byte Nearest(float r, float g, float n)
        {
            // Each channel is halved before keying, so colours a step apart share a cached answer.
            int key = (int)Math.Clamp(r, 0, 255) >> 1 << 16 | (int)Math.Clamp(g, 0, 255) >> 1 << 8 | (int)Math.Clamp(n, 0, 255) >> 1;
            if (nearest.TryGetValue(key, out byte hit)) return hit;
            // Full search of all 256 palette entries by squared RGB distance; ties keep the lower
            // index.
            int best = 0;
            float bestD = float.MaxValue;
            for (int c = 0; c < 256; c++)
            {
                float dr = pal[c * 3] - r, dg = pal[c * 3 + 1] - g, dn = pal[c * 3 + 2] - n, d = dr * dr + dg * dg + dn * dn;
                if (d < bestD) { bestD = d; best = c; }
            }
            return nearest[key] = (byte)best;
        }
        void Wipe(Rect2I r, int b0, int b1, bool keep)
        {
            const int reach = 8;
            int band = b1 - b0;
            // First pass marks every pixel within one step, diagonals included, of an ink pixel.
            bool[] wipe = new bool[w * h];
            for (int y = r.Position.Y; y < r.End.Y; ++y)
                for (int x = r.Position.X; x < r.End.X; ++x)
                {
                    if (keep && Kept.Any(k => k.HasPoint(new Vector2I(x, y)))) continue;
                    bool near = false;
                    for (int dy = -1; dy <= 1 && !near; ++dy)
                        for (int dx = -1; dx <= 1 && !near; ++dx) near = Ink(x + dx, y + dy);
                    wipe[y * w + x] = near;
                }

            // Each wiped pixel takes the mirrored band pixel, shifted by the difference between
            // the mean of the kept neighbours and the mean of the band over the same rows.
            for (int y = r.Position.Y; y < r.End.Y; ++y)
                for (int x = r.Position.X; x < r.End.X; ++x)
                {
                    if (!wipe[y * w + x]) continue;
                    float rr = 0, gg = 0, nn = 0, rb = 0, gb = 0, nb = 0;
                    int hits = 0, refs = 0;
                    // Mean of unwiped pixels in a window of ±8, clipped to the area.
                    for (int dy = Math.Max(r.Position.Y, y - reach); dy <= Math.Min(r.End.Y - 1, y + reach); ++dy)
                        for (int dx = Math.Max(r.Position.X, x - reach); dx <= Math.Min(r.End.X - 1, x + reach); ++dx)
                            if (!wipe[dy * w + dx]) { int a = src[dy * w + dx] * 3; rr += pal[a]; gg += pal[a + 1]; nn += pal[a + 2]; ++hits; }
                    // Mean of the band's columns over the same rows, the reference the neighbours
                    // are compared against.
                    for (int bx = b0; bx < b1; ++bx)
                        for (int dy = Math.Max(r.Position.Y, y - reach); dy <= Math.Min(r.End.Y - 1, y + reach); ++dy)
                        { int a = src[dy * w + bx] * 3; rb += pal[a]; gb += pal[a + 1]; nb += pal[a + 2]; ++refs; }
                    // The band repeats as a mirror: with 290..318 (band 28), x 350 maps to column
                    // 294, x 373 to 317, x 374 to 317 again, then back down.
                    int col = Math.Abs(x - b0) % (2 * band), at = src[y * w + b0 + (col < band ? col : 2 * band - 1 - col)];
                    // With fewer than 8 clean neighbours the shift would be unreliable, so the
                    // plain mirrored pixel is used.
                    if (hits < reach || refs == 0) { px[y * w + x] = (byte)at; continue; }
                    int to = at * 3;
                    px[y * w + x] = Nearest(pal[to] + rr / hits - rb / refs,
                        pal[to + 1] + gg / hits - gb / refs, pal[to + 2] + nn / hits - nb / refs);
                }
        }
        Wipe(Sheet, SheetBand0, SheetBand1, true);
        Wipe(SubtitleWord, SubtitleBand0, SubtitleBand1, false);
        Wipe(TitleWord, TitleBand0, TitleBand1, false);
        return _page = px;
    }

    void DrawSpecials(Sprite art)
    {
        // The page with its weapon words wiped, then 'SPECIALS' lettered where the art said 'WEAPONS'.
        byte[] px = SpecialsPage(art);
        // Only opaque art pixels are painted, one Fill each.
        for (int y = 0; y < art.Height; ++y)
            for (int x = 0; x < art.Width; ++x)
                if (art.Opaque[y * art.Width + x]) Frame.Fill(X + x, Y + y, 1, 1, px[y * art.Width + x]);
        ShellFont production = Shell.Db.Font((int)FebFile.Code.SmallFou);
        // Same size test as SpecialsPage, so lettering happens only on a page whose words were
        // wiped.
        if (art.Width == W && art.Height == H)
            foreach (Rect2I b in new[] { TitleCaps, SubtitleWord, AllWord }.Select(r => new Rect2I(X + r.Position.X, Y + r.Position.Y, r.Size.X, r.Size.Y)))
            {
                // Samples the original art with coordinates clamped into it; where Label finds
                // lettering, SPECIALS replaces the art's WEAPONS.
                ArtButtons.ArtLabel e = ArtButtons.Label((x, y) =>
                    art.Pixels[Math.Clamp(y - Y, 0, art.Height - 1) * art.Width + Math.Clamp(x - X, 0, art.Width - 1)], Frame.Palette, b);
                if (e != null) ArtButtons.Letter(Frame, production, "SPECIALS", e, "WEAPONS", e.Box);
            }
        foreach (RestrictionRow r in Specials.Rows)
            if (!r.IsHeader) { DrawBox(art, BoxAt(r)); RestrictionLabels.Draw(Frame, art, X, Y, BoxAt(r).X + LabelDx, BoxAt(r).Y + 2, r.Name, px); }
    }

    void DrawPageButton(Sprite art)
    {
        // The page button's face is taken from the Done button's art, lettered with the other page's name.
        byte[] pal = Frame.Palette;
        byte Bank(int x, int y) => art.Pixels[Math.Clamp(y - Y, 0, art.Height - 1) * art.Width + Math.Clamp(x - X, 0, art.Width - 1)];
        // Finds the Done button in its rect grown by 4, then its text 3 pixels inside the found
        // box.
        ArtButtons.ArtLabel box = ArtButtons.Label(Bank, pal, new Rect2I(X + Done.L - 4, Y + Done.T - 4, Done.R - Done.L + 8, Done.B - Done.T + 8));
        ArtButtons.ArtLabel txt = box == null ? null : ArtButtons.Label(Bank, pal, box.Box.Grow(-3));
        // If either search fails nothing is drawn, though Tick still answers clicks on Page.
        if (txt == null) return;
        // Same top and height as the found Done box, at the Page button's left.
        Rect2I lab = new(X + Page.L, box.Box.Position.Y, Page.R - Page.L, box.Box.Size.Y);
        ArtButtons.Face(Frame, Bank, box.Box, txt.Box.Position.X, lab, 3);
        ArtButtons.Letter(Frame, Shell.Db.Font((int)FebFile.Code.SmallFou), _specials ? "WEAPONS" : "SPECIALS",
            txt, "DONE", lab);
    }

    /// <summary>Fits the text in the box the art's own words take, its width scaled by the
    /// words' aspect, and returns that box.</summary>
    Rect2I Like(ShellFont fallback, string text, string artText, Rect2I artBox)
    {
        Rect2I box = artBox;
        if (ShellGlyphs.LabelAspect(text) is float word && ShellGlyphs.LabelAspect(artText) is float shown && shown > 0)
        {
            // Width follows the aspect ratio and stays centred: twice the art's aspect on 179
            // gives 358, shifted left by 89.
            int width = (int)MathF.Round(artBox.Size.X * word / shown);
            box = new(artBox.Position.X + (artBox.Size.X - width) / 2, artBox.Position.Y, width, artBox.Size.Y);
        }
        FormLetters.Fit(Frame, fallback, new Rect2I(box.Position + new Vector2I(X, Y), box.Size), text);
        return box;
    }

    void DrawDrawn()
    {
        // The panel drawn without art: paper, frames, title strip, words and buttons.
        Frame.Restore(X, Y, W + 6, H + 6);
        FormPaper.Panel(Frame, X, Y, W, H);
        // The pen is dropped again in Leave and Close.
        InkPen pen = _ink.Begin(Shell);
        pen.Box(X, Y, W + 33, H + 24, 2);
        pen.Box(X + 18, Y + 16, W + 12, H - 14, 1);
        pen.Strip(X + 19, Y + 17, W + 11, Y + 31);
        pen.Rect(X + 18, Y + 33, 534, 1, Paint.Ink);

        ShellFont letters = Shell.Db.Font((int)FebFile.Code.SmallFou);
        string heading = _specials ? "SPECIALS" : "WEAPONS";
        Like(letters, heading + " RESTRICTIONS", "WEAPONS RESTRICTIONS", new(193, 20, 179, 11));
        string which = "SELECT " + heading + " NOT ALLOWED IN GAME";
        Rect2I banner = Like(letters, which, "SELECT WEAPONS NOT ALLOWED IN GAME", new(133, 43, 302, 11));
        // Underline 'NOT'.
        if (ShellGlyphs.LabelAspect(which) is float levied && ShellGlyphs.LabelAspect("SELECT " + heading + " NOT") is float spaced
            && ShellGlyphs.LabelAspect("NOT") is float art)
        {
            // Pixels per aspect unit; 'NOT' starts after the aspect of the text before it, at a
            // fixed row 56.
            float levy = banner.Size.X / levied;
            pen.Rect(X + banner.Position.X + (int)MathF.Round((spaced - art) * levy), Y + 56,
                (int)MathF.Round(art * levy), 1, Paint.Ink);
        }

        IReadOnlyList<RestrictionRow> rows = Rows;
        HashSet<int> kept = new();
        foreach (RestrictionRow r in rows)
        {
            Vector2I at = BoxAt(r) + new Vector2I(X, Y);
            pen.Check(at.X, at.Y, Box);
            if (r.IsHeader)
            {
                // Class -2 or -1 marks the none header, labelled at LabelDx instead of 20.
                bool none = r.Class is -2 or -1;
                string name = none
                    ? _specials ? "NO SPECIALS IN GAME" : GroupWords[0]
                    : GroupWords[Math.Clamp(r.Group, 0, GroupWords.Length - 1)];
                FormLetters.At(Frame, letters, at.X + (none ? LabelDx : 20), at.Y + 1, 10, name);
                // STD and TRT sit 20 pixels below, so they need more than 20 pixels to the next
                // row.
                if (!none && HasTwin(r) && r.Row + 1 < RowY.Length && RowY[r.Row + 1] - RowY[r.Row] > 20)
                    foreach ((string tag, int ring) in new[] { ("STD", r.Column + 1), ("TRT", r.Column + 2) })
                    {
                        // Centred on the next two columns' boxes, 6 being half of Box.
                        int gx = X + ColumnX[Math.Clamp(ring, 0, ColumnX.Length - 1)] + 6;
                        FormLetters.At(Frame, letters, gx - FormLetters.Width(letters, 7, tag) / 2, at.Y + 20, 7, tag);
                    }
            }
            else if (!_specials) { if (kept.Add(r.Row * 2 + (IsTrench(r) ? 1 : 0))) { bool twin = HasTwin(r), trench = IsTrench(r); FormLetters.At(Frame, letters, X + (trench ? twin || r.Column == 5 ? 398 : 368 : twin || r.Column == 2 ? 116 : 86), at.Y + (!trench && r.Row <= 5 ? 1 : 2), 9, r.Name); } }
            else FormLetters.At(Frame, letters, at.X + 20, at.Y + 1, 9, r.Name);
        }

        // Checked boxes carry an 'x'.
        IReadOnlyList<RestrictionRow> shown = Rows;
        bool[] checks = Checks;
        for (int i = 0; i < shown.Count; i++)
            if (checks[i])
            {
                Vector2I at = BoxAt(shown[i]);
                Frame.Text(Font, X + at.X + 1, Y + at.Y - 2, "x");
            }
        List<((int L, int R, int T, int B) At, string Word)> buttons = [(Done, "DONE"), (Cancel, "CANCEL")];
        if (Specials != null) buttons.Add((Page, _specials ? "WEAPONS" : "SPECIALS"));
        foreach ((var b, string word) in buttons)
        {
            pen.Button(X + b.L, Y + b.T, X + b.R - 1, Y + b.B - 1, 1);
            // Word centred between the button's edges, 4 pixels below its top.
            FormLetters.At(Frame, letters, X + (b.L + b.R + 1 - FormLetters.Width(letters, 8, word)) / 2, Y + b.T + 4, 8, word);
        }
    }

    // Label offset from a specials box.
    const int LabelDx = 26;

    /// <summary>Pad targets: every box, the page button when there are specials, Done and Cancel.</summary>
    public override IReadOnlyList<PadRegion> PadRegions
    {
        get
        {
            // Boxes first, in Rows order, then the page button, Done and Cancel.
            List<PadRegion> r = [];
            foreach (RestrictionRow row in Rows)
            {
                Vector2I at = BoxAt(row);
                r.Add(PadRegion.Of((X + at.X, X + at.X + Box, Y + at.Y, Y + at.Y + Box)));
            }
            if (Specials != null)
                r.Add(PadRegion.Of((X + Page.L, X + Page.R, Y + Page.T, Y + Page.B)));
            r.Add(PadRegion.Of((X + Done.L, X + Done.R, Y + Done.T, Y + Done.B)));
            r.Add(PadRegion.Of((X + Cancel.L, X + Cancel.R, Y + Cancel.T, Y + Cancel.B)));
            return r;
        }
    }

    public override void Tick()
    {
        // Escape is Cancel: no change.
        if (Shell.Keys.Contains(Key.Escape)) { Close(false); return; }
        if (!Shell.Clicked) return;
        // Made panel-relative, matching BoxAt and the button tuples.
        Vector2I click = Shell.Mouse - new Vector2I(X, Y);
        IReadOnlyList<RestrictionRow> rows = Rows;
        for (int i = 0; i < rows.Count; i++)
        {
            Vector2I at = BoxAt(rows[i]);
            // Inclusive on both ends, so a box catches 13 pixels across; the first matching box
            // wins and buttons are not tested.
            if (at.X <= click.X && click.X <= at.X + Box && at.Y <= click.Y && click.Y <= at.Y + Box)
            {
                Shell.Sound(Sfx.Select);
                // Index i fits both lists because Rows and Checks follow the same page flag.
                if (_specials) Specials.Toggle(i); else List.Toggle(i);
                Draw();
                return;
            }
        }
        if (Specials != null && In(Page, click))
        {
            Shell.Sound(Sfx.Select);
            // Flipping pages keeps each list's checks; only what is drawn and hit-tested changes.
            _specials = !_specials;
            Draw();
            return;
        }
        if (In(Done, click)) { Close(true); return; }
        if (In(Cancel, click)) Close(false);
    }

    /// <summary>
    /// Strict bounds: a click on an edge, such as x 400 for Done, misses.
    /// </summary>
    static bool In((int L, int R, int T, int B) r, Vector2I p) => r.L < p.X && p.X < r.R && r.T < p.Y && p.Y < r.B;

    void Close(bool done)
    {
        Shell.Sound(Sfx.Select);
        _ink.Drop();
        // Cancel restores the lists standing on entry.
        if (!done)
        {
            // Copies only _was.Length entries, so a Close before Enter copies nothing.
            Array.Copy(_was, List.Checked, _was.Length);
            if (Specials != null) Array.Copy(_wasSpecials, Specials.Checked, _wasSpecials.Length);
        }
        Frame.Restore(X, Y, W + 6, H + 6);
        Shell.Modal(null);
        // Cancel reports null; Done builds the weapon list with the specials, or none when there
        // are no specials.
        Closed(done ? List.Build().WithSpecials(Specials?.Build() ?? []) : null);
    }

    readonly PopupInk _ink = new();
    bool[] _was = [];
    bool[] _wasSpecials = [];
}
