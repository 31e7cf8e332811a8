namespace I76.Formats.Vfs;

/// <summary>
/// A located i76 (or Nitro) install - the directory that holds the playable game data - with the
/// things every tool needs from it. Each tool used to reinvent this and guess
/// "I76.ZFS next to the dir, else the dir's parent", which only holds for flat, one-archive
/// layouts. The case study's installs are neither: Nitro is split across six archives in game/,
/// and i76 has a seventh (INSTALL2.ZFS) under INSTALL/.
///
/// The one place this knowledge lives now. New code should ask an install, not path-join.
/// </summary>
public sealed partial class GameInstall
{
    /// <summary>
    /// Name-to-path map behind FindFile and FindDir; keys are looked up case-insensitively only if
    /// the dictionary was built with an ignore-case comparer, as Listing does.
    /// </summary>
    private readonly Dictionary<string, string> _top;

    public string Root { get; }
    public GameProfile Profile { get; }
    /// <summary>
    /// Which of Nitro's monster/vehicle sets a mission uses (LVL.C:37318-37343). t* is set 1, n* set 2,
    /// b01 set 3, p## by number; anything else is set 1. Not the other way round - a mission carries no
    /// set number. Always 1 for cockpit.
    /// </summary>
    public static int DriverVariant(string mission, bool nitro)
    {
        // Cockpit and every non-Nitro mission share set 1, so an empty name or i76 never reaches
        // the letter tests.
        if (!nitro || string.IsNullOrEmpty(mission)) return 1;
        var kind = char.ToLowerInvariant(mission[0]);
        if (kind == 't') return 1;
        if (kind == 'n') return 2;

        // A mission number is one or two digits (LVL.C:37328).
        int number = 0, i = 1;
        // Reads at most two digits after the letter: "p123" parses as 12, and "p7x" as 7.
        while (i < mission.Length && i < 3 && char.IsAsciiDigit(mission[i]))
            number = number * 10 + (mission[i++] - '0');
        // A 'b' or 'p' with no digit right after it gets set 1, the same as an unknown letter.
        if (i == 1) return 1;

        // Worked numbers: p03 gives 2, p10 gives 4, p17 gives 2, p18 gives 3, p20 gives 1, b01
        // gives 3 and b02 gives 1.
        return kind switch
        {
            'b' => number == 1 ? 3 : 1,
            'p' => number switch
            {
                < 1 => 1,
                <= 4 => 2,
                <= 8 => 3,
                <= 12 => 4,
                <= 16 => 5,
                17 or 19 => 2,
                18 => 3,
                _ => 1,
            },
            _ => 1,
        };
    }

    /// <summary>
    /// Optional research directory that shadows the install's map/mission lookups for THIS session -
    /// an exported .msn, a .vox/.fan/.itm folder or a loose .col we are editing.
    /// </summary>
    public static string? SessionMapDir { get; set; }

    /// <summary>The directory <see cref="InMapDir"/> looks in, when set.</summary>
    public string? MapDir { get; init; }

    /// <summary>Find a map file by name in <see cref="MapDir"/>, or null when it is not there.</summary>
    public string? InMapDir(string name)
    {
        // MapDir is read once, so the existence check and the enumeration use the same value.
        var d = MapDir;
        // Returns the first name match in enumeration order; on a case-sensitive filesystem, two
        // files differing only in case can come back in either order.
        return d != null && Directory.Exists(d)
            ? Directory.EnumerateFiles(d).FirstOrDefault(f => Path.GetFileName(f).Equals(name, StringComparison.OrdinalIgnoreCase))
            : null;
    }

    public bool IsNitro => Profile == GameProfile.Nitro;

    /// <summary>
    /// Every mission/track file extension the loader looks for, and in this order: .msn first (the
    /// i76/Nitro default), then the original game's cockpit and world types
    /// (_fileExtensions[w_sys_switch] in LVL.C:92). Callers used to hard-code ".msn" as the only spelling,
    /// which turned a readable installed .cbt mission into a file that did not exist - the root of the
    /// cockpit track being split into two "terrains" in the old Nitro export. Order matters where
    /// two extensions name the same base file.
    /// </summary>
    public static readonly string[] MissionExtensions = [".msn", ".cbt", ".cf2", ".cf3", ".cf4", ".rac", ".lvl"];

