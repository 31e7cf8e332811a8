using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Godot;
using I76.Editor.Paths;
using I76.Game.Editor.Objects;
using Vector2 = System.Numerics.Vector2;
using Vector3 = Godot.Vector3;

namespace I76.Game.Editor.PathTools
{
    /// <summary>
    /// The path overlay drawn straight into the map viewport: every path (each point a ball over a ribbon whose
    /// direction is a chevron at the middle of each run), the line being drawn with its next-point preview, a "you are
    /// here" marker, and a first-point label per path. Cheap retained geometry - any click or edit redraws it all.
    /// </summary>
    public sealed partial class PathVisuals : Node3D
    {
        private readonly Func<double, double, float> _ground;
        private readonly MeshInstance3D _lines = new() { Name = "PathLines", CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        private readonly MeshInstance3D _draft = new() { Name = "PathDraft", CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        private readonly MultiMeshInstance3D _points = new() { Name = "PathPoints", CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        private readonly MeshInstance3D _marker = new() { Name = "PathCursor", CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Visible = false };
        private readonly Node3D _labels = new() { Name = "PathLabels" };

        public PathVisuals(Func<double, double, float> ground)
        {
            _ground = ground;
            Name = "PathLayer";
            _lines.MaterialOverride = Overlay(0.9f);
            _draft.MaterialOverride = Overlay(0.95f);
            AddChild(_lines);
            AddChild(_draft);
            AddChild(_points);
            AddChild(_marker);
            AddChild(_labels);
            _points.Multimesh = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, UseColors = true,
                Mesh = new SphereMesh { Radius = 0.5f, Height = 1f, RadialSegments = 12, Rings = 6 },
            };
            _points.MaterialOverride = Overlay(1f);
            _marker.Mesh = new TorusMesh { InnerRadius = 0.8f, OuterRadius = 1f, Rings = 24, RingSegments = 6 };
            _marker.MaterialOverride = Overlay(0.95f);
        }

        /// <summary>Unshaded, see-through, drawn over the model with a cull mode that keeps it visible from below.</summary>
        private static StandardMaterial3D Overlay(float alpha) => new()
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, VertexColorUseAsAlbedo = true,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha, CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            NoDepthTest = true, AlbedoColor = new Color(1, 1, 1, alpha), RenderPriority = 12,
        };

        /// <summary>A stable hue per path, replaced by amber when selected.</summary>
        public static Color Colour(int first, bool selected)
        {
            // Multiplying by 0.618034 and keeping the fraction spreads consecutive first-point
            // indices around the hue circle, so neighbouring paths get well-separated colours that
            // stay the same between redraws.
            if (!selected) return Color.FromHsv(first * 0.618034f % 1f, 0.55f, 1f);
            return new Color(1f, 0.78f, 0.2f);
        }

        /// <summary>
        /// Maps a 2D map position to world space: X stays, height comes from the ground sampler
        /// plus a lift, and the second coordinate goes to negative Z.
        /// </summary>
        private Vector3 G(Vector2 c, float lift) => new(c.X, _ground(c.X, c.Y) + lift, -c.Y);

        /// <summary>Draw the set; <paramref name="scale"/> is the camera's metres per pixel so geometry stays legible.</summary>
        public void Show(IReadOnlyList<PathGroup> paths, int selected, int selPoint, int hoverPoint, int hoverPath, float scale, bool labels)
        {
            var v = new List<Vector3>();
            var c = new List<Color>();
            foreach (var g in paths)
            {
                bool sel = g.First == selected;
                var col = Colour(g.First, sel);
                if (!sel && g.First == hoverPath) col = col.Lightened(0.4f);
                col.A = sel ? 1f : 0.8f;
                AddLine(v, c, g.Points.Select(PathEdits.XZ).ToList(), col, scale * (sel ? 0.42f : 0.3f), scale);
            }
            _lines.Mesh = Mesh(v, c);

            var mm = _points.Multimesh;
            // The instance count must equal the total number of points across all paths, because
            // the loop below writes one transform and one colour per point using a single running
            // index.
            mm.InstanceCount = paths.Sum(p => p.Points.Count);
            int i = 0;
            foreach (var g in paths)
            {
                bool sel = g.First == selected;
                for (int k = 0; k < g.Points.Count; k++)
                {
                    var p = PathEdits.XZ(g.Points[k]);
                    // Ball size stacks three factors: selected paths are larger, the first point
                    // is 1.45 times bigger, and a selected or hovered point on the selected path
                    // is 1.5 times bigger again; selected, first and hovered gives scale times
                    // about 2.72.
                    float r = scale * (sel ? 1.25f : 0.9f) * (k == 0 ? 1.45f : 1f) * (sel && (k == selPoint || k == hoverPoint) ? 1.5f : 1f);
                    mm.SetInstanceTransform(i, new Transform3D(Basis.FromScale(new Vector3(r, r, r)), G(p, 0.4f)));
                    // On the selected path the chosen point beats the hovered point, and the
                    // hovered point beats the white first-point colour; other points take the path
                    // colour.
                    var b = sel && k == selPoint ? new Color(1f, 0.45f, 0.1f) : sel && k == hoverPoint ? new Color(1f, 1f, 0.55f) : k == 0 ? new Color(1f, 1f, 1f) : Colour(g.First, sel);
                    mm.SetInstanceColor(i, b);
                    i++;
                }
            }

            // Old labels are taken out of the tree at once and freed later, so they are gone even
            // when labels are off and the method returns early.
            foreach (var child in _labels.GetChildren(false)) { _labels.RemoveChild(child); child.QueueFree(); }
            if (!labels) return;
            foreach (var g in paths)
            {
                // Paths with no points get no label, since the label is placed at the first point.
                if (g.Points.Count == 0) continue;
                bool sel = g.First == selected;
                var text = MarkerView.Label(g.Label, sel ? new Color(1f, 0.85f, 0.35f) : Colour(g.First, false).Lightened(0.35f), 0, sel ? 0.0006f : 0.00045f);
                // The label rises with the camera scale so it stays clear of the enlarged
                // first-point ball.
                text.Position = G(PathEdits.XZ(g.Points[0]), 2.2f * scale + 1f);
                _labels.AddChild(text);
            }
        }

        /// <summary>Draw the points being placed and a looser preview line from the last one to the cursor.</summary>
        public void ShowDraft(IReadOnlyList<Vector2> points, Vector2? cursor, float scale)
        {
            // With nothing placed the draft mesh is removed instead of drawn empty.
            if (points == null || points.Count == 0) { _draft.Mesh = null; return; }
            var v = new List<Vector3>();
            var c = new List<Color>();
            var white = new Color(0.45f, 1f, 0.5f);
            AddLine(v, c, points, white, scale * 0.42f, scale);
            // The preview runs from the last placed point to the cursor, thinner and at 45% alpha,
            // and is drawn only when a cursor is given.
            if (cursor is { } to) AddLine(v, c, new[] { points[^1], to }, new Color(white, 0.45f), scale * 0.3f, scale);
            foreach (var p in points) AddBall(v, c, p, scale * 0.9f, white);
            _draft.Mesh = Mesh(v, c);
        }

        /// <summary>Set the "you are here" marker; null hides it.</summary>
        public void ShowMarker(Vector2? at, Color colour, float scale)
        {
            // A null position only hides the marker; its transform and colour are left as they
            // were.
            if (at is not { } p) { _marker.Visible = false; return; }
            _marker.Visible = true;
            _marker.Transform = new Transform3D(Basis.FromScale(new Vector3(scale * 1.1f, scale * 1.1f, scale * 1.1f)), G(p, 0.6f));
            ((StandardMaterial3D)_marker.MaterialOverride).AlbedoColor = new Color(colour, 0.95f);
        }

        public void Clear()
        {
            _lines.Mesh = null;
            _draft.Mesh = null;
            _points.Multimesh.InstanceCount = 0;
            _marker.Visible = false;
            foreach (var child in _labels.GetChildren(false)) { _labels.RemoveChild(child); child.QueueFree(); }
        }

        /// <summary>A ground-hugging ribbon along a polyline with, mid-way along each run, a chevron in the run's own colour
        /// pointing the way the path is to be driven.</summary>
        private void AddLine(List<Vector3> v, List<Color> c, IReadOnlyList<Vector2> pts, Color col, float half, float scale)
        {
            const float lift = 0.3f;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var a = pts[i];
                var d = pts[i + 1] - a;
                float L = d.Length();
                // Runs shorter than 1e-3 are skipped because dividing by their length would blow
                // up the direction and the side offset.
                if (L < 1e-3f) continue;
                var dir = d / L;
                var side = new Vector2(-dir.Y, dir.X) * half;
                // Each run is cut into pieces of about 6 units so the ribbon follows the ground
                // between points; a 30-unit run gives 5 pieces, and the count stays between 1 and
                // 400.
                int segs = Math.Clamp((int)(L / 6f), 1, 400);
                for (int s = 0; s < segs; s++)
                {
                    var p = a + d * (s / (float)segs);
                    var q = a + d * ((s + 1) / (float)segs);
                    var l0 = G(p + side, lift);
                    var l1 = G(p - side, lift);
                    var l2 = G(q + side, lift);
                    var l3 = G(q - side, lift);
                    // Two triangles per piece, with corners ordered so both share the l1-l2
                    // diagonal.
                    v.AddRange([l1, l0, l2, l1, l2, l3]);
                    for (int k = 0; k < 6; k++) c.Add(col);
                }

                // A direction arrow in the middle of every run - a triangle pointing along it, fully opaque.
                float arrow = MathF.Min(scale * 2.2f, L * 0.35f);
                if (arrow > 0.5f)
                {
                    // The chevron is centred on the run's midpoint: mid sits half an arrow ahead
                    // of it and tip half an arrow behind, so with scale 1 the arrow is 2.2 and
                    // spans 1.1 either side of the midpoint.
                    var mid = a + d * 0.5f + dir * arrow * 0.5f;
                    var tip = mid - dir * arrow;
                    var wing = new Vector2(-dir.Y, dir.X) * arrow * 0.6f;
                    v.AddRange([G(mid, lift + 0.05f), G(tip + wing, lift + 0.05f), G(tip - wing, lift + 0.05f)]);
                    for (int k = 0; k < 3; k++) c.Add(new Color(col, 1f));
                }
            }
        }

