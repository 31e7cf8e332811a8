/*
 * Maps the render-scale setting to a 3D resolution scale and MSAA level and applies the scale to
 * the root window. It subscribes once to SizeChanged, so a resize recomputes the scale from the
 * stored choice.
 */
using Godot;
using I76.Game.Shell;
using System;

namespace I76.Game.Boot;

public static class RenderScale
{
	/// 3840x2160: the 3D resolution is never scaled above this many pixels.
	public const long MaxPixels = 8294400L;

	public static readonly int[] Percents = [100, 150, 200];
	public static readonly string[] Names = ["100%", "150%", "200%"];
	public static readonly string[] AntiAliasing = ["Off", "2x", "4x", "8x"];

	static int _choice;
	static bool _watching;

	/// <summary>
	/// A null percent, or one not in Percents, gives index 0 (100%).
	/// </summary>
	public static int Parse(int? percent)
	{
		if (percent is { } value)
		{
			var index = Array.IndexOf(Percents, value);
			if (index >= 0)
			{
				return index;
			}
		}
		return 0;
	}

	public static float Scale(int choice) => Percents[Math.Clamp(choice, 0, Percents.Length - 1)] / 100f;

	public static Viewport.Msaa Msaa(int choice, bool compatibility) => choice switch
	{
		<= 0 => Viewport.Msaa.Disabled,
		1 => Viewport.Msaa.Msaa2X,
		2 => Viewport.Msaa.Msaa4X,
		_ => compatibility ? Viewport.Msaa.Msaa4X : Viewport.Msaa.Msaa8X,
	};

	/// <summary>
	/// For example, at 1920x1080 there are 2073600 pixels; sqrt(8294400/2073600) = 2, so 200%
	/// stays. At 3840x2160 the ratio is 1, so 200% is capped to 1. Scales at or below 1, and empty
	/// sizes, return at least 1.
	/// </summary>
	public static float Capped(float scale, Vector2I size)
	{
		var pixels = (long)size.X * size.Y;
		if (pixels <= 0 || scale <= 1f)
		{
			return Math.Max(1f, scale);
		}
		return Math.Clamp(MathF.Sqrt((float)MaxPixels / pixels), 1f, scale);
	}

	public static void Apply(ShellSettings s)
	{
		if (Engine.GetMainLoop() is not SceneTree { Root: { } root })
		{
			return;
		}
		_choice = s.RenderScale;
		if (!_watching)
		{
			_watching = true;
			root.SizeChanged += () => Set(root);
		}
		Set(root);
	}

	static void Set(Window root)
	{
		root.Scaling3DMode = Viewport.Scaling3DModeEnum.Bilinear;
		root.Scaling3DScale = Capped(Scale(_choice), root.Size);
	}
}
