/*
 * A scrolling list window that lets the player pick one row, or cancel. It is drawn either from
 * sprite art, or, when DrawnTitle is set, by hand with a bevelled panel, a title and a CANCEL
 * button. Enter copies in any native layout, clamps the scroll and cursor, and paints the window.
 * After that, each Tick reads the pad first and then the mouse and keys, and redraws only when the
 * scroll or the cursor changes. Close restores the area under the window, clears the modal,
 * reports the scroll and calls Picked with the chosen row, or with -1 when cancelled.
 */
using Godot;
using I76.Formats;
using I76.Formats.Input;
using I76.Formats.Shell;
using I76.Sim;
using I76.Sim.Missions;

namespace I76.Game.Shell;

public sealed class ListPopup : ShellScreen
{
    public required int Sprite { get; init; }
    public required int X { get; set; }
    public required int Y { get; set; }
    public required int TextX { get; set; }
    public required int TextY { get; set; }
    public required int Visible { get; set; }
    public required System.Collections.Generic.List<string> Items { get; init; }
    public required ShellFont Font { get; init; }
    /// <summary>
    /// Up, Down, List and Cancel are (X1, X2, Y1, Y2) boxes measured from the window's X, Y. In
    /// tests them with strict inequalities, so a point on a box's edge does not count as inside it.
    /// </summary>
    public required (int, int, int, int) Up { get; set; }
    public required (int, int, int, int) Down { get; set; }
    public required (int, int, int, int) List { get; set; }
    public required (int, int, int, int) Cancel { get; set; }
    public required Action<int> Picked { get; init; }
    /// <summary>Native art slot; when set, the window is drawn from it.</summary>
    public int? NativeSprite { get; init; }
    public PopupLayout? NativeLayout { get; init; }
    /// <summary>Rows already scrolled when the list opens.</summary>
    public int Scroll { get; init; }
    public Action<int>? Scrolled { get; init; }

    /// <summary>Native only, and only when a delete is wanted.</summary>
    public (int X1, int X2, int Y1, int Y2)? Done { get; set; }
    public (int X1, int X2, int Y1, int Y2)? DeleteBtn { get; set; }
    public Action<int>? DeleteRequested { get; init; }

    /// <summary>The DELETE button drawn beside Cancel when no native layout is given.</summary>
    public (int X1, int X2, int Y1, int Y2)? DrawnDelete { get; set; }
    /// <summary>
    /// _scroll is the index of the first row shown; _w and _h are the window size before its
    /// 6-pixel shadow.
    /// </summary>
    int _scroll, _w, _h;

    public int Cursor { get; init; }
    /// <summary>A picker: a click moves the cursor and Done takes the row under it; it opens
    /// scrolled to its newest (last) rows.</summary>
    public bool Select { get; init; }
    public bool PadPicks { get; init; }
    public override bool OwnsPad => true;
    public bool CursorShown { get; set; }
    int _cursor;
    /// <summary>
    /// Row is the vertical pitch in pixels between text rows. Both drawing and the row hit-test use
    /// it.
    /// </summary>
    const int Row = 17;
    Vector2I _lastMouse;

    public override bool EscapeOpensOptions => false;

    /// <summary>
    /// An index outside 0..Count-1, such as -1, leaves Current null, so no current-value line is
    /// drawn.
    /// </summary>
    public static ListPopup DrawnList(string title, List<string> items,
        int current, ShellFont font, Action<int> picked) => new()
    {
        Sprite = 0, X = 220, Y = 114, TextX = 16, TextY = 82, Visible = 8,
        Items = items, Font = font,
        Up = (14, 38, 60, 78), Down = (14, 38, 220, 238),
        List = (12, 188, 80, 216), Cancel = (117, 188, 225, 242),
        Picked = picked, DrawnTitle = title,
        Current = current >= 0 && current < items.Count ? items[current] : null,
    };

    public string? DrawnTitle { get; init; }
    public string? Current { get; init; }

    readonly PopupInk _ink = new();

