using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Godot;
using I76.Formats.Shell;

namespace I76.Game.Shell;

/// <summary>
/// The shell's 640x480 indexed back buffer.
///
/// Each element is blitted into this buffer, and the buffer is presented as one picture. Text in a font the HD
/// overlay draws claims its cells instead of being drawn, so the overlay knows where each caption still shows.
/// </summary>
public sealed class ShellFrame
{
    public const int W = 640, H = 480;
    /// <summary>The identity remap with index 0 keyed out.</summary>
    static byte[] MakeDefault()
    {
        var keep = new byte[256]; for (int i = 0; i < 256; i++) keep[i] = (byte)i;
        keep[0] = 255;
        return keep;
    }

    /// <summary>The default remap: every index maps to itself, and 0 keys out.</summary>
    public static readonly byte[] DefaultInk = MakeDefault();

    /// <summary>The identity remap with index 1 drawn in 200.</summary>
    public static readonly byte[] OverlayInk = MakeInk(200);

    public static byte[] MakeInk(byte ink)
    {
        var keep = new byte[256]; for (int i = 0; i < 256; i++) keep[i] = (byte)i;
        keep[1] = ink;
        return keep;
    }

    // The background with its copies applied, the background as it was loaded, and the buffer that's drawn into.
    readonly byte[] _clean = new byte[W * H], _loaded = new byte[W * H], _work = new byte[W * H];
    /// <summary>The palette the buffer is drawn in.</summary>
    public byte[] Palette { get; private set; } = new byte[768];

    public void LoadBackground(Pcx p, int record = 0, int native = 0, bool black = true)
    {
        Array.Clear(_clean);
        // A smaller picture leaves the rest black at index 0; a larger one is cropped to 640x480.
        for (int y = 0; y < Math.Min(H, p.Height); y++) Array.Copy(p.Pixels, y * p.Width, _clean, y * W, Math.Min(W, p.Width));
        Array.Copy(_clean, _work, _clean.Length);
        Array.Copy(_clean, _loaded, _clean.Length);
        // Sprites and claims belong to the old background, so they are dropped before the new one
        // becomes the clean copy.
        Unplace(0, 0, W, H);
        Palette = p.Palette;
        Record = record; Native = native;
        _edits.Clear();
        EditsVersion++;
        ForgetText();
        _dirty = true;
        // The first picture after a load is all black; the real one is presented on the following
        // call.
        _black = black;
    }

    /// <summary>A background by its record number.</summary>
    public void LoadBackground(ShellDatabase db, int record, bool black = true)
        => LoadBackground(db.Background(record), record, db.NativeRecord(record), black);
    /// <summary>Which background record is loaded.</summary>
    public int Record { get; private set; }
    /// <summary>The native record the loaded background belongs to.</summary>
    public int Native { get; private set; }

    /// <summary>
    /// Sets the area back to the background, dropping whatever was drawn or claimed over it.
    /// </summary>
    public void Restore(int x, int y, int w, int h)
    {
        Clip(ref x, ref y, ref w, ref h);
        Unplace(x, y, x + w, y + h);
        for (int row = 0; row < h; row++) { Take((y + row) * W + x, w); Array.Copy(_clean, (y + row) * W + x, _work, (y + row) * W + x, w); }
        _dirty = true;
    }

