// Stand-in for the Godot 4 engine (not the engine's code): 3D nodes. Node3D keeps a real local
// transform and composes global transforms through its parents; cameras, lights, meshes, particles,
// sprites and decals keep what they are given and draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Node3D : Node
{
    Transform3D _t = Transform3D.Identity;
    bool _visible = true;
    public Transform3D Transform { get => _t; set => _t = value; }
    public Vector3 Position { get => _t.Origin; set => _t.Origin = value; }
    public Basis Basis { get => _t.Basis; set => _t.Basis = value; }
    public Vector3 Scale
    {
        get => _t.Basis.GetScale();
        set { var r = _t.Basis.Orthonormalized(); _t.Basis = r * Basis.FromScale(value); }
    }
    public Vector3 Rotation
    {
        get => _t.Basis.GetEuler();
        set { var s = _t.Basis.GetScale(); _t.Basis = Basis.FromEuler(value) * Basis.FromScale(s); }
    }
    public Vector3 RotationDegrees
    {
        get { var r = Rotation; return new(Mathf.RadToDeg(r.X), Mathf.RadToDeg(r.Y), Mathf.RadToDeg(r.Z)); }
        set => Rotation = new(Mathf.DegToRad(value.X), Mathf.DegToRad(value.Y), Mathf.DegToRad(value.Z));
    }
    public Quaternion Quaternion { get => _t.Basis.GetRotationQuaternion(); set { var s = _t.Basis.GetScale(); _t.Basis = new Basis(value) * Basis.FromScale(s); } }
    /// <summary>
    /// This only stores the flag. Godot also emits visibility_changed and passes the change down to
    /// child nodes, and nothing of that happens here.
    /// </summary>
    public bool Visible { get => _visible; set { if (_visible == value) return; _visible = value; } }
    public bool TopLevel { get; set; }

    Node3D Parent3D => TopLevel ? null : GetParent() as Node3D;
    public Transform3D GlobalTransform
    {
        get => Parent3D is { } p ? p.GlobalTransform * _t : _t;
        set => _t = Parent3D is { } p ? p.GlobalTransform.AffineInverse() * value : value;
    }
    public Vector3 GlobalPosition
    {
        get => GlobalTransform.Origin;
        set { var g = GlobalTransform; g.Origin = value; GlobalTransform = g; }
    }
    public Basis GlobalBasis
    {
        get => GlobalTransform.Basis;
        set { var g = GlobalTransform; g.Basis = value; GlobalTransform = g; }
    }
    public void Show() => Visible = true;
    public void Hide() => Visible = false;
    public bool IsVisibleInTree()
    {
        for (Node n = this; n != null; n = n.GetParent()) if (n is Node3D d && !d.Visible) return false;
        return IsInsideTree();
    }
    public void LookAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        var g = GlobalTransform; var s = g.Basis.GetScale();
        g.Basis = Basis.LookingAt(target - g.Origin, up ?? Vector3.Up, useModelFront) * Basis.FromScale(s);
        GlobalTransform = g;
    }
    public void LookAtFromPosition(Vector3 position, Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        GlobalPosition = position; LookAt(target, up, useModelFront);
    }
    public void RotateY(float angle) => _t.Basis = new Basis(Vector3.Up, angle) * _t.Basis;
    public void Rotate(Vector3 axis, float angle) => _t.Basis = new Basis(axis, angle) * _t.Basis;
    public void RotateObjectLocal(Vector3 axis, float angle) => _t.Basis = _t.Basis * new Basis(axis, angle);
    public void Translate(Vector3 offset) => _t.Origin += _t.Basis * offset;
    public Vector3 ToLocal(Vector3 globalPoint) => GlobalTransform.AffineInverse() * globalPoint;
    public Vector3 ToGlobal(Vector3 localPoint) => GlobalTransform * localPoint;
    /// <summary>
    /// Every Node3D gets the same static World3D here, created on first call, even outside the
    /// tree. In Godot the world comes from the node's viewport, so separate viewports can hold
    /// separate worlds.
    /// </summary>
    internal World3D GetWorld3D() => _world ??= new World3D();
    static World3D _world;
}

public partial class World3D : Resource
{
    public Environment Environment { get; set; }
    public Rid Scenario { get; } = Rid.New();
    public Rid Space { get; } = Rid.New();
    internal PhysicsDirectSpaceState3D DirectSpaceState { get; } = new();
}

public partial class VisualInstance3D : Node3D
{
    public uint Layers { get; set; } = 1;
    public virtual Aabb GetAabb() => default;
}

public partial class GeometryInstance3D : VisualInstance3D
{
    public enum ShadowCastingSetting : long { Off, On, DoubleSided, ShadowsOnly }
    public enum GIModeEnum : long { Disabled, Static, Dynamic }
    readonly Dictionary<string, Variant> _params = new();
    public Material MaterialOverride { get; set; }
    public ShadowCastingSetting CastShadow { get; set; } = ShadowCastingSetting.On;
    public GIModeEnum GIMode { get; set; } = GIModeEnum.Static;
    public float Transparency { get; set; }
    public float ExtraCullMargin { get; set; }
    public Aabb CustomAabb { get; set; }
    public void SetInstanceShaderParameter(StringName name, Variant value) => _params[name] = value;
    public Variant GetInstanceShaderParameter(StringName name) => _params.TryGetValue(name, out var v) ? v : default;
}

