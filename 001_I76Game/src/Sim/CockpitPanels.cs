using System;
using System.Collections.Generic;
using I76.Formats.Cockpit;
using I76.Formats.Assembly;
using I76.Game.Assets;
using Godot;

namespace I76.Game.Sim;

/// <summary>
/// Gauge faces are COMPOSED at runtime from the cockpit .elt-labelled sprite sheets rather than
/// stored pre-composed: sprites are stamped, windowed or blitted into a per-map working buffer,
/// and dirty buffers are uploaded on Commit.
///
/// Each composed target gets its own ImageTexture, created from the map's loaded artwork. Unless
/// the map is listed in Unbound, that texture replaces the map's texture in the material library,
/// so the per-frame recompose shows wherever the map is bound.
/// </summary>
public sealed class CockpitPanels
{
	/// <summary>Loads and caches the source sheet once per base name, so a sheet is loaded only once
	/// no matter how many gauges, windows or commits read from it.</summary>
	private readonly Dictionary<string, Godot.Image?> _sheets = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>Raw row-order pixels of the cached sheets, read once per sheet so the per-frame
	/// stamp and window loops can copy bytes directly.</summary>
	private readonly Dictionary<string, byte[]?> _sheetBytes = new(StringComparer.OrdinalIgnoreCase);

	public CockpitPanels(EltLayout layout, TextureResolver resolver, TextureFactory textures, MaterialLibrary materials)
	{
		_layout = layout;
		_resolver = resolver;
		_textures = textures;
		_materials = materials;
		_targets = new(StringComparer.OrdinalIgnoreCase);
	}

	public EltLayout Layout => _layout;

	public Texture2D? Texture(string dst) => _targets.GetValueOrDefault(dst)?.Texture;

	/// <summary>Cockpit maps that are composed but whose composed texture is NOT installed in the
	/// material library; they keep their loaded artwork wherever they are bound.</summary>
	private static readonly HashSet<string> Unbound = new(StringComparer.OrdinalIgnoreCase)
	{
		"zspeedo6.map",
		"ztach6.map",
		"zspeedo3.map",
		"ztach3.map",
	};

	/// <summary>One cockpit map composed through this layer: its loaded base pixels, the working
	/// copy written each frame, and the texture the working copy is uploaded to.</summary>
	private sealed class Target
	{
		public required Image Base;
		public required Image Work;
		public required ImageTexture Texture;
		public required byte[] BaseBytes;
		public required byte[] WorkBytes;
		public int W;
		public int H;
		public bool Dirty;
	}

	private EltLayout _layout;
	private TextureResolver _resolver;
	private TextureFactory _textures;
	private MaterialLibrary _materials;
	private readonly Dictionary<string, Target?> _targets;

	/// <summary>
	/// Loads and caches the source sheet once per base name (null when it cannot be loaded).
	/// </summary>
	private Image? Sheet(string src) => _sheets.TryGetValue(src, out var image) ? image : _sheets[src] = Load(src);

	/// <summary>Raw row-order pixels of a cached sheet (null when the sheet is missing), read once
	/// per sheet per process.</summary>
	private byte[]? SheetBytes(string src) => _sheetBytes.TryGetValue(src, out var bytes) ? bytes : _sheetBytes[src] = Sheet(src)?.GetData();

	private Image? Load(string tex)
	{
		var stem = System.IO.Path.GetFileNameWithoutExtension(tex);
		var inv = _resolver.FindByStem(stem);
		var t = inv is null ? null : _textures.GetRgba(inv);
		if (t is null)
			return null;
		return Image.CreateFromData(t.Width, t.Height, false, Image.Format.Rgba8, t.Rgba);
	}

	private Target? TargetOf(string dst)
	{
		// Failed lookups are cached as null too, so a missing map is resolved only once.
		if (_targets.TryGetValue(dst, out var cached))
			return cached;
		cached = null;
		var bound = _resolver.FindByStem(System.IO.Path.GetFileNameWithoutExtension(dst));
		if (bound is not null)
		{
			// The base image is loaded again even though the map was already found, because Load
			// resolves by stem and converts to RGBA.
			var baseImg = Load(dst);
			if (baseImg is not null)
			{
				var tex = ImageTexture.CreateFromImage(baseImg);
				// Maps in Unbound are composed but keep their loaded artwork where they are bound.
				if (!Unbound.Contains(dst))
					_materials.OverrideTexture(bound, tex);
				var baseBytes = baseImg.GetData();
				cached = new Target
				{
					Base = baseImg,
					Work = (Image)baseImg.Duplicate(),
					Texture = tex,
					BaseBytes = baseBytes,
					WorkBytes = (byte[])baseBytes.Clone(),
					W = baseImg.GetWidth(),
					H = baseImg.GetHeight()
				};
			}
		}
		return _targets[dst] = cached;
	}

