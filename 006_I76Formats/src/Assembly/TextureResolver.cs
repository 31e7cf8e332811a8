using I76.Formats.Imaging;
using I76.Formats.Vfs;

namespace I76.Formats.Assembly;

/// <summary>
/// Finds the file behind a texture name. Names are matched by stem, without regard to case;
/// the .map file of a stem is the texture.
/// </summary>
public sealed class TextureResolver
{
    public static readonly string[] Extensions = [".map"];
    private readonly AssetVfs _vfs;
    private readonly Dictionary<string, string> _byStem = new(StringComparer.OrdinalIgnoreCase);

    public TextureResolver(AssetVfs vfs)
    {
        _vfs = vfs;
        foreach (var name in vfs.Names)
            if (Extensions.Any(e => name.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
                _byStem.TryAdd(Path.GetFileNameWithoutExtension(name), name);
    }

    /// <summary>The texture file of a name, with or without its extension; null when there is none.</summary>
    public string? FindByStem(string? name) =>
        name is { Length: > 0 } && _byStem.TryGetValue(Path.GetFileNameWithoutExtension(name), out var f) ? f : null;

    /// <summary>
    /// The texture file a face's texture name stands for on a model. A .tmt name is a slot of the
    /// model's texture tables: the n-th table name takes the n-th of the model's VTF maps when there
    /// is one. A '?' in the name is the damage state. Frames past the first try the name with the
    /// frame number as its last character, falling back to the name itself.
    /// </summary>
    public string? ResolveFace(string texture, string? objectCode, IReadOnlyList<string> tmtNames, char damage,
        IReadOnlyList<string> vtfMaps, int frame = 0)
    {
        string stem = Path.GetFileNameWithoutExtension(texture);
        if (texture.EndsWith(".tmt", StringComparison.OrdinalIgnoreCase))
        {
            int slot = tmtNames.ToList().FindIndex(t => Path.GetFileNameWithoutExtension(t).Equals(stem, StringComparison.OrdinalIgnoreCase));
            if (slot >= 0 && slot < vtfMaps.Count) stem = Path.GetFileNameWithoutExtension(vtfMaps[slot]);
        }
        stem = stem.Replace('?', damage);
        if (frame > 0 && stem.Length > 0 && FindByStem(stem[..^1] + (char)('0' + frame % 10)) is { } framed) return framed;
        return FindByStem(stem);
    }

    /// <summary>The texture of a file name, or null when it is missing or unreadable.</summary>
    public IndexedTexture? Load(string? file) =>
        file is not null && _vfs.TryRead(file) is { } d ? TextureReader.ReadMap(d) : null;
}
