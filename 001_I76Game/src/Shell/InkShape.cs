using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace I76.Game.Shell;

/// <summary>
/// One recorded drawing call, in the units the caller drew in — the vector
/// twin of what the pixel InkPen does to the frame.
/// </summary>
public abstract record InkShape(Color C);
public sealed record InkRect(Rect2 R, Color C) : InkShape(C);
public sealed record InkPoly(Vector2[] P, Color C) : InkShape(C);
public sealed record InkLine(Vector2[] P, float W, bool Closed, Color C) : InkShape(C);

/// <summary>
/// Paint primitives in 640x480 screen space, drawn either into an 8-bit
/// paletted pixel buffer or recorded as vector shapes.
/// </summary>
public sealed class InkPen
{
    private readonly Func<int, int, byte> _get;
    private readonly Action<int, int, byte> _put;
    private readonly byte[] _pal;
    private readonly List<InkShape>? _shapes;
    private InkPen(Func<int, int, byte> get, Action<int, int, byte> put, byte[] pal, List<InkShape>? shapes)
    {
        _get = get; _put = put; _pal = pal; _shapes = shapes;
    }

    public static InkPen Pixels(byte[] px, byte[] pal) =>
        new((x, y) => px[y * 640 + x], (x, y, v) => px[y * 640 + x] = v, pal, null);
    public static InkPen Into(ShellFrame f) =>
        new((x, y) => f.Pixels[y * 640 + x], (x, y, v) => f.Fill(x, y, 1, 1, v),
            f.Palette, null);

    /// <summary>Record instead of rasterising: the drawing routines append
    /// one InkShape per call, carrying the paint's flat colour.</summary>
    public static InkPen Vectors(List<InkShape> shapes) => new(null!, null!, null!, shapes);
    public bool IsVector => _shapes != null;

    /// <summary>FillRect: each cell gets its dithered tone, clipped to the screen.</summary>
    public void Rect(int x, int y, int w, int h, Paint p)
    {
        if (w <= 0 || h <= 0) return;
        // Vector mode records the unclipped rectangle with one flat colour; dithering and screen
        // clipping only happen on the pixel path.
        if (_shapes != null) { _shapes.Add(new InkRect(new Rect2(x, y, w, h), FormInk.Of(p))); return; }
        // Clipping to 640x480 keeps px[y * 640 + x] inside the buffer even for partly off-screen
        // shapes.
        for (var py = Math.Max(0, y); py < Math.Min(480, y + h); py++)
        for (var px = Math.Max(0, x); px < Math.Min(640, x + w); px++)
        {
            var c = FormInk.ToneAt(p, px, py);
            _put(px, py, FormInk.Nearest(_pal, c.R8, c.G8, c.B8));
        }
    }

    public void Box(int x0, int y0, int x1, int y1, int t = 1)
    {
        Rect(x0, y0, x1 - x0 + 1, t, Paint.Ink);
        Rect(x0, y1 - t + 1, x1 - x0 + 1, t, Paint.Ink);
        // Side bars start below the top bar and are shortened by 2t so corners aren't painted
        // twice; with a box shorter than 2t the height is zero or less and Rect skips it.
        Rect(x0, y0 + t, t, y1 - y0 + 1 - 2 * t, Paint.Ink);
        Rect(x1 - t + 1, y0 + t, t, y1 - y0 + 1 - 2 * t, Paint.Ink);
    }

    /// <summary>An orange face inside an ink border.</summary>
    public void Button(int x0, int y0, int x1, int y1, int t = 1)
    {
        // The face is drawn before the border so the border lands on top and stays crisp.
        Rect(x0 + t, y0 + t, x1 - x0 + 1 - 2 * t, y1 - y0 + 1 - 2 * t, Paint.Orange);
        Box(x0, y0, x1, y1, t);
    }

