using I76.Formats.Vfs;

namespace I76.Formats.Mission;

public static partial class MissionTitles
{
    /// <summary>
    /// The missions a co-op lobby offers: the numbered campaign missions (t01, t02, ...) of the
    /// mission folder, in number order, titled from the executable's list (else by file name).
    /// </summary>
    private static List<MapListing> ReadCoop(GameInstall install, string dir)
    {
        string[] titles = TripTitleList(install);
        return Directory.EnumerateFiles(dir).Where(GameInstall.IsMissionFile)
            .Select(f => Path.GetFileNameWithoutExtension(f).ToLowerInvariant()).Distinct()
            .Where(s => s.Length >= 2 && s[0] == 't' && s.Skip(1).All(char.IsAsciiDigit))
            .Select(s => (Stem: s, N: int.Parse(s.AsSpan(1))))
            .OrderBy(x => x.N).ThenBy(x => x.Stem, StringComparer.Ordinal)
            .Select(x => new MapListing(x.Stem,
                (x.N >= 1 && x.N <= titles.Length && titles[x.N - 1].Length > 0 ? titles[x.N - 1] : FileName(install, x.Stem)).Trim(), Campaign))
            .ToList();
    }
}
