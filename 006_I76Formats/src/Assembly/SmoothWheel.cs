using System.Numerics;
using I76.Formats.Geo;
using I76.Formats.Imaging;

namespace I76.Formats.Assembly;

/// <summary>
/// A round wheel rebuilt from a model's textured outer face.
///
/// The painted disc in the face's texture is traced along evenly
/// spaced rays from the centre of its bounding box. When the traced
/// radii agree, the rim is a true circle around the face's centre;
/// otherwise it follows the painted outline, smoothed and mapped
/// back onto the face through its UV mapping. Each rim point gets an
/// outward normal in the wheel plane, and the wheel's colour comes
/// from the disc's painted texels, or an untextured face of the mesh.
/// </summary>
public sealed record SmoothWheel(
    Vector3[] Rim, Vector2[] RimUv, Vector3[] RimNormals,
    Vector3 Centre, Vector2 CentreUv, float OuterX, float InnerX,
    byte R, byte G, byte B,
    bool Circle,
    float Radius)
{
    /// <summary>
    /// Texels pulled back from the traced edge before sampling a circular rim, so the rim UV lands
    /// on painted texels rather than the outline itself.
    /// </summary>
    private const float Inset = 0.4f;
    /// <summary>
    /// A larger pull-back for an uneven outline, whose traced edge is less reliable than a
    /// circle's.
    /// </summary>
    private const float BlownInset = 1.2f;
    /// <summary>
    /// Largest distance from the texture centre, in UV units, that a circular rim sample may reach;
    /// 0.46 keeps samples 0.04 inside every texture edge.
    /// </summary>
    public const float RoundKeySolid = 0.46f;

    public static SmoothWheel? Build(GeoMesh geo, Affine node, IndexedTexture tex, int segments = 48)
    {
        // outer textured disc face
        var face = geo.Faces.FirstOrDefault(f => f.Texture.Length > 0 && f.Vertices.Length >= 3 &&
                                                f.Vertices.All(v => (uint)v.Index < geo.Vertices.Length));
        // Textures under 8 texels a side are rejected before any ray tracing or the 2.5-texel
        // colour inset is tried.
        if (face == null || tex.Width < 8 || tex.Height < 8) return null;
        Vector3[] pts = face.Vertices.Select(v => node.Apply(geo.Vertices[v.Index])).ToArray();
        Vector2[] uvs = face.Vertices.Select(v => new Vector2(v.U, v.V)).ToArray();
        int i0 = 0;
        int i1 = 1;
        int i2 = 2;
        float best = 0;
        // the largest triangle in both UV and YZ
        for (var ia = 0; ia < pts.Length; ia++)
        {
            for (var ib = ia + 1; ib < pts.Length; ib++)
            {
                for (var ic = ib + 1; ic < pts.Length; ic++)
                {
                    // The product of the UV and YZ areas is zero if either triangle is degenerate,
                    // so the chosen triple is usable for both mappings.
                    float area = Math.Abs(Cross(uvs[ib] - uvs[ia], uvs[ic] - uvs[ia])) *
                                 Math.Abs(Cross(YZ(pts[ib]) - YZ(pts[ia]), YZ(pts[ic]) - YZ(pts[ia])));
                    if (area > best) { best = area;
 i0 = ia;
i1 = ib;
i2 = ic; }
                }
            }
        }

        // Guards the later division by det: a near-zero best means no vertex triple spans an area
        // in both UV and YZ.
        if (best < 1e-9f) return null;
        Vector2 du1 = uvs[i1] - uvs[i0];
        Vector2 du2 = uvs[i2] - uvs[i0];
        Vector2 dp1 = YZ(pts[i1]) - YZ(pts[i0]);
        Vector2 dp2 = YZ(pts[i2]) - YZ(pts[i0]);
        // uv→YZ map: (du1, du2) → (dp1, dp2)
        float det = du1.X * du2.Y - du2.X * du1.Y;
        // Solving dp = a*du.X + b*du.Y for both edges gives a as the YZ change per unit U and b
        // per unit V.
        Vector2 a = (dp1 * du2.Y - dp2 * du1.Y) / det;
        Vector2 b = (dp2 * du1.X - dp1 * du2.X) / det;
        // the painted marks: bounding box of the non-transparent texels
        int minX = tex.Width;
        int maxX = -1;
        int minY = tex.Height;
        int maxY = -1;
        var n = 0;
        for (var y = 0; y < tex.Height; y++)
        {
            for (var x = 0; x < tex.Width; x++)
            {
                // Index 255 is treated as transparent here and in Painted and the colour pass.
                if (tex.Indices[(y * tex.Width) + x] != 255)
                {
                    minX = Math.Min(minX, x);
                    maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y);
                    maxY = Math.Max(maxY, y);
                    n++;
                }
            }
        }

        // A texture that is empty or over 90% painted has no disc outline to trace.
        if (n == 0 || n > 0.9f * tex.Width * tex.Height) return null;
        // The +1 takes the far texel's right edge, so a box from 10 to 19 gives a centre of 15,
        // not 14.5.
        float cx = (minX + maxX + 1) / 2f;
        float cy = (minY + maxY + 1) / 2f;
        // the disc's edge: in from outside the texture along each ray
        // until the sample first lands on a painted texel
        var radius = new float[segments];
        for (var k = 0; k < segments; k++)
        {
            float ang = 2 * MathF.PI * k / segments;
            float dx = MathF.Cos(ang);
            float dy = MathF.Sin(ang);
            float dist = MathF.Max(tex.Width, tex.Height);
            // Sampling 0.1 short of dist keeps the tested texel on the inner side of the boundary;
            // if nothing is painted the radius ends at 0.
            while (dist > 0 && !Painted(tex, cx + (dx * (dist - 0.1f)), cy + (dy * (dist - 0.1f))))
            {
                dist -= 0.25f;
            }

            radius[k] = dist;
        }

        float rad = radius.Average();
        // radii within 8% of their mean make a circle
        bool consistent = radius.Max() - radius.Min() < 0.08f * rad;
        if (!consistent)
        {
            // an uneven outline: a 5-ray moving average, capped by
            // each ray's own radius
            var smoothed = new float[segments];
            for (var k = 0; k < segments; k++)
            {
                float s = 0;
                for (var o = -2; o <= 2; o++)
                {
                    // Adding segments before the modulo keeps indices non-negative, so the window
                    // wraps from ray 0 to the last rays.
                    s += radius[(k + o + segments) % segments];
                }

                // Capping at the ray's own radius keeps smoothing from pushing a point out past
                // the traced edge into unpainted texels.
                smoothed[k] = MathF.Min(s / 5, radius[k]);
            }

            radius = smoothed;
        }

        var centre = new Vector2(cx / tex.Width, cy / tex.Height);
        Vector2 middle = Apply(a, b, uvs[i0], pts[i0], centre);
        // a circle's centre close to the axis sits on it
        if (consistent && MathF.Abs(middle.X) < 0.03f && MathF.Abs(middle.Y) < 0.03f)
        {
            middle = Vector2.Zero;
        }

        // the face's X, and the vertex farthest from it in X
        float outerX = pts.Average(p => p.X);
        // The vertex farthest in X from the face is the wheel's other side, returned as InnerX.
        float cap = geo.Vertices.Select(v => node.Apply(v).X).OrderByDescending(x => Math.Abs(x - outerX)).First();
        if (Math.Abs(cap - outerX) < 0.02f) return null; // flat shape
        var rim = new Vector3[segments];
        var rimUv = new Vector2[segments];
        var normals = new Vector3[segments];
        float blow = 0;
        Vector2 axisA = Vector2.Normalize(a);
        Vector2 axisB = Vector2.Normalize(b);
        const float Solid = RoundKeySolid;
        if (consistent)
        {
            // the circle's radius: the mean traced radius less the
            // inset, mapped onto the face, and no larger than the
            // mesh's own extent around the axis
            float fy = (rad - Inset) / tex.Width;
            float fz = (rad - Inset) / tex.Height;
            blow = MathF.Min(a.Length() * fy, b.Length() * fz);
            Vector3[] world = geo.Vertices.Select(v => node.Apply(v)).ToArray();
            // Limits the radius to the nearest mesh extent on either side of the origin in Y and
            // Z.
            blow = MathF.Min(blow, MathF.Min(MathF.Min(-world.Min(p => p.Y), world.Max(p => p.Y)),
                MathF.Min(-world.Min(p => p.Z), world.Max(p => p.Z))));
        }

        for (var k = 0; k < segments; k++)
        {
            float ang = 2 * MathF.PI * k / segments;
            float dy0 = MathF.Cos(ang);
            float dz0 = MathF.Sin(ang);
            // At least one texel out from the centre, so a short ray still gives a distinct rim
            // UV.
            float south = Math.Max(radius[k] - (consistent ? Inset : BlownInset), 1);
            Vector2 tcc = new(centre.X + (south * dy0 / tex.Width), centre.Y + (south * dz0 / tex.Height));
            if (consistent)
            {
                // keep the sample inside the texture's solid core
                var off = new Vector2(tcc.X - 0.5f, tcc.Y - 0.5f);
                if (off.Length() > Solid) tcc = new Vector2(0.5f) + (off * (Solid / off.Length()));
            }

            rimUv[k] = tcc;
            Vector2 p = consistent
                ? middle + (blow * ((dy0 * axisA) + (dz0 * axisB)))
                : Apply(a, b, uvs[i0], pts[i0], tcc) + (middle - Apply(a, b, uvs[i0], pts[i0], centre));
            rim[k] = new Vector3(outerX, p.X, p.Y);
        }

        // normals: perpendicular to the rim's tangent, pointing away
        // from the centre
        for (var k = 0; k < segments; k++)
        {
            // The chord between the two neighbours approximates the tangent at point k.
            Vector2 tn = YZ(rim[(k + 1) % segments]) - YZ(rim[(k + segments - 1) % segments]);
            var d = Vector2.Normalize(new Vector2(tn.Y, -tn.X));
            // The perpendicular's side depends on winding direction, so it is flipped to face away
            // from the centre.
            if (Vector2.Dot(d, YZ(rim[k]) - middle) < 0) d = -d;
            normals[k] = new Vector3(0, d.X, d.Y);
        }

        // RGB from an untextured face across the tyre, else any untextured face
        GeoFace? gta = geo.Faces.FirstOrDefault(f => f.Texture.Length == 0 && f.Vertices.Length >= 3 &&
                                                     f.Vertices.All(v => (uint)v.Index < geo.Vertices.Length) &&
                                                     f.Vertices.Select(v => node.Apply(geo.Vertices[v.Index]).X).Distinct().Count() > 1);
        gta ??= geo.Faces.FirstOrDefault(f => f.Texture.Length == 0);
        byte red = gta?.R ?? 40;
        byte green = gta?.G ?? 40;
        byte blue = gta?.B ?? 40;
        // the disc's own colour where it shows: its painted texels
        // just inside the traced edge
        ushort[]? pal = tex.Palette;
        if (pal != null)
        {
            float sr = 0;
            float sg = 0;
            float sb = 0;
            var s = 0;
            for (var k = 0; k < segments; k++)
            {
                float ang = 2 * MathF.PI * k / segments;
                // Sampling 2.5 texels inside the traced edge avoids edge texels blended with
                // transparency.
                float rr = radius[k] - 2.5f;
                var x = (int)(cx + (MathF.Cos(ang) * rr));
                var y = (int)(cy + (MathF.Sin(ang) * rr));
                if (x < 0 || y < 0 || x >= tex.Width || y >= tex.Height)
                {
                    continue;
                }

                byte ix = tex.Indices[(y * tex.Width) + x];
                if (ix != 255 && ix < pal.Length)
                {
                    (byte cr, byte cg, byte cb) = TextureReader.DecodeRgb565(pal[ix]);
                    sr += cr;
                    sg += cg;
                    sb += cb;
                    s++;
                }
            }

            // The disc colour replaces the face colour only when at least half the rays hit a
            // painted texel with a palette entry.
            if (s >= segments / 2)
            {
                red = (byte)(sr / s);
                green = (byte)(sg / s);
                blue = (byte)(sb / s);
            }
        }

        return new SmoothWheel(rim, rimUv, normals, new Vector3(outerX, middle.X, middle.Y), centre,
            outerX, cap, red, green, blue, consistent, blow);
    }

    private static Vector2 YZ(Vector3 p) => new(p.Y, p.Z);

    private static float Cross(Vector2 a, Vector2 b) => (a.X * b.Y) - (a.Y * b.X);

    private static Vector2 Apply(Vector2 a, Vector2 b, Vector2 uv, Vector3 p, Vector2 q)
        => YZ(p) + (a * (q.X - uv.X)) + (b * (q.Y - uv.Y));

    private static bool Painted(IndexedTexture tex, float px, float py)
        => (uint)(int)px < (uint)tex.Width && (uint)(int)py < (uint)tex.Height && px >= 0 && py >= 0 &&
           tex.Indices[((int)py * tex.Width) + (int)px] != 255;
}
