using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using I76.Formats.Vegetation;
using Vec2 = System.Numerics.Vector2;
using Vec3 = System.Numerics.Vector3;

namespace I76.Game.World;

/// <summary>
/// Tumbleweeds for a vegetation region. The simulation is stepped each frame, and the weeds are
/// drawn in one multimesh per rolling shape, placed relative to this node, with a second
/// multimesh of flat quads for their shadows on the ground. The cars nearby are handed to the
/// simulation with a velocity taken from last frame's position.
/// </summary>
public partial class TumbleweedNode : Node3D
{
    /// <summary>
    /// Rolling shapes, each built once with its own seed and drawn by its own multimesh.
    /// </summary>
    private const int Variants = 3;

    /// <summary>
    /// Slots per multimesh.
    /// </summary>
    private const int Capacity = 56;

    private float _rate;

    private readonly MultiMeshInstance3D[] _nodes = new MultiMeshInstance3D[Variants];
    /// <summary>
    /// Each shape's bounding centre, which its instances turn about.
    /// </summary>
    private readonly Vector3[] _centre = new Vector3[Variants];
    /// <summary>
    /// Flat quads under each weed, darkened by the shade shader.
    /// </summary>
    private MultiMeshInstance3D _shade;
    private readonly float[][] _buf = new float[Variants][];
    private readonly float[] _shadeBuf = new float[Capacity * 16];
    private ShaderMaterial _material;
    private ShaderMaterial _shadeMaterial;
    private readonly Dictionary<ulong, Vec3> _carsBefore = new();
    private readonly Dictionary<ulong, Vec3> _carsNow = new();
    private readonly TumbleCar[] _cars = new TumbleCar[16];
    private int _carCount;
    private bool _placed;
    private int _drawn;
    private float _nearest;
    private double _cost;
    /// <summary>
    /// Where the first weed is put down, from I76_TUMBLEWEED_AHEAD: metres ahead of the driver,
    /// then metres beside it, with a 0 appended. Null when unset.
    /// </summary>
    private static readonly float[]? Ahead =
        System.Environment.GetEnvironmentVariable("I76_TUMBLEWEED_AHEAD") is { Length: > 0 } ahead
            ? ahead.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).Append(0f).ToArray()
            : null;
    /// <summary>One line for the debug readout.</summary>
    public string Stats =>
        $"tumbleweeds: {_field.Count} (rate {_rate:0.##}), {_field.Bursts} burst, {_field.Snags} caught on shrubs, {_field.Respawns} started again, {_drawn} drawn, {_cost * 1000d:0} us a frame, nearest {_nearest:0} m";
    /// <summary>
    /// How many, overriding the level: a way to judge the effect by, and to take it away when it is
    /// disliked. Unset, each level's own count is used.
    /// </summary>
    private static readonly int? Override =
        int.TryParse(System.Environment.GetEnvironmentVariable("I76_TUMBLEWEEDS"), out var count)
            ? Math.Max(0, count)
            : null;
    private sealed class Ground(
        SurfaceTerrain terrain, VegMask mask, Func<VegetationPlacer?> placer, VegRegion region, float lowLevel)
        : ITumbleGround
    {
        private readonly Dictionary<(int, int), (Vec2 Centre, float Radius)?> _shrubs = new();
        public void Reset() => _shrubs.Clear();
        public bool Has(float x, float z) => terrain.Has(x, z);
        public float Height(float x, float z) => terrain.Height(x, z);
        public float Rough(float x, float z) => terrain.Ground(x, z);

        public bool Blocked(Vec2 p, float radius) =>
            mask.Blocked(p, 0, radius, -1e6f, false);

        /// <summary>
        /// On low ground a spot is suitable only above the riparian band over the low level;
        /// elsewhere every spot is.
        /// </summary>
        public bool Suitable(float x, float z) =>
            !region.LowGround || terrain.Height(x, z) - lowLevel > region.Biome.RiparianBand;

        public (Vec2 Position, float Radius)? Shrub(Vec2 p)
        {
            var pl = placer();
            if (pl is null || pl.Biome.Shrubs.Length == 0) return null;
            float s = pl.CellSize(VegLayer.Shrub);
            int cx = (int)MathF.Floor(p.X / s), cz = (int)MathF.Floor(p.Y / s);
            (Vec2 Centre, float Radius)? best = null;
            float bestDistance = float.MaxValue;
            // The cache is emptied outright once it passes 4096 cells, so memory stays bounded
            // while the weeds travel.
            if (_shrubs.Count > 4096) _shrubs.Clear();
            // The 3 by 3 cells around the point cover any shrub whose centre lies within one cell
            // of it.
            for (int z = cz - 1; z <= cz + 1; z++)
            {
                for (int x = cx - 1; x <= cx + 1; x++)
                {
                    // A cell with no shrub is cached as null as well, so empty cells are not
                    // placed again.
                    if (!_shrubs.TryGetValue((x, z), out var found))
                    {
                        var instance = pl.PlaceCell(VegLayer.Shrub, x, z);
                        found = instance is { } i
                            ? (new Vec2(i.Position.X, i.Position.Z),
                               pl.Species[i.Species].Radius * i.Scale)
                            : null;
                        _shrubs[(x, z)] = found;
                    }

                    if (found is not { } shrub) continue;
                    // The distance to the shrub's edge rather than to its middle, because the
                    // edge is what is struck.
                    float d = Vec2.Distance(shrub.Centre, p) - shrub.Radius;
                    if (d < bestDistance)
                    {
                        bestDistance = d;
                        best = shrub;
                    }
                }
            }
            return best;
        }
    }

    /// <summary>
    /// Build the weeds for a region, given the terrain, the map-wide mask, the placer that says
    /// where shrubs stand, the material to draw with and the conversion to a Godot mesh.
    /// </summary>
    public static TumbleweedNode Create(
        VegRegion region,
        SurfaceTerrain terrain,
        VegMask mask,
        Func<VegetationPlacer?> placer,
        float lowLevel,
        ulong seed,
        ShaderMaterial material,
        Func<PlantMesh, ArrayMesh> toMesh)
    {
        // Priority 1001 runs this after nodes with lower priority each frame, such as those that
        // move the cars.
        var node = new TumbleweedNode { Name = "Tumbleweeds", ProcessPriority = 1001 };
        node._rate = region.Biome.Tumbleweeds * region.Density;
        var reach = new float[Variants];

        var shapes = new PlantMesh[Variants];
        // Parallel: the shapes are independent of each other.
        Parallel.For(0, Variants,
            v => shapes[v] = SpeciesCatalog.RollingTumbleweed(VegHash.Mix(VegHash.Of("tumbleweed-rolling"), (ulong)v)));
        node._material = material;
        material.SetShaderParameter("rolling", true);
        material.SetShaderParameter("tier_in", Vector2.Zero);
        material.SetShaderParameter("tier_out", Vector2.Zero);
        for (var v = 0; v < Variants; v++)
        {
            var (lo, hi) = shapes[v].Bounds();
            var mid = (lo + hi) * 0.5f;
            node._centre[v] = new Vector3(mid.X, mid.Y, mid.Z);
            // Every shape gets the same reach of 0.8.
            reach[v] = 0.8f;
            node._buf[v] = new float[16 * Capacity];
            var multimesh = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseCustomData = true,
                Mesh = toMesh(shapes[v]),
                InstanceCount = Capacity,
                VisibleInstanceCount = 0
            };
            node._nodes[v] = new MultiMeshInstance3D
            {
                Multimesh = multimesh,
                MaterialOverride = material,
                Layers = 2,
                GIMode = GeometryInstance3D.GIModeEnum.Disabled,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Name = $"Tumbleweed{v}"
            };
            node.AddChild(node._nodes[v]);
        }

        node._shadeMaterial = new ShaderMaterial
        {
            Shader = GD.Load<Shader>("res://Shaders/vegetation_shade.gdshader")
        };
        // A 2 by 2 plane, so the shadow diameter written into the basis is a scale on it.
        var receiver = new PlaneMesh { Size = new Vector2(2f, 2f) };
        node._shade = new MultiMeshInstance3D
        {
            Multimesh = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseCustomData = true,
                Mesh = receiver,
                InstanceCount = Capacity,
                VisibleInstanceCount = 0
            },
            MaterialOverride = node._shadeMaterial,
            Layers = 2,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            GIMode = GeometryInstance3D.GIModeEnum.Disabled,
            Name = "TumbleweedShade"
        };
        node.AddChild(node._shade);

        node._ground = new Ground(terrain.Cached(), mask, placer, region, lowLevel);
        node._field = new TumbleweedField(node._ground, seed, reach);
        return node;
    }

    /// <summary>
    /// Sets how many weeds there are, how far they reach and fade, and whether they cast shadows,
    /// for a detail level; level 0 or below turns them off.
    /// </summary>
    public void SetLevel(int level)
    {
        // Level 0 or below gives no weeds even when I76_TUMBLEWEEDS is set.
        int count = level > 0 ? Override ?? TumbleweedField.CountFor(_rate, level) : 0;
        // At most 16 weeds, the size of the car array as well, however large the rate or the
        // override.
        _field.Count = Math.Min(count, 16);
        _field.Range = VegLevels.TumbleRange(level, VegLevels.LampReach);
        var (fadeStart, fadeEnd) = TumbleweedField.FadeIn(_field.Range);
        _material.SetShaderParameter("fade_start", fadeStart);
        _material.SetShaderParameter("fade_end", fadeEnd);
        // The shadows fade between 60 and 90 m whatever the level.
        _shadeMaterial.SetShaderParameter("fade_start", 60f);
        _shadeMaterial.SetShaderParameter("fade_end", 90f);
        foreach (var instance in _nodes)
            instance.CastShadow = level >= 2
                ? GeometryInstance3D.ShadowCastingSetting.On
                : GeometryInstance3D.ShadowCastingSetting.Off;
        // The shrub cache is cleared here because the placer may answer differently at another
        // level.
        _ground.Reset();
        Visible = _field.Count > 0;
    }

    public override void _Process(double delta)
    {
        if (!IsVisibleInTree() || _field.Count == 0) return;
        var camera = GetViewport()?.GetCamera3D();
        if (camera is null) return;
        var veg = GetParent<Node3D>();
        if (veg is null) return;

        var local = veg.ToLocal(camera.GlobalPosition);
        // The simulation's z runs opposite to Godot's, so z is negated going in and again when
        // drawing.
        var eye = new Vec3(local.X, local.Y, -local.Z);
        var origin = veg.GlobalPosition;
        // The wind front offset is measured from the vegetation origin's world position, with z
        // negated as for everything passed to the simulation.
        _field.FrontOffset = origin.X * Wind.Direction.X - origin.Z * Wind.Direction.Y;
        float dt = (float)delta;
        var start = System.Diagnostics.Stopwatch.GetTimestamp();
        _field.Step(dt, eye, Cars(veg, dt));

        // A first weed put down ahead of the driver, once, for judging the effect by.
        if (Ahead is { } ahead && !_placed && _field.Time >= 1f)
        {
            // One unit along the camera's forward direction, taken into the vegetation's frame to
            // give a heading.
            var forward = veg.ToLocal(camera.GlobalPosition - camera.GlobalTransform.Basis.Z) - local;
            var from = new Vec2(eye.X, eye.Z);
            var heading = new Vec2(forward.X, -forward.Z);
            if (_carCount > 0)
            {
                var carVelocity = new Vec2(_cars[0].Velocity.X, _cars[0].Velocity.Z);
                if (carVelocity.Length() > 2f)
                {
                    from = new Vec2(_cars[0].Position.X, _cars[0].Position.Z);
                    heading = carVelocity;
                }
            }

            // When a car was found but is nearly still, the camera heading is used; this condition
            // then waits until the third second before placing, giving the car time to move off.
            if (heading.LengthSquared() > 1e-6f &&
                (_carCount == 0 || heading != new Vec2(forward.X, -forward.Z) || _field.Time >= 3f))
            {
                _placed = true;
                var along = Vec2.Normalize(heading);
                var side = new Vec2(along.Y, -along.X);
                // The side vector is the heading turned a quarter, so a positive second value puts
                // the weed to one side of the path.
                _field.Place(0, from + along * ahead[0] + side * ahead[1]);
            }
        }

        Draw(eye);
        // An exponential moving average of the frame's cost, weighting each new frame by 2
        // percent.
        _cost = _cost * 0.98 + System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds * 0.02;
    }

    /// <summary>
    /// The cars, in the vegetation's frame with z turned to the simulation's, each with the
    /// velocity taken from its position last frame.
    /// </summary>
    private ReadOnlySpan<TumbleCar> Cars(Node3D veg, float dt)
    {
        _carsNow.Clear();
        int n = 0;
        for (int i = 0; i < CabClip.Count; i++)
        {
            var local = veg.ToLocal(CabClip.Positions[i]);
            var world = new Vec3(local.X, local.Y, -local.Z);
            // A car seen for the first time, or one that moved more than 30 m since last frame,
            // gets no velocity.
            var velocity = Vec3.Zero;
            // The 30 m limit keeps a teleport or respawn from showing as a huge speed that would
            // fling the weeds.
            if (dt > 0f && _carsBefore.TryGetValue(CabClip.Ids[i], out var previous) &&
                Vec3.Distance(previous, world) < 30f)
                velocity = (world - previous) / dt;
            _carsNow[CabClip.Ids[i]] = world;
            // Cars past the sixteenth would overrun the fixed array; the shown code relies on
            // CabClip holding no more.
            _cars[n++] = new TumbleCar(world, velocity);
        }
        // Only the cars seen this frame are kept for the next.
        _carsBefore.Clear();
        // Copying rather than swapping the dictionaries drops cars that have gone since the last
        // frame.
        foreach (var (id, point) in _carsNow) _carsBefore[id] = point;
        _carCount = n;
        return _cars.AsSpan(0, n);
    }

    private TumbleweedField _field;
    private Ground _ground;

    private void Draw(Vec3 eye)
    {
        var counts = new int[Variants];
        _nearest = float.MaxValue;
        int shades = 0;
        foreach (var t in _field.Tumbles) DrawOne(t);

        _drawn = 0;
        for (int v = 0; v < Variants; v++)
        {
            _drawn += counts[v];
            _nodes[v].Multimesh.VisibleInstanceCount = counts[v];
            if (counts[v] > 0)
                _nodes[v].Multimesh.Buffer = _buf[v].AsSpan(0, counts[v] * 16).ToArray();
        }

        _shade.Multimesh.VisibleInstanceCount = shades;
        if (shades > 0)
            _shade.Multimesh.Buffer = _shadeBuf.AsSpan(0, shades * 16).ToArray();

        void DrawOne(in Tumble t)
        {
            if (!t.Active || t.Fade <= 0.001f) return;
            _nearest = MathF.Min(_nearest, Vec3.Distance(t.Position, eye));
            var v = t.Variant;
            var buf = _buf[v];
            // The per-variant count can reach Capacity only because SetLevel caps the field at 16
            // weeds, well under 56 slots.
            int n = counts[v]++;
            int o = n * 16;
            var q = t.Orientation;
            float s = t.Scale;
            float xx = q.X * q.X, yy = q.Y * q.Y, zz = q.Z * q.Z;
            float xy = q.X * q.Y, xz = q.X * q.Z, yz = q.Y * q.Z;
            float wx = q.W * q.X, wy = q.W * q.Y, wz = q.W * q.Z;
            // The rotation matrix of a unit quaternion, written out so the basis can be scaled per
            // axis before it goes into the buffer.
            float m00 = 1 - 2 * (yy + zz), m01 = 2 * (xy - wz), m02 = 2 * (xz + wy);
            float m10 = 2 * (xy + wz), m11 = 1 - 2 * (xx + zz), m12 = 2 * (yz - wx);
            float m20 = 2 * (xz - wy), m21 = 2 * (yz + wx), m22 = 1 - 2 * (xx + yy);
            // Rolling weeds keep an even scale; a weed with Life above zero is squashed to 40 to
            // 75 percent in y, taken from its phase, and to 70 percent in z.
            float hx = s, hy = s, hz = s;
            if (t.Life > 0f)
            {
                hy *= 0.4f + 0.35f * (t.Phase * 7.3f % 1f);
                hz *= 0.7f;
            }

            var c = _centre[v];
            // In this node's frame, the vegetation's, with the simulation's z turned back into Godot's.
            float ex = t.Position.X;
            float ey = t.Position.Y;
            float ez = -t.Position.Z;
            float r00 = m00 * s, r01 = m01 * hy, r02 = m02 * hz;
            float r10 = m10 * s, r11 = m11 * hy, r12 = m12 * hz;
            float r20 = m20 * s, r21 = m21 * hy, r22 = m22 * hz;
            // The shape turns about its bounding centre rather than its mesh origin, so the
            // translation subtracts the rotated and scaled centre: a weed with centre (0, 0.4, 0)
            // at scale 1 and no rotation sits 0.4 m lower than its simulated position.
            float px = ex - (r00 * c.X + r01 * c.Y + r02 * c.Z);
            float py = ey - (r10 * c.X + r11 * c.Y + r12 * c.Z);
            float pz = ez - (r20 * c.X + r21 * c.Y + r22 * c.Z);
            // Godot's Transform3D buffer layout is three rows of basis and origin, twelve floats,
            // followed by four floats of custom data that the shader reads as fade, phase,
            // diameter and phase mapped to -1..1.
            buf[o + 0] = r00;
            buf[o + 1] = r01;
            buf[o + 2] = r02;
            buf[o + 3] = px;
            buf[o + 4] = r10;
            buf[o + 5] = r11;
            buf[o + 6] = r12;
            buf[o + 7] = py;
            buf[o + 8] = r20;
            buf[o + 9] = r21;
            buf[o + 10] = r22;
            buf[o + 11] = pz;
            buf[o + 12] = t.Fade;
            buf[o + 13] = t.Phase;
            buf[o + 14] = t.Radius * 2f;
            buf[o + 15] = t.Phase * 2f - 1f;

            // The shadow: a quad on the ground under the weed, tilted to the slope, fainter the
            // higher the weed is off the ground.
            float lift = MathF.Max(0, t.Position.Y - t.Radius - t.GroundY);
            float shadow = 0.5f * t.Fade * MathF.Exp(-2.2f * lift);
            if (shadow < 0.02f) return; // too faint to see
            float diameter = t.Radius * (1.25f + 0.35f * lift);
            int so = shades++ * 16;
            var sb = _shadeBuf;
            float gx = t.Slope.X, gz = t.Slope.Y;
            sb[so + 0] = diameter;
            sb[so + 1] = 0f;
            sb[so + 2] = 0f;
            sb[so + 3] = ex;
            // The quad's up axis leans with the ground slope, so it lies on the slope instead of
            // level; x and z keep the diameter as their scale.
            sb[so + 4] = gx * diameter;
            sb[so + 5] = 1f;
            sb[so + 6] = -gz * diameter;
            // Raised 3 cm above the ground so the quad does not flicker against the terrain.
            sb[so + 7] = t.GroundY + 0.03f;
            sb[so + 8] = 0f;
            sb[so + 9] = 0f;
            sb[so + 10] = diameter;
            sb[so + 11] = ez;
            sb[so + 12] = shadow;
            sb[so + 13] = 0f;
            sb[so + 14] = 0f;
            sb[so + 15] = 0f;
        }
    }
}
