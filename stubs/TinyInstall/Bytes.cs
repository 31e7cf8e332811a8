// Stand-in: part of the tiny-install writer, which writes a small install in the original game's
// formats (worked out from the project's readers) with its own plain content. Byte helpers.
using System.Buffers.Binary;
using System.Text;

namespace TinyInstall;

/// <summary>A little-endian byte builder.</summary>
sealed class Buf
{
    readonly MemoryStream _m = new();
    public int Length => (int)_m.Length;
    public byte[] Bytes => _m.ToArray();

    public Buf I(int v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(s, v); _m.Write(s); return this; }
    public Buf U(uint v) => I((int)v);
    public Buf H(int v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteInt16LittleEndian(s, (short)v); _m.Write(s); return this; }
    public Buf F(params float[] v) { foreach (float f in v) I(BitConverter.SingleToInt32Bits(f)); return this; }
    public Buf U8(params byte[] v) { _m.Write(v); return this; }
    public Buf Raw(byte[] b) { _m.Write(b); return this; }
    public Buf Zero(int n) { _m.Write(new byte[n]); return this; }
    /// <summary>A NUL-padded text field of a fixed width (text as wide as the field fills it).</summary>
    public Buf S(string s, int width)
    {
        var b = new byte[width];
        Encoding.Latin1.GetBytes(s).AsSpan(0, Math.Min(s.Length, width)).CopyTo(b);
        return Raw(b);
    }
    /// <summary>Text with no terminator.</summary>
    public Buf T(string s) => Raw(Encoding.Latin1.GetBytes(s));
    /// <summary>Zeros up to a total length.</summary>
    public Buf To(int length) => Zero(Math.Max(0, length - Length));
}

static class Fmt
{
    /// <summary>A fixed-size record with fields written at offsets: int, uint, float, float[], string (NUL-ended), byte[].</summary>
    public static byte[] Rec(int size, params (int At, object V)[] fields)
    {
        var d = new byte[size];
        foreach (var (at, v) in fields)
        {
            byte[] b = v switch
            {
                int i => BitConverter.GetBytes(i),
                uint u => BitConverter.GetBytes(u),
                float f => BitConverter.GetBytes(f),
                float[] fs => fs.SelectMany(BitConverter.GetBytes).ToArray(),
                string s => Encoding.Latin1.GetBytes(s),
                byte[] r => r,
                _ => throw new ArgumentException(v.GetType().Name),
            };
            b.CopyTo(d, at);
        }
        return d;
    }

    /// <summary>One BWD2 chunk: 4-byte tag, u32 size counting the 8-byte header, payload.</summary>
    public static byte[] Chunk(string tag, params byte[][] payload)
    {
        var body = payload.SelectMany(p => p).ToArray();
        return new Buf().T(tag.PadRight(4, '\0')[..4]).I(body.Length + 8).Raw(body).Bytes;
    }

    /// <summary>A BWD2 file: the BWD2 tag chunk, then the chunks, tiling the file.</summary>
    public static byte[] Bwd2(IEnumerable<byte[]> chunks) => Chunk("BWD2").Concat(chunks.SelectMany(c => c)).ToArray();
    public static byte[] Bwd2(params byte[][] chunks) => Bwd2((IEnumerable<byte[]>)chunks);

    public static readonly float[] Identity = [1, 0, 0, 0, 1, 0, 0, 0, 1];

    /// <summary>A rotation about the vertical axis, rows as the readers take them.</summary>
    public static float[] Yaw(double deg)
    {
        float c = (float)Math.Cos(deg * Math.PI / 180), s = (float)Math.Sin(deg * Math.PI / 180);
        return [c, 0, -s, 0, 1, 0, s, 0, c];
    }

    /// <summary>A scene-node record: 8-byte name, rotation and translation at 8, parent at 56, type at 92,
    /// flags at 96; the 120-byte SGEO stride adds hit points at 100.</summary>
    public static byte[] Node(int stride, string name, string parent, float[] t, uint type = 0, uint flags = 0, int hp = 0, float[]? rot = null)
    {
        var d = Rec(stride, (0, name), (8, rot ?? Identity), (44, t), (56, parent), (92, type), (96, flags));
        if (stride >= 104) BitConverter.GetBytes(hp).CopyTo(d, 100);
        return d;
    }

    /// <summary>A geometry chunk (SGEO/VGEO/WGEO/GGEO/OGEO/XGEO): a u32 count, then the node records.</summary>
    public static byte[] Nodes(string tag, params byte[][] records) => Chunk(tag, [BitConverter.GetBytes(records.Length), .. records]);
}
