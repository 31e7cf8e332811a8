/*
 * Holds one trip's ban list of weapon (class, tier) pairs and special types, and converts it to
 * and from comma-separated spec text. Parse resolves each token to a flag, a special, a class-wide
 * group pair, an explicit pair or a GDF key read through KeyOf. It then passes the result through
 * Normalize and WithSpecials, so every instance built that way is deduplicated, capped and sorted.
 * Violations and SpecialViolations check a car's weapon names and special types against the list.
 * ToSpec writes tokens that Parse reads back.
 */
using System.Globalization;
using static I76.Formats.Bin;
using I76.Formats.Bwd2;
using I76.Formats.Vfs;

namespace I76.Sim.Trip;

/// <summary>One trip's ban list: weapon (class, tier) pairs or all weapons, plus
/// banned specials by type. A tier of -1 bans every tier of its class.</summary>
public sealed record WeaponRestrictions(bool All,
                                        IReadOnlyList<(int Class, int Tier)> Pairs)
{
    /// <summary>
    /// Normalize applies this cap after deduplication and keeps the first pairs in input order.
    /// </summary>
    public const int MaxPairs = 64;

    public bool All { get; init; } = All;
    public IReadOnlyList<(int Class, int Tier)> Pairs { get; init; } = Pairs;
    /// <summary>Banned special types, 1..MaxSpecial, sorted and distinct.</summary>
    public IReadOnlyList<int> Specials { get; init; } = [];

    /// <summary>Highest special type: the number of known special names.</summary>
    public static int MaxSpecial => PartsDatabase.SpecialNames.Length;

    /// <summary>The two shared instances: no restrictions, and all weapons banned.</summary>
    public static readonly WeaponRestrictions None = new(false, []);
    /// <summary>
    /// With All set, Restricts is true for every class and tier whatever Pairs holds.
    /// </summary>
    public static readonly WeaponRestrictions Everything = new(true, []);

    /// <summary>
    /// IsEmpty also looks at specials, while NoWeapons ignores them; WithSpecials uses NoWeapons to
    /// decide when to fall back to None.
    /// </summary>
    public bool IsEmpty => !All && Pairs.Count == 0 && Specials.Count == 0;
    public bool NoWeapons => !All && Pairs.Count == 0;

    /// <summary>
    /// A tier of -1 matches any tier, so [(4,-1)] restricts (4,2), while [(2,1)] restricts (2,1)
    /// but not (2,3).
    /// </summary>
    public bool Restricts(int cls, int tier) =>
        All || Pairs.Any(p => p.Class == cls && (p.Tier == -1 || p.Tier == tier));
    public bool RestrictsSpecial(int type) => Specials.Contains(type);

    /// <summary>Value equality over All, Pairs and Specials, in order.</summary>
    public bool Equals(WeaponRestrictions? o) =>
        o is not null && All == o.All && Pairs.SequenceEqual(o.Pairs)
        && Specials.SequenceEqual(o.Specials);
    /// <summary>
    /// Seeds with All as 1 or 0, folds in each pair and then each special, so the hash depends on
    /// order just as Equals does.
    /// </summary>
    public override int GetHashCode() =>
        Specials.Aggregate(Pairs.Aggregate(All ? 1 : 0,
                                           (h, p) => HashCode.Combine(h, p.Class, p.Tier)),
                           HashCode.Combine);

    /// <summary>The same ban list with its specials replaced: types 1..MaxSpecial,
    /// sorted, deduplicated. None when no weapons and no specials are left.</summary>
    public WeaponRestrictions WithSpecials(IEnumerable<int> types)
    {
        // Out-of-range types are dropped without an error, so [3,0,3,1] becomes [1,3].
        var keep = types.Where(t => t >= 1 && t <= MaxSpecial)
                        .Distinct().Order().ToList();
        // An All list is never NoWeapons, so Everything keeps its identity here.
        if (keep.Count == 0 && NoWeapons) return None;
        // Returns the same instance when nothing changes, so None and Everything stay shared.
        return keep.SequenceEqual(Specials) ? this : this with { Specials = keep };
    }

    /// <summary>The distinct specials of a car that this ban list restricts.</summary>
    public List<int> SpecialViolations(IEnumerable<int> specials)
    {
        var hit = new List<int>();
        // Zero and negative types are skipped, and Distinct keeps the first-seen order of the
        // car's specials.
        foreach (var s in specials.Where(s => s > 0 && RestrictsSpecial(s)).Distinct())
            hit.Add(s);
        return hit;
    }

    /// <summary>Display name for a special type; "special N" outside 1..MaxSpecial.</summary>
    public static string SpecialName(int type) => type >= 1 && type <= MaxSpecial
        ? PartsDatabase.SpecialNames[type - 1] : $"special {type}";

    /// <summary>Type number for a typed special name -- a key from <see
    /// cref="SpecialKeys"/>, the display name, or "spcNN"; 0 when none matches.</summary>
    public static int SpecialByName(string name)
    {
        // Lowercases and keeps only ASCII letters and digits, so "Tire Covers" and "tire-covers"
        // both become "tirecovers".
        var key = new string(name.ToLowerInvariant()
                                  .Where(char.IsAsciiLetterOrDigit).ToArray());
        // The accepted keys are checked before display names and the spcNN form.
        foreach (var (type, keys) in SpecialKeys)
            if (keys.Contains(key)) return type;
        for (var i = 1; i <= MaxSpecial; i++)
        {
            var lab = new string(SpecialName(i).ToLowerInvariant()
                                               .Where(char.IsAsciiLetterOrDigit).ToArray());
            // The number must have two digits, so "spc03" or "SPC-03" matches type 3 but "spc3"
            // does not.
            if (key == lab || key == $"spc{i:00}") return i;
        }
        return 0;
    }

    /// <summary>Named weapon groups and the class each one bans.</summary>
    public static readonly (string Name, int Type)[] Groups =
    [("slugs", 2), ("mortars", 3), ("missiles", 4), ("flames", 5), ("droppers", 6)];

    /// <summary>Accepted names for each special type; the first one is used when
    /// writing a spec.</summary>
    public static readonly (int Type, string[] Keys)[] SpecialKeys =
    [
        (1, ["jammer", "radar"]),
        (2, ["nitro", "nitrous"]),
        (3, ["blower"]), (4, ["exhaust", "xaust"]), (5, ["bumper", "structo"]),
        (6, ["curb", "feelers"]), (7, ["mudflaps", "mud"]), (8, ["seats", "heated"]),
        (9, ["cupholders", "cup"]), (10, ["mary", "dashboard"]),
        (11, ["covers", "tirecovers"]),
    ];

    /// <summary>Restriction list from a comma-separated spec: "all", "specials",
    /// special names, group names, class:tier pairs ('*' = any tier), or GDF names
    /// resolved through <see cref="KeyOf"/>.</summary>
    public static WeaponRestrictions Parse(string spec, AssetVfs? vfs, out string error)
    {
        // Stays empty on success; callers tell failure from success by this.
        error = "";
        var all = false;
        var pairs = new List<(int Class, int Tier)>();
        var specials = new List<int>();
        foreach (var rawTok in spec.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var tok = rawTok.ToLowerInvariant();
            // Parsing continues after "all", so later tokens are still validated and specials
            // still collected.
            if (tok is "all") { all = true; continue; }
            if (tok is "specials" or "special")
            {
                // Every special the install has; all known types without a vfs
                specials.AddRange(Enumerable.Range(1, vfs == null
                    ? MaxSpecial : PartsDatabase.SpecialCount(vfs.Install.IsNitro)));
                continue;
            }
            // Special names are tried before group, pair and GDF forms, so they take precedence.
            var sp = SpecialByName(tok);
            if (sp > 0) { specials.Add(sp); continue; }
            // The singular form is also accepted, so "missile" matches "missiles" and bans class 4
            // at every tier.
            var gi = Array.FindIndex(Groups, g => g.Name == tok || g.Name.TrimEnd('s') == tok);
            if (gi >= 0) { pairs.Add((Groups[gi].Type, -1)); continue; }
            // "4:*" gives (4,-1) and "4:2" gives (4,2). The tier is validated before it is parsed,
            // and a "*" class is not accepted.
            var t = tok.Split(':');
            if (t.Length == 2 && int.TryParse(t[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var cls)
                && (t[1] == "*" || int.TryParse(t[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out _)))
            { pairs.Add((cls, t[1] == "*" ? -1 : int.Parse(t[1], CultureInfo.InvariantCulture))); continue; }
            // GDF names resolve only when a vfs is given; without one, any other token fails.
            if (vfs != null && KeyOf(vfs, tok) is var k0 && k0 != null) { pairs.Add(k0.Value); continue; }
            // Stops at the first unrecognised token, naming it as typed.
            error = $"no weapon, special or group {rawTok}"; return null!;
        }
        // Weapons are normalised first so that WithSpecials can return None when neither weapons
        // nor specials remain.
        return Normalize(all, pairs).WithSpecials(specials);
    }

    /// <summary>(class, tier) key of a GDF file, read from its GDFC chunk. Null when
    /// the vfs has no such file or it cannot be read as one.</summary>
    public static (int, int)? KeyOf(AssetVfs vfs, string gdf)
    {
        // Empty names and "null" return null without touching the vfs.
        if (gdf.Length == 0 || gdf.Equals("null", StringComparison.OrdinalIgnoreCase)) return null;
        // The extension is appended only when missing, whatever its case.
        if (!gdf.EndsWith(".gdf", StringComparison.OrdinalIgnoreCase)) gdf += ".gdf";
        try
        {
            var data = vfs.TryRead(gdf);
            // Uses the first GDFC chunk and reads 32-bit values at payload offsets 16 and 20, so
            // the payload needs at least 24 bytes.
            var gdfc = data == null ? null : new Bwd2File(data).First("GDFC");
            return gdfc is { PayloadSize: >= 24 }
                ? ((int, int))(U32(data, gdfc.Value.PayloadOffset + 16), U32(data, gdfc.Value.PayloadOffset + 20))
                : null;
        }
        catch (Exception e) when (e is InvalidDataException or ArgumentException
                                       or IndexOutOfRangeException)
        { return null; }
    }

    /// <summary>The distinct names from a car's weapon list whose GDF key this ban
    /// list restricts.</summary>
    public List<string> Violations(AssetVfs vfs, IEnumerable<string> weapons)
    {
        var hits = new List<string>();
        // Skips all GDF reads when nothing is banned.
        if (IsEmpty) return hits;
        // Names whose key cannot be read never count. Duplicates compare case-insensitively and
        // keep the first spelling.
        foreach (var w in weapons)
            if (KeyOf(vfs, w) is var k && k != null && Restricts(k.Value.Item1, k.Value.Item2)
                && !hits.Contains(w, StringComparer.OrdinalIgnoreCase))
                hits.Add(w);
        return hits;
    }

    /// <summary>Collapse a desired list: drop pairs a class-wide (class, -1) pair
    /// already covers, dedupe, cap at MaxPairs.</summary>
    public static WeaponRestrictions Normalize(
        bool all, IEnumerable<(int Class, int Tier)> pairs)
    {
        // The all flag overrides every pair.
        if (all) return Everything;
        var list = new List<(int, int)>();
        var src = pairs.ToList();
        // Checks against the whole input, so (3,2),(3,-1) collapses to [(3,-1)] even though the
        // class-wide pair comes second.
        foreach (var p in src)
            if (!list.Contains(p) && (p.Tier == -1 || !src.Contains((p.Class, -1))))
                list.Add(p);
        // An empty result gives the shared None instance.
        return list.Count == 0 ? None : new(false, list.Take(MaxPairs).ToList());
    }

    /// <summary>
    /// A class-wide pair is written as "class:-1", which Parse reads back as an integer tier.
    /// Specials use their first key, or spcNN when no key exists.
    /// </summary>
    public string ToSpec()
    {
        var parts = (All ? ["all"] : Pairs.Select(p => $"{p.Class}:{p.Tier}").ToArray())
            .Concat(Specials.Select(s => SpecialKeys.FirstOrDefault(k => k.Type == s) is { Keys: [var n, ..] }
                ? n : $"spc{s:00}"));
        return string.Join(",", parts);
    }
    /// <summary>
    /// Shows "none" because ToSpec would give an empty string here.
    /// </summary>
    public override string ToString() => IsEmpty ? "none" : ToSpec();
}