	/// <summary>Row index flipped between label order (top-down) and image memory order.</summary>
	private static int Row(Image img, int y) => img.GetHeight() - 1 - y;

	/// <summary>
	/// Remove everything stamped into a map so a REFRESH that no longer draws it (or STOP animation)
	/// does not leave the last block painted forever. Restores the whole working buffer from the
	/// target base.
	/// </summary>
	public void Clear(string dst)
	{
		var t = TargetOf(dst);
		if (t is null)
			return;
		// Copies the whole base buffer back; both arrays share one size because WorkBytes was
		// cloned from BaseBytes.
		System.Array.Copy(t.BaseBytes, t.WorkBytes, t.BaseBytes.Length);
		t.Dirty = true;
	}

	/// <summary>
	/// Stamps a labelled sprite into a cockpit map at (x, y), copying only pixels whose alpha is at
	/// least 128 so the underlying face shows through the sprite's transparent parts. Rows are
	/// addressed top-down and flipped to memory order on both the sheet and the target.
	/// </summary>
	public void Stamp(string dst, string sprite, int x, int y)
	{
		var t = TargetOf(dst);
		// Returns without effect when the map or the sprite label cannot be found.
		if (t is null || _layout.Find(sprite) is not (var sheetName, var rect))
			return;
		var src = Sheet(sheetName);
		if (src is null)
			return;
		var srcW = src.GetWidth();
		var srcH = src.GetHeight();
		// Not null here because Sheet just returned a loaded image for the same name.
		var srcBytes = SheetBytes(sheetName)!;
		for (var row = 0; row < rect.H; row++)
		{
			for (var col = 0; col < rect.W; col++)
			{
				var sx = rect.X + col;
				var rawy = rect.Y + row;
				var dx = x + col;
				var dy = y + row;
				// Offsets are in RGBA8, 4 bytes per pixel; a pixel at label row 0 of a 64-high
				// target lands at memory row 63, so dstOfs = (63 * W + dx) * 4.
				if (sx >= srcW || rawy >= srcH || dx < 0 || dy < 0 || dx >= t.W || dy >= t.H)
					continue;
				var srcY = srcH - 1 - rawy;
				var srcOfs = (srcY * srcW + sx) * 4;
				// Alpha byte of the source pixel; values 0..127 count as transparent and leave the
				// face pixel underneath unchanged.
				if (srcBytes[srcOfs + 3] < 128)
					continue;
				var dstOfs = ((t.H - 1 - dy) * t.W + dx) * 4;
				System.Buffer.BlockCopy(srcBytes, srcOfs, t.WorkBytes, dstOfs, 4);
			}
		}
		t.Dirty = true;
	}

	/// <summary>
	/// Stamps a labelled sprite at an ANCHOR label's position plus an offset, into the sheet the
	/// anchor belongs to. Nothing is stamped when the anchor is the sprite itself.
	/// </summary>
	public void StampAt(string sprite, string anchor, int dx = 0, int dy = 0)
	{
		// The sprite is stamped into the sheet named by the anchor's label, which is used as the
		// destination map name.
		if (_layout.Find(anchor) is (var sheet, var r) && !r.Name.Equals(sprite, System.StringComparison.OrdinalIgnoreCase))
			Stamp(sheet, sprite, r.X + dx, r.Y + dy);
	}

	/// <summary>
	/// A horizontal INDICATOR WINDOW onto a sprite strip: the source column moves from `left`'s
	/// label towards `right`'s label by `frac`, and a block the size of `left`'s label (plus one
	/// pixel each way) is copied to the anchor's position. A computed column equal to the left
	/// edge is replaced by the right edge.
	/// </summary>
	public void Window(string dst, string anchor, string left, string right, float frac)
	{
		var t = TargetOf(dst);
		if (t is null
				|| _layout.Find(anchor) is not (_, var wr)
				|| _layout.Find(left) is not (var leftSheet, var fr)
				|| _layout.Find(right) is not (_, var tr))
			return;
		var sheet = Sheet(leftSheet);
		if (sheet is null)
			return;
		// Rounds to the nearest column: with left at X=10, right at X=50 and frac 0.3, x = 10 +
		// (int)(12 + 0.5) = 22.
		var x = fr.X + (int)(((tr.X - fr.X) * frac) + 0.5f);
		// A frac that rounds to no movement shows the right-hand frame instead, so the window
		// never stays on the left label's column.
		if (x == fr.X)
			x = tr.X;
		// The block is one pixel wider and taller than the left label, so a label of 20x8 copies
		// 21x9 pixels.
		Copy(leftSheet, sheet, x, fr.Y, fr.W + 1, fr.H + 1, t, wr.X, wr.Y);
	}

