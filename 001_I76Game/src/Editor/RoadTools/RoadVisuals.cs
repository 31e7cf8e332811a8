/*
 * Draws the road editor's overlays and previews under one Node3D: a textured preview of the edited
 * road, a grade-coloured ribbon, a selection ribbon, point handles, a snap marker and a ghost of a
 * planned stretch. The ribbon and marker materials are built once in the constructor, and each
 * Show method then replaces only its own mesh, instances or children. A null argument to a Show
 * method empties that overlay, and Clear relies on this to reset everything. The ribbon geometry
 * is shared by the grade, selection and stretch views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Godot;
using I76.Editor.Objects;
using I76.Editor.Roads;
using I76.Formats.Assembly;
using I76.Formats.Mission.Edit;
using I76.Game.Sim;
using I76.Game.World;
using Vector2 = System.Numerics.Vector2;
using Vector3 = Godot.Vector3;

namespace I76.Game.Editor.RoadTools;

public sealed partial class RoadVisuals : Node3D
{
    readonly MissionBuilder _builder;
    /// <summary>
    /// Read on each preview build, so the preview follows the current 1997 mode instead of a value
    /// fixed at construction.
    /// </summary>
    readonly Func<bool> _is1997;
    readonly MeshInstance3D _ribbon = new() { Name = "RoadGrade", CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
    readonly MeshInstance3D _selection = new() { Name = "RoadSelection", CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
    readonly MultiMeshInstance3D _handles = new() { Name = "RoadHandles", CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
    readonly MeshInstance3D _marker = new() { Name = "RoadSnap", CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Visible = false };
    readonly Node3D _stretch = new() { Name = "RoadStretch" };
    RoadNode? _preview;
    StandardMaterial3D? _ghostMat;
    bool _stretchAdded;

    public RoadVisuals(MissionBuilder builder, Func<bool> is1997)
    {
        _builder = builder; _is1997 = is1997; Name = "RoadTool";
        // Overlay(false) turns depth testing off, so these overlays draw through the terrain, and
        // RenderPriority 10 sorts them over other transparent geometry. The material's albedo
        // multiplies the vertex colours, so alpha 0.5 makes the grade bands half transparent.
        var m = Overlay(false); m.AlbedoColor = new Color(1, 1, 1, 0.5f); _ribbon.MaterialOverride = m;
        _selection.MaterialOverride = Overlay(false);
        AddChild(_ribbon); AddChild(_selection); AddChild(_handles); AddChild(_marker);
        _handles.Multimesh = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, UseColors = true,
            Mesh = new SphereMesh { Radius = 0.5f, Height = 1f, RadialSegments = 12, Rings = 6 } };
        _handles.MaterialOverride = Overlay(false, 1f);
        _marker.Mesh = new TorusMesh { InnerRadius = 0.8f, OuterRadius = 1f, Rings = 24, RingSegments = 6 };
        _marker.MaterialOverride = Overlay(false, 0.95f);
    }

    static StandardMaterial3D Overlay(bool depth, float alpha = 0.55f) => new()
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, VertexColorUseAsAlbedo = true,
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha, CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        NoDepthTest = !depth, AlbedoColor = new Color(1, 1, 1, alpha), RenderPriority = 10
    };

    /// <summary>
    /// Grade band colour: 0 gives green, 1 gives yellow, and any other value gives red.
    /// </summary>
    public static Color Band(int band) => band == 0 ? new(0.25f, 0.85f, 0.30f) : band == 1 ? new(1f, 0.82f, 0.20f) : new(0.95f, 0.25f, 0.20f);

    /// <summary>
    /// Builds one edge per road point, with both sides at heights[i], so heights needs at least as
    /// many entries as Points. Roads.Split yields (first, count) runs, and each run is copied into
    /// its own RoadPiece of the road's kind.
    /// </summary>
    public static List<RoadPiece> Pieces(RoadEdit road, IReadOnlyList<float> heights)
    {
        var edges = new RoadEdge[road.Points.Count];
        for (int i = 0; i < edges.Length; i++)
        {
            var p = road.Points[i];
            edges[i] = new RoadEdge(new System.Numerics.Vector3(p.Left.X, heights[i], p.Left.Y), new System.Numerics.Vector3(p.Right.X, heights[i], p.Right.Y));
        }
        var list = new List<RoadPiece>();
        foreach (var (f, c) in Roads.Split(edges.Length))
            list.Add(new RoadPiece(road.Kind, edges.AsSpan(f, c).ToArray()));
        return list;
    }

    public void ShowRoad(RoadEdit? road, IReadOnlyList<float>? heights)
    {
        // The old preview is removed on every call, so a call that returns early still leaves no
        // stale preview.
        _preview?.QueueFree(); _preview = null;
        if (road == null || heights == null || _builder.Resolver == null || _builder.Textures == null || _builder.RoadNames == null) return;
        // LightY is the light direction's Y scaled by the light's intensity.
        _preview = new RoadNode { Name = "RoadPreview", LightY = _builder.Light.Direction.Y * _builder.Light.Intensity, Ambient = _builder.Light.Ambient };
        _preview.Build(Pieces(road, heights), _builder.RoadNames, _builder.Resolver, _builder.Textures);
        _preview.SetMode1997(_is1997());
        AddChild(_preview);
    }

    public void SetMode1997(bool on) => _preview?.SetMode1997(on);

    /// <summary>
    /// Maps a plan position (x, y) and a height to Godot space with Z negated, e.g. (3, 4) at
    /// height 2 gives (3, 2, -4).
    /// </summary>
    static Vector3 G(Vector2 c, float h) => new(c.X, h, -c.Y);

    public static ArrayMesh Ribbon(IReadOnlyList<Vector2> centres, IReadOnlyList<float> heights, Func<int, Color> colour, float lift, float halfWidth)
    {
        var verts = new List<Vector3>(); var cols = new List<Color>();
        int n = centres.Count;
        Vector2 Tan(int k)
        {
            // Interior points use a central difference and the two ends use one-sided differences.
            // A near-zero tangent falls back to (0, 1), which avoids normalising a zero vector.
            var t = k == 0 ? centres[1] - centres[0] : k == n - 1 ? centres[k] - centres[k - 1] : centres[k + 1] - centres[k - 1];
            return t.LengthSquared() < 1e-9f ? new(0, 1) : Vector2.Normalize(t);
        }
        // (-t.Y, t.X) is the tangent turned left, e.g. tangent (1, 0) with halfWidth 5 puts L at
        // centre + (0, 5) and R at centre - (0, 5).
        Vector3 L(int k) { var t = Tan(k); return G(centres[k] + new Vector2(-t.Y, t.X) * halfWidth, heights[k] + lift); }
        Vector3 R(int k) { var t = Tan(k); return G(centres[k] - new Vector2(-t.Y, t.X) * halfWidth, heights[k] + lift); }
        // Each segment becomes two triangles with a single colour from colour(k). With fewer than
        // two centres the loop never runs, so Tan never reads centres[1].
        for (int k = 0; k + 1 < n; k++)
        {
            var c = colour(k);
            verts.AddRange(new[] { R(k), L(k), L(k + 1), R(k), L(k + 1), R(k + 1) });
            for (int i = 0; i < 6; i++) cols.Add(c);
        }
        var mesh = new ArrayMesh();
        // An empty vertex list returns a mesh with no surface, because no surface is added from
        // empty arrays.
        if (verts.Count == 0) return mesh;
        var arr = new Godot.Collections.Array();
        arr.Resize((int)Mesh.ArrayType.Max);
        arr[(int)Mesh.ArrayType.Vertex] = verts.ToArray();
        arr[(int)Mesh.ArrayType.Color] = cols.ToArray();
        MeshArrays.AddSurfaceArrays(mesh, Mesh.PrimitiveType.Triangles, arr);
        return mesh;
    }

    public void ShowGrade(IReadOnlyList<Vector2>? centres, IReadOnlyList<float>? heights, IReadOnlyList<float>? natural, float maxGrade)
    {
        if (centres == null || heights == null || natural == null || centres.Count < 2) { _ribbon.Mesh = null; return; }
        // natural may be shorter than the segment count, so the index is clamped to its last
        // entry.
        _ribbon.Mesh = Ribbon(centres, heights, i => Band(RoadGrade.Band(natural[Math.Min(i, natural.Count - 1)], maxGrade)), 0.25f, 5f);
    }

    public void ShowSelection(RoadEdit? road, Func<Vector2, float> ground, Color colour)
    {
        if (road == null) { _selection.Mesh = null; return; }
        var c = RoadBuilder.Centres(road);
        var h = c.Select(ground).ToArray();
        // Vertex alpha is forced to 1 and the material alpha of 0.38 sets the transparency. The
        // ribbon is lifted 0.30 and has a half width of 5.4, so it sits just above and outside the
        // grade ribbon (0.25, 5).
        colour.A = 1f;
        _selection.Mesh = Ribbon(c, h, _ => colour, 0.30f, 5.4f);
        ((StandardMaterial3D)_selection.MaterialOverride!).AlbedoColor = new Color(1, 1, 1, 0.38f);
    }

    public void ShowHandles(RoadEdit? road, Func<Vector2, float> ground, int selected, int hover, float scale)
    {
        var mm = _handles.Multimesh;
        if (road == null) { mm.InstanceCount = 0; return; }
        int n = road.Points.Count;
        // There is one handle per point. Size and colour take precedence in this order: selected,
        // then hover, then the two end points, then the rest.
        mm.InstanceCount = n;
        for (int i = 0; i < n; i++)
        {
            var p = road.Points[i].Centre;
            bool vertex = i == 0 || i == n - 1;
            float s = scale * (i == selected || i == hover ? 1.5f : vertex ? 1.25f : 1f);
            // A unit sphere of radius 0.5 raised 0.5 rests on the ground at scale 1.
            mm.SetInstanceTransform(i, new Transform3D(Basis.FromScale(new Vector3(s, s, s)), G(p, ground(p) + 0.5f)));
            mm.SetInstanceColor(i, i == selected ? new Color(1, 0.6f, 0.1f)
                : i == hover ? new Color(1, 1, 0.5f) : vertex ? new Color(0.4f, 0.9f, 1f) : new Color(1, 1, 1));
        }
    }

    public void ShowMarker(Vector2? at, float height, SnapKind kind, float scale)
    {
        // The marker is hidden when there is no position or the snap kind is None.
        if (at is not { } p || kind == SnapKind.None) { _marker.Visible = false; return; }
        _marker.Visible = true;
        var col = kind is SnapKind.Joint or SnapKind.Resume ? new Color(0.3f, 0.85f, 1f)
                : kind == SnapKind.Exit ? new Color(0.4f, 1f, 0.4f)
                : kind == SnapKind.Branch ? new Color(1f, 0.55f, 0.15f) : new Color(1f, 1f, 1f);
        // Joint and Resume snaps use a smaller cyan ring, and every other kind uses a larger one.
        float s = scale * (kind is SnapKind.Joint or SnapKind.Resume ? 0.55f : 1.1f);
        _marker.Transform = new Transform3D(Basis.FromScale(new Vector3(s, s, s)), G(p, height + 0.6f));
        ((StandardMaterial3D)_marker.MaterialOverride!).AlbedoColor = col with { A = 0.95f };
    }

    /// <summary>
    /// The stretch container joins the tree only on the first ShowStretch, so if that never
    /// happened it is freed here. Otherwise it would never be freed.
    /// </summary>
    public override void _ExitTree() { if (!_stretchAdded && GodotObject.IsInstanceValid(_stretch)) _stretch.Free(); }

    public void ShowStretch(StretchPlan? plan, Func<CatalogueItem, Mesh?> meshOf, Func<Vector2, float> ground)
    {
        if (!_stretchAdded) { AddChild(_stretch); _stretchAdded = true; }  // container joins the tree once
        // RemoveChild takes the old ghosts out of the tree at once, while QueueFree delays their
        // deletion until later.
        foreach (var c in _stretch.GetChildren()) { _stretch.RemoveChild(c); c.QueueFree(); }
        // A missing or failed plan leaves the container empty.
        if (plan == null || !plan.Ok) return;
        bool warn = plan.Warnings.Count > 0;
        (_ghostMat ??= new StandardMaterial3D { Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            EmissionEnabled = true, CullMode = BaseMaterial3D.CullModeEnum.Disabled }).AlbedoColor =
            warn ? new Color(1f, 0.82f, 0.30f, 0.6f) : new Color(0.4f, 1f, 0.45f, 0.6f);
        _ghostMat.Emission = warn ? new Color(0.4f, 0.28f, 0.04f) : new Color(0.1f, 0.35f, 0.12f);
        foreach (var p in plan.Pieces)
        {
            var mesh = meshOf(p.Item);
            // Pieces whose catalogue item has no mesh are skipped, and the rest of the plan is
            // still drawn.
            if (mesh == null) continue;
            var rot = RoadStructures.Rotation(p.Yaw, p.Pitch);
            _stretch.AddChild(new MeshInstance3D { Mesh = mesh, MaterialOverride = _ghostMat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Transform = Coords.ToGodot(rot, new System.Numerics.Vector3(p.Origin.X, p.OriginY, p.Origin.Y)) });
        }
        // A narrow deck line (half width 0.8, lift 0.12) coloured band 1 or band 0, drawn with the
        // grade ribbon's material.
        _stretch.AddChild(new MeshInstance3D { Mesh = Ribbon(plan.Samples, plan.Deck, _ => warn ? Band(1) : Band(0), 0.12f, 0.8f),
            MaterialOverride = _ribbon.MaterialOverride, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
        // Bridge posts: from the deck down to the ground, where the ground is well below the deck.
        if (plan.Mode == BuildMode.Bridge)
            foreach (var p in plan.Pieces.Skip(1))
            {
                float g = ground(p.Origin);
                // The first piece gets no post, and pieces less than 0.5 above the ground get none
                // either.
                if (p.OriginY - g < 0.5f) continue;
                // The post stands 5 units along the piece's yaw, e.g. yaw 0 puts it 5 units along
                // +X.
                var head = p.Origin + new Vector2(MathF.Cos(p.Yaw), -MathF.Sin(p.Yaw)) * 5f;
                // The box spans from the ground to the deck and is centred between them, e.g. deck
                // 12 and ground 4 give a box 8 high centred at 8.
                _stretch.AddChild(new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new(1.2f, p.OriginY - g, 1.2f) },
                    MaterialOverride = _ribbon.MaterialOverride, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    Position = G(head, (p.OriginY + g) / 2)
                });
            }
    }

    public void Clear()
    {
        // Each Show method is passed null so that it empties its own overlay, and the marker is
        // hidden directly.
        ShowStretch(null, _ => null, _ => 0f);
        ShowRoad(null, null); ShowGrade(null, null, null, 0); ShowSelection(null, _ => 0, Colors.White);
        ShowHandles(null, _ => 0, -1, -1, 1f); _marker.Visible = false;
    }
}
