using System.Diagnostics;
using System.Globalization;
using I76.Formats.Vfs;

namespace I76.Formats.Installers;

/// <summary>
/// A GOG offline installer (Inno Setup) for Interstate '76 or the Nitro Pack, read completely: the
/// files it installs under {app}, and their extraction into a folder.
/// <see cref="ExtractTo"/> never writes into a directory that appears to hold a game install, unless
/// that install was extracted there by this class; resuming into our own extraction is allowed.
/// </summary>
public sealed class GogInstaller
{
    public const string MarkerName = "i26-installer.txt";

    public InnoSetup Setup { get; }
    public GogGame Game { get; }

    /// <summary>Every file the installer places under {app}, one entry per path, ordered by path.</summary>
    public IReadOnlyList<GogEntry> Entries { get; }
    public IEnumerable<GogEntry> Wanted => Entries.Where(e => e.Wanted);
    public long WantedBytes => Wanted.Sum(e => (long)e.Data.FileSize);

    public string Title => Game == GogGame.Nitro ? "Interstate '76 Nitro Pack" : "Interstate '76";

    /// <summary>The default folder name for an install of the game.</summary>
    public static string DefaultFolderName(GogGame g) => g == GogGame.Nitro ? "nitro" : "i76";

    /// <summary>The folder the installer itself would use inside the one chosen.</summary>
    public static string SubfolderName(GogGame g) => g == GogGame.Nitro ? "Interstate76-Nitro" : "Interstate76";

    /// <summary>
    /// Where an interactive install actually writes: a missing or empty folder, or one holding our own
    /// extraction marker, is the game folder itself; any other folder is treated as a parent.
    /// </summary>
    public static string TargetIn(string chosen, GogGame g) =>
        Directory.Exists(chosen) && !File.Exists(Path.Combine(chosen, MarkerName))
                                 && Directory.EnumerateFileSystemEntries(chosen).Any()
            ? Path.Combine(chosen, SubfolderName(g))
            : chosen;

    private GogInstaller(InnoSetup setup, GogGame game, List<GogEntry> entries)
    {
        Setup = setup; Game = game; Entries = entries;
    }

    /// <summary>Files we never extract, with the reason; null means the file is game data</summary>
    public static string? SkipReason(string rel)
    {
        string[] parts = rel.Split('/');
        string name = parts[^1];
        // Only a top-level folder counts; a file named like these folders, or a deeper folder of
        // the same name, is not skipped by this rule.
        if (parts.Length > 1 && SkipDirs.Contains(parts[0]))
        {
            return $"{parts[0]}/ (launcher, network or editor files)";
        }
        if (name.StartsWith("goggame", StringComparison.OrdinalIgnoreCase))
        {
            return "GOG Galaxy";
        }
        if (name.StartsWith("unins", StringComparison.OrdinalIgnoreCase))
        {
            return "uninstaller";
        }
        // The games' own executables and shell libraries are kept only at the top level, before
        // the extension test would drop them as .exe or .dll.
        if (KeepBinaries.Contains(name) && parts.Length == 1)
        {
            return null; // the games' own executables and shell libraries
        }
        string ext = Path.GetExtension(name);
        return SkipExts.Contains(ext) ? $"{ext} (not game data)" : null;
    }

