namespace I76.Formats.Vfs;

/// <summary>One registered copy of a logical file. <see cref="AssetVfs.Locate"/> may also serve an
/// addon payload ahead of any registered source.</summary>
public abstract record AssetSource(string Name)
{
    /// <summary>A file on disk.</summary>
    public sealed record Loose(string Name, string Path) : AssetSource(Name);

    /// <summary>An entry of the zfs archive.</summary>
    public sealed record Zfs(string Name, ZfsEntry Entry) : AssetSource(Name);

    /// <summary>A member slice inside a stem's shared PAK payload.</summary>
    public sealed record Pak(string Name, string Stem, PakMember Member) : AssetSource(Name);

    /// <summary>Bytes held in memory for this name.</summary>
    public sealed record Memory(string Name, byte[] Data) : AssetSource(Name);
}