public partial class MeshInstance3D : GeometryInstance3D
{
    readonly Dictionary<int, Material> _surf = new();
    public Mesh Mesh { get; set; }
    public void SetSurfaceOverrideMaterial(int surface, Material material) => _surf[surface] = material;
    public override Aabb GetAabb() => Mesh?.GetAabb() ?? default;
}

public partial class MultiMeshInstance3D : GeometryInstance3D
{
    public MultiMesh Multimesh { get; set; }
    public override Aabb GetAabb() => Multimesh?.GetAabb() ?? default;
}

public partial class Camera3D : Node3D
{
    public enum ProjectionType : long { Perspective, Orthogonal, Frustum }
    public enum KeepAspectEnum : long { Width, Height }
    public enum DopplerTrackingEnum : long { Disabled, IdleStep, PhysicsStep }
    bool _current;
    public bool Current { get => _current; set { if (value) MakeCurrent(); else _current = false; } }
    public float Fov { get; set; } = 75;
    public float Size { get; set; } = 1;
    public float Near { get; set; } = 0.05f;
    public float Far { get; set; } = 4000;
    public ProjectionType Projection { get; set; }
    public KeepAspectEnum KeepAspect { get; set; } = KeepAspectEnum.Height;
    public uint CullMask { get; set; } = 0xFFFFF;
    public Environment Environment { get; set; }
    public Compositor Compositor { get; set; }
    public DopplerTrackingEnum DopplerTracking { get; set; }
    public void MakeCurrent()
    {
        if (GetViewport() is { } vp) { var all = new List<Node>(); vp.Collect(all); foreach (var c in all.OfType<Camera3D>()) c._current = false; }
        _current = true;
    }
    public bool IsCurrent() => _current;
    /// <summary>
    /// When there is no viewport, the projection helpers below assume a 1280×720 view. Godot
    /// instead reports an error for a camera that is not inside the tree.
    /// </summary>
    Vector2 ViewSize => GetViewport()?.GetVisibleRect().Size ?? new Vector2(1280, 720);
    float TanHalf(Vector2 vs) { float t = MathF.Tan(Mathf.DegToRad(Fov) / 2); return KeepAspect == KeepAspectEnum.Height ? t : t * vs.Y / vs.X; }
    /// <summary>Screen point of a world point (perspective and orthogonal).</summary>
    public Vector2 UnprojectPosition(Vector3 worldPoint)
    {
        var vs = ViewSize; var l = GlobalTransform.AffineInverse() * worldPoint;
        if (Projection == ProjectionType.Orthogonal)
        {
            float hh = Size / 2 * (KeepAspect == KeepAspectEnum.Height ? 1 : vs.Y / vs.X);
            return new(vs.X / 2 + l.X / hh * vs.Y / 2, vs.Y / 2 - l.Y / hh * vs.Y / 2);
        }
        float th = TanHalf(vs), z = -l.Z;
        if (Math.Abs(z) < 1e-6f) z = 1e-6f;
        return new(vs.X / 2 + l.X / (z * th) * vs.Y / 2, vs.Y / 2 - l.Y / (z * th) * vs.Y / 2);
    }
    public bool IsPositionBehind(Vector3 worldPoint) => (GlobalTransform.AffineInverse() * worldPoint).Z > -Near;
    public Vector3 ProjectRayNormal(Vector2 screenPoint)
    {
        if (Projection == ProjectionType.Orthogonal) return -GlobalTransform.Basis.Z.Normalized();
        var vs = ViewSize; float th = TanHalf(vs);
        var l = new Vector3((screenPoint.X - vs.X / 2) / (vs.Y / 2) * th, -(screenPoint.Y - vs.Y / 2) / (vs.Y / 2) * th, -1);
        return (GlobalTransform.Basis * l).Normalized();
    }
    public Vector3 ProjectRayOrigin(Vector2 screenPoint)
    {
        if (Projection != ProjectionType.Orthogonal) return GlobalPosition;
        var vs = ViewSize; float hh = Size / 2;
        return GlobalTransform * new Vector3((screenPoint.X - vs.X / 2) / (vs.Y / 2) * hh, -(screenPoint.Y - vs.Y / 2) / (vs.Y / 2) * hh, 0);
    }
    /// <summary>
    /// This always returns an empty array. Godot's GetFrustum returns the six planes of the
    /// camera's view volume.
    /// </summary>
    public Godot.Collections.Array<Plane> GetFrustum() => new();
}

public partial class TorusMesh : PrimitiveMesh
{
    public float InnerRadius { get; set; } = 0.5f;
    public float OuterRadius { get; set; } = 1;
    public int Rings { get; set; } = 64;
    public int RingSegments { get; set; } = 32;
}


