/*
 * Lets the player choose a car for each bot seat and writes the choices back as car file names.
 * Enter pads Choices to one entry per seat, maps each name to a (make, variant) pair in _seat and
 * paints the popup. Each change from Step or ScrollBy repaints the whole popup through Draw. Tick
 * reads keys, the wheel, held mouse buttons and clicks. Close copies the seats back into Choices
 * only when the popup ends with Done, then reports the outcome through Closed.
 */
using Godot;
using I76.Formats.Input;
using I76.Formats.Save;
using I76.Formats.Shell;

namespace I76.Game.Shell;

/// <summary>The A.I. CARS popup: one row per bot seat, each with a make/model stepper and a variant
/// stepper. On Done the choices are written back into Choices as car file names.</summary>
public sealed class BotCarsPopup : ShellScreen
{
    public required ShellFont Font { get; init; }
    public required MeleeData Data { get; init; }
    public required int Seats { get; init; }
    public required List<string> Choices { get; init; }
    public required Action<bool> Closed { get; init; }
    public override bool EscapeOpensOptions => false;

    /// <summary>
    /// Per seat, a make index into Data.Models and a variant number counted from 1; a make of -1
    /// means Random, which has no variant.
    /// </summary>
    private (int,int)[] _seat = [];
    private (int,int)[] _was = [];
    private readonly HoldRepeat _hold = new();

    public const int W = 480;
    public const int X = 80;
    public const int Y = 62;
    private int _h;
    private int _scroll;
    public const int Pitch = 25;
    public const int Visible = 7;
    private const int FirstRow = 62;
    private const int Box = 12;
    private const int NumX = 18;
    private const int MMinus = 40;
    private const int MX0 = 56;
    private const int MX1 = 248;
    private const int MPlus = 252;
    private const int VMinus = 276;
    private const int VX0 = 292;
    private const int VX1 = 440;
    private const int VPlus = 444;

    private bool Nitro => Shell.Install.IsNitro;
    /// <summary>The parchment behind the popup.</summary>
    private Sprite? Parchment => Nitro ? Shell.Db.BankNative(30)[16] : Shell.Db.Bank(36)[17];
    /// <summary>The art the Done and Cancel buttons are copied from.</summary>
    private Sprite? ButtonArt => Nitro ? Shell.Db.BankNative(30)[41] : Shell.Db.Bank(36)[19];
    private (int X2, int Y2, int X1, int Y1, int W, int H) Buttons => Nitro
        ? (100, 145, 179, 145, 71, 16)
        : (90, 286, 169, 286, 73, 18);

    private int Count => Math.Max(Seats, 0);
    /// <summary>
    /// Rows are placed in screen coordinates, not relative to Y: RowY(3) with _scroll 1 is 124 + 25
    /// * 2 = 174.
    /// </summary>
    private int Top => 2 * FirstRow;
    private int RowY(int i) => Top + Pitch * (i - _scroll);
    private int Shown => Math.Min(Visible, Count);
    /// <summary>
    /// Max(1, Shown) keeps one row of room when there are no bots; with 7 rows shown this gives 62
    /// + 175 + 4 = 241, so the buttons start at 251.
    /// </summary>
    private int ListBottom => FirstRow + Pitch * Math.Max(1, Shown) + 4;
    private int BtnTop => ListBottom + 10;
    /// <summary>
    /// Both buttons end at 544: with a button width of 73, Cancel starts at 471 and Done at 388,
    /// leaving a 10 pixel gap.
    /// </summary>
    private Rect2I DoneR => new(544 - 2 * Buttons.W - 10, Y + BtnTop, Buttons.W, Buttons.H);
    private Rect2I CancelR => new(544 - Buttons.W, Y + BtnTop, Buttons.W, Buttons.H);
    private Rect2I UpR => new(98, Y + BtnTop + 2, 16, 14);
    private Rect2I DownR => new(120, Y + BtnTop + 2, 16, 14);
    /// <summary>
    /// Hit areas start 3 pixels left of the drawn box and are 18 wide, so they are larger than the
    /// 12 pixel box.
    /// </summary>
    private Rect2I MinusR(int i, bool v) => new(X + (v ? VMinus : MMinus) - 3, RowY(i) - 1, NumX, 16);
    private Rect2I PlusR(int i, bool v) => new(X + (v ? VPlus : MPlus) - 3, RowY(i) - 1, NumX, 16);

