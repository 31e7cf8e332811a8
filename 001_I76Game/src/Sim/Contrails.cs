using System;
using System.Collections.Generic;
using System.Linq;
using I76.Sim;
using I76.Sim.Math;
using I76.Sim.Weapons;
using Godot;

namespace I76.Game.Sim;

/// <summary>Rocket and gun trails: every live round in the list is interpolated between sim
/// ticks and leaves a ring of stamped triangles, drawn as a tube per texture level. A round
/// that leaves the list stops stamping and drains four stamps per elapsed tick.</summary>
public partial class Contrails : Node3D
{
    /// <summary>Trail style index for a round kind, or -1 when the kind leaves no trail.</summary>
    public static int StyleOf(uint kind) =>
        kind switch { 2 => 0, 3 => 1, 8 => 2, 4 => 3, 7 => 4, 5 => 5, 20 or 22 => 6, _ => -1 };

    /// <summary>Texture name stem per style.</summary>
    private static readonly string[] Styles = { "xdu1", "xsh1", "xsr1", "xme1", "xmw1", "xmc1", "xxt1" };

    /// <summary>The only style drawn in modern mode, as fire.</summary>
    private const int ClusterStyle = 5;

    /// <summary>Most stamps a trail keeps.</summary>
    private const int Ring = 23;

    private readonly Dictionary<Round, Trail> _trails = new();
    private readonly Dictionary<string, StandardMaterial3D> _materials = new();
    private readonly Random _rand = new();
    private MeshInstance3D _mesh;
    private ImmediateMesh _im;
    private ShaderMaterial _fire;
    private float _t;
    /// <summary>The scene's 0..1 daylight value, passed to the fire shader.</summary>
    public float SceneLight { get; init; } = 1f;
    /// <summary>Sim-space origin subtracted before converting to Godot space.</summary>
    public required Func<System.Numerics.Vector3> Origin { get; init; }
    /// <summary>Texture lookup by name; null if it is not available.</summary>
    public required Func<string, Texture2D> Texture { get; init; }
    /// <summary>Last consumed tick.</summary>
    private int _lastTick = SimClock.Now;
    /// <summary>Cross-section triangle of the trail tube, in the round's right/up plane.</summary>
    private static readonly System.Numerics.Vector2[] Shape =
    {
        new(-0.173f, -0.1f), new(0.173f, -0.1f), new(0f, 0.2f),
    };
    private static readonly (int, int)[] Sides = { (2, 1), (1, 0), (0, 2) };

    /// <summary>A round's trail: its stamps, its head points and, in modern mode, its light.</summary>
    private sealed class Trail
    {
        public required int Style;
        /// <summary>Light at the head, modern mode only.</summary>
        public OmniLight3D Light;
        public readonly List<System.Numerics.Vector3[]> Tris = new();
        public readonly List<System.Numerics.Vector3> Pts = new();
        /// <summary>Roll, radians.</summary>
        public float Roll;
        /// <summary>Roll increment in degrees for the next stamp, 0..11.</summary>
        public int Step;
        /// <summary>Point the last stamp was taken at.</summary>
        public System.Numerics.Vector3 Last;
        /// <summary>The round has left the list and the trail is draining.</summary>
        public bool Gone;
    }