    /// <summary>The plate with a 1px dropshadow underneath.</summary>
    public void Strip(int x0, int y0, int x1, int y1)
    {
        Rect(x0, y0, x1 - x0 + 1, y1 - y0 + 1, Paint.Strip);
        // The shadow row sits just below y1, outside the plate rectangle.
        Rect(x0, y1 + 1, x1 - x0 + 1, 1, Paint.Shadow);
    }

    /// <summary>The one scanner both fills run through: sample the shape at
    /// 4x4 subsamples per pixel, paint the tone where nearly all hit and blend
    /// it over the pixel underneath at the measured coverage otherwise.</summary>
    private void Cover(Rect2I box, Func<float, float, bool> hit, Paint p)
    {
        for (var py = Math.Max(0, box.Position.Y); py < Math.Min(480, box.End.Y); py++)
        for (var px = Math.Max(0, box.Position.X); px < Math.Min(640, box.End.X); px++)
        {
            var n = 0;
            for (var i = 0; i < 4; i++) for (var j = 0; j < 4; j++)
                if (hit(px + (j + 0.5f) / 4f, py + (i + 0.5f) / 4f)) n++;
            // Pixels with no subsample hit are left untouched, so the shape never spreads past its
            // edge.
            if (n == 0) continue;
            var tone = FormInk.ToneAt(p, px, py);
            var cov = n / 16f;
            // Above 0.9 coverage, which means 15 or 16 of 16 hits, the pixel is treated as solid
            // and gets the pure tone.
            if (cov > 0.9f)
                _put(px, py, FormInk.Nearest(_pal, tone.R8, tone.G8, tone.B8));
            else
            {
                // the pixel underneath, blended at the measured coverage
                var k = _get(px, py) * 3;
                // Example: with cov 0.5 over a red channel of 100 and tone 200, the new red is 150
                // before snapping to the palette.
                _put(px, py, FormInk.Nearest(_pal, _pal[k] + (tone.R8 - _pal[k]) * cov,
                    _pal[k + 1] + (tone.G8 - _pal[k + 1]) * cov, _pal[k + 2] + (tone.B8 - _pal[k + 2]) * cov));
            }
        }
    }

    /// <summary>Filled polygon via the even-odd test.</summary>
    public void Poly(Vector2[] pts, Paint p)
    {
        if (_shapes != null) { _shapes.Add(new InkPoly(pts, FormInk.Of(p))); return; }
        Cover(Bounds(pts, 0), (x, y) => Inside(pts, x, y), p);
    }

    /// <summary>Anti-aliased segment test against a polyline or closed ring.</summary>
    public void Stroke(Vector2[] pts, float w, bool closed = false, Paint p = Paint.Ink)
    {
        if (_shapes != null) { _shapes.Add(new InkLine(pts, w, closed, FormInk.Of(p))); return; }
        var segs = closed ? pts.Length : pts.Length - 1;
        // The bounds grow by the full width w although a hit needs only w/2, leaving a margin
        // around the stroke.
        Cover(Bounds(pts, w), (x, y) =>
        {
            // Closed rings add the segment from the last point back to the first through the
            // modulo wrap.
            for (int i = 0, n = pts.Length; i < segs; i++)
                if (Dist(pts[i], pts[(i + 1) % n], x, y) <= w / 2) return true;
            return false;
        }, p);
    }

    private static Godot.Rect2I Bounds(Vector2[] pts, float grow)
    {
        float x0 = pts.Min(p => p.X) - grow, y0 = pts.Min(p => p.Y) - grow;
        float x1 = pts.Max(p => p.X) + grow, y1 = pts.Max(p => p.Y) + grow;
        int X0 = (int)Math.Floor(x0), Y0 = (int)Math.Floor(y0);
        // The +1 keeps the far edge pixel: points spanning 3.5 to 10.5 give a box from 3 to 11,
        // nine pixels wide.
        return new(X0, Y0, (int)Math.Ceiling(x1) - X0 + 1, (int)Math.Ceiling(y1) - Y0 + 1);
    }