    /// <summary>
    /// The {app}-relative form of a <c>[Files]</c> Destination: its components checked on the way in,
    /// then rejoined with '/'. Null for destinations outside {app} (system DLLs, help files).
    /// </summary>
    public static string? AppRelative(string destination)
    {
        if (!destination.StartsWith(@"{app}\", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // The limit of 47 pieces caps how deep a destination can go; RemoveEmptyEntries also folds
        // doubled or trailing backslashes away.
        string[] parts = destination[@"{app}\".Length..].Split('\\', 47, StringSplitOptions.RemoveEmptyEntries);
        // A destination with no name, or with a component that could leave {app} or isn't a valid
        // file name, is not installed
        return parts.Length == 0
               || parts.Any(p => p is "." or ".." || p.Any(c => c < ' ' || "\"*:<>?|\\/".Contains(c)))
            ? null
            : string.Join('/', parts);
    }

    public static GogInstaller Open(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"{path} doesn't exist", path);
        }
        InnoSetup setup = InnoSetup.Open(path);
        // A path can be installed more than once (one copy per language); keep the preferred entry
        // for each path and order by path
        Dictionary<string, (InnoFile F, string Rel)> byPath = new(StringComparer.OrdinalIgnoreCase);
        foreach (InnoFile f in setup.Files)
        {
            // Only files stored in the installer's own data and installed under {app}
            if (f.External || f.Location >= setup.Data.Count || AppRelative(f.Destination) is not { } rel)
            {
                continue;
            }
            // Ties keep the first entry seen; a later entry replaces it only with a strictly
            // higher preference.
            if (!byPath.TryGetValue(rel, out (InnoFile F, string Rel) prev)
                || Preference(prev.F) < Preference(f))
            {
                byPath[rel] = (f, rel);
            }
        }
        List<GogEntry> entries = byPath.Values.OrderBy(x => x.Rel, StringComparer.OrdinalIgnoreCase)
                                       .Select(x => new GogEntry(x.Rel, setup.Data[x.F.Location], SkipReason(x.Rel)))
                                       .ToList();
        GogGame game;
        // I76.ZFS is tested first, so an installer holding both archives counts as the original
        // game.
        if (entries.Any(e => string.Equals(e.RelativePath, "I76.ZFS", StringComparison.OrdinalIgnoreCase)))
        {
            game = GogGame.I76;
        }
        else if (entries.Any(e => string.Equals(e.RelativePath, "nitro.zfs", StringComparison.OrdinalIgnoreCase)))
        {
            game = GogGame.Nitro;
        }
        else
        {
            throw new InstallerException(InstallerError.NotTheGame,
                $"{Path.GetFileName(path)} (\"{setup.Header.AppName}\") doesn't contain " +
                "Interstate '76 or the Nitro Pack (no I76.ZFS or nitro.zfs).");
        }
        return new GogInstaller(setup, game, entries);
    }

    /// <summary>
    /// One payload file's bytes, decompressed from the installer. Null when the installer has no
    /// file at that path.
    /// </summary>
    public byte[]? ReadFile(string relativePath)
    {
        GogEntry? e = Entries.FirstOrDefault(x => string.Equals(x.RelativePath, relativePath, StringComparison.OrdinalIgnoreCase));
        if (e is null)
        {
            return null;
        }
        using MemoryStream ms = new();
        InnoExtractor.Run(Setup, [e.Data], (_, src) => src.CopyTo(ms));
        return ms.ToArray();
    }

    /// <summary>
    /// Which of several entries for one path is kept: a file for every language first, then one
    /// whose languages include English, then any other language's.
    /// </summary>
    private static int Preference(InnoFile f)
    {
        // An empty Languages string means the file is installed for every language, the highest
        // preference.
        if (f.Languages.Length != 0)
        {
            // Both spaces and commas are taken as separators, so "german, english" still yields
            // "english"; empty pieces from the double split simply don't match.
            return f.Languages.Split(' ', ',').Any(
                l => l.Equals("english", StringComparison.OrdinalIgnoreCase) || l.Equals("en", StringComparison.OrdinalIgnoreCase))
                ? 1 : 0;
        }
        return 2;
    }

    /// <summary>Free bytes on the drive holding <paramref name="dir"/>; null when it can't be told</summary>
    public static long? FreeSpace(string dir)
    {
        try
        {
            string full = Path.GetFullPath(dir);
            // The drive with the longest root that prefixes the path wins, so a path under
            // /mnt/data is measured on that mount rather than on /. Names are matched
            // case-insensitively only on Windows.
            DriveInfo? d = DriveInfo.GetDrives().Where(d => d.IsReady
                          && full.StartsWith(d.RootDirectory.FullName, OperatingSystem.IsWindows()
                              ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                          .MaxBy(d => d.RootDirectory.FullName.Length);
            return d?.AvailableFreeSpace;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Marker proving this directory was extracted from this installer</summary>
    public bool AlreadyIn(string dir)
    {
        string marker = Path.Combine(dir, MarkerName);
        // Without an install test, a marker left behind after the game files were moved away would
        // let a later run write into an unrelated folder.
        if (!File.Exists(marker) || !InstallSearch.IsInstall(dir))
        {
            return false;   // a record of an install that has since been moved away is not one of ours now
        }
        // The marker must name this very installer file and its size
        try
        {
            // The line holds the installer's file name and length, so a marker from a different
            // installer, or a different build with the same name, doesn't match.
            return File.ReadLines(marker).Contains(MarkerLine());
        }
        catch (IOException)
        {
            return false;
        }
    }

    private string MarkerLine() => $"installer: {Path.GetFileName(Setup.Path)} {Setup.ExeLength}";

    /// <summary>
    /// Unpack the wanted payload files into <paramref name="dir"/>; with <paramref name="all"/>, also the
    /// files <see cref="SkipReason"/> leaves out. A directory holding a game install that wasn't
    /// extracted by this class is refused.
    /// </summary>
    public GogExtractResult ExtractTo(string dir, Action<InnoProgress>? progress = null,
        CancellationToken cancel = default, bool all = false)
    {
        Stopwatch sw = Stopwatch.StartNew();
        dir = Path.GetFullPath(dir);
        string marker = Path.Combine(dir, MarkerName);
        // A marker alone is not enough to resume here; the install test comes first, and only a
        // folder without our marker is refused, so an interrupted or earlier extraction of ours
        // can be continued.
        if (InstallSearch.IsInstall(dir) && !File.Exists(marker))
        {
            throw new InstallerException(InstallerError.TargetInUse,
                $"{dir} already holds an Interstate '76 install; choose an empty folder (I26 never writes into a game install).");
        }
        Directory.CreateDirectory(dir);
        List<GogEntry> chosen = (all ? Entries : Wanted).ToList();
        long wanted = chosen.Sum(e => (long)e.Data.FileSize);
        // check the space before starting, rather than failing part-way through with a bare IOException
        if (FreeSpace(dir) is { } free && free < wanted + (16L << 20))
        {
            throw new InstallerException(InstallerError.NoSpace,
                $"not enough disk space in {dir}: {Mb(wanted)} needed, {Mb(free)} free.");
        }
        // Entries sharing one stored file are written from a single decompression of it
        var byData = chosen.GroupBy(e => e.Data.Index).ToDictionary(g => g.Key, g => g.ToList());
        Dictionary<string, string> dirs = new(StringComparer.OrdinalIgnoreCase);

        // Directories are matched case-insensitively against those already on disk, so an existing
        // folder keeps its own spelling
        string DestinationOf(string rel)
        {
            string[] parts = rel.Split('/');
            string parent = dir;
            string key = "";
            // The last part is the file name; only the parts before it are directories. A name
            // cached in dirs is reused without touching the disk again.
            for (int i = 0; i < parts.Length - 1; i++)
            {
                key += parts[i] + "/";
                if (!dirs.TryGetValue(key, out string? found))
                {
                    string name = parts[i];
                    // An existing folder of any casing is reused, so on a case-sensitive
                    // filesystem "Data" and "data" don't end up as two folders.
                    found = (Directory.Exists(parent)
                                ? Directory.EnumerateDirectories(parent).FirstOrDefault(
                                    d => string.Equals(Path.GetFileName(d), name, StringComparison.OrdinalIgnoreCase))
                                : null)
                            ?? Path.Combine(parent, name);
                    Directory.CreateDirectory(found);
                    dirs[key] = found;
                }
                parent = found;
            }
            return Path.Combine(parent, parts[^1]);
        }

        // The old marker goes before any file is written, so a run that fails part-way leaves no
        // marker claiming a complete extraction.
        if (File.Exists(marker))
        {
            File.Delete(marker);
        }
        string? current = null;   // the part file being written, deleted if extraction fails
        // The game archives are moved into place only after everything else has been written
        List<(string Tmp, string Final)> deferred = [];
        int files = 0;
        long bytes = 0;
        try
        {
            // Each stored file is decompressed once; the callback writes it to a .i26part file
            // beside the first entry's destination, and verified then fans it out to every entry
            // sharing it.
            InnoExtractor.Run(Setup, byData.Values.Select(g => g[0].Data),
                (d, src) =>
                {
                    GogEntry first = byData[d.Index][0];
                    string dest = DestinationOf(first.RelativePath);
                    current = dest + ".i26part";
                    using FileStream fs = new(current, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16);
                    src.CopyTo(fs, 1 << 16);
                },
                verified: d =>
                {
                    List<GogEntry> outs = byData[d.Index];
                    // current is cleared here, since from now on the part files are either moved
                    // or tracked in deferred, and the catch block must not delete a file that has
                    // already been renamed into place.
                    string tmp = current!;
                    current = null;
                    for (int i = outs.Count - 1; i >= 0; i--)
                    {
                        string dest = DestinationOf(outs[i].RelativePath);
                        // The first entry takes the decompressed part file itself (it was written
                        // beside that entry's destination), so the later ones copy from it first,
                        // before it is moved away; with one entry, nothing is copied.
                        string part = i == 0 ? tmp : dest + ".i26part";
                        if (i > 0)
                        {
                            File.Copy(tmp, part, true);
                        }
                        SetTime(part, d.FileTime);
                        // The archives are held back as part files so a run that fails leaves no
                        // half-set install holding I76.ZFS or nitro.zfs, which is what the install
                        // test looks for.
                        if (IsArchive(outs[i].RelativePath))
                        {
                            deferred.Add((part, dest));
                        }
                        else
                        {
                            File.Move(part, dest, true);
                        }
                        files++;
                        // Bytes count once per written entry, so a stored file shared by three
                        // paths adds its size three times.
                        bytes += (long)d.FileSize;
                    }
                },
                progress, cancel,
                describe: d => byData.TryGetValue(d.Index, out List<GogEntry>? o) ? o[0].RelativePath : $"#{d.Index}");
            foreach ((string tmp, string final) in deferred)
            {
                File.Move(tmp, final, true);
            }
            deferred.Clear();
            // The marker is written last, so it only exists for a complete extraction
            File.WriteAllLines(marker, [
                "Extracted by I26 from a GOG offline installer.",
                MarkerLine(),
                "title: " + Setup.Header.AppVersionedName,
                $"inno: {Setup.Version}",
                "date: " + DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture)]);
        }
        catch
        {
            // leave no part files behind
            if (current is not null)
            {
                TryDelete(current);
            }
            foreach ((string tmp, _) in deferred)
            {
                TryDelete(tmp);
            }
            throw;
        }
        return new GogExtractResult(dir, files, bytes, sw.Elapsed);
    }

    private static readonly HashSet<string> SkipDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "builder", "dll", "splash", "sp256", "__support", "__redist",
        "redist", "directx", "dosbox", "commonappdata", "__installer",
    };
    private static readonly HashSet<string> SkipExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".ovl", ".htm", ".html", ".ico", ".lnk", ".url", ".pdf",
        ".hashdb", ".info", ".inf", ".zip", ".doc", ".msi", ".cab",
    };
    private static readonly HashSet<string> KeepBinaries = new(StringComparer.OrdinalIgnoreCase)
        { "i76.exe", "nitro.exe", "i76shell.dll", "nitshell.dll" };

    /// <summary>A byte count in megabytes, to one decimal place</summary>
    public static string Mb(long bytes) => $"{bytes / 1_048_576.0:0.#} MB";

    /// <summary>The games' main data archives</summary>
    private static bool IsArchive(string rel) =>
        rel.Equals("I76.ZFS", StringComparison.OrdinalIgnoreCase)
        || rel.Equals("nitro.zfs", StringComparison.OrdinalIgnoreCase);

    private static void SetTime(string path, long filetime)
    {
        // A zero or negative file time means none was recorded, and the file keeps its write time;
        // an out-of-range time or a failure is ignored, as the time matters less than the data.
        try { if (filetime > 0) File.SetLastWriteTimeUtc(path, DateTime.FromFileTimeUtc(filetime)); }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException)
        { }
    }

    private static void TryDelete(string p)
    {
        try { File.Delete(p); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>
/// The places on this machine where a GOG install of the game may be found: drive roots (Wine and
/// CrossOver drives among them), Heroic's records and, on Windows, GOG's registry entries.
/// </summary>
public sealed class GogEnvironment
{
    public bool IsWindows { get; init; }

    public string? CommonAppData { get; init; }

    /// <summary>The install paths GOG recorded in the registry for a game id</summary>
    public Func<string, IEnumerable<string>>? RegistryPaths { get; init; }

    /// <summary>The drive roots to look for install folders on; <see cref="Root.Letter"/> is the DOS
    /// drive a Wine dosdevices entry names, null for the host's own filesystem</summary>
    public List<Root> Roots { get; init; } = [];

    /// <summary>The drive-letter mapping is exact only through Wine's own dosdevices (Letter null
    /// otherwise) — that is what tells a Wine drive_c apart from another /mnt mount</summary>
    public sealed record Root(string Path, char? Letter);
    /// <summary>Heroic launcher's records of installed GOG games</summary>
    public List<string> HeroicFiles { get; init; } = [];
    /// <summary>Filesystem types of mounted Windows volumes</summary>
    private static readonly string[] WinFs = ["ntfs", "ntfs3", "fuseblk", "exfat", "vfat", "msdos"];

    /// <summary>
    /// Mount points of Windows filesystems taken from /proc/mounts text — /boot and /efi partitions
    /// skipped, as there is nothing an install ever lives on under them
    /// </summary>
    public static List<string> WindowsMounts(IEnumerable<string> mountLines)
    {
        List<string> dirs = [];
        foreach (string line in mountLines)
        {
            string[] f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length >= 3 && WinFs.Contains(f[2]))
            {
                // /proc/mounts writes a space in a mount point as \040; other octal escapes are
                // left as they are.
                string d = f[1].Replace(@"\040", " ");
                // A prefix test on "/efi" also skips "/efi2" and the like.
                if (d == "/boot" || d.StartsWith("/boot/") || d.StartsWith("/efi"))
                {
                    continue;
                }
                dirs.Add(d);
            }
        }
        return dirs;
    }

    private static IEnumerable<string> SubDirs(string dir)
    {
        try
        {
            return Directory.Exists(dir) ? Directory.EnumerateDirectories(dir).ToList() : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>WINEPREFIX and ~/.wine drive mappings, macOS CrossOver bottles and volumes, Linux
    /// Windows-filesystem mounts and /mnt and /media folders, and Heroic's records; on Windows, the
    /// fixed drive roots and the GOG registry locations</summary>
    public static GogEnvironment FromSystem()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsWindows())
        {
            return new GogEnvironment
            {
                IsWindows = true,
                CommonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                RegistryPaths = WindowsRegistryPaths,
                Roots = [.. DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed)
                          .Select(d => new GogEnvironment.Root(d.Name, char.ToUpperInvariant(d.Name[0])))],
            };
        }
        GogEnvironment env = new();
        string user = Environment.UserName;
        HashSet<string> seen = [];
        void Add(string p, char? letter = null)
        {
            // A path is a separate root for each drive letter, so the same folder seen once as a
            // Wine drive and once as a plain mount gives two roots.
            if (seen.Add(p + "|" + letter))
            {
                env.Roots.Add(new(p, letter));
            }
        }
        // Wine prefixes, WINEPREFIX first, then ~/.wine; each drive letter mapped in dosdevices is a root
        List<string> prefixes = [Path.Combine(home, ".wine")];
        string? winePrefix = Environment.GetEnvironmentVariable("WINEPREFIX");
        if (winePrefix is { Length: > 0 })
        {
            // WINEPREFIX goes first so its drives are added, and kept, before the same letters
            // from ~/.wine.
            prefixes.Insert(0, winePrefix);
        }
        foreach (string pfx in prefixes)
        {
            // Drives a: and b: are never looked at; Wine keeps those for floppies.
            const string drives = "cdefghijklmnopqrstuvwxyz";
            for (int i = 0; i < drives.Length; i++)
            {
                char letter = drives[i];
                string link = Path.Combine(pfx, "dosdevices", letter + ":");
                if (Directory.Exists(link))
                {
                    Add(link, char.ToUpperInvariant(letter));
                }
            }
        }
        if (OperatingSystem.IsMacOS())
        {
            // CrossOver bottles keep their own Wine prefix; mounted drives are volumes under /Volumes
            foreach (string bottle in SubDirs(Path.Combine(home, "Library/Application Support/CrossOver/Bottles")))
            {
                // A CrossOver bottle's drive_c is always taken as drive C, whether or not the
                // bottle still exists.
                Add(Path.Combine(bottle, "drive_c"), 'C');
            }
            foreach (string vol in SubDirs("/Volumes"))
            {
                Add(vol);
            }
            env.HeroicFiles.Add(Path.Combine(home, "Library/Application Support/heroic/gog_store/installed.json"));
        }
        else
        {
            // Windows filesystems mounted anywhere, then the usual manual and removable mount folders
            try { foreach (string mp in WindowsMounts(File.ReadLines("/proc/mounts"))) { Add(mp); } }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            foreach (string root in new[]{ "/mnt", "/media/" + user, $"/run/media/{user}" })
            {
                foreach (string p in SubDirs(root))
                {
                    Add(p);
                }
            }
            env.HeroicFiles.Add(Path.Combine(home, ".config/heroic/gog_store/installed.json"));
            env.HeroicFiles.Add(Path.Combine(home, ".var/app/com.heroicgameslauncher.hgl/config/heroic/gog_store/installed.json"));
        }
        return env;
    }

    private static IEnumerable<string> WindowsRegistryPaths(string id)
    {
        if (!OperatingSystem.IsWindows())
        {
            yield break;
        }
        // The WOW6432Node key, where 32-bit installers write on 64-bit Windows, is tried first; a
        // path found under both keys is yielded twice.
        foreach (string root in new[] { @"SOFTWARE\WOW6432Node\GOG.com\Games\", @"SOFTWARE\GOG.com\Games\" })
        {
            string? v = null;
            try
            {
                using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(root + id);
                v = key?.GetValue("path") as string;
            }
            catch (Exception e) when (e is System.Security.SecurityException or IOException or UnauthorizedAccessException) { }
            if (!string.IsNullOrEmpty(v))
            {
                yield return v!;
            }
        }
    }
}
