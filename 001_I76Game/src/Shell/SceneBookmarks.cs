using I76.Formats.Vfs;

namespace I76.Game.Shell;

/// <summary>
/// Builds one bookmark per scene, each with the scene's car file and its trip title as
/// the label.
/// </summary>
public static class SceneBookmarks
{
    public const int Count = 17;

    /// <summary>
    /// Scene numbers are padded to two digits, so scene 3 gives vppt03.vcf.
    /// </summary>
    public static string CarFile(int scene) => $"vppt{scene:00}.vcf";

    /// <summary>The scene's trip title, minus a leading "N. ".</summary>
    public static string NameOf(GameInstall install, int scene)
    {
        string title = I76.Formats.Mission.MissionTitles.TripTitle(install, scene);
        // Only the prefix for this scene's own number is removed; any other leading number is
        // kept.
        string prefix = scene + ". ";
        return title.StartsWith(prefix, StringComparison.Ordinal)
            ? title[prefix.Length..] : title;
    }

    /// <summary>Saves one mark per scene, skipping any scene that already has a
    /// mark under its own name, then sorts the marks by stem.</summary>
    public static (int written, int skipped) Generate(
        Bookmarks marks, Func<int, string> name, Func<int, string> carJson,
        Action<string, string> writeCar)
    {
        int w = 0, s = 0;
        for (int scene = 1; scene <= Count; scene++)
        {
            string n = name(scene);
            // A mark counts as existing only when both the scene and the name match, so a renamed
            // mark gets a new one.
            if (marks.Entries.Any(e => e.Scene == scene && e.Name == n)) { s++; continue; }
            // The stem is taken before the car file is written, so each new mark has its own file.
            string stem = marks.NextStem();
            writeCar(stem, carJson(scene));
            marks.Entries.Add(new Bookmarks.Entry(scene, n, stem, 0, false, false));
            w++;
        }
        // The sort is by ordinal stem, and runs even when nothing was written.
        marks.Entries.Sort((x, y) => string.CompareOrdinal(x.Stem, y.Stem));
        return (w, s);
    }
}
