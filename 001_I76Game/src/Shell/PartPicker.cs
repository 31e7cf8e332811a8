/*
 * Draws a sprite from bank 36 as a modal popup, lists parts on it and hands the clicked part to
 * Picked. When Up or Down arrows are set, the list shows a page of Visible rows and scrolls with
 * the wheel, with the arrows (held arrows repeat) and with pad navigation past the first or last
 * row. Without arrows, every item is drawn. Each way out runs Close, which restores the area under
 * the popup and its shadow and repaints the owner; Picked runs only after that.
 */
using Godot;
using I76.Formats.Input;
using I76.Sim.Trip;

namespace I76.Game.Shell;

/// <summary>A list popup over a shell sprite that picks one part.</summary>
public sealed partial class PartPicker : ShellScreen
{
    private int _scroll;
    private int _w, _h;
    private readonly HoldRepeat _hold = new();

    public required int Sprite { get; init; }
    public required int X { get; init; }
    public required int Y { get; init; }
    /// <summary>List window inside the sprite, relative to its top-left.</summary>
    public required (int L, int R, int T, int B) List { get; init; }
    public required (int L, int R, int T, int B) Cancel { get; init; }
    /// <summary>The Up / Down arrows, auto-repeating while held.
    /// They are drawn in the sprite already, so there is nothing to compose.</summary>
    public (int L, int R, int T, int B)? Up { get; init; }
    public (int L, int R, int T, int B)? Down { get; init; }
    public required List<PartNode> Items { get; init; }
    public int Visible { get; init; } = 11;
    /// <summary>A list with arrows scrolls a page of <see cref="Visible"/> rows; without them every row shows.</summary>
    private bool Scrolls => Up is not null || Down is not null;
    public Vector2I RowAt { get; init; } = new(17, 48);
    public required GarageScreen Owner { get; init; }
    public Action<PartNode> Picked { get; set; } = _ => { };
    public override bool EscapeOpensOptions => false;

    private int ArrowAt(Vector2I p)
    {
        if (Up is { } u && In(u, p)) return 0;
        if (Down is { } d && In(d, p)) return 1;
        return -1;
    }
    private void ArrowStep(int a)
    {
        if (a == 0)
        {
            if (_scroll > 0) { _scroll--; Draw(); }
        }
        else if (_scroll + Visible < Items.Count) { _scroll++; Draw(); }
    }

    public override void Enter()
    {
        var sp = Shell.Db.Bank(36)[Sprite];
        // A missing sprite falls back to a 172x136 size, so the shadow and the restore area still
        // have a size.
        _w = sp?.Width ?? 172; _h = sp?.Height ?? 136;
        Draw();
    }

    private void Draw()
    {
        // The shadow is 6 px wide, offset 6 px right and down from the sprite.
        Frame.Fill(X + 6, Y + _h, _w, 6, 15);
        Frame.Fill(X + _w, Y + 6, 6, _h, 15);
        Frame.BlitAt(Shell.Db.Bank(36)[Sprite], X, Y);
        // In scroll mode, rows start at RowAt and show at most Visible items from _scroll;
        // otherwise rows start inside List and show every item.
        int n = Scrolls ? Visible : Items.Count;
        for (var i = 0; i < n && _scroll + i < Items.Count; i++)
        {
            int x = Scrolls ? X + RowAt.X : X + List.L + 3;
            int y = Scrolls ? Y + RowAt.Y + i * 17 : Y + List.T + 1 + i * 17;
            Owner.Entry(Items[_scroll + i], x, y, true);
        }
    }

    private bool In((int L, int R, int T, int B) r, Vector2I p)
        => r.L < p.X - X && p.X - X < r.R && r.T < p.Y - Y && p.Y - Y < r.B;

    private bool ScrollBy(int by)
    {
        // The top scroll position is Count-Visible, or 0 when everything fits: 15 items with 11
        // visible give positions 0 to 4. Returns false when the clamp leaves the position
        // unchanged.
        var s = Math.Clamp(_scroll + by, 0, Math.Max(0, Items.Count - Visible));
        if (s == _scroll) return false;
        _scroll = s; Draw(); return true;
    }

    /// <summary>A local rect as a pad region (absolute = origin + local).</summary>
    private PadRegion Rel((int L, int R, int T, int B) r)
        => PadRegion.Of((X + r.L, X + r.R, Y + r.T, Y + r.B));
    public override IReadOnlyList<PadRegion> PadRegions
    {
        get
        {
            var r = new List<PadRegion>();
            int n = Scrolls ? Math.Min(Visible, Items.Count - _scroll) : Items.Count;
            for (var i = 0; i < n; i++)
            {
                // Copied so each row's lambda keeps its own index, not the loop variable.
                int ii = i;
                r.Add(PadRegion.Of(X + List.L + 1, Y + List.T + 17 * i, List.R - List.L - 2, 17,
                    Scrolls ? d =>
                        d == NavDir.Up && ii == 0 && ScrollBy(-1) ? true
                      : d == NavDir.Down && ii == n - 1 && ScrollBy(1) ? true
                      : false
                        : null));
            }
            r.Add(Rel(Cancel)); return r;
        }
    }

    public override void Tick()
    {
        if (Shell.Keys.Contains(Key.Escape)) { Close(); return; }

        //The wheel scrolls the list.
        if (Shell.Wheel != 0 && Scrolls)
        {
            _scroll = Math.Clamp(_scroll + Shell.WheelRows, 0, Math.Max(0, Items.Count - Visible));
            Draw();
        }

        //The arrows repeat while held.
        int was = _hold.Id;
        // Update returns how many repeat steps are due for the arrow held so far; each step reuses
        // the id read before the update.
        for (int s = _hold.Update(Shell.MouseHeld, ArrowAt(Shell.Mouse), Shell.Delta); s > 0; s--)
            ArrowStep(was);

        if (!Shell.Clicked) return;
        var at = Shell.Mouse;
        // A fresh click on an arrow starts the hold and scrolls once at once.
        if (ArrowAt(at) is var a && a >= 0)
        {
            _hold.Begin(a);
            ArrowStep(a);
            return;
        }
        if (In(Cancel, at)) { Close(); return; }
        if (!In(List, at)) return;
        // The hit row is measured from List.T and then offset by the scroll, so row 0 at _scroll 3
        // picks item 3.
        int i = (at.Y - Y - List.T) / 17 + _scroll;
        if (i < 0 || i >= Items.Count) return;
        Shell.Sound(Sfx.Select);
        // Closing before Picked runs means the callback's own drawing or modal is not cleared
        // afterwards by Close.
        Close();
        Picked(Items[i]);
    }

    private void Close()
    {
        // The extra 10 px covers the 6 px shadow on the right and bottom.
        Frame.Restore(X, Y, _w + 10, _h + 10);
        Shell.Modal(null);
        Owner.Repaint();
    }
}
