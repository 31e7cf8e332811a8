namespace I76.Game.Boot;

/// <summary>Pure logic behind the Video panel's resolution choice: what it offers
/// and how it is spelled. Lives here, away from the panel's UI, so the rules are
/// testable without a screen.
/// <para>A <c>(width, height)</c> int pair, not a <c>Vector2I</c>.</para></summary>
public static class WindowSizes
{
	/// <summary>The sizes that can be offered, smallest first. Nothing is offered
	/// that the monitor is too small for.</summary>
	public static readonly (int, int)[] Common =
	[
		(800, 600), (1024, 768), (1280, 720), (1280, 960), (1366, 768),
		(1600, 900), (1920, 1080), (2560, 1080), (2560, 1440), (3440, 1440),
		(3840, 2160),
	];

	/// <summary>Whatever fits within the desktop, smallest first, less the desktop
	/// size itself &mdash; that is the Desktop choice.</summary>
	public static List<(int, int)> Offered(int desktopW, int desktopH)
	{
		// Keeps Common's order, so the result is smallest first as Common is listed.
		var l = new List<(int, int)>();
		foreach (var s in Common)
			if (s.Item1 <= desktopW && s.Item2 <= desktopH
					&& (s.Item1 != desktopW || s.Item2 != desktopH))
				l.Add(s);
		return l;
	}

	public static string Format(int w, int h) => $"{w}x{h}";

	/// <summary>Parses <c>WIDTHxHEIGHT</c>; <c>null</c> for anything else, which
	/// includes the empty string. <b>Bounds</b>: at least 320x200 and at most 16384
	/// on a side, so a hand-edited <c>99999x5</c> is not a thing the game may hand
	/// the window.</summary>
	public static (int, int)? Parse(string text)
	{
		if (string.IsNullOrWhiteSpace(text)) return null;
		// Lowercasing allows "1920X1080"; a third x or extra text makes more than two parts and
		// fails.
		var p = text.Trim().ToLowerInvariant().Split('x');
		// NumberStyles.None refuses signs and spaces, so " 1920 x1080" after the outer trim still
		// fails on the inner space.
		if (p.Length != 2
				|| !int.TryParse(p[0], System.Globalization.NumberStyles.None,
					System.Globalization.CultureInfo.InvariantCulture, out var w)
				|| !int.TryParse(p[1], System.Globalization.NumberStyles.None,
					System.Globalization.CultureInfo.InvariantCulture, out var h)
				|| w is < 320 or > 16384 || h is < 200 or > 16384)
			return null;
		return (w, h);
	}

	/// <summary>The entry after <paramref name="now"/>, cycling: <c>null</c> (the
	/// Desktop row) after the last one, and the first entry after Desktop.</summary>
	public static (int, int)? Next(
			System.Nullable<(int, int)> now, int desktopW, int desktopH)
	{
		var l = Offered(desktopW, desktopH);
		if (now is null)
			return l.Count > 0 ? l[0] : null;
		// Tuple equality is by value, so a size taken from settings matches its list entry.
		var i = l.IndexOf(now.Value);
		if (i >= 0)
			return i + 1 < l.Count ? l[i + 1] : null;
		// A size not on the list moves to the first offered one larger than it.
		foreach (var s in l)
			if ((long)s.Item1 * s.Item2 > (long)now.Value.Item1 * now.Value.Item2)
				return s;
		return null;
	}

	/// <summary>What the choice is called in the panel: <c>Desktop</c> for full screen.</summary>
	public static string Label(System.Nullable<(int, int)> size)
		=> size is { } s ? Format(s.Item1, s.Item2) : "Desktop";

	/// <summary><paramref name="size"/> bounded by the screen it is shown on, with
	/// the screen taken as at least 320x200.</summary>
	public static (int, int) Fit((int, int) size, int screenW, int screenH)
		=> (System.Math.Min(size.Item1, System.Math.Max(screenW, 320)),
			System.Math.Min(size.Item2, System.Math.Max(screenH, 200)));
}
