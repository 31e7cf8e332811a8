namespace I76.Formats.Mission;
using I76.Formats.Bwd2;
using System.Numerics;

/// <summary>An LDEF line object (ty_rec_line_info.md): a name, its sub header and the three-dimensional path laid across the map.</summary>
public sealed record LineObject(string Name, byte[] Header, List<Vector3> Points);

/// <summary>Reads LDEF line objects (ty_rec_line_info.md).</summary>
public static class LineObjects
{
    /// <summary>The line objects, in file order, of a mission: an LDEF chunk inside the map isam, an OBJ sub chunk apiece.</summary>
    public static List<LineObject> Read(MissionFile msn) => [.. msn.File.Chunks.Where(c => c.Tag == "LDEF")
        .SelectMany(map =>
        {
            // Reading past the file throws rather than be judged a line with nothing in it.
            var payload = msn.Data.AsSpan(map.PayloadOffset, map.PayloadSize).ToArray();
            // The line def chunk's sub chunks are the line objects.
            return MissionFile.SubChunks(payload).Where(o => o.Tag == "OBJ\0" && o.PayloadSize >= 104).Select(o =>
            {
                // Copying the sub chunk keeps the point reads bounded by this object, not by the
                // rest of the chunk.
                var data = payload.AsSpan(o.PayloadOffset, o.PayloadSize).ToArray();
                // The header's first 8 bytes name the line, each byte's top bit a flag to clear.
                var name = new byte[8];
                for (var n = 0; n < 8; n++) name[n] = (byte)(data[n] & 0x7F);
                // The count is not trusted: points stop at the end of the sub chunk, and a count
                // above int range goes negative and reads none.
                var count = (int)Bin.U32(data, 100);
                var points = new List<Vector3>();
                for (var n = 0; n < count && 104 + 12 * n + 12 <= data.Length; n++)
                    points.Add(new(Bin.F32(data, 104 + 12 * n), Bin.F32(data, 108 + 12 * n), Bin.F32(data, 112 + 12 * n)));
                // The 100-byte header is kept whole, name bytes included with their flag bits.
                return new LineObject(Bin.CStr(name), data[..100], points);
            });
        })];

    /// <summary>
    /// Places a part body on the middle of every segment of a line: the transform that stands a part between two path points,
    /// its long axis along the segment, its rows the across, up and along axes. The heights come from the terrain under each
    /// point. <paramref name="lift"/> raises every point, and <paramref name="partOffset"/>, where the body's own origin sits
    /// in those axes, is taken off so the body's middle lies on the path; the default is the origin itself.
    /// </summary>
    /// <returns>The transform, row major, and its origin at each segment's middle.</returns>
    public static IEnumerable<(float[] Matrix, Vector3 Position)> Placements(LineObject line, Func<double, double, double> height, Vector3 partOffset = default, float lift = 0)
    {
        // Only X and Z are used from the file; every height is replaced by the terrain under the
        // point.
        var pts = line.Points.Select(p => new Vector3(p.X, (float)height(p.X, p.Z), p.Z)).ToList();
        for (var n = 0; n + 1 < pts.Count; n++)
        {
            var v = pts[n + 1] - pts[n];
            // Coincident points give no direction, so that segment yields no placement instead of
            // a NaN matrix.
            if (v.LengthSquared() < 1e-8f) continue;
            var f = Vector3.Normalize(v);
            // Across the segment: taken upward where that is possible, so the body's top points skyward on level ground.
            var l = Vector3.Cross(Vector3.UnitY, f);
            // A vertical segment makes the cross product vanish, so the across axis falls back to
            // world X.
            if (l.LengthSquared() < 1e-8f) l = Vector3.UnitX;
            l = Vector3.Normalize(l);
            // f and l are unit and perpendicular, so u needs no normalising; the three rows are
            // orthonormal.
            var u = Vector3.Cross(f, l);
            // The offset is expressed in the part's own axes, so it is rotated into world space
            // before being subtracted.
            var mid = (pts[n] + pts[n + 1]) * 0.5f + new Vector3(0, lift, 0)
                - (l * partOffset.X + u * partOffset.Y + f * partOffset.Z);
            yield return ([l.X, l.Y, l.Z, u.X, u.Y, u.Z, f.X, f.Y, f.Z], mid);
        }
    }
}
