using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Sim.Weapons;

namespace I76.Game.Sim;

/// <summary>
/// Renders the active napalm pellets as textured triangles in world space, unshaded and
/// alpha-scissored, with no 3D light. The GPU pellet path draws them unless it is switched off,
/// in which case an immediate mesh is built here every frame.
/// </summary>
public partial class FlameStreams : Node3D
{
    /// <summary>Scene light handed to the GPU pellet path.</summary>
    public float SceneLight { get; init; } = 1f;

    private static readonly string[] Styles = { "xfl1", "xfm1", "xfh1" };
    private readonly Dictionary<string, StandardMaterial3D> _materials = new();

    public required Combat Combat { get; init; }
    public required Func<System.Numerics.Vector3> Origin { get; init; }
    public required Func<string, Godot.Texture2D?> Texture { get; init; }
    /// <summary>A vehicle's root node, or null when it has none.</summary>
    public Func<I76.Sim.Vehicles.Vehicle, Node3D?>? CarOf { get; init; }
    /// <summary>True to draw the pellets through the GPU path. Defaults to true when unset.</summary>
    public Func<bool>? Modern { get; init; }

    private NapalmModern _modern = null!;

    private ImmediateMesh _im = null!;
    private double _t;

    public override void _Ready()
    {
        _im = new ImmediateMesh();
        AddChild(new MeshInstance3D { Mesh = _im, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
        _modern = new NapalmModern { Name = "Modern", SceneLight = SceneLight };
        AddChild(_modern);
    }

    private StandardMaterial3D? Material(string name)
    {
        if (_materials.TryGetValue(name, out var m)) return m;
        var tex = Texture(name);
        m = tex is null ? null : new StandardMaterial3D
        {
            AlbedoTexture = tex, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled, Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor,
            AlphaScissorThreshold = 0.5f, TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest,
        };
        // A missing texture is cached as null too, so the lookup is not repeated each frame and
        // that style is skipped.
        return _materials[name] = m;
    }

    public override void _Process(double delta)
    {
        // _t accumulates time, but the flicker frame comes from the sim clock and not from _t.
        _t += delta;
        // The mesh is rebuilt from scratch every frame, even when nothing is drawn.
        _im.ClearSurfaces();

        bool modern = Modern?.Invoke() ?? true;
        if (!modern) _modern.Clear();                      // toggled off mid-stream: nothing we spawned is drawn

        // With the GPU path on, Update still runs with no flames, so the GPU path is handed an
        // empty list and can clear itself.
        if (Combat.Flames.Count == 0 && !modern) return;

        // The low two bits of the clock select frame 1 to 4, which becomes the last digit of the
        // texture name.
        int anim = SimClock.Now & 3;                      // flicker frame keyed to the sim clock
        System.Numerics.Vector3 era = Origin();

        var enriched = new List<(Flame f, Godot.Vector3[] v)>();
        foreach (var f in Combat.Flames)
        {
            int n = f.Count;
            var v = new Godot.Vector3[n * 3];
            // Points go through the owner's node when it is in the tree, otherwise they are taken
            // relative to the render origin.
            var parent = CarOf?.Invoke(f.Owner);
            bool live = parent is not null && parent.IsInsideTree();
            // Each flame holds Count cross-sections of three points, so Cross must hold at least
            // Count * 3 entries.
            for (int i = 0; i < n * 3; i++)
                v[i] = live && parent is not null
                    ? parent.GlobalTransform * Coords.ToGodot(f.OwnerRot.ToLocal(f.Cross[i] - f.OwnerPos))
                    : Coords.ToGodot(f.Cross[i] - era);
            enriched.Add((f, v));
        }

        // Once the pellet points are placed, the GPU path takes every flame and this frame builds
        // no CPU mesh, so the legacy passes below run only when Modern returns false.
        if (modern) { _modern.Update(delta, enriched); return; }   // legacy path below is the CPU-mesh fallback

        // The segments between consecutive cross-sections, in three passes: the last segment of
        // each pellet first, then the middle ones, then the first.
        foreach (int pass in new[] { 1, 2, 3 })
        {
            foreach (var grp in enriched.GroupBy(x => x.f.Style))
            {
                // Texture names are style, pass and frame, for example style 0, pass 2, frame 3
                // gives "xfl1_203". Style must index Styles, so it must be 0, 1 or 2.
                var mat = Material($"{Styles[grp.Key]}_{pass}0{anim + 1}");
                if (mat is null) continue;
                bool open = false;
                foreach (var (f, v) in grp)
                {
                    int n = f.Count;
                    for (int i = 0; i < n - 1; i++)
                    {
                        // A segment goes into one of three passes: the last segment of a pellet is
                        // pass 1, its first is pass 3, and all others are pass 2. With n = 2 the
                        // only segment is both last and first, and it goes in pass 1. With n = 4,
                        // segments 0, 1 and 2 go in passes 3, 2 and 1.
                        int ring = i == n - 2 ? 1 : i == 0 ? 3 : 2;
                        if (ring != pass) continue;
                        // A surface is opened only when a segment is drawn, because an empty
                        // SurfaceBegin/SurfaceEnd pair would be invalid.
                        if (!open) { _im.SurfaceBegin(Mesh.PrimitiveType.Triangles, mat); open = true; }
                        foreach (var (a, b) in Sides)
                        {
                            var A = v[i * 3 + a]; var B = v[i * 3 + b];
                            var C = v[(i + 1) * 3 + a]; var D = v[(i + 1) * 3 + b];
                            Quad(A, new Godot.Vector2(1, 1), B, new Godot.Vector2(1, 0), D, new Godot.Vector2(0, 0), C, new Godot.Vector2(0, 1));
                        }
                    }
                }
                if (open) _im.SurfaceEnd();
            }
        }

        // The cross-sections themselves: one triangle for each cross-section after the first.
        foreach (var grp in enriched.GroupBy(x => x.f.Style))
        {
            var mat = Material(Styles[grp.Key] + "_401");
            if (mat is null) continue;

            bool open = false;
            foreach (var (f, v) in grp)
                for (int i = 1; i < f.Count; i++)
                {
                    if (!open) { _im.SurfaceBegin(Mesh.PrimitiveType.Triangles, mat); open = true; }
                    Tri(v[i * 3], new Godot.Vector2(0, 0),
                        v[i * 3 + 1], new Godot.Vector2(1, 0),
                        v[i * 3 + 2], new Godot.Vector2(1, 1));
                }
            if (open) _im.SurfaceEnd();
        }
    }

    /// <summary>
    /// The three edges of a triangular cross-section, as pairs of vertex indices. v[i*3+k] is
    /// vertex k of cross-section i.
    /// </summary>
    private static readonly (int outward, int inward)[] Sides = { (0, 1), (1, 2), (2, 0) };

    private void Tri(Godot.Vector3 a, Godot.Vector2 ua, Godot.Vector3 b, Godot.Vector2 ub, Godot.Vector3 c, Godot.Vector2 uc)
    {
        _im.SurfaceSetUV(ua); _im.SurfaceAddVertex(a);
        _im.SurfaceSetUV(ub); _im.SurfaceAddVertex(b);
        _im.SurfaceSetUV(uc); _im.SurfaceAddVertex(c);
    }

    private void Quad(Godot.Vector3 a, Godot.Vector2 ua, Godot.Vector3 b, Godot.Vector2 ub, Godot.Vector3 c, Godot.Vector2 uc, Godot.Vector3 d, Godot.Vector2 ud)
    {
        // Culling is disabled on these materials, so winding doesn't matter.
        Tri(a, ua, b, ub, c, uc);
        Tri(a, ua, c, uc, d, ud);
    }
}
