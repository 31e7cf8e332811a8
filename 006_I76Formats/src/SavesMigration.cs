/*
 * Moves known save files from a user directory into its saves subdirectory, checking each copy
 * byte for byte before deleting the source. Run names the files, and Move does a guarded copy and
 * rename for each one. Same compares contents, and Free picks an unused name when a different file
 * already holds the destination. Every failure is logged and leaves the source in place.
 */
using System.IO;

namespace I76.Formats;

/// <summary>
/// Gathers what the game left in the folder it was started from into the one save directory,
/// where the game reads from and writes to.
/// </summary>
public static class SavesMigration
{
    public const string SavesDir = "saves";

    /// <summary>
    /// Returns how many files left the user directory, duplicates removed included; a missing
    /// directory gives 0.
    /// </summary>
    public static int Run(string userDir, Action<string>? log = null)
    {
        if (!Directory.Exists(userDir)) return 0;
        int moved = 0;
        string dest = Path.Combine(userDir, SavesDir);
        foreach (string name in new[] { "bookmarks.cfg", "trip.cfg", "trip_car.json" })
            moved += Move(Path.Combine(userDir, name), Path.Combine(dest, name), log);
        // Only the top level is searched, so bookmark files already inside saves are not picked up
        // again.
        foreach (string f in Directory.GetFiles(userDir, "bookmark_*.json"))
            moved += Move(f, Path.Combine(dest, Path.GetFileName(f)), log);
        moved += Move(Path.Combine(userDir, "nitro", "scenario.dat"),
                      Path.Combine(dest, "nitro", "scenario.dat"), log);
        return moved;
    }

    /// <summary>Verify before removing: a partial copy cannot be re-read, and a destination
    /// that already holds different bytes is a different slot, never a duplicate.</summary>
    private static int Move(string from, string to, Action<string>? log)
    {
        try
        {
            if (!File.Exists(from)) return 0;
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            if (File.Exists(to))
            {
                if (Same(from, to)) { File.Delete(from); log?.Invoke($"saves: {from} already in {to}; the duplicate removed"); return 1; }
                // The different file already there is kept; this one goes to a free sibling name.
                to = Free(to);
            }
            // Copying to a temporary name means the final name appears only after verification; a
            // leftover temporary from an earlier attempt is overwritten.
            string tmp = to + ".moving";
            File.Copy(from, tmp, overwrite: true);
            // A mismatched copy is removed and the source stays, counting 0.
            if (!Same(from, tmp)) { File.Delete(tmp); log?.Invoke($"saves: copy of {from} did not verify; left in place"); return 0; }
            File.Move(tmp, to);
            File.Delete(from);
            log?.Invoke($"saves: moved {from} -> {to}");
            return 1;
        }
        catch (Exception e) { log?.Invoke($"saves: {from}: {e.Message}"); return 0; }
    }

    /// <summary>
    /// Lengths are compared first, so files of different size are never read in full.
    /// </summary>
    private static bool Same(string a, string b) =>
        new FileInfo(a).Length == new FileInfo(b).Length
        && File.ReadAllBytes(a).AsSpan().SequenceEqual(File.ReadAllBytes(b));

    private static string Free(string path)
    {
        string dir = Path.GetDirectoryName(path)!, stem = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
        for (int n = 0; ; n++)
        {
            // trip.cfg becomes trip-old.cfg, then trip-old1.cfg, trip-old2.cfg and so on.
            string c = Path.Combine(dir, stem + "-old" + (n == 0 ? "" : n.ToString()) + ext);
            if (!File.Exists(c)) return c;
        }
    }
}