    /// <summary>
    /// Copies a rectangle of the background onto another place in it, logging the copy as an edit when it changes
    /// anything, and restores the destination.
    /// </summary>
    public void CopyBackground(int sx, int sy, int w, int h, int dx, int dy)
    {
        bool changes = false;
        // Only rows and spans that lie fully on screen are compared; if none of them differ,
        // nothing is logged, though the copy below still runs.
        for (int y = 0; y < h && !changes; y++) { int r = sy + y; if (r < 0 || r >= H) continue; int d = dy + y; if (d < 0 || d >= H || sx < 0 || dx < 0 || sx + w > W || dx + w > W) continue; if (!_clean.AsSpan(r * W + sx, w).SequenceEqual(_clean.AsSpan(d * W + dx, w))) changes = true; }
        if (changes) { _edits.Add(new(-1, sx, sy, w, h, dx, dy, null)); EditsVersion++; }
        // Rows run top to bottom within the same array, so an overlapping copy with the
        // destination below the source reads rows it already overwrote.
        for (int y = 0; y < h; y++) { int r = sy + y; if (r < 0 || r >= H) continue; int d = dy + y; if (d < 0 || d >= H || sx < 0 || dx < 0 || sx + w > W || dx + w > W) continue; Array.Copy(_clean, r * W + sx, _clean, d * W + dx, w); }
        // Restoring the destination pushes the copied pixels into the working buffer and drops any
        // sprites or text drawn over that area.
        Restore(dx, dy, w, h);
    }

    /// <summary>Like <see cref="CopyBackground"/>, but copies out of the background as it was loaded, and does
    /// nothing when the copy would change nothing.</summary>
    public void CopyOriginal(int sx, int sy, int w, int h, int dx, int dy)
    {
        // Columns aren't clipped, so a copy that sticks out left or right is skipped whole; rows
        // off screen are skipped one by one.
        if (sx < 0 || dx < 0 || sx + w > W || dx + w > W) return;
        bool changes = false;
        // The comparison is against the current background, so repeating the same copy is a no-op
        // and logs nothing.
        for (int y = 0; y < h && !changes; y++) { int r = sy + y; if (r < 0 || r >= H) continue; int d = dy + y; if (d < 0 || d >= H || !_loaded.AsSpan(r * W + sx, w).SequenceEqual(_clean.AsSpan(d * W + dx, w))) changes = true; }
        if (!changes) return;
        _edits.Add(new(0, sx, sy, w, h, dx, dy, null));
        EditsVersion++;
        for (int y = 0; y < h; y++) { int r = sy + y; if (r < 0 || r >= H) continue; int d = dy + y; if (d < 0 || d >= H) continue; Array.Copy(_loaded, r * W + sx, _clean, d * W + dx, w); }
        Restore(dx, dy, w, h);
    }

    /// <summary>The working buffer.</summary>
    public ReadOnlySpan<byte> Pixels => _work;

    /// <summary>
    /// Every background copy that changed something since the background was loaded, in order.
    /// </summary>
    public IReadOnlyList<BackgroundEdit> Edits => _edits;
    readonly List<BackgroundEdit> _edits = [];
    /// <summary>Bumped whenever an edit is appended or the log is cleared.</summary>
    public int EditsVersion { get; private set; }

    /// <summary>
    /// Sets the whole working buffer back to the background and forgets the placed sprites and claimed text.
    /// </summary>
    public void RestoreAll()
    {
        Array.Copy(_clean, _work, _clean.Length); Unplace(0, 0, W, H); ForgetText(); _dirty = true;
    }

    /// <summary>Blits by a sprite's own offset.</summary>
    public void BlitAt(Sprite s, int x, int y) { if (s != null) Blit(s, x + s.X0, y + s.Y0); }

    /// <summary>
    /// Blits the sprite turned half a turn around an anchor, its offset measured back from the anchor.
    /// </summary>
    public void BlitRotated(Sprite s, int ax, int ay)
    {
        if (s == null) return;
        // The rotated sprite's top-left corner: with offset 0 and width 10, an anchor at x 100
        // puts it at 91, so pixel column 0 lands on the anchor.
        int x = ax - s.X0 - (s.Width - 1), y = ay - s.Y0 - (s.Height - 1);
        // A sprite the HD overlay draws is remembered, and its pixels are hidden from the buffer's picture.
        bool hd = HasHdSprite?.Invoke(s) ?? false;
        if (hd)
        {
            Unplace(x, y, x + s.Width, y + s.Height);
            _placed.Add((s, x, y, true));
            PlacedVersion++;
        }
        for (int row = 0; row < s.Height; row++)
            for (int col = 0; col < s.Width; col++)
            {
                int i = row * s.Width + col;
                // Each source pixel is mirrored around the anchor in both axes, which is a half
                // turn.
                int dx = ax - (s.X0 + col), dy = ay - (s.Y0 + row);
                if (!s.Opaque[i] || dx < 0 || dx >= W || dy < 0 || dy >= H) continue;
                Put(dy * W + dx, s.Pixels[i]);
                if (hd) _hide[dy * W + dx] = true;
            }
        _dirty = true;
    }
    /// <summary>Whether the HD overlay draws a sprite itself.</summary>
    public System.Func<Sprite, bool> HasHdSprite { get; set; }
    /// <summary>
    /// The sprites the HD overlay draws, where they were placed and whether they were blitted rotated, in the order
    /// they were placed.
    /// </summary>
    public IReadOnlyList<(Sprite Sprite, int X, int Y, bool Hd)> Placed => _placed;

