using I76.Formats.Vfs;

namespace I76.Formats.Audio;

/// <summary>A companion Retail install that narrations are read from when the opened install is Nitro
/// and lacks them.</summary>
public static class CompanionSounds
{
    /// <summary>Supplies the companion game directory, or null.</summary>
    public static Func<string?>? Locator { get; set; }

    private static AssetVfs? _vfs;
    private static bool _looked;
    /// <summary>
    /// Setting a value marks the lookup done, so the locator is never consulted; setting null
    /// re-enables it.
    /// </summary>
    public static void Set(AssetVfs? vfs) { _vfs = vfs; _looked = vfs != null; }

    /// <summary>The Retail archive, or null when there is none.</summary>
    public static AssetVfs? Vfs
    {
        get
        {
            // The lookup runs at most once; a failed or missing locator result is remembered as
            // null.
            if (_looked) return _vfs;
            _looked = true;
            try
            {
                // only a game install that is not Nitro serves as the companion
                var dir = Locator?.Invoke();
                // The directory must look like an install and not be Nitro before an archive is
                // opened on it.
                if (dir is { Length: > 0 } && InstallSearch.IsInstall(dir) && new GameInstall(dir) is { IsNitro: false } inst)
                    _vfs = new AssetVfs(inst);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
            { /* unreadable: silence, not a failure over an audio nicety */ }
            return _vfs;
        }
    }

    public static bool Available => Vfs != null;

    /// <summary>Narration names read from the companion install when a Nitro install is opened.</summary>
    public static readonly string[] GrooveKillLines =
    {
        "gdsgc67", "gdsgc68", "gdsgc69",
        "gdsgc02", "gdsgc04", "gdsgc05", "gdsgc08", "gdsgc09",
        "gdsgc10", "gdsgc11", "gdsgc13", "gdsgc14", "gdsgc15", "gdsgc16",
        "gdsgc17", "gdsgc20", "gdsgc01", "gdsgc65",
    };

    public static bool IsKillLine(string name)
    {
        var dot = name.LastIndexOf('.');
        // Only the last extension is stripped, and the comparison ignores case, so "GDSGC67.WAV"
        // matches.
        return GrooveKillLines.Contains(dot < 0 ? name : name[..dot], StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Who a movie reads from on a Nitro directory: the companion when the movie is one of
    /// <see cref="GrooveKillLines"/>, else null.</summary>
    internal static AssetVfs? For(AssetVfs vfs, string name) =>
        vfs.Install.IsNitro && IsKillLine(name) ? Vfs : null;
}