    void DrawDrawn()
    {
        FormPaper.Panel(Frame, X, Y, _w, _h);
        var bevel = _ink.Begin(Shell);
        bevel.Box(X, Y, X + _w - 1, Y + _h - 1, 2);
        bevel.Box(X + 12, Y + 9, X + 187, Y + 217, 1);
        bevel.Strip(X + 13, Y + 10, X + 186, Y + 24);
        bevel.Rect(X + 12, Y + 26, 176, 1, Paint.Ink);
        bevel.Box(X + 17, Y + 36, X + 182, Y + 56, 1);
        bevel.Triangle(X + 22, Y + 63, true);
        // Eight separator lines, one Row apart, matching the Visible = 8 that DrawnList sets.
        for (int i = 0; i < 8; i++)
            bevel.Rect(X + 12, Y + 81 + Row * i, 176, 1, Paint.Ink);
        bevel.Triangle(X + 22, Y + 224, false);
        bevel.Button(X + 117, Y + 226, X + 187, Y + 241, 1);
        var big = Shell.Db.Font(71);
        FormLetters.At(Frame, big, X + 100 - FormLetters.Width(big, 10, DrawnTitle!) / 2,
            Y + 13, 10, DrawnTitle!);
        FormLetters.At(Frame, big, X + 152 - FormLetters.Width(big, 9, "CANCEL") / 2,
            Y + 230, 9, "CANCEL");
        if (Current is not null)
            Frame.Text(Font, X + 24, Y + 37 + (19 - Font.Height) / 2,
                AddressBookPopup.Fit(Font, Current, 150));
    }

    public override void Leave() => _ink.Drop();

    public override void Enter()
    {
        if (NativeLayout is { } lay)
        {
            (X, Y, TextX, TextY, Visible, Up, Down, List, Cancel) = (lay.X, lay.Y, lay.TextX, lay.TextY, lay.Visible, lay.Up, lay.Down, lay.List, lay.Cancel);
            if (DeleteRequested is not null)
                (Done, DeleteBtn) = (lay.Done, lay.Delete);
        }
        // The drawn window puts its DELETE just left of Cancel.
        else if (DeleteRequested is not null)
            DrawnDelete = (Cancel.Item1 - 49, Cancel.Item1 - 4, Cancel.Item3,
                Cancel.Item4);
        // The hand-drawn window uses no art. Its size is a fixed 200 by 252 instead of the 200 by
        // 236 fallback used when art is missing.
        var art = DrawnTitle is not null ? null : Art;
        _w = art?.Width ?? 200;
        _h = art?.Height ?? (DrawnTitle is not null ? 252 : 236);
        // For example, with 20 items, Visible 8 and Scroll 15, the scroll is clamped to 12 so that
        // the last page stays full.
        _scroll = Math.Clamp(Scroll, 0, Math.Max(0, Items.Count - Visible));
        _cursor = _scroll;
        if (Select || DrawnDelete is not null)
        {
            _cursor = Math.Clamp(Cursor, 0, Math.Max(0, Items.Count - 1));
            // This keeps the cursor on screen. With cursor 3, Visible 8 and a scroll of 12, the
            // scroll is clamped into 3 - 8 + 1 = -4 to 3, giving 3.
            _scroll = Math.Clamp(_scroll, _cursor - Visible + 1, _cursor);
            CursorShown = true;
        }
        // The picker always opens scrolled to its bottom, the newest entries.
        if (Select && Items.Count > Visible)
            _scroll = Items.Count - Visible;
        _pad.Settle();
        Draw();
    }

    Sprite? Art =>
        NativeSprite is { } n ? Shell.Db.BankNative(30)[n] : Shell.Db.Bank(36)[Sprite];