    /// <summary>
    /// Forgets the placed sprites overlapping a rectangle and unhides its pixels.
    /// </summary>
    void Unplace(int x0, int y0, int x1, int y1)
    {
        // Any overlap drops the whole sprite, not just the overlapped part.
        if (_placed.RemoveAll(p => p.X < x1 && p.X + p.Sprite.Width > x0 && p.Y < y1 && p.Y + p.Sprite.Height > y0) > 0) PlacedVersion++;
        for (int y = Math.Max(0, y0); y < Math.Min(H, y1); y++) Array.Clear(_hide, y * W + Math.Max(0, x0), Math.Max(0, Math.Min(W, x1) - Math.Max(0, x0)));
    }

    /// <summary>Bumped whenever <see cref="Placed"/> changes.</summary>
    public int PlacedVersion { get; private set; }
    readonly List<(Sprite Sprite, int X, int Y, bool Hd)> _placed = [];
    readonly bool[] _hide = new bool[W * H];

    public void Blit(Sprite s, int x, int y)
    {
        if (s == null) return;
        bool hd = HasHdSprite?.Invoke(s) ?? false;
        if (hd)
        {
            Unplace(x, y, x + s.Width, y + s.Height);
            _placed.Add((s, x, y, false));
            PlacedVersion++;
        }
        for (int row = 0; row < s.Height; row++)
        {
            int dy = y + row; if (dy < 0 || dy >= H) continue;
            for (int col = 0; col < s.Width; col++)
            {
                int dx = x + col; int i = row * s.Width + col;
                if (dx >= 0 && dx < W && s.Opaque[i])
                {
                    Put(dy * W + dx, s.Pixels[i]);
                    if (hd) _hide[dy * W + dx] = true;
                }
            }
        }
        _dirty = true;
    }

    /// <summary>
    /// Draws a string in a shell font, optionally through a remap, and returns the x after it. A leading ~ centres
    /// the text on x.
    /// </summary>
    public int Text(ShellFont f, int x, int y, string s, byte[] remap = null)
    {
        // The tilde is dropped before measuring; text 40 wide drawn at x 100 starts at 80.
        if (s.StartsWith('~')) { s = s[1..]; x -= f.Measure(s) / 2; }
        // Text in a font the HD overlay draws is only claimed, glyph by glyph, when it has an ink to be drawn in.
        if (HdFonts?.Invoke(f) ?? false)
        {
            int ink = InkOf(f, remap);
            // A font with no ink falls through and is drawn into the buffer like any other text.
            if (ink >= 0)
            {
                foreach (char ch in s)
                    if (f.Glyph(ch) is (int w, _))
                    {
                        Claim(new() { Font = f, Ch = ch, Box = new(x, y, w, f.Height), Ink = (byte)ink });
                        x += w;
                    }
                return x;
            }
        }
        foreach (char ch in s)
        {
            if (f.Glyph(ch) is not (int w, var px)) continue;
            for (int row = 0; row < f.Height; row++)
            {
                int dy = y + row; if (dy < 0 || dy >= H) continue;
                // Without a remap the font's key colour is skipped; with one, whatever it maps to 255.
                for (int col = 0; col < w; col++)
                {
                    int dx = x + col; byte v = px[row * w + col];
                    // A remap that sends the key to something other than 255 draws the key too.
                    if (remap != null) { v = remap[v]; if (v == 255) continue; }
                    else if (v == f.Key) continue;
                    if (dx >= 0 && dx < W) Put(dy * W + dx, v);
                }
            }
            x += w;
        }
        _dirty = true;
        return x;
    }

