// Stand-in for the Godot 4 engine (not the engine's code): materials, shaders, meshes, multimeshes,
// environments, the RenderingServer and the RenderingDevice types. They keep what they are given;
// nothing is drawn. There is no RenderingDevice (GetRenderingDevice is null, as on the compatibility renderer).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Shader : Resource
{
    public enum Mode : long { Spatial, CanvasItem, Particles, Sky, Fog }
    public string Code { get; set; } = "";
    /// <summary>The uniforms declared in the code, as dictionaries with "name".</summary>
    public Godot.Collections.Array GetShaderUniformList(bool getGroups = false)
    {
        var r = new Godot.Collections.Array();
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(Code, @"(?m)^\s*(?:global\s+|instance\s+)?uniform\s+\w+\s+(\w+)"))
            r.Add(new Godot.Collections.Dictionary { ["name"] = m.Groups[1].Value });
        return r;
    }
}

public partial class Material : Resource
{
    public int RenderPriority { get; set; }
    public Material NextPass { get; set; }
}

public partial class ShaderMaterial : Material
{
    readonly Dictionary<string, Variant> _p = new();
    public Shader Shader { get; set; }
    public void SetShaderParameter(StringName param, Variant value) => _p[param] = value;
    public Variant GetShaderParameter(StringName param) => _p.TryGetValue(param, out var v) ? v : default;
    public override Resource Duplicate(bool subresources = false) { var m = new ShaderMaterial { Shader = Shader, RenderPriority = RenderPriority, NextPass = NextPass }; foreach (var kv in _p) m._p[kv.Key] = kv.Value; return m; }
}

public partial class BaseMaterial3D : Material
{
    public enum TransparencyEnum : long { Disabled, Alpha, AlphaScissor, AlphaHash, AlphaDepthPrePass }
    public enum ShadingModeEnum : long { Unshaded, PerPixel, PerVertex }
    public enum CullModeEnum : long { Back, Front, Disabled }
    public enum BillboardModeEnum : long { Disabled, Enabled, FixedY, Particles }
    public enum TextureFilterEnum : long { Nearest, Linear, NearestWithMipmaps, LinearWithMipmaps, NearestWithMipmapsAnisotropic, LinearWithMipmapsAnisotropic, Max }
    public enum TextureParam : long { Albedo, Metallic, Roughness, Emission, Normal, Rim, Clearcoat, Flowmap, AmbientOcclusion, Heightmap, Subsurface, SubsurfaceTransmittance, Backlight, Refraction, Detail, DetailAlbedo, DetailNormal, Orm, Max }
    public enum Flags : long { DisableDepthTest, AlbedoFromVertexColor, SrgbVertexColor, UsePointSize, FixedSize, BillboardKeepScale, Uv1UseTriplanar, Uv2UseTriplanar, Uv1UseWorldTriplanar, Uv2UseWorldTriplanar, AoOnUv2, EmissionOnUv2, AlbedoTextureForceSrgb, DontReceiveShadows, DisableAmbientLight, UseShadowToOpacity, UseTextureRepeat, InvertHeightmap, SubsurfaceModeSkin, ParticleTrailsMode, AlbedoTextureMsdf, DisableFog, Max }
    readonly HashSet<Flags> _flags = new();
    readonly Dictionary<TextureParam, Texture2D> _tex = new();
    public TransparencyEnum Transparency { get; set; }
    public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
    public CullModeEnum CullMode { get; set; }
    public BillboardModeEnum BillboardMode { get; set; }
    public TextureFilterEnum TextureFilter { get; set; } = TextureFilterEnum.LinearWithMipmaps;
    public Color AlbedoColor { get; set; } = Colors.White;
    public Texture2D AlbedoTexture { get => GetTexture(TextureParam.Albedo); set => SetTexture(TextureParam.Albedo, value); }
    public bool VertexColorUseAsAlbedo { get => GetFlag(Flags.AlbedoFromVertexColor); set => SetFlag(Flags.AlbedoFromVertexColor, value); }
    public bool NoDepthTest { get => GetFlag(Flags.DisableDepthTest); set => SetFlag(Flags.DisableDepthTest, value); }
    public bool FixedSize { get => GetFlag(Flags.FixedSize); set => SetFlag(Flags.FixedSize, value); }
    public float AlphaScissorThreshold { get; set; } = 0.5f;
    public float Metallic { get; set; }
    public float Roughness { get; set; } = 1;
    public bool EmissionEnabled { get; set; }
    public Color Emission { get; set; } = Colors.Black;
    public float EmissionEnergyMultiplier { get; set; } = 1;
    public bool ProximityFadeEnabled { get; set; }
    public float ProximityFadeDistance { get; set; } = 1;
    public bool Grow { get; set; }
    void SetFlag(Flags flag, bool enable) { if (enable) _flags.Add(flag); else _flags.Remove(flag); }
    bool GetFlag(Flags flag) => _flags.Contains(flag);
    void SetTexture(TextureParam param, Texture2D texture) { if (texture == null) _tex.Remove(param); else _tex[param] = texture; }
    public Texture2D GetTexture(TextureParam param) => _tex.TryGetValue(param, out var t) ? t : null;
}
public partial class StandardMaterial3D : BaseMaterial3D { }

