using System.Text;

namespace I76.Formats.Vfs;

/// <summary>One entry of the monolithic PAK package's index.</summary>
public sealed record PakMember(string Name, int Offset, int Size);

/// <summary>
/// TEXTURES.PAK / SNDEFFECT.PAK's index, which is what <c>_Check_Package_Files</c> and
/// <c>ReadPackageIndex</c> (io.c:283-285) read per member: Name, Offset, Size.
/// </summary>
public static class PakIndex
{
    /// <summary>
    /// The <c>.pix</c> text format (io.c):
    /// <code>
    /// 423          &lt;- declared member count (io.c:5335)
    /// GM2.PIX01    0      337    &lt;- name, byte offset into the .pak, size in bytes (io.c:5340)
    /// </code>
    /// Columns are space-separated, names are DOS 8.3 and UPPERCASE, and the table fully covers the
    /// payload. TEXTURES.PAK's own comment calls it "the Nitro-style .pix index" - Nitro's packages are
    /// this format, not the classic count/(name,offset) header.
    /// </summary>
    public static List<PakMember> ParsePix(byte[] text)
    {
        // Latin-1 maps each byte to one char, so any non-ASCII names survive; blank lines,
        // including a trailing newline, are dropped before counting.
        var lines = Encoding.Latin1.GetString(text).Replace("\r\n", "\n").Split('\n')
            .Where(l => l.Trim().Length > 0).ToList();
        // The first non-blank line must be the count; a missing or non-numeric one throws from
        // int.Parse or the index.
        int count = int.Parse(lines[0].Trim());
        var result = new List<PakMember>();
        foreach (var line in lines.Skip(1))
        {
            // A null separator array splits on any whitespace, so tabs or repeated spaces between
            // columns are accepted.
            var f = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            // Any line without exactly three fields fails the whole parse rather than being
            // skipped.
            if (f.Length != 3) throw new InvalidDataException($"malformed .pix line: {line}");
            result.Add(new PakMember(f[0], int.Parse(f[1]), int.Parse(f[2])));
        }
        // The declared count must equal the number of lines parsed; both extra and missing lines
        // throw.
        if (count != result.Count)
            throw new InvalidDataException($".pix declares {count} members, found {result.Count}");
        return result;
    }
}

/// <summary>
/// The shipping installer's package set read the way the engine reads it: a folder whose <c>.pix</c>
/// names the payload. Three contracts, one per package, all held (verified against the three installs):
/// <list type="bullet">
/// <item>TEXTURES.PAK / SNDEFFECT.PAK are monolithic <c>.pak</c> + <c>.pix</c> pairs - "if the PAK file is
/// larger than 64K, it has been split", and these are 51.0 / 8.7 MB apiece (io.c:6178-6299).</item>
/// <item>MOVIES.PK is two full-quality files (the Legends install pinned Nitro's <c>.pvd/.pax</c>): the
/// engine opens <c>movies/MOVIES.PK</c> and, by NCIS's MovieLocation(), <c>movies/MOVIES.PV</c>, coupled
/// back to its <c>.PK</c> partner.</item>
/// </list>
/// Packages overlay the ZFS (Check_pakfile_tag, io.c:270-271): TEXTURES.PAK's own note says its art
/// "doesn't need to be in the ZFS archive".
/// </summary>
public sealed class PakSet
{
    public ZfsArchive Archive { get; }

    public PakSet(ZfsArchive ar)
    {
        Archive = ar;
        // The .pix suffix is matched case-sensitively, so an entry named ".PIX" is not listed;
        // stems are sorted ordinally for a stable order.
        Stems = ar.Entries
            .Where(e => e.Name.EndsWith(".pix", StringComparison.Ordinal))
            .Select(e => e.Name[..^".pix".Length])
            .OrderBy(s => s, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Every <see cref="ZfsEntry"/> holding a <c>.pix</c>, taken when the set is made (names are bare stems).</summary>
    public IReadOnlyList<string> Stems { get; }

    /// <summary>Read a member table by <see cref="Stems"/> name.</summary>
    public List<PakMember> Members(string stem) => PakIndex.ParsePix(Archive.Read(Archive.Find(stem + ".pix")!)!);

    /// <summary>Read a whole <c>.pak</c> payload by <see cref="Stems"/> name.</summary>
    public byte[] Payload(string stem) => Archive.Read(Archive.Find(stem + ".pak")!)!;

    /// <summary>The <c>.pak</c> entry itself, for its <c>DataOffset</c> and size.</summary>
    public ZfsEntry PakEntry(string stem) => Archive.Find(stem + ".pak")!;
}
