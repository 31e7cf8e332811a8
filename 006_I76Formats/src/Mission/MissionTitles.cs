/*
 * Builds the menu's mission listings and titles for a game install. Stock scans the mission
 * folder, gives each stem a section and a rank, and sorts by section, rank, then stem. On Nitro
 * installs titles come from SCENARIO.DAT; otherwise they come from the fixed arena and scenario
 * tables or from strings in the executable. Any stem left over falls back to the world file's own
 * name. Co-op listings and executable titles sit in per-path caches, and each dictionary is locked
 * while it is read or written.
 */
using System.Text;
using I76.Formats.Shell;
using I76.Formats.Vfs;

namespace I76.Formats.Mission;

/// <summary>Mission listing and titles for the menu.</summary>
public static partial class MissionTitles
{
    public const string Campaign = "Campaign";
    public const string Melee = "Melee arenas";
    public const string Nitro = "Nitro";

    public static List<MapListing> Stock(GameInstall install)
    {
        string? dir = install.MissionDir;
        // Names differing only in case or extension collapse to one stem. With no mission folder
        // the listing is empty.
        List<string> stems = dir is null
            ? []
            : Directory.EnumerateFiles(dir)
                .Where(GameInstall.IsMissionFile)
                .Select(f => Path.GetFileNameWithoutExtension(f).ToLowerInvariant()).Distinct().ToList();

        var items = new List<(string section, int rank, string stem, MapListing listing)>();
        ScenarioDat? scenario = null;
        if (install.IsNitro)
        {
            string? sd = install.Resolve("addon", "SCENARIO.DAT");
            // Only an IOException is swallowed, leaving scenario null so every stem takes a
            // file-name title; parse errors still propagate.
            if (sd is not null)
                try
                {
                    scenario = ScenarioDat.Parse(File.ReadAllText(sd, Encoding.Latin1));
                }
                catch (IOException)
                {
                }
        }

        foreach (string stem in stems)
        {
            string section, title = ""; int n;
            if (install.IsNitro)
            {
                section = Nitro;
                (ScenarioMission m, int rank)? hit = scenario?.Characters
                    .SelectMany(c => c.Missions).Select((m, i) => (m, i))
                    .FirstOrDefault(x => x.m.Stem.Equals(stem, StringComparison.OrdinalIgnoreCase));
                // A missing scenario gives a null pair, and no match gives a default pair whose
                // mission is null; both lead to the else branch.
                ScenarioMission? m = hit?.m;
                if (m is not null) { title = m.Title; n = hit!.Value.rank; }
                else
                {
                    title = FileName(install, stem);
                    // Unlisted Nitro stems sort by their first letter: 'b' at 100, 'p' at 101,
                    // anything else at 200.
                    n = stem[0] switch { 'b' => 100, 'p' => 101, _ => 200 };  // battles/puzzles/other
                }
            }
            else
            {
                bool campaign = stem[0] is 'a' or 't';
                section = campaign ? Campaign : Melee;
                if (campaign)
                {
                    // The digits after the first letter give the level, so "t05" yields 5. A stem
                    // shorter than three characters or with non-numeric digits yields 0, which
                    // TripTitle renders as "Mission 0".
                    int level = stem.Length >= 3 && int.TryParse(stem.AsSpan(1), out int parsed) ? parsed : 0;
                    // Every 'a' stem ranks 0 and every 't' stem 1; stems with equal rank are then
                    // ordered by their ordinal text.
                    n = stem[0] == 'a' ? 0 : 1;  // training before the main campaign
                    title = stem[0] == 't' ? TripTitle(install, level) : "Training ground";
                }
                else
                {
                    // Matching is case-sensitive, which works because stems were lowercased above.
                    // Arenas rank 0–14 by table position and scenarios rank 100 plus their
                    // position.
                    int arena = Array.FindIndex(BaseArenas, a => a.Item2 == stem);
                    int scn = Array.FindIndex(BaseScenarios, a => a.Item2 == stem);
                    if (arena >= 0) { title = BaseArenas[arena].Item1; n = arena; }
                    else if (scn >= 0) { title = BaseScenarios[scn].Item1; n = 100 + scn; }
                    else { title = FileName(install, stem); n = 200; }  // user files last
                }
            }
            items.Add((section, n, stem, new MapListing(stem, title.Trim(), section)));
        }
        string[] order = [Campaign, Melee, Nitro];
        return items.OrderBy(x => Array.IndexOf(order, x.section)).ThenBy(x => x.rank).ThenBy(x => x.stem, StringComparer.Ordinal)
            .Select(x => x.listing).ToList();
    }

    /// <summary>Co-op mission listings, copied into a new list.</summary>
    public static List<MapListing> Coop(GameInstall install)
    {
        IReadOnlyList<MapListing> list = CoopList(install);
        // The copy lets callers change the result without touching the cached list.
        var r = new List<MapListing>(list.Count);
        foreach (MapListing l in list)
            r.Add(l);
        return r;
    }

    // Cached per mission folder, keyed on its last write time so a save there invalidates it.
    private static readonly Dictionary<string, (DateTime dir, IReadOnlyList<MapListing> list)>
        CoopLists = [];

    internal static IReadOnlyList<MapListing> CoopList(GameInstall install)
    {
        string? dir = install.MissionDir;
        if (dir is null) return [];
        // The folder's write time is the cache key. ReadCoop runs outside the lock, so concurrent
        // callers may each build the list, and the last store wins.
        DateTime stamp = Directory.GetLastWriteTimeUtc(dir);
        lock (CoopLists)
            if (CoopLists.TryGetValue(dir, out var hit) && hit.dir == stamp) return hit.list;
        List<MapListing> r = ReadCoop(install, dir);
        lock (CoopLists) CoopLists[dir] = (stamp, r);
        return r;
    }

