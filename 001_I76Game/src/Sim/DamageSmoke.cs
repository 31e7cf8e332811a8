/*
 * Emits, moves and draws smoke puffs for damaged vehicles, placed scenery smokers and external
 * fires, in one of two modes chosen each frame from the first car's Modern flag. The 1997 mode
 * spawns two puffs per smoking car per fixed tick into a 256-slot ring, eases their speed, and
 * draws atlas frames through one MultiMesh sorted far to near. The modern mode emits puffs per
 * frame by damage level and distance moved into a 3072-slot ring, and drifts them with lift and
 * wind. It then hands them to SmokeLayer when that is active, or else writes them into six
 * camera-depth slab MultiMeshes. _Ready must run first: it builds the noise, atlas and meshes and
 * sets _ready, which _Process, Burn and Clear check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using I76.Formats.Assembly;
using I76.Game.Assets;
using I76.Game.World;
using I76.Sim.Damage;
using I76.Sim.Vehicles;
using Godot;

namespace I76.Game.Sim;

/// <summary>
/// Smoke and flame puffs off damaged vehicles. The 1997 path draws atlas frames on a
/// fixed-tick pool; the modern path draws soft billboards sorted into depth slabs.
/// </summary>
public partial class DamageSmoke : Node3D
{
    /// <summary>The one running instance.</summary>
    public static DamageSmoke? Current { get; private set; }

    /// <summary>Health forced from the environment, for testing; 0 turns the smoke off.</summary>
    private static readonly float? Held;
    /// <summary>
    /// Ring size of the 1997 pool; it also sets the length of the jitter table built in _Ready and
    /// the 256x256 size of the modern noise texture.
    /// </summary>
    private const int Cap1997 = 256;
    /// <summary>
    /// Instance count of the 1997 MultiMesh and length of _pool; in 1997 mode only the first
    /// Cap1997 slots are cycled.
    /// </summary>
    private const int CapModern = 1024;
    /// <summary>
    /// A 1997 puff's life in fixed ticks; Draw divides age by it, so each of the 20 ticks picks one
    /// FrameTable entry.
    /// </summary>
    private const int Life1997 = 20;
    private const double ModernLife = 2.0 / 3.0;
    private const double ModernRate = 60.0;

    /// <summary>
    /// Vehicles mapped to their scene nodes; only entries whose node is valid, in the tree and
    /// visible emit smoke.
    /// </summary>
    public required Dictionary<Vehicle, CarNode> Cars { get; init; }
    /// <summary>
    /// Supplies the resolver, texture factory, assembler and scenery; a missing resolver or factory
    /// leaves the 1997 atlas unbuilt, and a missing assembler leaves the default rear and engine
    /// points.
    /// </summary>
    public required MissionBuilder Builder { get; init; }
    /// <summary>
    /// Offset added to values from Coords.ToGame to reach the game coordinates puffs are stored in,
    /// and subtracted again before drawing.
    /// </summary>
    public required Func<System.Numerics.Vector3> Origin { get; init; }
    /// <summary>Shader <c>scene_light</c>.</summary>
    public float SceneLight { get; set; } = 1f;

    /// <summary>
    /// Runs after the static field initializers and before any instance exists, filling Held and
    /// RateMul once.
    /// </summary>
    static DamageSmoke()
    {
        // An unset or unparsable I76_SMOKE leaves Held null, so real vehicle health is used; any
        // parsed number replaces health for every car.
        Held = float.TryParse(System.Environment.GetEnvironmentVariable("I76_SMOKE"), NumberStyles.Float, CultureInfo.InvariantCulture, out float held) ? (float?)held : null;
        // RateMul is 0.2 times I76_SMOKE_RATE, or 0.2 when that variable is unset or unparsable;
        // every modern emission rate is multiplied by it.
        RateMul = 0.2f * (float.TryParse(System.Environment.GetEnvironmentVariable("I76_SMOKE_RATE"), NumberStyles.Float, CultureInfo.InvariantCulture, out float rate) ? rate : 1f);
    }

    public override void _Ready()
    {
        // _ExitTree clears Current only if it still points here.
        Current = this;
        // Midpoint displacement on a ring of 256 values: each pass fills the point halfway between
        // points already set, starting from n[0] at zero.
        float[] n = new float[Cap1997];
        double d = 1.0;
        // st runs 128, 64, ..., 1; at st = 128 the only step sets n[128] from n[0] twice, since
        // index 256 wraps to 0, plus an offset of up to 0.5 either way.
        for (int st = Cap1997 / 2; st >= 1; st /= 2)
        {
            for (int i = 0; i < Cap1997; i += 2 * st)
            {
                // The midpoint is the mean of its two neighbours plus noise scaled by d, clamped
                // to [-1, 1].
                n[(i + st) % Cap1997] = Mathf.Clamp((n[i] + n[(i + 2 * st) % Cap1997]) / 2f + (float)((_rng.NextDouble() - 0.5) * d), -1f, 1f);
            }

            // Each finer pass gets 0.6 of the previous amplitude: 1, 0.6, 0.36 and so on.
            d *= 0.6;
        }

        // Starting above zero keeps the division below finite if every difference is zero.
        float peak = 1e-6f;
        // The jitter table holds the differences between neighbouring ring values, wrapping at the
        // end, while tracking the largest magnitude.
        for (int i = 0; i < Cap1997; i++) { _noise[i] = n[(i + 1) % Cap1997] - n[i]; peak = MathF.Max(peak, MathF.Abs(_noise[i])); }
        for (int i = 0; i < Cap1997; i++)
        {
            // Rescales so the largest jitter is 0.05 in magnitude; the 1997 path adds one entry
            // per puff per tick to each velocity axis.
            _noise[i] *= 0.05f / peak;
        }

        // A null atlas leaves _have1997 false, and the 1997 path then stops after hiding the slabs
        // each frame.
        ImageTexture? atlas = BuildAtlas(out Vector2I cell);
        _mat = new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/damage_smoke.gdshader") };
        if (atlas is not null)
        {
            _mat.SetShaderParameter("atlas_near", atlas);
            _mat.SetShaderParameter("atlas_lin", atlas);
            // texel receives the size of one atlas cell in pixels, taken from the first frame
            // loaded.
            _mat.SetShaderParameter("texel", new Vector2(cell.X, cell.Y));
            _have1997 = true;
        }

        // I76_SMOKE set to 0 makes _ready false, so _Process returns at once and Burn reports
        // false; a null Held compares unequal to 0 and enables smoke.
        _ready = Held != 0f;
        // The 1997 mesh: one quad per instance with a full Transform3D plus four custom floats for
        // the shader, hidden until Draw sets a count.
        _mm = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseCustomData = true,
            Mesh = new QuadMesh { Size = Vector2.One, Material = _mat },
            InstanceCount = CapModern,
            VisibleInstanceCount = 0,
        };
        // The large cull margin keeps the instance drawn even though puffs spread far beyond this
        // node's own bounds.
        AddChild(new MultiMeshInstance3D
        {
            Multimesh = _mm,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ExtraCullMargin = 1000f,
            Name = "Puffs",
        });

        // Modern mode draws from here instead; see DrawModern.
        _matM = new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/damage_smoke_modern.gdshader") };
        _matM.SetShaderParameter("noise_tex", Noise);
        _matM.SetShaderParameter("a_cap", 0.3f);
        QuadMesh quadM = new QuadMesh { Size = Vector2.One, Material = _matM };
        // One MultiMesh per entry of SlabFar, all sharing quadM and its material, so the slabs
        // differ only in which puffs they hold.
        for (int s = 0; s < SlabFar.Length; s++)
        {
            // Sixteen floats per instance: twelve for the 3x4 transform rows, then four custom
            // data values, the layout Godot uses for a MultiMesh buffer with custom data and no
            // colors.
            _slabBuf[s] = new float[CapM * 16];
            _slabMm[s] = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseCustomData = true,
                Mesh = quadM,
                InstanceCount = CapM,
                VisibleInstanceCount = 0,
            };
            AddChild(new MultiMeshInstance3D
            {
                Multimesh = _slabMm[s],
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                ExtraCullMargin = 1000f,
                Name = $"Billows{s}",
            });
        }
    }

    /// <summary>Two channels of value noise for the modern shader, 256x256, RGBA8.</summary>
    internal static ImageTexture Noise => _noiseTex ??= BuildNoise();
    /// <summary>
    /// Built on first access, then shared by every instance.
    /// </summary>
    private static ImageTexture? _noiseTex;

    /// <summary>Three smoothstepped octaves (8, 16 and 32 cells) per channel, weighted
    /// 0.5, 0.3 and 0.2, from a fixed seed.</summary>
    private static ImageTexture BuildNoise()
    {
        // A fixed seed makes the texture the same on each run.
        var rng = new System.Random(1976);
        float[][] lattice = new float[2][];
        for (int ch = 0; ch < 2; ch++)
        {
            // Three blocks of 1024 values per channel, one 32x32 block per octave.
            lattice[ch] = new float[3 * 1024];
            for (int i = 0; i < lattice[ch].Length; i++)
            {
                lattice[ch][i] = (float)rng.NextDouble();
            }
        }

        // Each octave's lattice is a 32-wide block of 1024 values, wrapped at its cell count.
        float Octave(int ch, int o, float u, float v)
        {
            // Octaves 0, 1 and 2 have 8, 16 and 32 cells across.
            int cells = 8 << o;
            // Wrapping coordinates at cells makes each octave, and so the texture, tile
            // seamlessly; with at most 32 cells, a row fits in the 32-wide block.
            float At(int xx, int yy) => lattice[ch][o * 1024 + yy % cells * 32 + xx % cells];
            float fx = u * cells, fy = v * cells;
            int x0 = (int)MathF.Floor(fx), y0 = (int)MathF.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            // Smoothstep weights remove the kinks plain bilinear blending leaves at cell edges.
            tx = tx * tx * (3f - 2f * tx);
            ty = ty * ty * (3f - 2f * ty);
            return Mathf.Lerp(Mathf.Lerp(At(x0, y0), At(x0 + 1, y0), tx), Mathf.Lerp(At(x0, y0 + 1), At(x0 + 1, y0 + 1), tx), ty);
        }

        byte[] rgba = new byte[Cap1997 * Cap1997 * 4];
        for (int y = 0; y < Cap1997; y++)
        for (int x = 0; x < Cap1997; x++)
        {
            // Samples at texel centres, so x = 0 gives u = 0.5/256.
            float u = (x + 0.5f) / Cap1997, v = (y + 0.5f) / Cap1997;
            for (int ch = 0; ch < 2; ch++)
            {
                // The weights sum to 1 and lattice values lie in [0, 1), so f stays in [0, 1).
                float f = Octave(ch, 0, u, v) * 0.5f + Octave(ch, 1, u, v) * 0.3f + Octave(ch, 2, u, v) * 0.2f;
                // Rounds to the nearest byte in the R and G channels; B stays 0.
                rgba[(y * Cap1997 + x) * 4 + ch] = (byte)Math.Clamp(f * 255f + 0.5f, 0f, 255f);
            }

            rgba[(y * Cap1997 + x) * 4 + 3] = 255;
        }

        return ImageTexture.CreateFromImage(Image.CreateFromData(Cap1997, Cap1997, false, Image.Format.Rgba8, rgba));
    }

    /// <summary>The three kinds' twelve frames each, one row per kind, each looked up by
    /// stem so a missing member is named.</summary>
    private ImageTexture? BuildAtlas(out Vector2I cell)
    {
        // cell stays zero whenever null is returned.
        cell = default;
        var resolver = Builder.Resolver;
        TextureFactory? factory = Builder.Textures;
        if (resolver is null || factory is null)
        {
            return null;
        }

        Image? atlas = null;
        for (int k = 0; k < Kinds.Length; k++)
        for (int j = 0; j < 12; j++)
        {
            // j runs 0..11: j / 4 gives the group digit 1..3 and j % 4 the member 1..4, so j = 5
            // gives the suffix _202.
            string stem = $"{Kinds[k]}_{j / 4 + 1}0{j % 4 + 1}";
            string? name = resolver.FindByStem(stem);
            // Any missing frame abandons the whole atlas and logs its stem.
            if (name is null || factory.GetRgba(name) is not { } one)
            {
                GD.Print($"damage smoke: texture {stem} not found");
                return null;
            }

            // The first frame fixes the cell size; the atlas holds 12 cells across and one row per
            // kind.
            if (atlas is null)
            {
                cell = new Vector2I(one.Width, one.Height);
                atlas = Image.CreateEmpty(cell.X * 12, cell.Y * 3, false, Image.Format.Rgba8);
            }

            // Every later frame must match that size, or the atlas is abandoned.
            if (one.Width != cell.X || one.Height != cell.Y)
            {
                GD.Print($"damage smoke: {stem} is {one.Width}x{one.Height}, not {cell.X}x{cell.Y}");
                return null;
            }

            // Frame j goes to column j of row k.
            atlas.BlitRect(Image.CreateFromData(one.Width, one.Height, false, Image.Format.Rgba8, one.Rgba),
                new Rect2I(0, 0, one.Width, one.Height), new Vector2I(j * cell.X, k * cell.Y));
        }

        // Reached only when Kinds is empty, since otherwise the loop either returned or set atlas.
        if (atlas is null)
        {
            return null;
        }

        GD.Print($"damage smoke: atlas {atlas.GetWidth()}x{atlas.GetHeight()}");
        return ImageTexture.CreateFromImage(atlas);
    }

    /// <summary>
    /// 1997 puffs, a ring written at _next.
    /// </summary>
    private readonly Puff[] _pool = new Puff[CapModern];
    /// <summary>
    /// Fixed seed for jitter, spawn offsets and lifetimes.
    /// </summary>
    private readonly System.Random _rng = new(7676);
    /// <summary>
    /// Velocity jitter built in _Ready, read cyclically through _noiseAt &amp; 255.
    /// </summary>
    private readonly float[] _noise = new float[256];
    /// <summary>
    /// Rear z per vehicle definition, keys compared without case.
    /// </summary>
    private readonly Dictionary<string, float> _minZ = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Fractional puff counts carried between ticks per car in the fixed-tick path.
    /// </summary>
    private readonly Dictionary<CarNode, double> _carry = new();
    /// <summary>
    /// Last smoke kind per car, used to log only changes; an entry is removed when its car stops
    /// smoking.
    /// </summary>
    private readonly Dictionary<CarNode, int> _kindOf = new();
    /// <summary>
    /// Starts true, so a first frame in 1997 mode counts as a switch and clears state.
    /// </summary>
    private bool _modern = true;
    /// <summary>The tick this copy last ran for (see <see cref="SimClock"/>).</summary>
    private int _lastTick = SimClock.Now;
    /// <summary>
    /// Car position in game coordinates at the previous modern frame, for the distance-based
    /// emission.
    /// </summary>
    private readonly Dictionary<CarNode, System.Numerics.Vector3> _lastAt = new();

    /// <summary>Modern puff rate multiplier, scaled from the environment.</summary>
    private static readonly float RateMul;
    /// <summary>
    /// Scales every modern puff's final size.
    /// </summary>
    private const float SizeBoost = 1.45f;
    /// <summary>The modern pool.</summary>
    private const int CapM = 3072;
    /// <summary>Streamwise spacing between puffs at level 0, game units.</summary>
    private const float StreamSpacing = 0.32f;
    /// <summary>
    /// Modern puffs, a ring written at _mnext: once it wraps, a new puff overwrites the slot it
    /// lands on, live or not.
    /// </summary>
    private readonly MPuff[] _mp = new MPuff[CapM];
    /// <summary>Horizontal drift of the modern puffs.</summary>
    private static readonly Vector3 Wind = new(I76.Formats.Vegetation.Wind.Direction.X * 1.2f, 0f, I76.Formats.Vegetation.Wind.Direction.Y * 1.2f);
    /// <summary>
    /// Per car: L, the damage level easing toward the stage, and C, the fractional puff count
    /// carried between frames.
    /// </summary>
    private readonly Dictionary<CarNode, (float L, double C)> _lvl = new();
    private int _mnext;
    /// <summary>Far edge of each depth slab in camera depth, nearest first.</summary>
    private static readonly float[] SlabFar = { 6f, 12f, 20f, 34f, EmberReach, float.MaxValue };
    private readonly MultiMesh[] _slabMm = new MultiMesh[SlabFar.Length];
    /// <summary>
    /// Per-slab instance buffers, filled by DrawModern and handed to each MultiMesh on flush.
    /// </summary>
    private readonly float[][] _slabBuf = new float[SlabFar.Length][];
    /// <summary>
    /// Sorted modern puffs in far-to-near order, 16 floats each; given to SmokeLayer, or read back
    /// for density while filling slabs.
    /// </summary>
    private readonly float[] _layerBuf = new float[CapM * 16];
    /// <summary>The mirror pass, built the first time the composite layer is active.</summary>
    private MirrorDraw? _mirror;
    private ShaderMaterial? _matM;
    private Godot.DirectionalLight3D? _sun;
    /// <summary>
    /// Sort keys hold negative depth, so an ascending sort puts the farthest puff first.
    /// </summary>
    private readonly float[] _keyM = new float[CapM];
    /// <summary>
    /// Pool slot of each key, permuted along with _keyM by Array.Sort.
    /// </summary>
    private readonly int[] _idxM = new int[CapM];
    /// <summary>
    /// 1997 draw order as (depth, slot) pairs.
    /// </summary>
    private readonly List<(float Key, int Slot)> _order = new();
    /// <summary>Engine point per vehicle definition.</summary>
    private readonly Dictionary<string, (float X, float Y, float Z)> _engine = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Camera distance within which a scenery smoker gets a flame.
    /// </summary>
    private const float FireReach = 130f;
    /// <summary>
    /// Camera distance within which a scenery smoker emits a column.
    /// </summary>
    private const float SmokeReach = 250f;
    /// <summary>
    /// How many of the nearest flames get the second flag of Set.
    /// </summary>
    private const int FireLights = 3;
    /// <summary>
    /// Flames nearer than this get the third flag of Set; it is also the depth cut-off of the 1997
    /// draw, the far edge of slab 4 and the cap on distance counted per modern frame.
    /// </summary>
    private const float EmberReach = 60f;

    /// <summary>Flames at the placed smoke sources, made when the camera first comes near.</summary>
    private StaticFire?[] _fires = Array.Empty<StaticFire>();
    /// <summary>
    /// Fractional column puffs per scenery smoker index.
    /// </summary>
    private readonly Dictionary<int, double> _staticCarry = new();
    /// <summary>
    /// Fractional puffs per Burn key, dropped by Extinguish.
    /// </summary>
    private readonly Dictionary<object, double> _burnCarry = new();

    /// <summary>Modern-side smoke for an external fire. The flame is the caller's,
    /// so this only adds the column; false when modern smoke is not drawn.</summary>
    public bool Burn(object key, Vector3 at, float amount, double dt, float spread)
    {
        // Emits nothing unless SmokeLayer is active, the modern mode is on and smoke is enabled.
        if (!SmokeLayer.Active || !_modern || !_ready)
        {
            return false;
        }

        // With RateMul at its default 0.2 this is 35 × amount puffs per second; at amount 1 and dt
        // of 1/60 it adds about 0.58 a frame, so a puff comes out on most frames and the remainder
        // carries.
        double c = _burnCarry.GetValueOrDefault(key) + dt * 70.0 * RateMul * 2.5 * amount;
        int n = (int)c;
        _burnCarry[key] = c - n;
        // at is a Godot position; it becomes game coordinates with the origin offset added.
        var w = Coords.ToGame(at) + Origin();
        for (int i = 0; i < n; i++)
        {
            // Each puff scatters up to half of spread either way in x and z, at level 2 with lift
            // 1.3 and no inherited velocity.
            SpawnModern(w + new System.Numerics.Vector3((float)(_rng.NextDouble() - 0.5) * spread, 0, (float)(_rng.NextDouble() - 0.5) * spread), System.Numerics.Vector3.Zero, 2f, 0f, 1.3f);
        }

        return true;
    }

    /// <summary>A flame that went out takes its carry with it, so a re-ignition
    /// starts clean rather than inheriting the leftover fraction.</summary>
    public void Extinguish(object key)
    {
        _burnCarry.Remove(key);
    }

    /// <summary>Clears the pools and the carries, keeping the cars.</summary>
    public void Clear()
    {
        // Per-car carries, levels and last positions stay, as does the static carry.
        Array.Clear(_pool);
        Array.Clear(_mp);
        _burnCarry.Clear();
        _liveM = 0;
        // Skipped when _ready is false, which is also the case before _Ready has built the meshes.
        if (_ready)
        {
            SmokeLayer.Submit(this, _layerBuf, 0, System.Numerics.Vector3.One);
            HideBillows();
            _mm.VisibleInstanceCount = 0;
        }
    }

    /// <summary>
    /// Time spent here is counted under Hitch's Views phase.
    /// </summary>
    public override void _Process(double delta)
    {
        using (Hitch.Time(Hitch.Phase.Views))
        {
            if (!_ready)
            {
                return;
            }

            // The mode follows the first car's Modern flag; with no cars it is modern.
            bool modern = Cars.Values.FirstOrDefault()?.Modern ?? true;
            // A switch empties both pools and the per-car state, so no puffs or carries cross
            // between modes.
            if (modern != _modern)
            {
                _modern = modern;
                Array.Clear(_pool);
                Array.Clear(_mp);
                _carry.Clear();
                _lvl.Clear();
                _lastAt.Clear();
            }

            if (modern)
            {
                // Hides the 1997 mesh so only the modern output shows.
                _mm.VisibleInstanceCount = 0;
                ProcessModern(delta);
                return;
            }

            // In 1997 mode the composite layer gets an empty batch, every static flame is switched
            // off and the slabs are hidden.
            SmokeLayer.Submit(this, _layerBuf, 0, System.Numerics.Vector3.One);
            foreach (var fire in _fires)
            {
                fire?.Set(false, false, false);
            }

            HideBillows();
            if (!_have1997)
            {
                return;
            }

            _mat.SetShaderParameter("modern", modern);
            _mat.SetShaderParameter("scene_light", SceneLight);
            int cap = modern ? CapModern : Cap1997;
            // SimClock.Take is given _lastTick by reference and 4; its result is the number of
            // fixed ticks simulated this frame, and dt is one tick's length.
            int ticks = SimClock.Take(ref _lastTick, 4);
            double dt = SimClock.Tick;
            float life = modern ? (float)ModernLife : Life1997;
            for (int tick = 0; tick < ticks; tick++)
            {
                foreach (var (v, car) in Cars)
                {
                    // Freed, detached or hidden cars neither emit nor lose their kind entry.
                    if (!GodotObject.IsInstanceValid(car) || !car.IsInsideTree() || !car.IsVisibleInTree())
                    {
                        continue;
                    }

                    // Health comes from Held when set, else the gauge fraction, else 1 when there
                    // is no health; dead cars and those at 0.75 or above stop smoking.
                    float h = Held ?? (v.Health?.GaugeFraction() ?? 1f);
                    if (Combat_IsDead(v) || h >= 0.75f)
                    {
                        _kindOf.Remove(car);
                        continue;
                    }

                    int kind = KindFor(h);
                    if (!_kindOf.TryGetValue(car, out int was) || was != kind)
                    {
                        _kindOf[car] = kind;
                        GD.Print($"damage smoke: {car.Name} at {car.GamePosition} health {h:0.00}, kind {kind} ({Kinds[kind]})");
                    }

                    int count;
                    if (modern)
                    {
                        double c = _carry.GetValueOrDefault(car) + dt * ModernRate;
                        count = (int)c;
                        _carry[car] = c - count;
                    }
                    else
                    {
                        // Two puffs per car per tick.
                        count = 2;
                    }

                    for (int i = 0; i < count; i++)
                    {
                        Spawn(car, v, kind, cap);
                    }
                }

                // In 1997 mode age advances one per tick, matching a life counted in ticks.
                float step = modern ? (float)dt : 1f;
                for (int i = 0; i < cap; i++)
                {
                    ref var p = ref _pool[i];
                    if (!p.Live)
                    {
                        continue;
                    }

                    // A puff is retired on the tick its age reaches its life, before it moves.
                    if (p.Age >= life)
                    {
                        p.Live = false;
                        continue;
                    }

                    p.X += dt * p.Vx;
                    p.Y += dt * p.Vy;
                    p.Z += dt * p.Vz;
                    // The speed eases toward its target along the puff's launch direction.
                    float k = 2f * (float)dt;
                    float s = p.S;
                    // S moves toward Target by fraction k; when k is outside [0, 0.95] or the gap
                    // is under 0.005 it snaps to Target. Example: S 20, Target 15 and k 0.1 give
                    // next 19.5, so the velocity loses 0.5 along the launch direction.
                    float next = k >= 0f && k <= 0.95f && MathF.Abs(p.Target - s) >= 0.005f ? s + k * (p.Target - s) : p.Target;
                    // One jitter entry per puff per tick, the same on all three axes, stepping
                    // _noiseAt through the 256-entry table.
                    float jitter = _noise[++_noiseAt & 255] * (modern ? (float)dt * 30f : 1f);
                    // Puffs from cars slower than 0.1 keep a zero direction, so they get only the
                    // jitter.
                    p.Vx += p.Dx * (next - s) + jitter;
                    p.Vy += p.Dy * (next - s) + jitter;
                    p.Vz += p.Dz * (next - s) + jitter;
                    p.S = next;
                    p.Age += step;
                }
            }

            // Draw runs once per frame after all ticks, even when none ran.
            Draw(modern, cap, life);
        }
    }

    /// <summary>Modern-mode emission and motion: puffs per car by damage level and by the
    /// distance the car moved, then the static sources, then the drift of every live puff.</summary>
    private void ProcessModern(double delta)
    {
        // Frame time is capped at 0.25 s, so a long stall emits and moves puffs by at most a
        // quarter second.
        double dt = Math.Min(delta, 0.25);
        _matM!.SetShaderParameter("scene_light", SceneLight);

        foreach (var kv in Cars)
        {
            var (v, car) = kv;
            if (GodotObject.IsInstanceValid(car) && car.IsInsideTree() && car.IsVisibleInTree())
            {
                float h = Held ?? (v.Health?.GaugeFraction() ?? 1f);
                // A car that stops smoking loses its level, carry and last position, so if damaged
                // again it restarts at its stage with no distance moved.
                if (Combat_IsDead(v) || h >= 0.75f)
                {
                    _kindOf.Remove(car);
                    _lvl.Remove(car);
                    _lastAt.Remove(car);
                    continue;
                }

                int stage = KindFor(h);
                if (!_kindOf.TryGetValue(car, out int was) || was != stage)
                {
                    _kindOf[car] = stage;
                    GD.Print($"damage smoke: {car.Name} at {car.GamePosition} health {h:0.00}, kind {stage} ({Kinds[stage]})");
                }

                (float L, double C) q = _lvl.TryGetValue(car, out var p) ? p : (stage, 0.0);
                // The level moves toward the stage by at most one unit per second, so a jump from
                // stage 0 to 2 blends over two seconds; a car new to _lvl starts at its stage.
                q.L = Mathf.MoveToward(q.L, stage, (float)dt);
                float L = q.L;
                // Base rate rises from 16 to 30 over levels 0..1 and from 30 to 70 over 1..2; with
                // the default RateMul, level 1 gives 6 puffs per second.
                float rate = (L < 1f ? Mathf.Lerp(16f, 30f, L) : Mathf.Lerp(30f, 70f, L - 1f)) * RateMul;
                // Two sines give the column a slow pulse, offset per car.
                double t = Godot.Time.GetTicksMsec() / 1000.0 + car.GetInstanceId() % 97;
                // The pulse starts above level 0.5 and reaches full depth at 1.5, where amp swings
                // between 0.1 and 1.9; at level 0 amp stays 1.
                float amp = 1f + Mathf.Clamp(L - 0.5f, 0f, 1f) * 0.9f * (float)(Math.Sin(t * 2.9) * Math.Sin(t * 1.3 + 1.0));
                var now = Coords.ToGame(car.GlobalPosition) + Origin();
                // A car seen for the first time counts as not having moved.
                var prev = _lastAt.TryGetValue(car, out var old) ? old : now;
                float moved = (now - prev).Length();
                _lastAt[car] = now;
                // Spacing widens as the pool fills past 40 percent.
                float lvl = Mathf.Lerp(StreamSpacing, 0.176f, Mathf.Clamp(L / 2f, 0f, 1f)) * (1f + 3f * Math.Max(0f, _liveM / (float)CapM - 0.4f));
                // Takes the larger of the time-based and the distance-based count, so a moving car
                // lays puffs by distance. Example: at level 0, low fill and 1 unit moved in a 1/60
                // s frame, distance gives about 3.1 against 0.053 by time. Distance is capped at
                // EmberReach.
                q.C += Math.Max(dt * rate * Math.Max(amp, 0.05f), Math.Min(moved, EmberReach) / lvl * Math.Max(amp, 0.7f));
                // At most 12 puffs per car per frame; the whole part leaves the carry even when
                // capped, so the excess is dropped.
                int n = Math.Min((int)q.C, 12);
                q.C -= (int)q.C;
                _lvl[car] = q;
                // Puffs are spread back along the distance travelled since the last frame.
                for (int i = 0; i < n; i++)
                {
                    float f = (i + 0.5f) / n;
                    // With n = 4, f runs 0.125 to 0.875 and the shifts place puffs 0.875 down to
                    // 0.125 of the way back toward the previous position; a car standing still
                    // spreads them in time through back instead.
                    SpawnModern(car, v, L, moved > 0.01f ? 0f : (float)(dt * f), (prev - now) * (1f - f));
                }
            }
        }

        // Puffs new this frame from cars and scenery all age and move in the loop below before
        // drawing.
        StaticSmokers(dt);

        int live = 0;
        for (int i = 0; i < CapM; i++)
        {
            ref var p = ref _mp[i];
            if (!p.Live)
            {
                continue;
            }

            // Age grows before the check, so a puff dies on the frame its age reaches Life.
            if ((p.Age += (float)dt) >= p.Life)
            {
                p.Live = false;
                continue;
            }

            ++live;
            float phi = p.Age / p.Life;
            // Target rise speed is 2 × Lift at birth, falling quadratically to zero at the end of
            // life; Vy eases toward it at 1.2 per second.
            float ta = 2f * p.Lift * (1f - phi) * (1f - phi);
            p.Vy += (ta - p.Vy) * Math.Min(1f, 1.2f * (float)dt);
            // Horizontal velocity eases toward Wind at 0.9 per second, wearing off the velocity
            // inherited at spawn.
            float b = Math.Min(1f, 0.9f * (float)dt);
            p.Vx += (Wind.X - p.Vx) * b;
            p.Vz += (Wind.Z - p.Vz) * b;
            p.X += dt * p.Vx;
            p.Y += dt * p.Vy;
            p.Z += dt * p.Vz;
        }

        // The live count feeds the next frame's spacing factor.
        _liveM = live;
        DrawModern();
    }

    /// <summary>The placed smoke sources of the scenery: flames on the nearest ones, and a
    /// column from every source within reach of the camera.</summary>
    private void StaticSmokers(double dt)
    {
        ScenerySpawner? scenery = Builder.Scenery;
        // Nothing happens without scenery, smokers or a camera.
        if (scenery is null || scenery.Smokers.Count == 0 || GetViewport().GetCamera3D() is not { } cam)
        {
            return;
        }

        var origin = Origin();
        var camGame = Coords.ToGame(cam.GlobalPosition) + origin;
        // Columns scatter over a sixth of the smoke extent's first component, at least 1 unit.
        float span = Math.Max(1f, scenery.SmokeExtent.Item1 / 6f);
        // The flame array is rebuilt when the smoker count changes, so its indices follow
        // scenery.Smokers.
        if (_fires.Length != scenery.Smokers.Count)
        {
            _fires = new StaticFire?[scenery.Smokers.Count];
        }

        var near = new List<(float D2, int i)>();
        for (int i = 0; i < scenery.Smokers.Count; i++)
        {
            float d2 = System.Numerics.Vector3.DistanceSquared(scenery.Smokers[i], camGame);
            if (d2 <= FireReach * FireReach)
            {
                near.Add((d2, i));
            }
            else
            {
                _fires[i]?.Set(false, false, false);
            }
        }

        // Nearest first, so the first FireLights entries get the second flag of Set.
        near.Sort((a, b) => a.D2.CompareTo(b.D2));
        StaticFire.SceneLight = SceneLight;
        // Flames are placed only when the flame extent's first component is positive and
        // WreckFire.Enabled holds.
        for (int k = 0; k < near.Count && scenery.FlameExtent.Item1 > 0f && WreckFire.Enabled; k++)
        {
            int i = near[k].i;
            if (_fires[i] is null)
            {
                // Made once per source index and kept as a child.
                _fires[i] = new StaticFire(scenery.FlameExtent.Item1, scenery.FlameExtent.Item2) { Name = $"StaticFire{i}" };
                AddChild(_fires[i]);
            }

            // Converts the source from game coordinates back into this node's Godot space.
            _fires[i]!.Position = Coords.ToGodot(scenery.Smokers[i] - origin);
            _fires[i]!.Set(true, k < FireLights, near[k].D2 < EmberReach * EmberReach);
        }

        for (int i = 0; i < scenery.Smokers.Count; i++)
        {
            var src = scenery.Smokers[i];
            if (System.Numerics.Vector3.DistanceSquared(src, camGame) > SmokeReach * SmokeReach)
            {
                continue;
            }

            // 35 puffs per second per source at the default RateMul, fractions carried per index.
            double carry = _staticCarry.GetValueOrDefault(i) + dt * 70.0 * RateMul * 2.5;
            int n = (int)carry;
            _staticCarry[i] = carry - n;
            for (int j = 0; j < n; j++)
            {
                // Puffs start 0.8 of the flame extent's first component above the source, at level
                // 2 with lift 2.
                SpawnModern(src + new System.Numerics.Vector3((float)(_rng.NextDouble() - 0.5) * span, scenery.FlameExtent.Item1 * 0.8f, (float)(_rng.NextDouble() - 0.5) * span), System.Numerics.Vector3.Zero, 2f, 0f, 2f);
            }
        }
    }

    private void SpawnModern(CarNode car, Vehicle v, float level, float back,
        System.Numerics.Vector3 shift = default)
    {
        float a = (float)_rng.NextDouble(), w = (float)_rng.NextDouble(), c = (float)_rng.NextDouble();
        var e = EnginePoint(car);
        // Jitters up to 0.3 sideways, 0.25 along the car, and 0.1 to 0.4 above the engine point.
        float x = e.X + (a - 0.5f) * 0.6f;
        float z = e.Z + (w - 0.5f) * 0.5f;
        float y = e.Y + 0.1f + 0.3f * c;
        // Model z is negated for the Godot local transform, as in the 1997 Spawn.
        var loc = car.GlobalTransform * new Godot.Vector3(x, y, -z);
        // Inherits the vehicle velocity with lift 1; shift places the puff back along the car's
        // path.
        EmitModern(Coords.ToGame(loc) + Origin() + shift, v.Vel, level, back, 1f);
    }

    private void SpawnModern(System.Numerics.Vector3 at, System.Numerics.Vector3 vel,
        float level, float back, float lift)
    {
        // Scatters up to 0.5 in x and z and up to 0.3 upward.
        var junk = new System.Numerics.Vector3((float)_rng.NextDouble() - 0.5f, 0.3f * (float)_rng.NextDouble(), (float)_rng.NextDouble() - 0.5f);
        EmitModern(at + junk, vel, level, back, lift);
    }

    private void EmitModern(System.Numerics.Vector3 g, System.Numerics.Vector3 vel,
        float level, float back, float lift)
    {
        float first1 = (float)_rng.NextDouble(), first2 = (float)_rng.NextDouble(), first3 = (float)_rng.NextDouble(),
            first4 = (float)_rng.NextDouble(), first5 = (float)_rng.NextDouble();
        // Density is 0.3 at level 0, 0.6 at 1 and 0.5 at 2, then times 1.4.
        float dens = (level < 1f ? Mathf.Lerp(0.3f, 0.6f, level) : Mathf.Lerp(0.6f, 0.5f, level - 1f)) * 1.4f;
        float sz = level < 1f ? Mathf.Lerp(0.7f, 1.0f, level) : Mathf.Lerp(1.0f, 1.3f, level - 1f);
        // Size factor is 0.7, 1.0 and 1.3 at levels 0, 1 and 2, scaled by SizeBoost and by lift:
        // lift 2 gives 1 + 0.5/1.6 ≈ 1.31.
        sz *= SizeBoost * (1f + 0.5f * (lift - 1f) / 1.6f);
        // Overwrites whatever puff holds this ring slot.
        ref var p = ref _mp[_mnext];
        _mnext = (_mnext + 1) % CapM;
        p = new MPuff
        {
            Live = true,
            X = g.X - vel.X * back, Y = g.Y, Z = g.Z - vel.Z * back,
            Vx = vel.X * 0.15f + (first4 - 0.5f) * 0.8f,
            Vy = (1.2f + first5) * lift,
            Vz = vel.Z * 0.15f + (first5 - 0.5f) * 0.8f,
            Life = 2f + 2f * first1 * first4 + 1.2f * first2 * (level / 2f),
            End = (1.6f + 2.6f * first2 * first2 + 0.6f * first4) * sz,
            Dens = dens,
            Lift = lift,
            Dark = level < 1f ? level * 0.4f : Mathf.Lerp(0.4f, 1f, Mathf.Clamp(level - 1f, 0f, 1f)),
            Seed = first3,
        };
        // Caps life at 4 s; the formula can reach 5.2 at level 2.
        p.Life = Math.Min(p.Life, 4f);
    }

    /// <summary>Hides every depth slab (count 0).</summary>
    private void HideBillows()
    {
        foreach (var mm in _slabMm)
        {
            mm.VisibleInstanceCount = 0;
        }
    }

    public override void _ExitTree()
    {
        SmokeLayer.Release(this);
        if (Current == this)
        {
            Current = null;
        }
    }

    /// <summary>Modern-mode drawing: live puffs within reach are sorted far to near and handed
    /// to the composite layer when it is active, otherwise written into the depth slabs.</summary>
    private void DrawModern()
    {
        // Without a camera everything is hidden and an empty batch is submitted.
        if (GetViewport().GetCamera3D() is not { } cam)
        {
            HideBillows();
            SmokeLayer.Submit(this, _layerBuf, 0, System.Numerics.Vector3.One);
            return;
        }

        var inv = cam.GlobalTransform;
        var origin = Origin();
        if (_sun is null)
        {
            // Lights may be added after this node entered the tree, so one lazy lookup.
            _sun = GetTree().Root.FindChildren("*", "DirectionalLight3D", true, false).OfType<Godot.DirectionalLight3D>().FirstOrDefault();
        }

        // Takes the light's +Z axis, which points back toward the light, or a fixed upward-leaning
        // vector when no directional light was found.
        var sun = _sun is { } light ? light.GlobalTransform.Basis.Z : new Godot.Vector3(0.3f, 0.8f, 0.5f);
        // The inverse camera basis turns the sun direction into view space for the shader.
        _matM!.SetShaderParameter("sun_view", inv.Basis.Inverse() * sun);
        int n = 0;
        for (int i = 0; i < CapM; i++)
        {
            ref var p = ref _mp[i];
            if (!p.Live)
            {
                continue;
            }

            // Removes the origin and negates game z to reach Godot space.
            var gp = new Godot.Vector3((float)(p.X - origin.X), (float)(p.Y - origin.Y), -(float)(p.Z - origin.Z));
            // Distance in front of the camera along its view axis; puffs nearer than the near
            // plane or past 150 are skipped.
            float depth = -inv.Basis.Z.Dot(gp - inv.Origin);
            if (depth < cam.Near || depth > 150f)
            {
                continue;
            }

            _keyM[n] = -depth;
            _idxM[n++] = i;
        }

        // Sorts the first n keys and carries the slot indices along.
        Array.Sort(_keyM, _idxM, 0, n);
        for (int k = 0; k < n; k++)
        {
            ref var p = ref _mp[_idxM[k]];
            float ph = p.Age / p.Life;
            // Ease-out: at half life ph2 is 0.75, so puffs swell quickly then settle; D runs from
            // 0.8 to End.
            float ph2 = 1f - (1f - ph) * (1f - ph);
            float D = Mathf.Lerp(0.8f, p.End, ph2);
            int o = k * 16;
            // Layer entries hold the size in slot 0, the Godot-space position in slots 3, 7 and
            // 11, and life fraction, density, darkness and seed in 12 to 15.
            _layerBuf[o] = D;
            _layerBuf[o + 3] = (float)(p.X - origin.X);
            _layerBuf[o + 7] = (float)(p.Y - origin.Y);
            _layerBuf[o + 11] = -(float)(p.Z - origin.Z);
            _layerBuf[o + 12] = ph;
            _layerBuf[o + 13] = p.Dens;
            _layerBuf[o + 14] = p.Dark;
            _layerBuf[o + 15] = p.Seed;
        }

        // When the composite layer is present it draws the body.
        if (SmokeLayer.Active)
        {
            SmokeLayer.SceneLight = SceneLight;
            HideBillows();
            SmokeLayer.Submit(this, _layerBuf, n, System.Numerics.Vector3.One);
            // Built once, the first time the layer is active.
            if (_mirror is null)
            {
                _mirror = new MirrorDraw(this, CapM, System.Numerics.Vector3.One);
            }

            _mirror.Update(_layerBuf, n, SceneLight);
            return;
        }
        else
        {
            // Thin receives the sorted buffer and camera before the slabs read density back from
            // it.
            SmokeLayer.Thin(_layerBuf, n, cam);
            SmokeLayer.Lights(_matM);
            // Slabs are filled from the farthest down to the nearest, in the sorted order.
            Vector3 sum = default;
            // Starts at the farthest slab, whose far edge is float.MaxValue.
            int slab = SlabFar.Length - 1;
            int count = 0;

            // Uploads the slab's buffer when it holds puffs and sets its custom bounds to a unit
            // box at their mean position, then steps one slab nearer with the count and sum reset.
            void Flush()
            {
                var mm = _slabMm[slab];
                if (count > 0)
                {
                    mm.Buffer = _slabBuf[slab];
                    var c = sum / count;
                    mm.CustomAabb = new Aabb(c - Vector3.One * 0.5f, Vector3.One);
                }

                mm.VisibleInstanceCount = count;
                --slab;
                count = 0;
                sum = default;
            }

            for (int k = 0; k < n; k++)
            {
                ref var p = ref _mp[_idxM[k]];
                float px = (float)(p.X - origin.X), py = (float)(p.Y - origin.Y), pz = -(float)(p.Z - origin.Z);
                // Steps nearer while the puff lies within the next-nearer slab's far edge.
                // Example: depths 40, 25 and 5 fill slabs 4, 3 and 0, flushing slab 5 empty on the
                // way.
                while (slab > 0 && -_keyM[k] <= SlabFar[slab - 1])
                {
                    Flush();
                }

                float ph = p.Age / p.Life;
                float ph2 = 1f - (1f - ph) * (1f - ph);
                float D = Mathf.Lerp(0.8f, p.End, ph2);
                var s = _slabBuf[slab];
                int q = count++ * 16;
                // Uniform scale D on the diagonal, position in the last column of each row.
                s[q + 0] = D; s[q + 1] = 0; s[q + 2] = 0; s[q + 3] = px;
                s[q + 4] = 0; s[q + 5] = D; s[q + 6] = 0; s[q + 7] = py;
                s[q + 8] = 0; s[q + 9] = 0; s[q + 10] = D; s[q + 11] = pz;
                // Density is read from _layerBuf, so any change Thin made to it carries into the
                // slab.
                s[q + 12] = ph; s[q + 13] = _layerBuf[k * 16 + 13]; s[q + 14] = p.Dark; s[q + 15] = p.Seed;
                sum += new Vector3(px, py, pz);
            }

            // Flushes the current slab and every nearer one, which hides those left empty.
            while (slab >= 0)
            {
                Flush();
            }
        }
    }

    private static bool Combat_IsDead(Vehicle v)
    {
        return I76.Sim.Weapons.Combat.IsDead(v);
    }

    /// <summary>The 1997 path: one puff behind the rear of the vehicle, launched with the
    /// car's velocity plus a lift, its speed easing to three quarters along the travel.</summary>
    private void Spawn(CarNode car, Vehicle v, int kind, int cap)
    {
        float a = (float)_rng.NextDouble(), b = (float)_rng.NextDouble(), c = (float)_rng.NextDouble();
        // Up to half a unit sideways, one unit behind the rear ±0.5, and 1.2 to 1.7 up.
        float x = a - 0.5f;
        float z = RearZ(car) - 1f + b - 0.5f;
        float y = 1.2f + 0.5f * c;
        // Model z is negated for Godot local space.
        var wg = Coords.ToGame(car.GlobalTransform * new Godot.Vector3(x, y, -z)) + Origin();
        var w = v.Vel;
        float spd = v.Speed;
        ref var pg = ref _pool[_next];
        _next = (_next + 1) % cap;
        pg = new Puff
        {
            Live = true, X = wg.X, Y = wg.Y, Z = wg.Z,
            Vx = w.X, Vy = w.Y + 1.2f, Vz = w.Z, Kind = kind,
        };
        // Below 0.1 speed the direction, S and Target stay zero, so the easing changes nothing.
        if (spd > 0.1f)
        {
            var dir = w / MathF.Max(w.Length(), 0.0001f);
            pg.Dx = dir.X; pg.Dy = dir.Y; pg.Dz = dir.Z;
            pg.S = spd;
            // The easing then removes a quarter of the launch speed along dir.
            pg.Target = 0.75f * spd;
        }
    }

    private void Draw(bool modern, int cap, float life)
    {
        if (GetViewport().GetCamera3D() is not { } cam)
        {
            _mm.VisibleInstanceCount = 0;
            return;
        }

        var inv = cam.GlobalTransform;
        var origin = Origin();
        _order.Clear();
        for (int i = 0; i < cap; i++)
        {
            ref var p = ref _pool[i];
            if (!p.Live)
            {
                continue;
            }

            // Depth along camera forward; camera space is -Z forward.
            var gp = new Godot.Vector3((float)(p.X - origin.X), (float)(p.Y - origin.Y), -(float)(p.Z - origin.Z));
            float depth = -inv.Basis.Z.Dot(gp - inv.Origin);
            // 1997 puffs past EmberReach are not drawn.
            if (depth < cam.Near || depth > EmberReach)
            {
                continue;
            }

            _order.Add((depth, i));
        }

        // Descending depth, so the farthest draws first.
        _order.Sort((a, b) => b.Key.CompareTo(a.Key));
        for (int k = 0; k < _order.Count; k++)
        {
            ref var p = ref _pool[_order[k].Slot];
            var g = new Godot.Vector3((float)(p.X - origin.X), (float)(p.Y - origin.Y), -(float)(p.Z - origin.Z));
            // Life fraction kept just below 1 so f stays in 0..19. Example: age 10 of 20 gives f =
            // 10 and frame 6 from row 0.
            float n = System.Math.Clamp(p.Age / life, 0f, 0.9999f);
            int f = (int)(n * 20f);
            int index;
            if (p.Kind is 2 or 1)
            {
                index = FrameTable[1][f];
            }
            else
            {
                index = FrameTable[0][f];
            }

            float size = modern ? 0.8f * (1f + 0.6f * n) : 0.8f;
            _mm.SetInstanceTransform(k,
                new Godot.Transform3D(Godot.Basis.Identity.Scaled(Godot.Vector3.One * size), g));
            // Custom data gives the shader the frame column, kind row and life fraction.
            _mm.SetInstanceCustomData(k, new Godot.Color(index, p.Kind, n, 0f));
        }

        _mm.VisibleInstanceCount = _order.Count;
    }

    /// <summary>
    /// _ready gates all work; _have1997 records a complete atlas.
    /// </summary>
    private bool _ready, _have1997;
    /// <summary>
    /// _next is the 1997 ring head; _noiseAt walks the jitter table.
    /// </summary>
    private int _next, _noiseAt;
    private MultiMesh _mm = null!;
    private ShaderMaterial _mat = null!;

    /// <summary>
    /// Its result indexes Kinds and is the level target in modern mode.
    /// </summary>
    private static int KindFor(float h) => VehicleDamage.SmokeStage(h);

    /// <summary>The rear of the vehicle: the lowest z of the rear body block, -2 without one.</summary>
    private float RearZ(CarNode car)
    {
        // Cached per definition, the default included.
        if (_minZ.TryGetValue(car.Definition, out float z)) return z;
        z = -2f;
        // Takes the first part whose node name ends in BDYB and reads its raw mesh vertices, not
        // passed through ToModel.
        if (Builder.Assembler?.Assemble(car.Definition) is { } m
            && m.Parts.FirstOrDefault(p => p.NodeName.EndsWith("BDYB", StringComparison.OrdinalIgnoreCase)) is { } b
            && b.Mesh.Vertices.Length > 0)
        {
            z = b.Mesh.Vertices.Min(v => v.Z);
        }

        return _minZ[car.Definition] = z;
    }

    /// <summary>Where the engine sits in model space: the top of the front part of the front
    /// body block, or the middle of the body blocks when there is no front block.</summary>
    private (float X, float Y, float Z) EnginePoint(CarNode car)
    {
        if (_engine.TryGetValue(car.Definition, out var cached)) return cached;
        // Default engine point when nothing better is found.
        cached = (0f, 1.1f, 0.8f);
        if (Builder.Assembler?.Assemble(car.Definition) is { } m)
        {
            // Prefers the first non-empty part named with BDYF at the end, else every non-empty
            // part containing BDY, else every non-empty part.
            var f = m.Parts.FirstOrDefault(p => p.NodeName.EndsWith("BDYF", StringComparison.OrdinalIgnoreCase) && p.Mesh.Vertices.Length > 0);
            var parts = f is null
                ? m.Parts.Where(p => p.NodeName.Contains("BDY", StringComparison.OrdinalIgnoreCase) && p.Mesh.Vertices.Length > 0).ToArray()
                : new[] { f };
            if (parts.Length == 0)
                parts = m.Parts.Where(p => p.Mesh.Vertices.Length > 0).ToArray();
            float zLo = float.MaxValue, zHi = float.MinValue, yLo = float.MaxValue, yHi = float.MinValue;
            foreach (var p in parts)
            {
                foreach (var v in p.Mesh.Vertices)
                {
                    // Bounds are measured in model space through ToModel.
                    var w = p.ToModel.Apply(v);
                    zLo = Math.Min(zLo, w.Z); zHi = Math.Max(zHi, w.Z);
                    yLo = Math.Min(yLo, w.Y); yHi = Math.Max(yHi, w.Y);
                }
            }

            // A z span of zero, including no vertices at all, keeps the default.
            if (zLo < zHi)
            {
                if (f is null) cached = (0f, (yLo + yHi) / 2f, (zLo + zHi) / 2f);
                else
                {
                    // zEdge lies 65 percent along the z span and the highest front vertex at or
                    // past it gives y. Example: z from 0 to 2 gives zEdge 1.3 and an engine z of 1
                    // + 0.3 = 1.3.
                    float zEdge = zLo + 0.65f * (zHi - zLo), yTop = yLo;
                    foreach (var v in f.Mesh.Vertices)
                    {
                        var w = f.ToModel.Apply(v);
                        if (w.Z >= zEdge) yTop = Math.Max(yTop, w.Y);
                    }

                    cached = (0f, yTop, (zLo + zHi) / 2f + 0.15f * (zHi - zLo));
                }
            }
        }

        return _engine[car.Definition] = cached;
    }

    /// <summary>
    /// Live modern puffs counted in the last motion pass.
    /// </summary>
    private int _liveM;
    /// <summary>Atlas frame per twentieth of a 1997 puff's life: row 0 for kind 0, row 1 for kinds 1 and 2.</summary>
    private static readonly int[][] FrameTable =
    {
        new[] { 0, 1, 2, 3, 2, 2, 3, 3, 4, 5, 6, 7, 4, 5, 6, 7, 8, 9, 10, 11 },
        new[] { 0, 0, 1, 1, 2, 2, 3, 3, 4, 5, 6, 7, 4, 5, 6, 7, 8, 9, 10, 11 },
    };
    /// <summary>
    /// Texture stem prefixes, one per kind and atlas row; the stage from KindFor indexes it in the
    /// logs.
    /// </summary>
    private static readonly string[] Kinds = { "xwp1", "xsg1", "xbp1" };

    /// <summary>
    /// Modern puff: game-space position as doubles, velocity per second, age and life in seconds,
    /// final size End, the shader values Dens, Dark and Seed, and the lift shaping its rise.
    /// </summary>
    private struct MPuff
    {
        public bool Live;
        public double X;
        public double Y;
        public double Z;
        public float Vx;
        public float Vy;
        public float Vz;
        public float Age;
        public float Life;
        public float End;
        public float Dens;
        public float Dark;
        public float Seed;
        public float Lift;
    }

    /// <summary>
    /// 1997 puff: position, velocity, launch direction D, speed S easing toward Target, age in
    /// ticks and the kind that picks its atlas row.
    /// </summary>
    private struct Puff
    {
        public bool Live;
        public double X;
        public double Y;
        public double Z;
        public float Vx;
        public float Vy;
        public float Vz;
        public float Dx;
        public float Dy;
        public float Dz;
        public float S;
        public float Target;
        public float Age;
        public int Kind;
    }
}