    void Draw()
    {
        if (DrawnTitle is not null) DrawDrawn();
        else
        {
            Frame.Blit(Art!, X, Y);
            // These two fills draw a 6-pixel drop shadow along the bottom and right edges, offset
            // by 6. Close restores this extra margin too.
            Frame.Fill(X + 6, Y + _h, _w, 6, 15);
            Frame.Fill(X + _w, Y + 6, 6, _h, 15);
        }
        for (int i = 0; i < Visible && _scroll + i < Items.Count; i++)
            Frame.Text(Font, X + TextX, Y + TextY + Row * i,
                Items[_scroll + i].StartsWith('*')
                    ? Items[_scroll + i][1..] : Items[_scroll + i]);
        if (DrawnDelete is { } d)
            DrawDeleteButton(d);
        // j is the cursor's row within the view. The marker is drawn only when that row is on
        // screen.
        if (CursorShown && _cursor - _scroll is int j && j >= 0 && j < Visible)
        {
            byte red = Frame.Nearest(Color.Color8(150, 36, 22));
            int yy = Y + TextY + Row * j;
            Frame.Fill(X + TextX - 1, yy + Font.Height, _w - TextX - 14, 1, red);
            // Columns of height 7, 5 and 3, each one pixel lower, form a small right-pointing
            // triangle left of the row.
            for (int t = 0; t < 3; t++)
                Frame.Fill(X + TextX - 7 + t, yy + 3 + t, 1, 7 - 2 * t, red);
        }
    }

