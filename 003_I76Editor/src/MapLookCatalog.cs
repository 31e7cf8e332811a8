using System.Linq;
using System.Text.RegularExpressions;
using I76.Formats.Mission;
using I76.Formats.Vfs;

namespace I76.Editor;

/// The stock maps' looks: grounds, skies, horizons and palettes.
public sealed class MapLookCatalog
{
  /// <summary>
  /// A ground stem is eight characters: 't', a letter, two digits, '1', then three more. Kind reads
  /// the first two of those last three.
  /// </summary>
  private static readonly Regex GroundName = new(
    @"^t[a-z][0-9]{2}1[a-z0-9_]{3}\.(m16|map)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
  private static readonly Regex SkyName
    = new(@"^nk_[0-9]cld[0-9a-e]\.(m16|map)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
  /// Act files that aren't maps' worlds.
  private static readonly HashSet<string> NotWorld = new(StringComparer.OrdinalIgnoreCase)
  {
    "superpal.act", "vpit.act",
  };

  /// The world a ground is, read off the two letters of its name that
  /// give its type.
  private static string Kind(string stem)
  {
    // Stems under seven characters would throw in Substring, so they fall back to plain "ground".
    return stem.Length >= 7
      ? stem.Substring(5, 2).ToLowerInvariant() switch
      {
        "db" => "brown desert", "dr" => "red desert", "sd" => "sand", "gr" => "grass",
        "sw" => "snow", "sr" => "rough snow", "as" => "asphalt", "md" => "dirt",
        _ => "ground",
      }
      : "ground";
  }

  public IReadOnlyList<LookChoice> Grounds { get; init; } = [];
  public IReadOnlyList<LookChoice> Skies { get; init; } = [];
  /// Every distinct horizon, one entry per set of panels, with the
  /// palettes the stock maps use it under.
  public IReadOnlyList<LookChoice> Horizons { get; init; } = [];
  /// Every world palette the game keeps, with the maps that use it.
  public IReadOnlyList<LookChoice> Palettes { get; init; } = [];

  /// What's in the install's grounds, skies, horizons and palettes, with
  /// the stock maps that use each.
  public static MapLookCatalog Scan(AssetVfs vfs)
  {
    var used = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    var looks = new List<WorldSettings>();

    // The looks the install's own maps use.
    foreach (var ext in GameInstall.MissionExtensions)
    {
      foreach (var path in from f in vfs.Install.ListMissions(ext)
                           where MapFileSet.IsStockMission(f) select f)
      {
        try
        {
          // Maps without world settings add nothing. Maps that fail to read with IO or data errors
          // are skipped below, so one bad map doesn't stop the scan.
          if (WorldSettings.Read(new MissionFile(path)) is not { } w) continue;
          var own = Path.GetFileNameWithoutExtension(path).ToUpperInvariant();
          // use ignores empty names, so a map that leaves a look unset isn't listed under an empty
          // entry.
          use(w.Palette, own);
          use(w.Sky, own);
          use(w.Ground, own);
          use(w.Horizon, own);
          looks.Add(w);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException) { }
      }
    }

    // Every ground and sky the game keeps, whichever maps use them.
    var grounds = vfs.Names.Where(n => GroundName.IsMatch(n))
      .Select(Stem).Distinct().OrderBy(s => s, StringComparer.Ordinal)
      .Select(s => new LookChoice(s + ".map", $"{s}  {Kind(s)}, {(Is16(s) ? "16-bit" : "8-bit")}",
        Uses(s + ".map"), null, null, Is16(s) ? null : palettesFor(w => w.Ground, s + ".map"))).ToList();
    // The skies numbered 6 first.
    var skies = vfs.Names.Where(n => SkyName.IsMatch(n))
      .Select(Stem).Distinct()
      .OrderBy(s => s[3] == '6' ? 0 : 1).ThenBy(s => s, StringComparer.Ordinal)
      .Select(s => new LookChoice(s + ".map", s + "  " + (Is16(s) ? "16-bit" : "8-bit") + " clouds",
        Uses(s + ".map"), null, null, Is16(s) ? null : palettesFor(w => w.Sky, s + ".map"))).ToList();
    var palettes = vfs.Names.Where(n => n.EndsWith(".act", StringComparison.OrdinalIgnoreCase) && !NotWorld.Contains(n))
      .Select(n => n.ToLowerInvariant()).Distinct().OrderBy(s => s, StringComparer.Ordinal)
      .Select(n => new LookChoice(n, n, Uses(n), null, null, null)).ToList();

    // The horizons: files that list the same panels are one choice, the
    // 16-bit file first.
    var horizons = new List<LookChoice>();
    // Horizon files whose panel lists match, ignoring case, form one group. Files that can't be
    // parsed are dropped.
    foreach (var pair in vfs.Names.Where(n => n.EndsWith(".hzd", StringComparison.OrdinalIgnoreCase))
      .Select(n => (name: n.ToLowerInvariant(), parts: HorizonList.Parse(vfs.TryRead(n))))
      .Where(x => x.parts is not null).GroupBy(x => string.Join(' ', x.parts!.Select(p => p.ToLowerInvariant()))))
    {
      // Putting the "_16" names first makes names[0] the 16-bit file, and that name becomes the
      // choice's Name.
      var names = pair.Select(x => x.name).OrderBy(n => n.Contains("_16") ? 0 : 1).ThenBy(n => n, StringComparer.Ordinal).ToList();
      // The label shows characters 3 and 4 of the first panel's stem.
      var bands = pair.First().parts!;
      horizons.Add(new LookChoice(names[0], Stem(names[0])
        + "  panels " + Stem(bands[0])[3..5],
        Uses([.. names]), bands, names, bands.All(Is16) ? null : palettesFor(w => w.Horizon, [.. names])));
    }
    // The groups arrive in the order of vfs.Names, so the choices are sorted by name afterwards.
    horizons.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));

    return new MapLookCatalog { Grounds = grounds, Skies = skies, Horizons = horizons, Palettes = palettes };

    /// Notes that a map uses the look.
    void use(string name, string map)
    {
      if (name.Length == 0) return;
      // A map is recorded once per look, even when one look fills several of its fields.
      if (!used.TryGetValue(name, out var maps)) used[name] = maps = [];
      if (!maps.Contains(map)) maps.Add(map);
    }

    /// The maps that use any of the names.
    IReadOnlyList<string> Uses(params string[] names)
      => names.SelectMany(n => used.GetValueOrDefault(n) ?? []).Distinct().ToList();

    /// The palettes the maps using one of the names bring with them, the
    /// most used first.
    IReadOnlyList<string> palettesFor(Func<WorldSettings, string> field, params string[] names)
      => looks.Where(w => names.Contains(field(w), StringComparer.OrdinalIgnoreCase) && vfs.Exists(w.Palette))
        .GroupBy(w => w.Palette.ToLowerInvariant()).OrderByDescending(g => g.Count())
        .ThenBy(g => g.Key, StringComparer.Ordinal).Select(g => g.Key).ToList();

    // A look counts as 16-bit when an .m16 file with the same stem exists, whichever extension was
    // matched.
    bool Is16(string stem) => vfs.Exists(Stem(stem) + ".m16");

    static string Stem(string n) => Path.GetFileNameWithoutExtension(n).ToLowerInvariant();
  }

  /// The look with a palette its ground, sky or horizon is used under:
  /// one that fits already is left as it is, otherwise it takes the
  /// first palette of the first pick that has any.
  public MapLook Suited(MapLook look)
  {
    // Ground is tried first, then sky, then horizon, and only choices with at least one palette
    // count. An empty horizon is not looked up.
    var pick = new[] { Find(Grounds, look.Ground), Find(Skies, look.Sky),
      look.Horizon.Length > 0 ? Find(Horizons, look.Horizon) : null }
      .FirstOrDefault(c => c?.Palettes is [_, ..]);
    // Example: ground palettes [a.act, b.act]. A look on b.act is kept, while one on c.act becomes
    // a.act.
    return pick is not null && !pick.Palettes.Contains(look.Palette, StringComparer.OrdinalIgnoreCase)
      ? look with { Palette = pick.Palettes[0] } : look;
  }

  /// <summary>
  /// Same holds every file name in a horizon group, so any of them finds the choice.
  /// </summary>
  public static LookChoice? Find(IReadOnlyList<LookChoice> from, string name)
    => from.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase) ||
      (c.Same is { } same && same.Contains(name, StringComparer.OrdinalIgnoreCase)));
}
