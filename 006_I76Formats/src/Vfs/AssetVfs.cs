using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace I76.Formats.Vfs;

/// <summary>A logical-name → payload lookup stitching every container into one view.
///
/// <para><b>Precedence</b>: PAK stems first, in stem order, then the mission directory, the
/// zfs entries, the zix-registered loose folders, the <c>addon</c> folder, the addon folders
/// and the map directory. Later sources shadow earlier ones. A PAK member whose name an
/// earlier PAK already registered keeps the earlier copy; the duplicate is recorded in
/// <see cref="PakDuplicates"/>.</para>
///
/// <para><b>Addon folders</b> only fill names nobody registered yet: the first folder holding
/// a name wins it.</para>
///
/// <para><b>Addon payloads</b> held in <see cref="Addon"/> shadow every source.</para>
/// </summary>
public sealed class AssetVfs
{
    private readonly Dictionary<string, AssetSource> _map = new(StringComparer.OrdinalIgnoreCase);

    public AssetVfs(GameInstall install)
    {
        Install = install;
        Zfs = new ZfsArchive(install.ZfsPath);
        Paks = new PakSet(Zfs);
        // I76.ZIX is preferred; nitro.zix is used only when it is absent. Without either, no zix
        // folders are registered.
        var zixPath = install.FindFile("I76.ZIX") ?? install.FindFile("nitro.zix");
        if (zixPath is not null) Zix = new ZixIndex(File.ReadAllBytes(zixPath));

        // Stems go first, in the order the PAK set lists them. A member that an earlier PAK
        // already registered keeps the earlier copy; the later stem is recorded as a duplicate.
        _pakDup = new(StringComparer.OrdinalIgnoreCase);
        foreach (var stem in Paks.Stems)
        {
            var members = Paks.Members(stem);
            _pakMembers[stem] = members;
            foreach (var m in members)
            {
                // The name counts as archive content even when this copy is a skipped duplicate.
                _archive.Add(m.Name);
                // At this point only PAK stems have been registered, so an existing entry is
                // always an earlier stem's member. Only Pak sources count as duplicates.
                if (_map.TryGetValue(m.Name, out AssetSource? earlier) && earlier is AssetSource.Pak overridden)
                {
                    if (!_pakDup.TryGetValue(m.Name, out var dups))
                        _pakDup[m.Name] = dups = [overridden.Stem];
                    dups.Add(stem);
                    continue;
                }
                // The PAK bytes stay behind the member; no copy is made per registered member.
                _map[m.Name] = new AssetSource.Pak(m.Name, stem, m);
            }
        }
        // Mission loose content goes in before the zfs entries, which shadow it.
        if (install.MissionDir is { } ms) AddLoose(ms);
        // The zfs's own entries count as archive content and shadow the PAK members.
        foreach (var e in Zfs.Entries)
        {
            _map[e.Name] = new AssetSource.Zfs(e.Name, e);
            _archive.Add(e.Name);
        }
        foreach (var dir in LooseDirs()) AddLoose(dir);

        // The addon folder shadows everything registered so far.
        string? addon = install.FindDir("addon");
        if (addon is not null) AddLoose(addon);
        foreach (string folder in install.AddonFolders())
            foreach (string path in Directory.EnumerateFiles(folder))
            {
                string name = Path.GetFileName(path)!;
                // TryAdd: addon folders only fill names not registered yet, and the first
                // folder holding a name wins it.
                if (!name.StartsWith('.')) _map.TryAdd(name, new AssetSource.Loose(name, path));
            }
        // The map directory is added last and overwrites, so it shadows even names the addon
        // folders filled.
        if (install.MapDir is { } texDir && Directory.Exists(texDir)) AddLoose(texDir);
    }

    /// <summary>Every name the container set carries: the zfs's entries and every PAK member.</summary>
    public bool InArchive(string name) => _archive.Contains(name);
    private readonly HashSet<string> _archive = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Addon payloads shadow every source at their names. These bytes are the file
    /// served for the name.</summary>
    public static readonly ConcurrentDictionary<string, byte[]> Addon = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<PakMember>> _pakMembers = new(StringComparer.OrdinalIgnoreCase);
    // A WeakReference, not a strong cache: a stem's materialized payload may be collected
    // between touches and is materialized again on the next read.
    private readonly Dictionary<string, WeakReference<byte[]>> _pakPayload = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>PAK member name → the stems defining it, in stem order.</summary>
    private readonly Dictionary<string, List<string>> _pakDup;

