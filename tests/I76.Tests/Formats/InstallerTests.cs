
using System.Security.Cryptography;
using System.Text;
using I76.Formats.Installers;
using Xunit;

namespace I76.Tests.Formats;

public class InstallerTests
{
    static readonly byte[] Payload = "I76.ZFS from a tiny setup: hello hello hello!\n"u8.ToArray();

    /// <summary><see cref="Payload"/> as a raw LZMA1 stream (lc 3, lp 0, pb 2, 4 KiB dictionary).</summary>
    static readonly byte[] PayloadLzma = [0, 36, 141, 194, 195, 0, 210, 237, 86, 27, 131, 38, 134, 37, 225, 120, 163, 65, 220,
        126, 105, 86, 89, 191, 133, 116, 118, 53, 141, 199, 7, 168, 207, 57, 218, 156, 190, 198, 132, 46, 142, 167, 255, 254, 232, 80, 0];

    static uint Crc(ReadOnlySpan<byte> b) => Crc32.Compute(b);

    /// <summary>A setup-header block stored uncompressed: CRC of the next five bytes, stored size,
    /// flag 0, then pieces of up to 4096 bytes, each after its CRC.</summary>
    static byte[] Block(byte[] body, bool corruptPiece = false)
    {
        var pieces = new Bytes();
        for (int i = 0; i < body.Length; i += 4096)
        {
            var p = body[i..Math.Min(body.Length, i + 4096)];
            pieces.U32(Crc(p) ^ (corruptPiece ? 1u : 0)).U8(p);
        }
        var head = new Bytes().I32(pieces.Length).U8(0).ToArray();
        return [.. BitConverter.GetBytes(Crc(head)), .. head, .. pieces.ToArray()];
    }

    static Bytes Strs(Bytes b, params string[] s) { foreach (var x in s) b.I32(x.Length).Raw(x); return b; }

    /// <summary>A single-file Inno Setup 5.5.0 installer (ANSI) holding one file, {app}\I76.ZFS,
    /// in one LZMA-compressed chunk; with <paramref name="copy"/>, a second path installed from the same data.</summary>
    static byte[] Setup(bool corruptPiece = false, bool badSum = false, string? copy = null)
    {
        var h = new Bytes();
        Strs(h, "Interstate '76", "Interstate '76 1.0", "{pf}\\I76", "", "", "", "", "", "", "", "", "", "");
        for (int i = 0; i < 11 + 3; i++) Strs(h, "");                  // 7 + 4 strings, and the three of 5.3.8+
        h.I32(0).I32(0).I32(0).I32(0);                                   // four binary strings
        h.Zero(32);                                                     // the ANSI lead-byte set
        foreach (int n in new[] { 0, 0, 0, 0, 0, 0, 0, copy == null ? 1 : 2, 1, 0, 0, 0, 0, 0, 0, 0 }) h.I32(n);   // one or two files, one data entry
        h.Zero(20).Zero(8).Zero(4).Zero(20).Zero(8);                     // versions, colours, skipped regions
        h.Zero(8).U32(1).U8(0, 0, 0).U8(0, 0).U8(3);                     // ..., slices per disk, compression: LZMA1
        h.U8(0).U8(0).U8(0, 0).Zero(8).Zero(6);                          // two flag sets, two bytes, u64, 47 option flags
        foreach (string to in copy == null ? ["I76.ZFS"] : new[] { "I76.ZFS", copy })
        {
            Strs(h, "", "{app}\\" + to, "", "");                       // the file: source, destination, two strings
            Strs(h, "", "", "", "", "", "");                             // its condition
            h.Zero(20).U32(0).U32(0x20).Zero(8).I16(0).Zero(4).U8(0);    // location 0, attributes, 32 flags
        }
        h.I32(0).I32(0);                                                  // the two trailing tables

        var data = new Bytes().U32(0).U32(0).U32(0).Zero(8).Zero(0).U32((uint)Payload.Length).U32(0)
            .U32((uint)(5 + PayloadLzma.Length)).U32(0).U8(SHA1.HashData(badSum ? [.. Payload, 0] : Payload)).Zero(8).Zero(8).U8(0x80, 0);

        byte[] id = new byte[64];
        Encoding.ASCII.GetBytes("Inno Setup Setup Data (5.5.0)").CopyTo(id, 0);
        byte[] headers = [.. id, .. Block(h.ToArray(), corruptPiece), .. Block(data.ToArray())];
        byte[] chunk = [.. "zlb\x1a"u8, 0x5D, 0, 16, 0, 0, .. PayloadLzma];

        const int table = 0x40;
        int headerAt = table + 12 + 7 * 4 + 4, dataAt = headerAt + headers.Length;
        byte[] magic = [.. "rDlPtS"u8, 0xCD, 0xE6, 0xD7, 0x7B, 11, 42];
        var fields = new Bytes().I32(1).I32(0).I32(0).I32(0).I32(0).I32(headerAt).I32(dataAt).ToArray();
        var exe = new Bytes().Raw("MZ").Zero(0x2E).Raw("Inno").U32(table).U32(~(uint)table).Zero(4)
            .U8(magic).U8(fields).U32(Crc([.. magic, .. fields])).U8(headers).U8(chunk);
        return exe.ToArray();
    }

    [Fact] // F15
    public void GogInstallerUnpacksItsLzmaChunk()
    {
        string dir = Directory.CreateTempSubdirectory("i26setup").FullName;
        try
        {
            string path = Path.Combine(dir, "setup_interstate_76.exe");
            File.WriteAllBytes(path, Setup());
            var gog = GogInstaller.Open(path);
            Assert.Equal(GogGame.I76, gog.Game);
            Assert.Equal(InnoCompression.Lzma1, gog.Setup.Header.Compression);
            Assert.Equal("I76.ZFS", Assert.Single(gog.Entries).RelativePath);
            Assert.Equal(Payload, gog.ReadFile("I76.ZFS"));
            Assert.Equal(GogGame.I76, GameDiscovery.InstallerKindByName(path));
            var done = gog.ExtractTo(Path.Combine(dir, "i76"));
            Assert.Equal((1, Payload.Length), (done.Files, done.Bytes));
            Assert.Equal(Payload, File.ReadAllBytes(Path.Combine(dir, "i76", "I76.ZFS")));
            Assert.True(File.Exists(Path.Combine(dir, "i76", GogInstaller.MarkerName)));
            // Two paths installed from one stored file are both written (the copy onto its own part file threw).
            File.WriteAllBytes(path, Setup(copy: "backup\\I76.ZFS"));
            Assert.Equal(2, GogInstaller.Open(path).ExtractTo(Path.Combine(dir, "two")).Files);
            Assert.Equal(Payload, File.ReadAllBytes(Path.Combine(dir, "two", "backup", "I76.ZFS")));
            Assert.Equal(Payload, File.ReadAllBytes(Path.Combine(dir, "two", "I76.ZFS")));

            File.WriteAllBytes(path, Setup(badSum: true));
            Assert.Equal(InstallerError.ChecksumMismatch, Assert.Throws<InstallerException>(() => GogInstaller.Open(path).ReadFile("I76.ZFS")).Kind);
            File.WriteAllBytes(path, Setup(corruptPiece: true));
            Assert.Equal(InstallerError.Corrupt, Assert.Throws<InstallerException>(() => InnoSetup.Open(path)).Kind);
            File.WriteAllBytes(path, new byte[0x100]);
            Assert.Equal(InstallerError.NotInno, Assert.Throws<InstallerException>(() => InnoSetup.Open(path)).Kind);
        }
        finally { Directory.Delete(dir, true); }
    }
}