    /// <summary>The DELETE button, painted from the Cancel button's own art:
    /// its ends are copied as they are and the middle stretched between them.</summary>
    void DrawDeleteButton((int X1, int X2, int Y1, int Y2) d)
    {
        var art = Art;
        if (art is null)
            return;
        int ox = X + d.X1, oy = Y + d.Y1, w = d.X2 - d.X1 + 1, h = d.Y2 - d.Y1 + 1;
        int srcW = Cancel.Item2 - Cancel.Item1 + 1, inset = 6;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Between the ends one column of the middle repeats.
                int sx = x < inset ? x : x >= w - inset ? srcW - (w - x) : inset;
                int ax = Math.Clamp(Cancel.Item1 + sx, 0, art.Width - 1);
                int ay = Math.Clamp(Cancel.Item3 + y, 0, art.Height - 1);
                if (art.Opaque[ay * art.Width + ax])
                    Frame.Fill(ox + x, oy + y, 1, 1, art.Pixels[ay * art.Width + ax]);
            }
        var font = Shell.Db.Font(71);
        Frame.Text(font, ox + (w - font.Measure("DELETE")) / 2,
            oy + (h - font.Height) / 2, "DELETE");
    }

    void AskDelete()
    {
        // This guard does nothing on an empty list or an out-of-range cursor, so DeleteRequested
        // only ever receives a valid row index.
        if (_cursor < 0 || _cursor >= Items.Count)
            return;
        Shell.Sound(82);
        DeleteRequested!(_cursor);
    }

    readonly PadRepeater _pad = new();
    void PadTick()
    {
        var raw = Controls.PadSource.Read();
        // Pad input counts only while Controls.Focused() is true; otherwise a default, empty pad
        // state is used.
        var pad = raw.Count > 0 && Controls.Focused() ? raw[0] : default;
        var step = _pad.Update(ref pad, Shell.Delta);
        int dir = step.Dir == NavDir.Up ? -1 : step.Dir == NavDir.Down ? 1 : 0;
        if (dir != 0)
        {
            // When the cursor is hidden, the first up or down press only reveals it where it is,
            // without moving it.
            if (CursorShown) _cursor = Math.Clamp(_cursor + dir, 0, Math.Max(0, Items.Count - 1));
            CursorShown = true;
            _scroll = Math.Clamp(_scroll, _cursor - Visible + 1, _cursor);
            Shell.Sound(82);
            Draw();
        }
        if (DrawnDelete is not null)
        {
            // TriC deletes once per press: _padDeleteHeld remembers the last state, so holding the
            // button does not repeat.
            bool del = raw.Count > 0 && Controls.Focused() && raw[0].Has(PadBits.TriC);
            bool pressed = del && !_padDeleteHeld;
            _padDeleteHeld = del;
            if (pressed)
            {
                AskDelete();
                return;
            }
        }
        // Select picks the cursor row only when the cursor is shown. The two close buttons cancel
        // with -1.
        if ((step.Buttons & PadBits.Select) != 0 && CursorShown && _cursor < Items.Count)
            Close(_cursor);
        else if ((step.Buttons & (PadBits.CloseRight | PadBits.CloseLeft)) != 0)
            Close(-1);
    }
    bool _padDeleteHeld;

    bool In((int X1, int X2, int Y1, int Y2) r, Vector2I p) =>
        r.X1 < p.X - X && p.X - X < r.X2 && r.Y1 < p.Y - Y && p.Y - Y < r.Y2;

    readonly HoldRepeat _hold = new();
    public override void Tick()
    {
        // The pad is read first. Mouse and keyboard handling below runs only while this popup is
        // still Shell.Current.
        PadTick();
        if (Shell.Current != this)
            return;
        if (Shell.Keys.Contains(Key.Escape))
        {
            Close(-1);
            return;
        }
        if (Shell.Wheel != 0)
        {
            // The mouse wheel moves the view by Shell.WheelRows, within 0 to Count - Visible, and
            // leaves the cursor where it is.
            _scroll = Math.Clamp(_scroll + Shell.WheelRows, 0, Math.Max(0, Items.Count - Visible));
            Draw();
        }
        var m = Shell.Mouse;
        if (DrawnDelete is not null)
        {
            // The cursor follows the pointer only when it moves, so a row
            // picked with the pad stays picked under a resting pointer. The
            // Delete key deletes.
            if (m != _lastMouse && In(List, m) && _scroll + (m.Y - Y - TextY) / Row is var h
                && h >= 0 && h < Items.Count && h != _cursor)
            {
                _cursor = h;
                Draw();
            }
            _lastMouse = m;
            if (Shell.Keys.Contains(Key.Delete))
            {
                AskDelete();
                return;
            }
        }
        // The current arrow id is read before Update, so any repeat ticks step the arrow that was
        // already being held.
        int arrow = _hold.Id;
        // Update takes the region now under the pointer (0 Up, 1 Down, -1 neither) and returns how
        // many repeat steps are due.
        for (int ticks = _hold.Update(Shell.MouseHeld, In(Up, m) ? 0 : In(Down, m) ? 1 : -1, Shell.Delta); ticks > 0; ticks--)
            ArrowStep(arrow);
        if (!Shell.Clicked)
            return;
        if (DrawnDelete is { } del && In(del, m))
        {
            AskDelete();
            return;
        }
        if (In(Up, m))
        {
            // A fresh click on an arrow starts a hold and scrolls one step at once.
            _hold.Begin(0); ArrowStep(0);
        }
        else if (In(Down, m))
        {
            _hold.Begin(1); ArrowStep(1);
        }
        else if (In(List, m))
        {
            // For example, with Y 114 and TextY 82, a click at y 236 gives (236 - 196) / 17 = 2,
            // so the clicked row is _scroll + 2.
            int i = _scroll + (m.Y - Y - TextY) / Row;
            if (i < 0 || i >= Items.Count)
                return;
            // In a picker, a click only moves the cursor; Done confirms the choice. Otherwise the
            // click picks the row straight away.
            if (Select)
            {
                _cursor = i;
                Shell.Sound(82);
                Draw();
            }
            else Close(i);
        }
        else if (Select && In(Done!.Value, m))
        {
            // A load with nothing in the list could only ever fail on
            // its empty filename.
            if (Items.Count > 0)
                Close(_cursor);
        }
        else if (Select && In(DeleteBtn!.Value, m))
        {
            AskDelete();
        }
        else if (In(Cancel, m))
            Close(-1);
    }

    void ArrowStep(int arrow)
    {
        // Arrow 0 scrolls up one row and any other value scrolls down one. At either end nothing
        // is redrawn and no sound plays.
        int next = Math.Clamp(_scroll + (arrow == 0 ? -1 : 1), 0, Math.Max(0, Items.Count - Visible));
        if (next == _scroll)
            return;
        _scroll = next;
        Shell.Sound(82);
        Draw();
    }

    void Close(int i)
    {
        // Order matters here: the window's pixels, including the shadow margin, are restored and
        // the modal is cleared before Scrolled and Picked run. Scrolled runs first, so a caller
        // can keep the scroll position before handling the choice.
        Shell.Sound(82);
        _ink.Drop();
        Frame.Restore(X, Y, _w + 6, _h + 6);
        Shell.Modal(null);
        Scrolled?.Invoke(_scroll);
        Picked(i);
    }
}
