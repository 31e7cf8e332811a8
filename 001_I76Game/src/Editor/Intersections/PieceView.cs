/*
 * Draws a translucent cyan fill and a white outline for every piece in the given proposals, laid
 * over the terrain. Show takes each proposal's main piece plus its extras, maps each polygon to
 * world space, lifts it a little above the ground sampler's height, and rebuilds both child
 * meshes. ShowPieces wraps a plain piece list as one proposal so it goes through the same path.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Editor.Intersections;

namespace I76.Game.Editor.Intersections;

/// <summary>
/// Viewport rendering of the adapted piece's footprint — fill + outline.
/// </summary>
public sealed partial class PieceView : Node3D
{
    readonly MeshInstance3D _fill = new() { Name = "PieceFill", CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
    readonly MeshInstance3D _edge = new() { Name = "PieceEdge", CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
    /// <summary>
    /// The fill material is half transparent and the outline is fully opaque. Both mesh children
    /// belong to this node.
    /// </summary>
    public PieceView() { Name = "PiecePreview"; _fill.MaterialOverride = Mat(0.50f); _edge.MaterialOverride = Mat(1f); AddChild(_fill); AddChild(_edge); }

    /// <summary>
    /// Vertex colours act as albedo, and the material colour's alpha scales them. Depth testing is
    /// off and the render priority is raised, so the footprint draws over the terrain instead of
    /// being hidden by it.
    /// </summary>
    static StandardMaterial3D Mat(float alpha) { var m = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, VertexColorUseAsAlbedo = true, Transparency = BaseMaterial3D.TransparencyEnum.Alpha, CullMode = BaseMaterial3D.CullModeEnum.Disabled, NoDepthTest = true, AlbedoColor = new Color(1, 1, 1, alpha) }; m.RenderPriority = 11; return m; }
    /// <summary>
    /// Maps a plan-view point into Godot space: plan X stays X, the height becomes Y, and plan Y
    /// becomes negative Z.
    /// </summary>
    static Vector3 G(System.Numerics.Vector2 c, float h) => new(c.X, h, -c.Y);

    /// <summary>Multi-piece loadout (first piece is the main one, the rest extras). Clears the preview when empty.</summary>
    public void ShowPieces(IReadOnlyList<ExtraPiece> pieces, System.Func<System.Numerics.Vector2, float> ground) =>
        Show(pieces.Count == 0
            ? System.Array.Empty<Proposal>()
            : [new Proposal(pieces[0].Def, pieces[0].Pose, default, System.Array.Empty<Pass>())
                { Extras = new List<ExtraPiece>(pieces.Skip(1)) }], ground);

    public void Show(IReadOnlyList<Proposal> proposals, System.Func<System.Numerics.Vector2, float> ground)
    {
        // With no proposals, both meshes are cleared so an old footprint is not left on screen.
        if (proposals.Count == 0) { _fill.Mesh = null; _edge.Mesh = null; return; }
        var fv = new List<Vector3>(); var fc = new List<Color>(); var ev = new List<Vector3>(); var ec = new List<Color>();
        var fill = new Color(0.30f, 0.85f, 1f, 1f);
        // every piece of the loadout (main + extras)
        foreach (var (def, pose) in proposals.SelectMany(pr => pr.Extras.Select(x => (x.Def, x.Pose)).Prepend((pr.Def, pr.Pose))))
        { foreach (var poly in def.Polygons)
          {
            var wp = poly.Select(pose.ToWorld).ToArray();
            // Each vertex is lifted 0.35 above the ground sampled at its own plan position, so the
            // footprint follows uneven terrain.
            var hw = wp.Select(p => G(p, ground(p) + 0.35f)).ToArray();
            // Fans triangles out from the first vertex. For example, a quad with vertices 0 to 3
            // gives triangles 0-1-2 and 0-2-3, which is six vertices.
            for (int i = 1; i + 1 < hw.Length; i++) { fv.AddRange([hw[0], hw[i], hw[i + 1]]); for (int k = 0; k < 3; k++) fc.Add(fill); }
            // The modulo closes the loop: a quad gives segments 0-1, 1-2, 2-3 and 3-0, which is
            // eight vertices.
            for (int i = 0; i < hw.Length; i++) { ev.AddRange([hw[i], hw[(i + 1) % hw.Length]]); ec.Add(Colors.White); ec.Add(Colors.White); }
          } }
        _fill.Mesh = Build(Mesh.PrimitiveType.Triangles, fv, fc);
        _edge.Mesh = Build(Mesh.PrimitiveType.Lines, ev, ec);
    }
    static ArrayMesh Build(Mesh.PrimitiveType type, List<Vector3> v, List<Color> c)
    {
        var m = new ArrayMesh();
        // When there are no vertices, such as definitions without polygons, an empty mesh with no
        // surfaces is returned.
        if (v.Count == 0) return m;
        var arr = new Godot.Collections.Array(); arr.Resize((int)Mesh.ArrayType.Max);
        arr[(int)Mesh.ArrayType.Vertex] = v.ToArray(); arr[(int)Mesh.ArrayType.Color] = c.ToArray();
        MeshArrays.AddSurfaceArrays(m, type, arr, 0L); return m;
    }
}
