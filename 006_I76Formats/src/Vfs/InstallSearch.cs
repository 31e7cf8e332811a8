using I76.Formats.Installers;

namespace I76.Formats.Vfs;

/// <summary>
/// Find a game install - a folder holding a play ZFS (<c>I76.ZFS</c>) or Nitro's split set (<c>nitro.zfs</c>).
/// One definition for every caller: GUI, CLI and MCP once each carried their own copy with a "zfsrips" guess
/// that only ever named the launcher's output folder, not any real install (they all asked for what they had
/// just looked in). The check is the archive itself (<see cref="GameInstall.ZfsPath"/>), never a fixed
/// candidate list, so every install in existence qualifies.
///
/// Order is the caller's responsibility - an explicit option, then the environment, then auto-discovery that
/// goes UP-TREE rather than by a made-up name and never down-tree to a sibling.
/// </summary>
public static class InstallSearch
{
    /// <summary>
    /// True when <paramref name="dir"/> holds a play archive (<c>I76.ZFS</c>, or Nitro's split
    /// <c>nitro.zfs</c>/<c>zip0..5.zip</c> that <see cref="GameInstall"/> reassembles whole). The ZFS's own
    /// detection, not a made-up list of install folder names - which is exactly what the candidate checks
    /// that preceded it got wrong (they asked for "zfsrips", the launcher's output folder, so a folder
    /// holding the unpacked files still failed the search for all of those older ZFSes). Storage errors
    /// (a mapped network path offline) are just "not found".
    /// </summary>
    public static bool IsInstall(string dir)
    {
        // An empty path, or one that does not exist, is rejected before the constructor's disk
        // access.
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
        // The constructor's success is the test; only I/O and permission errors mean "no", and any
        // other exception escapes to the caller.
        try { _ = new GameInstall(dir); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Find an install by the same rules everywhere: the explicit option, then <c>I76_INSTALL</c>, then the
    /// app's own folder and its parent (where every install variant keeps <c>install.xeh</c>), then the
    /// caller's extra candidates (default location, extractor output).
    /// </summary>
    /// <param name="exePath">The running executable - <c>Environment.ProcessPath</c>.
    /// <paramref name="checkedDirs"/> collects every directory examined, for the caller's error message.</param>
    public static string? Find(string? option, string? env, string? exePath,
        List<string>? checkedDirs = null, IEnumerable<string>? extracted = null)
    {
        // Candidate order is the priority: the explicit option, then the environment variable,
        // then the app folder, its parent, and the extras.
        var candidates = new List<string?> { option, env };

        var app = ExtractionPlaces.AppFolder(exePath);
        if (app != null)
        {
            candidates.Add(app);                 // <Game>/  (v77/v80/recopy) or <Game>/bin/<rig> (Nitro)
            // The parent is only added when AppFolder finds something; GetDirectoryName of a root
            // gives null, which the loop skips.
            candidates.Add(Path.GetDirectoryName(app));  // the app folder's parent
        }
        if (extracted != null) candidates.AddRange(extracted);

        foreach (var d in candidates)
        {
            // Null or empty candidates are skipped without being recorded in checkedDirs.
            if (string.IsNullOrEmpty(d)) continue;
            // Every candidate is recorded before it is checked, so the winning directory also
            // appears in the list.
            checkedDirs?.Add(d);
            if (IsInstall(d)) return d;
        }
        return null;
    }
}
