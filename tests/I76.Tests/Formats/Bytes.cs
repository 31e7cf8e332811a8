/*
 * Builds binary test files by appending values to an in-memory stream. Each call returns the
 * builder, so a test can chain a whole record, and ToArray copies out what has been written so
 * far. BitConverter writes in the machine's byte order.
 */
using System.Text;

namespace I76.Tests.Formats;

/// <summary>Little-endian bytes for test files in the original formats.</summary>
sealed class Bytes
{
    readonly MemoryStream _m = new();
    public int Length => (int)_m.Length;
    public Bytes U8(params byte[] b) { _m.Write(b); return this; }
    /// <summary>
    /// U16 and I16 take an int and truncate it by cast, so U16(-1) writes FF FF.
    /// </summary>
    public Bytes U16(int v) { _m.Write(BitConverter.GetBytes((ushort)v)); return this; }
    public Bytes I16(int v) { _m.Write(BitConverter.GetBytes((short)v)); return this; }
    public Bytes I32(int v) { _m.Write(BitConverter.GetBytes(v)); return this; }
    public Bytes U32(uint v) { _m.Write(BitConverter.GetBytes(v)); return this; }
    public Bytes F32(params float[] v) { foreach (var f in v) _m.Write(BitConverter.GetBytes(f)); return this; }
    public Bytes Zero(int n) { _m.Write(new byte[n]); return this; }
    /// <summary>Text NUL-padded to a fixed width.</summary>
    public Bytes Str(string s, int width) { var b = new byte[width]; Encoding.Latin1.GetBytes(s).CopyTo(b, 0); _m.Write(b); return this; }
    /// <summary>
    /// Raw writes the text with no padding and no terminator.
    /// </summary>
    public Bytes Raw(string s) { _m.Write(Encoding.Latin1.GetBytes(s)); return this; }
    public byte[] ToArray() => _m.ToArray();
}
