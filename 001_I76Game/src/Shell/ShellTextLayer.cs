/*
 * Draws the shell frame's glyph and caption boxes, laid out in 640x480 space, letterboxed into the
 * viewport. A redraw is queued only when the frame's text version changes. Each box draws either a
 * whole caption or label texture or one atlas cell, tinted from the frame palette.
 */
using Godot;
using I76.Formats.Shell;

namespace I76.Game.Shell;

// ShellFrame's HD text boxes in the 640x480 space, stretched over whatever viewport the nav window has,
// and redrawn only when the frame's text layer changes (version) rather than every window frame
public sealed partial class ShellTextLayer : Control
{
	public required ShellFrame Frame { get; init; }

	/// <summary>
	/// Starts at -1 so the first _Process always queues a draw.
	/// </summary>
	int _version = -1;

	public override void _Ready()
	{
		SetAnchorsPreset(LayoutPreset.FullRect);
		MouseFilter = MouseFilterEnum.Ignore;
		TextureFilter = TextureFilterEnum.LinearWithMipmaps;
	}

	public override void _Process(double delta)
	{
		if (Frame.TextVersion == _version)
			return;
		_version = Frame.TextVersion;
		QueueRedraw();
	}

	public override void _Draw()
	{
		var vp = GetViewportRect().Size;
		// Example: a 1280x720 viewport gives s = 1.5 and an offset of (160, 0), which centres
		// 960x720.
		float s = Mathf.Min(vp.X / 640f, vp.Y / 480f);
		var off = (vp - new Vector2(640, 480) * s) / 2;
		var pal = Frame.Palette;
		foreach (var g in Frame.Glyphs)
		{
			var box = new Rect2(g.Box.Position, g.Box.Size);
			var part = new Rect2(g.Shown.Position, g.Shown.Size);
			Rect2 Sub(Rect2 src)
			{
				// Source pixels per box unit, such as 8 for an atlas cell, so only the shown part
				// of a clipped box is sampled.
				var k = src.Size / box.Size;
				return new Rect2(src.Position + (part.Position - box.Position) * k, part.Size * k);
			}
			var dst = new Rect2(off + part.Position * s, part.Size * s);
			var color = Color.Color8(pal[g.Ink * 3], pal[g.Ink * 3 + 1], pal[g.Ink * 3 + 2]);
			if (g.Caption != null)
			{
				var captionAtlas = g.Label
					? ShellGlyphs.Label(g.Caption, g.Box.Size.X, g.Box.Size.Y)
					: ShellGlyphs.Caption(g.Caption, g.Box.Size.X, g.Box.Size.Y);
				if (captionAtlas != null)
					DrawTextureRectRegion(captionAtlas, dst, Sub(
						new Rect2(Vector2.Zero, captionAtlas.GetSize())), color);
				continue;
			}
			if (g.Font == null)
				continue;
			var atlas = ShellGlyphs.For(g.Font);
			if (atlas == null || !atlas.Cells.TryGetValue(g.Ch, out var cell))
				continue;
			DrawTextureRectRegion(atlas.Texture, dst, Sub(cell), color);
		}
	}
}