    public System.Func<ShellFont, bool> HdFonts { get; set; }
    /// <summary>Bumped whenever the claimed text changes.</summary>
    public int TextVersion { get; private set; }
    /// <summary>
    /// A glyph or caption claimed on the buffer for the HD overlay to draw. A screen repaint forgets them all at once
    /// (<see cref="TextVersion"/>).
    /// </summary>
    public sealed class HdGlyph
    {
        public ShellFont Font;
        public char Ch;
        public string Caption;
        public bool Label;
        public Rect2I Box;
        public byte Ink;
        /// <summary>Cells it claimed, and how many of them it still owns.</summary>
        public int Cells, Live;
        /// <summary>
        /// The bounds <see cref="Glyphs"/> last reported: the whole box, or the part of it still owned
        /// (<see cref="Owned"/>).
        /// </summary>
        public Rect2I Shown;
        /// <summary>Its slot in the glyph list, so an edit finds it without a search.</summary>
        internal int Id;
        /// <summary>
        /// Whether more than half its cells are still owned.
        /// </summary>
        public bool Visible => Live * 2 > Cells;
    }
    readonly List<HdGlyph> _glyphs = [];
    readonly Stack<int> _free = new();
    readonly int[] _owner = new int[W * H];
    /// <summary>The palette index a font's ink lands on through a remap: the first index at or below the font's ink
    /// that doesn't key out, or -1.</summary>
    public static int InkOf(ShellFont f, byte[] remap)
    {
        int ink = f.InkValue;
        if (ink < 0) return -1;
        if (remap == null) return ink;
        // Steps down past indices the remap keys out.
        while (remap[ink] == 255 && --ink > 0) { }
        // Stepping down stops at 1, so index 0 is never taken as the ink; a remap that keys out
        // every index from the ink down to 1 yields -1. Without a remap the ink is returned
        // unchanged.
        return ink > 0 ? remap[ink] : -1;
    }
    /// <summary>
    /// Claims a box for a caption the HD overlay draws whole.
    /// </summary>
    public void Caption(Rect2I box, string text, byte ink) => Claim(new() { Caption = text, Box = box, Ink = ink });

    /// <summary>
    /// A label in the HD overlay's font: claimed for the overlay when there is one, else drawn into the buffer,
    /// centred in the box and blended onto what's under it. False when the text can't be laid out.
    /// </summary>
    public bool Label(Rect2I box, string text, byte ink, int px)
    {
        if (HdFonts != null)
        {
            // With an overlay the label is only checked for layout and claimed; no pixels are
            // drawn.
            if (ShellGlyphs.LabelAspect(text) == null) return false;
            Claim(new() { Caption = text, Label = true, Box = box, Ink = ink });
            return true;
        }
        if (ShellGlyphs.LabelPixels(text, px) is not (var l, var w, var h)) return false;
        var pal = Palette;
        var tint = new Vector3(pal[ink * 3], pal[ink * 3 + 1], pal[ink * 3 + 2]);
        // The extra 1 rounds an odd vertical remainder down a row: a box 11 taller than the text
        // starts 6 down.
        int x = box.Position.X + (box.Size.X - w) / 2, y = box.Position.Y + (box.Size.Y - h + 1) / 2;
        for (int r = 0; r < h; r++)
            for (int c = 0; c < w; c++)
            {
                // Coverage below 16 of 255 is skipped as too faint to change the colour.
                int a = l[r * w + c]; if (a < 0x10) continue; int X = x + c, Y = y + r;
                if (X < 0 || X >= W || Y < 0 || Y >= H) continue;
                int p = Y * W + X; int o = _work[p] * 3;
                var bg = new Vector3(pal[o], pal[o + 1], pal[o + 2]);
                var mix = bg.Lerp(tint, a / 255f);
                // Each blended pixel is snapped to the nearest palette colour, so tints outside
                // the palette are approximated.
                Put(p, Nearest(Color.Color8((byte)mix.X, (byte)mix.Y, (byte)mix.Z)));
            }
        _dirty = true;
        return true;
    }

