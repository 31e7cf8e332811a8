using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace I76.Game.Shell;

/// <summary>
/// Every drawing call takes coordinates on the 640×480 design grid and maps them to pixels; a new
/// instance is built for each redraw, so PaperRects holds only the sheets of one paint.
/// </summary>
public sealed class GarageUi
{
    private readonly CanvasItem _canvas;
    public GarageUi(CanvasItem canvas, float scale, Vector2 origin)
    { _canvas = canvas; S = scale; Origin = origin; PaperRects = new(); }
    public float S { get; }
    public Vector2 Origin { get; }
    public List<Rect2> PaperRects { get; }

    /// <summary>
    /// Rounding to whole pixels keeps one-unit ink lines crisp; at scale 1.5 the point (3, 3) lands
    /// on (4.5, 4.5) plus origin and rounds, so neighbouring edges snap to the same pixel.
    /// </summary>
    private Vector2 P(float x, float y) => (Origin + new Vector2(x, y) * S).Round();
    /// <summary>
    /// Both corners are snapped before taking the size, so adjacent rectangles meet without gaps or
    /// overlaps; rounding the size separately would let them drift apart by a pixel.
    /// </summary>
    private Rect2 Px(Rect2 r)
    {
        var a = P(r.Position.X, r.Position.Y);
        var b = P(r.End.X, r.End.Y);
        return new Rect2(a, b - a);
    }
    /// <summary>
    /// A stroke is never thinner than one pixel, so at scale 0.5 a one-unit line stays visible
    /// instead of rounding to zero.
    /// </summary>
    private float Lw(float units) => Mathf.Max(1, Mathf.Round(units * S));

    public void Fill(Rect2 r, Color c) => _canvas.DrawRect(Px(r), c);
    public void Frame(Rect2 r, Color c, float units = 1)
    {
        var q = Px(r);
        float t = Lw(units);
        // The four edges are drawn inward from the snapped rectangle, so a frame never spills past
        // the area it outlines.
        _canvas.DrawRect(new Rect2(q.Position, new Vector2(q.Size.X, t)), c);
        _canvas.DrawRect(new Rect2(q.Position.X, q.End.Y - t, q.Size.X, t), c);
        _canvas.DrawRect(new Rect2(q.Position, new Vector2(t, q.Size.Y)), c);
        _canvas.DrawRect(new Rect2(q.End.X - t, q.Position.Y, t, q.Size.Y), c);
    }
    public void HLine(float x0, float x1, float y, Color c, float units = 1)
        => Fill(new Rect2(x0, y, x1 - x0, 0), c, units);
    public void VLine(float x, float y0, float y1, Color c, float units = 1)
    {
        var a = P(x, y0);
        var b = P(x, y1);
        _canvas.DrawRect(new Rect2(a.X, a.Y, Lw(units), b.Y - a.Y), c);
    }
    /// <summary>
    /// Takes its thickness from thickUnits rather than the rectangle height, so horizontal lines
    /// keep a pixel weight that does not depend on the design height.
    /// </summary>
    private void Fill(Rect2 r, Color c, float thickUnits)
    {
        var a = P(r.Position.X, r.Position.Y);
        var b = P(r.End.X, r.End.Y);
        _canvas.DrawRect(new Rect2(a.X, a.Y, b.X - a.X, Lw(thickUnits)), c);
    }
    /// <summary>
    /// Font pixel size is clamped to 6, so text stays legible on very small windows; at scale 0.25
    /// a size-12 style still draws at 6 px.
    /// </summary>
    private static int PxSize(GText s, float scale) => Mathf.Max(6, Mathf.RoundToInt(s.Size * scale));
    /// <summary>Pixel width of <paramref name="text"/> at the design size, for truncation and centring.</summary>
    public static float Measure(GText s, string text)
    {
        var f = GarageFonts.Of(s.Face);
        if (f == null || text.Length == 0)
            return 0;
        // Fonts are measured once at 256 px and scaled linearly, which gives a width in design
        // units regardless of the current window scale. A missing font or empty string measures 0.
        return f.GetStringSize(text, HorizontalAlignment.Left, -1, 256).X * s.Size / 256f;
    }