    public override void _Ready()
    {
        _im = new ImmediateMesh();
        _mesh = new MeshInstance3D { Mesh = _im, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        AddChild(_mesh);
    }

    /// <summary>Unshaded, two-sided, alpha-scissored material for a trail texture, cached by
    /// name. Null if the texture is not available.</summary>
    private StandardMaterial3D Material(string name)
    {
        if (_materials.TryGetValue(name, out var m))
        {
            return m;
        }

        var tex = Texture(name);
        return _materials[name] = tex == null ? null : new StandardMaterial3D
        {
            AlbedoTexture = tex,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor,
            AlphaScissorThreshold = 0.5f,
            TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest,
        };
    }

    /// <summary>Updates every trail from the current rounds and redraws. Rounds from
    /// <paramref name="predictedFrom"/> on are interpolated with
    /// <paramref name="predictedAlpha"/> instead of <paramref name="alpha"/>.</summary>
    public void Frame(IReadOnlyList<Round> rounds, float alpha, bool modern = false, int predictedFrom = int.MaxValue, float predictedAlpha = 1f)
    {
        // Stamps counts the sim ticks elapsed since the last frame and advances _lastTick, so new
        // stamps and draining happen only on frames where the sim has moved on.
        var stamps = SimClock.Take(ref _lastTick, 4);
        var seen = new HashSet<Round>();
        for (var round = 0; round < rounds.Count; round++)
        {
            var fl = rounds[round];
            var style = StyleOf(fl.Kind);
            if (style < 0 || (modern && style != ClusterStyle))
            {
                continue;
            }

            if (fl.Kind == 22 && fl.Settled)
            {
                continue;
            }

            seen.Add(fl);
            // Linear interpolation between the previous and current tick positions; alpha 0.25
            // with a 4 m move puts the point 1 m along.
            var at = fl.PrevPos + (fl.Pos - fl.PrevPos) * (round < predictedFrom ? alpha : predictedAlpha);
            if (!_trails.TryGetValue(fl, out var t))
            {
                // A random starting roll keeps trails fired together from showing identical
                // cross-sections.
                _trails[fl] = t = new Trail { Style = style, Roll = (float)(_rand.NextDouble() * 2 * Math.PI), Last = at };
                Stamp(t, fl, at);
            }
            else if (stamps != 0)
            {
                // A long gap is split by halving until every piece is at most 2 m.
                var dist = (at - t.Last).Length();
                // Example: a 9 m gap gives halves of 4.5 and 2.25, so subs doubles twice to 8 and
                // each piece is about 1.1 m.
                if (dist >= 2f)
                {
                    var subs = 2;
                    for (float d = dist * 0.5f; d > 2f; d *= 0.5f)
                    {
                        subs <<= 1;
                    }

                    // Starting at s = 1 skips t.Last, which already carries a stamp, and s = subs
                    // lands exactly on the new point.
                    for (var s = 1; s <= subs; s++)
                    {
                        Stamp(t, fl, System.Numerics.Vector3.Lerp(t.Last, at, (float)s / subs));
                    }
                }
                else
                {
                    Stamp(t, fl, at);
                }

                // Last only moves when stamps were taken, so frames without a new tick leave the
                // next gap measured from the last real stamp.
                t.Last = at;
            }
        }

        // Trails whose round is gone drain four stamps per tick and are dropped once
        // fewer than two remain.
        foreach (var (fl, t) in _trails.ToList())
        {
            if (!seen.Contains(fl))
            {
                t.Gone = true;
                // Tris and Pts are always added and removed together, so the same count can be
                // removed from both.
                var step = Math.Min(4 * stamps, t.Tris.Count);
                t.Tris.RemoveRange(0, step);
                t.Pts.RemoveRange(0, step);
                // Removal waits for a frame with a tick, so a trail with one stamp left keeps it
                // until the next tick.
                if (stamps > 0 && t.Tris.Count < 2)
                {
                    // The light has to be freed here, since the trail holding its only reference
                    // is about to be removed.
                    t.Light?.QueueFree();
                    _trails.Remove(fl);
                }
            }
        }

        if (modern)
        {
            DrawFire();
            return;
        }

        // Lights belong to the fire mode only.
        foreach (var t in _trails.Values)
        {
            if (t.Light != null)
            {
                t.Light.QueueFree();
                t.Light = null;
            }
        }

        Draw();
    }

    /// <summary>Adds one cross-section at <paramref name="at"/>, rolled about the round's
    /// axis. The first three styles advance their roll by Step degrees per stamp.</summary>
    private void Stamp(Trail t, Round r, System.Numerics.Vector3 at)
    {
        // Step grows by one degree per stamp up to 11, so a trail twists slowly at first and then
        // turns at a steady 11 degrees per stamp.
        if (t.Style < 3)
        {
            t.Roll += t.Step * (MathF.PI / 180f);
            t.Step = Math.Min(t.Step + 1, 11);
        }

        var (c, s) = (MathF.Cos(t.Roll), MathF.Sin(t.Roll));
        var right = r.Rot.Right;
        var up = r.Rot.Up;
        var tri = new System.Numerics.Vector3[3];
        for (var i = 0; i < 3; i++)
        {
            var p = Shape[i];
            // Rotates the cross-section point by Roll inside the round's right/up plane before
            // placing it around the stamp point.
            var (du, dv) = (p.X * c - p.Y * s, p.X * s + p.Y * c);
            tri[i] = at + right * du + up * dv;
        }

        t.Tris.Add(tri);
        t.Pts.Add(at);
        // Ring caps the stamps, so one trail never draws more than 22 segments and the oldest
        // stamp drops off first.
        if (t.Tris.Count > Ring)
        {
            t.Tris.RemoveAt(0);
            t.Pts.RemoveAt(0);
        }
    }

    private void Draw()
    {
        _im.ClearSurfaces();
        var origin = Origin();

        Vector3 G(System.Numerics.Vector3 v) => Coords.ToGodot(v - origin);

        // One surface per texture level and style.
        foreach (var level in new[] { 1, 2, 3 })
        {
            // Grouping by style lets every style use its own material, with a surface opened only
            // when some segment actually uses it.
            foreach (var group in _trails.Values.GroupBy(t => t.Style))
            {
                var mat = Material($"{Styles[group.Key]}_{level}01");
                if (mat == null)
                {
                    continue;
                }

                var open = false;
                foreach (var t in group)
                {
                    for (int stamp = t.Tris.Count, tri = 0; tri + 1 < stamp; tri++)
                    {
                        // The newest segment uses level 1, the oldest level 3, all others level 2.
                        var key = tri == stamp - 2 ? 1 : tri == 0 ? 3 : 2;
                        if (key != level)
                        {
                            continue;
                        }

                        // The surface opens lazily because an ImmediateMesh surface with no
                        // vertices must not be started and then ended.
                        if (!open)
                        {
                            _im.SurfaceBegin(Mesh.PrimitiveType.Triangles, mat);
                            open = true;
                        }

                        var (near, far) = (t.Tris[tri], t.Tris[tri + 1]);
                        // The tube's three sides between two consecutive stamps.
                        foreach (var (left, right) in Sides)
                        {
                            Quad(
                                G(near[left]), new Vector2(0, 1),
                                G(near[right]), new Vector2(0, 0),
                                G(far[right]), new Vector2(1, 0),
                                G(far[left]), new Vector2(1, 1));
                        }
                    }
                }

                if (open)
                {
                    _im.SurfaceEnd();
                }
            }
        }
    }

    private void Quad(Vector3 a, Vector2 ua, Vector3 b, Vector2 ub, Vector3 c, Vector2 uc, Vector3 d, Vector2 ud)
    {
        // The quad is split into the triangles a-b-c and a-c-d, which share the a-c diagonal.
        foreach (var (p, uv) in new[] { (a, ua), (b, ub), (c, uc), (a, ua), (c, uc), (d, ud) })
        {
            _im.SurfaceSetUV(uv);
            _im.SurfaceAddVertex(p);
        }
    }

    /// <summary>Drops every trail and its light.</summary>
    public void Clear()
    {
        foreach (var t in _trails.Values)
        {
            t.Light?.QueueFree();
        }

        _trails.Clear();
        _im.ClearSurfaces();
    }

    /// <summary>Modern mode: one camera-facing strip per trail with the fire shader, and a
    /// flickering light at each head, dimmed once the round is gone. UV.x runs 0..1 along
    /// the trail, UV2.x is the distance back from the head in metres.</summary>
    private void DrawFire()
    {
        _im.ClearSurfaces();
        _t = Time.GetTicksMsec() / 1000f;
        // The shader is loaded once, on the first fire frame, and reused after that.
        _fire ??= new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/cluster_fire.gdshader") };
        _fire.SetShaderParameter("daylight", SceneLight);
        var origin = Origin();
        var camPos = GetViewport().GetCamera3D()?.GlobalPosition ?? Vector3.Zero;

        var open = false;
        // Seed counts every trail, including the ones skipped, so a trail's flicker value can
        // change when trails earlier in the dictionary come or go.
        var seed = 0;

        foreach (var t in _trails.Values)
        {
            seed++;
            var n = t.Pts.Count;
            if (n < 2)
            {
                continue;
            }

            var pts = new Vector3[n];
            for (var i = 0; i < n; i++)
            {
                // Points are reversed so that index 0 is the newest stamp, the head, and along[]
                // measures back from it.
                pts[i] = Coords.ToGodot(t.Pts[n - 1 - i] - origin);
            }

            // Distance back from the head, in metres.
            var along = new float[n];
            for (var j = 1; j < n; j++)
            {
                along[j] = along[j - 1] + (pts[j] - pts[j - 1]).Length();
            }

            // The 0.01 floor keeps UV.x finite when every point falls in the same place.
            var total = Math.Max(along[n - 1], 0.01f);

            if (!open)
            {
                _im.SurfaceBegin(Mesh.PrimitiveType.Triangles, _fire);
                open = true;
            }

            // Per-trail value in the vertex colour's red channel to de-sync the trails.
            var col = new Color(seed * 0.6180339f % 1f, 0f, 0f, 1f);
            var side = new Vector3[n];
            void V(int i, int s)
            {
                _im.SurfaceSetColor(col);
                _im.SurfaceSetUV(new Vector2(along[i] / total, s));
                _im.SurfaceSetUV2(new Vector2(along[i], 0));
                _im.SurfaceAddVertex(pts[i] + side[i] * (s == 0 ? -1f : 1f));
            }

            // Side vector perpendicular to both the trail and the sightline; when they line
            // up, the previous point's side is reused.
            for (var i = 0; i < n; i++)
            {
                // The end points use one-sided differences, since the index is clamped to the
                // first or last point.
                var along_i = pts[Math.Max(i - 1, 0)] - pts[Math.Min(i + 1, n - 1)];
                var offAxis = along_i.Cross(camPos - pts[i]);
                // The side has length 1, so the strip is 2 m wide across the sightline.
                side[i] = offAxis.LengthSquared() > 1e-8f
                    ? offAxis.Normalized() * 1f
                    : i > 0 ? side[i - 1] : Vector3.Right * 1f;
            }

            for (var i = 0; i + 1 < n; i++)
            {
                V(i, 0); V(i, 1); V(i + 1, 0);
                V(i, 1); V(i + 1, 1); V(i + 1, 0);
            }
        }

        if (open)
        {
            _im.SurfaceEnd();
        }

        // Lights are made only for trails that have points, and they stay attached to the trail
        // until it is dropped or the mode changes.
        foreach (var t in _trails.Values)
        {
            if (t.Pts.Count == 0)
            {
                continue;
            }

            if (t.Light == null)
            {
                t.Light = new OmniLight3D
                {
                    LightColor = new Color(1.0f, 0.6f, 0.25f, 1f),
                    OmniRange = 25f,
                    ShadowEnabled = false,
                };
                AddChild(t.Light);
            }
        }

        foreach (var t in _trails.Values)
        {
            if (t.Pts.Count == 0)
            {
                continue;
            }

            // Roll works as a per-trail phase, so lights on different trails flicker out of step;
            // the factor stays between 0.48 and 1.12.
            var flicker = 0.8f + 0.2f * MathF.Sin(_t * 47f + t.Roll * 5f) + 0.12f * MathF.Sin(_t * 113f + t.Roll);
            t.Light.LightEnergy = (t.Gone ? 0.3f : 1.6f) * flicker;
            // Pts[^1] is the newest stamp, so the light sits at the head of the trail.
            t.Light.Position = Coords.ToGodot(t.Pts[^1] - origin);
        }
    }
}
