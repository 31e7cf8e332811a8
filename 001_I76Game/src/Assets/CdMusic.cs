using I76.Formats.Vfs;

namespace I76.Game.Assets;

/// <summary>A disc's original music track by the game's own numbering, and the
/// <c>.mp3</c> file it is found in.</summary>
public static class CdMusic
{
	/// <summary>The file a disc track plays as: tracks 3, 15, 16 and 17 are filed
	/// under other numbers, every other track under its own.</summary>
	public static int FileFor(int discTrack) => discTrack switch
	{
		3 => 16,
		15 => 17,
		16 => 15,
		17 => 3,
		_ => discTrack,
	};

	/// <summary>Path of the <c>.mp3</c> behind a disc track in the install's music
	/// folder, the filename matched case-insensitively; <c>null</c> below track 2,
	/// without a music folder or without the file.</summary>
	public static string? Path(GameInstall install, int discTrack)
	{
		// Track 1 is the data track on the disc, so music starts at 2.
		if (discTrack < 2) return null;
		if (install.FindDir("music") is not { } dir)
			return null;
		// The game's own numbering; Nitro's disk files are already track-numbered.
		var file = $"{(install.IsNitro ? discTrack : FileFor(discTrack))}.mp3";
		// Lists the folder rather than building a path so "3.MP3" is found on case-sensitive file
		// systems.
		return Directory.EnumerateFiles(dir).FirstOrDefault(f =>
			System.IO.Path.GetFileName(f).Equals(file, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>The highest disc track from 3 to 40 present as a file; 2 when
	/// none is.</summary>
	public static int LastTrack(GameInstall install)
	{
		// Scans downward so the first hit is the highest; each step lists the music folder again.
		for (var t = 40; t > 2; t--)
			if (Path(install, t) is not null)
				return t;
		return 2;
	}
}
