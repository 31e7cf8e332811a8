using I76.Formats.Bwd2;
using I76.Formats.Vfs;

namespace I76.Sim.Trip;

/// <summary>
/// The hidden cars and weapons a host may leave out of a game, and the weapons' display names.
/// The lists hold the stems the install's hidden content goes by; a stem on none of them is stock.
/// </summary>
public static class HiddenContent
{
    /// <summary>Hidden cars that come whole (their own body and files).</summary>
    public static readonly List<string> CompleteVehicles = [];
    /// <summary>A hidden body: its .vdf, the armour it adds to its model's bound and its own tyres.</summary>
    public sealed record SecretBody(string Vdf, long Total, string[] Wdf);

    /// <summary>Hidden bodies by car stem.</summary>
    public static readonly Dictionary<string, SecretBody> SecretBodies = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Hidden weapons and specials by stem; the flag marks the ones only the expansion has.</summary>
    public static readonly Dictionary<string, bool> HiddenParts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The secret body a car stem wears, when its body is one; null for a stock body.</summary>
    public static SecretBody? SecretBodyOf(AssetVfs vfs, string stem, string vdf) =>
        SecretBodies.TryGetValue(stem, out var body) && body.Vdf.Equals(vdf, StringComparison.OrdinalIgnoreCase) && vfs.Exists(vdf)
            ? body : null;

    /// <summary>Whether a part is offered: a stock part always; a hidden one only with hidden content on, and an
    /// expansion-only one only in the expansion (or on its attack variants).</summary>
    public static bool Offered(string stem, bool nitro, bool natk, bool hidden) =>
        !HiddenParts.TryGetValue(stem, out var expansion) || hidden && (!expansion || nitro || natk);

    /// <summary>The hidden cars the install holds (their first variant is there), leaving out the stems taken.</summary>
    public static IEnumerable<string> HiddenModels(AssetVfs vfs, ISet<string> taken) =>
        CompleteVehicles.Concat(SecretBodies.Keys).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(stem => !taken.Contains(stem) && vfs.Exists($"{stem}1.vcf"));

    /// <summary>How many variants a car stem has in the install, numbered from 1 without a gap.</summary>
    public static int StockVariants(AssetVfs vfs, string stem)
    {
        int n = 0;
        while (vfs.Exists($"{stem}{n + 1}.vcf")) n++;
        return n;
    }

    /// <summary>A weapon's display name from its .gdf; the stem when the file is missing or unnamed.</summary>
    public static string WeaponName(AssetVfs vfs, string gdf)
    {
        var file = gdf.EndsWith(".gdf", StringComparison.OrdinalIgnoreCase) ? gdf : gdf + ".gdf";
        return vfs.TryRead(file) is { } b && GizmoDef.Read(file, b) is { Name.Length: > 0 } g ? g.Name : Path.GetFileNameWithoutExtension(file);
    }
}
