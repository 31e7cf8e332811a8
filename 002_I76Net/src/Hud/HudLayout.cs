namespace I76.Net.Hud;

/// <summary>
/// Pure layout arithmetic for the score screen and its chrome - no engine
/// types, so every screen's rectangles are testable at any size. The metrics
/// live here because both halves need the same numbers: the classic renderer
/// draws rows at exactly these offsets (so I76.EXE's screenshots line up under
/// cell edges), and R57's classic hit-testing reads them back. The rule is the
/// one the modern screen discovered live: a table can be as tall as it likes,
/// but it must never begin where the one above it ends - rows interleave into
/// columns, and a packed column swallows a whole screen of scores.
/// </summary>
public static class HudLayout
{
    /// <summary>Classic pitch in logical pixels: 0x13a0's player-row grid and
    /// 0x13b0's 18px font, both at the 480p reference height. Rows drawn at
    /// 20px pitch and 18px letters over 16px cells overlapped and ran into the
    /// spacer row below; the renderer uses these now.</summary>
    public const float ClassicLine = 20f;
    public const float ClassicFont = 18f;

    /// <summary>EXE→classic port: logical pixels at 480p are the EXE's 4:3
    /// frame (0x12c = 300, 230/250/430 the 0.036·h safe band) and 20px is the
    /// splatcon row's pitch (0x13a0).</summary>
    public static float ClassicScale(float h) => MathF.Max(0.5f, h / 480f);

    /// <summary>The splatcon console rect (EXE 0x12c/0x230): 50,150·s.</summary>
    public static HudRect ClassicConsole(float w, float h, int lines)
    {
        float s = ClassicScale(h);
        // The width is clipped both to the window's right edge and to 640 scaled pixels. At h=960
        // the scale is 2, so the rect starts at 100,300.
        return new(50*s, 150*s, MathF.Min(w - 50*s, 640*s), lines * ClassicLine * s);
    }

    /// <summary>The chat entry strip the console's last line is reserved
    /// for.</summary>
    public static HudRect ClassicEntry(float w, float h)
    {
        // The scale is floored at 0.5, so windows shorter than 240 pixels don't shrink any
        // further.
        float s = ClassicScale(h);
        return new(50*s, 360*s, MathF.Min(w - 50*s, 640*s), 26*s);
    }

    /// <summary>The board as the EXE laid it out: the console itself (50..690
    /// in x, 150 down). Header at 150, 0x13a0's player rows start
    /// at 0x1c2 = 450.</summary>
    public static HudRect ClassicBoard(float w, float h, int lines) => ClassicConsole(w, h, lines);

    /// <summary>Row <paramref name="i"/> of the board, pitch-spaced.</summary>
    public static HudRect ClassicRow(float w, float h, int i)
    {
        // A one-line board gives exactly one row's height, so row i sits at i row heights below
        // the console top.
        var b = ClassicBoard(w, h, 1);
        return new(b.X, b.Y + i * b.H, b.W, b.H);
    }

    /// <summary>The tab columns on the EXE's own grid: 00, 16, then
    /// 270/350/430/500/560 px. One source for both renderers.</summary>
    public static readonly float[] ClassicTabs = [0, 16, 270, 350, 430, 500, 560];

    /// <summary>The modern HUD's own scale: min(h/1080, w/1440), floored at
    /// 0.5. Its 1080p reference numbers - the sizes every instrument and
    /// bezel below is drawn at - all scale by this one factor.</summary>
    public static float ModernScale(float w, float h) => MathF.Max(0.5f, MathF.Min(h / 1080f, w / 1440f));

    /// <summary>A platform's safe area gated to the quadrant argument
    /// <see cref="Safe"/> sees - an implausible avoid area falls back to the
    /// default, and the rect lands in logical pixels at the viewport's origin
    /// (<paramref name="windowX"/>/<paramref name="windowY"/>), where
    /// <see cref="Safe"/> works. Factored out of the renderers so the one rule
    /// is testable: an area on the right half reads as the bezel, on the left
    /// half as the bezel's mirror - only the gate survives the split.</summary>
    public static HudRect? PlatformSafe(HudRect? area, float windowX, float windowY,
        float w, float h)
    {
        // An absent area, one with zero width, or one wider than the window by more than a pixel
        // is treated as no platform information.
        if (area is not { } a || a.W <= 0 || a.W > w + 1) return null;
        var r = new HudRect(a.X - windowX, a.Y - windowY, a.W, a.H);
        // The area must contain the central half of the viewport on both axes, otherwise it is
        // discarded as implausible.
        if (!(r.X < w * 0.25f && r.Y < h * 0.25f && r.Right > w * 0.75f && r.Bottom > h * 0.75f))
            return null;
        return r;
    }

