using System.Collections.Generic;

namespace I76.Formats.Imaging;

/// <summary>Cleans a car texture's class map. <see cref="Clean"/> deletes
/// noise and can never tell noise from probably-wrong, so it reports
/// <i>what</i> it deleted and the caller decides how worried to be.</summary>
public static class CarMaskCleaner
{
    public const byte Paint = 1, Glass = 11;

    /// <summary>The smallest region that survives, in texels. Classes
    /// without a floor return 0.</summary>
    public static int MinRegion(byte cls) => cls switch
    {
        11 => 40,
        5 => 12,
        6 => 14,
        7 => 30,
        13 => 10,
        14 => 30,
        12 => 6,
        _ => 0,
    };

    /// <summary>Deletes the implausible components. What goes back is the
    /// paint layer underneath.
    ///
    /// A region is a candidate only when it is small, hollow, strip-like or
    /// wispy, or, for glass, when its brightness spread is too wide for a
    /// block of colour. A large solid uniform region is never touched.
    ///
    /// Glass is first run through <see cref="CloseGlass"/>, so that texels
    /// printed into a glass panel do not split it.</summary>
    public static byte[] Clean(byte[] ids, byte[] rgb, int w, int h, System.Action<Region, string?>? log = null)
    {
        // Works on a copy, so the caller's ids array is never modified; the glass closing and the
        // deletions below touch only this copy.
        var o = (byte[])ids.Clone();
        // Closing runs before the components are found, so a glass panel with printed texels is
        // measured as one region instead of many small ones that the size floor would delete.
        CloseGlass(o, w, h);
        var seen = new bool[w * h];
        var stack = new Stack<int>();
        for (int s = 0; s < o.Length; s++)
        {
            // Try captures cls from this iteration, so the flood fill only follows texels of the
            // seed's class.
            byte cls = o[s];
            void Try(int xx, int yy)
            {
                if (xx < 0 || yy < 0 || xx >= w || yy >= h)
                    return;
                int j = yy * w + xx;
                if (seen[j] || o[j] != cls)
                    return;
                seen[j] = true;
                stack.Push(j);
            }
            // Paint and any class id at or below it are never components: they are the background
            // that deleted regions fall back to.
            if (seen[s] || cls <= Paint)
            {
                seen[s] = true;
                continue;
            }
            var idx = new List<int>();
            stack.Push(s);
            seen[s] = true;
            // The bounding box starts inverted (x0 = w, x1 = 0), so the first popped texel sets
            // all four edges.
            int x0 = w, y0 = h, x1 = 0, y1 = 0;
            while (stack.Count > 0)
            {
                int p = stack.Pop();
                idx.Add(p);
                // Indices are row-major; for w = 64, p = 130 gives x = 2, y = 2.
                int x = p % w, y = p / w;
                x0 = Math.Min(x0, x); x1 = Math.Max(x1, x);
                y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
                Try(x - 1, y); Try(x + 1, y); Try(x, y - 1); Try(x, y + 1);
            }
            /* Save region statistics so we can reason about confidence
             * later. The interesting one is brightness spread: real
             * painted panels are largely uniform, while a mask bleeding
             * into a lit texture region has a very wide luminance range.
             * Sample mean luma and standard deviation so a confidence
             * screen might decide whether to keep a big region or flag it
             * for review. */
            double sum = 0, sum2 = 0, meanSat = 0;
            foreach (int p in idx)
            {
                // rgb must hold three bytes per texel in R, G, B order, at least 3·w·h long, or
                // this indexing throws.
                float fr = rgb[p * 3] / 255f, fg = rgb[p * 3 + 1] / 255f, fb = rgb[p * 3 + 2] / 255f;
                float mx = MathF.Max(fr, MathF.Max(fg, fb)), mn = MathF.Min(fr, MathF.Min(fg, fb));
                float luma = 0.299f * fr + 0.587f * fg + 0.114f * fb;
                sum += luma; sum2 += luma * luma;
                // Saturation is left at 0 for near-black texels so there is no division by a zero
                // maximum.
                meanSat += mx <= 1e-4f ? 0 : (mx - mn) / mx;
            }
            double n = idx.Count;
            double meanLuma = sum / n;
            // Solidity is area over bounding-box area; a 20-texel ring inside a 10×10 box gives
            // 0.2.
            var region = new Region(Class: cls, Area: idx.Count, X0: x0, Y0: y0, X1: x1, Y1: y1,
                Solidity: (float)(n / ((x1 - x0 + 1) * (y1 - y0 + 1))),
                MeanLuma: (float)meanLuma, LumaStd: (float)Math.Sqrt(Math.Max(0, sum2 / n - meanLuma * meanLuma)),
                MeanSat: (float)(meanSat / n), Index: s);

            /* One reason determines the log line. Ordering matters: the
             * size cut runs first so a 3-texel hollow fragment reports as
             * small (which it is) rather than hollow. */
            string? why = null;
            // A class whose MinRegion is 0 can never be "small", because no count is below 0.
            if (idx.Count < MinRegion(cls))
                why = "small";
            else if (cls == Glass && idx.Count < 400 && region.Solidity < 0.55f)
                /* A small hollow blob is a tyre or shadow printed into the
                   glass — but only a small one. */
                why = "hollow";
            else if (cls == Glass && idx.Count < 700 && Math.Min(x1 - x0, y1 - y0) + 1 <= 10)
                /* A strip: at most ten texels across the narrower side of
                 * its bounding box. */
                why = "strip";
            else if ((cls is 5 or 6 or 13) && idx.Count < 150 && region.Solidity < 0.5f)
                /* Small + thinly-filled, for the body classes. */
                why = "wispy";
            /* A large glass region the tests above keep must at least be a
             * block of colour, not noise and not lit texture. */
            else if (cls == Glass && region.LumaStd > 0.16f)
                why = "busy";

            // The callback is called for every component, kept ones included, with "keep" as the
            // reason.
            log?.Invoke(region, why ?? "keep");
            // Deleted texels are marked seen, so turning them into Paint here cannot cause them to
            // be visited again.
            if (why is not null)
                foreach (int p in idx)
                    o[p] = Paint;
        }
        return o;
    }

