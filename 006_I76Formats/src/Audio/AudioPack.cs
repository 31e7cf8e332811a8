using System.IO.Compression;

namespace I76.Formats.Audio;

/// <summary>A HiFi audio pack: replacement <c>.ogg</c> sounds under <c>sounds/</c> and cutscene
/// narrations under <c>movies/</c>, each either in an engine subfolder (<c>i76/</c>, <c>nitro/</c>) or
/// shared. The pack is a zip, read one entry at a time, or a folder of loose files; both read through
/// the same lookup, keyed by the lower-case file name without extension.</summary>
public sealed class AudioPack : IDisposable
{
    /// <summary>The pack engine version this reader expects.</summary>
    public const string EngineVersion = "1.1";

    /// <summary>Root of sound entries: <c>sounds/{i76|nitro}/</c> or shared <c>sounds/</c>.</summary>
    public const string Sounds = "sounds/";

    /// <summary>Root of narration entries: <c>movies/{i76|nitro}/</c> or shared <c>movies/</c>.</summary>
    public const string Movies = "movies/";

    /// <summary>Seconds a replacement's length may differ from the original's.</summary>
    public const double LengthTolerance = 0.001;

    /// <summary>The rate narration sample counts are converted to.</summary>
    public const int MovieRate = 48000;

    private readonly ZipArchive? _zip;

    /// <summary>The zip or directory this pack was read from.</summary>
    public string Origin { get; }

    /// <summary>Its <c>pack.json</c>, or null when it has none.</summary>
    public AudioPackInfo Info { get; private set; } = default!;

    /// <summary>How many <c>.ogg</c> entries the pack holds.</summary>
    public int Count => _files.Count;
    /// <summary>
    /// Keys are stored lower-case with their root prefix, so movie entries are counted by prefix
    /// alone.
    /// </summary>
    public int MovieCount => _files.Keys.Count(k => k.StartsWith(Movies, StringComparison.Ordinal));

    public static AudioPack FromFolder(string dir)
    {
        string infoPath = Path.Combine(dir, "pack.json");
        // A pack.json that does not parse leaves Info null, the same as a missing one.
        var pack = new AudioPack(dir, null) { Info = File.Exists(infoPath)
            ? AudioPackInfo.Parse(File.ReadAllBytes(infoPath))! : null! };
        foreach (var prefix in new[] { Sounds, Movies })
        {
            var name = prefix.TrimEnd('/');
            // the subfolder is matched case-insensitively when the exact-case one is missing
            var root = Path.Combine(dir, name);
            // The exact-case path is tried first; on a case-sensitive file system the scan finds,
            // for example, "Sounds" when "sounds" is absent.
            if (!Directory.Exists(root))
                root = Directory.EnumerateDirectories(dir).FirstOrDefault(
                    d => Path.GetFileName(d).Equals(name, StringComparison.OrdinalIgnoreCase)) ?? root;
            if (!Directory.Exists(root)) continue;
            // Files are read lazily; only the path is captured, so a file deleted later fails at
            // read time.
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                pack.Add(prefix + Path.GetRelativePath(root, file), () => File.ReadAllBytes(file));
        }
        return pack;
    }