    /// <summary>Shortens text that is wider than <paramref name="width"/> and adds a trailing ellipsis.</summary>
    public static string Fit(GText s, string text, float width)
    {
        if (Measure(s, text) <= width) return text;
        while (text.Length > 1 && Measure(s, text + "..") > width) text = text[..^1];
        return text + "..";
    }
    /// <summary>Breaks at spaces so no line is wider than <paramref name="width"/>.</summary>
    public static List<string> Wrap(GText s, string text, float width)
    {
        var lines = new List<string>();
        string cur = "";
        foreach (string w in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string t = cur.Length == 0 ? w : cur + " " + w;
            // A first word wider than width is kept alone on its own line rather than looping
            // forever or being dropped. Runs of spaces collapse, and empty or all-space text
            // yields no lines.
            if (Measure(s, t) <= width || cur.Length == 0)
                cur = t;
            else
            {
                lines.Add(cur);
                cur = w;
            }
        }
        if (cur.Length > 0)
            lines.Add(cur);
        return lines;
    }

    /// <summary><paramref name="x"/> is the left edge, <paramref name="baseline"/> in local units.</summary>
    public void Text(GText s, string text, float x, float baseline, Color? colour = null)
    {
        if (text.Length == 0)
            return;
        var f = GarageFonts.Of(s.Face);
        if (f == null)
            return;
        var at = P(x, baseline);
        f.DrawString(_canvas.GetCanvasItem(), at, text, HorizontalAlignment.Left, -1, PxSize(s, S), colour ?? GarageInk.Ink);
    }

