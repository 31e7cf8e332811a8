using System.Buffers.Binary;
using System.IO.Compression;

namespace I76.Formats.Installers;

/// <summary>
/// Reads files out of Inno Setup's data: files are stored in <b>chunks</b>, and one chunk carries the
/// compressed data of several files. The file list and the data blocks are <i>two different things</i>:
/// each data entry's chunk (<c>FirstSlice</c>, <c>ChunkOffset</c>) and <c>FileOffset</c> tell where its
/// bytes are. A chunk is decompressed <b>once however many of its files you want</b>, and each file is
/// streamed through it in turn.
///
/// <para>
/// This does no writing itself: each file is handed to a callback as a stream of its
/// decompressed bytes, and its checksum is checked once the callback is done.
/// </para>
/// </summary>
public static class InnoExtractor
{
    /// <summary>The chunk marker that starts every compressed chunk in a data slice.</summary>
    private static readonly byte[] ChunkMagic = "zlb\x1A"u8.ToArray();

    /// <summary>Bytes of decompressed output a set of files comes to: per chunk, up to the end of the last wanted file in it.</summary>
    public static long WorkBytes(IEnumerable<InnoData> wanted)
    {
        var chunks = new Dictionary<(uint First, uint Offset), long>();
        foreach (var d in wanted)
            chunks[(d.FirstSlice, d.ChunkOffset)] = Math.Max(chunks.GetValueOrDefault((d.FirstSlice, d.ChunkOffset)), (long)(d.FileOffset + d.FileSize));
        return chunks.Values.Sum();
    }

    /// <exception cref="InstallerException"/>
    /// <exception cref="OperationCanceledException"/>
    public static void Run(
        InnoSetup setup,
        IEnumerable<InnoData> wanted,
        Action<InnoData, Stream> consume,
        Action<InnoData>? verified = null,
        Action<InnoProgress>? progress = null,
        CancellationToken cancel = default,
        Func<InnoData, string>? describe = null)
    {
        static (uint, uint) Key(InnoData d) => (d.FirstSlice, d.ChunkOffset);

        // Each file once, in the order the data has them: chunk by chunk, and by offset within a chunk.
        var list = wanted.DistinctBy(d => d.Index).OrderBy(d => d.FirstSlice).ThenBy(d => d.ChunkOffset).ThenBy(d => d.FileOffset).ToList();
        // These checks run before any slice is opened, so a refused installer reports the reason
        // without reading data.
        if (list.FirstOrDefault(d => d.Encrypted) is not null)
            throw new InstallerException(InstallerError.Encrypted, "this installer is password-protected (encrypted); I26 can't read it.");
        if (list.FirstOrDefault(d => d.Compression is InnoCompression.BZip2 or InnoCompression.Unknown) is { } bad)
            throw new InstallerException(InstallerError.UnsupportedCompression, $"this installer uses {bad.Compression} compression, which I26 doesn't decode.");

        using var slices = new InnoSlices(setup);
        // Missing slices are found for the whole list up front, so extraction never stops halfway
        // because a later part is absent.
        var missing = slices.MissingSlices(list);
        if (missing.Count > 0)
            throw new InstallerException(InstallerError.MissingParts,
                $"the installer's data parts are missing: {string.Join(", ", missing)}. Put them next to {Path.GetFileName(setup.Path)}.");

        // How far each chunk decompresses: to the end of the last file it holds.
        var chunkEnd = setup.Data.GroupBy(Key).ToDictionary(g => g.Key, g => (long)g.Max(d => d.FileOffset + d.FileSize));

        // The total counts skipped bytes as well as file bytes, so done reaches total once the
        // last wanted file in each chunk is finished.
        long total = WorkBytes(list), done = 0;
        var files = 0;
        var buf = new byte[64 * 1024];
        foreach (var group in list.GroupBy(Key))
        {
            Stream? chunk = null;
            var pos = 0L;                       // decompressed bytes of this chunk already consumed
            try
            {
                foreach (var d in group)
                {
                    cancel.ThrowIfCancellationRequested();

                    // A chunk decompresses only forwards: open it again when an earlier file needs it again.
                    if (chunk is null || (long)d.FileOffset < pos)
                    {
                        chunk?.Dispose();
                        // The limit is the chunk's end over all data entries in the setup, not
                        // just the wanted ones, so a chunk opened for a few files still has room
                        // for every file it holds.
                        chunk = OpenChunk(slices, d, chunkEnd[Key(d)]);
                        pos = 0;
                    }
                    while (pos < (long)d.FileOffset)
                    {
                        cancel.ThrowIfCancellationRequested();
                        // The read never passes FileOffset, so the bytes between files are skipped
                        // without touching the next file's data. Example: pos 0, FileOffset 100000
                        // gives reads of 65536 and then 34464.
                        var n = chunk.Read(buf, 0, (int)Math.Min(buf.Length, (long)d.FileOffset - pos));
                        // A zero read before FileOffset means the chunk decompressed to fewer
                        // bytes than the entries claim.
                        if (n <= 0) throw new InstallerException(InstallerError.Corrupt, "a data chunk ends before the files it should hold");
                        pos += n;
                        done += n;
                        progress?.Invoke(new InnoProgress(files, list.Count, done, total, describe?.Invoke(d)));
                    }

                    // The file's own bytes: counted, hashed, and reversed if its call was converted.
                    var hash = new FileHasher(d.Checksum.Kind);
                    var reader = new FileReader(chunk, (long)d.FileSize, d.Filter, hash, n =>
                    {
                        cancel.ThrowIfCancellationRequested();
                        done += n;
                        progress?.Invoke(new InnoProgress(files, list.Count, done, total, describe?.Invoke(d)));
                    });
                    consume(d, reader);
                    // Drain runs before the offset moves on: the next file in the same chunk
                    // relies on the stream sitting exactly FileSize bytes past this one's start,
                    // even when consume reads nothing.
                    reader.Drain();        // a caller that stops early still leaves the chunk at the right place
                    pos += (long)d.FileSize;

                    var digest = hash.Finish();
                    // Kind None skips the comparison, but the bytes were still read and counted,
                    // so progress and position stay the same either way.
                    if (d.Checksum.Kind != ChecksumKind.None && !digest.Digest.AsSpan().SequenceEqual(d.Checksum.Digest))
                        throw new InstallerException(InstallerError.ChecksumMismatch,
                            (describe?.Invoke(d) ?? $"file #{d.Index}") + " doesn't match its checksum: the installer is damaged (download it again).");
                    files++;
                    verified?.Invoke(d);
                    progress?.Invoke(new InnoProgress(files, list.Count, done, total, describe?.Invoke(d)));
                }
            }
            catch (Exception e) when (e is InvalidDataException or EndOfStreamException)
            {
                throw new InstallerException(InstallerError.Corrupt, "the installer's data is damaged (" + e.Message + ").", e);
            }
            finally
            {
                // A chunk reopened inside the loop disposes the earlier one; this releases the
                // last one even when an exception is thrown.
                chunk?.Dispose();
            }
        }
    }