    public static AudioPack FromZip(string path)
    {
        // The archive keeps the stream open for the pack's lifetime; Dispose closes both.
        var zip = new ZipArchive(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read), ZipArchiveMode.Read);
        try
        {
            var pack = new AudioPack(path, zip);
            foreach (var e in zip.Entries)
            {
                // Backslashes and leading slashes are normalised so zips made on Windows match the
                // same keys as folders.
                var rel = e.FullName.Replace('\\', '/').TrimStart('/');
                // The manifest is read eagerly and kept out of the entry table.
                if (rel.Equals("pack.json", StringComparison.OrdinalIgnoreCase))
                    pack.Info = AudioPackInfo.Parse(pack.Slurp(e))!;
                else
                {
                    // The entry is copied to a local so each closure reads its own entry.
                    var entry = e;
                    pack.Add(rel, () => pack.Slurp(entry));
                }
            }
            return pack;
        }
        catch { zip.Dispose(); throw; }
    }

    private readonly Dictionary<string, Func<byte[]>> _files = new();
    private readonly object _lock = new();

    private AudioPack(string origin, ZipArchive? zip) { Origin = origin; _zip = zip; }

    /// <param name="rel">engine-relative: <c>sounds/i76/boss.ogg</c>, <c>movies/nitro/intro1.ogg</c></param>
    private void Add(string rel, Func<byte[]> read)
    {
        // Lower-casing here is what lets Find look keys up with exact ordinal comparison.
        rel = rel.Replace('\\', '/').ToLowerInvariant();
        // a bare <c>sounds/</c> or <c>movies/</c> names nothing
        if (((rel.StartsWith(Sounds, StringComparison.Ordinal) && rel.Length > Sounds.Length) ||
             (rel.StartsWith(Movies, StringComparison.Ordinal) && rel.Length > Movies.Length))
            && rel.EndsWith(".ogg", StringComparison.Ordinal)) _files[rel] = read;
    }

    /// <summary>Inflates one zip entry; entries share one archive stream, so reads are serialised by a
    /// lock.</summary>
    private byte[] Slurp(ZipArchiveEntry e) { lock (_lock) { using var s = e.Open(); using var m = new MemoryStream((int)Math.Min(e.Length, int.MaxValue)); s.CopyTo(m); return m.ToArray(); } }

    /// <summary>The match name for a filename: names may carry a path and arrive upper-case; the pack's
    /// keys are lower-case file names without extension.</summary>
    public static string Key(string name)
    {
        // Everything up to the last slash is dropped, then the extension; "A\\B\\BOSS.WAV" gives
        // "boss".
        var s = name.Replace('\\', '/'); s = s[(s.LastIndexOf('/') + 1)..];
        int dot = s.LastIndexOf('.');
        // A leading dot is kept, so ".ogg" keys as ".ogg", not empty.
        return (dot > 0 ? s[..dot] : s).ToLowerInvariant();
    }

    /// <summary>The name a sound record number is stored under: <c>db{record}</c>.</summary>
    public static string ShellName(int record) => $"db{record}";

    /// <summary>The entry for a name under <paramref name="root"/>: the engine's own subfolder first,
    /// else the shared one; null when neither has it. Shared with <see cref="Entry"/> and
    /// <see cref="MovieEntry"/>.</summary>
    private string? Find(string root, string name, bool nitro)
    {
        var key = Key(name);
        // An empty key would match a file named ".ogg", so it is refused.
        if (key.Length == 0) return null;
        var engine = root + (nitro ? "nitro/" : "i76/") + key + ".ogg";
        if (_files.ContainsKey(engine)) return engine;
        return _files.ContainsKey(root + key + ".ogg") ? root + key + ".ogg" : null;
    }

    /// <summary>The entry a sound will play as; else null, and the game's own sound stays.</summary>
    public string? Entry(string name, bool nitro) => Find(Sounds, name, nitro);

    /// <summary>The entry a narration will play as – the same decision as <see cref="Entry"/>.</summary>
    public string? MovieEntry(string name, bool nitro) => Find(Movies, name, nitro);

    /// <summary>The bytes an entry decodes from; null for an entry this pack does not have.</summary>
    public byte[]? ReadEntry(string? entry) => entry != null && _files.TryGetValue(entry, out var f) ? f() : null;

    /// <summary>The bytes of the sound a name plays as.</summary>
    public byte[]? Read(string name, bool nitro) => ReadEntry(Entry(name, nitro));
    public byte[]? ReadMovie(string name, bool nitro) => ReadEntry(MovieEntry(name, nitro));

    /// <summary>A replacement must sound for as long as the original or cutscene and sound drift.</summary>
    public static bool LengthDiffers(double originalSeconds, double replacementSeconds) =>
        Math.Abs(originalSeconds - replacementSeconds) > LengthTolerance;

    /// <summary>Samples at <see cref="MovieRate"/> standing for the ones read, <c>0</c> on a stream
    /// that names no rate.</summary>
    public static long MovieSamples(long originalSamples, int originalRate) =>
        originalRate > 0
            ? (long)Math.Round(originalSamples * (double)MovieRate / originalRate, MidpointRounding.AwayFromZero)
            : 0L;

    /// <summary>Orders two version strings: numerically when both parse as versions, else ordinally.</summary>
    public static int Compare(string a, string b)
    {
        // Version needs two or more parts, so "1" falls back to ordinal order and "10" sorts below
        // "9".
        if (Version.TryParse(a, out var va) && Version.TryParse(b, out var vb)) return va.CompareTo(vb);
        return string.CompareOrdinal(a, b);
    }

    public void Dispose() => _zip?.Dispose();
}
