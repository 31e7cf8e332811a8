/*
 * Finds which Interstate '76 games are available, either as an install directory or as a GOG setup
 * executable, and picks one of them. Discover classifies each candidate directory with InstallKind
 * and scans the installer folders through FindInstallers. FindInstallers classifies each
 * setup*.exe by its file name first and, for generic names, by opening the installer itself. The
 * results come back as AvailableGame records in a fixed order, I76 then Nitro, and Pick chooses
 * among them.
 */
namespace I76.Formats.Installers;

/// <summary>
/// An install directory takes precedence: Discover fills InstallerPath and InstallerBytes only when
/// InstallDir is null.
/// </summary>
public sealed record AvailableGame(GogGame Game, string? InstallDir, string? InstallerPath, long InstallerBytes)
{
    public bool Installed => InstallDir is not null;

    public string Title => Game == GogGame.Nitro ? "Interstate '76 Nitro Pack" : "Interstate '76";

    public string ShellDatabaseName => Game == GogGame.Nitro ? "database.tvf" : "DATABASE.MW2";
}

public static class GameDiscovery
{
    public static GogGame? InstallerKindByName(string path)
    {
        string name = Path.GetFileName(path).ToLowerInvariant();
        // Only names shaped like setup_*.exe count, and any name containing galaxy is rejected
        // even if it also names the game.
        if (!name.StartsWith("setup_") || !name.EndsWith(".exe") || name.Contains("galaxy"))
        {
            return null;
        }
        // Nitro is tested before the I76 words, so setup_interstate_76_nitro.exe gives Nitro
        // rather than I76.
        if (name.Contains("nitro"))
        {
            return GogGame.Nitro;
        }
        return name.Contains("interstate76") || name.Contains("interstate_76") || name.Contains("i76")
            ? GogGame.I76
            : null;
    }

    public static GogGame? InstallerKind(string path)
    {
        if (InstallerKindByName(path) is { } kind)
        {
            return kind;
        }
        // Names that failed the strict check but still look like setup*.exe, such as setup.exe,
        // are classified by reading the installer's contents. A read or format error gives null
        // rather than throwing.
        string name = Path.GetFileName(path).ToLowerInvariant();
        if (!name.StartsWith("setup") || !name.EndsWith(".exe") || name.Contains("galaxy"))
        {
            return null;
        }
        try
        {
            return GogInstaller.Open(path).Game;
        }
        catch (Exception ex) when (ex is InstallerException or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return null;
        }
    }

    public static GogGame? InstallKind(string dir)
    {
        // Only a directory that InstallSearch accepts is opened, and an I/O failure while reading
        // it yields null.
        if (!Vfs.InstallSearch.IsInstall(dir))
        {
            return null;
        }
        try
        {
            return new Vfs.GameInstall(dir).IsNitro ? GogGame.Nitro : GogGame.I76;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static Dictionary<GogGame, string> FindInstallers(IEnumerable<string> folders)
    {
        var found = new Dictionary<GogGame, string>();
        foreach (string folder in folders.Where(f => !string.IsNullOrEmpty(f)).Distinct())
        {
            IEnumerable<string> files;
            try
            {
                files = Directory.Exists(folder)
                    ? Directory.EnumerateFiles(folder, "setup*.exe").ToList()
                    : [];
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            // Descending name order makes the highest-sorting installer per game win within a
            // folder, so setup_i76_2.exe beats setup_i76_1.exe. Across folders, the earlier
            // folder's match is kept because existing keys are never overwritten.
            foreach (string path in files.OrderByDescending(x => Path.GetFileName(x), StringComparer.OrdinalIgnoreCase))
            {
                if (InstallerKind(path) is not { } kind)
                {
                    continue;
                }
                if (!found.ContainsKey(kind))
                {
                    found[kind] = path;
                }
            }
        }
        return found;
    }

    public static List<AvailableGame> Discover(
        IEnumerable<string> installs, IEnumerable<string> installerFolders)
    {
        var installed = new Dictionary<GogGame, string>();
        foreach (string dir in installs)
        {
            if (string.IsNullOrEmpty(dir))
            {
                continue;
            }
            if (InstallKind(dir) is { } kind)
            {
                // TryAdd keeps the first directory of each kind, and later duplicates are ignored.
                installed.TryAdd(kind, dir);
            }
        }
        Dictionary<GogGame, string> packages = FindInstallers(installerFolders);
        var games = new List<AvailableGame>();
        foreach (var kind in new[] { GogGame.I76, GogGame.Nitro })
        {
            installed.TryGetValue(kind, out string? dir);
            packages.TryGetValue(kind, out string? package);
            if (dir is null && package is null)
            {
                continue;
            }
            long size = 0;
            // The installer's size is measured only when it would be offered instead of an
            // install. If the file can't be opened, the size stays 0.
            if (dir is null && package is not null)
            {
                try
                {
                    using FileStream stream = File.OpenRead(package);
                    size = stream.Length;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
            games.Add(new AvailableGame(kind, dir, dir is null ? package : null, size));
        }
        return games;
    }

    public static (List<string> Tried, List<string> Deleted) Places(string exePath, string? localRoot)
    {
        string? appFolder = ExtractionPlaces.AppFolder(exePath);
        string? parent = appFolder is null ? null : Path.GetDirectoryName(appFolder);
        // Tried starts with the app folder and its parent, followed by ExtractionPlaces.All.
        // Deleted pairs the same two folders with localRoot.
        List<string> tried = [appFolder!, parent!, ..ExtractionPlaces.All(exePath, localRoot)];
        return (tried, [appFolder!, parent!, localRoot!]);
    }

    public static AvailableGame? Pick(IReadOnlyList<AvailableGame> games, GogGame? want, out string? error)
    {
        error = null;
        if (games.Count == 0)
        {
            error = "no game found";
            return null;
        }
        if (want is { } w)
        {
            AvailableGame? found = games.FirstOrDefault(x => x.Game == w);
            if (found is null)
            {
                error = (w == GogGame.Nitro ? "Interstate '76 Nitro Pack" : "Interstate '76")
                    + " was not found";
            }
            return found;
        }
        // With no preference, the first game is returned, which is I76 whenever Discover found it,
        // since Discover lists I76 before Nitro.
        return games[0];
    }
}
