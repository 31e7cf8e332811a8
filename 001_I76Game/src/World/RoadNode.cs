using System.Collections.Generic;
using Godot;
using I76.Formats.Assembly;
using I76.Game.Assets;
using I76.Game.Sim;

namespace I76.Game.World;

/// <summary>
/// Builds a track's road surface from its road pieces: one surface per
/// texture used by a piece. Points interleave left/right, so quad <c>i</c>
/// spans points <c>i..i+1</c>. A texture that can't be found draws no road
/// there; its name goes to <see cref="MissingTextures"/>.
/// </summary>
public partial class RoadNode : Node3D {
    private readonly List<ShaderMaterial> _materials = new();

    /// <summary>The local light's vertical factor.</summary>
    public float LightY { get; set; } = 0.2588f;

    public int Quads { get; private set; }

    public float Ambient { get; set; }

    /// <summary>Texture names that had no texture to draw with.</summary>
    public List<string> MissingTextures { get; } = new();

    /// <summary>
    /// Pieces with fewer than two points give no quads and no mesh. When `only` returns false for a
    /// quad index, that quad is skipped.
    /// </summary>
    public void Build(IReadOnlyList<RoadPiece> pieces, string[] names, TextureResolver resolver,
                      TextureFactory textures,
                      System.Func<RoadPiece, int, bool>? only = null) {
        // Materials are shared across pieces that use the same texture index.
        var shader = GD.Load<Shader>("res://Shaders/road.gdshader");
        var mats = new Dictionary<int, ShaderMaterial?>();
        ShaderMaterial? Material(int idx) {
            if (mats.TryGetValue(idx, out var m)) return m;
            m = null;
            var source = resolver.FindByStem(names[idx]);
            var entry = source == null ? null : textures.Get(source);
            if (entry != null) {
                m = new ShaderMaterial { Shader = shader };
                // LightY and Ambient are copied here, so later changes to the properties don't
                // reach materials already built.
                m.SetShaderParameter("light_y", LightY);
                m.SetShaderParameter("ambient", Ambient);
                m.SetShaderParameter("road_tex", entry.Texture);
                _materials.Add(m);
            } else MissingTextures.Add(names[idx]);
            // Null is cached too, so within one Build a missing texture is looked up and recorded
            // once per index, not once per quad. The cache is local, so another Build call can
            // record the same name again.
            return mats[idx] = m;
        }

        foreach (var piece in pieces) {
            // Vertices are stored relative to the piece's first left point, and the mesh instance
            // is placed there. This keeps vertex coordinates small.
            if (piece.Points.Length < 2) continue;
            var origin = Coords.ToGodot(piece.Points[0].Left);
            // Per-material geometry: each surface is its own texture's quads.
            var byMat = new Dictionary<ShaderMaterial, (List<Vector3> V, List<Vector2> U, List<Vector3> N)>();
            for (int i = 0; i + 1 < piece.Points.Length; i++) {
                if (only != null && !only(piece, i)) continue;
                var mat = Material(Roads.TextureIndex(piece.Kind, i, far: false));
                if (mat == null) continue;
                if (!byMat.TryGetValue(mat, out var g))
                    byMat[mat] = g = (new(), new(), new());
                var pr = Coords.ToGodot(piece.Points[i].Right) - origin;
                var pl = Coords.ToGodot(piece.Points[i].Left) - origin;
                var nr = Coords.ToGodot(piece.Points[i + 1].Left) - origin;
                var nx = Coords.ToGodot(piece.Points[i + 1].Right) - origin;
                // The normal always points up.
                var n = (nr - pr).Cross(pl - pr).Normalized();
                // Normalized gives unit length or zero for a degenerate quad. The negated test
                // also catches NaN, and both cases fall back to straight up.
                if (!(n.LengthSquared() > 0.5f)) n = Vector3.Up;
                if (n.Y < 0) n = -n;
                // These are two triangles, pr-pl-nr and pr-nr-nx. UVs run 0 to 1 across the road
                // and 0 to 1 along one quad.
                foreach (var (v, uv) in new[] {
                         (pr, new Vector2(0, 0)), (pl, new Vector2(1, 0)),
                         (nr, new Vector2(1, 1)), (pr, new Vector2(0, 0)),
                         (nr, new Vector2(1, 1)), (nx, new Vector2(0, 1))}) {
                    g.V.Add(v); g.U.Add(uv); g.N.Add(n);
                }
                // Counts only quads that were drawn. It keeps adding across Build calls.
                Quads++;
            }
            // A piece with nothing drawn gets no mesh instance.
            if (byMat.Count == 0) continue;
            var mesh = new ArrayMesh();
            foreach (var (mat, g) in byMat) {
                var arrays = new Godot.Collections.Array();
                arrays.Resize((int)Mesh.ArrayType.Max);
                arrays[(int)Mesh.ArrayType.Vertex] = g.V.ToArray();
                arrays[(int)Mesh.ArrayType.Normal] = g.N.ToArray();
                arrays[(int)Mesh.ArrayType.TexUV] = g.U.ToArray();
                MeshArrays.AddSurfaceArrays(mesh, Mesh.PrimitiveType.Triangles, arrays, 0);
                // The surface just added is always the last one.
                mesh.SurfaceSetMaterial(mesh.GetSurfaceCount() - 1, mat);
            }
            AddChild(new MeshInstance3D {
                Mesh = mesh, Position = origin,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            });
        }
    }

    /// <summary>Toggle every road material's <c>mode_1997</c> shader parameter.</summary>
    public void SetMode1997(bool on) {
        // Only materials whose texture was found are in this list.
        foreach (var m in _materials)
            m.SetShaderParameter("mode_1997", on);
    }
}
