/*
 * Converts assembled game models and ready-made synthetic faces into an ObjMesh, moving every
 * position into OBJ space by negating Z. For each part that AddModel keeps, it places the vertices
 * and normals with the part's ToModel transform. It then splits each polygon into a fan of
 * triangles. Overlay faces found by CoplanarFaces get their own copies of their positions, pushed
 * out along the face normal. Unit rounds each normal, so normals that differ only by float noise
 * share one entry in ObjMesh's normal list.
 */
using System.Numerics;
using I76.Formats.Assembly;
using I76.Formats.Geo;

namespace I76.Formats.Export;

public static class ModelObj {
    /// <summary>
    /// The distance in OBJ units that an overlay face is pushed along its unit normal.
    /// </summary>
    public const float OverlayLift = 0.012f;

    /// <summary>
    /// Mirrors across the XY plane, so (1, 2, 3) becomes (1, 2, -3); positions and normals both go
    /// through this.
    /// </summary>
    public static Vector3 ToObj(Vector3 game) => new(game.X, game.Y, -game.Z);

    /// <summary>Flips V, so that it is measured from the bottom of the image.</summary>
    public static Vector2 UvToObj(float u, float v) => new(u, 1 - v);

    public enum FaceMode { Opaque, Cutout, Translucent }

    /// <summary>
    /// A nonzero Unk_0x21 wins over bit 4 of Unk_0x20. With Unk_0x21 = 1 and Unk_0x20 = 4 the
    /// result is Translucent, not Cutout.
    /// </summary>
    public static FaceMode ModeOf(GeoFace f) =>
        f.Unk_0x21 != 0 ? FaceMode.Translucent : (f.Unk_0x20 & 4) != 0 ? FaceMode.Cutout : FaceMode.Opaque;

    /// <summary>
    /// Both a non-empty texture name and a nonzero Unk_0x20 are required.
    /// </summary>
    public static bool Textured(GeoFace f) => f.Texture.Length > 0 && f.Unk_0x20 != 0;

    /// <summary>One group per part that <paramref name="groupOf"/> names; a part it
    /// returns null for is left out. Returns the number of triangles added.</summary>
    public static int AddModel(ObjMesh mesh, AssembledModel model,
        Func<ModelPart, string?> groupOf, Func<ModelPart, GeoFace, string> materialOf,
        Func<ModelPart, GeoFace, bool>? skipFace = null, bool liftOverlays = true) {
        int count = 0;
        // Overlays are worked out only among the parts that get a group. With liftOverlays false
        // the set is empty, so no face is lifted.
        var overlays = liftOverlays
            ? CoplanarFaces.Overlays(model, p => groupOf(p) != null)
            : [];
        for (int pi = 0; pi < model.Parts.Count; pi++) {
            var part = model.Parts[pi];
            var g = groupOf(part);
            if (g is null) continue;
            var geo = part.Mesh;
            var group = mesh.AddGroup(g);

            // Each vertex is transformed once per part and looked up by index below.
            var placed = new Vector3[geo.Vertices.Length];
            for (int v = 0; v < placed.Length; v++) placed[v] = ToObj(part.ToModel.Apply(geo.Vertices[v]));
            var normals = new Vector3[geo.Normals.Length];
            // Normals are rotated and then negated, with no translation.
            for (int v = 0; v < normals.Length; v++) normals[v] = ToObj(-part.ToModel.Rotate(geo.Normals[v]));

            // A vertex gets one position per lift state, so only an overlay face's copy is lifted.
            var index = new Dictionary<(int VertexIndex, bool Lift), int>();
            foreach (var face in geo.Faces) {
                // The uint cast makes negative indices fail the range test too, so any
                // out-of-range corner drops the whole face.
                if (face.Vertices.Length < 3 || face.Vertices.Any(v => (uint)v.Index >= placed.Length)) continue;
                if (skipFace != null && skipFace(part, face)) continue;
                // The face normal comes from the plane's XYZ through the same transform. If it is
                // degenerate it becomes +Y, and it also serves as the fallback for the vertex
                // normals.
                var faceN = Unit(ToObj(-part.ToModel.Rotate(new Vector3(face.Plane.X, face.Plane.Y, face.Plane.Z))), Vector3.UnitY);
                bool lift = overlays.Contains((pi, face));
                var mat = materialOf(part, face);
                ObjMesh.Corner corner(FaceVertex v) {
                    // The index dictionary is per part, so corners of faces in the same lift state
                    // reuse one position, while positions are never shared across parts.
                    if (!index.TryGetValue((v.Index, lift), out int p))
                        index[(v.Index, lift)] = p = mesh.AddPosition(placed[v.Index] + (lift ? faceN * OverlayLift : Vector3.Zero));
                    // A corner whose NormalIndex is out of range, or whose normal is degenerate,
                    // takes the face normal.
                    var n = (uint)v.NormalIndex < normals.Length ? Unit(normals[v.NormalIndex], faceN) : faceN;
                    return new(p, mesh.AddUv(UvToObj(v.U, v.V)), mesh.AddNormal(n));
                }
                var c0 = corner(face.Vertices[0]);
                // This is a fan from corner 0. A 5-corner face gives (0,1,2), (0,2,3) and (0,3,4),
                // which adds 3 to count.
                for (int a = 1; a + 1 < face.Vertices.Length; a++) {
                    group.Faces.Add(new(mat, c0, corner(face.Vertices[a]), corner(face.Vertices[a + 1])));
                    count++;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Every corner gets a fresh position with no sharing. Offset is added in game space before the
    /// Z flip. Uvs and Normals must be at least as long as Corners, or the indexing throws.
    /// </summary>
    public static int AddSynth(ObjMesh mesh, string group, IEnumerable<SynthFace> faces, string material, Vector3 offset = default) {
        var g = mesh.AddGroup(group);
        int count = 0;
        foreach (var face in faces) {
            if (face.Corners.Length < 3) continue;
            var cs = new ObjMesh.Corner[face.Corners.Length];
            for (int v = 0; v < cs.Length; v++)
                cs[v] = new(mesh.AddPosition(ToObj(face.Corners[v] + offset)),
                    mesh.AddUv(UvToObj(face.Uvs[v].X, face.Uvs[v].Y)),
                    mesh.AddNormal(Unit(ToObj(face.Normals[v]), Vector3.UnitY)));
            for (int v = 1; v + 1 < cs.Length; v++) { g.Faces.Add(new(material, cs[0], cs[v], cs[v + 1])); count++; }
        }
        return count;
    }

    /// <summary>The normal at unit length, rounded; a degenerate one (length 0.5 or less,
    /// or not finite) falls back to <paramref name="fallback"/>, and then to +Y.</summary>
    private static Vector3 Unit(Vector3 n, Vector3 fallback) {
        // For example, (0, 3, 4) has length 5 and becomes (0, 0.6, 0.8). A length of 0.4 or NaN
        // moves on to the fallback.
        float m = n.Length();
        if (m > 0.5f && float.IsFinite(m)) return Round(n / m);
        m = fallback.Length();
        return m > 0.5f && float.IsFinite(m) ? Round(fallback / m) : Vector3.UnitY;
    }

    /// <summary>
    /// Rounding to 5 decimals makes near-equal normals exactly equal as dictionary keys in
    /// ObjMesh.AddNormal.
    /// </summary>
    private static Vector3 Round(Vector3 n) => new(MathF.Round(n.X, 5), MathF.Round(n.Y, 5), MathF.Round(n.Z, 5));
}
