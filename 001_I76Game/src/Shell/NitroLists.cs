using System.Runtime.InteropServices;
using Godot;
using I76.Formats.Mission;
using I76.Formats.Shell;
using I76.Formats.Vfs;

namespace I76.Game.Shell;

/// <summary>
/// The lists the pick screens draw, read out of the install: arenas named from
/// their own SETTINGS, and the car.nit car rows.
/// </summary>
public static class NitroLists
{
    /// <summary>
    /// Combat arenas with their SETTINGS name, as (caption, file) pairs: the `.cbt`
    /// arenas, then the base `.lvl` levels.
    /// </summary>
    public static List<(string, string)> CombatArenas(GameInstall install) => Arenas(install, ".cbt");

    /// <summary>
    /// The arenas with the given extension, the user's included. Named from their
    /// own SETTINGS. A ".cbt" list is followed by the base levels.
    /// </summary>
    public static List<(string, string)> Arenas(GameInstall install, string ext)
    {
        // The user's arenas are included, and nested folders are searched too.
        var list = Named(install.ListMissions(ext, addon: true));
        // Only the combat list gets the base levels appended, so a race or other list stays to its
        // own extension.
        if (ext.Equals(".cbt", StringComparison.OrdinalIgnoreCase))
            list.AddRange(Named(BaseLevels(install)));
        return list;
    }

    /// <summary>
    /// The .lvl levels, the base game's own and a user's, in directory order. Levels
    /// that also exist on disc in one of the other mission formats are left out, so
    /// each level appears once.
    /// </summary>
    public static IEnumerable<string> BaseLevels(GameInstall install)
    {
        // The set holds bare stems, compared without case, so "arena.CBT" hides "Arena.lvl".
        var converted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var ext in (string[])[".cbt", ".rac", ".cf2", ".cf3", ".cf4", ".msn"])
            foreach (var file in install.ListMissions(ext, addon: true))
                converted.Add(Path.GetFileNameWithoutExtension(file));
        // A .lvl is dropped when any of those formats has the same stem, so the level appears
        // once, under its converted file.
        return install.ListMissions(".lvl", addon: true)
            .Where(f => !converted.Contains(Path.GetFileNameWithoutExtension(f)));
    }

    /// <summary>
    /// The melee chooser's arenas: the built-in list (MeleeData.Arenas), then the
    /// install's own .lvl levels.
    /// </summary>
    public static List<(string Caption, string File)> BaseArenas(GameInstall install)
    {
        (string, string)[] executable = MeleeData.Arenas;
        // This takes the install's levels only (user: false), not a user's, and no other level is
        // left out.
        var library = Named(install.ListMissions(".lvl", addon: false));
        var all = new List<(string, string)>(executable.Length + library.Count);
        // The list is sized to both lengths, then filled through the span. Every index is written
        // exactly once below, so no default rows remain.
        CollectionsMarshal.SetCount(all, executable.Length + library.Count);
        var both = CollectionsMarshal.AsSpan(all);
        int row = 0;
        foreach (var item in executable)
            both[row++] = item;
        foreach (var item in library)
            both[row++] = item;
        return all;
    }

    /// <summary>&lt;caption, file&gt; from each arena's own SETTINGS. If there is no
    /// caption, the file name is used. A file that won't decode is skipped.</summary>
    static List<(string, string)> Named(IEnumerable<string> files)
    {
        var list = new List<(string, string)>();
        foreach (var path in files)
        {
            var file = Path.GetFileName(path);
            string? name;
            // A null or empty caption falls back to the file's stem below. The caption never comes
            // back empty.
            try { name = WorldSettings.ArenaName(new MissionFile(path)); }
            // IndexOutOfRange: section bytes running out mid-string, a truncated or
            // zero-length body.
            catch (Exception e) when (e is InvalidDataException or ArgumentException or IndexOutOfRangeException)
            {
                // The file is logged and dropped, and the list goes on without it.
                GD.PrintErr($"arena {file}: {e.Message}");
                continue;
            }
            // Only the caption uses the stem. The file column always keeps the extension.
            list.Add((name is { Length: > 0 } ? name : Path.GetFileNameWithoutExtension(path), file));
        }
        return list;
    }

    /// <summary>The arena's display name, for the running title.</summary>
    public static string DisplayName(GameInstall install, string arena)
    {
        // FirstOrDefault on a tuple gives (null, null) when nothing matches, so a null Caption
        // means the list has no entry for this file.
        var named = MeleeData.Arenas.FirstOrDefault(a =>
            a.File.Equals(arena, StringComparison.OrdinalIgnoreCase)).Caption;
        if (named != null) return named;
        // The arena's SETTINGS caption for arenas the built-in list doesn't name.
        try
        {
            // A file that isn't found gives no SETTINGS name, and the arena string itself is
            // returned.
            var path = install.FindMission(arena);
            if (path != null)
            {
                var name = WorldSettings.ArenaName(new MissionFile(path));
                if (name is { Length: > 0 }) return name;
            }
        }
        catch (Exception e) { GD.PrintErr($"arena name of {arena}: {e.Message}"); }
        // Any failure above ends up here, showing the raw arena string.
        return arena;
    }

    /// <summary>The car picker's scenario list (CarTable.NitroScenario).</summary>
    public static List<CarRow> ScenarioCars(GameInstall install) => CarTable.NitroScenario(install);

    /// <summary>The melee car list (CarTable.NitroMelee).</summary>
    public static List<CarRow> MeleeCars(GameInstall install) => CarTable.NitroMelee(install);
}
