using System.Numerics;
using I76.Formats.Geo;

namespace I76.Formats.Assembly;

/// The drawn, flat road pieces: the stock objects whose top is the road.
/// `Drawn` keeps the parts of a model that are drawn: its lot nodes and its
/// last top node that is not a lot, unless that node is a marker.
public static class RoadPieceObjects
{
    /// How steeply a face's placed normal must point along the up axis to
    /// count as a top face.
    const float WalkableY = 0.6f;

    /// How far from the ground plane a flat road piece's faces may lie.
    public const float FlatBand = 0.1f;

    /// Whether an OBJECT.TAB type code is a drawn road piece (object class 5, any
    /// subtype) — the units a road follows.
    public static bool IsRoadPiece(uint type) => (type & 0xF0) == 0x50;

    public static AssembledModel Drawn(AssembledModel m)
    {
        AssembledModel slim = new()
        {
            Definition = m.Definition,
            Kind = m.Kind,
            ObjectCode = m.ObjectCode,
        };
        slim.TmtNames.AddRange(m.TmtNames);
        slim.VtfMaps.AddRange(m.VtfMaps);
        slim.Lots.UnionWith(m.Lots);
        slim.Markers.UnionWith(m.Markers);

        var lots = m.TopNodes.Where(m.Lots.Contains).ToList();
        // The last top node that is not a lot; if it is a marker, only its top-node entry is kept,
        // not its part.
        string? marker = m.TopNodes.LastOrDefault(t => !m.Lots.Contains(t));
        if (marker != null) slim.TopNodes.Add(marker);
        slim.TopNodes.AddRange(lots);

        // Names match case-insensitively here, while the Lots and Markers sets use their own
        // comparers.
        foreach (ModelPart part in m.Parts)
            if ((part.NodeName.Equals(marker, StringComparison.OrdinalIgnoreCase)
                    && !m.Markers.Contains(part.NodeName))
                || lots.Contains(part.NodeName, StringComparer.OrdinalIgnoreCase))
            {
                slim.Parts.Add(part);
                // Each kept part is its own top, as it is placed directly without a parent.
                slim.TopOf[part.NodeName] = part.NodeName;
            }

        return slim;
    }

    /// Whether a face, placed by its part, faces up: its plane normal is not
    /// degenerate and points along the up axis steeply enough.
    public static bool IsTop(ModelPart part, GeoFace f)
    {
        Vector3 n = part.ToModel.Rotate(new Vector3(f.Plane.X, f.Plane.Y, f.Plane.Z));
        // Normals shorter than about 0.71 are degenerate; the sign means up is negative Y, so −n.Y
        // ≥ 0.6 is needed.
        return n.LengthSquared() >= 0.5f && -n.Y / n.Length() >= WalkableY;
    }

    /// Whether every usable face of `m` is a top face lying within `FlatBand`
    /// of the ground plane, with at least one such face.
    public static bool IsFlat(AssembledModel m)
    {
        bool any = false;
        foreach (ModelPart part in m.Parts)
        {
            foreach (GeoFace f in part.Mesh.Faces)
            {
                // Unusable faces are skipped, not rejected, matching the boundary reading in
                // PartSeams.
                if (f.Vertices.Length < 3
                    || f.Vertices.Any(v => (uint)v.Index >= part.Mesh.Vertices.Length)) continue;
                if (!IsTop(part, f)) return false;

                foreach (FaceVertex v in f.Vertices)
                    if (MathF.Abs(part.ToModel.Apply(part.Mesh.Vertices[v.Index]).Y) > FlatBand)
                        return false;

                // A model with no usable faces is not flat, so an empty drawn model never counts
                // as a road piece.
                any = true;
            }
        }

        return any;
    }

    /// Whether the drawn object of type `type` is a flat road piece: a road
    /// piece whose drawn parts are all flat top faces on the ground.
    public static bool Painted(uint type, AssembledModel? model)
        => IsRoadPiece(type) && model != null && IsFlat(Drawn(model));
}
