using System.Security.Cryptography;
using System.Text;
using I76.Formats.Installers;
using I76.Formats.Vfs;

namespace I76.Formats.Mission;

/// <summary>
/// The files a map is played with: its mission file and the terrain file the mission names, each
/// with its size and SHA-256, and the set's own hash over them (<see cref="HashOf"/>).
/// </summary>
public sealed record MapFileSet(string Mission, byte[] Hash, IReadOnlyList<MapFileSet.File> Files)
{
    /// <summary>One file of the set, and where it is on this machine.</summary>
    public sealed record File(string Name, long Size, byte[] Sha256, string Path);

    /// <summary>
    /// The set's hash: SHA-256 over the mission's name and then, in order, each file's name, size
    /// and SHA-256. Names are taken lower-case, since the game's file names ignore case.
    /// </summary>
    public static byte[] HashOf(string mission, IEnumerable<(string Name, long Size, byte[] Sha256)> files)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        h.AppendData(Encoding.UTF8.GetBytes(mission.ToLowerInvariant() + "\n"));
        foreach (var (name, size, sha) in files)
        {
            h.AppendData(Encoding.UTF8.GetBytes(name.ToLowerInvariant() + "\n"));
            h.AppendData(BitConverter.GetBytes(size));
            h.AppendData(sha);
        }
        return h.GetHashAndReset();
    }

    /// <summary>A DOS 8.3 name of letters, digits, '_' and '-': nothing that could leave a folder.</summary>
    public static bool IsSafeName(string name)
    {
        int dot = name.IndexOf('.');
        string stem = dot < 0 ? name : name[..dot], ext = dot < 0 ? "" : name[(dot + 1)..];
        static bool Ok(string s) => s.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-');
        return stem.Length is >= 1 and <= 8 && ext.Length <= 3 && Ok(stem) && Ok(ext);
    }

    /// <summary>Whether a mission file is one the game shipped: it sits in the mission folder, not in
    /// an ADDON folder or a map directory of its own.</summary>
    public static bool IsStockMission(string path) =>
        string.Equals(System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(path)), "miss16", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The set of a mission as this install finds it (<paramref name="mapDir"/>, when given, is
    /// looked in first); null when the install has no such mission.
    /// </summary>
    public static MapFileSet? Resolve(GameInstall install, string mission, string? mapDir)
    {
        string? path = (mapDir is not null && Directory.Exists(mapDir)
                ? Directory.EnumerateFiles(mapDir).FirstOrDefault(f => System.IO.Path.GetFileNameWithoutExtension(f).Equals(mission, StringComparison.OrdinalIgnoreCase)
                    && GameInstall.IsMissionFile(f))
                : null) ?? install.FindMission(mission);
        if (path is null) return null;
        var paths = new List<string> { path };
        if (new MissionFile(path).TerrainName() is { } ter
            && ((mapDir is not null ? System.IO.Path.Combine(mapDir, ter) : null) is { } own && System.IO.File.Exists(own) ? own : install.FindTerrain(ter)) is { } tp)
            paths.Add(tp);
        var files = paths.Select(p => { byte[] d = System.IO.File.ReadAllBytes(p); return new File(System.IO.Path.GetFileName(p), d.LongLength, SHA256.HashData(d), p); }).ToList();
        string name = System.IO.Path.GetFileName(path);
        return new MapFileSet(name, HashOf(name, files.Select(f => (f.Name, f.Size, f.Sha256))), files);
    }
}

/// <summary>Sizes and CRC-32s of a mission file and its terrain, as a host sends them to say which map it plays.</summary>
public sealed record MapFingerprint(uint MissionSize, uint MissionCrc, uint TerrainSize, uint TerrainCrc)
{
    /// <summary>The fingerprint of a mission on this install; null when the install has no such
    /// mission. A terrain that is missing counts as size and CRC 0.</summary>
    public static MapFingerprint? Of(GameInstall install, string mission)
    {
        if (install.FindMission(mission) is not { } path) return null;
        byte[] msn = System.IO.File.ReadAllBytes(path);
        byte[]? ter = new MissionFile(path, msn).TerrainName() is { } t && install.FindTerrain(t) is { } tp ? System.IO.File.ReadAllBytes(tp) : null;
        return new((uint)msn.Length, Crc32.Compute(msn), (uint)(ter?.Length ?? 0), ter is null ? 0 : Crc32.Compute(ter));
    }

    /// <summary>Why this install's copy of the map differs from the host's, or null when it is the same.</summary>
    public static string? Mismatch(GameInstall install, string mission, uint missionSize, uint missionCrc, uint terrainSize, uint terrainCrc)
    {
        var mine = Of(install, mission);
        if (mine is null) return $"this install has no mission {mission}";
        if (mine.MissionSize != missionSize || mine.MissionCrc != missionCrc) return $"this install's {mission} differs from the host's";
        if (mine.TerrainSize != terrainSize || mine.TerrainCrc != terrainCrc) return $"this install's terrain of {mission} differs from the host's";
        return null;
    }
}
