/*
 * Shows a modal options popup whose rows come from the `Rows` callback, and draws it in one of two
 * looks. When `Drawn` is set, it uses an inked paper panel with form letters. Otherwise it copies
 * pieces of two sprites from bank 30. `Refresh` rebuilds everything: it restores the area drawn
 * last time, fetches the rows again, recomputes the height and top, and draws. `Tick` turns keys
 * and mouse into `Act` or `Close`. Both end by restoring the area and clearing the modal. `Close`
 * then reports through `Closed`, while a link row hands over to `Link`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using I76.Formats.Input;
using I76.Formats.Shell;
using Godot;
using GK = Godot.Key;

namespace I76.Game.Shell;

/// The GAME OPTIONS popup: the centered `GAME OPTIONS` line on a strip, a box of option
/// rows (toggles, steppers and links) and DONE / CANCEL.
public sealed class GameOptionsPopup : ShellScreen
{
    public const int W = 267, X = 316, Pitch = 22, MaxRows = 8;
    const int TopY = 96, FrameH = 480;

    readonly PopupInk _ink = new();

    /// Top of the popup; moved up when a tall page would run past the frame.
    int Y = TopY;

    IReadOnlyList<OptionRow> _rows = Array.Empty<OptionRow>();

    const int BoxTop = 11, StripEnd = 28;
    /// <summary>
    /// Bottom edge of the option box, relative to `Y`. With 8 rows it is 39 + 22 * 7 + 20 = 213,
    /// which puts `BtnTop` at 220. With no rows it works out to 37.
    /// </summary>
    int BoxBottom => FirstRow + Pitch * (_rows.Count - 1) + 14 + 6;
    const int FirstRow = 39;
    int BtnTop => BoxBottom + 7;
    const int BtnH = 16;
    const int MinusX = 140, PlusX = 236;
    const int DoneX0 = 100, DoneX1 = 170, CancelX0 = 179, CancelX1 = 249;
    const int StepW = 10;
    const int LineX0 = 151, LineX1 = 234;
    const int ArtMinusX = 165;
    public required ShellFont Font { get; init; }
    public required Func<IReadOnlyList<OptionRow>> Rows { get; init; }
    public required Action<bool> Closed { get; init; }
    public Action? Link { get; init; }
    public bool Drawn { get; init; }

    public override bool EscapeOpensOptions => false;

    ShellFont _label = null!;

    int _h;

    Sprite? Combat => Shell.Db.BankNative(30)[41];
    Sprite? Notice => Shell.Db.BankNative(30)[16];

    public override void Enter() => Refresh();

    int RowY(int i) => Y + FirstRow + Pitch * i;

    (int, int, int, int) DoneR =>(384 + 32, 384 + 32 + 71, Y + BtnTop, Y + BtnTop + BtnH);
    (int, int, int, int) CancelR => (384 + 111, 384 + 111 + 71, Y + BtnTop, Y + BtnTop + BtnH);

    /// <summary>
    /// Hit boxes for the `-` and `+` art start 3 px left of where it is drawn and are 16×13. A
    /// boxed row's hit box spans most of the option box and is one pitch tall.
    /// </summary>
    Rect2I MinusR(int i) => new(X + MinusX - 3, RowY(i) + 1, 16, 13);
    Rect2I PlusR(int i) => new(X + PlusX - 3, RowY(i) + 1, 16, 13);
    Rect2I RowR(int i) => new(330, RowY(i) - 4, 239, Pitch);
    public override IReadOnlyList<PadRegion> PadRegions
    {
        // One region per `-` and per `+` of a stepper row, one per unlocked non-stepper row, then
        // DONE and CANCEL. Locked link and toggle rows get none, matching `Act`, which ignores
        // them.
        get
        {
            var rs = new List<PadRegion>();
            for (int i = 0; i < _rows.Count; i++)
            {
                if (_rows[i].Step)
                {
                    rs.Add(PadRegion.Of(MinusR(i), null));
                    rs.Add(PadRegion.Of(PlusR(i), null));
                }
                else if (!_rows[i].Locked)
                {
                    rs.Add(PadRegion.Of(RowR(i), null));
                }
            }
            rs.Add(PadRegion.Of(DoneR, null));
            rs.Add(PadRegion.Of(CancelR, null));
            return rs;
        }
    }

    void Refresh()
    {
        // `_h` is 0 until the first draw, so nothing is restored then. The restore must use the
        // old `Y` and `_h`, because both change below; it includes the 6 px shadow drawn right and
        // below.
        if (_h > 0)
        {
            Frame.Restore(X, Y, W + 6, _h + 6);
        }

        _rows = Rows();
        _label ??= Shell.Db.Font(71);
        // Height of the whole popup. With 8 rows this is 220 + 16 + 9 = 245.
        _h = BtnTop + BtnH + 7+2;                                             // 7 under the buttons
        // The top stays at 96 unless `_h` exceeds 378 (480 − 6 − 96), which takes 15 or more rows;
        // then it rises so the popup and its shadow end at the frame's bottom.
        Y = Math.Min(TopY, FrameH - 6 - _h);
        Draw();
    }

    /// Copies a `w`×`h` block of `s` to `dx`,`dy`, each target pixel taking the source
    /// pixel that `mx`/`my` map it to; transparent pixels are skipped.
    void Copy(Sprite? s, int dx, int dy, int w, int h, Func<int, int> mx, Func<int, int> my)
    {
        if (s == null)
        {
            return;
        }

        for (int yy = 0; yy < h; yy++)
        {
            for (int xx = 0; xx < w; xx++)
            {
                // Mapped source coordinates are clamped to the sprite, so a mapping that runs past
                // an edge repeats the edge pixel.
                int sx = Math.Clamp(mx(xx), 0, s.Width - 1), sy = Math.Clamp(my(yy), 0, s.Height - 1);
                if (s.Opaque[sy * s.Width + sx])
                {
                    Frame.Fill(dx + xx, dy + yy, 1, 1, s.Pixels[sy * s.Width + sx]);
                }
            }
        }
    }

    /// Paper panel, inked frame, box, strip, row marks and buttons for the drawn look.
    void DrawPanel()
    {
        FormPaper.Panel(Frame, X, Y, W, _h);
        InkPen pen = _ink.Begin(Shell);
        pen.Box(X, Y, X + W - 1, Y + _h - 1, 2);
        pen.Box(326, Y + BoxTop, 571, Y + BoxBottom, 1);
        pen.Strip(327, Y + BoxTop + 1, 570, Y + StripEnd - 2);
        pen.Rect(326, Y + StripEnd, 246, 1, Paint.Ink);
        for (int i = 0; i < _rows.Count; i++)
        {
            OptionRow r = _rows[i];
            int ry = RowY(i);
            if (r.Link)
            {
                pen.Rect(467, ry + 12, 84, 1, Paint.Ink);
            }
            else if (!r.Step)
            {
                pen.Check(335, ry, 14);
            }
            else
            {
                pen.Minus(456, ry + 2);
                pen.Plus(552, ry + 2);
                pen.Rect(467, ry + 12, 84, 1, Paint.Ink);
            }
        }
        pen.Button(416, Y + BtnTop, 486, Y + BtnTop + BtnH - 1, 1);
        pen.Button(495, Y + BtnTop, 565, Y + BtnTop + BtnH - 1, 1);
        ShellFont f = _label;
        foreach ((string word, int x0, int x1) in new[] { ("DONE", DoneX0, DoneX1), ("CANCEL", CancelX0, CancelX1) })
        {
            // Each word is centred over its button's 71 px span (x0..x1 inclusive), at size 9.
            FormLetters.At(Frame, f, X + (x0 + x1 + 1 - FormLetters.Width(f, 9, word)) / 2, Y + BtnTop + 4, 9, word);
        }
    }

    public override void Leave() => _ink.Drop();

    /// The "X" of a checked row, centred in its 14 px box.
    void DrawCross(int x, int y)
    {
        ShellFont font = Font;
        Frame.Text(font, x + (14 - font.Measure("X")) / 2 + 1, y + (14 - font.Height) / 2 - 1, "X");
    }

    void Close(bool done)
    {
        // DONE/Enter pass true to `Closed`, CANCEL/Escape pass false.
        Shell.Sound(82);
        _ink.Drop();
        Frame.Restore(X, Y, W + 6, _h + 6);
        Shell.Modal(null);
        Closed(done);
    }

    void Act(int row, int dir)
    {
        if (row < 0 || row >= _rows.Count)
        {
            return;
        }

        OptionRow r = _rows[row];
        // Stepper rows act even when `Locked`; only locked links and toggles are inert.
        if (!r.Step && r.Locked)
        {
            return;
        }
        Shell.Sound(82);
        if (r.Link)
        {
            // A sibling popup opens and takes over.
            _ink.Drop();
            Frame.Restore(X, Y, W + 6, _h + 6);
            Shell.Modal(null);
            Link?.Invoke();
            return;
        }
        // The row changes its own state; `Refresh` then re-reads `Rows()`, so what is shown always
        // comes from the callback.
        r.Act(dir);
        Refresh();
    }

    /// Escape cancels, Enter confirms; the mouse works the steppers (with hold-repeat),
    /// the boxed rows and the two buttons.
    public override void Tick()
    {
        if (Shell.Keys.Contains(GK.Escape))
        {
            Close(false);
            return;
        }
        if (Shell.Keys.Contains(GK.Enter) || Shell.Keys.Contains(GK.KpEnter))
        {
            Close(true);
            return;
        }

        Vector2I m = Shell.Mouse;

        // Stepper under the cursor: row * 2 for `-`, row * 2 + 1 for `+`.
        Func<int> at = () =>
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                if (_rows[i].Step)
                {
                    if (MinusR(i).HasPoint(m)) { return i * 2 + 0; }
                    if (PlusR(i).HasPoint(m)) { return i * 2 + 1; }
                }
            }
            return -1;
        };
        {
            // The id being held is read before `Update`, and each repeat that `Update` returns is
            // applied to that id.
            int was = _hold.Id;
            for (int n = _hold.Update(Shell.MouseHeld, at(), Shell.Delta); n > 0 && was >= 0; n--)
            {
                Act(was / 2, was % 2 == 0 ? -1 : +1);
            }
        }
        if (!Shell.Clicked)
        {
            return;
        }

        // Looked up again because the repeats above may have refreshed the rows.
        int id0 = at();
        if (id0 >= 0)
        {
            // A press starts the hold-repeat and acts once at once; later steps come from the
            // block above.
            _hold.Begin(id0);
            Act(id0 / 2, id0 % 2 == 0 ? -1 : +1);
            return;
        }
        if (In(DoneR, m))
        {
            Close(true);
            return;
        }
        if (In(CancelR, m))
        {
            Close(false);
            return;
        }

        // A boxed row is one whole button.
        for (int i = 0; i < _rows.Count; i++)
        {
            // Toggle and link rows; for a link, `Act` opens the sibling popup.
            if (!_rows[i].Step)
            {
                if (RowR(i).HasPoint(m))
                {
                    Act(i, +1);
                    return;
                }
            }
        }
    }

    readonly HoldRepeat _hold = new();

    void Draw()
    {
        if (Drawn)
        {
            DrawDrawn();
            return;
        }
        Sprite? shp = Notice, cmb = Combat;
        if (shp == null || cmb == null)
        {
            return;
        }

        int nw = shp.Width, nh = shp.Height;
        // Nine-slice stretch of the notice art. The 14 px edges map to the sprite's own edges, and
        // the middle columns are copied one to one. Middle rows repeat the sprite's rows 14..53.
        // For example, y = 60 reads row 14 + 46 % 40 = 20.
        Copy(shp, X, Y, W, _h,
             x => x < 14 ? x : x >= 253 ? nw - (W - x) : x, y => y < 14 ? y : y >= _h - 14 ? nh - (_h - y) : 14 + (y - 14) % 40);
        // Shadow of colour 15, offset 6 px, along the bottom and right sides.
        Frame.Fill(X + 6, Y + _h, W, 6, 15);
        Frame.Fill(X + W, Y + 6, 6, _h, 15);

        // Title strip, its middle repeated from the art's own strip.
        Copy(cmb, 326, Y + BoxTop, 246, 18, x => 10 + x < 66 || 10 + x > 196 ? 10 + x : 11 + x % 48, y => BoxTop + y);
        // Colour taken from the art at (10, 60). It draws the box sides and bottom and the value
        // underlines.
        byte bg = cmb.Pixels[60 * cmb.Width + 10];
        Frame.Fill(326, Y + StripEnd + 1, 1, BoxBottom - StripEnd, bg);
        Frame.Fill(571, Y + StripEnd + 1, 1, BoxBottom - StripEnd, bg);
        Frame.Fill(326, Y + BoxBottom, 246, 1, bg);

        Bold(326 + (246 - _label.Measure("GAME OPTIONS")) / 2, Y + BoxTop + 1 + (17 - _label.Height) / 2, "GAME OPTIONS");

        for (int i = 0; i < _rows.Count; i++)
        {
            OptionRow r = _rows[i];
            int ry = RowY(i), ty = ry + (14 - _label.Height) / 2;

            if (r.Link)
            {
                Bold(335, ty, r.Label);
                Frame.Fill(467, ry + 12, 84, 1, bg);
                string val = Fit(r.Value, 75);
                // The value is clipped to 75 px, centred on x 508, and set so its last pixel row
                // sits on the underline at `ry + 12`.
                Frame.Text(Font, 508 - Font.Measure(val) / 2, ry + 12 - Font.Height + 1, val);
                if (!r.Locked)
                {
                    Bold(552, ty, ">");
                }
            }
            else if (!r.Step)
            {
                // The empty check box is copied from the art at (19, 39).
                Copy(cmb, 335, ry, 14, 14, x => 19 + x, y => 39 + y);
                if (r.On)
                {
                    DrawCross(335, ry);
                }
                Bold(357, ty, r.Label);
            }
            else
            {
                Bold(335, ty, r.Label);
                // Stepper art is read from columns 165 (`-`) and 236 (`+`) at row 41.
                Copy(cmb, 456, ry + 2, StepW, StepW, x => ArtMinusX + x, y => 41 + y);
                Copy(cmb, 552, ry + 2, StepW, StepW, x => PlusX + x, y => 41 + y);
                Frame.Fill(467, ry + 12, 84, 1, bg);
                string v = Fit(r.Value, 75);
                Frame.Text(Font, 508 - Font.Measure(v) / 2, ry + 12 - Font.Height + 1, v);
            }
        }

        // Button faces come from row 145 of the art, at the DONE and CANCEL column offsets.
        Copy(cmb, 416, Y + BtnTop, 71, BtnH, x => DoneX0 + x, y => 145 + y);
        Copy(cmb, 495, Y + BtnTop, 71, BtnH, x => CancelX0 + x, y => 145 + y);

    }

    void DrawDrawn()
    {
        DrawPanel();
        ShellFont L = _label;
        void Word(int x, int y, string s, int room)
        {
            // Sizes step down from 8 while the text is wider than `room`, but stop at 6 even if it
            // still does not fit.
            int si = 8;
            while (si > 6 && FormLetters.Width(L, si, s) > room)
            {
                si--;
            }

            FormLetters.At(Frame, L, x, y + (14 - si) / 2, si, s);
        }
        // The title is drawn at size 10 and centred on x 449, the middle of the 326..571 box.
        FormLetters.At(Frame, L, 449 - FormLetters.Width(L, StepW, "GAME OPTIONS") / 2, Y + BoxTop + 4, StepW, "GAME OPTIONS");
        for (int i = 0; i < _rows.Count; i++)
        {
            OptionRow r = _rows[i];
            int ry = RowY(i);
            if (r.Link)
            {
                Word(335, ry, r.Label, 128);
                string val = Fit(r.Value, 75);
                Frame.Text(Font, 508 - Font.Measure(val) / 2, ry + 12 - Font.Height + 1, val);
                if (!r.Locked)
                {
                    Word(554, ry, ">", StepW);
                }
            }
            else if (!r.Step)
            {
                if (r.On)
                {
                    DrawCross(335, ry);
                }

                Word(357, ry, r.Label, 212);
            }
            else
            {
                Word(335, ry, r.Label, 117);
                string v = Fit(r.Value, 75);
                Frame.Text(Font, 508 - Font.Measure(v) / 2, ry + 12 - Font.Height + 1, v);
            }
        }
    }

    /// Bold by drawing the text twice, one pixel apart.
    void Bold(int x, int y, string s)
    {
        Frame.Text(_label, x, y, s, ShellFrame.DefaultInk);
        Frame.Text(_label, x + 1, y, s, ShellFrame.DefaultInk);
    }

    string Fit(string s, int w)
        => AddressBookPopup.Fit(Font, s, w);

    /// <summary>
    /// Half-open: left and top edges are inside, right and bottom edges are not.
    /// </summary>
    static bool In((int, int, int, int) r, Vector2I m) => r.Item1 <= m.X && m.X < r.Item2 && r.Item3 <= m.Y && m.Y < r.Item4;
}
