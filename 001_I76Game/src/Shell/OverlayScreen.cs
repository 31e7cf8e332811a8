using Godot;
using I76.Formats.Input;
using I76.Formats.Shell;

namespace I76.Game.Shell;

/// <summary>
/// A screen that draws its items over a background record. Each item is a text or
/// glyph at a fixed position with an optional click action. An item's rectangle is
/// either given or measured from its text the first time it is drawn.
/// </summary>
public abstract class OverlayScreen : ShellScreen
{
    protected sealed class Item
    {
        public int X, Y;
        public int W = -1;     // -1 = measured from the text when first drawn
        public int H = -1;     // -1 = the font's height
        public ShellFont? Font;               // null = the screen's label font
        public Func<string> Text = () => "";
        public Action? Click;
        public bool Repeats;                  // a hold keeps firing
        public bool Hidden;
        /// <summary>Whether a clickable, shown item covers the point.</summary>
        public bool Hit(Vector2I m) =>
            Click != null && !Hidden && X <= m.X && m.X < X + W && Y <= m.Y && m.Y < Y + H;
    }

    protected readonly List<Item> Items = [];
    readonly HoldRepeat _hold = new();
    protected ShellFont Label = null!;
    protected ShellFont Small = null!;

    public override bool EscapeOpensOptions => false;

    protected Item Add(int x, int y, Func<string> text, Action? click = null,
        ShellFont? font = null, int w = -1, int h = -1)
    {
        var i = new Item { X = x, Y = y, Text = text, Click = click, Font = font, W = w, H = h };
        Items.Add(i);
        return i;
    }

    protected Item Add(int x, int y, string text, Action? click = null, ShellFont? font = null) =>
        Add(x, y, () => text, click, font);

    protected abstract int Record { get; }
    protected abstract void Build();

    public override void Enter()
    {
        Label = Shell.Db.Font(70);
        Small = Shell.Db.Font(71);
        Frame.LoadBackground(Shell.Db, Record);
        Build();
        Redraw();
    }

    /// <summary>Redraws what the screen's data says now. It goes back to the
    /// background, then draws each shown item again.</summary>
    protected virtual void Redraw()
    {
        Frame.RestoreAll();
        foreach (var item in Items.Where(i => !i.Hidden))
        {
            // An item not sized by its source takes its font's measured run now.
            var f = item.Font ?? Label;
            var text = item.Text();
            // The width is measured once and then kept. A '~' lead is trimmed before measuring,
            // and the width is at least 1 so the item can still be hit.
            if (item.W < 0) item.W = Math.Max(1, f.Measure(text.TrimStart('~')));
            if (item.H < 0) item.H = f.Height;
            Frame.Text(f, item.X, item.Y, text, ShellFrame.OverlayInk);
        }
        DrawExtra();
    }

    /// <summary>Draws the screen again, from its background up.</summary>
    public override void Repaint()
    {
        Frame.LoadBackground(Shell.Db, Record);
        Redraw();
    }

    protected virtual void DrawExtra() { }
    /// <summary>
    /// Items that haven't been drawn still have W at -1 and give no pad region.
    /// </summary>
    public override IReadOnlyList<PadRegion> PadRegions =>
        Items.Where(i => i.Click != null && i.W > 0 && !i.Hidden)
            .Select(i => PadRegion.Of(i.X, i.Y, i.W, i.H)).ToList();

    /// <summary>Handles Escape, the wheel, held repeats, and clicks on the items.</summary>
    public override void Tick()
    {
        if (Shell.Keys.Contains(Key.Escape)) { Escape(); return; }
        if (Shell.Wheel != 0 && Wheeled(Shell.WheelRows)) Redraw();
        // The id is read before Update, so the repeats fire the item that was being held.
        int was = _hold.Id;
        int rep = _hold.Update(Shell.MouseHeld,
            Items.FindIndex(i => i.Repeats && i.Hit(Shell.Mouse)), Shell.Delta);
        if (rep > 0)
        {
            // A hold can fire several times in one tick when Delta covers more than one period.
            for (int n = 0; n < rep; n++) Items[was].Click!();
            Redraw();
        }
        if (!Shell.Clicked) return;
        var m = Shell.Mouse;
        var item = Items.FirstOrDefault(i => i.Hit(m));
        if (item == null) { ClickElsewhere(m); return; }
        // The hold starts on the click, so the first press fires right away and repeats come
        // later.
        if (item.Repeats) _hold.Begin(Items.IndexOf(item));
        item.Click!();
        // If the click moved to another screen, this one isn't redrawn.
        if (Shell.Current == this) Redraw();
    }

    /// <summary>A click that found no item.</summary>
    protected virtual void ClickElsewhere(Vector2I m) { }

    /// <summary>A wheel turn at the pointer. Returns whether the screen needs a redraw.</summary>
    protected virtual bool Wheeled(int rows) => false;

    protected virtual void Escape() => Shell.Overlay(new OptionsScreen());

    protected string Check(bool on) => on ? "x" : "";
}