    private static bool Inside(Vector2[] p, float x, float y)
    {
        bool inside = false;
        // Even-odd ray cast with j trailing i, so the last-to-first edge is included; the straddle
        // check guarantees the divisor below is never zero.
        for (int i = 0, j = p.Length - 1; i < p.Length; j = i++)
            if ((p[i].Y > y) != (p[j].Y > y) &&
                x < (p[j].X - p[i].X) * (y - p[i].Y) / (p[j].Y - p[i].Y) + p[i].X)
                inside = !inside;
        return inside;
    }

    private static float Dist(Vector2 a, Vector2 b, float x, float y)
    {
        var d = b - a;
        var q = new Vector2(x, y) - a;
        // t is clamped to the segment; a zero-length segment measures distance to its single
        // point.
        var t = d.LengthSquared() > 0 ? Math.Clamp(q.Dot(d) / d.LengthSquared(), 0, 1) : 0;
        return (q - d * t).Length();
    }

    /// <summary>Checkbox: a 1px ink outline.</summary>
    public void Check(int x, int y, int size)
    {
        Box(x, y, x + size - 1, y + size - 1, 1);
    }

    /// <summary>A 10px orange button with an ink bar across it.</summary>
    public void Minus(int x, int y)
    {
        Button(x, y, x + 9, y + 9, 1);
        Rect(x + 2, y + 4, 6, 2, Paint.Ink);
    }

    /// <summary>The minus button with an upright ink bar added.</summary>
    public void Plus(int x, int y)
    {
        Minus(x, y);
        // The upright bar crosses the minus bar at its centre; the overlap is painted twice with
        // the same ink.
        Rect(x + 4, y + 2, 2, 6, Paint.Ink);
    }

    /// <summary>Folder arrow: an orange box with an orange triangle poking out
    /// to the right, outlined in ink.</summary>
    public void Arrow(int x, int y)
    {
        Rect(x + 1, y + 1, 5, 12, Paint.Orange);
        var t = new[] { new Vector2(x + 3.5f, y + 2.5f), new Vector2(x + 10.5f, y + 7f), new Vector2(x + 3.5f, y + 11.5f) };
        // Vertices sit on half-pixel coordinates so the edges pass through pixel centres and blend
        // evenly.
        Poly(t, Paint.Orange);
        Rect(x, y, 7, 1, Paint.Ink);                                 // top edge
        Rect(x, y + 13, 7, 1, Paint.Ink);                            // bottom edge
        Rect(x, y, 1, 14, Paint.Ink);                                // left edge
        // The right edge is split, leaving a gap in rows 4 to 9 where the triangle pokes out.
        Rect(x + 6, y, 1, 4, Paint.Ink);                             // right edge, upper part
        Rect(x + 6, y + 10, 1, 4, Paint.Ink);                        // right edge, lower part
        Rect(x + 3, y + 2, 1, 10, Paint.Ink);                        // back of the triangle
        // anti-aliased triangle outline over the pasted edges
        Stroke(new[] { new Vector2(x + 3.5f, y + 2.5f), new Vector2(x + 10.5f, y + 7f), new Vector2(x + 3.5f, y + 11.5f) }, 1.15f, false, Paint.Ink);
    }

    /// <summary>An up or down orange triangle with a closed ink outline.</summary>
    public void Triangle(int x, int y, bool up)
    {
        var t = up
            ? new[] { new Vector2(x + 5.5f, y + 0.6f), new Vector2(x + 10.6f, y + 9.5f), new Vector2(x + 0.4f, y + 9.5f) }
            : new[] { new Vector2(x + 0.4f, y + 0.5f), new Vector2(x + 10.6f, y + 0.5f), new Vector2(x + 5.5f, y + 8.6f) };
        Poly(t, Paint.Orange);
        Stroke(t, 1.1f, true, Paint.Ink);
    }
}