    /// <summary>Rotated 90° counter-clockwise so the text runs bottom to top.</summary>
    public void TextUp(GText s, string text, Vector2 centre, Color? colour = null)
    {
        if (text.Length == 0)
            return;
        var f = GarageFonts.Of(s.Face);
        if (f == null)
            return;
        int px = PxSize(s, S);
        // Width is taken in design units and multiplied by S, because the rotated string is drawn
        // in pixel space around the transformed origin.
        float w = Measure(s, text) * S;
        _canvas.DrawSetTransform(P(centre.X, centre.Y), -Mathf.Pi / 2f);
        // Centred on the string's width; 0.358 of the pixel size shifts the baseline so the glyphs
        // sit about centred across the rotated axis.
        f.DrawString(_canvas.GetCanvasItem(), new Vector2(-w / 2f, 0.358f * px), text,
            HorizontalAlignment.Left, -1, px, colour ?? GarageInk.Ink);
        // The transform must be reset, or every later draw on this canvas would stay rotated about
        // the centre.
        _canvas.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    public void TextCentred(GText s, string text, Rect2 box, float baseline, Color? colour = null)
    {
        float w = Measure(s, text);
        Text(s, text, box.Position.X + (box.Size.X - w) / 2f, baseline, colour);
    }

    /// <summary>A page's writing surface: a drop shadow, the sheet itself (painted by the
    /// <see cref="GarageUiLayer"/>'s paper canvas) and an ink frame.</summary>
    public void Paper(Rect2 r, float shadow = 4)
    {
        // The shadow strips are offset by shadow units down and right, leaving the top-left corner
        // clear, so the sheet appears lifted.
        Fill(new Rect2(r.Position.X + shadow, r.End.Y, r.Size.X, shadow), GarageInk.Shadow);
        Fill(new Rect2(r.End.X, r.Position.Y + shadow, shadow, r.Size.Y), GarageInk.Shadow);
        // Only the rectangle is recorded here; the paper itself is filled by the layer behind this
        // canvas after painting finishes.
        PaperRects.Add(Px(r));
        Frame(r, GarageInk.Ink, 2);
    }

    /// <summary>The strip at the top of a card that carries its title.</summary>
    public void Bar(Rect2 r, string title)
    {
        Fill(r, GarageInk.Bar);
        Frame(r, GarageInk.Ink);
        TextCentred(GText.Heading, Fit(GText.Heading, title, r.Size.X - 8), r, r.Position.Y + r.Size.Y / 2f + 4.4f, GarageInk.Label);
    }

    /// <summary>A column of boxed rows: a black rule above and below each, ink down each side, and a
    /// lighter divider where a second column begins.</summary>
    public void Rules(Rect2 box, int rows, float rowH, float? columnX = null)
    {
        for (int i = 0; i <= rows; i++)
        {
            bool boundary = i == 0 || i == rows;
            // The rules sit one unit above each row boundary, so row i's content starts just under
            // its rule; only the first and last rules use full ink.
            HLine(box.Position.X, box.End.X, box.Position.Y + i * rowH - 1, boundary ? GarageInk.Ink : GarageInk.Rule);
        }
        VLine(box.Position.X, box.Position.Y - 1, box.Position.Y + rows * rowH, GarageInk.Ink);
        VLine(box.End.X - 1, box.Position.Y - 1, box.Position.Y + rows * rowH, GarageInk.Ink);
        if (columnX is float x)
            VLine(x, box.Position.Y - 1, box.Position.Y + rows * rowH, GarageInk.Rule);
    }

    public void Button(Rect2 r, string label, bool lit, GText? style = null)
    {
        var s = style ?? GText.ButtonBig;
        Fill(r, GarageInk.Orange);
        var inner = r.Grow(-1);
        Fill(new Rect2(inner.Position, new Vector2(inner.Size.X, 1.2f)), GarageInk.OrangeHi);
        Fill(new Rect2(inner.Position, new Vector2(1.2f, inner.Size.Y)), GarageInk.OrangeHi);
        Fill(new Rect2(inner.Position.X, inner.End.Y - 1.2f, inner.Size.X, 1.2f), GarageInk.OrangeLo);
        Fill(new Rect2(inner.End.X - 1.2f, inner.Position.Y, 1.2f, inner.Size.Y), GarageInk.OrangeLo);
        Frame(r, GarageInk.OrangeEdge);
        // A baseline at the vertical centre plus 0.36 of the text size places cap height roughly
        // centred in the button.
        float baseline = r.Position.Y + r.Size.Y / 2f + s.Size * 0.36f;
        TextCentred(s, label, r, baseline, GarageInk.Label);
        if (lit)
            Pencil(r.Position.X + 5, r.End.Y - 3.2f, r.Size.X - 10, false);
    }

    /// <summary>A small tab with an arrow pointing right, red when lit.</summary>
    public void RowTab(Rect2 r, bool lit = false)
    {
        Fill(r, new Color(GarageInk.Paper, 0.85f));
        Frame(r, GarageInk.Ink);
        float cy = r.Position.Y + r.Size.Y / 2f;
        float cx = r.Position.X + r.Size.X / 2f;
        Poly(new[] {
            new Vector2(cx - 3, cy - 4.5f), new Vector2(cx + 3.5f, cy), new Vector2(cx - 3, cy + 4.5f),
        }, lit ? GarageInk.Red : GarageInk.Ink, 1.1f, new Color(GarageInk.Paper, 0.9f));
    }

    public void Swatch(Rect2 r, Color c)
    {
        Fill(r, c);
        Frame(r, GarageInk.Ink);
    }

    /// <summary>An outlined triangle pointing up (<paramref name="up"/>) or down.</summary>
    public void Triangle(Rect2 r, bool up, bool lit)
    {
        float cx = r.Position.X + r.Size.X / 2f;
        float cy = r.Position.Y + r.Size.Y / 2f;
        float hw = 6.5f, hh = 5.5f;
        float s = up ? -1 : 1;
        Poly(new[] {
            new Vector2(cx - hw, cy - s * hh / 2), new Vector2(cx + hw, cy - s * hh / 2), new Vector2(cx, cy + s * hh / 2),
        }, lit ? GarageInk.Red : GarageInk.Ink, 1.1f);
    }

    /// <summary>A small box marked with a minus or, when <paramref name="plus"/>, a plus sign.</summary>
    public void StepBox(Rect2 r, bool plus, bool lit = false, bool form = false)
    {
        Fill(r, form ? GarageInk.Orange : new Color(GarageInk.Paper, 0.9f));
        Frame(r, lit ? GarageInk.Red : GarageInk.Ink);
        float cx = r.Position.X + r.Size.X / 2f;
        float cy = r.Position.Y + r.Size.Y / 2f;
        float len = form ? 2.6f : 3f;
        float th = form ? 1.8f : 1.2f;
        HLine(cx - len, cx + len, cy - th / 2, GarageInk.Ink, th);
        if (plus)
            VLine(cx - th / 2, cy - len, cy + len, GarageInk.Ink, th);
    }

    /// <summary>A thin track with a thumb, drawn only when the list holds more rows than are visible.</summary>
    public void ScrollBar(float x, float y, float height, int visible, int total, int scroll)
    {
        if (total <= visible)
            return;
        // The thumb is proportional to the visible fraction but never below 10 units, so it
        // remains grabbable on long lists.
        float thumb = Mathf.Max(10, height * visible / total);
        // The divisor is clamped to 1; at scroll equal to total minus visible the thumb bottom
        // meets the track bottom.
        float at = y + (height - thumb) * scroll / Mathf.Max(1, total - visible);
        Fill(new Rect2(x, y, 3, height), GarageInk.Rule);
        Fill(new Rect2(x, at, 3, thumb), GarageInk.Ink);
    }

    private void Poly(Vector2[] pts, Color line, float units, Color? fill = null)
    {
        var px = pts.Select(p => P(p.X, p.Y)).ToArray();
        if (fill is Color c)
            _canvas.DrawColoredPolygon(px, c);
        // The first point is appended so the outline is closed.
        var closed = px.Append(px[0]).ToArray();
        _canvas.DrawPolyline(closed, line, Lw(units), true);
    }
    /// <summary>A small integer hash mapped to [-1, 1], so the hand-drawn jitter is the same every frame.</summary>
    private static float Jit(int seed, int k)
    {
        // Integer overflow wraps here, which the hash relies on; the result depends only on seed
        // and k, so the marks do not flicker between redraws.
        int v = seed * 73856093 ^ k * 19349663;
        v = (v ^ v >>> 13) * 1540483477;
        v = (v ^ v >>> 15) & 0xFFFF;
        return v / 65535f * 2 - 1;
    }
    /// <summary>The red pencil that lights an item: two ragged passes and, when <paramref name="mark"/>
    /// is set, a small triangle before the line's left end.</summary>
    public void Pencil(float x, float y, float width, bool mark = true)
    {
        // The seed comes from the position, so each mark keeps its shape across frames but differs
        // from marks elsewhere.
        int seed = (int)(x * 13 + y * 7);
        for (int pass = 0; pass < 2; pass++)
        {
            var pts = new List<Vector2>();
            int segs = Mathf.Max(3, (int)(width / 14f));
            for (int k = 0; k <= segs; k++)
            {
                float t = (float)k / segs;
                // Different k offsets per pass give the second stroke its own wobble; it also sits
                // 0.5 units lower, is thinner and fainter.
                pts.Add(P(x + t * width + Jit(seed, k + pass * 31) * 0.6f,
                          y + 0.45f * t + Jit(seed + 5, k + pass * 17) * (0.35f + pass * 0.2f) + pass * 0.5f));
            }
            _canvas.DrawPolyline(pts.ToArray(), new Color(GarageInk.Red, pass == 0 ? 0.95f : 0.55f),
                Lw(pass == 0 ? 1.3f : 0.8f), true);
        }
        if (mark)
        {
            float mx = x - 6, my = y - 6.5f;
            _canvas.DrawColoredPolygon(new[] { P(mx, my - 3.2f), P(mx + 3.8f, my + 0.2f), P(mx - 0.2f, my + 3.4f) }, GarageInk.Red);
        }
    }

    /// <summary>A tick mark: a short stroke down and a longer one up, slightly jittered.</summary>
    public void Check(float x, float baseline)
    {
        int seed = (int)(x * 3 + baseline);
        _canvas.DrawPolyline(new[] {
            P(x, baseline - 5.2f + Jit(seed, 1) * 0.3f),
            P(x + 3.2f, baseline - 0.9f),
            P(x + 9.5f, baseline - 9.6f + Jit(seed, 2) * 0.4f),
        }, GarageInk.Ink, Lw(1.5f), true);
    }

    /// <summary>A highlighter band over <paramref name="r"/>, with its two long edges hand-broken.</summary>
    public void Highlighter(Rect2 r, Color? colour = null)
    {
        int seed = (int)(r.Position.X * 5 + r.Position.Y * 11);
        var top = new List<Vector2>();
        var bottom = new List<Vector2>();
        int segs = Mathf.Max(4, (int)(r.Size.X / 16f));
        for (int i = 0; i <= segs; i++)
        {
            float t = (float)i / segs;
            float x = r.Position.X + t * r.Size.X;
            // Only the first top point is pulled in by 1.5 units, so the band's start looks
            // slightly tapered.
            float inL = i == 0 || i == segs ? 1.5f : 0;
            top.Add(P(x + (i == 0 ? inL : -inL * 0), r.Position.Y + 1.5f + Jit(seed, i) * 0.7f));
            bottom.Add(P(x, r.End.Y - 1.5f + Jit(seed + 3, i) * 0.7f));
        }
        // The bottom edge is reversed so top and bottom together trace one outline without
        // crossing.
        bottom.Reverse();
        _canvas.DrawColoredPolygon(top.Concat(bottom).ToArray(), colour ?? GarageInk.Green);
    }
}
