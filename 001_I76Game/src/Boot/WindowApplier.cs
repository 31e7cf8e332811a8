using Godot;

namespace I76.Game.Boot;

/// <summary>Makes the window the settings say it should be &mdash; at start and
/// on change &mdash; and fits every size to the usable area of the screen it is
/// shown on.</summary>
public static class WindowApplier
{
	/// <summary>
	/// Resolution last applied; null before the first call, so the boot call always runs.
	/// </summary>
	private static string? _applied;

	/// <summary>Whether the command line sets the window itself; Godot applies
	/// those options on its own.</summary>
	private static bool CommandLineOwnsStart =>
		OS.GetCmdlineArgs().Any(a => a is "--windowed" or "-w" or "-f" or "-m" or "--fullscreen"
			or "--resolution" or "--maximized" or "--fullscreen-exclusive");

	/// <summary>The size of the current screen.</summary>
	public static (int, int) Desktop
	{
		get
		{
			var d = DisplayServer.ScreenGetSize(-1);
			return (d.X, d.Y);
		}
	}

	/// <summary><paramref name="atStart"/> is the first application at boot.
	/// <para>Nothing happens on a headless display, nor at start while the command
	/// line says something about the window.</para></summary>
	public static void Apply(I76.Game.Shell.ShellSettings s, bool atStart = false)
	{
		// At start the comparison is skipped, so the boot call applies even if _applied already
		// matches.
		if (!atStart && s.Resolution == _applied)
			return; // Settings changes that leave the resolution alone leave the window alone
		// Recorded before the headless and command-line early returns, so a later unchanged
		// setting still counts as applied.
		_applied = s.Resolution;
		if (DisplayServer.GetName() == "headless" || (atStart && CommandLineOwnsStart))
			return;
		// Not a size ("Desktop", or a string changed by hand): full screen, except at
		// start where the window is left as it came up
		if (WindowSizes.Parse(s.Resolution) is not { } size)
		{
			if (!atStart) DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen, 0);
			return;
		}

		// The usable rect leaves out task bars and docks; -1 means the screen the window is on.
		var usable = DisplayServer.ScreenGetUsableRect(-1);
		var (fw, fh) = WindowSizes.Fit(size, usable.Size.X, usable.Size.Y);
		// Mode is set windowed before sizing, since a size set while full screen would not show as
		// a window.
		DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed, 0);
		DisplayServer.WindowSetSize(new Vector2I(fw, fh), 0);
		// Centred within the usable area; a fitted size never exceeds it on a screen of at least
		// 320x200, so the offset is not negative there.
		DisplayServer.WindowSetPosition(
			usable.Position + (usable.Size - new Vector2I(fw, fh)) / 2, 0);
	}
}