public partial class ParticleProcessMaterial : Material
{
    public enum EmissionShapeEnum : long { Point, Sphere, SphereSurface, Box, Points, DirectedPoints, Ring, Max }
    public enum ParticleFlags : long { AlignYToVelocity, RotateY, DisableZ, DampingAsFriction, Max }
    public enum Parameter : long { InitialLinearVelocity, AngularVelocity, OrbitVelocity, LinearAccel, RadialAccel, TangentialAccel, Damping, Angle, Scale, HueVariation, AnimSpeed, AnimOffset, Max }
    readonly HashSet<ParticleFlags> _flags = new();
    public EmissionShapeEnum EmissionShape { get; set; }
    public float EmissionSphereRadius { get; set; } = 1;
    public Vector3 EmissionBoxExtents { get; set; } = Vector3.One;
    public Vector3 Direction { get; set; } = new(1, 0, 0);
    public float Spread { get; set; } = 45;
    public Vector3 Gravity { get; set; } = new(0, -9.8f, 0);
    public float InitialVelocityMin { get; set; }
    public float InitialVelocityMax { get; set; }
    public float AngularVelocityMin { get; set; }
    public float AngularVelocityMax { get; set; }
    public float DampingMin { get; set; }
    public float DampingMax { get; set; }
    public float AngleMin { get; set; }
    public float AngleMax { get; set; }
    public float ScaleMin { get; set; } = 1;
    public float ScaleMax { get; set; } = 1;
    public Texture2D ScaleCurve { get; set; }
    public Color Color { get; set; } = Colors.White;
    public Texture2D ColorRamp { get; set; }
    public Texture2D ColorInitialRamp { get; set; }
    public Vector3 EmissionShapeOffset { get; set; }
    public double LifetimeRandomness { get; set; }
    public bool TurbulenceEnabled { get; set; }
    public void SetParticleFlag(ParticleFlags flag, bool enable) { if (enable) _flags.Add(flag); else _flags.Remove(flag); }
}

public partial class Mesh : Resource
{
    public enum PrimitiveType : long { Points, Lines, LineStrip, Triangles, TriangleStrip }
    public enum ArrayType : long { Vertex, Normal, Tangent, Color, TexUV, TexUV2, Custom0, Custom1, Custom2, Custom3, Bones, Weights, Index, Max }
    public enum ArrayCustomFormat : long { RgbaUnorm8, RgbaSnorm8, RgHalf, RgbaHalf, RFloat, RgFloat, RgbFloat, RgbaFloat, Max }
    [Flags]
    public enum ArrayFormat : ulong
    {
        FormatVertex = 1, FormatNormal = 2, FormatTangent = 4, FormatColor = 8, FormatTexUV = 16, FormatTexUV2 = 32, FormatCustom0 = 64,
        FormatCustom1 = 128, FormatCustom2 = 256, FormatCustom3 = 512, FormatBones = 1024, FormatWeights = 2048, FormatIndex = 4096,
        FormatBlendShapeMask = 7, FormatCustomBase = 13, FormatCustomBits = 3, FormatCustom0Shift = 13, FormatCustom1Shift = 16,
        FormatCustom2Shift = 19, FormatCustom3Shift = 22, FormatCustomMask = 7, CompressFlagsBase = 25,
        FlagUse2DVertices = 33554432, FlagUseDynamicUpdate = 67108864, FlagUse8BoneWeights = 134217728, FlagUsesEmptyVertexArray = 268435456, FlagCompressAttributes = 536870912,
    }
    public virtual int GetSurfaceCount() => 0;
    public virtual Material SurfaceGetMaterial(int surfIdx) => null;
    public virtual void SurfaceSetMaterial(int surfIdx, Material material) { }
    public virtual Godot.Collections.Array SurfaceGetArrays(int surfIdx) => new();
    public virtual Aabb GetAabb() => default;
}

