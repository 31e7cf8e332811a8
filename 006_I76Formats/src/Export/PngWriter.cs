/*
 * Encodes an 8-bit RGB or RGBA buffer, row-major from the top, into a complete PNG byte array. The
 * output is the signature, an IHDR, a single zlib IDAT and an IEND. Chunk writes each one with a
 * big-endian length, its tag and data, and a CRC built from the lookup table.
 */
using System.IO.Compression;
using System.Text;

namespace I76.Formats.Export;

public static class PngWriter {
    public static byte[] Encode(int width, int height, byte[] pixels, bool alpha) {
        int channels = alpha ? 4 : 3;
        // A 2×2 RGBA image needs exactly 16 bytes.
        if (pixels.Length != width * height * channels) throw new ArgumentException("pixel count does not match the size");
        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var ihdr = new byte[13];
        BE(ihdr, 0, (uint)width); BE(ihdr, 4, (uint)height);
        // Bit depth 8; the colour type follows alpha.
        ihdr[8] = 8; ihdr[9] = (byte)(alpha ? 6 : 2);
        Chunk(png, "IHDR", ihdr);

        using var raw = new MemoryStream();
        // Each row is prefixed with filter byte 0 (no filter). Disposing the zlib stream before
        // raw.ToArray flushes the compressed tail.
        using (var deflate = new ZLibStream(raw, CompressionLevel.SmallestSize, leaveOpen: true))
            for (int y = 0; y < height; y++) { deflate.WriteByte(0); deflate.Write(pixels, y * width * channels, width * channels); }
        Chunk(png, "IDAT", raw.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream s, string tag, byte[] data) {
        var len = new byte[4]; BE(len, 0, (uint)data.Length); s.Write(len);
        var tagB = System.Text.Encoding.ASCII.GetBytes(tag); s.Write(tagB); s.Write(data);
        // The CRC covers the tag and data but not the length, starting from all ones and inverted
        // at the end.
        uint crc = ~Crc(Crc(~0u, tagB), data);
        var c = new byte[4]; BE(c, 0, crc); s.Write(c);
    }

    private static void BE(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

    private static uint Crc(uint crc, byte[] data) { foreach (var b in data) crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8); return crc; }

    /// <summary>
    /// A 256-entry table built once, when the class first loads, and then used by Crc one byte at a
    /// time.
    /// </summary>
    private static readonly uint[] Table = Enumerable.Range(0, 256).Select(n => {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();
}
