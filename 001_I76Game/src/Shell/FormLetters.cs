using Godot;
using I76.Formats.Shell;
using System;
using System.Collections.Generic;
using System.Linq;

namespace I76.Game.Shell;

/// <summary>Ink-RGB type for the form chrome: the
/// glyph's coverage tints the grey it would have been anyway — edges ease
/// smoothly, the ink stays pure, nothing is overdrawn. Without the face,
/// the 2px Ink fallback (bitmap aliasing).</summary>
public static class FormLetters
{
    /// <summary>The pixel size whose cap height is closest to a given cap —
    /// sizes match by cap, not by nominal px.</summary>
    static readonly Dictionary<int, int> CapPx = new();
    static int PxFor(int cap)
    {
        if (CapPx.TryGetValue(cap, out int p)) return p;
        int best = cap, bd = int.MaxValue;
        // Matching uses "HEN" cap height across sizes 6 to 48 and caches per cap; if none renders,
        // the cap itself is used as the px.
        for (int px = 6; px <= 48; px++)
            if (ShellGlyphs.LabelPixels("HEN", px) is (_, _, var hh)
                && Math.Abs(hh - cap) < bd) { bd = Math.Abs(hh - cap); best = px; }
        return CapPx[cap] = best;
    }

    /// <summary>One line centred in a box, sized by cap height and whole
    /// advance — continuous scale steps until it fits.</summary>
    public static void Fit(ShellFrame f, ShellFont fallback, Rect2I box, string text)
    {
        byte hot = f.Nearest(FormInk.Ink);
        if (f.HdFonts != null)
        {
            if (f.Label(box, text, hot, px: 0)) return;
        }
        else if (Raster(text, box.Size.Y, box.Size.X) is (var rs, var rw, var rh))
        {
            Blend(f, (rs, rw, rh), box.Position.X + (box.Size.X - rw) / 2,
                box.Position.Y + (box.Size.Y - rh) / 2, FormInk.Ink);
            return;
        }
        // The pixel face, centred, plus 1 for that face's baseline.
        Fallback(f, fallback, box.Position.X + (box.Size.X - fallback.Measure(text)) / 2,
            box.Position.Y + (box.Size.Y - fallback.Height) / 2 + 1, text);
    }

    /// <summary>One line with a left edge and a given cap height, ink-RGB:
    /// the pressed glyph scaled by cap. Returns the bearing-free advance end.</summary>
    public static int At(ShellFrame f, ShellFont fallback, int x, int capTop, int cap, string text)
    {
        // If even "H" at size 6 cannot render, the pixel face is drawn, raised 2 to sit near
        // capTop.
        if (ShellGlyphs.LabelPixels("H", 6) is not { })
        {
            Fallback(f, fallback, x, capTop - 2, text);
            return x + fallback.Measure(text);
        }
        int px = PxFor(cap);
        if (ShellGlyphs.LabelPixels(text, px) is not (var rs, var rw, var rh)) return x;
        int top = capTop;
        var box = new Rect2I(x, top, rw, rh);
        if (f.HdFonts != null)
            f.Label(box, text, f.Nearest(FormInk.Ink), px: 0);
        else
            Blend(f, (rs, rw, rh), x, top, FormInk.Ink);
        return x + rw;
    }
    public static int Width(ShellFont fallback, int cap, string text) =>
        ShellGlyphs.LabelPixels(text, PxFor(cap)) is (_, var rw, _) ? rw : fallback.Measure(text);

    /// <summary>Anti-aliased resample of the pressed glyph's pixels to the
    /// target width, choosing the pixel size whose cap-height bbox is closest.</summary>
    static (byte[] s, int w, int h)? Raster(string text, int h, int w)
    {
        (byte[] s, int w, int h)? best = null;
        int bd = int.MaxValue;
        for (int px = 6; px <= 48; px++)                           // nominal px → cap-height bbox
        {
            // Any size that fails to render abandons the raster entirely, and Fit falls back to
            // the pixel face.
            if (ShellGlyphs.LabelPixels(text, px) is not (var rs, var rw, var rh)) return null;
            // Height mismatch is weighted three times width, so the chosen size favours matching
            // the line's cap height over its advance.
            int d = 3 * Math.Abs(rh - h) + Math.Abs(rw - w);
            if (d < bd) { bd = d; best = (rs, rw, rh); }
            // Sizes grow with px, so once a render is more than 2 taller than the line, larger
            // sizes cannot score better.
            if (rh > h + 2) break;                                  // taller than a line: stop
        }
        // A width already within 2 pixels of the target is used as rendered, with no resample.
        if (best is not (var s, var bw, var bh) || Math.Abs(bw - w) <= 2) return best;
        // Area-average resample to (w, bh): a glyph rendered at its cap
        // height is within a pixel of the line either way.
        var o = new byte[w * bh];
        // Each output column averages k source columns weighted by overlap; dividing by k keeps
        // full coverage at 255, for example k = 1.5 maps columns 0..1.5 to output 0.
        float k = (float)bw / w;
        for (int y = 0; y < bh; y++)
            for (int x = 0; x < w; x++)
            {
                float sx0 = x * k, sx1 = (x + 1) * k;
                float a = 0;
                for (int sx = (int)sx0; sx < Math.Min(bw, (int)MathF.Ceiling(sx1)); sx++)
                    a += s[y * bw + sx] * (Math.Min(sx1, sx + 1) - Math.Max(sx0, sx));
                o[y * w + x] = (byte)Math.Clamp(a / k, 0, 255);
            }
        return (o, w, bh);
    }

    static void Blend(ShellFrame f, (byte[] s, int w, int h) r, int x0, int y0, Godot.Color ink)
    {
        var pal = f.Palette;
        for (int y = 0; y < r.h; y++)
            for (int x = 0; x < r.w; x++)
            {
                int a = r.s[y * r.w + x];
                // Coverage below 16 is treated as empty so faint fringes do not recolour the
                // background.
                if (a < 16) continue;
                int px = x0 + x, py = y0 + y;
                if (px < 0 || px >= 640 || py < 0 || py >= 480) continue;
                // The mix runs from the existing palette colour toward the ink by coverage, then
                // snaps to the nearest palette entry, so the result stays in the screen's palette.
                int fg = f.Pixels[py * 640 + px] * 3;
                float t = a / 255f;
                f.Fill(px, py, 1, 1, FormInk.Nearest(pal,
                    pal[fg] + (ink.R8 - pal[fg]) * t,
                    pal[fg + 1] + (ink.G8 - pal[fg + 1]) * t,
                    pal[fg + 2] + (ink.B8 - pal[fg + 2]) * t));
            }
    }

    static void Fallback(ShellFrame f, ShellFont font, int x, int y, string text)
    {
        f.Text(font, x, y, text, ShellFrame.DefaultInk);
        // Drawing again one pixel to the right thickens the pixel face into the 2px fallback.
        f.Text(font, x + 1, y, text, ShellFrame.DefaultInk);
    }
}
