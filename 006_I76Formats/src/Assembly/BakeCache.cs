using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace I76.Formats.Assembly;

/// <summary>Disk cache for animation pose bakes: each entry is a list of tagged blobs stored
/// zlib-compressed under a caller-supplied key (see <see cref="Key"/>). Layout:
///
///   [magic][version:int][key:string][count:int]
///   per entry: [tag:long][meta:int][rawLen:int][packedLen:int]
///   followed by count packed blobs, then a terminal [magic] footer
///
/// Atomic tmp+rename writes; any failure to write degrades to the caller recomputing (never a
/// crash); any mismatch on read (magic/version/key/length/footer) deletes the stale file and
/// degrades to `null`. Directory LRU-trimmed to <see cref="Cap"/>.</summary>
public sealed class BakeCache
{
    public readonly record struct Blob(long Tag, int Meta, byte[] Data);

    public const long DefaultCap = 1L << 30; // 1 GiB
    /// <summary>
    /// Written with BinaryWriter, which is little-endian, so the four bytes on disk read "I6BK".
    /// </summary>
    private const uint Magic = 0x4B_42_36_49; // bytes "I6BK" on disk
    private const int FormatVersion = 1;

    public string Dir { get; }
    public long Cap { get; }

    public BakeCache(string dir, long cap = DefaultCap)
    {
        Dir = dir;
        Cap = cap;
    }

    private string PathOf(string kind, string key) => Path.Combine(Dir, kind, key + ".bake");

    /// <summary>Reads + key-validates a cached bake. The stored key must match the caller's, so a
    /// change in keying invalidates old files instead of serving stale data. A successful read
    /// touches the file's mtime for LRU trimming.</summary>
    public List<Blob> Read(string kind, string key)
    {
        string path = PathOf(kind, key);
        if (!File.Exists(path)) return null;
        try
        {
            byte[] bytes = File.ReadAllBytes(path);
            var result = Unpack(bytes, key);
            if (result == null)
            {
                TryDelete(path);
                return null;
            }
            // mtime is this cache's LRU number; a touch failure only makes the file look older.
            try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return result;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            TryDelete(path);
            return null;
        }
    }