public partial class Light3D : VisualInstance3D
{
    public Color LightColor { get; set; } = Colors.White;
    public float LightEnergy { get; set; } = 1;
    public float LightSpecular { get; set; } = 0.5f;
    public uint LightCullMask { get; set; } = 0xFFFFFFFF;
    public bool ShadowEnabled { get; set; }
    public float ShadowBias { get; set; } = 0.1f;
    public float ShadowNormalBias { get; set; } = 1;
    public float ShadowBlur { get; set; } = 1;
    public bool DistanceFadeEnabled { get; set; }
    public float DistanceFadeBegin { get; set; } = 40;
    public float DistanceFadeLength { get; set; } = 10;
    public float DistanceFadeShadow { get; set; } = 50;
}

public partial class OmniLight3D : Light3D
{
    public enum ShadowMode : long { DualParaboloid, Cube }
    public float OmniRange { get; set; } = 5;
    public float OmniAttenuation { get; set; } = 1;
}

public partial class SpotLight3D : Light3D
{
    public float SpotRange { get; set; } = 5;
    public float SpotAttenuation { get; set; } = 1;
    public float SpotAngle { get; set; } = 45;
    public float SpotAngleAttenuation { get; set; } = 1;
}

public partial class DirectionalLight3D : Light3D
{
    public enum ShadowMode : long { Orthogonal, Parallel2Splits, Parallel4Splits }
    public ShadowMode DirectionalShadowMode { get; set; } = ShadowMode.Parallel4Splits;
    public float DirectionalShadowMaxDistance { get; set; } = 100;
}

public partial class GpuParticles3D : GeometryInstance3D
{
    public bool Emitting { get; set; } = true;
    public int Amount { get; set; } = 8;
    public double Lifetime { get; set; } = 1;
    public bool OneShot { get; set; }
    public float Explosiveness { get; set; }
    public bool LocalCoords { get; set; }
    public Aabb VisibilityAabb { get; set; } = new(new Vector3(-4, -4, -4), new Vector3(8, 8, 8));
    public Material ProcessMaterial { get; set; }
    public Mesh DrawPass1 { get; set; }
    public float AmountRatio { get; set; } = 1;
    /// <summary>
    /// keepSeed is ignored, and the only effect is setting Emitting. Godot also discards the
    /// particles already alive and starts the emission cycle over.
    /// </summary>
    public void Restart(bool keepSeed = false) => Emitting = true;
}

public partial class SpriteBase3D : GeometryInstance3D
{
    public enum AlphaCutMode : long { Disabled, Discard, OpaquePrepass, Hash }
    public enum DrawFlags : long { Transparent, Shaded, DoubleSided, DisableDepthTest, FixedSize, Max }
    public Vector2 Offset { get; set; }
    public bool FlipV { get; set; }
    public Color Modulate { get; set; } = Colors.White;
    public float PixelSize { get; set; } = 0.01f;
    public Vector3.Axis Axis { get; set; } = Vector3.Axis.Z;
    public BaseMaterial3D.BillboardModeEnum Billboard { get; set; }
    public bool Transparent { get; set; } = true;
    public bool Shaded { get; set; }
    public bool DoubleSided { get; set; } = true;
    public bool NoDepthTest { get; set; }
    public bool FixedSize { get; set; }
    public AlphaCutMode AlphaCut { get; set; }
    public BaseMaterial3D.TextureFilterEnum TextureFilter { get; set; } = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps;
    public int RenderPriority { get; set; }
}

public partial class Sprite3D : SpriteBase3D
{
    public Texture2D Texture { get; set; }
    public int Frame { get; set; }
}

public partial class Label3D : GeometryInstance3D
{
    public string Text { get; set; } = "";
    public Font Font { get; set; }
    public int FontSize { get; set; } = 32;
    public Color Modulate { get; set; } = Colors.White;
    public Color OutlineModulate { get; set; } = Colors.Black;
    public int OutlineSize { get; set; } = 12;
    public float PixelSize { get; set; } = 0.005f;
    public BaseMaterial3D.BillboardModeEnum Billboard { get; set; }
    public bool NoDepthTest { get; set; }
    public bool Shaded { get; set; }
    public bool DoubleSided { get; set; } = true;
    public bool FixedSize { get; set; }
    public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Center;
    public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Center;
    public int RenderPriority { get; set; }
    public int OutlineRenderPriority { get; set; } = -1;
}

public partial class Decal : VisualInstance3D
{
    public Vector3 Size { get; set; } = new(2, 2, 2);
    public Texture2D TextureAlbedo { get; set; }
    public Texture2D TextureNormal { get; set; }
    public Texture2D TextureEmission { get; set; }
    public Texture2D TextureOrm { get; set; }
    public Color Modulate { get; set; } = Colors.White;
    public float EmissionEnergy { get; set; } = 1;
    public float NormalFade { get; set; }
    public bool DistanceFadeEnabled { get; set; }
    public float DistanceFadeBegin { get; set; } = 40;
    public float DistanceFadeLength { get; set; } = 10;
    public uint CullMask { get; set; } = 0xFFFFF;
}

public partial class WorldEnvironment : Node
{
    public Environment Environment { get; set; }
    public Compositor Compositor { get; set; }
}