    private static Stream OpenChunk(InnoSlices slices, InnoData d, long maxOut)
    {
        var s = slices.Open(d.FirstSlice, d.ChunkOffset);
        Span<byte> marker = stackalloc byte[4];
        // Fewer than four bytes at the chunk offset counts as a missing marker, not as end of
        // data.
        if (s.ReadAtLeast(marker, 4, throwOnEndOfStream: false) != 4 || !marker.SequenceEqual(ChunkMagic))
            throw new InstallerException(InstallerError.Corrupt, "a data chunk has no chunk marker; the installer is damaged");
        // The body is limited to ChunkSize, so a decoder cannot read into the next chunk in the
        // slice.
        var body = new LimitedStream(s, (long)d.ChunkSize);
        return d.Compression switch
        {
            InnoCompression.Stored => body,
            InnoCompression.Zlib => new ZLibStream(body, CompressionMode.Decompress),
            InnoCompression.Lzma1 => new LzmaStream(body, maxOut),
            InnoCompression.Lzma2 => new Lzma2Stream(body, maxOut),
            _ => throw new InstallerException(InstallerError.UnsupportedCompression, $"{d.Compression} compression is not supported"),
        };
    }

    /// <summary>One file's bytes out of a chunk: counted, hashed on the way through, and undone if the call machine converted it.</summary>
    private sealed class FileReader : ReadOnlyStream
    {
        private readonly Stream _src;
        private readonly FileHasher _hash;
        private readonly Action<int> _advance;
        private long _left;

        public FileReader(Stream chunk, long size, InnoFilter filter, FileHasher hash, Action<int> advance)
        {
            _left = size;
            Stream s = new LimitedStream(chunk, size);
            _src = filter == InnoFilter.None ? s : new InnoExeFilter(s, filter);
            _hash = hash;
            _advance = advance;
        }

        public override int Read(Span<byte> buffer)
        {
            // Once the file's size has been read, further reads return 0 without touching the
            // chunk.
            if (_left == 0) return 0;
            // The request is capped at the bytes left, so the hash and progress never take in the
            // next file's data.
            int n = _src.Read(buffer[..(int)Math.Min(buffer.Length, _left)]);
            // A short stream inside the file's size is treated as damage, not as end of file.
            if (n <= 0) throw new InstallerException(InstallerError.Corrupt, "a file's data ends early; the installer is damaged");
            _left -= n;
            _hash.Update(buffer[..n]);
            _advance(n);
            return n;
        }

        /// <summary>Read what the caller left of this file, so the chunk is positioned for the next one.</summary>
        public void Drain()
        {
            var tmp = new byte[64 * 1024];
            while (_left > 0) Read(tmp);
        }
    }
}