    /// <summary>Title for a by-stem mission (e.g. "Oil Well Well"), else the stem.</summary>
    public static string CoopTitle(GameInstall install, string mission)
        => CoopList(install).FirstOrDefault(m => m.Stem.Equals(mission, StringComparison.OrdinalIgnoreCase))?.Title is { Length: > 0 } t
            ? t
            : mission.ToUpperInvariant();

    /// <summary>Title of a numbered tripartite mission: "n. {title}" from the game executable, else "Mission n".</summary>
    public static string TripTitle(GameInstall install, int n)
    {
        string[] list = TripTitleList(install);
        // The number is 1-based. With a full list, 3 gives "3. " plus list[2]; with an empty list
        // it gives "Mission 3".
        return (n < 1 || n > list.Length || list[n - 1].Length == 0) ? $"Mission {n}" : $"{n}. {list[n - 1]}";
    }

    // Mission titles read from the executable's string resources, cached per file.
    private static readonly Dictionary<string, string[]> TripTitles = [];

    internal static string[] TripTitleList(GameInstall install)
    {
        string? exe = install.FindFile("i76.exe");
        if (exe is null) return [];
        lock (TripTitles)
        {
            // Empty results are cached too, so a missing or unmatched executable is read only once
            // per path.
            if (TripTitles.TryGetValue(exe, out var cached)) return cached;
            var list = Array.Empty<string>();
            try
            {
                byte[] buf = File.ReadAllBytes(exe);
                int at = IndexOf(buf, "The Truth Is Out There\0"u8);
                if (at >= 0)
                {
                    var all = new List<string>();
                    // Starting at the marker, runs of zero bytes are skipped and each
                    // zero-terminated run becomes one Latin-1 string. The marker's own text is the
                    // first string collected.
                    for (int i = at; all.Count < 17 && i < buf.Length;)
                    {
                        if (buf[i] == 0) { i++; continue; }
                        int e = Array.IndexOf(buf, (byte)0, i);
                        // A last string with no terminator ends the scan, so fewer than 17 strings
                        // are collected and the list stays empty.
                        if (e < 0) break;
                        all.Add(Encoding.Latin1.GetString(buf, i, e - i));
                        i = e;
                    }
                    // The list is kept only if exactly 17 strings were collected and the last is
                    // "Meet Taurus". After reversing, that string sits at index 0, which TripTitle
                    // reaches as 1.
                    if (all.Count == 17 && all[16] == "Meet Taurus")
                    {
                        all.Reverse();   // resources are listed in reverse order
                        var r = new string[all.Count];
                        int i = 0; foreach (string s in all) r[i++] = s;
                        list = r;
                    }
                }
            }
            catch (IOException) { }
            return TripTitles[exe] = list;
        }
    }

    private static int IndexOf(byte[] b, ReadOnlySpan<byte> pat) => b.AsSpan().IndexOf(pat);

    /// <summary>Name for a world file in an arena slot: base arenas keep their own names,
    /// anything else is the file's own name string.</summary>
    public static string ArenaTitle(GameInstall install, string arena)
    {
        string ext = Path.GetExtension(arena), stem = Path.GetFileNameWithoutExtension(arena);
        // only extension-less or .msn names can be base arenas
        if (ext.Length == 0 || ext.Equals(".msn", StringComparison.OrdinalIgnoreCase))
        {
            // With no match, the default tuple's Item1 is null, so the code falls through to the
            // file's own name.
            string hit = BaseArenas.FirstOrDefault(a => a.Item2.Equals(stem, StringComparison.OrdinalIgnoreCase)).Item1;
            if (hit is not null) return hit;
        }
        try { return FileName(install, arena); }
        catch (UnauthorizedAccessException) { return ""; }
    }

    /// <summary>World file's own name string, or "" for anything with no name.</summary>
    private static string FileName(GameInstall install, string stem)
    {
        try
        {
            string? p = install.FindMission(stem);
            // A missing file or a file with no name both give "", and the listed read and parse
            // errors also give "".
            return p is null ? "" : WorldSettings.ArenaName(new MissionFile(p))?.Trim() ?? "";
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or ArgumentException or IndexOutOfRangeException) { return ""; }
    }

    // Stock arena names keyed by map stem.
    public static readonly (string, string)[] BaseArenas =
    [
        ("The Crater", "m01"), ("Dunes", "m02"), ("Air Base", "m03"), ("Suburbia", "m04"),
        ("Slick Track", "m05"), ("Tombstone", "m06"), ("Hope Springs", "m07"), ("Creeper Canyon", "m08"),
        ("Mesa Maze", "m09"), ("Salt Flats", "m10"), ("Vigilantes' Paradise", "m11"), ("Night Driver", "m12"),
        ("Dodge", "m13"), ("Jorczak's Peak", "m14"), ("A Lot of Asphalt", "m15"),
    ];

    /// <summary>
    /// Rank follows table position rather than the stem's number, so s03 ranks 100 and s01 ranks
    /// 105.
    /// </summary>
    public static readonly (string, string)[] BaseScenarios =
        [("Oil Well Well", "s03"), ("Mondo Burger", "s02"), ("Seminole", "s04"), ("Pretty Bus", "s05"),
            ("Race No Shoot", "s06"), ("Trailer Pk. Madness", "s01"), ("Milk Toast", "s07"),];
}
