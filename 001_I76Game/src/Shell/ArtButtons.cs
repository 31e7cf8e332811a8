using System;
using System.Collections.Generic;
using I76.Formats.Shell;
using GRect = Godot.Rect2I;

namespace I76.Game.Shell;

/// <summary>Pre-rendered ART face buttons: the label is located on the art, then the button's text is drawn to match its size
/// and ink.</summary>
public static class ArtButtons
{
    /// <summary>A label's box on the art and two of its ink samples.</summary>
    public sealed record ArtLabel(GRect Box, byte Ink, byte Soft);

    /// <summary>The label of one ART: the box of the pixels darker than the median by 25, inks read at its 20 percent and
    /// 40 percent darkest pixels; null when there are none.</summary>
    public static ArtLabel Label(Func<int, int, byte> px, byte[] pal, GRect inside)
    {
        // Rec. 601 luma weights over the palette's RGB triple, so pal must hold three bytes per
        // index up to the highest index px returns.
        float Lum(byte q) => 0.299f * pal[q * 3] + 0.587f * pal[q * 3 + 1] + 0.114f * pal[q * 3 + 2];
        var l = new List<float>();
        for (int y = inside.Position.Y; y < inside.End.Y; y++)
            for (int x = inside.Position.X; x < inside.End.X; x++) l.Add(Lum(px(x, y)));
        // An empty or inverted rectangle gives no pixels and so no label.
        if (l.Count == 0) return null;
        l.Sort();
        // The median stands for the face's background; only pixels at least 25 luma units darker
        // count as label ink.
        float cut = l[l.Count / 2] - 25;
        int x0 = int.MaxValue, y0 = int.MaxValue, x1 = -1, y1 = -1;
        var pix = new List<(float, byte)>();
        for (int y = inside.Position.Y; y < inside.End.Y; y++)
            for (int x = inside.Position.X; x < inside.End.X; x++)
            {
                byte p = px(x, y);
                float v = Lum(p);
                if (v >= cut) continue;
                x0 = Math.Min(x0, x);
                x1 = Math.Max(x1, x);
                y0 = Math.Min(y0, y);
                y1 = Math.Max(y1, y);
                pix.Add((v, p));
            }
        // x1 stays -1 when no pixel fell below the cut, e.g. a flat face with no lettering.
        if (x1 < 0) return null;
        pix.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        // Box is inclusive of both extremes, hence the +1. With 10 ink pixels sorted darkest
        // first, Ink is pix[2] and Soft is pix[4].
        return new ArtLabel(new GRect(x0, y0, x1 - x0 + 1, y1 - y0 + 1), pix[pix.Count / 5].Item2, pix[pix.Count * 2 / 5].Item2);
    }

    /// <summary>
    /// Cache keyed by the art text and box size, shared across all callers and never cleared.
    /// </summary>
    private static readonly Dictionary<(string, Godot.Vector2I), int> Sizes = [];

    /// <summary>The LABELS size whose box shape matches the ART label best, height weighed twice; remembered per text and shape.</summary>
    private static int PixelSize(ArtLabel like, string likeText)
    {
        var shape = like.Box.Size;
        // The glyph search below runs 35 sizes, so a repeat text and shape skips it.
        if (Sizes.TryGetValue((likeText, shape), out int known)) return known;
        int size = 0, miss = int.MaxValue;
        for (int s = 6; s <= 40; s++)
        {
            var ph = ShellGlyphs.LabelPixels(likeText, s);
            if (ph is null) continue;
            // Example: a 5-row, 30-column box against a 6x28 rendering scores 2*1 + 2 = 4.
            int shortBy = 2 * Math.Abs(ph.Value.H - shape.Y) + Math.Abs(ph.Value.W - shape.X);
            if (shortBy < miss)
            {
                miss = shortBy;
                size = s;
            }
        }
        // Stays 0 when no size from 6 to 40 renders the text; that 0 is cached and passed on as
        // is.
        return Sizes[(likeText, shape)] = size;
    }

    /// <summary>Draw a face's label: the text in the ART label's height, its width scaled by the two texts' aspects, centred on
    /// dest. Where that cannot be drawn the plain font is used instead.</summary>
    public static void Letter(ShellFrame frame, ShellFont fallback, string text, ArtLabel like, string likeText, GRect dest)
    {
        float sa, sb;
        // Both aspects must exist and the art text's must be positive, since it divides the width
        // below.
        if (ShellGlyphs.LabelAspect(text) is float a && ShellGlyphs.LabelAspect(likeText) is float b && b > 0)
        {
            // with HD fonts a label of eight or more rows starts a row lower and is a row shorter
            bool hd = frame.HdFonts != null;
            int lead = hd && like.Box.Size.Y >= 8 ? 1 : 0;
            int h = like.Box.Size.Y - lead;
            // Width keeps the art label's proportion per aspect: a 40-wide box with aspects 6 and
            // 4 gives 60. Never below 1.
            int w = Math.Max(1, (int)MathF.Round((like.Box.Size.X - lead) * a / b));
            var box = new GRect(dest.Position.X + (dest.Size.X - w) / 2, like.Box.Position.Y + lead, w, h);
            // The label keeps the art's own row, not dest's; only the horizontal position is
            // centred on dest.
            if (frame.Label(box, text, hd ? like.Soft : like.Ink, PixelSize(like, likeText))) return;
        }
        // Fallback when the aspects are missing or frame.Label reports it could not draw.
        int x0 = dest.Position.X + (dest.Size.X - fallback.Measure(text)) / 2;
        int y0 = dest.Position.Y + (dest.Size.Y - fallback.Height) / 2 + 1;
        frame.Text(fallback, x0, y0, text, ShellFrame.DefaultInk);
        // The second pass one column right thickens the strokes.
        frame.Text(fallback, x0 + 1, y0, text, ShellFrame.DefaultInk);
    }

    /// <summary>A face stretched to dest's width: its edge columns kept, the columns between them repeated.</summary>
    public static void Face(ShellFrame frame, Func<int, int, byte> px, GRect src, int labelX, GRect dest, int edge)
    {
        int W = src.Size.X, w = dest.Size.X;
        // The repeated span runs from just after the left edge to one column before labelX, at
        // least one column wide.
        int step = Math.Max(1, labelX - 1 - (src.Position.X + edge));
        for (int y = 0; y < dest.Size.Y; y++)
            for (int x = 0; x < w; x++)
            {
                // Left edge columns copy 1:1, right edge columns align to the source's right end,
                // and the middle cycles through the repeated span.
                int sx = x < edge ? x : x >= w - edge ? W - (w - x) : edge + (x - edge) % step;
                frame.Fill(dest.Position.X + x, dest.Position.Y + y, 1, 1, px(src.Position.X + sx, src.Position.Y + y));
            }
    }

    /// <summary>A word drawn alone, its 1-pixel margin included, centred across dest at its own rows.</summary>
    public static void Word(ShellFrame frame, Func<int, int, byte> px, GRect word, GRect dest)
    {
        // Grow(1) adds the 1-pixel margin on every side.
        var src = word.Grow(1);
        int ox = dest.Position.X + (dest.Size.X - src.Size.X) / 2;
        for (int y = 0; y < src.Size.Y; y++)
            for (int x = 0; x < src.Size.X; x++)
                frame.Fill(ox + x, src.Position.Y + y, 1, 1, px(src.Position.X + x, src.Position.Y + y));
    }
}
