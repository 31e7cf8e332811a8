// Stand-in: part of the tiny-install writer, which writes a small install in the original game's
// formats (worked out from the project's readers) with its own plain content. Containers and
// simple media: the ZFS archive, .geo meshes, .act palettes, RIFF sounds, silent MP3 music.
using System.Numerics;

namespace TinyInstall;

static class Files
{
    /// <summary>A ZFS archive as ZfsArchive reads it: a 28-byte header ("ZFSF", version 1, 16, 100, count,
    /// xor key 0, first table offset), then chained 3604-byte tables of up to 100 36-byte entries (16-byte
    /// name, offset at 16, stored size at 24, flags at 32; flags 0 = stored), each followed by its files.</summary>
    public static byte[] Zfs(IReadOnlyList<(string Name, byte[] Data)> files)
    {
        int tables = Math.Max(1, (files.Count + 99) / 100);
        var tablePos = new int[tables];
        var filePos = new int[files.Count];
        int pos = 28;
        for (int t = 0; t < tables; t++)
        {
            tablePos[t] = pos;
            pos += 3604;
            for (int i = t * 100; i < Math.Min(files.Count, t * 100 + 100); i++) { filePos[i] = pos; pos += files[i].Data.Length; }
        }
        var b = new Buf().T("ZFSF").I(1).I(16).I(100).I(files.Count).U(0).I(tablePos[0]);
        for (int t = 0; t < tables; t++)
        {
            b.I(t + 1 < tables ? tablePos[t + 1] : 0);
            int first = t * 100, n = Math.Min(files.Count, first + 100) - first;
            for (int i = first; i < first + n; i++)
            {
                if (files[i].Name.Length > 15) throw new ArgumentException("ZFS names hold 15 characters: " + files[i].Name);
                b.S(files[i].Name, 16).I(filePos[i]).I(0).I(files[i].Data.Length).I(0).U(0);
            }
            b.Zero((100 - n) * 36);
            for (int i = first; i < first + n; i++) b.Raw(files[i].Data);
        }
        return b.Bytes;
    }

    /// <summary>A box-shaped .geo mesh as GeoMesh.Parse reads it: "GEO.", version, 16-byte name, vertex
    /// count, face count, reserved; vertices, normals; then each face (index, corner count, RGB, plane,
    /// reserved, three flag bytes, 13-byte texture name, 8 reserved bytes, corners of vertex index,
    /// normal index, U, V). Flat colour, no texture.</summary>
    public static byte[] Box(string name, Vector3 lo, Vector3 hi, (byte R, byte G, byte B) c, string texture = "")
    {
        var v = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) != 0 ? hi.X : lo.X, (i & 2) != 0 ? hi.Y : lo.Y, (i & 4) != 0 ? hi.Z : lo.Z)).ToArray();
        Vector3 mid = (lo + hi) / 2;
        // As the game's meshes store them: normals and planes point into the solid, and a face's corners turn so that
        // (c1 - c0) x (c2 - c0) does too (the readers negate both for the outward side).
        int[][] quads = [[2, 6, 4, 0], [5, 7, 3, 1], [4, 5, 1, 0], [3, 7, 6, 2], [1, 3, 2, 0], [6, 7, 5, 4]];
        Vector3[] faceNormal = [Vector3.UnitX, -Vector3.UnitX, Vector3.UnitY, -Vector3.UnitY, Vector3.UnitZ, -Vector3.UnitZ];
        var b = new Buf().T("GEO.").I(1).S(name, 16).I(8).I(quads.Length).I(0);
        foreach (var p in v) b.F(p.X, p.Y, p.Z);
        foreach (var p in v) { var n = Vector3.Normalize(mid - p); b.F(n.X, n.Y, n.Z); }
        for (int f = 0; f < quads.Length; f++)
        {
            Vector3 n = faceNormal[f];
            b.I(f).I(4).U8(c.R, c.G, c.B).F(n.X, n.Y, n.Z, Vector3.Dot(n, v[quads[f][0]])).I(0).U8(0, (byte)(texture.Length > 0 ? 1 : 0), 0).S(texture, 13).Zero(8);
            for (int k = 0; k < 4; k++) b.I(quads[f][k]).I(quads[f][k]).F(k is 1 or 2 ? 1 : 0, k >= 2 ? 1 : 0);
        }
        return b.Bytes;
    }

    /// <summary>A 768-byte .act palette: a 6x6x6 colour cube, then a grey ramp; index 1, the fonts' ink, is white.</summary>
    public static byte[] Palette()
    {
        var p = new byte[768];
        for (int i = 0; i < 256; i++)
        {
            (int r, int g, int b) = i == 1 ? (255, 255, 255) : i < 216 ? (i / 36 * 51, i / 6 % 6 * 51, i % 6 * 51) : ((i - 216) * 6, (i - 216) * 6, (i - 216) * 6);
            (p[i * 3], p[i * 3 + 1], p[i * 3 + 2]) = ((byte)r, (byte)g, (byte)b);
        }
        return p;
    }

    /// <summary>A short silent RIFF WAVE: 8-bit mono PCM at 11025 Hz.</summary>
    public static byte[] Wav(int samples = 1102)
    {
        var b = new Buf().T("RIFF").I(36 + samples).T("WAVE").T("fmt ").I(16).H(1).H(1).I(11025).I(11025).H(1).H(8).T("data").I(samples);
        return b.Raw(Enumerable.Repeat((byte)0x80, samples).ToArray()).Bytes;
    }

    /// <summary>About a second of silent MP3 (CdMusic's music/N.mp3): 28 MPEG-1 Layer III frames, mono, 32 kHz, 32 kbit/s
    /// (144 bytes each: the 4-byte header, then zero side information and no audio data, which decodes as silence).</summary>
    public static byte[] Mp3() => Enumerable.Range(0, 28).SelectMany(_ => new byte[] { 0xFF, 0xFB, 0x18, 0xC0 }.Concat(new byte[140])).ToArray();
}
