using System.Numerics;

namespace I76.Formats.Geo;

/// <summary>
/// One .geo mesh: a vertex array, a normal array of the same length, and polygon faces that
/// index both.
///
/// Layout (little-endian): "GEO." magic, u32 version, 16-byte name, u32 vertex count,
/// u32 face count, u32 reserved; then the vertices (3 floats each), the vertex normals
/// (3 floats each), and the faces. A face is u32 index, u32 corner count, R G B bytes,
/// the plane (4 floats: normal XYZ and distance), u32 reserved, three flag bytes (0x1F, 0x20,
/// 0x21), a 13-byte texture name, two reserved u32, then per corner u32 vertex index,
/// u32 normal index and two floats U, V.
/// </summary>
public sealed class GeoMesh
{
    public static ReadOnlySpan<byte> Magic => "GEO."u8;

    public string Name { get; init; } = "";
    public Vector3[] Vertices { get; init; } = [];
    public Vector3[] Normals { get; init; } = [];
    public GeoFace[] Faces { get; init; } = [];

    /// <summary>Reads a whole .geo file; a wrong magic or a file cut short throws
    /// <see cref="InvalidDataException"/>.</summary>
    public static GeoMesh Parse(byte[] data)
    {
        if (data.Length < 40 || !data.AsSpan(0, 4).SequenceEqual(Magic))
            throw new InvalidDataException("not a .geo mesh");
        try
        {
            using var r = new BinaryReader(new MemoryStream(data, false));
            r.ReadBytes(8);
            string name = Bin.CStr(r.ReadBytes(16));
            int nv = r.ReadInt32(), nf = r.ReadInt32();
            r.ReadUInt32();
            if (nv < 0 || nf < 0 || (long)nv * 24 > data.Length) throw new InvalidDataException("bad .geo counts");
            var verts = new Vector3[nv];
            for (int i = 0; i < nv; i++) verts[i] = Vec(r);
            var normals = new Vector3[nv];
            for (int i = 0; i < nv; i++) normals[i] = Vec(r);
            var faces = new GeoFace[nf];
            for (int i = 0; i < nf; i++)
            {
                int index = r.ReadInt32(), nc = r.ReadInt32();
                if (nc < 0 || (long)nc * 16 > data.Length) throw new InvalidDataException("bad .geo face");
                byte cr = r.ReadByte(), cg = r.ReadByte(), cb = r.ReadByte();
                var plane = new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                r.ReadUInt32();
                byte f1f = r.ReadByte(), f20 = r.ReadByte(), f21 = r.ReadByte();
                string tex = Bin.CStr(r.ReadBytes(13));
                r.ReadBytes(8);
                var corners = new FaceVertex[nc];
                for (int c = 0; c < nc; c++)
                    corners[c] = new FaceVertex(r.ReadInt32(), r.ReadInt32(), r.ReadSingle(), r.ReadSingle());
                faces[i] = new GeoFace
                {
                    Index = index, R = cr, G = cg, B = cb, Plane = plane,
                    Unk_0x1F = f1f, Unk_0x20 = f20, Unk_0x21 = f21, Texture = tex, Vertices = corners,
                };
            }
            return new GeoMesh { Name = name, Vertices = verts, Normals = normals, Faces = faces };
        }
        catch (EndOfStreamException e) { throw new InvalidDataException("truncated .geo", e); }
    }

    private static Vector3 Vec(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
}

/// <summary>One polygon of a <see cref="GeoMesh"/>. A class, so that two equal-looking faces
/// stay apart in the sets that key on faces.</summary>
public sealed class GeoFace
{
    public int Index { get; init; }
    /// <summary>The flat colour, used where the face has no texture.</summary>
    public byte R { get; init; }
    public byte G { get; init; }
    public byte B { get; init; }
    /// <summary>The stored plane: XYZ the face normal, W the distance.</summary>
    public Vector4 Plane { get; init; }
    /// <summary>Lighting flags: bit 0 set means the face lights itself.</summary>
    public byte Unk_0x1F { get; init; }
    /// <summary>Texture flags: nonzero means textured, bit 2 a colour-keyed cutout.</summary>
    public byte Unk_0x20 { get; init; }
    /// <summary>Nonzero means translucent.</summary>
    public byte Unk_0x21 { get; init; }
    /// <summary>The texture's file name, or empty.</summary>
    public string Texture { get; init; } = "";
    public FaceVertex[] Vertices { get; init; } = [];
}

/// <summary>One corner of a face: vertex index, normal index and texture coordinates.</summary>
public readonly record struct FaceVertex(int Index, int NormalIndex, float U, float V);

/// <summary>A face made in code rather than read: positions, UVs and normals indexed together.</summary>
public sealed record SynthFace(Vector3[] Corners, Vector2[] Uvs, Vector3[] Normals);

/// <summary>How a face is lit.</summary>
public static class FaceLight
{
    /// <summary>A face whose lighting flag bit 0 is set glows by itself (windows, lamps).</summary>
    public static bool SelfLit(GeoFace f) => (f.Unk_0x1F & 1) != 0;
}
