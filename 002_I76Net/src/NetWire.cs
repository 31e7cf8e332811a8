using System.Buffers.Binary;
using System.Numerics;
using System.Text;
using I76.Sim.Math;

namespace I76.Net;

/// <summary>A message that does not read as what it claims to be: short, over a limit, or out of range.</summary>
public sealed class WireException(string message) : Exception(message);

/// <summary>
/// Builds one message. Fixed-width numbers are little-endian; VarU is 7 bits a byte, low group
/// first, top bit set while more follow; VarI is VarU of the zigzagged value; a string is its
/// UTF-8 byte count as VarU, then the bytes.
/// </summary>
public sealed class NetWriter(int capacity = 256)
{
    byte[] _buf = new byte[Math.Max(capacity, 16)];

    public int Length { get; private set; }
    public ReadOnlySpan<byte> Span => _buf.AsSpan(0, Length);
    public void Clear() => Length = 0;
    public byte[] ToArray() => Span.ToArray();

    Span<byte> Take(int n)
    {
        if (Length + n > _buf.Length) Array.Resize(ref _buf, Math.Max(_buf.Length * 2, Length + n));
        var s = _buf.AsSpan(Length, n);
        Length += n;
        return s;
    }

    public void U8(byte v) => Take(1)[0] = v;
    public void I8(sbyte v) => Take(1)[0] = (byte)v;
    public void Bool(bool v) => U8(v ? (byte)1 : (byte)0);
    public void U16(ushort v) => BinaryPrimitives.WriteUInt16LittleEndian(Take(2), v);
    public void I16(short v) => BinaryPrimitives.WriteInt16LittleEndian(Take(2), v);
    public void U32(uint v) => BinaryPrimitives.WriteUInt32LittleEndian(Take(4), v);
    public void I32(int v) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), v);
    public void U64(ulong v) => BinaryPrimitives.WriteUInt64LittleEndian(Take(8), v);
    public void F32(float v) => BinaryPrimitives.WriteSingleLittleEndian(Take(4), v);
    public void F64(double v) => BinaryPrimitives.WriteDoubleLittleEndian(Take(8), v);
    public void Half(float v) => BinaryPrimitives.WriteHalfLittleEndian(Take(2), (Half)v);

    public void VarU(uint v)
    {
        while (v >= 0x80) { U8((byte)(v | 0x80)); v >>= 7; }
        U8((byte)v);
    }

    public void VarI(int v) => VarU((uint)((v << 1) ^ (v >> 31)));

    public void Bytes(ReadOnlySpan<byte> b) => b.CopyTo(Take(b.Length));

    /// <summary>A byte blob behind a U16 length.</summary>
    public void BlobU16(ReadOnlySpan<byte> b)
    {
        if (b.Length > ushort.MaxValue) throw new WireException($"a blob of {b.Length} bytes");
        U16((ushort)b.Length);
        Bytes(b);
    }

    public void Str(string? s)
    {
        s ??= "";
        int n = Encoding.UTF8.GetByteCount(s);
        VarU((uint)n);
        Encoding.UTF8.GetBytes(s, Take(n));
    }

    /// <summary>A file or effect name: written as a string.</summary>
    public void Name(string? s) => Str(s);

    public void Vec(Vector3 v) { F32(v.X); F32(v.Y); F32(v.Z); }
    public void HalfVec(Vector3 v) { Half(v.X); Half(v.Y); Half(v.Z); }

    /// <summary>A unit direction, each component in 1/32767 steps.</summary>
    public void Dir(Vector3 v)
    {
        var n = v.LengthSquared() > 0 ? Vector3.Normalize(v) : Vector3.UnitZ;
        I16(Wire.Q16(n.X, 1f)); I16(Wire.Q16(n.Y, 1f)); I16(Wire.Q16(n.Z, 1f));
    }

    /// <summary>A rotation as its 47-bit packed quaternion, in six bytes.</summary>
    public void Rot(Rows r)
    {
        ulong q = Wire.PackQuat(Wire.ToQuat(r));
        U32((uint)q);
        U16((ushort)(q >> 32));
    }
}

