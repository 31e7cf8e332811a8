namespace I76.Formats.Vfs;

public sealed partial class GameInstall
{
    /// <summary>How many folder levels the name map takes in; an install's data sits at most three deep.</summary>
    public const int ListingDepth = 4;

    /// <summary>
    /// An install at <paramref name="root"/>. Every file and folder under it, down to
    /// <see cref="ListingDepth"/> levels, is listed once, level by level, so a name found nearer the
    /// root wins over a deeper one of the same name. An install
    /// holding nitro.zfs in its own folder is Nitro's. A folder with no play archive (I76.ZFS or nitro.zfs) is no install:
    /// that throws <see cref="FileNotFoundException"/>.
    /// </summary>
    public GameInstall(string root)
    {
        Root = Path.GetFullPath(root);
        // The session's map folder (a host's map, downloaded) shadows the install's unless the caller sets MapDir.
        MapDir = SessionMapDir;
        _top = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var level = new List<string> { Root };
        for (int depth = 0; depth < ListingDepth && level.Count > 0; depth++)
        {
            var next = new List<string>();
            foreach (var dir in level)
                foreach (var (name, path) in Listing(dir).OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                {
                    _top.TryAdd(name, path);
                    if (Directory.Exists(path)) next.Add(path);
                }
            level = next;
        }
        // ZfsPath looks in the install's own folder only: a folder holding an install further down is none.
        if (ZfsPath is null) throw new FileNotFoundException($"{Root} holds no I76.ZFS or nitro.zfs");
        Profile = InRoot("nitro.zfs") != null ? GameProfile.Nitro : GameProfile.BaseGame;
    }
}