public partial class ArrayMesh : Mesh
{
    sealed class Surface
    {
        public PrimitiveType Prim;
        public Godot.Collections.Array Arrays;
        public Material Mat;
        public ArrayFormat Flags;
        public string Name = "";
    }
    readonly List<Surface> _s = new();
    public Aabb CustomAabb { get; set; }
    public void AddSurfaceFromArrays(PrimitiveType primitive, Godot.Collections.Array arrays, Godot.Collections.Array<Godot.Collections.Array> blendShapes = null, Godot.Collections.Dictionary lods = null, ArrayFormat flags = 0)
        => _s.Add(new Surface { Prim = primitive, Arrays = new Godot.Collections.Array(arrays), Flags = flags });
    public override int GetSurfaceCount() => _s.Count;
    public override Material SurfaceGetMaterial(int surfIdx) => surfIdx < _s.Count ? _s[surfIdx].Mat : null;
    public override void SurfaceSetMaterial(int surfIdx, Material material) { if (surfIdx < _s.Count) _s[surfIdx].Mat = material; }
    public override Godot.Collections.Array SurfaceGetArrays(int surfIdx) => new(_s[surfIdx].Arrays);
    public PrimitiveType SurfaceGetPrimitiveType(int surfIdx) => _s[surfIdx].Prim;
    public void ClearSurfaces() => _s.Clear();
    public override Aabb GetAabb()
    {
        if (CustomAabb != default) return CustomAabb;
        Aabb? box = null;
        foreach (var s in _s)
            if (s.Arrays.Count > 0 && s.Arrays[0].Obj is Vector3[] vs)
                foreach (var v in vs) box = box is { } b ? b.Expand(v) : new Aabb(v, Vector3.Zero);
        return box ?? default;
    }
}

public partial class PrimitiveMesh : Mesh
{
    public Material Material { get; set; }
    public Aabb CustomAabb { get; set; }
    public override int GetSurfaceCount() => 1;
    public override Material SurfaceGetMaterial(int surfIdx) => Material;
    public override void SurfaceSetMaterial(int surfIdx, Material material) => Material = material;
}
public partial class QuadMesh : PrimitiveMesh
{
    public Vector2 Size { get; set; } = Vector2.One;
    public Vector3 CenterOffset { get; set; }
    public PlaneMesh.OrientationEnum Orientation { get; set; } = PlaneMesh.OrientationEnum.Z;
    public override Aabb GetAabb() => new(new Vector3(-Size.X / 2, -Size.Y / 2, 0) + CenterOffset, new Vector3(Size.X, Size.Y, 0));
}
public partial class PlaneMesh : PrimitiveMesh
{
    public enum OrientationEnum : long { X, Y, Z }
    public Vector2 Size { get; set; } = new(2, 2);
    public Vector3 CenterOffset { get; set; }
    public OrientationEnum Orientation { get; set; } = OrientationEnum.Y;
}
public partial class BoxMesh : PrimitiveMesh
{
    public Vector3 Size { get; set; } = Vector3.One;
    public override Aabb GetAabb() => new(-Size / 2, Size);
}
public partial class SphereMesh : PrimitiveMesh
{
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 1;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 32;
    public override Aabb GetAabb() => new(new Vector3(-Radius, -Height / 2, -Radius), new Vector3(2 * Radius, Height, 2 * Radius));
}
public partial class CylinderMesh : PrimitiveMesh
{
    public float TopRadius { get; set; } = 0.5f;
    public float BottomRadius { get; set; } = 0.5f;
    public float Height { get; set; } = 2;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 4;
}

