using System.Reflection;

namespace I76.Editor.Objects;

/// <summary>
/// What a model is supposed to be, by its name, from the Complete Asset Bible.
/// Only the label's own letters are looked up: a leading '#' is dropped.
/// </summary>
public static class AssetBible
{
    public const string Credit = "Object names from the Complete Asset Bible by Alex Example, Sam Sample and Kim Placeholder";

    // The sheet is an embedded resource of this assembly, asset-bible.tsv, read once on first use.
    static Dictionary<string, BibleEntry>? _entries;
    // Every name the sheet knows, with its description, section, whether it is the Gold and Nitro
    // editions' only, and its note.
    public static IReadOnlyDictionary<string, BibleEntry> Entries
        => _entries
           ??= Load();

    // What the sheet says about a model, or null where it has no line for it or an empty description.
    public static string? Describe(string name)
        => Entries.TryGetValue(name.TrimStart('#'), out var e) && e.Description.Length > 0 ? e.Description : null;

    // The sheet's own parse: blank lines and # comments skipped, the first other line taken as the
    // header, then tab-separated rows of at least four columns (an optional fifth is the note).
    // Names are looked up without regard to case.
    public static Dictionary<string, BibleEntry> Parse(TextReader r)
    {
        // Case is ignored so lookups match labels whatever their capitals.
        var entries = new Dictionary<string, BibleEntry>(StringComparer.OrdinalIgnoreCase);
        bool header = true;
        string? line;
        while ((line = r.ReadLine()) is not null)
        {
            // A line starting with # is a comment, so a name beginning with # could not be a row;
            // Describe drops the leading '#' for that reason.
            if (line.Length == 0 || line[0] == '#') continue;
            // The first line that is not blank or a comment is the header and is skipped.
            if (header) { header = false; continue; }
            var f = line.Split('\t');
            // Rows of fewer than four columns are dropped; a later row with the same name replaces
            // the earlier one. Only "1" marks Gold and Nitro only.
            if (f.Length >= 4) entries[f[0]] = new BibleEntry(f[0], f[1], f[2], f[3] == "1", f.Length > 4 ? f[4] : "");
        }
        return entries;
    }

    static Dictionary<string, BibleEntry> Load()
    {
        using var stream = typeof(AssetBible).Assembly.GetManifestResourceStream("asset-bible.tsv");
        // With no embedded sheet the map is empty and every Describe gives null.
        return stream is null
            ? new Dictionary<string, BibleEntry>(StringComparer.OrdinalIgnoreCase)
            : Parse(new StreamReader(stream));
    }
}
