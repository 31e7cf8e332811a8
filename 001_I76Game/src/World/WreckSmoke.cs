using I76.Formats.Assembly;
using I76.Formats.Export;
using I76.Formats.Geo;
using I76.Game.Assets;
using Vec3 = System.Numerics.Vector3;

namespace I76.Game.World;

/// <summary>
/// Wrecks that smoke: scenery models that carry their smoke and flame as see-through textured
/// sprite faces. The modern look draws them without those faces and puts live smoke and fire at
/// the place <see cref="Measure"/> finds.
/// </summary>
public static class WreckSmoke
{
    /// <summary>A textured, translucent face: a painted smoke or flame sprite.</summary>
    public static bool IsSpriteFace(GeoFace f) =>
        f.Texture.Length > 0 && f.Unk_0x20 != 0
        && ModelObj.ModeOf(f) == ModelObj.FaceMode.Translucent;

    /// <summary>
    /// Where a model's sprites stand, in its frame: the foot of their bounds (lowest point,
    /// centred across), the smoke's height and width (all the sprites), and the flame's (the
    /// lowest sprite). Null for a model with no sprite faces.
    /// </summary>
    public static (Vec3, float, float, float, float)? Measure(AssembledModel model)
    {
        Vec3 lo = new(float.MaxValue), hi = new(float.MinValue);
        Vec3 flameLo = default, flameHi = default;
        float lowest = float.MaxValue;
        bool any = false;
        foreach (var part in model.Parts)
        {
            if (!model.Drawn(part)) continue;
            foreach (var f in part.Mesh.Faces)
            {
                if (!IsSpriteFace(f) || f.Vertices.Any(v => (uint)v.Index >= part.Mesh.Vertices.Length)) continue;
                Vec3 flo = new(float.MaxValue), fhi = new(float.MinValue);
                foreach (var v in f.Vertices)
                {
                    var p = part.ToModel.Apply(part.Mesh.Vertices[v.Index]);
                    flo = Vec3.Min(flo, p); fhi = Vec3.Max(fhi, p);
                }
                if (f.Vertices.Length == 0) continue;
                any = true;
                lo = Vec3.Min(lo, flo); hi = Vec3.Max(hi, fhi);
                if (flo.Y < lowest) { lowest = flo.Y; flameLo = flo; flameHi = fhi; }
            }
        }
        if (!any) return null;
        var size = hi - lo;
        var flame = flameHi - flameLo;
        return (new Vec3((lo.X + hi.X) / 2, lo.Y, (lo.Z + hi.Z) / 2),
            size.Y, MathF.Max(size.X, size.Z), flame.Y, MathF.Max(flame.X, flame.Z));
    }
}