    /// <summary>Smooths the paint/glass boundary. A paint or glass texel with
    /// at least six of its eight neighbours in the other class flips to it;
    /// then paint or glass islands smaller than <paramref name="island"/>
    /// texels, bordered mostly by the other class, are absorbed into it.</summary>
    public static byte[] Denoise(byte[] ids, int w, int h, int island = 24)
    {
        static bool PaintOrGlass(byte c) => c == Paint || c == Glass;

        // Both passes write into a copy. The flip pass reads only the original ids, so a flip
        // never affects a neighbour's count within the same pass.
        var o = (byte[])ids.Clone();
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                byte cls = ids[y * w + x];
                if (!PaintOrGlass(cls))
                    continue;
                // The neighbour count includes all eight neighbours, diagonals too. Off-image
                // neighbours are not counted, so at a corner only 3 neighbours exist and the
                // threshold of 6 can never be met there.
                byte other = cls == Paint ? Glass : Paint;
                int g = 0;
                for (int j = -1; j <= 1; j++)
                    for (int i = -1; i <= 1; i++)
                        if ((i != 0 || j != 0) && x + i >= 0 && y + j >= 0 && x + i < w && y + j < h && ids[(y + j) * w + x + i] == other)
                            g++;
                // Six of eight leaves room for two neighbours of other classes, so boundary texels
                // and single-texel spurs flip while straight edges stay as they are.
                if (g >= 6)
                    o[y * w + x] = other;
            }