public partial class ImmediateMesh : Mesh
{
    readonly List<(PrimitiveType prim, List<Vector3> verts, Material mat)> _s = new();
    List<Vector3> _cur; PrimitiveType _prim; Material _mat;
    public void SurfaceBegin(PrimitiveType primitive, Material material = null) { _cur = new(); _prim = primitive; _mat = material; }
    public void SurfaceSetColor(Color color) { }
    public void SurfaceSetUV(Vector2 uv) { }
    public void SurfaceSetUV2(Vector2 uv2) { }
    public void SurfaceAddVertex(Vector3 vertex) => _cur?.Add(vertex);
    public void SurfaceEnd() { if (_cur != null) _s.Add((_prim, _cur, _mat)); _cur = null; }
    public void ClearSurfaces() => _s.Clear();
    public override int GetSurfaceCount() => _s.Count;
    public override Material SurfaceGetMaterial(int surfIdx) => _s[surfIdx].mat;
    public override Aabb GetAabb()
    {
        Aabb? box = null;
        foreach (var s in _s) foreach (var v in s.verts) box = box is { } b ? b.Expand(v) : new Aabb(v, Vector3.Zero);
        return box ?? default;
    }
}

public partial class SurfaceTool : RefCounted
{
    readonly List<Vector3> _v = new(), _n = new(); readonly List<Color> _c = new(); readonly List<Vector2> _uv = new();
    Color? _color; Vector3? _normal; Vector2? _tuv;
    Mesh.PrimitiveType _prim;
    public void Begin(Mesh.PrimitiveType primitive) { Clear(); _prim = primitive; }
    public void Clear() { _v.Clear(); _n.Clear(); _c.Clear(); _uv.Clear(); _color = null; _normal = null; _tuv = null; }
    public void SetColor(Color color) => _color = color;
    public void SetNormal(Vector3 normal) => _normal = normal;
    public void SetUV(Vector2 uv) => _tuv = uv;
    public void AddVertex(Vector3 vertex)
    {
        _v.Add(vertex);
        if (_color is { } c) _c.Add(c);
        if (_normal is { } n) _n.Add(n);
        if (_tuv is { } t) _uv.Add(t);
    }
    public void Index() { }
    Godot.Collections.Array CommitToArrays()
    {
        var a = new Godot.Collections.Array(); a.Resize((int)Mesh.ArrayType.Max);
        a[(int)Mesh.ArrayType.Vertex] = _v.ToArray();
        if (_n.Count == _v.Count && _n.Count > 0) a[(int)Mesh.ArrayType.Normal] = _n.ToArray();
        if (_c.Count == _v.Count && _c.Count > 0) a[(int)Mesh.ArrayType.Color] = _c.ToArray();
        if (_uv.Count == _v.Count && _uv.Count > 0) a[(int)Mesh.ArrayType.TexUV] = _uv.ToArray();
        return a;
    }
    public ArrayMesh Commit(ArrayMesh existing = null, ulong flags = 0)
    {
        var m = existing ?? new ArrayMesh();
        m.AddSurfaceFromArrays(_prim, CommitToArrays());
        return m;
    }
}

