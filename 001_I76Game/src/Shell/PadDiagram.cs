/*
 * Draws a sketched gamepad diagram every frame from the shell's ControllerScreen state. It covers
 * the triggers, bumpers, body, sticks, d-pad, face buttons, Back/Start and guide, and marker
 * hatching fills each part whose polled pad input is active. Leader lines run to the binding rows,
 * and a red-pencil mark circles the current element. _Draw first sets the scale _s, the offset
 * _off and the toned colours, and every helper (T, R, Pen, Fine, Hatch, Loop) reads them, so the
 * helpers are only meaningful when called from _Draw after that setup. Faithful mode snaps strokes
 * to the pixel grid at 1 or 2 px without antialiasing and skips the background sheet; otherwise
 * strokes get a seeded width wobble for a hand-drawn look.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Formats.Input;

namespace I76.Game.Shell;

public partial class PadDiagram : Control
{
    public required ControllerScreen Screen { get; init; }

    public bool Faithful { get; init; }

    /// <summary>
    /// Faithful mode fixes the size at 640x480 after the full-rect preset; ignoring the mouse lets
    /// pointer events pass to controls underneath.
    /// </summary>
    public override void _Ready() { SetAnchorsPreset(LayoutPreset.FullRect); MouseFilter = MouseFilterEnum.Ignore; if (Faithful) Size = new Vector2(640f, 480f); }
    /// <summary>
    /// Pad state is read inside _Draw, so a redraw is queued every frame to keep the diagram live.
    /// </summary>
    public override void _Process(double delta) => QueueRedraw();

    private float _s;                 // display px per shell unit
    /// <summary>
    /// Top-left corner, in display pixels, of the letterboxed 640x480 shell area.
    /// </summary>
    private Vector2 _off;
    /// <summary>
    /// Maps shell units to display pixels; its inverse for Y is ScreenYToShell.
    /// </summary>
    private Vector2 T(Vector2 shell) => _off + shell * _s;
    /// <summary>
    /// Converts an element-relative point to shell units with ControllerScreen.P, then to display
    /// pixels.
    /// </summary>
    private Vector2 R(Vector2 rel) => T(ControllerScreen.P(rel));
    private bool AA => !Faithful;
    private Color _ink, _rule, _marker, _pencil, _fillBody, _shade;

    // ---- drawing --------------------------------------------------------

    private void Pen(IReadOnlyList<Vector2> pts, float w, Color c, int seed = 0, bool closed = false)
    {
        int n = pts.Count;
        if (Faithful)
        {
            // One polyline, every vertex rounded to the pixel grid; width 2 from 1.6 up, else 1.
            var pts2 = pts.Select(p => p.Round()).ToList();
            if (closed) pts2.Add(pts2[0]);
            DrawPolyline(pts2.ToArray(), c, w >= 1.6f ? 2f : 1f);
            return;
        }
        // An open stroke has n-1 segments; a closed one adds a last segment that wraps back to
        // pts[0] through the modulo.
        int segs = closed ? n : n - 1;
        for (int i = 0; i < segs; ++i)
        {
            Vector2 a = pts[i], b = pts[(i + 1) % n];
            // The product of sines lies in [-1, 1], so mod lies in [0.78, 1.2]; with w = 1.5 and
            // _s = 2, a segment is between 2.34 and 3.6 px wide. The seed shifts the pattern so
            // different shapes don't wobble in step.
            float mod = 0.78f + 0.42f * (0.5f + 0.5f * Mathf.Sin(i * 0.37f + seed * 1.7f) * Mathf.Sin(i * 0.11f + seed));
            float wpx = w * mod * _s;
            DrawLine(a, b, c, wpx, antialiased: true);
            // A disc of half the width at each segment end hides the gaps between separately drawn
            // segments.
            DrawCircle(b, wpx * 0.5f, c);
        }
    }

    /// <summary>
    /// w is in shell units and scales with _s; Faithful always draws a 1 px line between rounded
    /// endpoints.
    /// </summary>
    private void Fine(Vector2 a, Vector2 b, Color c, float w = 0.9f)
        => DrawLine(Faithful ? a.Round() : a, Faithful ? b.Round() : b, c, Faithful ? 1f : w * _s, AA);

    /// <summary>Hatch lines clipped to the polygon.</summary>
    private void Hatch(Vector2[] poly, float gap, Color c, float w = 0.8f, bool other = false,
                       float y0 = float.MinValue, float y1 = float.MaxValue)
    {
        // Lines run along a 45-degree diagonal d; nrm is perpendicular to it, and [lo, hi] is the
        // polygon's extent along nrm, so each offset picks one hatch line. The gap scales by _s
        // because poly is in display pixels.
        Vector2 d = other ? new Vector2(1, 1).Normalized() : new Vector2(1, -1).Normalized();
        Vector2 nrm = new(-d.Y, d.X);
        float lo = poly.Min(p => p.Dot(nrm)), hi = poly.Max(p => p.Dot(nrm));
        float step = gap * _s;
        // Starting half a step in keeps the first and last lines off the polygon's extreme
        // vertices.
        for (float off = lo + step * 0.5f; off < hi; off += step)
        {
            Vector2 org = nrm * off;
            List<float> ts = [];
            for (int i = 0; i < poly.Length; ++i)
            {
                Vector2 a = poly[i], b = poly[(i + 1) % poly.Length];
                float sa = a.Dot(nrm) - off, sb = b.Dot(nrm) - off;
                // A sign change means the edge crosses the line; treating zero as non-negative
                // stops a vertex on the line from being counted for both of its edges.
                if ((sa < 0) != (sb < 0))
                {
                    // sa / (sa - sb) is the fraction along a->b where the signed distance reaches
                    // zero; the signs differ, so the denominator is not zero.
                    Vector2 hit = a + (b - a) * (sa / (sa - sb));
                    ts.Add((hit - org).Dot(d));
                }
            }
            ts.Sort();
            // Sorted crossings pair up as inside spans (even-odd rule), which also splits lines
            // across concave notches.
            for (int i = 0; i + 1 < ts.Count; i += 2)
            {
                Vector2 p0 = org + d * ts[i], p1 = org + d * ts[i + 1];
                // y0 and y1 are shell-space Y limits. The endpoints are ordered by shell Y, spans
                // wholly outside are dropped, and the ends are interpolated onto the limits; the
                // trigger fill uses this to cover only the lower part of the shape.
                if (ScreenYToShell(p0) > ScreenYToShell(p1)) { (p0, p1) = (p1, p0); }
                if (ScreenYToShell(p1) < y0 || ScreenYToShell(p0) > y1) continue;
                if (ScreenYToShell(p0) < y0) p0 += (p1 - p0) * ((y0 - ScreenYToShell(p0)) / (ScreenYToShell(p1) - ScreenYToShell(p0)));
                if (ScreenYToShell(p1) > y1) p1 = p0 + (p1 - p0) * ((y1 - ScreenYToShell(p0)) / (ScreenYToShell(p1) - ScreenYToShell(p0)));
                Fine(p0, p1, c, w);
            }
        }
    }
    /// <summary>
    /// Converts a display-pixel Y back into shell units, undoing T.
    /// </summary>
    private float ScreenYToShell(Vector2 v) => (v.Y - _off.Y) / _s;

    /// <summary>
    /// Draws an open pencil loop around a centre c given in display pixels, with radii in shell
    /// units.
    /// </summary>
    private void Loop(Vector2 c, float rx, float ry, Color col, int seed)
    {
        List<Vector2> pts = [];
        float start = -2.2f + seed * 0.3f;
        for (int i = 0; i <= 40; ++i)
        {
            // The sweep runs 2*pi + 0.5 radians, so the end overlaps the start. The radius grows
            // 6% over the trace and wobbles about 5%, so the ends pass each other instead of
            // closing neatly.
            float t = i / 40f, a = start + t * (MathF.PI * 2f + 0.5f);
            float r = 1f + 0.05f * MathF.Sin(3f * a + seed) + 0.06f * t;
            pts.Add(c + new Vector2(MathF.Cos(a) * rx, MathF.Sin(a) * ry) * r * _s);
        }
        Pen(pts, 1.5f, col, seed, false);
    }

    public override void _Draw()
    {
        Vector2 size = GetViewportRect().Size;
        // Uniform fit of 640x480; e.g. a 1920x1080 viewport gives _s = min(3, 2.25) = 2.25 and
        // _off = (240, 0).
        _s = Mathf.Min(size.X / 640f, size.Y / 480f);
        _off = (size - new Vector2(640, 480) * _s) / 2f;
        _ink = Screen.InkColor;
        _rule = Screen.Tone(ControllerScreen.RuleColor);
        _marker = Faithful ? Screen.Tone(ControllerScreen.Marker) : new Color(ControllerScreen.Marker, 0.85f);
        _pencil = Screen.Tone(ControllerScreen.RedPencil);
        _fillBody = Screen.Tone(Color.Color8(246, 200, 112));
        _shade = Faithful ? _rule : new Color(_ink, 0.45f);

        if (!Faithful) Sheet();

        // With ShowPad off only the sheet is drawn. Otherwise the pad, leaders and selection are
        // drawn in that order, so the pencil marks sit on top.
        if (!Screen.ShowPad) return;
        PadRaw pad = Screen.ReadPad();
        DrawPad(pad);
        Leaders(pad);
        Selection();
    }

    private void Sheet()
    {
        // Frame rules drawn in 6-unit pieces, each with a seeded random shade.
        Random rng = new(16);
        foreach (Rect2I seg in ControllerScreen.FrameRules())
        {
            // A rule runs along its longer side and is cut into 6-unit pieces with a shorter last
            // piece; a length of 20 gives 6, 6, 6 and 2.
            bool across = seg.Size.X >= seg.Size.Y;
            int len = across ? seg.Size.X : seg.Size.Y;
            for (int x = 0; x < len; x += 6)
            {
                int w = Math.Min(6, len - x);
                Rect2 c = across ? new Rect2(seg.Position.X + x, seg.Position.Y, w, seg.Size.Y)
                                 : new Rect2(seg.Position.X, seg.Position.Y + x, seg.Size.X, w);
                DrawRect(new Rect2(T(c.Position), c.Size * _s), new Color(_rule, 0.8f + 0.2f * (float)rng.NextDouble()), true, -1, false);
            }
        }
        Font font = HdAssets.Arial(bold: true, aa: TextServer.FontAntialiasing.Gray, hinting: TextServer.Hinting.Light);
        // Without the font the title and slot labels are skipped, but the bars are still drawn.
        if (font is null) return;
        Caps(font, "CONTROLLER CONFIGURATION", new Vector2(320f, 33), 29f, 0.86f, ControllerScreen.TitleInk, 1.6f);
        for (int i = 0; i < ControllerScreen.Slots.Length; ++i)
        {
            Rect2I sl = ControllerScreen.Slots[i];
            var r = new Rect2(T(sl.Position), new Vector2(sl.Size.X, sl.Size.Y) * _s);
            DrawRect(r, ControllerScreen.BarEdge, true, -1, false);
            DrawRect(r.Grow(-2f * _s), ControllerScreen.BarColor, true, -1, false);
            int cy = sl.Position.Y + 15;
            int size = Math.Max(1, (int)MathF.Round(14.6f * _s));
            // The measure turns pixel width back into shell units and applies the same 0.94 squash
            // that Caps uses; the limit is the slot width less 8 units of margin.
            string text = ControllerScreen.Fit(ControllerScreen.SlotText[i], t => font.GetStringSize(t, fontSize: size).X / _s * 0.94f, sl.Size.X - 8);
            Caps(font, text, new Vector2(sl.Position.X + sl.Size.X / 2f, cy),
                 14.6f, 0.94f, ControllerScreen.TitleInk, 0.7f);
        }
    }

    /// <summary>Centred caps, horizontally squashed by <paramref name="narrow"/>, with an optional outline.</summary>
    private void Caps(Font f, string s, Vector2 at, float px, float narrow, Color c, float bold = 0f)
    {
        int sz = Math.Max(1, (int)Mathf.Round(px * _s));
        float w = f.GetStringSize(s, fontSize: sz).X * narrow;
        Vector2 o = T(at);
        // w already includes the squash, so shifting left by w/2 centres the narrowed text on at;
        // the X scale applies the squash to the glyphs.
        DrawSetTransform(new Vector2(o.X - w / 2f, o.Y), 0, new Vector2(narrow, 1));
        if (bold > 0)
            DrawStringOutline(f, Vector2.Zero, s, HorizontalAlignment.Left, -1, sz,
                Math.Max(1, (int)Mathf.Round(bold * _s)), c);
        DrawString(f, Vector2.Zero, s, HorizontalAlignment.Left, -1, sz, c);
        // Resetting the transform keeps later draws from being offset and squashed.
        DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }

    /// <summary>
    /// First throws when no element has the key, so every key used below must exist in Screen.Els.
    /// </summary>
    private ControllerScreen.El El(string key) => Screen.Els.First(e => e.Key == key);

    private void DrawPad(PadRaw pad)
    {
        Vector2[] body = ControllerScreen.Body.Select(R).ToArray();

        // Triggers and bumpers; a trigger's marker fill rises with its travel.
        foreach (string key in new[] { "LT", "RT", "LB", "RB" })
        {
            ControllerScreen.El trig = El(key);
            Vector2[] shape = trig.Poly.Select(R).ToArray();
            DrawColoredPolygon(shape, _fillBody);
            // Live is clamped to 0..1 to serve as a trigger's travel.
            float depth = Math.Clamp(trig.Live(pad), 0f, 1f);
            if (key is "LT" or "RT")
            {
                Hatch(shape, 3.2f, _shade, 0.6f, other: key == "RT");
                if (depth > 0.05f)
                {
                    float top = trig.Poly.Min(p => ControllerScreen.P(p).Y), bottom = trig.Poly.Max(p => ControllerScreen.P(p).Y);
                    // Marker hatching rises from the bottom by the travel; with top 10, bottom 30
                    // and depth 0.5, y0 = 20 fills the lower half, on the diagonal opposite the
                    // shade hatch.
                    Hatch(shape, 1.6f, _marker, 1.4f, other: key == "LT", y0: bottom - (bottom - top) * depth, y1: bottom);
                }
            }
            else if (depth > 0.5f)
                Hatch(shape, 1.6f, _marker, 1.4f);
            Pen(shape, 1.3f, _ink, key.Length, true);
        }

        if (!Faithful) DrawColoredPolygon(body, new Color(_fillBody, 0.8f));
        // Shade bands in shell Y below the body's centre, with cross-hatching only in the lower
        // part of the band.
        Hatch(body, 3.4f, _shade, 0.6f, other: false, y0: ControllerScreen.C.Y + 40, y1: ControllerScreen.C.Y + 80);
        Hatch(body, 3.4f, _shade, 0.6f, other: true,  y0: ControllerScreen.C.Y + 58, y1: ControllerScreen.C.Y + 80);
        Pen(body, 1.9f, _ink, 3, true);

        Vector2[] hull = ControllerScreen.Spline([
            new Vector2(-100, 28), new Vector2(-62, 43), new Vector2(0, 40),
            new Vector2(62, 43), new Vector2(100, 28)], 6, false);
        Vector2[] omega = hull.Select(R).ToArray();
        Pen(omega, 0.8f, _shade, 5, false);

        // The two sticks: cover, cap with its grip ribs, and a deflection line.
        foreach ((Vector2 c, float px, float py, bool press) in new[]
        {
            (ControllerScreen.LeftStick, pad.LeftX, pad.LeftY, pad.Has(PadButtons.LeftStick)),
            (ControllerScreen.RightStick, pad.RightX, pad.RightY, pad.Has(PadButtons.RightStick)),
        })
        {
            Vector2[] cover = ControllerScreen.Circle(c, 21f, 36).Select(R).ToArray();
            DrawColoredPolygon(cover, Screen.Tone(Color.Color8(232, 176, 84)));
            Hatch(ControllerScreen.Circle(c + new Vector2(2, 2), 19f, 28).Select(R).ToArray(),
                2.2f, _shade, 0.6f, other: true);
            Pen(cover, 1.4f, _ink, 7, true);
            // The cap shifts 5 units at full deflection; the 21-unit cover contains the 15-unit
            // cap as long as the shift stays within 6 units.
            Vector2 wedge = c + new Vector2(px, py) * 5f;
            Vector2[] cap = ControllerScreen.Circle(wedge, 15f, 28).Select(R).ToArray();
            DrawColoredPolygon(cap, _fillBody);
            if (press) Hatch(cap, 1.6f, _marker, 1.4f);
            Pen(cap, 1.6f, _ink, 9, true);
            // Sixteen short ticks between radii 12.4 and 13.8 form the cap's grip ribs.
            for (int i = 0; i < 16; ++i)
            {
                Vector2 dir = Vector2.FromAngle(i * (MathF.PI * 2f / 16f));
                Fine(R(wedge + dir * 12.4f), R(wedge + dir * 13.8f), _ink, 0.6f);
            }
            // The 24-unit deflection line appears only past 0.25 on either axis, which keeps stick
            // rest noise from drawing it.
            if (Math.Abs(px) > 0.25f || Math.Abs(py) > 0.25f)
                Pen([R(c), R(c + new Vector2(px, py) * 24f)], 2.4f, _marker, 1);
            DrawCircle(R(wedge), 1.6f * _s, _ink);
        }

        Vector2 dp = ControllerScreen.DPad;
        // d0 is an arm's half-length and d1 its half-width; the plinth lists the cross outline's
        // 12 corners in order.
        float d1 = 4.8f, d0 = 14.5f;
        Vector2[] plinth =
        {
            dp + new Vector2(-d1, -d0), dp + new Vector2(d1, -d0), dp + new Vector2(d1, -d1),
            dp + new Vector2(d0, -d1), dp + new Vector2(d0, d1), dp + new Vector2(d1, d1),
            dp + new Vector2(d1, d0), dp + new Vector2(-d1, d0), dp + new Vector2(-d1, d1),
            dp + new Vector2(-d0, d1), dp + new Vector2(-d0, -d1), dp + new Vector2(-d1, -d1),
        };
        Vector2[] pl = plinth.Select(v => R(v)).ToArray();
        DrawColoredPolygon(pl, _fillBody);
        // Only the plinth's lower part is shaded, from 2 units below the centre to the end of the
        // lower arm.
        Hatch(pl, 2.6f, _shade, 0.5f, other: true, y0: ControllerScreen.P(dp).Y + 2, y1: ControllerScreen.P(dp).Y + d0);

        foreach (string nm in new[] { "DUp", "DLeft", "DRight", "DDown" })
        {
            if (El(nm).Live(pad) > 0.5f)
                Hatch(El(nm).Poly.Select(R).ToArray(), 1.6f, _marker, 1.4f);
        }
        Pen(pl, 1.4f, _ink, 11, true);
        foreach (Vector2 arrow in new[] { Vector2.Up, Vector2.Down, Vector2.Left, Vector2.Right })
        {
            // Each arrowhead tip sits 3 units inside the arm end; its base is 3 units back, with a
            // half-width of 2.2 along the perpendicular abb.
            Vector2 tip = dp + arrow * (d0 - 3);
            Vector2 abb = new Vector2(-arrow.Y, arrow.X) * 2.2f;
            DrawColoredPolygon(new[] { R(tip), R(tip - arrow * 3 + abb), R(tip - arrow * 3 - abb) }, _ink);
        }

        // The four face buttons.
        foreach ((string name, Vector2 cen) in ControllerScreen.Face)
        {
            Vector2[] face = ControllerScreen.Circle(cen, 7.5f, 24).Select(R).ToArray();
            if (!Faithful) DrawColoredPolygon(face, _fillBody);
            if (El(name).Live(pad) > 0.5f) Hatch(face, 1.6f, _marker, 1.4f);
            // The seed is the character code of the button name's first letter.
            Pen(face, 1.2f, _ink, name[0], true);
            // The arc from 0.2 to 1.9 rad lies just outside the button's lower right (Y points
            // down) and serves as a shadow.
            DrawArc(R(cen), 8.1f * _s, 0.2f, 1.9f, 10, _ink, Faithful ? 1f : 1.5f * _s, AA);
        }

        // Back / Start, each with its triangle.
        foreach (string n in new[] { "Back", "Start" })
        {
            ControllerScreen.El el = El(n);
            var poly = el.Poly.Select(R).ToArray();
            if (el.Live(pad) > 0.5f) Hatch(poly, 1.4f, _marker, 1.3f);
            Pen(poly, 1.1f, _ink, n.Length, true);
            Vector2 at = el.Centre;
            // side mirrors the triangle, so Back points left and Start points right.
            float side = n == "Back" ? -1 : 1;
            DrawColoredPolygon([R(at + new Vector2(2 * side, 0)), R(at + new Vector2(-1.5f * side, -1.8f)), R(at + new Vector2(-1.5f * side, 1.8f))], _ink);
        }

        // The guide button.
        Pen(ControllerScreen.Circle(ControllerScreen.GuideAt, 6.5f, 24).Select(R).ToArray(), 1.1f, _ink, 13, true);
        Pen(ControllerScreen.Circle(ControllerScreen.GuideAt, 3.2f, 14).Select(R).ToArray(), 0.7f, _shade, 14, true);
    }

    private void Leaders(PadRaw pad)
    {
        // Straight leaders with a dot at the row end; a row is underlined while its input is active.
        foreach (ControllerScreen.El e in Screen.Els.Where(e => e.HasRow))
        {
            Vector2 from = T(e.Start), to = T(e.Anchor);
            Fine(from, to, _ink, 0.9f);
            DrawCircle(Faithful ? to.Round() : to, (Faithful ? 1.2f : 1.7f) * _s, _ink);
            // Axes light from 0.3 and buttons from 0.5. An LSX/RSX row also lights when the
            // matching Y axis has no row of its own but has lines, so one row stands for both
            // axes; Key[..2] yields "LS" or "RS".
            bool lit = e.Live(pad) > (e.Axis ? 0.3f : 0.5f)
                       || (e.Key is "LSX" or "RSX" && El(e.Key[..2] + "Y") is { HasRow: false, Lines.Length: > 0 } v
                           && v.Live(pad) > 0.3f);
            if (lit)
            {
                var r = e.Row;
                // The underline sits under the row's last text line, at 17 units per line;
                // Faithful draws a solid 2 px bar, otherwise a translucent 8-unit marker stroke.
                float y = ControllerScreen.RowY(e.Slot) + e.Lines.Length * 17 - (Faithful ? 3f : 6.5f);
                Vector2 left = T(new Vector2(r.Position.X + 3, y)), right = T(new Vector2(r.End.X - 3, y));
                if (Faithful) DrawRect(new Rect2(left.Round(), new Vector2(right.X - left.X, 2f)), _marker, true, -1, false);
                else DrawLine(left, right, new Color(ControllerScreen.Marker, 0.45f), 8f * _s);
            }
        }
    }

    private void Selection()
    {
        ControllerScreen.El el = Screen.Current;
        // Mirrors the rule in Leaders: a stick Y axis without its own row underlines its X
        // partner's row instead.
        ControllerScreen.El el2 = !el.HasRow && el.Key is "LSY" or "RSY" && el.Lines.Length != 0
            ? El(el.Key[..2] + "X") : el;

        var poly = el.Poly.Select(ControllerScreen.P).ToArray();
        // The element's bounding box in shell units gives the centre and half-extents used for the
        // pencil mark.
        Vector2 lo = poly.Aggregate((a, b) => a.Min(b)), hi = poly.Aggregate((a, b) => a.Max(b));
        Vector2 mid = (lo + hi) / 2f, ext = (hi - lo) / 2f;
        bool wheel = el.Key is "LSX" or "RSX" or "LSY" or "RSY";
        // Stick axes get two arcs around the stick; everything else gets a loop.
        if (wheel)
        {
            const float rr = 25f;               // outside the 21-unit cover on all sides
            // Each arc has 9 points spanning 1.2 rad around ang; a Y axis gets arcs above and
            // below the stick, an X axis gets arcs left and right.
            foreach (float ang in el.Key.EndsWith('Y')
                ? new[] { -MathF.PI / 2, MathF.PI / 2 } : new[] { 0f, MathF.PI })
                Pen(Enumerable.Range(0, 9).Select(k => T(mid + Vector2.FromAngle(ang - 0.6f + k * 0.15f) * rr)).ToArray(), 1.7f, _pencil, 2);
        }
        else
        {
            // The loop sits 5 units outside the box horizontally and 4 vertically; the seed is the
            // key length plus the code of its first character.
            Loop(T(mid), ext.X + 5, ext.Y + 4, _pencil, el.Key.Length + el.Key[0]);
        }

        // Underline the selected binding row.
        if (!el2.HasRow) return;
        var r = el2.Row;
        float y = ControllerScreen.RowY(el2.Slot) + el2.Lines.Length * 17 - 2.5f;
        float x0 = r.Position.X + 2, x1 = r.End.X - 4;
        // Thirteen points across the row, with a 0.6-unit sine wobble and a 0.8-unit rise by the
        // end, give a pencil-stroke underline.
        Pen(Enumerable.Range(0, 13).Select(k => { float t = k / 12f; return T(new Vector2(x0 + (x1 - x0) * t, y + 0.6f * MathF.Sin(t * 7f + 1f) - t * 0.8f)); }).ToArray(), 1.5f, _pencil, 4);
    }
}
