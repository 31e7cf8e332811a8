namespace I76.Formats.Audio;

/// <summary>Finds the newest audio pack zip in a set of folders.</summary>
public static class AudioPackFinder
{
    /// <summary>File name patterns a pack zip is looked for under.</summary>
    public static readonly string[] Patterns = { "i76-hifi-audio*.zip", "i76-hd-sounds*.zip" };

    public static AudioPack? Newest(IEnumerable<string> folders, Action<string>? warn = null)
    {
        AudioPack? pack = null;
        // Distinct compares paths as strings, so two spellings of one folder are both searched.
        var roots = folders.Where(Directory.Exists).Distinct();
        foreach (var folder in roots)
            foreach (var pattern in Patterns)
                foreach (var file in Directory.EnumerateFiles(folder, pattern).OrderBy(f => f, StringComparer.Ordinal))
                {
                    AudioPack p;
                    try { p = AudioPack.FromZip(file); }
                    // an unreadable or non-zip file is skipped with a warning
                    catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
                    { warn?.Invoke(file + ": " + e.Message); continue; }
                    // A pack without a manifest or usable entries is dropped, whatever its
                    // version.
                    if (p.Info == null || p.Count == 0)
                    {
                        warn?.Invoke(file + ": no pack.json, or no sounds/*.ogg or movies/*.ogg");
                        p.Dispose();
                    }
                    else if (pack == null || AudioPack.Compare(p.Info.Version, pack.Info.Version) > 0)
                    { pack?.Dispose(); pack = p; }
                    else p.Dispose();
                }
        return pack;
    }
}