public partial class MultiMesh : Resource
{
    public enum TransformFormatEnum : long { Transform2D, Transform3D }
    Transform3D[] _t = Array.Empty<Transform3D>();
    Color[] _c = Array.Empty<Color>(), _d = Array.Empty<Color>();
    int _count;
    public TransformFormatEnum TransformFormat { get; set; }
    public bool UseColors { get; set; }
    public bool UseCustomData { get; set; }
    public Mesh Mesh { get; set; }
    public Aabb CustomAabb { get; set; }
    public int VisibleInstanceCount { get; set; } = -1;
    public int InstanceCount
    {
        get => _count;
        set { _count = value; Array.Resize(ref _t, value); Array.Resize(ref _c, value); Array.Resize(ref _d, value); for (int i = 0; i < value; i++) _t[i] = Transform3D.Identity; }
    }
    public float[] Buffer
    {
        get
        {
            int stride = 12 + (UseColors ? 4 : 0) + (UseCustomData ? 4 : 0); var b = new float[_count * stride];
            for (int i = 0; i < _count; i++)
            {
                var t = _t[i]; int o = i * stride;
                b[o] = t.Basis.X.X; b[o + 1] = t.Basis.Y.X; b[o + 2] = t.Basis.Z.X; b[o + 3] = t.Origin.X;
                b[o + 4] = t.Basis.X.Y; b[o + 5] = t.Basis.Y.Y; b[o + 6] = t.Basis.Z.Y; b[o + 7] = t.Origin.Y;
                b[o + 8] = t.Basis.X.Z; b[o + 9] = t.Basis.Y.Z; b[o + 10] = t.Basis.Z.Z; b[o + 11] = t.Origin.Z; o += 12;
                if (UseColors) { b[o] = _c[i].R; b[o + 1] = _c[i].G; b[o + 2] = _c[i].B; b[o + 3] = _c[i].A; o += 4; }
                if (UseCustomData) { b[o] = _d[i].R; b[o + 1] = _d[i].G; b[o + 2] = _d[i].B; b[o + 3] = _d[i].A; }
            }
            return b;
        }
        set
        {
            int stride = 12 + (UseColors ? 4 : 0) + (UseCustomData ? 4 : 0);
            for (int i = 0; i < _count && (i + 1) * stride <= value.Length; i++)
            {
                int o = i * stride;
                _t[i] = new Transform3D(new Vector3(value[o], value[o + 4], value[o + 8]), new Vector3(value[o + 1], value[o + 5], value[o + 9]),
                    new Vector3(value[o + 2], value[o + 6], value[o + 10]), new Vector3(value[o + 3], value[o + 7], value[o + 11])); o += 12;
                if (UseColors) { _c[i] = new Color(value[o], value[o + 1], value[o + 2], value[o + 3]); o += 4; }
                if (UseCustomData) _d[i] = new Color(value[o], value[o + 1], value[o + 2], value[o + 3]);
            }
        }
    }
    public void SetInstanceTransform(int instance, Transform3D transform) => _t[instance] = transform;
    public Transform3D GetInstanceTransform(int instance) => _t[instance];
    public void SetInstanceColor(int instance, Color color) => _c[instance] = color;
    public void SetInstanceCustomData(int instance, Color customData) => _d[instance] = customData;
    public Aabb GetAabb()
    {
        if (CustomAabb != default) return CustomAabb;
        var mb = Mesh?.GetAabb() ?? default; Aabb? box = null;
        for (int i = 0; i < _count; i++) { var b = _t[i] * mb; box = box is { } x ? x.Merge(b) : b; }
        return box ?? default;
    }
}

public partial class Environment : Resource
{
    public enum BGMode : long { ClearColor, Color, Sky, Canvas, Keep, CameraFeed, Max }
    public enum AmbientSource : long { Bg, Disabled, Color, Sky }
    public enum ReflectionSource : long { Bg, Disabled, Sky }
    public enum ToneMapper : long { Linear, Reinhardt, Filmic, Aces, Agx }
    public BGMode BackgroundMode { get; set; }
    public Color BackgroundColor { get; set; } = Colors.Black;
    public Sky Sky { get; set; }
    public AmbientSource AmbientLightSource { get; set; }
    public Color AmbientLightColor { get; set; } = Colors.Black;
    public float AmbientLightEnergy { get; set; } = 1;
    public ReflectionSource ReflectedLightSource { get; set; }
    public ToneMapper TonemapMode { get; set; }
    public bool FogEnabled { get; set; }
    public bool GlowEnabled { get; set; }
    public float GlowIntensity { get; set; } = 0.8f;
    public float GlowBloom { get; set; }
    public bool SsaoEnabled { get; set; }
    public bool AdjustmentEnabled { get; set; }
    public float AdjustmentBrightness { get; set; } = 1;
    public Texture AdjustmentColorCorrection { get; set; }
}