    /// <summary>Writes the bake atomically (tmp file + rename); degrades to false on any
    /// failure, never throws. <paramref name="parallel"/> packs each blob's zlib on its own thread
    /// (each already writes only <c>packed[i]</c>, so the result is bit-identical either way).</summary>
    public bool Write(string kind, string key, IReadOnlyList<Blob> blobs, bool parallel = false)
    {
        string path = PathOf(kind, key);
        // A random suffix gives each writer its own tmp file, so concurrent writes to one key
        // never share one, and CreateNew fails rather than clobbering.
        string tmp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var packed = new byte[blobs.Count][];
            void pack(int i)
            {
                using var ms = new MemoryStream();
                using (var zs = new ZLibStream(ms, CompressionLevel.Fastest, leaveOpen: true))
                    zs.Write(blobs[i].Data);
                packed[i] = ms.ToArray();
            }
            if (parallel) Parallel.For(0, blobs.Count, pack);
            else for (int i = 0; i < blobs.Count; i++) pack(i);

            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write))
            using (var bw = new BinaryWriter(fs))
            {
                bw.Write(Magic);
                bw.Write(FormatVersion);
                bw.Write(key);
                bw.Write(blobs.Count);
                for (int i = 0; i < blobs.Count; i++)
                {
                    bw.Write(blobs[i].Tag);
                    bw.Write(blobs[i].Meta);
                    bw.Write(blobs[i].Data.Length);
                    bw.Write(packed[i].Length);
                }
                foreach (var pb in packed) bw.Write(pb);
                bw.Write(Magic); // footer doubles as the truncation guard on read
            }
            // The rename is the commit point; a crash before it leaves only a .tmp that Trim later
            // sweeps.
            File.Move(tmp, path, overwrite: true);
            Trim();
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            TryDelete(tmp);
            return false;
        }
    }

    /// <returns>null on any structural mismatch (bad magic/version/key/blob count/lengths or a
    /// missing footer — a truncated write) or a blob that fails to decompress.</returns>
    private static List<Blob> Unpack(byte[] bytes, string key)
    {
        using var br = new BinaryReader(new MemoryStream(bytes));
        // The smallest valid file holds magic, version, a one-byte empty key prefix, count and
        // footer; this rejects anything too short to contain them.
        if (bytes.Length < 4 + 4 + 4 + 4 || br.ReadUInt32() != Magic) return null;
        if (br.ReadInt32() != FormatVersion) return null;
        if (br.ReadString() != key) return null;
        int n = br.ReadInt32();
        // The 2^20 bound on the blob count keeps a corrupt count from allocating a huge header
        // array.
        if (n < 0 || n > 1 << 20) return null;
        var head = new (long Tag, int Meta, int Raw, int Packed)[n];
        long packedTotal = 0;
        for (int i = 0; i < n; i++)
        {
            head[i] = (br.ReadInt64(), br.ReadInt32(), br.ReadInt32(), br.ReadInt32());
            if (head[i].Raw < 0 || head[i].Packed < 0) return null;
            packedTotal += head[i].Packed;
        }
        long blobStart = br.BaseStream.Position;
        // The packed lengths plus the 4-byte footer must account for every remaining byte exactly,
        // so a truncated or padded file fails here.
        if (blobStart + packedTotal + 4 != bytes.Length) return null;
        if (BitConverter.ToUInt32(bytes, bytes.Length - 4) != Magic) return null; // footer

        // per-blob packed regions are pairwise disjoint (computed from the same validated
        // Packed fields), so parallel decompression can't cross-contaminate. Per-entry failures
        // stay fail-fast too: null for the WHOLE read.
        var offs = new long[n];
        // Offsets are computed serially before the parallel pass; off is an int, so packed regions
        // past 2 GiB would overflow.
        for (int i = 0, off = 0; i < n; offs[i] = blobStart + off, off += head[i].Packed, i++) { }
        var blobs = new Blob[n];
        bool bad = false;
        Parallel.For(0, n, i =>
        {
            try
            {
                var raw = new byte[head[i].Raw];
                using var zs = new ZLibStream(new MemoryStream(bytes, (int)offs[i], head[i].Packed), CompressionMode.Decompress);
                zs.ReadExactly(raw);
                // Several threads may set bad, but all only write true, so the final check still
                // sees it.
                if (zs.ReadByte() != -1) bad = true; // extra decompressed bytes past the declared length = corrupt
                blobs[i] = new Blob(head[i].Tag, head[i].Meta, raw);
            }
            catch (Exception e) when (e is InvalidDataException or EndOfStreamException or IOException) { bad = true; }
        });
        return bad ? null : new List<Blob>(blobs);
    }

    /// <summary>Keeps the directory under <see cref="Cap"/>: sweeps stale <c>.tmp</c> leftovers
    /// older than an hour (crashed writers), then evicts oldest-touched (mtime/LRU) bake files first.</summary>
    public void Trim()
    {
        try
        {
            if (!Directory.Exists(Dir)) return;
            var files = new DirectoryInfo(Dir).EnumerateFiles("*", SearchOption.AllDirectories).ToList();
            // The one-hour age keeps Trim from deleting a tmp file that a concurrent writer is
            // still filling.
            foreach (var f in files.Where(f => f.Name.EndsWith(".tmp") && f.LastWriteTimeUtc < DateTime.UtcNow.AddHours(-1)))
                TryDelete(f.FullName);
            var bakes = files.Where(f => f.Name.EndsWith(".bake")).OrderBy(f => f.LastWriteTimeUtc).ToList();
            long total = bakes.Sum(f => f.Length);
            foreach (var f in bakes)
            {
                // Only .bake files count toward Cap; eviction stops once the running total fits.
                if (total <= Cap) break;
                total -= f.Length;
                TryDelete(f.FullName);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Incremental SHA-256 cache-key hasher, finished as lowercase hex. Callers must feed
    /// every byte section in a stable order; span and string lengths are included so "AB"+"C"
    /// never collides with "A"+"BC".</summary>
    public sealed class Key : IDisposable
    {
        private readonly IncrementalHash _h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        public Key(string kind) { Add(kind); }

        /// <summary>
        /// The length prefix is what keeps "AB"+"C" apart from "A"+"BC".
        /// </summary>
        public Key Add(ReadOnlySpan<byte> b) { Add(b.Length); _h.AppendData(b); return this; }
        public Key Add<T>(ReadOnlySpan<T> v) where T : unmanaged => Add(MemoryMarshal.AsBytes(v));
        public Key Add<T>(List<T> v) where T : unmanaged => Add<T>(CollectionsMarshal.AsSpan(v));
        public Key Add(string s) => Add(Encoding.UTF8.GetBytes(s));
        /// <summary>
        /// The int goes in with no length prefix; its width is fixed, so none is needed.
        /// </summary>
        public Key Add(int v) { Span<byte> b = stackalloc byte[4]; BitConverter.TryWriteBytes(b, v); _h.AppendData(b); return this; }
        public Key Add(long v) { Span<byte> b = stackalloc byte[8]; BitConverter.TryWriteBytes(b, v); _h.AppendData(b); return this; }
        /// <summary>
        /// Hashing the bit pattern makes 0.0 and -0.0 different keys, and NaNs differ by payload.
        /// </summary>
        public Key Add(float v) => Add(BitConverter.SingleToInt32Bits(v)); // bit-exact, no -0.0/epsilon ambiguity
        public Key Add(bool v) => Add(v ? 1 : 0);
        public string Finish() => Convert.ToHexString(_h.GetHashAndReset()).ToLowerInvariant();
        public void Dispose() => _h.Dispose();
    }
}