	/// <summary>
	/// A VERTICAL INDICATOR WINDOW: the source row moves from `top`'s label towards `bottom`'s
	/// label by `frac`, and a block the size of `top`'s label is copied to the anchor's position.
	/// A computed row equal to the top edge is replaced by the bottom edge.
	/// </summary>
	public void VWindow(string dst, string anchor, string top, string bottom, float frac)
	{
		var t = TargetOf(dst);
		if (t is null
				|| _layout.Find(anchor) is not (_, var wr)
				|| _layout.Find(top) is not (var topSheet, var tr)
				|| _layout.Find(bottom) is not (_, var br))
			return;
		var sheet = Sheet(topSheet);
		if (sheet is null)
			return;
		// Same rounding as the horizontal window: top at Y=0, bottom at Y=90 and frac 0.5 gives y
		// = (int)(45.5) = 45.
		var y = tr.Y + (int)(((br.Y - tr.Y) * frac) + 0.5f);
		if (y == tr.Y)
			y = br.Y;
		Copy(topSheet, sheet, tr.X, y, tr.W, tr.H, t, wr.X, wr.Y);
	}

	/// <summary>
	/// The raw span blit behind Window/VWindow: copies a sheet's (sx,sy,w,h) block onto the
	/// target's working buffer at (dx,dy). The cached sheet bytes are only read, never written.
	/// </summary>
	private void Copy(string sheetName, Image sheet, int sx, int sy, int w, int h, Target t, int dx, int dy)
	{
		var srcW = sheet.GetWidth();
		var srcH = sheet.GetHeight();
		var srcBytes = SheetBytes(sheetName)!;
		for (var row = 0; row < h; row++)
		{
			for (var col = 0; col < w; col++)
			{
				var sxx = sx + col;
				var rawy = sy + row;
				var dxx = dx + col;
				var dyy = dy + row;
				// No check for negative coordinates, unlike Stamp, so callers pass anchors and
				// labels that lie inside both images.
				if (sxx >= srcW || rawy >= srcH || dxx >= t.W || dyy >= t.H)
					continue;
				// Both rows are flipped from label order to memory order before the byte offset is
				// taken.
				var srcOfs = ((srcH - 1 - rawy) * srcW + sxx) * 4;
				var dstOfs = ((t.H - 1 - dyy) * t.W + dxx) * 4;
				System.Buffer.BlockCopy(srcBytes, srcOfs, t.WorkBytes, dstOfs, 4);
			}
		}
		t.Dirty = true;
	}

	/// <summary>
	/// Pastes a sprite over a finished image at the position of an anchor label within `dst`,
	/// copying only pixels with alpha above 0.5. Rows on both images are addressed top-down and
	/// flipped to memory order.
	/// </summary>
	public void StampInto(Image img, string dst, string sprite, string anchor)
	{
		if (_layout.FindIn(dst, anchor) is not { } r || _layout.Find(sprite) is not (var spriteSheet, var rect))
			return;
		var sheet = Sheet(spriteSheet);
		if (sheet is null)
			return;
		for (var row = 0; row < rect.H; row++)
		{
			for (var col = 0; col < rect.W; col++)
			{
				var sx = rect.X + col;
				var sy = rect.Y + row;
				var dx = r.X + col;
				var dy = r.Y + row;
				// Pixels that fall off the right or bottom edge of either image are skipped rather
				// than clipped by the caller.
				if (sx >= sheet.GetWidth() || sy >= sheet.GetHeight() || dx >= img.GetWidth() || dy >= img.GetHeight())
					continue;
				// GetPixel works on memory rows, so the top-down label row is flipped first; a 0.5
				// float alpha matches the 128 byte cutoff in Stamp only approximately.
				var c = sheet.GetPixel(sx, Row(sheet, sy));
				if (c.A <= 0.5f)
					continue;
				img.SetPixel(dx, Row(img, dy), c);
			}
		}
	}

	public void Commit()
	{
		// Only dirty targets are uploaded, so frames that stamp nothing cost no texture upload.
		foreach (var (_, t) in _targets)
		{
			if (t is not null && t.Dirty)
			{
				// The working bytes are copied back into the Image before the texture is updated,
				// since the stamp loops write to WorkBytes and not to Work.
				t.Work.SetData(t.W, t.H, false, Image.Format.Rgba8, t.WorkBytes);
				t.Texture.Update(t.Work);
				t.Dirty = false;
			}
		}
		// I76_PIT_DUMP=<dir>: at frame 15, write every composed map plus every cached source sheet
		// as PNGs into that directory.
		var dump = System.Environment.GetEnvironmentVariable("I76_PIT_DUMP");
		// The dump runs once, on process frame 15 only, and only when the environment variable is
		// set.
		if (dump is not null && Engine.GetProcessFrames() == 15)
		{
			foreach (var (name, t) in _targets)
				t?.Work.SavePng(System.IO.Path.Combine(dump, name + ".png"));
			foreach (var (src, image) in _sheets)
				image?.SavePng(System.IO.Path.Combine(dump, "src_" + src + ".png"));
		}
	}
}