    /// <summary>The palette index closest to a colour.</summary>
    public byte Nearest(Color c)
    {
        int best = 0, bestDistance = int.MaxValue;
        for (int i = 0; i < 256; i++)
        {
            // Equal distances keep the lower index, since only a strictly smaller distance
            // replaces the best.
            int dr = Palette[i * 3] - (int)(c.R * 255f), dg = Palette[i * 3 + 1] - (int)(c.G * 255f), db = Palette[i * 3 + 2] - (int)(c.B * 255f);
            int distance = dr * dr + dg * dg + db * db;
            if (distance < bestDistance) { bestDistance = distance; best = i; }
        }
        return (byte)best;
    }

    /// <summary>Fills a rectangle with one palette index.</summary>
    public void Fill(int x, int y, int w, int h, byte index)
    {
        Clip(ref x, ref y, ref w, ref h);
        for (int row = 0; row < h; row++)
        {
            int at = (y + row) * W + x;
            Take(at, w);
            Array.Fill(_work, index, at, w);
            // A fill covers HD sprite pixels too, so they are unhidden.
            Array.Clear(_hide, at, w);
        }
        _dirty = true;
    }

    void Claim(HdGlyph g)
    {
        int x = g.Box.Position.X, y = g.Box.Position.Y, w = g.Box.Size.X, h = g.Box.Size.Y;
        Clip(ref x, ref y, ref w, ref h);
        // A box entirely off screen is never stored, so it has no slot and never appears in
        // Glyphs.
        if (w <= 0 || h <= 0) return;   // off-screen entirely
        int id = _free.Count > 0 ? _free.Pop() : _glyphs.Count;
        if (id == _glyphs.Count) _glyphs.Add(null);
        _glyphs[id] = g;
        g.Id = id;
        // Cells counts only the on-screen part of the box, so a half-clipped caption starts
        // visible.
        g.Live = g.Cells = w * h;
        for (int row = 0; row < h; row++)
        {
            int at = (y + row) * W + x;
            Take(at, w);
            // Owner values are slot plus one, so 0 can mean a cell nobody claims; slot 0 is stored
            // as 1.
            Array.Fill(_owner, id + 1, at, w);
        }
        TextVersion++;
    }

    /// <summary>
    /// The bounds of the cells a glyph still owns, or an empty rectangle when it owns none.
    /// </summary>
    Rect2I Owned(HdGlyph g)
    {
        var r = g.Box.Intersection(new Rect2I(0, 0, W, H));
        int left = int.MaxValue, top = int.MaxValue, right = int.MinValue, bottom = int.MinValue;
        for (int y = r.Position.Y; y < r.End.Y; y++)
            for (int x = r.Position.X; x < r.End.X; x++)
                if (_owner[y * W + x] == g.Id + 1)
                { left = Math.Min(left, x); top = Math.Min(top, y); right = Math.Max(right, x); bottom = Math.Max(bottom, y); }
        // No owned cell leaves right below left, giving an empty rectangle.
        return right < left ? default : new Rect2I(left, top, right - left + 1, bottom - top + 1);
    }

    /// <summary>
    /// The claimed glyphs that are still <see cref="HdGlyph.Visible"/>, each with <see cref="HdGlyph.Shown"/> set to
    /// the part of it still owned.
    /// </summary>
    public IEnumerable<HdGlyph> Glyphs
    {
        get
        {
            foreach (var g in _glyphs)
                if (g != null && g.Visible)
                {
                    // A glyph that still owns every cell reports its whole box unclipped;
                    // otherwise the owned cells are rescanned, which costs a pass over the box.
                    g.Shown = g.Live == g.Cells ? g.Box : Owned(g);
                    yield return g;
                }
        }
    }