    /// <summary>
    /// A Nitro install's default mission, read the way the shipped game reads it rather than guessed.
    /// Active Mission Tables starts from cockpit.msn (LVL.C:1086-1100) - a mission the campaign never
    /// passes through, which it fails to open. i76's Get_Mission retries a mission that replies Error
    /// with the next one else-wise (LVL.C:830-853); Nitro's retry appends #defNGame, which an install
    /// that keeps no def.hg never defines, and its while loop never tests ==#Error. The shared data's own
    /// answer is the first mission of the default campaign: ADDON/SCENARIO.DAT lists addon.def first, and
    /// that addon's scenario.def PLAYS it. addon.def's slots name "NEWK##" maps from a level-builder
    /// project that is not in any install, but addon-hab.McD also points at p01, and that is the mission
    /// the same files already had in hand - SCENARIO.DAT's own rule, one campaign further along.
    /// </summary>
    public string DefaultMission()
    {
        // Every non-Nitro install gets "a01" without touching the disk.
        if (!IsNitro) return "a01";

        var scen = Resolve("addon", "SCENARIO.DAT");
        if (scen != null)
            foreach (var line in File.ReadLines(scen))
            {
                // Only lines that mention ".msn" are considered; other lines of SCENARIO.DAT are
                // skipped.
                var msn = line.IndexOf(".msn", StringComparison.OrdinalIgnoreCase);
                if (msn < 0) continue;
                // Takes the last comma- or tab-separated field before ".msn": "addon.def ,p01.msn"
                // gives "p01".
                var first = line[..msn].Split(',', '\t')[^1].Trim();       // "...def ,p01.msn"
                // A name listed in the file but not found on disk is skipped, and the next line is
                // tried.
                if (first.Length > 0 && FindMission(first) != null) return first;
            }

        // Fallback when SCENARIO.DAT is missing or none of its missions exist.
        if (FindMission("p01") != null) return "p01";

        // The original retry: HG!NGame is the first mission of the FIRST addon folder (miss16 here) in
        // ReadDir order, which is alphabetical (NTFS returns it presorted; macOS returns creation order,
        // so sort - the game, on every OS this project cares about).
        var dir = Resolve("miss16");
        // Sorting makes the pick the same on every OS; with no miss16 folder or no .msn in it, the
        // answer is still "p01".
        var f = dir == null ? null :
            Directory.EnumerateFiles(dir, "*.msn").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        return f == null ? "p01" : Path.GetFileNameWithoutExtension(f);
    }

    /// <summary>
    /// Return a filesystem name map once for each directory instead of scanning the directory for
    /// every probed mission/terrain/model extension. Original I76 mounts packages as an overlaid union
    /// (ReadPackageDir, io.c:288-335); these maps are derived runtime views over that union.
    /// </summary>
    static Dictionary<string, string> Listing(string dir)
    {
        // TryAdd keeps the first path met for a name, so entries differing only in case never
        // throw and the earlier one wins.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in Directory.EnumerateFileSystemEntries(dir))
            result.TryAdd(Path.GetFileName(path), path);
        return result;
    }

    /// <summary>A data file by its DOS-8.3 name ("TERRAIN.COL"), case-insensitively. Walking the
    /// install root, not just one level down: i76 keeps TERRAIN.COL in MAPS/L3, and Nitro's
    /// vehicle/object .mdl and scenery .bit files live under MODELS/.</summary>
    public string? FindFile(string name)
        => _top.GetValueOrDefault(name);

    /// <summary>A sub-directory (miss16, maps, models, misc) by name, case-insensitively.</summary>
    public string? FindDir(string name)
    {
        // FindFile can return a file path, so the Directory.Exists check keeps a file of the same
        // name from being reported as a directory.
        var d = FindFile(name);
        return d != null && Directory.Exists(d) ? d : null;
    }

    /// <summary>Case-insensitive descent: Resolve("addon", "SCENARIO.DAT") finds .../ADDON/SCENARIO.DAT.</summary>
    public string? Resolve(params string[] parts)
    {
        // Each step lists the current directory afresh, so every call costs one enumeration per
        // part and sees changes made on disk.
        var cur = Root;
        foreach (var part in parts)
        {
            string? next = Directory.EnumerateFileSystemEntries(cur)
                .FirstOrDefault(p => string.Equals(Path.GetFileName(p), part, StringComparison.OrdinalIgnoreCase));
            // A missing part at any depth gives null; a file named like an intermediate part makes
            // the next enumeration throw.
            if (next == null) return null;
            cur = next;
        }
        return cur;
    }

    /// <summary>Is this path one of the mission file types (see <see cref="MissionExtensions"/>)?</summary>
    public static bool IsMissionFile(string path)
        => MissionExtensions.Any(e => path.EndsWith(e, StringComparison.OrdinalIgnoreCase));

    /// <summary>Find a mission by name: an extension is appended when missing, but an exported .msn, a
    /// .cbt track or any other File_Extensions type resolves as itself. A name with no extension tries
    /// them all - .msn first, as the loader does.</summary>
    public string? FindMission(string name)
    {
        // A name that already ends in a mission extension is tried as-is only; otherwise all seven
        // spellings are tried, .msn first.
        string[] names = IsMissionFile(name) ? [name] : MissionExtensions.Select(e => name + e).ToArray();
        foreach (var n in names)
        {
            // The whole name list runs against MapDir before any install folder, so a .cbt in
            // MapDir beats a .msn in ADDON.
            var s = InMapDir(n);
            if (s != null) return s;
        }
        foreach (var n in names)
        {
            // For each spelling, ADDON is tried before miss16, so an addon copy shadows the
            // campaign file of the same name.
            var hit = Resolve("addon", n) ?? Resolve("miss16", n);
            if (hit != null) return hit;
        }
        foreach (var n in names)
        {
            // Per-addon folders come last, so a top-level ADDON or miss16 copy always wins over
            // any addon subfolder.
            var hit = InAddonFolders(n);
            if (hit != null) return hit;
        }
        return null;
    }

