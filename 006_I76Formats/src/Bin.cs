/*
 * Reads little-endian integers and floats at byte offsets in an array, and decodes Latin-1 text,
 * cutting fixed-width names at their first zero byte.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text;

namespace I76.Formats;

/// <summary>Little-endian helpers over a byte slice. Everything in the formats is that.</summary>
public static class Bin
{
    /// <summary>NUL-terminated names, decoded as Latin-1.</summary>
    public static string CStr(ReadOnlySpan<byte> b)
    {
        // With no zero byte the whole span is the name, so a name that fills its field entirely
        // still decodes.
        int zero = b.IndexOf((byte)0);
        return Encoding.Latin1.GetString(zero < 0 ? b : b[..zero]);
    }

    /// <summary>
    /// Width is clipped to the bytes left, so a field running past the array's end reads what
    /// remains; an offset beyond the end still throws.
    /// </summary>
    public static string CStr(byte[] d, int at, int width) =>
        CStr(d.AsSpan(at, Math.Min(width, d.Length - at)));

    public static int I32(byte[] d, int at) => BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(at));
    public static uint U32(byte[] d, int at) => BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(at));
    public static short I16(byte[] d, int at) => BinaryPrimitives.ReadInt16LittleEndian(d.AsSpan(at));
    public static ushort U16(byte[] d, int at) => BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(at));
    public static float F32(byte[] d, int at) => BinaryPrimitives.ReadSingleLittleEndian(d.AsSpan(at));

    /// <summary>
    /// Reads n consecutive floats at 4-byte steps: n = 3 at offset 8 reads offsets 8, 12 and 16.
    /// </summary>
    public static float[] F32s(byte[] d, int at, int n)
    {
        var o = new float[n];
        for (int i = 0; i < n; i++) o[i] = F32(d, at + 4 * i);
        return o;
    }

    /// <summary>Decodes the bytes as Latin-1.</summary>
    public static string Latin1(ReadOnlySpan<byte> b) => Encoding.Latin1.GetString(b);
}
