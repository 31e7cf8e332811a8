using System.IO;

namespace I76.Formats.Installers;

/// <summary>
/// The compressed payload: either in <c>setup-N.bin</c> slices beside the setup, or in the
/// setup program itself from <see cref="InnoSetup.DataOffset"/> on. Each record in the compiled
/// script (<see cref="InnoData"/>) addresses bytes inside a slice; the data there is stored or
/// compressed back to back, in file order.
/// </summary>
public sealed class InnoSlices : IDisposable
{
    private readonly InnoSetup _setup;
    private readonly string _dir;
    private FileStream? _file;
    private long _sliceSize;
    private uint _slice = uint.MaxValue;

    public InnoSlices(InnoSetup setup)
    {
        _setup = setup;
        _dir = Path.GetDirectoryName(Path.GetFullPath(setup.Path)) ?? ".";
    }

    public bool SingleFile => _setup.DataOffset != 0;

    /// <summary>
    /// The expected names of slice <paramref name="slice"/>, after the setup program and after
    /// the base file name: <c>-3.bin</c>, or <c>-2a.bin</c>.. <c>-2b.bin</c> when a disk holds
    /// more than one slice.
    /// </summary>
    public IEnumerable<string> SliceNames(uint slice)
    {
        // A SlicesPerDisk of 0 is treated as 1, which avoids dividing by zero below.
        uint per = Math.Max(_setup.Header.SlicesPerDisk, 1);
        // Slice numbers are zero-based. With 2 slices per disk, slice 3 gives "-2b.bin" (3 / 2 + 1
        // = 2, 'a' + 3 % 2 = 'b').
        string suffix = per == 1 ? $"-{slice + 1}.bin" : $"-{slice / per + 1}{(char)('a' + slice % per)}.bin";
        yield return Path.GetFileNameWithoutExtension(_setup.Path) + suffix;
        // Path separators in the base name become '_', so the name cannot point outside the setup
        // directory.
        string b = _setup.Header.BaseFilename.Replace('/', '_').Replace('\\', '_');
        if (b.Length > 0) yield return b + suffix;
    }

    public string? FindSlice(uint slice)
    {
        foreach (var name in SliceNames(slice))
        {
            string p = Path.Combine(_dir, name);
            if (File.Exists(p)) return p;
            // Also accept the name in another letter case.
            if (Directory.EnumerateFiles(_dir).FirstOrDefault(f => string.Equals(
                    Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase)) is { } m) return m;
        }
        return null;
    }

    public List<string> MissingSlices(IEnumerable<InnoData> data)
    {
        var missing = new List<string>();
        // A single-file installer keeps its data inside the setup program, so no slice files are
        // needed.
        if (SingleFile) return missing;
        var needed = new SortedSet<uint>();
        foreach (var d in data)
            for (uint s = d.FirstSlice; s <= d.LastSlice; s++) needed.Add(s);
        foreach (var s in needed)
            if (FindSlice(s) is null) missing.Add(SliceNames(s).First());
        return missing;
    }

    private void OpenSlice(uint slice)
    {
        // Reopening is skipped when the slice is already open, so consecutive records in one slice
        // keep one handle.
        if (slice == _slice && _file is not null) return;
        _file?.Dispose(); _file = null;
        if (SingleFile)
        {
            if (slice != 0)
                throw new InstallerException(InstallerError.Corrupt, "a single-file installer refers to a second slice");
            _file = new FileStream(_setup.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
            // Capped at int.MaxValue, so data past 2 GiB in the setup program is never read.
            _sliceSize = Math.Min(_file.Length, int.MaxValue);
        }
        else
        {
            string path = FindSlice(slice)
                ?? throw new InstallerException(InstallerError.MissingParts,
                    SliceNames(slice).First() + " is missing: put every setup-*.bin part next to " + Path.GetFileName(_setup.Path) + ".");
            _file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
            Span<byte> head = stackalloc byte[12];
            if (_file.Read(head) != 12 || (!head[..8].SequenceEqual("idska32\u001a"u8) && !head[..8].SequenceEqual("idska16\u001a"u8)))
                throw new InstallerException(InstallerError.Corrupt, Path.GetFileName(path) + " is not an Inno Setup data slice");
            // The slice header's size counts its own 12 bytes, so a value below 12 or above the
            // file length is rejected.
            _sliceSize = BitConverter.ToUInt32(head[8..]);
            if (_sliceSize > _file.Length || _sliceSize < 12)
                throw new InstallerException(InstallerError.Corrupt,
                    $"{Path.GetFileName(path)} is truncated (expected {_sliceSize} bytes)");
        }
        _slice = slice;
    }

    /// <summary>
    /// A stream over the data a record addresses: from <paramref name="offset"/> on, past
    /// <see cref="InnoSetup.DataOffset"/>. Reading continues into the following slices,
    /// which is why the slice number is kept.
    /// </summary>
    /// <param name="offset">The record's byte offset within its slice's data.</param>
    /// <param name="slice">The record's slice number; a single-file installer has only slice 0.</param>
    public Stream Open(uint slice, uint offset)
    {
        OpenSlice(slice);
        // DataOffset is 0 for slice files, so there the offset is taken from the file start,
        // header included.
        long o = offset + (long)_setup.DataOffset;
        if (o > _sliceSize)
            throw new InstallerException(InstallerError.Corrupt, "a data chunk lies beyond the end of its slice");
        _file!.Position = o;
        return new Reader(this);
    }

    public void Dispose() => _file?.Dispose();

    private sealed class Reader(InnoSlices owner) : ReadOnlyStream
    {
        public override int Read(Span<byte> buffer)
        {
            int total = 0;
            while (total < buffer.Length)
            {
                var f = owner._file!;
                long left = owner._sliceSize - f.Position;
                if (left <= 0)
                {
                    if (owner.SingleFile) break;
                    // A record that runs past its slice carries on at the start of the next
                    // slice's position after OpenSlice, which already skipped the 12-byte header.
                    owner.OpenSlice(owner._slice + 1);
                    continue;
                }
                int got = f.Read(buffer.Slice(total, (int)Math.Min(buffer.Length - total, left)));
                // A file shorter than its stated size ends the read early rather than looping.
                if (got <= 0) break;
                total += got;
            }
            return total;
        }
    }
}