public partial class Sky : Resource
{
    public enum ProcessModeEnum : long { Automatic, Quality, Incremental, Realtime }
    public Material SkyMaterial { get; set; }
    public ProcessModeEnum ProcessMode { get; set; }
}
public partial class ProceduralSkyMaterial : Material
{
    public float SkyEnergyMultiplier { get; set; } = 1;
    public Color SkyTopColor { get; set; }
    public Color SkyHorizonColor { get; set; }
    public Color GroundBottomColor { get; set; }
    public Color GroundHorizonColor { get; set; }
}

public partial class Compositor : Resource
{
    public Godot.Collections.Array<CompositorEffect> CompositorEffects { get; set; } = new();
}

public partial class CompositorEffect : Resource
{
    public enum EffectCallbackTypeEnum : long { PreOpaque, PostOpaque, PostSky, PreTransparent, PostTransparent, Max }
    public bool Enabled { get; set; } = true;
    public EffectCallbackTypeEnum EffectCallbackType { get; set; } = EffectCallbackTypeEnum.PostTransparent;
    public bool AccessResolvedDepth { get; set; }
    public virtual void _RenderCallback(int effectCallbackType, RenderData renderData) { }
}

public partial class RenderData : GodotObject
{
    public RenderSceneBuffers GetRenderSceneBuffers() => null;
    public RenderSceneData GetRenderSceneData() => null;
}
public partial class RenderSceneBuffers : RefCounted { }
public partial class RenderSceneBuffersRD : RenderSceneBuffers
{
    public Vector2I GetInternalSize() => default;
    public RenderingServer.ViewportMsaa GetMsaa3D() => RenderingServer.ViewportMsaa.Disabled;
    public Rid GetTexture(StringName context, StringName name) => default;
    public Rid GetDepthTexture(bool msaa = false) => default;
}
public partial class RenderSceneData : GodotObject
{
    public Transform3D GetCamTransform() => Transform3D.Identity;
    public Projection GetCamProjection() => Projection.Identity;
}
public static partial class UniformSetCacheRD
{
    public static Rid GetCache(Rid shader, uint set, Godot.Collections.Array<RDUniform> uniforms) => default;
}

/// <summary>The rendering server: keeps global shader parameters and answers queries about a renderer that draws nothing.</summary>
public static partial class RenderingServer
{
    public enum ViewportMsaa : long { Disabled, Msaa2X, Msaa4X, Msaa8X, Max }
    public enum ShadowQuality : long { Hard, SoftVeryLow, SoftLow, SoftMedium, SoftHigh, SoftUltra, Max }
    public class SignalName
    {
        public static readonly StringName FramePostDraw = "frame_post_draw";
    }
    sealed class Server : GodotObject { }
    public static GodotObject Singleton { get; } = new Server();
    static readonly Dictionary<string, Variant> _globals = new();
    public static event Action FramePostDraw { add => Singleton.On(SignalName.FramePostDraw, value); remove => Singleton.Off(SignalName.FramePostDraw, value); }
    public static void GlobalShaderParameterSet(StringName name, Variant value) => _globals[name] = value;
    public static Godot.Collections.Array<Godot.Collections.Dictionary> GetShaderParameterList(Rid shader) => new();
    public static bool HasOsFeature(string feature) => feature is "s3tc" or "bptc";
    public static RenderingDevice GetRenderingDevice() => null;
    public static Rid TextureGetRdTexture(Rid texture, bool srgb = false) => default;
    public static string GetCurrentRenderingMethod() => "gl_compatibility";
    public static string GetCurrentRenderingDriverName() => "none";
    public static string GetVideoAdapterName() => "Stand-in (no GPU)";
    public static string GetVideoAdapterVendor() => "Stand-in";
    public static string GetVideoAdapterApiVersion() => "0";
    public static void ViewportSetMeasureRenderTime(Rid viewport, bool enable) { }
    public static double ViewportGetMeasuredRenderTimeCpu(Rid viewport) => 0;
    public static double ViewportGetMeasuredRenderTimeGpu(Rid viewport) => 0;
    public static double GetFrameSetupTimeCpu() => 0;
    public static void DirectionalShadowAtlasSetSize(int size, bool is16Bits) { }
    public static void DirectionalSoftShadowFilterSetQuality(ShadowQuality quality) { }
    public static void SetDefaultClearColor(Color color) { }
    public static void ForceSync() { }
    public static void FreeRid(Rid rid) { }
}