    /// <summary>
    /// The rectangle HUD chrome must stay inside, shared by every builder. The
    /// long-standing 2.5% margin is exactly right for a desktop: nothing is cut
    /// off on a stock monitor whose extents equal its resolution. But a console
    /// overscans - the picture extends past the panel, a bezel overlaps its
    /// edge, and a TV then overscans that by several percent - so near-edge
    /// chrome was showing through the physical bezel. When
    /// <paramref name="platform"/> knows more than that margin allows for, its
    /// rect pushes the edge in further; it never pulls it out, and nothing is
    /// declared - or trusted - when the margin already covers it.
    /// </summary>
    public static HudRect Safe(float w, float h, HudRect? platform = null)
    {
        // The margin is 2.5% of the shorter side, so at 1920x1080 it is 27 pixels on every edge.
        float m = 0.025f * MathF.Min(w, h);
        float l = m, t = m, r = w - m, b = h - m;
        if (platform is { } p)
        {
            // A platform rect can only move edges inward, because each edge takes the tighter of
            // the margin and the platform value.
            l = MathF.Max(l, p.X);
            t = MathF.Max(t, p.Y);
            r = MathF.Min(r, p.Right);
            b = MathF.Min(b, p.Bottom);
        }
        // Degenerate metadata must still leave a non-negative rectangle.
        return new(l, t, MathF.Max(0f, r - l), MathF.Max(0f, b - t));
    }

    /// <summary>The instruments along the top edge, laid out on a 640x480
    /// nav-assembly at natural scale and centred horizontally - the driver
    /// paints each through its own quadrant map, and every builder agrees on
    /// where each one is. <paramref name="mirror"/> adds the rear-view housing.
    /// <paramref name="dash3d"/> is the EXE's own two-screen condition (its
    /// mission field +0x17a4, set by MISSION.txt's Dash3D key): the speed
    /// block widens to the left and the mirror moves down and right.</summary>
    public static HudRect[] TopInstruments(float w, float h, bool mirror, bool dash3d = false)
    {
        // This scales by height alone and has no floor, unlike ClassicScale, so the 640-wide
        // assembly is centred and may overhang a narrow window.
        float s = h / 480f;
        float ox = (w - 640f * s) / 2f;
        HudRect R(float x, float y, float rw, float rh) => new(ox + x * s, y * s, rw * s, rh * s);
        var r = new List<HudRect>
        {
            dash3d ? R(-31, 0, 205, 119) : R(0, 0, 174, 119),  // speed | ODO
            R(190, 0, 183, 127),                               // BRAKE bar column (mirrors the speed octagon)
            R(392, 0, 241, 123),                               // compass
        };
        if (mirror) r.Add(dash3d ? R(463, 138, 225, 72) : R(384, 125, 256, 64));
        var l = r;
        int i = 0;
        var o = new HudRect[l.Count];
        foreach (var e in l)
        {
            o[i] = e;
            i++;
        }

        return o;
    }

    /// <summary>One column's top, relative to its x-span: no element found
    /// under that x-span, or the lowest bottom edge of those found, pushed
    /// down past any that overlap - plus <paramref name="gap"/>, with
    /// <paramref name="safeTop"/> as the floor. The only rule under which a
    /// score table below the dash can neither be eaten by widescreen's wide
    /// end nor swallow a short screen.</summary>
    public static float ColumnTop(IEnumerable<HudRect> blocks, float x0, float x1, float safeTop, float gap)
    {
        float y = safeTop;
        foreach (var b in blocks)
            if (b.X < x1 && b.Right > x0)
                y = MathF.Max(y, b.Bottom + gap);
        return y;
    }

    /// <summary>A table that avoids everything along the top.</summary>
    public static float UnderAll(IEnumerable<HudRect> blocks, float safeTop, float gap)
        => ColumnTop(blocks, float.MinValue, float.MaxValue, safeTop, gap);

    /// <summary>How a player list splits into columns: as few as
    /// <paramref name="perColumn"/> rows each allow, at most
    /// <paramref name="maxColumns"/> of equal size.</summary>
    public static int[] Columns(int n, int perColumn, int maxColumns = 2)
    {
        // Rounded-up division gives the column count, clamped to 1..maxColumns, and a perColumn of
        // 0 or less is treated as 1.
        int cols = Math.Clamp((n + perColumn - 1) / Math.Max(1, perColumn), 1, maxColumns);
        var counts = new int[cols];
        // Leftover rows go to the first columns, so 7 rows in 2 columns split 4 and 3. With n=0
        // this gives a single empty column.
        for (int k = 0; k < cols; k++) counts[k] = n / cols + (k < n % cols ? 1 : 0);
        return counts;
    }
}
