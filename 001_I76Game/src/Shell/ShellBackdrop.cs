using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using I76.Formats.Shell;

namespace I76.Game.Shell;

/// Full-screen HD backdrop art for the shell screens, keyed by record number: frame records are positive,
/// native records (the nitro directory) negative. Each image's affine comes from its directory's
/// shellbg.json. Otherwise the image is taken as 4:3 content centred on its own canvas:
/// Ax = Ay = H/480, Bx = (W-640*Ax)/2, By = 0.
public partial class ShellBackdrop : Control
{
    public const string NitroSub = "nitro";               // the native records' directory
    readonly Dictionary<int, Entry> _entries = new();     // frame records positive, native records negative
    private const int Keep = 4;
    Entry _entry;
    ImageTexture _texture;
    int _editsVersion = -1;       // edits version _editsKey was computed for (-1: none yet), so steady
    long _editsKey, _shownKey;    // frames don't rehash the edits
    // Rendered (record, edits key) textures, least recently used first; only Keep of them stay.
    readonly List<(int, long, ImageTexture)> _loaded = new();

    static readonly Dictionary<int, int> Borrows = new() { [7] = 6, [8] = 6, [9] = 6, [10] = 6, [32] = 6 };

    /// One image and its affine (NaN Ax: the 4:3 convention above).
    private sealed record Entry(string Path, float Ax, float Bx, float Ay, float By);

    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;     // HD art scales to the logical 640x480 board
        Scan("");
    }

    private void Scan(string dir)       // `dir` is a HdAssets path: "" the install root, "nitro/" the Nitro section
    {
        Scan(dir, +1);                  // frame records

        Scan(NitroSub + "/", -1);       // native records
    }
    private void Scan(string dir, int sign)    // per-dir manifest override (affine, or null when absent), else
    {                               // the image's own size as the 4:3 convention
        if (!HdAssets.Installed) return;
        var manifest = new Dictionary<int, (string File, float[] Affine)>();    // null Affine: still needs the convention
        string json = dir + "shellbg.json";
        if (HdAssets.Source?.Read(json) is { } text)
            try
            {
                using var doc = JsonDocument.Parse(text);
                foreach (var entry in doc.RootElement.EnumerateObject())
                    if (int.TryParse(entry.Name, out int record) &&
                        entry.Value.ValueKind == JsonValueKind.Object)
                    {
                        string file = entry.Value.TryGetProperty("file", out var f) ? f.GetString() : null;
                        // An affine must have exactly four numbers; any other length falls back to
                        // the 4:3 convention.
                        float[] affine = entry.Value.TryGetProperty("affine", out var a) && a.GetArrayLength() == 4
                                       ? [.. a.EnumerateArray().Select(v => v.GetSingle())] : null;
                        manifest[record] = (file, affine);
                    }
            }
            catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException or FormatException)
            { GD.PushWarning($"shell backgrounds: {json} unreadable ({e.Message})"); }
        // Frame records run 1 to 32, native records 1 to 76.
        for (int record = 1; record <= (sign > 0 ? 32 : 76); record++)
        {
            manifest.TryGetValue(record, out var m);
            /// <summary>
            /// A manifest file name wins only when that file exists; otherwise the shellbgN names
            /// are tried.
            /// </summary>
            string path = m.File is { } fm && HdAssets.Source.Exists(dir + fm) ? dir + fm : null;
            /// <summary>
            /// Records below 10 also match a zero-padded name, for example shellbg7 and shellbg07.
            /// </summary>
            string[] roots = record < 10 ? [$"shellbg{record}", $"shellbg0{record}"] : [$"shellbg{record}"];
            foreach (string root in roots)
                foreach (string ext in new[] { ".webp", ".png", ".jpg" })
                    path ??= HdAssets.Source.Exists(dir + root + ext) ? dir + root + ext : null;
            if (path != null)
                _entries[sign * record] = m.Affine is { Length: 4 } af
                    ? new Entry(path, af[0], af[1], af[2], af[3]) : new Entry(path, float.NaN, 0, 0, 0);
        }
    }

    public int Source(int record, int native = 0)
    {
        if (!HdAssets.Enabled) return 0;
        // A native record's own art in the nitro directory wins over the frame record's.
        if (native > 0 && _entries.ContainsKey(-native)) return -native;  // the native record's own art first
        // A redrawn native record shows no backdrop even when the frame record has art.
        if (native > 0 && NitroShellMap.Redrawn(native))                  // redrawn native records get none
            return 0;
        if (_entries.ContainsKey(record)) return record;                  // else the record's own art, or the
        // Records 7 to 10 and 32 fall back to record 6's art when they have none of their own.
        return Borrows.TryGetValue(record, out int src) && _entries.ContainsKey(src) ? src : 0; // one it borrows
    }
    public bool Has(int record, int native = 0) => Source(record, native) != 0;

    public void Show(int record, int native = 0, IReadOnlyList<ShellFrame.BackgroundEdit> edits = null,
                     int version = 0)
    {
        record = Source(record, native);
        var e = _entries.GetValueOrDefault(record);
        // Edits are rehashed only when the caller's version changes, so steady frames passing the
        // same version cost nothing.
        if (version != _editsVersion) { _editsVersion = version; _editsKey = Key(edits); }
        // With no art the edits do not matter, so the key is pinned to 0 and a later edits change
        // alone does not reload.
        long key = e == default(Entry) ? 0 : _editsKey;
        // Same entry and same edits key: the texture already shown stays, so no reload or redraw.
        if (e == _entry && key == _shownKey) return;
        (_entry, _shownKey, _texture) = (e, key,
            e == default(Entry) ? null : Load(record, e, key, edits));
        QueueRedraw();
    }
    static long Key(IReadOnlyList<ShellFrame.BackgroundEdit> edits)
    {   // offset, size and mask: everything the rendered pixels depend on
        if (edits is not { Count: > 0 }) return 0;
        var h = new HashCode();
        foreach (var d in edits)
            { h.Add(d.From); h.Add(d.Sx); h.Add(d.Sy); h.Add(d.W); h.Add(d.H); h.Add(d.Dx); h.Add(d.Dy);
              if (d.Mask != null) foreach (bool m in d.Mask) h.Add(m); }
        // The edit count in the high half keeps lists of different lengths apart even when their
        // 32-bit hashes collide; a result of 0 marks "no edits" and skips editing.
        return ((long)edits.Count << 32) | (uint)h.ToHashCode();
    }
    ImageTexture Load(int record, Entry e, long key, IReadOnlyList<ShellFrame.BackgroundEdit> edits)
    {
        int i = _loaded.FindIndex(l => l.Item1 == record && l.Item2 == key);
        // Cache hit: the entry moves to the end, so the least recently used copy is evicted first.
        if (i >= 0) { var l = _loaded[i];                   // move-to-end, so the least recently
            _loaded.RemoveAt(i); _loaded.Add(l); return l.Item3; } // used copy is evicted first
        var img = HdAssets.LoadImage(e.Path);
        // An unreadable image is dropped from the entries, so Source stops naming it and later
        // calls do not retry the load.
        if (img == null || img.IsEmpty()) { GD.PushWarning($"shell backgrounds: {e.Path} unreadable"); _entries.Remove(record); return null; }
        if (key != 0 && edits != null)
            Edit(img, Fit(e, new Vector2(img.GetWidth(), img.GetHeight())), edits);
        img.GenerateMipmaps();
        var tex = ImageTexture.CreateFromImage(img);
        _loaded.Add((record, key, tex));
        while (_loaded.Count > Keep) _loaded.RemoveAt(0);
        return tex;
    }

    /// The entry's affine from 640x480 board space to image pixels; without one, the 4:3 convention.
    static (float Ax, float Bx, float Ay, float By) Fit(Entry e, Vector2 tsz)
    {
        if (!float.IsNaN(e.Ax)) return (e.Ax, e.Bx, e.Ay, e.By);
        // For example a 1920x1080 image gives Ax = Ay = 2.25 and Bx = (1920 - 1440) / 2 = 240.
        return (tsz.Y / 480f, (tsz.X - 640f * tsz.Y / 480f) / 2, tsz.Y / 480f, 0);
    }

    static void Edit(Image img, (float Ax, float Bx, float Ay, float By) f, IReadOnlyList<ShellFrame.BackgroundEdit> edits)
    {
        // The byte-level edit indexes four bytes per pixel, so any other format is converted
        // first.
        if (img.GetFormat() != Image.Format.Rgba8) img.Convert(Image.Format.Rgba8);
        int iw = img.GetWidth(), ih = img.GetHeight();
        var px = img.GetData();
        Edit(px, iw, ih, f, edits);
        img.SetData(iw, ih, false, Image.Format.Rgba8, px);
    }
    /// <summary>
    /// Applies the edits in order to RGBA8 pixels. Each edit copies its board-space source rectangle (Sx, Sy)
    /// onto its destination rectangle (Dx, Dy, W x H), both mapped to image pixels through f, and only
    /// where its Mask (W x H, board pixels) is set. An edit with From >= 0 reads from a copy of the image
    /// taken before edit From was applied.
    /// </summary>
    public static void Edit(byte[] px, int iw, int ih, (float Ax, float Bx, float Ay, float By) f,
                            IReadOnlyList<ShellFrame.BackgroundEdit> edits)
    {
        int ToX(float x) => (int)MathF.Round(f.Ax * x + f.Bx);
        int ToY(float y) => (int)MathF.Round(f.Ay * y + f.By);
        var per = new Dictionary<int, byte[]>();
        // From values past the end are capped at the edit count; the capped one is never reached
        // in the loop, so the copy for it is not taken.
        var froms = edits.Where(d => d.From >= 0).Select(d => Math.Min(d.From, edits.Count)).ToHashSet();
        for (int o = 0; o < edits.Count; o++)
        {
            // The snapshot is taken before edit o runs, so an edit reading From = o sees every
            // earlier edit but not o itself.
            if ((froms.Contains(o) || edits[o].From > o) && !per.ContainsKey(o))
                per[o] = (byte[])px.Clone();
            var d = edits[o];
            // A From later than this edit reads the snapshot taken just before this edit, which is
            // the image as it stands now.
            byte[] src = d.From < 0 ? px : per[Math.Min(d.From, o)];
            int x0 = ToX(d.Dx), x1 = ToX(d.Dx + d.W);
            int y0 = ToY(d.Dy), y1 = ToY(d.Dy + d.H);
            // Source offset in image pixels, kept fixed across the rectangle so the copy shifts
            // whole rows and columns; source pixels outside the image are skipped, leaving the
            // destination unchanged.
            int dx = ToX(d.Sx) - x0, dy = ToY(d.Sy) - y0;
            for (int y = Math.Max(0, y0); y < Math.Min(ih, y1); y++)
            {
                int my = y + dy;
                if (my < 0 || my >= ih) continue;
                // Row of the mask from the pixel centre mapped back to board space, clamped so
                // rounding at the rectangle's edges never indexes outside the W x H mask.
                int uy = Math.Clamp((int)MathF.Floor((y + 0.5f - f.By) / f.Ay) - d.Dy, 0, d.H - 1);
                for (int x = Math.Max(0, x0); x < Math.Min(iw, x1); x++)
                {
                    int mx = x + dx;
                    if (mx < 0 || mx >= iw) continue;
                    if (d.Mask is { } m &&
                        !m[uy * d.W + Math.Clamp((int)MathF.Floor((x + 0.5f - f.Bx) / f.Ax) - d.Dx, 0, d.W - 1)]) continue;
                    int s = (my * iw + mx) * 4, dd = (y * iw + x) * 4;
                    px[dd] = src[s]; px[dd + 1] = src[s + 1]; px[dd + 2] = src[s + 2]; px[dd + 3] = src[s + 3];
                }
            }
        }
    }
    public override void _Draw()
    {
        var e = _entry;
        if (e == null || _texture == null) return;
        // The 640x480 board is fitted uniformly into the viewport and centred.
        var vp = GetViewportRect();
        // Uniform scale: a 1920x1080 viewport gives s = 2.25 and a 240-pixel bar on each side.
        float s = Mathf.Min(vp.Size.X / 640f, vp.Size.Y / 480f);
        var off = (vp.Size - new Vector2(640f, 480f) * s) / 2;
        var tsz = _texture.GetSize();
        var (ax, bx, ay, by) = Fit(e, tsz);
        // Viewport point to texture pixel: undo the board fit, then apply the image affine.
        Vector2 Tex(Vector2 q) => new Vector2(ax * (q - off).X / s + bx, ay * (q - off).Y / s + by);
        // the whole image as placed in the viewport
        var lo = off + new Vector2(-bx / ax, -by / ay) * s;
        var hi = off + new Vector2((tsz.X - bx) / ax, (tsz.Y - by) / ay) * s;
        // an image edge that falls short of the viewport's by less than 2% of the image is stretched out to it
        float tx = .02f * (hi.X - lo.X);
        float ty = .02f * (hi.Y - lo.Y);
        // A gap under 2% of the image's width or height at an edge is closed by stretching the
        // image to the viewport edge; larger gaps are left showing.
        float l = lo.X > 0 && lo.X < tx ? 0 : lo.X;
        float u = lo.Y > 0 && lo.Y < ty ? 0 : lo.Y;
        float r = hi.X < vp.Size.X && vp.Size.X - hi.X < tx ? vp.Size.X : hi.X;
        float b = hi.Y < vp.Size.Y && vp.Size.Y - hi.Y < ty ? vp.Size.Y : hi.Y;
        var dst = new Rect2(l, u, r - l, b - u);
        // The texture region is taken from the stretched rectangle's corners, so the stretch pulls
        // in no pixels from past the image.
        var (os, oe) = (Tex(dst.Position), Tex(dst.End));
        DrawTextureRectRegion(_texture, dst, new Rect2(os, oe - os));
    }
}