        var seen = new bool[w * h];
        var stack = new Stack<int>();
        for (int s = 0; s < o.Length; s++)
        {
            // Unlike the first pass, this pass reads o, so the islands it finds are the ones left
            // after the flips.
            byte cls = o[s];
            if (seen[s] || !PaintOrGlass(cls))
                continue;
            byte other = cls == Paint ? Glass : Paint;
            // A neighbour texel is counted once per side it is touched from, so these values count
            // edges, not distinct texels.
            int toOther = 0, toElse = 0;
            void Try(int xx, int yy)
            {
                if (xx < 0 || yy < 0 || xx >= w || yy >= h)
                {
                    // The image border counts against absorption in the same way a third class
                    // does.
                    toElse++;
                    return;
                }
                int j = yy * w + xx;
                if (o[j] == cls)
                {
                    if (!seen[j])
                    {
                        seen[j] = true;
                        stack.Push(j);
                    }
                }
                else if (o[j] == other)
                    toOther++;
                else
                    toElse++;
            }
            var idx = new List<int>();
            stack.Push(s);
            seen[s] = true;
            while (stack.Count > 0)
            {
                int p = stack.Pop();
                idx.Add(p);
                int x = p % w, y = p / w;
                Try(x - 1, y); Try(x + 1, y); Try(x, y - 1); Try(x, y + 1);
            }
            // Only islands smaller than island are absorbed, and only if the other class makes up
            // at least 80% of the counted border edges. Example: 10 edges to the other class and 2
            // elsewhere gives 2·4 = 8 ≤ 10, so the island is absorbed.
            if (idx.Count < island && toOther > 0 && toElse * 4 <= toOther)
                foreach (int p in idx)
                    o[p] = other;
        }
        return o;
    }

    static double Sq(double v) => v * v;

    /// <summary>Fills paint (or unclassified) texels that touch more than
    /// three glass texels among their eight neighbours, in two passes, so
    /// one-texel holes printed into a glass panel close.</summary>
    static void CloseGlass(byte[] o, int w, int h)
    {
        // Each round reads o and writes next, so a texel filled in round one only counts as glass
        // in round two. That lets a hole two texels wide close from its edges inward.
        for (int round = 0; round < 2; round++)
        {
            var next = (byte[])o.Clone();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (o[y * w + x] <= Paint)
                    {
                        int g = 0;
                        for (int j = -1; j <= 1; j++)
                            for (int i = -1; i <= 1; i++)
                                if ((i != 0 || j != 0) && x + i >= 0 && y + j >= 0 && x + i < w && y + j < h && o[(y + j) * w + x + i] == Glass)
                                    g++;
                        if (g > 3)
                            next[y * w + x] = Glass;
                    }
            // Copying back into o is what makes the change visible to Clean, since o is the array
            // the caller passed in.
            Array.Copy(next, o, o.Length);
        }
    }

    /// <summary>A component's stats, reported to the <c>log</c> callback
    /// during <see cref="Clean"/> so the operator can see what it would
    /// delete, with a reason — which is what an eyeballed threshold cannot
    /// give.</summary>
    public sealed record Region(byte Class, int Area, int X0, int Y0, int X1, int Y1, float Solidity, float MeanLuma, float LumaStd, float MeanSat, int Index);

    static List<List<int>> Components(byte[] ids, int w, int h, byte cls, bool eight)
    {
        /* 8-connectivity when asked: diagonal bridges then tie pieces
         * together, where 4-connectivity would leave several components. */
        var comp = new List<List<int>>();
        var seen = new bool[w * h];
        var st = new Stack<int>();
        for (int s = 0; s < ids.Length; s++)
        {
            if (seen[s] || ids[s] != cls)
                continue;
            var c = new List<int>();
            seen[s] = true;
            st.Push(s);
            while (st.Count > 0)
            {
                int p = st.Pop();
                c.Add(p);
                int x = p % w, y = p / w;
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        if (dx == 0 && dy == 0)
                            continue;
                        if (!eight && dx != 0 && dy != 0)
                            continue;
                        int nx = x + dx, ny = y + dy;
                        if (nx < 0 || ny < 0 || nx >= w || ny >= h)
                            continue;
                        int q = ny * w + nx;
                        if (!seen[q] && ids[q] == cls)
                        {
                            seen[q] = true;
                            st.Push(q);
                        }
                    }
            }
            comp.Add(c);
        }
        return comp;
    }
}
