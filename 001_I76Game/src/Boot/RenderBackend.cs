/*
 * Reports the active Godot rendering method, treats "gl_compatibility" as the compatibility
 * renderer, and formats a one-line description with the adapter's API version and name.
 */
using Godot;

namespace I76.Game.Boot;

public static class RenderBackend
{
	public const string Notice = "NO VULKAN OR D3D12 DRIVER FOUND. COMPATIBILITY MODE: SOME EFFECTS ARE OFF.";

	public static string Method => RenderingServer.GetCurrentRenderingMethod();

	public static bool Compatibility => Method == "gl_compatibility";

	public static bool NoticeShown { get; set; }

	public static string Describe() =>
		$"renderer: {Method} ({RenderingServer.GetVideoAdapterApiVersion()}, {RenderingServer.GetVideoAdapterName()})";
}
