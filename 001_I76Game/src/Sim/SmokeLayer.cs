/*
 * Collects smoke puffs from any number of owners into a shared table, draws them on the render
 * thread at a quarter of the view's resolution, and hands the results to the main thread's
 * materials. Submit and Release change the table under Lock. On the main thread, _Process counts
 * the puffs, gathers the nearby lamps, reads the sun direction and the cab box, and stores them
 * under the same lock. After the opaque pass the SmokeEffect callback runs Render, which copies
 * that shared state into its GPU buffers, makes targets and pipelines on first use or on resize,
 * and draws. Each new set of targets bumps _version, and the next _Process then wraps the new
 * texture RIDs for the composite quad and the global shader parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Game.World;
using Environment = System.Environment;

namespace I76.Game.Sim;

/// <summary>
/// All the smoke in one pass. Plumes submit their packed puffs; a compositor effect draws them after the
/// opaque pass as view-space billboards into two render targets (premultiplied colour and depth-weighted
/// accumulation), and a quad on its own layer composites them into the view. Puffs are lit by the sun and by
/// the nearest spot and omni lights, and fade out where the scene lies just behind them.
/// </summary>
public partial class SmokeLayer : Node3D
{
    /// <summary>The composite quad's render layer.</summary>
    public const uint QuadLayer = 128;
    /// <summary>The layer bit taken out of the viewport camera's cull mask every frame.</summary>
    public const uint MirrorLayer = 256;

    /// <summary>Puffs the storage buffer holds, and floats per puff.</summary>
    private const int Capacity = 12000, Floats = 12;

    /// <summary>Lamps the puffs are lit by, nearest the camera first.</summary>
    private const int MaxLights = 16, UboFloats = 5 * 16 + 4 * 4 + MaxLights * 3 * 4;
    /// <summary>
    /// Divisor of the view's internal size for the layer's targets: a 1920x1080 view gives 480x270
    /// targets, and neither side drops below 1.
    /// </summary>
    private static readonly int Scale = 4;
    /// <summary>Set once the layer's targets reach the composite material; the layer draws nothing before that.</summary>
    private static bool _ready, _failed, _enabled;
    /// <summary>
    /// Main-thread wrappers around the render-thread textures _rid0 and _rid1, rebound whenever
    /// _version changes.
    /// </summary>
    private readonly Texture2Drd _t0 = new(), _t1 = new();
    /// <summary>
    /// Guards Slots and every value shared between _Process on the main thread and Render on the
    /// render thread: the light arrays, the sun direction and the cab box.
    /// </summary>
    private static readonly object Lock = new();
    /// <summary>Owner ↦ its packed puffs (<see cref="Floats"/> floats each) and their count.</summary>
    private static readonly Dictionary<object, (float[] Buf, int Count)> Slots = new();
    /// <summary>
    /// The _version that _Process last picked up; a mismatch means MakeTargets has made new targets
    /// since.
    /// </summary>
    private int _seen;
    /// <summary>The depth over which a puff fades out in front of the scene behind it.</summary>
    private const float SoftDistance = 1.5f;
    /// <summary><c>I76_SMOKE_DEPTH_VIEW=1</c> to see the scene distance the layer reads.</summary>
    private static readonly bool DepthView = Environment.GetEnvironmentVariable("I76_SMOKE_DEPTH_VIEW") == "1";
    /// <summary>
    /// Created in _Ready only when the layer can run, and null otherwise.
    /// </summary>
    private MeshInstance3D? _quad;
    private ShaderMaterial? _mat;
    /// <summary>
    /// RIDs of the current targets, stored by MakeTargets on the render thread and read by
    /// _Process.
    /// </summary>
    private static Rid _rid0, _rid1;
    /// <summary>
    /// Incremented by each MakeTargets call. It starts at 0 like _seen, so the first set of targets
    /// is picked up the same way as any later one.
    /// </summary>
    private static int _version;
    /// <summary>
    /// Holds the single SmokeEffect. It is assigned to whichever camera the viewport has each
    /// frame.
    /// </summary>
    private Compositor? _compositor;
    /// <summary>
    /// The first DirectionalLight3D found in the tree. While none exists, the search runs again
    /// every frame.
    /// </summary>
    private DirectionalLight3D? _sun;
    /// <summary>Whether anything submitted smoke this frame.</summary>
    private static volatile bool _hasPuffs;
    /// <summary>
    /// The cab box's inverse transform as sixteen column-major floats, copied into the uniform
    /// buffer at offset 64.
    /// </summary>
    private static readonly float[] CabInv = new float[16];
    /// <summary>
    /// Half extents of the cab box. An X of zero turns the cab clip off in the fragment shader.
    /// </summary>
    private static float _cabHalfX, _cabHalfY, _cabHalfZ;
    /// <summary>
    /// World-space direction toward the sun, taken from the light's +Z axis, which points against
    /// the way a Godot light shines.
    /// </summary>
    private static System.Numerics.Vector3 _toSun;
    /// <summary>
    /// Set from I76_SMOKE_LAYER=0. The layer then still gathers lamps but draws nothing.
    /// </summary>
    private static bool _off;
    /// <summary>
    /// Twelve floats, three vec4s, per lamp: position and range; spot axis and angle in radians,
    /// zero for an omni; colour times energy, and the attenuation exponent.
    /// </summary>
    private static readonly float[] _lights = new float[MaxLights * Floats];
    private static int _lightCount;
    /// <summary>
    /// The same lamps regrouped into 48 vec4s, three per lamp, with the slots past the gathered
    /// count zeroed. The uniform buffer and Lights() both read this array.
    /// </summary>
    private static readonly Vector4[] LightVec = new Vector4[MaxLights * 3];
    /// <summary>
    /// Frame counter for GatherLights. The tree is rescanned whenever it is a multiple of 6,
    /// starting with the first call.
    /// </summary>
    private int _lampScan;
    /// <summary>
    /// Spot and omni lights from the last scan. Entries may have been freed since then, so each one
    /// is checked before use.
    /// </summary>
    private readonly List<Light3D> _lamps = new();

    /// <summary>
    /// Vertex shader. Each instance reads three vec4s of the storage buffer: origin and diameter;
    /// life, density, a blend term and a seed; tint and soft distance. The four strip vertices
    /// become corners offset by ±0.5 times the diameter in view space, so each quad faces the
    /// camera. Lamp light is summed per vertex. For a lamp of range 10 at distance 5 with exponent
    /// 1 the falloff is 0.5, and a spot also fades to zero at its cone angle. The phase term is
    /// scaled to 1 where the light passes through the puff straight toward the camera.
    /// </summary>
    private const string Vert =
        "#version 450\n" +
        "layout(set = 0, binding = 0, std140) uniform U {\n" +
        "    mat4 view; mat4 proj; mat4 invproj; mat4 invview; mat4 cab_inv;\n" +
        "    vec4 cab_half; vec4 sun_light; vec4 screen;\n" +
        "    vec4 lcount; vec4 lights[48];\n" +
        "} u;\n" +
        "layout(set = 0, binding = 1, std430) readonly buffer P { vec4 d[]; } p;\n" +
        "layout(location = 0) out vec2 v_uv;\n" +
        "layout(location = 1) flat out vec4 v_c;\n" +
        "layout(location = 2) flat out vec4 v_t;\n" +
        "layout(location = 3) out vec3 v_vpos;\n" +
        "layout(location = 4) out vec3 v_lit;\n" +
        "// the lamps' light scattered by the smoke at this point: spots and points in the light buffer (nearest first),\n" +
        "// a soft isotropic part and a forward lobe (Henyey-Greenstein, g 0.55) that is strongest looking toward the lamp\n" +
        "vec3 scatter(vec3 w, vec3 cam) {\n" +
        "    vec3 sum = vec3(0.0);\n" +
        "    vec3 toc = normalize(cam - w);\n" +
        "    for (int i = 0; i < int(u.lcount.x); i++) {\n" +
        "        vec4 a = u.lights[i * 3], b = u.lights[i * 3 + 1], c = u.lights[i * 3 + 2];\n" +
        "        vec3 d = w - a.xyz;\n" +
        "        float dist = max(length(d), 0.3);\n" +
        "        if (dist >= a.w) continue;\n" +
        "        vec3 dir = d / dist;\n" +
        "        float att = pow(1.0 - dist / a.w, c.w) * (a.w > 0.0 ? 1.0 : 0.0);\n" +
        "        if (b.w > 0.0) {   // a spot: b.xyz its axis, b.w its angle\n" +
        "            float ang = acos(clamp(dot(dir, b.xyz), -1.0, 1.0));\n" +
        "            att *= pow(clamp(1.0 - ang / b.w, 0.0, 1.0), 0.7);\n" +
        "        }\n" +
        "        const float g = 0.55;\n" +
        "        float cs = dot(dir, toc);\n" +
        "        float f = (1.0 - g * g) / pow(1.0 + g * g - 2.0 * g * cs, 1.5) / ((1.0 - g * g) / pow(1.0 - g, 3.0));\n" +
        "        sum += vec3(c.xyz) * att * (0.12 + f);\n" +
        "    }\n" +
        "    return sum;\n" +
        "}\n" +
        "void main() {\n" +
        "    int i = gl_InstanceIndex;\n" +
        "    vec4 a = p.d[i * 3], c = p.d[i * 3 + 1], t = p.d[i * 3 + 2];\n" +
        "    vec2 k = vec2(float(gl_VertexIndex & 1), float(gl_VertexIndex >> 1)) - 0.5;\n" +
        "    vec4 vp = u.view * vec4(a.xyz, 1.0);\n" +
        "    vp.xy += k * a.w;\n" +
        "    v_uv = vec2(k.x + 0.5, 0.5 - k.y);   // the quad's UV: (0, 0) at its top left\n" +
        "    v_c = c; v_t = t; v_vpos = vp.xyz;\n" +
        "    v_lit = u.lcount.x > 0.0 ? scatter((u.invview * vec4(vp.xyz, 1.0)).xyz, u.invview[3].xyz) : vec3(0.0);\n" +
        "    gl_Position = u.proj * vp;\n" +
        "}";

    /// <summary>
    /// Fragment shader. Alpha comes from a radial falloff roughened by two rotated noise reads; it
    /// erodes as life passes 0.35, fades in over the first 0.04 of life and scales with density.
    /// Colour is a half-Lambert sun term plus the per-vertex lamp light. Where the scene lies less
    /// than the soft distance behind a puff, alpha fades: with 1.5, a surface 0.75 behind halves
    /// it. scene_dist keeps the nearest of nine depth reads over the pixel's footprint; with a
    /// depth texture four times wider than the layer, pixel 10 reads texels 40, 42 and 43.
    /// </summary>
    private const string Frag =
        "#version 450\n" +
        "layout(set = 0, binding = 0, std140) uniform U {\n" +
        "    mat4 view; mat4 proj; mat4 invproj; mat4 invview; mat4 cab_inv;\n" +
        "    vec4 cab_half; vec4 sun_light; vec4 screen;\n" +
        "    vec4 lcount; vec4 lights[48];\n" +
        "} u;\n" +
        "layout(set = 0, binding = 2) uniform sampler2D noise_tex;\n" +
        "#ifdef MSAA\n" +
        "layout(set = 0, binding = 3) uniform sampler2DMS depth_tex;\n" +
        "#else\n" +
        "layout(set = 0, binding = 3) uniform sampler2D depth_tex;\n" +
        "#endif\n" +
        "layout(location = 0) in vec2 v_uv;\n" +
        "layout(location = 1) flat in vec4 v_c;\n" +
        "layout(location = 2) flat in vec4 v_t;\n" +
        "layout(location = 3) in vec3 v_vpos;\n" +
        "layout(location = 4) in vec3 v_lit;\n" +
        "layout(location = 0) out vec4 o0;\n" +
        "layout(location = 1) out vec4 o1;\n" +
        "// a scene texel's depth; with MSAA the nearest of its samples, read from the multisampled depth itself (the engine's\n" +
        "// resolved copy averages them, and at this point of the frame some GPUs had not yet written it: all of it on Apple's)\n" +
        "float depth_at(ivec2 p) {\n" +
        "#ifdef MSAA\n" +
        "    float d = texelFetch(depth_tex, p, 0).r;\n" +
        "    for (int s = 1; s < int(u.screen.z); s++) {\n" +
        "        float e = texelFetch(depth_tex, p, s).r;\n" +
        "        d = u.screen.w > 0.0 ? max(d, e) : min(d, e);\n" +
        "    }\n" +
        "    return d;\n" +
        "#else\n" +
        "    return texelFetch(depth_tex, p, 0).r;\n" +
        "#endif\n" +
        "}\n" +
        "// the distance to the scene's nearest surface over every scene texel this layer pixel covers (SmokeDepth.Footprint),\n" +
        "// not the one under its centre: a layer pixel on a car's or a ridge's outline is hidden by the nearer of the two, so\n" +
        "// the upscaled layer never lays smoke over the outline\n" +
        "float scene_dist() {\n" +
        "#ifdef MSAA\n" +
        "    ivec2 dsz = textureSize(depth_tex);\n" +
        "#else\n" +
        "    ivec2 dsz = textureSize(depth_tex, 0);\n" +
        "#endif\n" +
        "    vec2 k = u.screen.xy * vec2(dsz);\n" +
        "    ivec2 lo = clamp(ivec2(floor((gl_FragCoord.xy - 0.5) * k)), ivec2(0), dsz - 1);\n" +
        "    ivec2 hi = clamp(ivec2(ceil((gl_FragCoord.xy + 0.5) * k)) - 1, lo, dsz - 1);\n" +
        "    float depth = depth_at(lo);\n" +
        "    for (int j = 0; j < 3; j++)\n" +
        "        for (int i = 0; i < 3; i++) {\n" +
        "            float d = depth_at(lo + ((hi - lo) * ivec2(i, j) + 1) / 2);\n" +
        "            depth = u.screen.w > 0.0 ? max(depth, d) : min(depth, d);   // screen.w: a larger depth is nearer (reversed z)\n" +
        "        }\n" +
        "    vec2 suv = gl_FragCoord.xy * u.screen.xy;\n" +
        "    vec4 vp = u.invproj * vec4(suv * 2.0 - 1.0, depth, 1.0);\n" +
        "    return -vp.z / vp.w;\n" +
        "}\n" +
        "void main() {\n" +
        "    if (u.cab_half.w > 0.0) {   // I76_SMOKE_DEPTH_VIEW: each puff a square showing the scene's distance as the layer reads it, a cycle of hues for each doubling, red where the scene hides the puff\n" +
        "        float sd = scene_dist();\n" +
        "        vec3 band = 0.5 + 0.5 * cos(6.2832 * (fract(log2(max(sd, 0.01))) + vec3(0.0, 0.33, 0.67)));\n" +
        "        o0 = sd < -v_vpos.z ? vec4(1.0, 0.0, 0.0, 1.0) : vec4(band * 0.6, 1.0);\n" +
        "        o1 = vec4(0.0);\n" +
        "        return;\n" +
        "    }\n" +
        "    if (u.cab_half.x > 0.0) {\n" +
        "        vec3 world = (u.invview * vec4(v_vpos, 1.0)).xyz;\n" +
        "        vec3 q = abs((u.cab_inv * vec4(world, 1.0)).xyz) - u.cab_half.xyz;\n" +
        "        float cd = smoothstep(0.0, 0.3, -max(q.x, max(q.y, q.z)));\n" +
        "        if (cd > 0.0 && cd >= fract(52.9829189 * fract(dot(gl_FragCoord.xy, vec2(0.06711056, 0.00583715))))) discard;\n" +
        "    }\n" +
        "    float life = v_c.x, seed = v_c.w;\n" +
        "    vec2 d = v_uv * 2.0 - 1.0;\n" +
        "    float ang = seed * 6.2832 + life * 0.6;\n" +
        "    vec2 r = mat2(vec2(cos(ang), sin(ang)), vec2(-sin(ang), cos(ang))) * d;\n" +
        "    float rad = length(d);\n" +
        "    float n = texture(noise_tex, (r * 2.2 + seed * 17.0 + vec2(0.0, life * 0.8)) * 0.125).r;\n" +
        "    float n2b = texture(noise_tex, (r * 5.0 - seed * 9.0) * 0.125).g;\n" +
        "    float shape = 1.0 - rad - (n - 0.5) * 0.8 - (n2b - 0.5) * (0.5 + 0.6 * v_c.z);\n" +
        "    float erode = mix(0.0, 0.55, smoothstep(0.35, 1.0, life));\n" +
        "    float a = smoothstep(erode, erode + mix(0.7, 0.35, v_c.z), shape + 0.12);\n" +
        "    a *= smoothstep(0.0, 0.04, life);\n" +
        "    a *= 1.0 - smoothstep(0.7, 0.98, rad);\n" +
        "    a *= v_c.y * (1.0 - 0.35 * life) * (0.55 + 0.9 * n);\n" +
        "    if (a < 0.004) discard;\n" +
        "    vec3 nrm = normalize(vec3(d.x, d.y, sqrt(max(1.0 - rad * rad, 0.05))) + vec3((n - 0.5) * 0.5));\n" +
        "    float hl = dot(nrm, normalize(u.sun_light.xyz)) * 0.5 + 0.5;\n" +
        "    float lit = mix(0.25 + 1.0 * hl * hl, 0.04 + 2.6 * pow(hl, 3.0), v_c.z);\n" +
        "    vec3 base = mix(vec3(0.62, 0.64, 0.66), vec3(0.028, 0.028, 0.03), pow(v_c.z, 0.7));\n" +
        "    base = mix(base, base * vec3(1.35, 1.0, 0.75) + vec3(0.004, 0.002, 0.0), v_c.z * fract(seed * 7.13));\n" +
        "    base *= (0.8 + 0.4 * n) * v_t.rgb;\n" +
        "    vec3 col = base * lit * u.sun_light.w;\n" +
        "    // lit by the lamps: soot scatters little, steam and ash more\n" +
        "    col += mix(vec3(0.7), vec3(0.14), pow(v_c.z, 0.7)) * v_t.rgb * v_lit * (0.8 + 0.4 * n);\n" +
        "    float dist = -v_vpos.z;\n" +
        "    a *= clamp((scene_dist() - dist) / v_t.w, 0.0, 1.0);\n" +
        "    if (u.cab_half.x > 0.0) a *= smoothstep(1.5, 5.0, dist);   // as damage_smoke_modern: puffs by the cockpit camera thin out\n" +
        "    a = clamp(a, 0.0, 1.0);\n" +
        "    o0 = vec4(col * a, a);\n" +
        "    o1 = vec4(dist * a, 0.0, 0.0, a);\n" +
        "}";

    /// <summary>
    /// Index 0 is the single-sampled depth variant and index 1 the MSAA one. Both stay invalid
    /// until Setup runs on the render thread.
    /// </summary>
    private static readonly Rid[] _shaders = new Rid[2];
    private static readonly Rid[] _pipelines = new Rid[2];
    /// <summary>
    /// Device resources used by the render thread: the samplers, the uniform buffer, the puff
    /// storage buffer, and the framebuffer with its two textures.
    /// </summary>
    private static Rid _sampler, _noiseSampler, _ubo, _ssbo, _fb, _t0Rd, _t1Rd;
    /// <summary>
    /// _size is the current target size, compared each frame with the view's size divided by Scale.
    /// </summary>
    private static Vector2I _size, _depthFor;
    /// <summary>
    /// The framebuffer format the pipelines were built against. The pipelines are rebuilt only when
    /// it changes.
    /// </summary>
    private static long _fbFormat;
    /// <summary>
    /// Staging copy of the uniform block: 288 floats, that is five mat4s, four vec4s and 48 lamp
    /// vec4s, in the order of the shaders' std140 block U.
    /// </summary>
    private static readonly float[] Ubo = new float[UboFloats];
    /// <summary>
    /// All owners' puffs joined end to end for upload. It grows but never shrinks.
    /// </summary>
    private static float[]? _flat;
    private static bool _cleared;
    /// <summary>
    /// The byte image of Ubo, 1152 bytes, reused every frame.
    /// </summary>
    private static readonly byte[] _uboBytes = new byte[UboFloats * 4];
    /// <summary>
    /// Allocated at the full storage-buffer size on first use, so it never has to grow.
    /// </summary>
    private static byte[]? _puffBytes;
    /// <summary>
    /// _setNoise holds the ground noise as a device texture, fetched once.
    /// </summary>
    private static Rid _set, _setDepth, _setNoise;
    private static int _setVariant;
    private static Godot.Collections.Array<RDUniform>? _setUniforms;
    /// <summary>
    /// Both targets clear to transparent black, so pixels no puff touches hold zero colour and zero
    /// alpha.
    /// </summary>
    private static readonly Color[] ClearColors = { new Color(0, 0, 0, 0), new Color(0, 0, 0, 0) };
    /// <summary>
    /// Whether a larger depth value is nearer. It is decided once, from the first projection Render
    /// sees.
    /// </summary>
    private static bool? _reversed;
    private static bool _toldUndrawable;
    private static Rid _samplesOf;
    private static int _made;
    /// <summary>
    /// Cleared when the MSAA shader or pipeline cannot be made. The effect then asks for the
    /// resolved depth and draws with variant 0.
    /// </summary>
    private static volatile bool _msaaOk = true;
    /// <summary>
    /// Parameter names: the lamps and their count for other materials, and the cap global that
    /// _Process sets each frame.
    /// </summary>
    private static readonly StringName LightsName = "i76_smoke_lights";
    private static readonly StringName LightCountName = "i76_smoke_light_count";
    private static readonly StringName SmokeCapName = "i76_smoke_cap";
    /// <summary>
    /// Upper bound on the size-weighted density sum of the puffs around the camera; see Thin.
    /// </summary>
    private const float ThinBudget = 0.4f;
    /// <summary>
    /// Multiplies each lamp's colour times energy before it is packed.
    /// </summary>
    private static readonly float LightGain = 1f;

    /// <summary>Submit a plume's packed puffs, 16 floats each; the layer keeps its own copy.</summary>
    public static void Submit(object owner, float[] buf, int count, System.Numerics.Vector3 tint)
    {
        // Render reads Slots on the render thread, so the whole repack happens under Lock.
        lock (Lock)
        {
            // An owner seen before reuses its buffer; a new owner starts with none.
            var slot = Slots.TryGetValue(owner, out var s) ? s : (null, 0);
            // The buffer grows only when too small, and always to room for at least 256 puffs: a
            // count of 300 gives 3600 floats, a count of 10 gives 3072.
            if (slot.Item1 == null || slot.Item1.Length < count * Floats)
                slot.Item1 = new float[Math.Max(count, 256) * Floats];
            for (var n = 0; n < count; n++)
            {
                // s0 steps through the caller's 16-float layout, and i through the 12-float layout
                // the vertex shader reads as three vec4s.
                var s0 = n * 16; var i = n * Floats;
                var b = slot.Item1;
                // The origin from floats 3, 7 and 11, plus the diameter from float 0, make the
                // first vec4: xyz, with w as the quad's width.
                b[i] = buf[s0 + 3]; b[i + 1] = buf[s0 + 7]; b[i + 2] = buf[s0 + 11];
                // Floats 12 to 15 become the second vec4: life, density, the blend term that
                // darkens the colour, and the seed.
                b[i + 3] = buf[s0]; b[i + 4] = buf[s0 + 12]; b[i + 5] = buf[s0 + 13];
                b[i + 6] = buf[s0 + 14]; b[i + 7] = buf[s0 + 15];
                // The third vec4 holds the plume's tint and the soft-fade distance, which the
                // fragment shader divides by.
                b[i + 8] = tint.X; b[i + 9] = tint.Y; b[i + 10] = tint.Z;
                b[i + 11] = SoftDistance;
            }
            // The stored count can be smaller than the buffer; Render copies just Count puffs.
            Slots[owner] = (slot.Item1, count);
        }
    }

    /// <summary>Remove a plume when it despawns.</summary>
    public static void Release(object owner) { lock (Lock) Slots.Remove(owner); }

    /// <summary>The cap handed to the shaders as <c>i76_smoke_cap</c> while smoke is drawn.</summary>
    public static float Cap { get; } = 0;

    /// <summary>Whether the smoke layer is up at all — the launch gate, not per-frame screen coverage.</summary>
    public static bool Active => _enabled && !_failed;

    /// <summary>The scene's directional sunlight intensity.</summary>
    public static float SceneLight { get; set; } = 1f;

    /// <summary>The mirror camera.</summary>
    public static Camera3D? MirrorCamera { get; set; }

    /// <summary>
    /// Builds the compositor, the composite material and the quad. Render itself makes no device
    /// resources until puffs are submitted.
    /// </summary>
    public override void _Ready()
    {
        // _off is checked again in _Process, so lamps are still gathered when the layer is
        // switched off.
        _off = Environment.GetEnvironmentVariable("I76_SMOKE_LAYER") == "0";
        // Only the Forward+ method with a RenderingDevice can run the effect. In any other case
        // the layer is marked failed, Active is false, and no quad or compositor is made.
        if (_off || RenderingServer.GetCurrentRenderingMethod() != "forward_plus"
            || RenderingServer.GetRenderingDevice() == null)
        {
            _failed = true; // Compatibility (web) and the dummy backend draw no puffs
            return;
        }
        // One effect instance. The compositor is put on the viewport's camera in _Process, not
        // here.
        _compositor = new Compositor
        {
            CompositorEffects = new Godot.Collections.Array<CompositorEffect> { new SmokeEffect() },
        };
        // The composite material gets its layer texture only after the first targets exist.
        _mat = new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/smoke_layer.gdshader"), RenderPriority = -127 };
        // Starts hidden on QuadLayer. _Process shows it only while targets exist and puffs have
        // been submitted.
        _quad = new MeshInstance3D
        {
            Name = "SmokeComposite",
            Mesh = new QuadMesh { Size = Vector2.One },
            MaterialOverride = _mat, Visible = false, Layers = QuadLayer,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            // never culled
            CustomAabb = new Aabb(new Vector3(-1e6f, -1e6f, -1e6f), new Vector3(2e6f, 2e6f, 2e6f)),
        };
        AddChild(_quad);
        // _enabled is set only once the quad is in the tree, so Active being true means a
        // composite exists.
        _enabled = true;
    }

    public override void _Process(double delta)
    {
        using var timing = Hitch.Time(Hitch.Phase.Views);
        // the mirror layer stays out of the viewport camera's view
        var cam = GetViewport().GetCamera3D();
        // The bit is cleared every frame, before the off/failed check, so a camera that is added
        // or changed later loses it too.
        if (cam != null && (cam.CullMask & MirrorLayer) != 0)
            cam.CullMask &= ~MirrorLayer;
        // Lamps are gathered even here, so Lights() can feed other materials while the layer does
        // not draw.
        if (_off || _failed || _quad == null) { GatherLights(cam); return; }
        // Reassigned whenever the viewport's camera lacks it, so a new camera gets the effect in
        // its first frame as the current camera.
        if (cam != null && cam.Compositor != _compositor)
            cam.Compositor = _compositor;
        if (_version != _seen) // the targets were remade
        {
            _seen = _version;
            // The quad's material reads the first target, and every shader sees the second target
            // as the global i76_smoke.
            _t0.TextureRdRid = _rid0; _t1.TextureRdRid = _rid1;
            _mat!.SetShaderParameter("layer", _t0);
            RenderingServer.GlobalShaderParameterSet("i76_smoke", _t1);
            // _ready never goes back to false; later resizes only rebind the textures.
            _ready = true;
            GD.Print($"smoke layer: on, {_size.X}x{_size.Y}, cap {Cap}");
        }
        int count;
        // Total puffs, counted under the lock. Render counts again on its own side and caps the
        // total at Capacity.
        lock (Lock) { count = 0; foreach (var s in Slots.Values) count += s.Count; }
        // While this is false, Render returns before doing any device work.
        _hasPuffs = count > 0;
        // The cap global is 0 whenever nothing is drawn.
        RenderingServer.GlobalShaderParameterSet(SmokeCapName, _ready && count > 0 ? Cap : 0f);
        _quad.Visible = _ready && count > 0;
        // Searches only while no sun is known; once found, the light is kept.
        _sun ??= GetTree().Root.FindChildren("*", "DirectionalLight3D", true, false).OfType<DirectionalLight3D>().FirstOrDefault();
        // Fallback direction toward the sun when the tree has no directional light. The shader
        // normalises it.
        var toSun = _sun != null ? _sun.GlobalTransform.Basis.Z : new Vector3(0.3f, 0.8f, 0.5f);
        // The cab box is read here on the main thread and copied under the lock for Render.
        var half = CabClip.Half;
        var inv = new Projection(CabClip.Inv);
        GatherLights(cam);
        // Sun direction and cab box are stored in one locked step, so Render reads them together.
        lock (Lock)
        {
            _toSun = new System.Numerics.Vector3(toSun.X, toSun.Y, toSun.Z);
            _cabHalfX = half.X; _cabHalfY = half.Y; _cabHalfZ = half.Z;
            Write(inv, CabInv);
        }
    }

    /// <summary>A buffer uniform at a binding.</summary>
    private static RDUniform Buf(int binding, RenderingDevice.UniformType type, Rid id)
    {
        RDUniform u = new() { UniformType = type, Binding = binding };
        // A buffer uniform carries a single RID at its binding.
        u.AddId(id);
        return u;
    }

    /// <summary>Pull the lamps nearest the camera off the scene's lights into the packed light buffer.</summary>
    private void GatherLights(Camera3D? cam)
    {
        // With no camera no lamp counts as near: the count drops to zero, and Render then passes
        // zero lamps to the shader's loop.
        if (cam == null) { lock (Lock) _lightCount = 0; return; }
        // The first call scans, then every sixth call. A lamp added between scans waits up to five
        // frames.
        if (_lampScan++ % 6 == 0) // the scan walks the whole tree: not every frame
        {
            _lamps.Clear();
            foreach (var n in GetTree().Root.FindChildren("*", "Light3D", true, false))
                if (n is SpotLight3D or OmniLight3D) _lamps.Add((Light3D)n);
        }
        var pos = cam.GlobalPosition;
        var near = new List<(float Dist, Light3D Lamp)>();
        foreach (var l in _lamps)
        {
            // Freed lamps, hidden lamps and lamps with energy under 0.05 are skipped.
            if (!GodotObject.IsInstanceValid(l) || !l.IsVisibleInTree() || l.LightEnergy < 0.05f) continue;
            var range = l is SpotLight3D spot ? spot.SpotRange : ((OmniLight3D)l).OmniRange;
            var d = l.GlobalPosition.DistanceSquaredTo(pos);
            // A lamp is near when the camera is within its range plus 40. The test is on squares:
            // a range of 10 allows a squared distance of up to 2500.
            if (d <= (range + 40) * (range + 40)) near.Add((d, l));
        }
        // Nearest first, so the MaxLights cap drops the farthest lamps.
        near.Sort((a, b) => a.Dist.CompareTo(b.Dist));
        lock (Lock)
        {
            var n = Math.Min(near.Count, MaxLights);
            for (var i = 0; i < n; i++)
            {
                var l = near[i].Lamp;
                // Each lamp takes Floats (12) slots, the three vec4s that the shader's scatter
                // reads.
                int j = i * Floats;
                var p = l.GlobalPosition;
                var col = new Vector3(l.LightColor.R, l.LightColor.G, l.LightColor.B) * l.LightEnergy * LightGain;
                if (l is SpotLight3D spot)
                {
                    // Godot lights shine along -Z, so the spot's axis is the negated basis Z.
                    var dir = -l.GlobalTransform.Basis.Z.Normalized();
                    _lights[j] = p.X; _lights[j + 1] = p.Y; _lights[j + 2] = p.Z; _lights[j + 3] = spot.SpotRange;
                    _lights[j + 4] = dir.X; _lights[j + 5] = dir.Y; _lights[j + 6] = dir.Z;
                    // The shader treats a lamp as a spot when this angle is non-zero, so a spot
                    // with angle 0 is lit like an omni.
                    _lights[j + 7] = Mathf.DegToRad(spot.SpotAngle); _lights[j + 11] = spot.SpotAttenuation;
                }
                else
                {
                    var omni = (OmniLight3D)l;
                    _lights[j] = p.X; _lights[j + 1] = p.Y; _lights[j + 2] = p.Z; _lights[j + 3] = omni.OmniRange;
                    // A zero axis and zero angle mark an omni for the shader.
                    _lights[j + 4] = _lights[j + 5] = _lights[j + 6] = 0; _lights[j + 7] = 0;
                    _lights[j + 11] = omni.OmniAttenuation;
                }
                _lights[j + 8] = col.X; _lights[j + 9] = col.Y; _lights[j + 10] = col.Z;
            }
            _lightCount = n;
            // Regroup into vec4s, with lamp i at 3i, 3i+1 and 3i+2. With 2 lamps, vec4s 0 to 5 are
            // filled and 6 to 47 are zeroed.
            for (var i = 0; i < MaxLights * 3; i++) LightVec[i] = i < n * 3
                ? new Vector4(_lights[i * 4], _lights[i * 4 + 1], _lights[i * 4 + 2], _lights[i * 4 + 3])
                : default;
        }
    }

    /// <summary>Hand the gathered lamps to another material's shader.</summary>
    public static void Lights(ShaderMaterial m)
    {
        // Read under the lock, so the count and the lamps come from the same gather.
        lock (Lock)
        {
            m.SetShaderParameter(LightsName, LightVec);
            m.SetShaderParameter(LightCountName, _lightCount);
        }
    }

    /// <summary>A puff's alpha factor from its size, clamped to 0.3..3.</summary>
    private static float ThinAlpha(float size) => Math.Clamp(size * 0.5f, 0.3f, 3f);

    /// <summary>
    /// Thins the puffs the camera sits inside (packed 16 floats each: diameter first, origin in
    /// floats 3, 7 and 11, density in 13): their densities, weighted by their size, are scaled
    /// down together to at most <see cref="ThinBudget"/>, so driving through a plume does not
    /// black out the view.
    /// </summary>
    public static void Thin(float[] buf, int count, Camera3D cam)
    {
        // Works on the caller's 16-float layout before Submit repacks it, and edits densities in
        // place.
        var eye = cam.GlobalPosition;
        float sum = 0;
        for (var i = 0; i < count; i++)
            if (Inside(buf, i, eye)) sum += buf[i * 16 + 13] * ThinAlpha(buf[i * 16]);
        // At or under ThinBudget nothing changes. With no puff around the eye the sum is 0.
        if (sum <= ThinBudget) return;
        // One factor for every puff around the eye keeps their ratios. Two such puffs summing to
        // 1.0 get k = 0.4, so a density of 0.5 becomes 0.2 and the weighted sum lands exactly on
        // 0.4.
        var k = ThinBudget / sum;
        for (var i = 0; i < count; i++)
            if (Inside(buf, i, eye)) buf[i * 16 + 13] *= k;
    }

    /// <summary>
    /// A puff is around the eye when the eye is closer to its origin than half its diameter;
    /// exactly on the edge counts as outside.
    /// </summary>
    private static bool Inside(float[] buf, int i, Vector3 eye) =>
        new Vector3(buf[i * 16 + 3], buf[i * 16 + 7], buf[i * 16 + 11]).DistanceTo(eye) < buf[i * 16] * 0.5f;

    /// <summary>A projection's sixteen floats in column-major order, the layout the shader reads as a <c>mat4</c>.</summary>
    private static void Write(Projection p, Span<float> to)
    {
        // X to W are the projection's columns, so each row of four here writes one column.
        to[0] = p.X.X; to[1] = p.X.Y; to[2] = p.X.Z; to[3] = p.X.W;
        to[4] = p.Y.X; to[5] = p.Y.Y; to[6] = p.Y.Z; to[7] = p.Y.W;
        to[8] = p.Z.X; to[9] = p.Z.Y; to[10] = p.Z.Z; to[11] = p.Z.W;
        to[12] = p.W.X; to[13] = p.W.Y; to[14] = p.W.Z; to[15] = p.W.W;
    }

    /// <summary>A combined sampler uniform: the sampler with its texture.</summary>
    private static RDUniform Tex(int binding, Rid sampler, Rid tex)
    {
        RDUniform u = new() { UniformType = RenderingDevice.UniformType.SamplerWithTexture, Binding = binding };
        // The sampler goes first, then the texture.
        u.AddId(sampler); u.AddId(tex);
        return u;
    }

    /// <summary>Both shader variants (single-sampled and multisampled depth), the samplers and the buffers. True when a pipeline is to be had.</summary>
    private static bool Setup(RenderingDevice rd)
    {
        // Variant 0 is required. Variant 1 only adds the MSAA define right after the version line,
        // which turns depth_tex into a multisampled sampler.
        for (var i = 0; i < 2; i++)
        {
            RDShaderSource src = new()
            {
                Language = RenderingDevice.ShaderLanguage.Glsl,
                SourceVertex = Vert,
                SourceFragment = i == 0 ? Frag : Frag.Replace("#version 450", "#version 450\n#define MSAA"),
            };
            var ir = rd.ShaderCompileSpirVFromSource(src);
            // Error text from either stage fails the whole variant; an empty string means both
            // stages compiled.
            var err = (ir.CompileErrorVertex + " " + ir.CompileErrorFragment).Trim();
            if (err.Length == 0) _shaders[i] = rd.ShaderCreateFromSpirV(ir);
            // Also covers ShaderCreateFromSpirV handing back an invalid RID with no error text.
            if (!_shaders[i].IsValid)
            {
                GD.PrintErr("smoke layer: the " + (i == 1 ? "multisampled" : "single-sampled") + " depth's shader was not made: " + (err.Length > 0 ? err : "the backend refused it"));
                // A missing MSAA variant disables only that path. A missing single-sampled variant
                // fails the layer: Render returns, and the callback stops on _failed.
                if (i == 1) _msaaOk = false;
                else { _failed = true; return false; }
            }
        }
        // Depth is read with texelFetch, which ignores this sampler's filtering.
        _sampler = rd.SamplerCreate(new RDSamplerState
        {
            MinFilter = RenderingDevice.SamplerFilter.Nearest,
            MagFilter = RenderingDevice.SamplerFilter.Nearest,
            RepeatU = RenderingDevice.SamplerRepeatMode.ClampToEdge,
            RepeatV = RenderingDevice.SamplerRepeatMode.ClampToEdge,
        });
        // The noise UVs go well past 0..1, so this sampler repeats and filters linearly.
        _noiseSampler = rd.SamplerCreate(new RDSamplerState
        {
            MinFilter = RenderingDevice.SamplerFilter.Linear,
            MagFilter = RenderingDevice.SamplerFilter.Linear,
            RepeatU = RenderingDevice.SamplerRepeatMode.Repeat,
            RepeatV = RenderingDevice.SamplerRepeatMode.Repeat,
        });
        // 1152 bytes of uniforms and 576,000 bytes for 12000 puffs of 48 bytes; Render never
        // uploads more than these.
        _ubo = rd.UniformBufferCreate(UboFloats * 4);
        _ssbo = rd.StorageBufferCreate(Capacity * Floats * 4);
        return true;
    }

    /// <summary>Create (or recreate) the two target textures and, once the format is known, the pipelines.</summary>
    private static void MakeTargets(RenderingDevice rd, Vector2I size)
    {
        // free the old targets first
        if (_fb.IsValid) rd.FreeRid(_fb);
        if (_t0Rd.IsValid) rd.FreeRid(_t0Rd);
        if (_t1Rd.IsValid) rd.FreeRid(_t1Rd);
        // Half-float RGBA for both targets: premultiplied colour in the first, distance times
        // alpha beside alpha in the second. They are colour attachments to draw into and sampled
        // by the composite.
        RDTextureFormat fmt = new()
        {
            Width = (uint)size.X, Height = (uint)size.Y,
            Format = RenderingDevice.DataFormat.R16G16B16A16Sfloat,
            UsageBits = RenderingDevice.TextureUsageBits.ColorAttachmentBit | RenderingDevice.TextureUsageBits.SamplingBit,
        };
        _t0Rd = rd.TextureCreate(fmt, new RDTextureView());
        _t1Rd = rd.TextureCreate(fmt, new RDTextureView());
        // The attachment order decides the shader outputs: o0 goes to _t0Rd and o1 to _t1Rd.
        _fb = rd.FramebufferCreate(new Godot.Collections.Array<Rid> { _t0Rd, _t1Rd });
        // pipelines are made against the framebuffer's format
        var fbFmt = rd.FramebufferGetFormat(_fb);
        // Pipelines depend only on the framebuffer format, so a resize that keeps the format keeps
        // them.
        if (fbFmt != _fbFormat || !_pipelines[0].IsValid)
        {
            // Both attachments use the same blend: source plus destination times one minus source
            // alpha, a premultiplied over in draw order. Two puffs of alpha 0.5 leave alpha 0.75,
            // and red over alpha in the second target gives their alpha-weighted distance.
            RDPipelineColorBlendState rs = new();
            for (var i = 0; i < 2; i++)
                rs.Attachments.Add(new RDPipelineColorBlendStateAttachment
                {
                    EnableBlend = true,
                    SrcColorBlendFactor = RenderingDevice.BlendFactor.One,
                    DstColorBlendFactor = RenderingDevice.BlendFactor.OneMinusSrcAlpha,
                    ColorBlendOp = RenderingDevice.BlendOperation.Add,
                    SrcAlphaBlendFactor = RenderingDevice.BlendFactor.One,
                    DstAlphaBlendFactor = RenderingDevice.BlendFactor.OneMinusSrcAlpha,
                    AlphaBlendOp = RenderingDevice.BlendOperation.Add,
                });
            for (var i = 0; i < 2; i++) // [0] the single-sampled fallback, [1] the multisampled one
            {
                if (_pipelines[i].IsValid) rd.FreeRid(_pipelines[i]);
                // Triangle strips, with default rasterization, multisample and depth-stencil
                // states. A variant whose shader was not made gets no pipeline.
                _pipelines[i] = _shaders[i].IsValid ? rd.RenderPipelineCreate(
                    _shaders[i], fbFmt, -1, RenderingDevice.RenderPrimitive.TriangleStrips,
                    new RDPipelineRasterizationState(), new RDPipelineMultisampleState(),
                    new RDPipelineDepthStencilState(), rs) : default;
            }
            // Reported only once, since _msaaOk stays false after this.
            if (!_pipelines[1].IsValid && _msaaOk)
            {
                _msaaOk = false;
                GD.PrintErr("smoke layer: no pipeline for the multisampled depth's shader; the engine's resolved depth then");
            }
            _fbFormat = fbFmt;
        }
        _size = size;
        _cleared = false; // clear the new targets once
        _rid0 = _t0Rd; _rid1 = _t1Rd;
        // Bumped after the new RIDs are stored; _Process compares it with _seen to rebind.
        _version++;
    }

    /// <summary>
    /// One frame of the layer, on the render thread: the submitted puffs are packed into the
    /// storage buffer, the view, the cab box, the sun and the lamps into the uniform buffer, and
    /// the puffs are drawn as instanced quads into the two targets at 1/<see cref="Scale"/> of the
    /// view's size, reading the scene's depth (the multisampled one where it can).
    /// </summary>
    private static void Render(RenderData renderData)
    {
        // Nothing is touched while no puffs are submitted. The targets keep their old contents,
        // but _Process hides the quad then.
        if (!_hasPuffs || renderData.GetRenderSceneBuffers() is not RenderSceneBuffersRD buffers) return;
        var rd = RenderingServer.GetRenderingDevice();
        // Setup runs on the first frame with puffs. Once it has failed, _failed also stops the
        // callback.
        if (rd == null || (!_shaders[0].IsValid && !Setup(rd))) return;
        var full = buffers.GetInternalSize();
        if (full.X <= 0 || full.Y <= 0) return;
        // Integer division by Scale, floored at 1: a 3x2 view still gets a 1x1 target.
        var size = new Vector2I(Math.Max(1, full.X / Scale), Math.Max(1, full.Y / Scale));
        // Targets are remade on resize. The first call finds _fb invalid and makes them.
        if (size != _size || !_fb.IsValid) MakeTargets(rd, size);
        var data = renderData.GetRenderSceneData();
        var proj = data.GetCamProjection();
        var camXf = data.GetCamTransform();
        // Decided from the first projection and kept from then on.
        _reversed ??= SmokeDepth.NearerIsLarger(proj);
        var msaa = buffers.GetMsaa3D();
        // The MSAA path needs MSAA on in the buffers, a working MSAA pipeline, and _msaaOk still
        // set.
        bool useMsaa = _msaaOk && msaa != RenderingServer.ViewportMsaa.Disabled && _pipelines[1].IsValid;
        int variant = useMsaa ? 1 : 0;
        // The multisampled depth is fetched by its buffer name; otherwise the engine's
        // single-sampled depth is used.
        var depth = useMsaa ? buffers.GetTexture("render_buffers", "depth_msaa") : buffers.GetDepthTexture();
        // A missing depth texture or pipeline skips the frame without clearing.
        if (!depth.IsValid || !_pipelines[variant].IsValid) return;

        int count = 0;
        lock (Lock)
        {
            foreach (var s in Slots.Values) count += s.Count;
            // Puffs past Capacity are dropped. Owners are copied in the dictionary's enumeration
            // order, so those later in it lose their puffs first.
            count = Math.Min(count, Capacity);
            if (_flat == null || _flat.Length < count * Floats) _flat = new float[Math.Max(count, 256) * Floats];
            int at = 0;
            foreach (var s in Slots.Values)
            {
                // n is clipped to what remains of count; when it reaches zero the loop stops.
                int n = Math.Min(s.Count, count - at);
                if (n <= 0) break;
                Array.Copy(s.Buf, 0, _flat, at * Floats, n * Floats);
                at += n;
            }
            // view, proj, invproj, invview, cab_inv; then cab_half, sun_light, screen, lcount; then the lamps
            Write(new Projection(camXf.AffineInverse()), Ubo.AsSpan(0, 16));
            Write(proj, Ubo.AsSpan(16, 16));
            Write(proj.Inverse(), Ubo.AsSpan(32, 16));
            Write(new Projection(camXf), Ubo.AsSpan(48, 16));
            // CabInv fills floats 64 to 79, the fifth mat4.
            CabInv.CopyTo(Ubo, 64);
            // cab_half.w carries the depth-view switch, not a box extent.
            Ubo[80] = _cabHalfX; Ubo[81] = _cabHalfY; Ubo[82] = _cabHalfZ; Ubo[83] = DepthView ? 1 : 0;
            // sun_light.w is SceneLight, the multiplier on the sun term.
            Ubo[84] = _toSun.X; Ubo[85] = _toSun.Y; Ubo[86] = _toSun.Z; Ubo[87] = SceneLight;
            // screen.xy is one layer pixel in UV units. The fragment shader scales it by the depth
            // size to find each pixel's footprint.
            Ubo[88] = 1f / size.X; Ubo[89] = 1f / size.Y;
            // screen.z is the number of samples depth_at scans, 1 without MSAA. screen.w is 1 when
            // a larger depth is nearer, which turns every min into a max.
            Ubo[90] = useMsaa ? SmokeDepth.Samples(msaa) : 1; Ubo[91] = _reversed == true ? 1 : 0;
            // lcount.x bounds the vertex shader's lamp loop; the other three floats are padding.
            Ubo[92] = _lightCount; Ubo[93] = Ubo[94] = Ubo[95] = 0;
            for (var i = 0; i < MaxLights * 3; i++)
            {
                Ubo[96 + i * 4] = LightVec[i].X; Ubo[97 + i * 4] = LightVec[i].Y;
                Ubo[98 + i * 4] = LightVec[i].Z; Ubo[99 + i * 4] = LightVec[i].W;
            }
        }
        // Checked after the lock, since owners may have released everything after _Process
        // counted.
        if (count == 0) return;
        Buffer.BlockCopy(Ubo, 0, _uboBytes, 0, _uboBytes.Length);
        rd.BufferUpdate(_ubo, 0, (uint)_uboBytes.Length, _uboBytes);
        int bytes = count * Floats * 4;
        // Sized to the full capacity on first allocation, so later frames never reallocate.
        if (_puffBytes == null || _puffBytes.Length < bytes) _puffBytes = new byte[Capacity * Floats * 4];
        Buffer.BlockCopy(_flat!, 0, _puffBytes, 0, bytes);
        // Only count puffs are uploaded, matching the instances drawn below.
        rd.BufferUpdate(_ssbo, 0, (uint)bytes, _puffBytes);

        // The noise is the ground's, handed over once as the device's own texture.
        if (!_setNoise.IsValid) _setNoise = RenderingServer.TextureGetRdTexture(GroundNoise.NoiseTexture().GetRid());
        // The cache hands back an existing set when the same RIDs and bindings were used before. A
        // new set appears only when the depth texture, variant or resources change.
        var set = UniformSetCacheRD.GetCache(_shaders[variant], 0, new Godot.Collections.Array<RDUniform>
        {
            Buf(0, RenderingDevice.UniformType.UniformBuffer, _ubo),
            Buf(1, RenderingDevice.UniformType.StorageBuffer, _ssbo),
            Tex(2, _noiseSampler, _setNoise),
            Tex(3, _sampler, depth),
        });
        // ClearAll wipes both targets to ClearColors on every drawn frame before the puffs blend
        // in.
        var list = rd.DrawListBegin(_fb, RenderingDevice.DrawFlags.ClearAll, ClearColors);
        rd.DrawListBindRenderPipeline(list, _pipelines[variant]);
        rd.DrawListBindUniformSet(list, set, 0);
        // No vertex or index buffer: count instances of 4 procedural vertices, the strip corners
        // the shader derives from gl_VertexIndex.
        rd.DrawListDraw(list, false, (uint)count, 4);
        rd.DrawListEnd();
        _cleared = true;
    }

    /// <summary>Draws the puffs after the opaque pass.</summary>
    private sealed partial class SmokeEffect : CompositorEffect
    {
        public SmokeEffect()
        {
            // At this point the opaque depth the puffs fade against is complete.
            EffectCallbackType = EffectCallbackTypeEnum.PostOpaque;
            Enabled = true;
        }

        public override void _RenderCallback(int effectCallbackType, RenderData renderData)
        {
            if (_failed) return;
            // Asks the engine for its resolved depth only when the layer cannot read the
            // multisampled one itself.
            AccessResolvedDepth = !_msaaOk;
            // Any exception marks the layer failed for good: Active turns false and later
            // callbacks return at once.
            try
            {
                Render(renderData);
            }
            catch (Exception e)
            {
                _failed = true;
                GD.PrintErr($"smoke layer: {e}");
            }
        }
    }
}