    /// <summary>
    /// Find a terrain file. Nitro keys its terrain cache by the raw filename
    /// (p01.msn / newk01.msn - see NitroScene.LoadTerrain), not the msn stem.
    /// </summary>
    public string? FindTerrain(string name)
        => InMapDir(name) ?? Resolve("addon", name) ?? Resolve("miss16", name);

    /// <summary>
    /// Every ADDON/* folder holding maps, in the order <see cref="ListMissions"/> uses. Shared
    /// with the map/miss16 bin that needs real addon -> main-campaign JUNCTION ROADS rather than
    /// one fused folder: several addons overlay the SAME main-campaign track and fusing would let one
    /// campaign's junction land stand in for another's.
    /// </summary>
    public IEnumerable<string> AddonFolders()
    {
        // A missing ADDON folder gives an empty sequence rather than an exception.
        var dir = AddonDir;
        // Sorting by the uppercased name with an ordinal comparer gives the same order on every
        // filesystem; ListMissions and InAddonFolders both depend on it.
        return dir == null ? [] : Directory.EnumerateDirectories(dir)
            .OrderBy(d => Path.GetFileName(d).ToUpperInvariant(), StringComparer.Ordinal);
    }

    /// <summary>A file by name in the first addon folder that holds it, in <see cref="AddonFolders"/> order.</summary>
    string? InAddonFolders(string name)
    {
        // The folders are listed again on every call, with nothing cached.
        foreach (var folder in AddonFolders())
        {
            var hit = Directory.EnumerateFiles(folder).FirstOrDefault(f => Path.GetFileName(f).Equals(name, StringComparison.OrdinalIgnoreCase));
            if (hit != null) return hit;
        }
        return null;
    }

    /// <summary>The install's ADDON/ folder. Null when absent.</summary>
    public string? AddonDir => FindDir("addon");

    /// <summary>
    /// Every mission/track file with extension <paramref name="ext"/> in the Mission Maker lists, in the
    /// loader's own scan order: the mission folder, ADDON/, then each ADDON/* folder. A file name already
    /// listed is not added twice (io.c:5405-5428, Gather_Mission_List), so the first folder holding a
    /// name wins and the LIST ORDER (and therefore the .msn <c>idx</c> emitted for a joined world) is
    /// the loader's.
    /// </summary>
    public List<string> ListMissions(string ext, bool missionDir = true, bool addon = true)
    {
        // Example: p01.msn in miss16 and in ADDON/X lists only the miss16 path, because the order
        // is miss16, ADDON, then each addon folder.
        var found = new List<string>();
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A disabled or missing directory is added as null and then removed by the
        // Directory.Exists filter.
        var dirs = new List<string?> { missionDir ? MissionDir : null, addon ? AddonDir : null };
        foreach (var d in addon ? AddonFolders() : []) dirs.Add(d);
        // Within a folder, files are sorted by uppercased name so the list index is stable across
        // operating systems.
        foreach (var dir in dirs.Where(Directory.Exists))
            foreach (var f in Directory.EnumerateFiles(dir!).Where(f => f.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                         .OrderBy(f => Path.GetFileName(f).ToUpperInvariant(), StringComparer.Ordinal))
                if (taken.Add(Path.GetFileName(f))) found.Add(f);
        return found;
    }

    /// <summary>
    /// The mission folder is always the one named miss16, for both games.
    /// </summary>
    public string? MissionDir => FindDir("miss16");

    /// <summary>The install's main ZFS (<c>I76.ZFS</c> or <c>nitro.zfs</c>) in its own folder; a game further
    /// down (the other game unpacked beside I26 inside this one) has its own.</summary>
    public string? ZfsPath => InRoot("I76.ZFS") ?? InRoot("nitro.zfs");

    /// <summary>A file by name in the install's own folder, not further down; null when it is not there.</summary>
    string? InRoot(string name) => FindFile(name) is { } p && Path.GetDirectoryName(p) == Path.TrimEndingDirectorySeparator(Root) ? p : null;

    /// <summary>
    /// An install given with no path at all, from <c>I76_INSTALL</c> - `dotnet src/i76/X.cs` with the
    /// variable set works from anywhere, the documented way to run the repo's tools. Null when unset or
    /// unusable; the caller decides whether that is an error. (was each tool's own copy.)
    /// </summary>
    public static GameInstall? FromEnvironment()
    {
        // An unset variable, an empty one, or one naming a missing directory all give null rather
        // than throwing.
        var env = Environment.GetEnvironmentVariable("I76_INSTALL");
        return !string.IsNullOrEmpty(env) && Directory.Exists(env) ? new GameInstall(env) : null;
    }
}
