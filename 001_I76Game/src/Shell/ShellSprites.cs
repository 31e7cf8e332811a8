using System.Collections.Generic;
using Godot;
using I76.Formats.Shell;

namespace I76.Game.Shell;

// ShellFrame's placed sprites redrawn from the HD menu art, in the 640x480 space stretched over the window
// like the backdrop: a sprite with art of its own (sprites/BANK_INDEX, under nitro/ for the Nitro
// database) is hidden from the frame's picture and drawn here instead; redrawn only when the placed list
// changes
public sealed partial class ShellSprites : Control
{
	public required ShellFrame Frame { get; init; }
	public bool Nitro { get; init; }

	readonly Dictionary<(int Bank, int Index), ImageTexture?> _art = new();
	int _version = -1;

	public override void _Ready()
	{
		SetAnchorsPreset(LayoutPreset.FullRect);
		MouseFilter = MouseFilterEnum.Ignore;
		TextureFilter = TextureFilterEnum.LinearWithMipmaps;
		Frame.HasHdSprite = s => Art(s) is not null;
	}

	public override void _ExitTree()
	{
		// A later look may have no HD sprites; the frame then draws every sprite itself.
		Frame.HasHdSprite = null;
	}

	/// <summary>The sprite's HD art, loaded once per bank and index; null when the pack has none.</summary>
	ImageTexture? Art(Sprite s)
	{
		var key = (s.Bank, s.Index);
		if (_art.TryGetValue(key, out var tex)) return tex;
		var image = HdAssets.LoadImage(HdAssets.Find($"{(Nitro ? "nitro/" : "")}sprites/{s.Bank}_{s.Index}"));
		image?.GenerateMipmaps();
		return _art[key] = image is null ? null : ImageTexture.CreateFromImage(image);
	}

	public override void _Process(double delta)
	{
		if (Frame.PlacedVersion == _version) return;
		_version = Frame.PlacedVersion;
		QueueRedraw();
	}

	public override void _Draw()
	{
		var vp = GetViewportRect().Size;
		float s = Mathf.Min(vp.X / 640f, vp.Y / 480f);
		var off = (vp - new Vector2(640, 480) * s) / 2;
		foreach (var (sprite, x, y, rotated) in Frame.Placed)
		{
			if (Art(sprite) is not { } tex) continue;
			var dst = new Rect2(off + new Vector2(x, y) * s, new Vector2(sprite.Width, sprite.Height) * s);
			// A half turn is the same rectangle drawn with the art flipped both ways.
			if (rotated) dst = new Rect2(dst.End, -dst.Size);
			DrawTextureRect(tex, dst, false);
		}
	}
}
