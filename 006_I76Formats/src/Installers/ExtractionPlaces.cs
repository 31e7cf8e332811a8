namespace I76.Formats.Installers;

/// <summary>
/// Where I26 unpacks a game's install itself: beside the app bundle for a release
/// build when that folder is usable, else in the app's own local data folder.
/// </summary>
public static class ExtractionPlaces
{
    /// <summary>The folder holding the app bundle when the binary sits in
    /// X.app/Contents/MacOS, else the binary's own folder. Null without a path.</summary>
    public static string? AppFolder(string? exePath)
    {
        if (string.IsNullOrEmpty(exePath)) return null;
        var dir = Path.GetDirectoryName(Path.GetFullPath(exePath));
        if (dir == null) return null;
        var d = new DirectoryInfo(dir);
        // Only X.app/Contents/MacOS counts as a bundle; then the folder holding X.app is returned.
        if (d.Name == "MacOS" && d.Parent is { Name: "Contents" } c && c.Parent is { Name: var x } a && x.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
            return a.Parent?.FullName;
        return dir;
    }

    /// <summary>A development build: the Godot editor, or its /nix/store executable.</summary>
    public static bool IsDevBinary(string? exePath)
    {
        // Without a path the binary is counted as a dev binary, so nothing is ever unpacked beside
        // it.
        if (string.IsNullOrEmpty(exePath)) return true;
        var full = Path.GetFullPath(exePath);
        return Path.GetFileName(full).Contains("godot", StringComparison.OrdinalIgnoreCase)
            || full.StartsWith("/nix/store/", StringComparison.Ordinal);
    }

    /// <summary>Where a bundled installer unpacks its game inside the app folder:
    /// the sibling of the app, named by the game's GOG folder name.
    /// Null for a dev binary.</summary>
    public static string? Inside(string? exePath, GogGame g)
    {
        if (IsDevBinary(exePath)) return null;
        var app = AppFolder(exePath);
        return app == null ? null : Path.Combine(app, GogInstaller.DefaultFolderName(g));
    }

    /// <summary>Beside the saved copy, in the app's own data folder.</summary>
    public static string Local(string localRoot, GogGame g) => Path.Combine(localRoot, GogInstaller.DefaultFolderName(g));

    /// <summary>First workable place for a game's copy: the sibling when the app is an
    /// official release and the disk has room, else <see cref="Local"/>.
    /// <paramref name="bytes"/> is the size needed; 0 when unstated.</summary>
    public static string Choose(GogGame g, string? exePath, string localRoot, long bytes = 0)
    {
        var inside = Inside(exePath, g);
        if (inside != null)
        {
            if (Path.GetDirectoryName(inside) is { } parent && CanWriteIn(parent) && IsFreeOrOurs(inside)
                && (bytes <= 0 || GogInstaller.FreeSpace(parent) is not { } space || space >= bytes))
                return inside;
        }
        return Local(localRoot, g);
    }

    /// <summary>Nothing is there, or the folder is empty/one of ours - never one that
    /// already holds a copy I26 did not make.</summary>
    public static bool IsFreeOrOurs(string dir)
    {
        try
        {
            // A plain file at that path makes it unusable.
            if (!Directory.Exists(dir)) return !File.Exists(dir);
            return File.Exists(Path.Combine(dir, "i26-installer.txt")) || !Directory.EnumerateFileSystemEntries(dir).Any();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Can this parent hold a game folder: is it really writable. Asked of the
    /// filesystem itself, by creating and deleting a probe file, rather than of a mode bit.</summary>
    public static bool CanWriteIn(string? parent)
    {
        try
        {
            if (!Directory.Exists(parent)) return false;
            // The process id in the name keeps two running copies from colliding on the same probe
            // file.
            var probe = Path.Combine(parent!, ".i26-write-test-" + Environment.ProcessId);
            using (File.Create(probe)) { }
            File.Delete(probe);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>The sibling folders first, then the local data folders.</summary>
    public static List<string> All(string? exePath, string localRoot)
    {
        var dirs = new List<string>();
        foreach (var g in new[] { GogGame.I76, GogGame.Nitro })
            if (Inside(exePath, g) is { } i) dirs.Add(i);
        foreach (var g in new[] { GogGame.I76, GogGame.Nitro })
            dirs.Add(Local(localRoot, g));
        return dirs;
    }
}
