using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace I76.Game.Shell;

/// <summary>Vector overlay in shell co-ords. The menu's I/L (every outline,
/// FORM OF) is gone from the background; this redraws those shapes as
/// exact ink-RGB antialiased primitives instead — same place, same colour,
/// resolution-independent.</summary>
public partial class InkLayer : Control
{
    public List<InkShape> Shapes { get; set; } = new();
    float _s;
    Vector2 _off;

    /// <summary>When set and false, this overlay draws nothing (a page's splash).</summary>
    public Func<bool>? Shown { get; init; }

    /// <summary>If set, the hole the live producers fill in: lines and polygons
    /// that touch this shell rect are not drawn, and rects are drawn around it.
    /// Nothing is scaled, so nothing is ever distorted.</summary>
    public Func<Rect2I?>? Hole { get; init; }

    Vector2 T(Vector2 shell) => _off + shell * _s;

    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta)
    {
        // A null Shown means always visible; the redraw is queued every frame because the hole and
        // window size can change.
        Visible = Shown?.Invoke() ?? true;
        QueueRedraw();
    }

    public override void _Draw()
    {
        Vector2 win = GetViewportRect().Size;
        // Uniform letterbox fit of the 640x480 shell: a 1280x720 window gives scale 1.5 and offset
        // (160, 0), so shapes keep their aspect.
        _s = Mathf.Min(win.X / 640f, win.Y / 480f);
        _off = (win - new Vector2(640f, 480f) * _s) / 2f;
        Rect2? hole = Hole?.Invoke() is { } r ? new Rect2(r.Position, r.Size) : null;
        foreach (InkShape shape in Shapes)
            switch (shape)
            {
                case InkRect rr:
                    foreach (var piece in Cut(rr.R, hole))
                        DrawRect(new Rect2(T(piece.Position), piece.Size * _s), rr.C);
                    break;
                case InkPoly p:
                    // A polygon whose bounding box touches the hole is skipped whole, never
                    // clipped.
                    if (Hit(p.P, 0, hole)) break;
                    DrawColoredPolygon(p.P.Select(T).ToArray(), p.C);
                    break;
                case InkLine l:
                    if (!Hit(l.P, l.W, hole))
                    {
                        // A closed outline repeats its first point so the polyline draws the last
                        // edge.
                        Vector2[] pts = l.Closed ? [.. l.P, l.P[0]] : l.P;
                        // Width is held to at least one window pixel so thin outlines stay visible
                        // at small scales.
                        DrawPolyline(pts.Select(T).ToArray(), l.C,
                            MathF.Max(1f, l.W * _s), true);
                    }
                    break;
            }
    }

    static bool Hit(Vector2[] pts, float grow, Rect2? hole)
    {
        if (hole is not { } h) return false;
        // Starting from the first point as a zero-size rect makes the box exactly the points'
        // bounds; an empty array would throw here.
        var b = new Rect2(pts[0], Vector2.Zero);
        foreach (Vector2 p in pts) b = b.Expand(p);
        // The line's width grows the box so a stroke whose centreline misses the hole but whose
        // ink would cross it is also dropped.
        return b.Grow(grow).Intersects(h);
    }

    static IEnumerable<Rect2> Cut(Rect2 r, Rect2? hole)
    {
        // No hole or no overlap leaves the rect whole; otherwise up to four pieces surround the
        // intersection and none of them covers it.
        if (hole is not { } h || !r.Intersects(h)) { yield return r; yield break; }
        Rect2 i = r.Intersection(h);
        // Top and bottom bands span the full width, and the side pieces are limited to the
        // intersection's rows, so the corners are never drawn twice.
        if (i.Position.Y > r.Position.Y)
            yield return new Rect2(r.Position.X, r.Position.Y, r.Size.X, i.Position.Y - r.Position.Y);
        if (i.End.Y < r.End.Y)
            yield return new Rect2(r.Position.X, i.End.Y, r.Size.X, r.End.Y - i.End.Y);
        if (i.Position.X > r.Position.X)
            yield return new Rect2(r.Position.X, i.Position.Y, i.Position.X - r.Position.X, i.Size.Y);
        if (i.End.X < r.End.X)
            yield return new Rect2(i.End.X, i.Position.Y, r.End.X - i.End.X, i.Size.Y);
    }
}
