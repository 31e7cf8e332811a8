/*
 * Copies a configuration directory tree into a new one at most once, adding only files the new
 * tree lacks, then writes a marker file holding the source path. Run decides whether to copy at
 * all, and Copy walks the tree recursively.
 */
using System.IO;
using System.Linq;

namespace I76.Formats;

/// <summary>
/// Carries local configuration from the pre-port engine over, once.
///
/// Per file, and only while the new directory holds nothing of the user's own: copying over files
/// the user has configured would undo exactly what the user asked for.
/// </summary>
public static class UserDataMigration
{
    /// <summary>Present in the new directory once <see cref="Run"/> has considered it, so a directory
    /// that gains one later is never merged into silently.</summary>
    public const string Marker = ".migrated-from-i76-godot";

    /// <returns>True if anything was copied.</returns>
    public static bool Run(string oldDir, string newDir)
    {
        if (!Directory.Exists(oldDir)) return false;
        Directory.CreateDirectory(newDir);
        // The new directory is created even when the marker or existing settings stop the copy.
        if (File.Exists(Path.Combine(newDir, Marker))) return false;

        // An existing shell.cfg or settings.cfg counts as the user's own settings: nothing is
        // copied, and no marker is written either.
        if (File.Exists(Path.Combine(newDir, "shell.cfg")) || File.Exists(Path.Combine(newDir, "settings.cfg")))
            return false;

        Copy(oldDir, newDir, topLevel: true);
        File.WriteAllText(Path.Combine(newDir, Marker), oldDir + "\n");
        return true;
    }

    /// <summary>Written by every run of the renamed project, not chosen by the user.</summary>
    private static readonly string[] Derived = ["boot_splash.png", "boot_splash.cfg"];

    private static void Copy(string from, string to, bool topLevel)
    {
        Directory.CreateDirectory(to);
        foreach (string f in Directory.GetFiles(from))
        {
            string name = Path.GetFileName(f);
            // Re-derived by the new project rather than carried over.
            if (topLevel && Derived.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
            string t = Path.Combine(to, name);
            // Existing files are never overwritten, so a partly filled tree keeps what it has.
            if (!File.Exists(t)) File.Copy(f, t);
        }
        foreach (string d in Directory.GetDirectories(from))
            Copy(d, Path.Combine(to, Path.GetFileName(d)), topLevel: false);
    }
}
