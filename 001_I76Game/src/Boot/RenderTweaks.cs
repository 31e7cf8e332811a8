/*
 * Lets environment variables override SSAO, sun shadows, the shadow atlas and 3D MSAA for the
 * modern renderer. Empty variables count as unset, numbers that fail to parse are ignored, and
 * unrecognised split or MSAA values fall back to four splits and 4x.
 */
using Godot;
using System.Globalization;

namespace I76.Game.Boot;

public static class RenderTweaks
{
	static string Env(string name)
	{
		var value = System.Environment.GetEnvironmentVariable(name);
		return string.IsNullOrEmpty(value) ? null : value;
	}

	public static void ApplyModern(Godot.Environment env, DirectionalLight3D sun, Viewport vp)
	{
		if (Env("I76_SSAO") == "0")
		{
			env.SsaoEnabled = false;
		}
		if (Env("I76_SHADOWS") == "0")
		{
			sun.ShadowEnabled = false;
		}
		// The distance is parsed with the invariant culture, so "1.5" reads the same on every
		// locale.
		if (float.TryParse(Env("I76_SHADOW_DIST"), CultureInfo.InvariantCulture, out var distance))
		{
			sun.DirectionalShadowMaxDistance = distance;
		}
		if (Env("I76_SHADOW_SPLITS") is { } splits)
		{
			sun.DirectionalShadowMode = splits switch
			{
				"1" => DirectionalLight3D.ShadowMode.Orthogonal,
				"2" => DirectionalLight3D.ShadowMode.Parallel2Splits,
				_ => DirectionalLight3D.ShadowMode.Parallel4Splits,
			};
		}
		if (int.TryParse(Env("I76_SHADOW_ATLAS"), out var atlas))
		{
			RenderingServer.DirectionalShadowAtlasSetSize(atlas, true);
		}
		if (Env("I76_MSAA") is { } msaa)
		{
			vp.Msaa3D = msaa switch
			{
				"0" => Viewport.Msaa.Disabled,
				"2" => Viewport.Msaa.Msaa2X,
				"8" => Viewport.Msaa.Msaa8X,
				_ => Viewport.Msaa.Msaa4X,
			};
		}
	}
}