/// <summary>The RenderingDevice API's shape: not available here (GetRenderingDevice returns null).</summary>
public partial class RenderingDevice : GodotObject
{
    public enum DataFormat : long { R8Unorm = 9, R8G8B8A8Unorm = 37, R16G16B16A16Sfloat = 97, R32Sfloat = 100, R32G32B32A32Sfloat = 109, D32Sfloat = 126 }
    [Flags] public enum TextureUsageBits : long { SamplingBit = 1, ColorAttachmentBit = 2, DepthStencilAttachmentBit = 4, StorageBit = 8, StorageAtomicBit = 16, CpuReadBit = 32, CanUpdateBit = 64, CanCopyFromBit = 128, CanCopyToBit = 256, InputAttachmentBit = 512 }
    public enum TextureSamples : long { Samples1, Samples2, Samples4, Samples8, Samples16, Samples32, Samples64 }
    public enum SamplerFilter : long { Nearest, Linear }
    public enum SamplerRepeatMode : long { Repeat, MirroredRepeat, ClampToEdge, ClampToBorder, MirrorClampToEdge }
    public enum UniformType : long { Sampler, SamplerWithTexture, Texture, Image, TextureBuffer, SamplerWithTextureBuffer, ImageBuffer, UniformBuffer, StorageBuffer, InputAttachment }
    public enum ShaderLanguage : long { Glsl, Hlsl }
    public enum ShaderStage : long { Vertex, Fragment, TesselationControl, TesselationEvaluation, Compute }
    public enum RenderPrimitive : long { Points, Lines, LinesWithAdjacency, Linestrips, LinestripsWithAdjacency, Triangles, TrianglesWithAdjacency, TriangleStrips, TriangleStripsWithAjacency, TriangleStripsWithRestartIndex, TesselationPatch }
    public enum BlendFactor : long { Zero, One, SrcColor, OneMinusSrcColor, DstColor, OneMinusDstColor, SrcAlpha, OneMinusSrcAlpha, DstAlpha, OneMinusDstAlpha }
    public enum BlendOperation : long { Add, Subtract, ReverseSubtract, Minimum, Maximum }
    public enum PolygonCullMode : long { Disabled, Front, Back }
    [Flags] public enum DrawFlags : long { Default = 0, ClearColor0 = 1, ClearColorAll = 255, IgnoreColorAll = 65280, ClearDepth = 65536, IgnoreDepth = 131072, ClearStencil = 262144, IgnoreStencil = 524288, ClearAll = 327935, IgnoreAll = 720640 }
    [Flags] public enum PipelineDynamicStateFlags : long { }
    public enum StorageBufferUsage : long { Dispatch_Indirect = 1 }
    [Flags] public enum BufferCreationBits : long { None = 0, AsStorageBit = 1 }
    public void FreeRid(Rid rid) { }
    public RDShaderSpirV ShaderCompileSpirVFromSource(RDShaderSource shaderSource, bool allowCache = true) => new();
    public Rid ShaderCreateFromSpirV(RDShaderSpirV spirvData, string name = "") => default;
    public Rid SamplerCreate(RDSamplerState state) => default;
    public Rid UniformBufferCreate(uint sizeBytes, byte[] data = null, BufferCreationBits creationBits = 0) => default;
    public Rid StorageBufferCreate(uint sizeBytes, byte[] data = null, StorageBufferUsage usage = 0, BufferCreationBits creationBits = 0) => default;
    public Rid TextureCreate(RDTextureFormat format, RDTextureView view, Godot.Collections.Array<byte[]> data = null) => default;
    public Rid FramebufferCreate(Godot.Collections.Array<Rid> textures, long validateWithFormat = -1, uint viewCount = 1) => default;
    public long FramebufferGetFormat(Rid framebuffer) => -1;
    public Rid RenderPipelineCreate(Rid shader, long framebufferFormat, long vertexFormat, RenderPrimitive primitive, RDPipelineRasterizationState rasterizationState,
        RDPipelineMultisampleState multisampleState, RDPipelineDepthStencilState stencilState, RDPipelineColorBlendState colorBlendState,
        PipelineDynamicStateFlags dynamicStateFlags = 0, uint forRenderPass = 0, Godot.Collections.Array<RDPipelineSpecializationConstant> specializationConstants = null) => default;
    public Error BufferUpdate(Rid buffer, uint offset, uint sizeBytes, byte[] data) => Error.Ok;
    public long DrawListBegin(Rid framebuffer, DrawFlags drawFlags = DrawFlags.Default, Color[] clearColorValues = null, float clearDepthValue = 1f, uint clearStencilValue = 0, Rect2? region = null, uint breadcrumb = 0) => -1;
    public void DrawListBindRenderPipeline(long drawList, Rid renderPipeline) { }
    public void DrawListBindUniformSet(long drawList, Rid uniformSet, uint setIndex) { }
    public void DrawListDraw(long drawList, bool useIndices, uint instances, uint proceduralVertexCount = 0) { }
    public void DrawListEnd() { }
    public uint GetCapturedTimestampsCount() => 0;
    public ulong GetCapturedTimestampsFrame() => 0;
    public ulong GetCapturedTimestampGpuTime(uint index) => 0;
    public string GetCapturedTimestampName(uint index) => "";
}
public partial class RDUniform : RefCounted
{
    readonly List<Rid> _ids = new();
    public RenderingDevice.UniformType UniformType { get; set; }
    public int Binding { get; set; }
    public void AddId(Rid id) => _ids.Add(id);
}
public partial class RDSamplerState : RefCounted
{
    public RenderingDevice.SamplerFilter MagFilter { get; set; }
    public RenderingDevice.SamplerFilter MinFilter { get; set; }
    public RenderingDevice.SamplerRepeatMode RepeatU { get; set; }
    public RenderingDevice.SamplerRepeatMode RepeatV { get; set; }
}
public partial class RDTextureView : RefCounted { }
public partial class RDTextureFormat : RefCounted
{
    public RenderingDevice.DataFormat Format { get; set; }
    public uint Width { get; set; } = 1;
    public uint Height { get; set; } = 1;
    public uint Depth { get; set; } = 1;
    public uint Mipmaps { get; set; } = 1;
    public RenderingDevice.TextureSamples Samples { get; set; }
    public RenderingDevice.TextureUsageBits UsageBits { get; set; }
}
public partial class RDPipelineRasterizationState : RefCounted
{
    public RenderingDevice.PolygonCullMode CullMode { get; set; }
}
public partial class RDPipelineMultisampleState : RefCounted { }
public partial class RDPipelineDepthStencilState : RefCounted
{
}
public partial class RDPipelineColorBlendStateAttachment : RefCounted
{
    public bool EnableBlend { get; set; }
    public RenderingDevice.BlendFactor SrcColorBlendFactor { get; set; }
    public RenderingDevice.BlendFactor DstColorBlendFactor { get; set; }
    public RenderingDevice.BlendOperation ColorBlendOp { get; set; }
    public RenderingDevice.BlendFactor SrcAlphaBlendFactor { get; set; }
    public RenderingDevice.BlendFactor DstAlphaBlendFactor { get; set; }
    public RenderingDevice.BlendOperation AlphaBlendOp { get; set; }
}
public partial class RDPipelineColorBlendState : RefCounted
{
    public Godot.Collections.Array<RDPipelineColorBlendStateAttachment> Attachments { get; set; } = new();
}
public partial class RDShaderSource : RefCounted
{
    public RenderingDevice.ShaderLanguage Language { get; set; }
    public string SourceVertex { get; set; } = "";
    public string SourceFragment { get; set; } = "";
}
public partial class RDPipelineSpecializationConstant : RefCounted { }
public partial class RDShaderSpirV : Resource
{
    public string CompileErrorVertex { get; set; } = "";
    public string CompileErrorFragment { get; set; } = "";
}
