using I76.Formats.Exe;
using I76.Formats.Vfs;

namespace I76.Formats.Installers;

/// <summary>
/// The game's executable as the drivers' source: <see cref="TacticsTable"/> reads a
/// computer driver's tactics out of i76.exe or nitro.exe, and an install without one
/// has classic drivers and no tactics at all. GOG's installer carries each executable,
/// so an install I26 built is given it back from an installer found in one of the
/// folders that are searched.
/// </summary>
public static class ExeRepair
{
    /// <summary>
    /// What I26 says when an install still has no executable to read the tactics from.
    /// </summary>
    public static string MissingMessage(GameInstall install) =>
        $"{install.Root} has no {(install.IsNitro ? "nitro.exe" : "i76.exe")}: the computer drivers' tactics are read from the game's executable. " +
        $"Put the GOG installer ({(install.IsNitro ? "setup_interstate76_nitro_pack_*.exe" : "setup_interstate76_*.exe")}) next to I26 and it is fixed the next time the game starts, " +
        $"or copy {(install.IsNitro ? "nitro.exe" : "i76.exe")} from your game folder into {install.Root}.";

    /// <summary>
    /// Puts the game's executable back if <paramref name="installDir"/> is an install I26
    /// built, still lacks it, and a GOG installer for that kind is in one of the folders.
    /// False - and nothing touched - for a GOG install as bought, one that already has its
    /// executable, or one with no installer among <paramref name="installerFolders"/>.
    /// </summary>
    public static bool Repair(string installDir, IEnumerable<string> installerFolders, Action<string>? log = null)
    {
        try
        {
            // The marker file limits this to installs I26 built, so an install as bought is never
            // written to.
            if (!File.Exists(Path.Combine(installDir, "i26-installer.txt")) || !InstallSearch.IsInstall(installDir)) return false;
            var install = new GameInstall(installDir);
            if (TacticsTable.ExecutableOf(install) != null) return false;
            var game = install.IsNitro ? GogGame.Nitro : GogGame.I76;
            var exeName = install.IsNitro ? "nitro.exe" : "i76.exe";
            if (!GameDiscovery.FindInstallers(installerFolders).TryGetValue(game, out var installer)) return false;
            var bytes = GogInstaller.Open(installer).ReadFile(exeName);
            if (bytes == null) return false;
            var dest = Path.Combine(installDir, exeName);
            var part = dest + ".i26part";
            // The file is written beside the target and then moved in, so a failed write never
            // leaves a half-written executable under the game's name.
            File.WriteAllBytes(part, bytes);
            File.Move(part, dest, overwrite: true);
            log?.Invoke($"I26: restored {exeName} in {installDir} from {Path.GetFileName(installer)}");
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InstallerException or InvalidDataException)
        {
            // the install is already readable; only computer drivers' tactics are missing
            log?.Invoke($"I26: could not restore the game executable in {installDir}: {e.Message}");
            // The failure is logged, and the game still starts with classic drivers.
            return false;
        }
    }
}