    void Put(int i, byte v)
    {
        // Drawing over a claimed cell hands it back first, which is how a drawn sprite or fill
        // hides part of a caption from the overlay.
        if (_owner[i] != 0) Take(i, 1);
        _work[i] = v;
        _hide[i] = false;
    }

    void Take(int at, int n)
    {
        bool any = false;
        for (int i = at; i < at + n; i++)
        {
            int owner = _owner[i]; if (owner == 0) continue;
            _owner[i] = 0; any = true;
            // A glyph whose last owned cell is taken is dropped and its slot goes back on the free
            // list for the next claim to reuse.
            if (--_glyphs[owner - 1].Live == 0) { _glyphs[owner - 1] = null; _free.Push(owner - 1); }
        }
        if (any) TextVersion++;
    }

    void ForgetText()
    {
        if (_glyphs.Count == 0) return;
        // Claims are forgotten all at once; the version is bumped only when there were some.
        Array.Clear(_owner); _glyphs.Clear(); _free.Clear(); TextVersion++;
    }

    static void Clip(ref int x, ref int y, ref int w, ref int h)
    {
        // A negative origin shrinks the size by the overhang; width and height end at 0 or more.
        if (x < 0) { w += x; x = 0; }
        if (y < 0) { h += y; y = 0; }
        w = Math.Max(0, Math.Min(w, W - x));
        h = Math.Max(0, Math.Min(h, H - y));
    }

    /// <summary>
    /// When set, pixels still showing the background are presented transparent, unless <see cref="Keep"/> marks them.
    /// </summary>
    public bool Transparent
    {
        get => _transparent;
        set { if (_transparent != value) { _transparent = value; _dirty = true; } }
    }
    bool _transparent;

    /// <summary>
    /// Background pixels that stay opaque even when <see cref="Transparent"/> is set.
    /// </summary>
    public bool[] Keep { get => _keep; set { if (_keep != value) { _keep = value; _dirty = true; } } }
    bool[] _keep;

    /// <summary>
    /// Whether the last presented picture was the black one shown first after a background load.
    /// </summary>
    public bool ShowingBlack { get; private set; }

    /// <summary>The picture to show, or null when nothing's changed.</summary>
    public Image Present()
    {
        if (!_dirty) return null;
        var rgba = new byte[W * H * 4];
        ShowingBlack = _black;
        if (_black)
        {
            // Only the alpha bytes are set, so this picture is opaque black. Dirty stays set so
            // the next call builds the real picture.
            for (int i = 3; i < rgba.Length; i += 4) rgba[i] = 255;
            _black = false;
        }
        else
        {
            var pal = Palette;
            bool keep = _transparent;
            var mask = _keep;
            for (int i = 0, p = 0; i < _work.Length; i++, p += 4)
            {
                int x = _work[i] * 3;
                rgba[p] = pal[x]; rgba[p + 1] = pal[x + 1]; rgba[p + 2] = pal[x + 2];
                // A pixel is opaque unless it is hidden under an HD sprite, or transparency is on
                // and the pixel still equals the background and isn't marked in Keep.
                rgba[p + 3] = !_hide[i] && !(keep && _work[i] == _clean[i] && !(mask?[i] ?? false)) ? (byte)255 : (byte)0;
            }
            _dirty = false;
        }
        return Image.CreateFromData(W, H, false, Image.Format.Rgba8, rgba);
    }
    bool _black;
    bool _dirty = true;

    /// <summary>
    /// One background edit: <c>From</c> is 0 for a copy out of the background as it was loaded
    /// (<see cref="CopyOriginal"/>) and -1 for a copy within the background (<see cref="CopyBackground"/>).
    /// </summary>
    public sealed record BackgroundEdit(int From, int Sx, int Sy, int W, int H, int Dx, int Dy, bool[] Mask);
}