/// <summary>Reads one message in the order <see cref="NetWriter"/> wrote it; reading past its end throws <see cref="WireException"/>.</summary>
public ref struct NetReader(ReadOnlySpan<byte> data)
{
    readonly ReadOnlySpan<byte> _d = data;

    public int Position { get; private set; }
    public readonly int Length => _d.Length;
    public readonly int Remaining => _d.Length - Position;

    ReadOnlySpan<byte> Take(int n)
    {
        if (n < 0 || n > Remaining) throw new WireException($"{n} bytes wanted, {Remaining} left");
        var s = _d.Slice(Position, n);
        Position += n;
        return s;
    }

    public byte U8() => Take(1)[0];
    public sbyte I8() => (sbyte)Take(1)[0];
    public bool Bool() => Take(1)[0] != 0;
    public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
    public short I16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));
    public uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
    public int I32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    public ulong U64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
    public float F32() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));
    public double F64() => BinaryPrimitives.ReadDoubleLittleEndian(Take(8));
    public float Half() => (float)BinaryPrimitives.ReadHalfLittleEndian(Take(2));

    public uint VarU()
    {
        uint v = 0;
        for (int shift = 0; shift < 35; shift += 7)
        {
            byte b = U8();
            v |= (uint)(b & 0x7F) << shift;
            if ((b & 0x80) == 0) return v;
        }
        throw new WireException("a variable-length number runs on");
    }

    public int VarI() { uint u = VarU(); return (int)(u >> 1) ^ -(int)(u & 1); }

    public ReadOnlySpan<byte> Bytes(int n) => Take(n);
    public byte[] BlobU16() => Take(U16()).ToArray();

    public string Str()
    {
        uint n = VarU();
        if (n > Remaining) throw new WireException($"a string of {n} bytes, {Remaining} left");
        return Encoding.UTF8.GetString(Take((int)n));
    }

    public string Name() => Str();

    public Vector3 Vec() => new(F32(), F32(), F32());
    public Vector3 HalfVec() => new(Half(), Half(), Half());
    public Vector3 Dir() => new(Wire.UnQ16(I16(), 1f), Wire.UnQ16(I16(), 1f), Wire.UnQ16(I16(), 1f));

    public Rows Rot()
    {
        ulong lo = U32();
        ulong hi = U16();
        return Wire.ToRows(Wire.UnpackQuat(lo | hi << 32));
    }
}

/// <summary>Quantizing helpers shared by the snapshot channels.</summary>
public static class Wire
{
    const double Scale = 16383;

    /// <summary>Smallest-three packing: bits 45-46 name the largest part, dropped and rebuilt
    /// from unit length; the other three, in order, take 15 bits each (45..30, 29..15, 14..0).</summary>
    public static ulong PackQuat(Quaternion q)
    {
        Span<float> c = [q.X, q.Y, q.Z, q.W];
        int k = 0;
        for (int i = 1; i < 4; i++) if (MathF.Abs(c[i]) > MathF.Abs(c[k])) k = i;
        float sign = c[k] < 0 ? -1f : 1f;
        ulong v = (ulong)k << 45;
        int shift = 30;
        for (int i = 0; i < 4; i++)
        {
            if (i == k) continue;
            double x = Math.Clamp(c[i] * sign * Math.Sqrt(2.0), -1.0, 1.0);
            v |= (ulong)(Math.Round(x * Scale) + Scale) << shift;
            shift -= 15;
        }
        return v;
    }

    public static Quaternion UnpackQuat(ulong v)
    {
        int k = (int)(v >> 45) & 3;
        Span<double> c = stackalloc double[4];
        double s = 0;
        int shift = 30;
        for (int i = 0; i < 4; i++)
        {
            if (i == k) continue;
            c[i] = (((long)(v >> shift) & 0x7FFF) - Scale) / Scale / Math.Sqrt(2.0);
            s += c[i] * c[i];
            shift -= 15;
        }
        c[k] = Math.Sqrt(Math.Max(0.0, 1.0 - s));
        return Quaternion.Normalize(new((float)c[0], (float)c[1], (float)c[2], (float)c[3]));
    }

    /// <summary>The rotation whose rows are these: it turns the unit axes into Right, Up and Forward.</summary>
    public static Quaternion ToQuat(Rows r) => OwnCarPredictor.ToQuat(r) is var q && float.IsFinite(q.X) ? q : Quaternion.Identity;

    public static Rows ToRows(Quaternion q) => OwnCarPredictor.ToRows(q);

    /// <summary>-range..range in 127 steps a side.</summary>
    public static int Q8(float v, float range) =>
        (int)MathF.Round(Math.Clamp(float.IsFinite(v) ? v / range : 0f, -1f, 1f) * 127f);
    public static float UnQ8(sbyte q, float range) => q / 127f * range;

    /// <summary>-range..range in 32767 steps a side.</summary>
    public static short Q16(float v, float range) =>
        (short)MathF.Round(Math.Clamp(float.IsFinite(v) ? v / range : 0f, -1f, 1f) * 32767f);
    public static float UnQ16(short q, float range) => q / 32767f * range;
}