    public override IReadOnlyList<PadRegion>? PadRegions
    {
        get
        {
            var r = new List<PadRegion>();
            // Only visible rows get regions, and variant steppers only when the make is not
            // Random, which matches the hit test in Tick.
            for (int i = _scroll; i < _scroll + Shown; i++)
            {
                r.Add(PadRegion.Of(MinusR(i, false)));
                r.Add(PadRegion.Of(PlusR(i, false)));
                if (_seat[i].Item1 >= 0)
                {
                    r.Add(PadRegion.Of(MinusR(i, true)));
                    r.Add(PadRegion.Of(PlusR(i, true)));
                }
            }
            if (Count > Visible) { r.Add(PadRegion.Of(UpR)); r.Add(PadRegion.Of(DownR)); }
            r.Add(PadRegion.Of(DoneR));
            r.Add(PadRegion.Of(CancelR));
            return r;
        }
    }
    public override void Enter()
    {
        // Font 71 may fail to load; the popup then falls back to Font, so _label is never null
        // after Enter.
        try { _label = Shell.Db.Font(71); } catch (Exception) { _label = null; }
        _label ??= Font;
        _seat = new (int, int)[Count];
        for (int i = 0; i < Count; i++)
        {
            while (Choices.Count <= i) Choices.Add("");
            // A name that Data.Find cannot match becomes Random with variant 1.
            _seat[i] = Data.Find(Choices[i]) ?? (-1, 1);
        }
        _was = [.. _seat];
        // The height is fixed here, since Count and Shown do not change while the popup is open.
        _h = BtnTop + Buttons.H + 14;
        Draw();
    }
    private string CarFile(int i) => _seat[i].Item1 >= 0 ? Data.Vcf(_seat[i].Item1, _seat[i].Item2) : "";