    private void AddLoose(string dir)
    {
        foreach (var path in Directory.EnumerateFiles(dir))
        {
            string name = Path.GetFileName(path);
            // Dot-prefixed names are never registered from any loose folder.
            if (name.StartsWith('.')) continue; // macOS resource forks and the like
            _map[name] = new AssetSource.Loose(name, path);
        }
    }

    /// <summary>Folders the zix registers as sources, in zix order, resolved against the
    /// install; those missing on disk are skipped.</summary>
    private IEnumerable<string> LooseDirs()
    {
        if (Zix is null) yield break; // no zix, no folder registrations
        foreach (var src in Zix.Sources)
        {
            // Only directory sources are taken, and those named like a zfs are skipped.
            if (!src.IsDir || src.Name.EndsWith(".zfs", StringComparison.OrdinalIgnoreCase))
                continue; // zfs roots resolve via the zfs entries
            // Both separator kinds are accepted, and empty segments are dropped. For example,
            // "a\\b//c" becomes ["a", "b", "c"].
            string[] parts = src.Name.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (Install.Resolve(parts) is { } dir && Directory.Exists(dir)) yield return dir;
        }
    }

    public GameInstall Install { get; }
    public ZfsArchive Zfs { get; }
    public PakSet Paks { get; }
    public ZixIndex? Zix { get; }

    /// <summary>PAK members defined by more than one stem → the stems defining them, in stem
    /// order. The first stem's copy is the registered one.</summary>
    public IReadOnlyDictionary<string, List<string>> PakDuplicates => _pakDup;

    /// <summary>
    /// Union removes duplicates case-insensitively, so a name present in both Addon and the map
    /// appears once.
    /// </summary>
    public IEnumerable<string> Names => _map.Keys.Union(Addon.Keys, StringComparer.OrdinalIgnoreCase);
    public bool Exists(string name) => Addon.ContainsKey(name) || _map.ContainsKey(name);

    /// <summary>The registered copy of a logical file: an addon payload, or its source
    /// descriptor. <c>vuchuey.vdf</c> falls back to <c>vuhuey.vdf</c>.</summary>
    public AssetSource? Locate(string name)
    {
        // Addon is static, so a payload placed there shadows the name in every AssetVfs instance.
        if (Addon.TryGetValue(name, out byte[]? overlay)) return new AssetSource.Memory(name, overlay);
        if (_map.TryGetValue(name, out var exact)) return exact;
        // The fallback applies only when no exact entry exists. It looks only in the registered
        // sources, never in Addon.
        return name.Equals("vuchuey.vdf", StringComparison.OrdinalIgnoreCase)
            ? _map.GetValueOrDefault("vuhuey.vdf") : null;
    }
    /// <summary>
    /// An unknown stem throws KeyNotFoundException; only stems listed by Paks.Stems are present.
    /// </summary>
    public IReadOnlyList<PakMember> PakMembers(string stem) => _pakMembers[stem];

    /// <summary>The bytes of a logical file, or null when no source carries it.</summary>
    public byte[]? TryRead(string name)
    {
        if (Locate(name) is not { } s) return null;
        return Read(s);
    }

    /// <summary>The bytes of a logical file; throws <see cref="FileNotFoundException"/> when no
    /// source carries it.</summary>
    public byte[] Read(string name) =>
        TryRead(name) ?? throw new FileNotFoundException(name);

    public byte[] Read(AssetSource s) => s switch
    {
        AssetSource.Memory m => m.Data,
        AssetSource.Loose l => File.ReadAllBytes(l.Path),
        AssetSource.Zfs z => Zfs.Read(z.Entry),
        // The member slice materialized into its own exact-size array, with no claim on the
        // shared payload.
        AssetSource.Pak p => PakPayload(p.Stem).AsSpan(p.Member.Offset, p.Member.Size).ToArray(),
        _ => throw new ArgumentOutOfRangeException(nameof(s)),
    };

    /// <summary>A stem's payload: the weak entry first, then materialize and repopulate.</summary>
    public byte[] PakPayload(string stem)
    {
        // The lock covers materialization too. Concurrent readers of one stem wait for a single
        // Paks.Payload call instead of each building their own copy.
        lock (_pakPayload)
        {
            if (_pakPayload.TryGetValue(stem, out var weak) && weak.TryGetTarget(out var bytes)) return bytes;
            // This runs on the first read and again whenever the previous array has been
            // collected.
            byte[] fresh = Paks.Payload(stem);
            _pakPayload[stem] = new WeakReference<byte[]>(fresh);
            return fresh;
        }
    }
}
