namespace I76.Formats.Save;
using System.IO;

/// <summary>
/// Locates and reads original campaign saves: a folder carries them where savegame.dir sits and each record as
/// &lt;head&gt;.cmp. The game writes under program files where the player installed, the .cmp beside the .dir.
/// </summary>
public static class OriginalSaveFolders
{
    /// <summary>The directory file the game writes alongside every record it puts in a folder.</summary>
    public const string DirFile = "savegame.dir";

    /// <summary>
    /// Every distinct directory beside the install that holds a save: the install folder itself, and on Vista the VirtualStore
    /// copy a save written under %ProgramFiles% landed in (the store mirrors the installed path, whatever its language).
    /// </summary>
    /// <param name="installRoot">The install folder to look beside.</param>
    /// <param name="localAppData">The user's %LOCALAPPDATA%, the virtual store's parent; empty when unset, which skips it.</param>
    public static List<string> Find(string installRoot, string localAppData)
    {
        var found = new List<string>();
        // Any path or access failure on a candidate only drops that candidate; the search never
        // throws.
        void Try(string dir) { try
        {
            var full = Path.GetFullPath(dir);
            // Paths are compared ignoring case, so the install folder and a store that resolve to
            // the same directory are listed once.
            if (Directory.Exists(full) && FindFile(full, DirFile) != null && !found.Contains(full, StringComparer.OrdinalIgnoreCase)) found.Add(full);
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { } }
        Try(installRoot);
        // An empty local app data skips the store lookup rather than resolving it against the
        // current directory.
        if (localAppData is { Length: > 0 } && VirtualStore(installRoot, localAppData) is { } store) Try(store);
        return found;
    }

    /// <summary>The VirtualStore mirror of a drive-rooted directory under the user's local app data, or null for any other path.</summary>
    public static string? VirtualStore(string dir, string localAppData) =>
        dir.Length >= 3 && char.IsAsciiLetter(dir[0]) && dir[1] == ':' && dir[2] is '\\' or '/'
            ? Path.Combine(localAppData, "VirtualStore", dir[3..].Replace('/', '\\').TrimEnd('\\'))
            : null;

    /// <summary>
    /// The records a save folder holds: each directory entry paired with its parsed record, or with the error text when the
    /// .cmp file does not parse; an entry whose .cmp file is missing is skipped.
    /// A backup is a set per campaign, each carrying that campaign's own entry list beside its own .cmp files, so the
    /// entry list decides which records belong to a campaign and the file system decides nothing.
    /// </summary>
    public static List<(OriginalSaveEntry, OriginalSave? Save, string? Error)> Read(string folder)
    {
        var records = new List<(OriginalSaveEntry, OriginalSave?, string?)>();
        if (FindFile(folder, DirFile) is not { } dir) return records;
        foreach (var entry in OriginalSaveEntry.ReadDir(File.ReadAllBytes(dir)))
        {
            // An entry naming no file, or a name that could escape the folder or is not a valid
            // file name, is ignored rather than opened.
            if (entry.File is not { Length: > 0 } file || file.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) continue;
            if (FindFile(folder, file + ".cmp") is not { } cmp) continue;
            // A record that fails to parse is still returned with its message, so one bad .cmp
            // does not hide the others.
            try { records.Add((entry, OriginalSave.Read(File.ReadAllBytes(cmp)), null)); }
            catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException) { records.Add((entry, null, e.Message)); }
        }
        return records;
    }

    /// <summary>The full path of the named file inside a folder at any letter case, or null when no entry carries that name.</summary>
    public static string? FindFile(string folder, string name)
    {
        // The exact-case path is tried first so the directory scan only runs on case-sensitive
        // file systems or a case mismatch.
        if (File.Exists(Path.Combine(folder, name))) return Path.Combine(folder, name);
        // Returns the first match in enumeration order when several names differ only by case.
        try { return Directory.EnumerateFiles(folder).FirstOrDefault(f => Path.GetFileName(f).Equals(name, StringComparison.OrdinalIgnoreCase)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