    /// <summary>
    /// Maps each destination pixel through mx and my into the sprite, clamps the result to the
    /// sprite's bounds, and skips pixels that are not opaque.
    /// </summary>
    private void Copy(Sprite? s, int dx, int dy, int w, int h, Func<int, int> mx, Func<int, int> my)
    {
        if (s == null) return;
        for (int vy = 0; vy < h; vy++)
            for (int vx = 0; vx < w; vx++)
            {
                int sx = Math.Clamp(mx(vx), 0, s.Width - 1), sy = Math.Clamp(my(vy), 0, s.Height - 1);
                if (!s.Opaque[sy * s.Width + sx]) continue;
                Frame.Fill(dx + vx, dy + vy, 1, 1, s.Pixels[sy * s.Width + sx]);
            }
    }
    /// <summary>Font 71 for the bold labels, or Font when it cannot be had.</summary>
    private ShellFont? _label;
    private void Bold(int x, int y, string s)
    {
        Frame.Text(_label!, x, y, s, ShellFrame.DefaultInk);
        Frame.Text(_label!, x + 1, y, s, ShellFrame.DefaultInk);
    }
    private void BoldCentered(int x0, int x1, int y, string s)
        => Bold((x0 + x1) / 2 - _label!.Measure(s) / 2, y, s);
    private void Draw()
    {
        Frame.Restore(X, Y, W + 6, _h + 6);
        var par = Parchment;
        if (par != null)
        {
            int nw = par.Width, nh = par.Height;
            Copy(par, X, Y, W, _h,
                x => x < 14 ? x : x >= W - 14 ? nw - (W - x) : 14 + (x - 14) % Math.Max(1, nw - 28),
                y => y < 14 ? y : y >= _h - 14 ? nh - (_h - y) : 14 + (y - 14) % Math.Max(1, Math.Min(40, nh - 28)));
        }
        // Colour 15 strips offset by 6 pixels form a shadow below and to the right of the
        // parchment.
        Frame.Fill(X + 6, Y + _h, W, 6, 15);
        Frame.Fill(X + W, Y + 6, 6, _h, 15);
        BoldCentered(X, X + W, Y + 14, "A.I. CARS");
        Frame.Fill(X + 16, Y + 34, W - 32, 1, 15);
        if (Count > 0)
        {
            BoldCentered(136, 328, 102, "MAKE / MODEL");
            BoldCentered(372, 520, 102, "VARIANT");
        }
        if (Count == 0)
        {
            Frame.Text(Font, 320 - Font.Measure("No bots: raise Bots first.") / 2, 2 * FirstRow + 8, "No bots: raise Bots first.");
        }
        for (int i = _scroll; i < _scroll + Shown; i++)
        {
            int y = RowY(i);
            // Numbers 1 to 9 are shifted right by 6 so they line up with two-digit numbers.
            Bold(98 + (i < 9 ? 6 : 0), y, (i + 1).ToString());
            var (make, model) = _seat[i];
            Stepper(120, 332, y, true);
            Value(136, 328, y, make < 0 ? "Random" : Data.Models[make].MakeModel);
            bool rand = make < 0;
            Stepper(356, 524, y, !rand);
            // Clamping the variant protects against a stored number that is past the end of the
            // list.
            Value(372, 520, y, rand ? "-" : Data.Models[make].Variants[Math.Clamp(model - 1, 0, Data.Models[make].Variants.Count - 1)]);
        }
        if (Count > Visible)
        {
            Arrow(UpR, true);
            Arrow(DownR, false);
            Frame.Text(Font, X + 66, Y + BtnTop + 1, $"{_scroll + 1}-{_scroll + Shown} of {Count}");
        }
        var art = ButtonArt;
        var b = Buttons;
        Copy(art, DoneR.Position.X, DoneR.Position.Y, b.W, b.H, x => b.X2 + x, y => b.Y2 + y);
        Copy(art, CancelR.Position.X, CancelR.Position.Y, b.W, b.H, x => b.X1 + x, y => b.Y1 + y);
    }
    private void Stepper(int minusX, int plusX, int y, bool on)
    {
        foreach (var (bx, plus) in new (int, bool)[] { (minusX, false), (plusX, true) })
        {
            Frame.Fill(bx, y, Box, 1, 15);
            Frame.Fill(bx, y + Box - 1, Box, 1, 15);
            Frame.Fill(bx, y, 1, Box, 15);
            Frame.Fill(bx + Box - 1, y, 1, Box, 15);
            // The horizontal bar draws a minus; the plus box adds a vertical bar. A box that is
            // off stays empty.
            if (on) { Frame.Fill(bx + 3, y + Box / 2 - 1, 6, 2, 15); if (plus) Frame.Fill(bx + Box / 2 - 1, y + 3, 2, 6, 15); }
        }
    }
    /// <summary>A scroll arrow: a bordered square with a triangle pointing up or down.</summary>
    private void Arrow(Rect2I r, bool up)
    {
        int X = r.Position.X, Y = r.Position.Y;
        Frame.Fill(X, Y, r.Size.X, 1, 15);
        Frame.Fill(X, Y + r.Size.Y - 1, r.Size.X, 1, 15);
        Frame.Fill(X, Y, 1, r.Size.Y, 15);
        Frame.Fill(X + r.Size.X - 1, Y, 1, r.Size.Y, 15);
        for (int i = 0; i < 4; i++)
        {
            // Bar widths run 2, 4, 6, 8 from the top for an up arrow and 8, 6, 4, 2 for a down
            // arrow.
            int w = up ? 2 * i + 2 : 8 - 2 * i;
            Frame.Fill(X + r.Size.X / 2 - w / 2, Y + 4 + i * 2 - (up ? 0 : 0), w, 2, 15);
        }
    }
    private void Value(int x0, int x1, int y, string s)
    {
        Frame.Fill(x0, y + Box - 1, x1 - x0, 1, 15);
        // The text is fitted to the underline width minus 4, then centred between x0 and x1.
        var t = AddressBookPopup.Fit(Font, s, x1 - x0 - 4);
        Frame.Text(Font, (x0 + x1) / 2 - Font.Measure(t) / 2, y + Box - 2 - Font.Height + 3, t);
    }
    private void Close(bool done)
    {
        Shell.Sound(82);
        Frame.Restore(X, Y, W + 6, _h + 6);
        Shell.Modal(null);
        if (done)
            for (int i = 0; i < Count; i++)
                Choices[i] = CarFile(i);
        Closed(done);
    }
    private void Step(int row, bool variant, int dir)
    {
        var (make, model) = _seat[row];
        if (!variant)
        {
            int n = Data.Models.Count + 1;
            // Makes cycle through Models.Count + 1 slots, with the first slot being Random. With 3
            // models, make 2 and dir +1 gives (2 + 1 + 1 + 4) % 4 - 1 = -1, which is Random. Make
            // -1 with dir -1 gives 2.
            make = (make + 1 + dir + n) % n - 1;
            // A new make always starts at its first variant.
            model = 1;
        }
        else if (make >= 0)
        {
            int n = Data.Models[make].Variants.Count;
            // Variants wrap within 1 to n: with n 3, variant 1 and dir -1 give (0 - 1 + 3) % 3 + 1
            // = 3.
            model = (model - 1 + dir + n) % n + 1;
        }
        _seat[row] = (make, model);
        Shell.Sound(82);
        Draw();
    }
    private void ScrollBy(int by)
    {
        int was = _scroll;
        // The scroll position stays between 0 and Count - Visible; a sound and a repaint happen
        // only when it actually moves.
        _scroll = Math.Clamp(_scroll + by, 0, Math.Max(0, Count - Visible));
        if (_scroll != was) { Shell.Sound(82); Draw(); }
    }
    public override void Tick()
    {
        if (Shell.Keys.Contains(Key.Escape)) { Close(false); return; }
        if (Shell.Keys.Contains(Key.Enter) || Shell.Keys.Contains(Key.KpEnter)) { Close(true); return; }
        if (Shell.WheelRows != 0 && Shell.Wheel != 0) ScrollBy(Shell.WheelRows);
        var m = Shell.Mouse;
        // Encodes a hit as row * 4 + b, where b is 0 for make minus, 1 for make plus, 2 for
        // variant minus and 3 for variant plus; row 5 variant plus is 23. The result is -1 when
        // nothing is hit.
        int At()
        {
            for (int i = _scroll; i < _scroll + Shown; i++)
                for (int b = 0; b < 4; b++)
                {
                    bool v = b >= 2, plus = b % 2 == 1;
                    if (v && _seat[i].Item1 < 0) continue;
                    if ((plus ? PlusR(i, v) : MinusR(i, v)).HasPoint(m))
                        return i * 4 + b;
                }
            return -1;
        }
        // The id is read before Update, so any repeats due are applied to the button that was
        // already held.
        int held = _hold.Id;
        for (int n = _hold.Update(Shell.MouseHeld, At(), Shell.Delta); n > 0 && held >= 0; n--)
            Step(held / 4, held % 4 >= 2, held % 2 == 0 ? -1 : 1);
        if (!Shell.Clicked) return;
        int q = At();
        if (q >= 0)
        {
            // Starting the hold on the click lets later ticks repeat the step while the button
            // stays down.
            _hold.Begin(q);
            Step(q / 4, q % 4 >= 2, q % 2 == 0 ? -1 : 1);
        }
        else if (DoneR.HasPoint(m)) Close(true);
        else if (CancelR.HasPoint(m)) Close(false);
        else if (Count > Visible && UpR.HasPoint(m)) ScrollBy(-1);
        else if (Count > Visible && DownR.HasPoint(m)) ScrollBy(1);
    }
}
