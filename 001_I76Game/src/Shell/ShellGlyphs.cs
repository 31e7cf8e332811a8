/*
 * Builds white, alpha-only textures of shell text, which the text layer tints as it draws them.
 * For a bitmap font record, Build places every defined character from 33 to 255 in a 4096-wide
 * strip at 8x. It fills each cell with a vector-face raster fitted over the bitmap glyph's inked
 * box, or with the bitmap itself upscaled. Captions and labels rasterize a whole string in the
 * loaded face or in bold Arial and fit it to a box. Raster, Fit and InkBox are the pipeline under
 * all of these, and atlases, captions, labels and label rasters are cached, nulls included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Formats.Shell;

namespace I76.Game.Shell;

// a shell font as a texture strip: each glyph redrawn at 8x from a vector face over the .fnt glyph's
// inked box, or the .fnt bitmap itself scaled up where the face has no such glyph
public static class ShellGlyphs
{
	public sealed class Atlas
	{
		public required ImageTexture Texture { get; init; }
		/// <summary>
		/// Cell rects are in atlas pixels: the glyph's bitmap width and the font height, both times
		/// Scale.
		/// </summary>
		public required Dictionary<char, Rect2> Cells { get; init; }
	}

	public const int Scale = 8;
	const int Pad = 8;
	const int RenderSize = 200;
	const int AtlasWidth = 4096;

	/// <summary>
	/// Keyed by font record; a null entry marks a record with no face, so it is not rebuilt until
	/// Load clears the cache.
	/// </summary>
	static readonly Dictionary<int, Atlas> Atlases = new();
	static readonly Dictionary<(string Text, int W, int H), ImageTexture> Captions = new();
	// glyphs drawn as a letter inside a ring
	static readonly Dictionary<(int Record, char Ch), char> Circled = new()
	{
		[(69, '{')] = 'C',
		[(69, '|')] = 'V',
		[(69, '}')] = 'R',
	};
	static readonly Dictionary<(string Text, int W, int H), ImageTexture> Labels = new();
	/// <summary>
	/// Keyed by text and pixel size, where 0 means unhinted at RenderSize; misses are stored as
	/// null too.
	/// </summary>
	static readonly Dictionary<(string Text, int Px), (byte[] Px, int W, int H)?> LabelInk = new();
	static Font _lee, _arial;
	static string _leePath;
	static Font _arialBold, _arialBoldHinted;
	static bool _arialBoldTried;

	public static void Load(string leePath)
	{
		// A repeat call skips reloading only when the face loaded before, or when no path was
		// given; a failed load is retried.
		if (_leePath == leePath && (_lee is not null || leePath is null))
			return;
		_leePath = leePath;
		// Atlases and captions depend on the Lee face, so they are dropped here; label caches use
		// bold Arial and are kept.
		Atlases.Clear();
		Captions.Clear();
		_lee = null;
		if (leePath is not null)
		{
			var face = new FontFile { Antialiasing = TextServer.FontAntialiasing.Gray,
				Hinting = TextServer.Hinting.None, SubpixelPositioning = TextServer.SubpixelPositioning.Disabled };
			if (face.LoadDynamicFont(leePath) == Error.Ok)
				_lee = face;
		}
		// Loaded once and kept across calls, unlike the Lee face.
		_arial ??= HdAssets.Arial(false, TextServer.FontAntialiasing.Gray, TextServer.Hinting.None);
	}

	// which face draws a font record
	public static Font Face(int record) => record switch
	{
		66 or 68 or 69 or 70 => _lee,
		71 => _arial,
		_ => null,
	};

	public static Atlas For(ShellFont f)
	{
		if (Atlases.TryGetValue(f.Record, out var found))
			return found;
		var face = Face(f.Record);
		return Atlases[f.Record] = face is not null ? Build(f, face) : null;
	}

	static Atlas Build(ShellFont f, Font face)
	{
		int s = f.Height * Scale;
		var cells = new Dictionary<char, Rect2>();
		var placed = new List<(char Ch, int X, int Y)>();
		// Example: a font 12 pixels high gives s = 96 and rows 112 apart, with 8 pixels of padding
		// above and below each cell.
		int x = Pad, y = Pad, rowH = s + 2 * Pad;
		for (int ch = 33; ch < 256; ch++)
			if (f.Glyph((char)ch) is (var w, _))
			{
				int cw = w * Scale;
				if (x + cw + Pad > AtlasWidth)
				{ x = Pad; y += rowH; }
				placed.Add(((char)ch, x, y));
				cells[(char)ch] = new Rect2(x, y, cw, s);
				x += cw + 2 * Pad;
			}
		// Layout runs first so the final y gives the exact atlas height before any pixels are
		// allocated.
		int h = AtlasWidth, height = y + rowH;
		var rgba = new byte[h * height * 4];
		// Colour is white everywhere and only alpha carries ink, so the draw colour alone decides
		// the tint.
		for (int i = 0; i < rgba.Length; i += 4)
			rgba[i] = rgba[i + 1] = rgba[i + 2] = 255;
		foreach (var (ch, ax, ay) in placed)
		{
			var (gw, px) = f.Glyph(ch).Value;
			// A glyph with no inked pixels keeps its cell but stays fully transparent.
			if (InkBox(px, gw, f.Height, f.Key) is not { } box)
				continue;
			// The ink box is measured in bitmap pixels, so scaling it by 8 places the vector
			// raster exactly over the bitmap's inked area within the cell.
			int bw = box.Size.X * Scale, bh = box.Size.Y * Scale;
			byte[] fit = null;
			if (Circled.TryGetValue((f.Record, ch), out char letter))
				fit = Ringed(face, letter, bw, bh);
			else if (face.HasChar(ch) && Raster(face, ch.ToString()) is { } r)
				fit = Fit(r, bw, bh);
			if (fit != null)
			{
				for (int yy = 0; yy < bh; yy++)
					for (int xx = 0; xx < bw; xx++)
						rgba[((ay + box.Position.Y * Scale + yy) * h + ax + box.Position.X * Scale + xx) * 4 + 3] =
							fit[yy * bw + xx];
			}
			else
			{
				// Guards the division below against an ink value of zero.
				int ink = Math.Max(1, f.InkValue);
				for (int yy = 0; yy < f.Height * Scale; yy++)
					for (int xx = 0; xx < gw * Scale; xx++)
					{
						// Integer division by Scale repeats each bitmap pixel as an 8x8 block; key
						// pixels stay transparent. Example: with InkValue 4, a pixel value of 2
						// gives alpha 127.
						byte v = px[yy / Scale * gw + xx / Scale];
						if (v != f.Key)
							rgba[((ay + yy) * h + ax + xx) * 4 + 3] = (byte)Math.Clamp(255 * v / ink, 0, 255);
					}
			}
		}
		// mipmaps: the atlas is drawn minified
		var img = Image.CreateFromData(h, height, false, Image.Format.Rgba8, rgba);
		img.GenerateMipmaps();
		return new Atlas { Texture = ImageTexture.CreateFromImage(img), Cells = cells };
	}

	// the face's 'O' with a letter inset inside it, both fitted to the box
	static byte[] Ringed(Font face, char letter, int tw, int th)
	{
		if (Raster(face, "O") is not { } caseAll || Raster(face, letter.ToString()) is not { } caseInset)
			return null;
		var outer = Fit(caseAll, tw, th);
		// Example: a 26x22 box gives ow = 9 and oh = 5, so the letter is fitted to 10x12 at (9,
		// 5). It is merged with max so the ring's ink is not erased.
		int ow = tw * 9 / 26, oh = th * 5 / 22;
		int iw = tw - ow - tw * 7 / 26, ih = th - 2 * oh;
		var glyph = Fit(caseInset, iw, ih);
		for (int yy = 0; yy < ih; yy++)
			for (int xx = 0; xx < iw; xx++)
			{
				int i = (oh + yy) * tw + ow + xx;
				outer[i] = Math.Max(outer[i], glyph[yy * iw + xx]);
			}
		return outer;
	}

	// a caption in the loaded face, fitted to its box at 8x
	public static ImageTexture Caption(string text, int w, int h)
	{
		if (Captions.TryGetValue((text, w, h), out var hit))
			return hit;
		ImageTexture tex = null;
		// The raster is cropped to its ink before it is stretched, so the text fills the whole box
		// whatever its spacing.
		if (_lee is not null && Raster(_lee, text) is var raw && raw is not null)
		{
			int w8 = w * Scale, h8 = h * Scale;
			var fit = Fit(raw.Value, w8, h8);
			var gold = new byte[w8 * h8 * 4];
			for (int i = 0; i < fit.Length; i++)
			{
				gold[i * 4] = gold[i * 4 + 1] = gold[i * 4 + 2] = 255;
				gold[i * 4 + 3] = fit[i];
			}
			var img = Image.CreateFromData(w8, h8, false, Image.Format.Rgba8, gold);
			img.GenerateMipmaps();
			tex = ImageTexture.CreateFromImage(img);
		}
		return Captions[(text, w, h)] = tex;
	}

	// a text's raster in bold ARIAL, hinted at a given size or unhinted at RenderSize;
	// null where the text does not render in the face
	static (byte[] Px, int W, int H)? LabelRaster(string text, int px = 0)
	{
		if (LabelInk.TryGetValue((text, px), out var hit))
			return hit;
		// Both bold faces are requested only once, even if that fails, so a missing font is not
		// fetched on every call.
		if (!_arialBoldTried)
		{
			_arialBoldTried = true;
			_arialBold = HdAssets.Arial(true, TextServer.FontAntialiasing.Gray, TextServer.Hinting.None);
			_arialBoldHinted = HdAssets.Arial(true, TextServer.FontAntialiasing.Gray, TextServer.Hinting.Light);
		}
		var face = px > 0 ? _arialBoldHinted : _arialBold;
		return LabelInk[(text, px)] = face is null ? null : Raster(face, text, px > 0 ? px : RenderSize);
	}

	// the label's width per height; null where it's unknown
	public static float? LabelAspect(string text)
	{
		// Taken from the ink-cropped raster at RenderSize, so this is the aspect of the inked
		// area, not of the advance.
		if (LabelRaster(text) is not (_, var w, var h))
			return null;
		return (float)w / h;
	}

	public static (byte[] Px, int W, int H)? LabelPixels(string text, int px) =>
		px > 0 ? LabelRaster(text, px) : null;

	public static ImageTexture Label(string text, int w, int h)
	{
		if (Labels.TryGetValue((text, w, h), out var hit))
			return hit;
		ImageTexture tex = null;
		if (LabelRaster(text) is (var raw, var iw, var ih))
		{
			int w8 = w * Scale, h8 = h * Scale;
			var fit = Fit((raw, iw, ih), w8, h8);
			var ink = new byte[w8 * h8 * 4];
			for (int i = 0; i < fit.Length; i++)
			{
				ink[i * 4] = ink[i * 4 + 1] = ink[i * 4 + 2] = 255;
				ink[i * 4 + 3] = fit[i];
			}
			var img = Image.CreateFromData(w8, h8, false, Image.Format.Rgba8, ink);
			img.GenerateMipmaps();
			tex = ImageTexture.CreateFromImage(img);
		}
		return Labels[(text, w, h)] = tex;
	}

	// the bounding box of a bitmap's non-key pixels
	static Rect2I? InkBox(byte[] px, int w, int h, int key)
	{
		// Extremes start inverted; if no pixel differs from the key, x1 stays -1 and null is
		// returned.
		int x0 = w, y0 = h, x1 = -1, y1 = -1;
		for (int y = 0; y < h; y++)
			for (int x = 0; x < w; x++)
				if (px[y * w + x] != key)
				{
					x0 = Math.Min(x0, x);
					x1 = Math.Max(x1, x);
					y0 = Math.Min(y0, y);
					y1 = Math.Max(y1, y);
				}
		return x1 < 0 ? null : new Rect2I(x0, y0, x1 - x0 + 1, y1 - y0 + 1);
	}

	// an alpha-8 raster resized to a box, Lanczos
	static byte[] Fit((byte[] Px, int W, int H) r, int tw, int th)
	{
		var img = Image.CreateFromData(r.W, r.H, false, Image.Format.L8, r.Px);
		// The raster is treated as 8-bit luminance. Clamping to 1 keeps zero-size boxes valid, and
		// the returned bytes are one per target pixel.
		img.Resize(Math.Max(1, tw), Math.Max(1, th), Image.Interpolation.Lanczos);
		return img.GetData();
	}

	// a text shaped in a face and drawn from the face's own glyph textures, cropped to its ink;
	// null where the run leaves the face or draws nothing
	static (byte[] Px, int W, int H)? Raster(Font face, string s, int renderSize = RenderSize)
	{
		var srv = TextServerManager.GetPrimaryInterface();
		var line = new TextLine();
		// Shaping fails here if the face cannot take the string at this size.
		if (!line.AddString(s, face, renderSize))
			return null;
		var runs = new List<(byte[] Data, int W, int Bpp, Rect2I Src, Vector2I At)>();
		var texes = new Dictionary<(Rid Font, long Index), (byte[] Data, int W, int Bpp)>();
		float adv = 0;
		foreach (var g in srv.ShapedTextGetGlyphs(line.GetRid()))
		{
			int flags = g["flags"].AsInt32();
			// A glyph that is neither valid nor a space means the face lacks a character, so the
			// whole text is rejected.
			if ((flags & (int)TextServer.GraphemeFlag.Valid) == 0 && (flags & (int)TextServer.GraphemeFlag.Space) == 0)
				return null;
			var font = g["font_rid"].AsRid();
			long idx = g["index"].AsInt64();
			var size = new Vector2I(g["font_size"].AsInt32(), 0);
			var at = g["offset"].AsVector2();
			if (font.IsValid && (flags & (int)TextServer.GraphemeFlag.Space) == 0)
			{
				// Glyph textures are read back from the face's cache, and each texture's pixel
				// data is copied once per run and shared by its glyphs.
				long ti = srv.FontGetGlyphTextureIdx(font, size, idx);
				if (ti >= 0)
				{
					if (!texes.TryGetValue((font, ti), out var tex))
					{
						var image = srv.FontGetTextureImage(font, size, ti);
						if (image.IsCompressed())
							image.Decompress();
						int bpp = image.GetFormat() switch
						{
							Image.Format.L8 or Image.Format.R8 => 1,
							Image.Format.La8 or Image.Format.Rg8 => 2,
							Image.Format.Rgba8 => 4,
							_ => 0,
						};
						// Any other format is converted so the last channel of each pixel is still
						// its coverage.
						if (bpp == 0)
						{
							image.Convert(Image.Format.Rgba8);
							bpp = 4;
						}
						tex = texes[(font, ti)] = (image.GetData(), image.GetWidth(), bpp);
					}
					var uv = srv.FontGetGlyphUVRect(font, size, idx);
					var off = srv.FontGetGlyphOffset(font, size, idx);
					// The glyph lands at the pen position plus the shaped offset plus the glyph's
					// own bearing, rounded to whole pixels.
					runs.Add((tex.Data, tex.W, tex.Bpp, new Rect2I((Vector2I)uv.Position.Round(), (Vector2I)uv.Size.Round()),
						(Vector2I)(new Vector2(adv, 0) + at + off).Round()));
				}
			}
			adv += g["advance"].AsSingle();
		}
		if (runs.Count == 0)
			return null;
		// Offsets can be negative above the baseline, so the buffer origin is the smallest corner
		// over all glyphs.
		int x0 = runs.Min(q => q.At.X), y0 = runs.Min(q => q.At.Y);
		int w = runs.Max(q => q.At.X + q.Src.Size.X) - x0, h = runs.Max(q => q.At.Y + q.Src.Size.Y) - y0;
		if (w <= 0 || h <= 0)
			return null;
		var buf = new byte[w * h];
		foreach (var run in runs)
			for (int yy = 0; yy < run.Src.Size.Y; yy++)
				for (int xx = 0; xx < run.Src.Size.X; xx++)
				{
					// Reads the last byte of each source pixel: the luminance for L8, the alpha
					// for La8 and Rgba8. Out-of-range reads are skipped.
					int si = ((run.Src.Position.Y + yy) * run.W + run.Src.Position.X + xx) * run.Bpp + run.Bpp - 1;
					if (si < 0 || si >= run.Data.Length)
						continue;
					int di = (run.At.Y - y0 + yy) * w + run.At.X - x0 + xx;
					if (run.Data[si] > buf[di])
						buf[di] = run.Data[si];
				}
		// Overlapping glyphs were merged by max above; cropping to the inked area drops the empty
		// margins of the glyph textures.
		if (InkBox(buf, w, h, 0) is not { } ink)
			return null;
		var px = new byte[ink.Size.X * ink.Size.Y];
		for (int yy = 0; yy < ink.Size.Y; yy++)
			Array.Copy(buf, (ink.Position.Y + yy) * w + ink.Position.X, px, yy * ink.Size.X, ink.Size.X);
		return (px, ink.Size.X, ink.Size.Y);
	}
}