        /// <summary>The ball for a draft point, as a small flat diamond laid on the ground.</summary>
        private void AddBall(List<Vector3> v, List<Color> c, Vector2 p, float r, Color col)
        {
            const float lift = 0.4f;
            var n = new[] { G(p + new Vector2(r, 0), lift), G(p + new Vector2(0, r), lift), G(p - new Vector2(r, 0), lift), G(p - new Vector2(0, r), lift) };
            v.AddRange([n[0], n[1], n[2], n[0], n[2], n[3]]);
            for (int k = 0; k < 6; k++) c.Add(new Color(col, 1f));
        }

        private static ArrayMesh Mesh(List<Vector3> v, List<Color> c)
        {
            // Returns null for no geometry, so the mesh is cleared instead of building a surface
            // with no vertices.
            if (v.Count == 0) return null;
            var mesh = new ArrayMesh();
            var arrays = new Godot.Collections.Array();
            arrays.Resize((int)Godot.Mesh.ArrayType.Max);
            arrays[(int)Godot.Mesh.ArrayType.Vertex] = v.ToArray();
            arrays[(int)Godot.Mesh.ArrayType.Color] = c.ToArray();
            MeshArrays.AddSurfaceArrays(mesh, Godot.Mesh.PrimitiveType.Triangles, arrays);
            return mesh;
        }
    }
}
