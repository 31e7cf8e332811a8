using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Formats.Assembly;
using I76.Formats.Bwd2;
using I76.Game.Assets;
using I76.Game.World;
using I76.Sim;
using I76.Sim.Collision;
using I76.Sim.Sound;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;
using NVector3 = System.Numerics.Vector3;

namespace I76.Game.Sim;

/// <summary>Draws the combat simulation: rounds, muzzle flashes, impacts and explosions, with their sounds.
/// It only draws; it applies no damage.</summary>
public partial class CombatView : Node3D
{
    public required Combat Combat { get; init; }
    public required Func<NVector3> Origin { get; init; }
    public AudioBank? Audio { get; init; }
    /// <summary>The effect-sprite cache.</summary>
    public EffectSprites? Sprites { get; init; }
    /// <summary>The node a vehicle is drawn by, <c>null</c> when it has none.</summary>
    public Func<Vehicle, Node3D?>? CarOf { get; init; }
    public float SceneLight { get; init; } = 1;
    private ModernFx _fx = null!;
    private Contrails _contrails = null!;
    private RocketSmoke _smoke = null!;
    private RocketSmoke _sootSmoke = null!;
    private StandardMaterial3D _tracer = null!;
    private StandardMaterial3D _missile = null!;
    private StandardMaterial3D _flash = null!;
    private BoxMesh _box = null!;
    private ArrayMesh _shell = null!;
    private StandardMaterial3D? _shellMat;
    private bool _shellMatTried;
    private SphereMesh _ball = null!;
    private readonly Dictionary<GizmoDef, Mesh?> _ordnance = [];
    private readonly List<MeshInstance3D> _models = [];
    private readonly List<MeshInstance3D> _streaks = [];
    private readonly HashSet<Round> _smoking = [];
    private readonly HashSet<Round> _balls = [];
    private readonly List<Round> _gone = [];
    private readonly Dictionary<Weapon, Voice3D> _gunSounds = [];
    private readonly Dictionary<Weapon, double> _gunLastShot = [];
    private readonly Dictionary<Weapon, double> _gunGap = [];
    private readonly Dictionary<Weapon, double> _gunPrevShot = [];
    private readonly Dictionary<string, Voice3D> _lockTones = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _lockWanted = [];
    private readonly List<(Sprite3D Sprite, Texture2D[] Frames, double Born)> _anims = [];
    private readonly List<MeshInstance3D> _pool = [];
    private readonly List<(Node3D Mesh, double Until, double Born, float Size)> _flashes = [];
    private readonly Dictionary<object, double> _slickVoice = [];
    /// <summary>When each victim last took a chemical hit: a repeat within a quarter second skips the
    /// explosions that follow it.</summary>
    private readonly Dictionary<object, double> _chemBlast = [];
    private readonly Dictionary<string, StandardMaterial3D?> _slickMaterials = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<uint, StandardMaterial3D> _tracerMats = [];
    private readonly Dictionary<Round, (ArrayMesh Mesh, NVector3 Pos)> _draped = [];
    private readonly List<Round> _drapedGone = [];
    private readonly List<Round> _all = [];
    /// <summary>The mission's assets: textures, models and terrain.</summary>
    public MissionBuilder? Builder { get; init; }
    /// <summary>How far the drawn frame lies between the last two simulation ticks.</summary>
    public Func<float>? Alpha { get; init; }
    /// <summary>The same for predicted rounds, <see cref="Alpha"/> when unset.</summary>
    public Func<float>? PredictedAlpha { get; init; }
    /// <summary>Whether the modern look is on, <c>true</c> when unset.</summary>
    public Func<bool>? Modern { get; init; }
    /// <summary>Whether a vehicle is viewed from inside its cabin.</summary>
    public Func<Vehicle, bool>? Inside { get; init; }
    /// <summary>Whether <see cref="ReadySteps"/> is run by the caller rather than in <see cref="_Ready"/>.</summary>
    public bool Staged { get; init; }
    private const float SlickLift = 0.04f;
    private const float SlickSpacing = 0.5f;
    private const double MuzzleLife = 0.05;

    private static readonly Color MuzzleColour = new(1, 0.75f, 0.4f);
    private readonly Dictionary<string, EffectSprites.Look?> _muzzles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Each gun's modern muzzle flash card and when it last fired.</summary>
    private readonly Dictionary<Weapon, (MeshInstance3D Node, double Born, float Size)> _muzzleFlashes = [];
    /// <summary>When each gun last puffed smoke.</summary>
    private readonly Dictionary<Weapon, double> _lastSmoke = [];
    /// <summary>Each gun's muzzle lights: the near lamp, the far spot and the cabin lamp, and when they go out.</summary>
    private readonly Dictionary<Weapon, (OmniLight3D Light, SpotLight3D? Far, OmniLight3D? Cabin, double Until, double CabinUntil)> _muzzleLights = [];
    private bool _wasModern = true;
    private double _t;
    /// <summary>The oil slicks, fire drops, caltrops and chemical clouds, drawn where they land.</summary>
    private OilSlicks _oil = null!;
    private FireDrops _fire = null!;
    private CaltropPatches _caltrops = null!;
    private ChemClouds _chem = null!;
    private Drawn1997? _drawn;
    private ModernFx? _warmFx;
    private bool IsModern => Modern?.Invoke() ?? true;
    private Texture2D? TextureByStem(string n)
        => Builder?.Resolver?.FindByStem(n) is { } a && Builder.Textures?.Get(a) is { } e ? e.Texture : null;
    /// <summary>A texture's own image data, null when it is not found.</summary>
    private Image? ImageByStem(string n)
        => Builder?.Resolver?.FindByStem(n) is { } a && Builder.Textures?.GetRgba(a) is { } t
            ? Image.CreateFromData(t.Width, t.Height, false, Image.Format.Rgba8, t.Rgba) : null;

    public override void _Ready()
    {
        if (!Staged) foreach (var _ in ReadySteps()) { }
    }

    public IEnumerable<object?> ReadySteps()
    {
        _tracer = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = new Color(1, 0.85f, 0.4f), EmissionEnabled = true, Emission = new Color(1, 0.7f, 0.2f) };
        _missile = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = new Color(1, 0.55f, 0.2f) };
        _flash = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, Transparency = BaseMaterial3D.TransparencyEnum.Alpha, AlbedoColor = new Color(1, 0.6f, 0.15f, 0.8f) };
        _box = new BoxMesh { Size = new Vector3(0.06f, 0.06f, 1) };
        _shell = ShellMesh();
        yield return null;
        _ball = new SphereMesh { Radius = 1, Height = 2, RadialSegments = 12, Rings = 6 };
        _fx = new ModernFx { Name = "Fx", Staged = Staged };
        AddChild(_fx);
        if (Staged) foreach (var step in _fx.ReadySteps()) yield return step;
        yield return null;
        _contrails = new Contrails { Name = "Contrails", Origin = Origin, SceneLight = SceneLight,
            Texture = n => Builder?.Resolver?.FindByStem(n) is { } a && Builder.Textures?.Get(a) is { } e ? e.Texture : null };
        AddChild(_contrails);
        yield return null;
        _oil = new OilSlicks { Name = "OilSlicks", GroundAt = DrawnY };
        AddChild(_oil);
        yield return null;
        _fire = new FireDrops { Name = "FireDrops", GroundAt = DrawnY };
        AddChild(_fire);
        yield return null;
        _caltrops = new CaltropPatches { Name = "Caltrops", GroundAt = DrawnY, Origin = Origin };
        AddChild(_caltrops);
        yield return null;
        _chem = new ChemClouds { Name = "ChemClouds", SceneLight = SceneLight, Texture = ImageByStem };
        AddChild(_chem);
        yield return null;
        AddChild(new FlameStreams { Name = "Flames", Combat = Combat, Origin = Origin, CarOf = CarOf,
            Texture = TextureByStem, Modern = () => IsModern, SceneLight = SceneLight });
        yield return null;
        _fx.SceneLight = SceneLight;
        _smoke = new RocketSmoke { Name = "RocketSmoke", Origin = Origin, SceneLight = SceneLight };
        AddChild(_smoke);
        yield return null;
        _sootSmoke = new RocketSmoke { Name = "BallSmoke", Origin = Origin, SceneLight = SceneLight, Tint = new NVector3(0.38f, 0.36f, 0.34f) };
        AddChild(_sootSmoke);
        yield return null;
    }
    /// <summary>A slick's unshaded alpha-scissor material for its age, null without the texture.</summary>
    private StandardMaterial3D? SlickMaterial(Round r)
    {
        // Slick frames step six times a second. Fire drops cycle through three cards, e.g. frame
        // 10 gives 10 % 8 % 3 + 1 = 3. Caltrops and oil run their eight frames once and then hold
        // the last, since frame is capped at 7.
        var frame = (int)(r.Age * 6);
        var name = r.Kind == 17 ? $"XFP1_20{frame % 8 % 3 + 1}"
            : r.Kind == 14 ? $"MCALT10{Math.Min(frame, 7) + 1}"
            : $"XOS1_10{Math.Min(frame, 7) + 1}";
        if (_slickMaterials.TryGetValue(name, out var m)) return m;
        // A missing texture is cached as null too, so a failed lookup is never retried and the
        // slick is drawn with its model's own material.
        return _slickMaterials[name] = TextureByStem(name) is { } tex
            ? new StandardMaterial3D { AlbedoTexture = tex, Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor,
                AlphaScissorThreshold = .5f, CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded }
            : null;
    }

    /// <summary>The fireball's unshaded alpha card, by age, null without the texture.</summary>
    private StandardMaterial3D? FireballMaterial(Round r)
    {
        var name = FireballCard.Frame(r.Age);
        // Fireball cards share the slick cache, keyed by texture name; the names only need to
        // differ between the two kinds.
        if (_slickMaterials.TryGetValue(name, out var m)) return m;
        return _slickMaterials[name] = TextureByStem(name) is { } tex
            ? new StandardMaterial3D { AlbedoTexture = tex, Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor,
                AlphaScissorThreshold = .5f, CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded }
            : null;
    }
    private static bool IsRocket(uint kind)
        => kind is 2 or 3 or 8 or 20;

    private static bool IsDropped(uint kind)
        => kind is 12 or 14 or 15 or 16 or 17 or 19;

    /// <summary>Whether a round draws its own model rather than a plain tracer.</summary>
    private static bool HasModel(Round r)
        => IsDropped(r.Kind) || IsRocket(r.Kind)
           || r.Kind is 4 or 5 or 7 or 21
           || r.Kind == 22 && !r.Settled;

    /// <summary>The round's model built from its gizmo definition's geometry, once per definition; null when
    /// none of its parts load.</summary>
    private Mesh? OrdnanceMesh(GizmoDef def)
    {
        if (_ordnance.TryGetValue(def, out var m)) return m;
        m = null;
        if (Builder?.Assembler is { } asm && Builder.Meshes is { } meshes)
        {
            var model = new AssembledModel { Definition = def.File, Kind = "sdf" };
            foreach (var node in def.OrdnanceGeometry)
            {
                var geo = asm.Geo(node.Name);
                if (geo is null || geo.Vertices.Length == 0) continue;
                model.Parts.Add(new ModelPart(node.Name, geo, Affine.From(node.Transform)));
            }
            if (model.Parts.Count > 0) m = meshes.Build(model);
        }
        return _ordnance[def] = m;
    }
    /// <summary>A round's tracer colour from the palette, null when it names none.</summary>
    private Color? TracerColor(Round r)
    {
        // Only kind 1 rounds take a palette tracer colour, and only for indexes 1 to 255. Zero
        // means none, and anything past 255 would fall outside the palette.
        if (r is not { Kind: 1, Ord.Tracer: > 0 and <= 255 } || Builder?.ActPalette is not { } pal) return null;
        var (red, green, blue) = pal[(int)r.Ord.Tracer];
        return Color.Color8(red, green, blue);
    }

    private StandardMaterial3D TracerMaterial(Color c)
    {
        // Keyed by packed RGBA, so every round of one colour shares one material instead of each
        // getting its own.
        var key = c.ToRgba32();
        if (!_tracerMats.TryGetValue(key, out var m)) _tracerMats[key] = m = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = c };
        return m;
    }

    /// <summary>The modern tracer streak's colour, length, width and glow by round kind.</summary>
    private static (Color Color, float Length, float Width, float Glow) StreakLook(uint kind) => kind switch
    {
        6 => (new Color(1, .5f, .15f), 7, .6f, 2),
        2 or 3 or 8 or 20 => (new Color(1, .42f, .1f), 3.5f, .5f, 2.2f),
        4 or 5 or 7 or 22 => (new Color(1, .7f, .35f), 1.2f, .3f, 1.4f),
        _ => (new Color(1, .68f, .25f), 10, .12f, 1.3f),
    };

    /// <summary>The modern explosion's radius, life, smoke colour and strength by effect file; null for one
    /// that is drawn as its sprite.</summary>
    private static (float Radius, double Life, Color Smoke, float Strength)? Blast(EffectDef e)
    {
        var name = System.IO.Path.GetFileNameWithoutExtension(e.File).ToLowerInvariant();
        var smoke = new Color(0.16f, 0.15f, 0.14f);
        // The prefix order matters. "xcarx" and "xcars" are tested before any shorter prefix could
        // catch them, and named files are tested before the generic splash rule.
        if (name.StartsWith("xcarx")) return (6, 3.2, smoke, 1);
        if (name.StartsWith("xcars")) return (3, 2.2, smoke, 1);
        if (name.StartsWith("xbld")) return (10, 4, smoke, 1);
        if (name.StartsWith("xwhph")) return (7, 4.5, new Color(0.85f, 0.85f, 0.82f), 0.45f);
        if (name.StartsWith("xgren")) return (6, 2.8, smoke, 1);
        if (name.StartsWith("xclst")) return (4.5f, 2.4, smoke, 1);
        if (name.StartsWith("xmine")) return (4, 2.4, new Color(0.3f, 0.25f, 0.2f), 1);
        if (name.StartsWith("xmsl")) return (3, 2, smoke, 1);
        // Any other file with splash damage is sized from its radius, clamped to 2.5..8 m. For
        // example, a radius of 20 gives 6 m and a radius of 40 caps at 8 m. Fire effects are left
        // to their sprites.
        if (e.SplashDamage > 0 && !name.StartsWith("xfire")) return (Mathf.Clamp(e.SplashRadius * 0.3f, 2.5f, 8f), 2.5, smoke, 1);
        return null;
    }

    private Vector3 CameraPos()
    {
        return GetViewport().GetCamera3D()?.GlobalPosition ?? Vector3.Zero;
    }

    private Vector3 G(NVector3 p)
    {
        return Coords.ToGodot(p - Origin());
    }

    /// <summary>The ground height drawn at <paramref name="g"/>, read as the terrain mesh draws it; on a
    /// structure the given height is kept.</summary>
    private float DrawnY(Vector3 g)
    {
        if (Builder?.World is not { } src) return g.Y;
        var o = Origin();
        // This turns the drawn point back into game space: the origin is added and Z is negated,
        // the inverse of G. Terrain is looked up in game space.
        var p = new NVector3(g.X + o.X, g.Y + o.Y, -g.Z + o.Z);
        // On a roof or a bridge the terrain height would sit under the structure, so the caller's
        // height is kept.
        if (OnStructure(p)) return g.Y;
        // Created lazily on first use, because the world may not be ready when the view is built.
        _drawn ??= new Drawn1997(src, Builder.RoadPieces);
        // The result is relative to the origin again, so it can be used directly as a drawn Y.
        return _drawn.Terrain(p.X, p.Z) - o.Y;
    }

    /// <summary>Whether a point's column stands on something above the bare ground.</summary>
    private bool OnStructure(NVector3 p)
    {
        var top = Combat.World.Ground.Query(p.X, p.Y, p.Z).Item1;
        // The 5 cm tolerance stops small differences between the two height reads from counting as
        // a structure.
        return MathF.Abs(top - Combat.World.Ground.BareHeight(p.X, p.Z)) > .05f;
    }

    private static Vector2 NearestUv(Vector3[] vs, Vector2[] uvs, float cx, float cz)
    {
        var b = 0;
        for (var i = 1; i < vs.Length; i++)
            if (new Vector2(vs[i].X - cx, vs[i].Z - cz).LengthSquared()
                < new Vector2(vs[b].X - cx, vs[b].Z - cz).LengthSquared()) b = i;
        return uvs[b];
    }

    /// <summary>A slick's model laid onto the drawn ground under it, kept until the round moves or leaves;
    /// null on a structure, without a world or for a model it cannot read.</summary>
    private ArrayMesh? DrapedSlick(Round r, Mesh model)
    {
        // A slick that has not moved reuses its draped mesh, so the ground is only resampled when
        // the round's position changes.
        if (_draped.TryGetValue(r, out var held) && held.Pos == r.Pos) return held.Mesh;
        if (Builder?.World is null || OnStructure(r.Pos) || model.GetSurfaceCount() == 0) return null;
        var c = G(r.Pos);
        var sr = model.SurfaceGetArrays(0);
        var vs = sr[(int)Mesh.ArrayType.Vertex].AsVector3Array();
        var uvs = sr[(int)Mesh.ArrayType.TexUV].AsVector2Array();
        // Fewer than three vertices cannot make a face, and a UV array of a different length
        // cannot be paired with the vertices one to one.
        if (vs.Length < 3 || uvs.Length != vs.Length) return null;
        var lx = vs.Min(v => v.X); var hx = vs.Max(v => v.X);
        var lz = vs.Min(v => v.Z); var hz = vs.Max(v => v.Z);
        // The corners' texture comes from the nearest vertices, not the flat span's: a model whose span
        // outruns its drawn faces must not sample the image's empty corners.
        var c00 = NearestUv(vs, uvs, lx, lz); var c10 = NearestUv(vs, uvs, hx, lz);
        var c01 = NearestUv(vs, uvs, lx, hz); var c11 = NearestUv(vs, uvs, hx, hz);
        var basis = Coords.ToGodot(r.Rot.ToEngine());
        var centre = c + basis * new Vector3((lx + hx) / 2, 0, (lz + hz) / 2);
        // The model's flat span is laid over the terrain on a 0.5 m grid and lifted 4 cm so it
        // does not z-fight with the ground. Corner UVs are blended bilinearly across the grid.
        var mesh = GroundMark.Drape(basis.X, basis.Z, centre, hx - lx, hz - lz, SlickSpacing, SlickLift, DrawnY,
            (u, v) => c00.Lerp(c10, u).Lerp(c01.Lerp(c11, u), v));
        // The node stands at the round's column, so the vertices are moved by the model's offset from it.
        var off = centre - c;
        var arr = mesh.SurfaceGetArrays(0);
        var moved = arr[(int)Mesh.ArrayType.Vertex].AsVector3Array();
        for (var i = 0; i < moved.Length; i++) moved[i] += off;
        arr[(int)Mesh.ArrayType.Vertex] = moved;
        // The surface is rebuilt from the shifted arrays, because an ArrayMesh surface's vertices
        // cannot be edited in place.
        mesh.ClearSurfaces();
        MeshArrays.AddSurfaceArrays(mesh, Mesh.PrimitiveType.Triangles, arr);
        _draped[r] = (mesh, r.Pos);
        return mesh;
    }

    /// <summary>A one-shot sound at a world position.</summary>
    private void Sound(string name, NVector3 at, float db = 0, float minDistance = 10)
    {
        // An empty name or the literal "null" means the effect has no sound.
        if (Audio == null || name.Length == 0 || name.Equals("null", StringComparison.OrdinalIgnoreCase)) return;
        if (Audio.Get(name) is not { } s) return;
        var v = Voice3D.OneShot(s, name, Audio.Limits(name), minDistance, db);
        v.Position = G(at);
        AddChild(v);
        v.Start();
    }

    /// <summary>A gun's fire sound: for a looping gun one voice held while it keeps firing, otherwise a
    /// fresh start per shot.</summary>
    private void GunSound(ShotFired s)
    {
        var wav = s.Weapon.Def.FireSound;
        var throttle = s.Weapon.Def.SoundMode == 1;
        if (Audio == null || wav.Length == 0 || wav.Equals("null", StringComparison.OrdinalIgnoreCase)) return;
        if (Audio.Get(wav, throttle) is not { } stream) return;
        // A looping gun far from the player does not start its loop at all; the distance check
        // decides whether it is in range.
        if (throttle && Combat.World.Player is { } player
            && !Ds3d.LoopStarts((s.Shooter.Pos.ToVector3() - player.Pos.ToVector3()).Length())) return;

        // On a vehicle drawn by a node the voice rides the gun's mount and follows the vehicle.
        if (!_gunSounds.TryGetValue(s.Weapon, out var v) || !GodotObject.IsInstanceValid(v))
        {
            var rig = CarOf?.Invoke(s.Shooter);
            v = new Voice3D { Stream = stream, BaseDb = -4 };
            if (rig is not null)
            {
                rig.AddChild(v);
                v.Position = Coords.ToGodot(s.Weapon.MuzzlePos);
            }
            else
            {
                AddChild(v);
                v.Position = G(s.Muzzle);
            }
            _gunSounds[s.Weapon] = v;
        }
        if (throttle)
        {
            // The gap between shots, when no longer than 0.4s, stretches how long the loop is kept.
            if (_gunPrevShot.TryGetValue(s.Weapon, out var prev)) _gunGap[s.Weapon] = _t - prev is <= 0.4 ? _t - prev : 0;
            _gunPrevShot[s.Weapon] = _t;
            _gunLastShot[s.Weapon] = _t;
            if (!v.Playing)
            {
                v.Play();
                Voice3D.Trace($"gun loop start: {wav} t={_t:0.000} v={s.Shooter.Speed:0.0}");
            }
        }
        else v.Start();
    }

    /// <summary>The lock tones on the player's car: its launcher's own tone while it has one, and
    /// msllock3.wav while something is locked on it.</summary>
    private void LockTones()
    {
        // The wanted tones are rebuilt every frame. Any tone not wanted this frame is freed below,
        // so the tones follow lock state with no other bookkeeping.
        _lockWanted.Clear();
        if (Combat.World.Player is { } pl)
        {
            if (Combat.LockTone.TryGetValue(pl, out var tone)) _lockWanted.Add(tone);
            if (Combat.LockedOn.Contains(pl)) _lockWanted.Add("msllock3.wav");
        }
        var rig = Combat.World.Player is not null ? CarOf?.Invoke(Combat.World.Player) : null;
        // Parentage too: a tone left on an earlier car's node goes, so it does not loop there.
        foreach (var (wav, v) in _lockTones.ToList())
            if (!GodotObject.IsInstanceValid(v) || rig is null || v.GetParent() != rig || !_lockWanted.Contains(wav))
            {
                if (GodotObject.IsInstanceValid(v)) v.QueueFree();
                _lockTones.Remove(wav);
            }
        // Without a car node no tone is played; the old ones were already freed above.
        if (rig is null) return;
        foreach (var wav in _lockWanted)
            if (!_lockTones.ContainsKey(wav) && Audio?.Get(wav, true) is { } s)
            {
                var tv = new Voice3D { Stream = s, Autoplay = true, Bus = "Cues" };
                rig.AddChild(tv);
                _lockTones[wav] = tv;
            }
    }

    /// <summary>Releases each looping gun sound once its gun has gone quiet; without this every gun that
    /// ever fired would play on forever.</summary>
    private void StopIdleGuns()
    {
        foreach (var (w, last) in _gunLastShot.ToList())
        {
            if (!_gunSounds.TryGetValue(w, out var v) || !GodotObject.IsInstanceValid(v))
            {
                // A gun whose voice has gone drops all of its timing entries, so the dictionaries
                // do not grow with dead weapons.
                _gunLastShot.Remove(w); _gunGap.Remove(w); _gunPrevShot.Remove(w); _gunSounds.Remove(w);
                continue;
            }
            // The hold time is the longest of: 1.5 shot intervals (with the rate floored at 0.5
            // per second), two ticks, and 1.5 times the last gap. For example, a rate of 10 gives
            // 0.15 s, unless ticks or gaps are longer.
            var interval = Math.Max(1.5 / Math.Max(w.Def.Rate, 0.5f),
                Math.Max(2 * (double)SimClock.Tick, 1.5 * _gunGap.GetValueOrDefault(w)));
            // Never kept past the stream's own length.
            interval = Math.Min(interval, (v.Stream?.GetLength() ?? 1) * .98);
            if (_t - last <= interval) continue;
            if (v.Playing) Voice3D.Trace($"gun loop stop: {w.Def.FireSound} t={_t:0.000} keep={interval:0.000}");
            v.Release();
            // Only the shot time is removed. The voice stays in _gunSounds for reuse when the gun
            // fires again.
            _gunLastShot.Remove(w);
        }
    }

    /// <summary>A sound played on the vehicle's node, so it follows the vehicle; at its position when it has none.</summary>
    private void SoundOn(Vehicle who, string name)
    {
        if (CarOf?.Invoke(who) is not { } target) { Sound(name, who.Pos.ToVector3()); return; }
        if (Audio == null || name.Length == 0 || name.Equals("null", StringComparison.OrdinalIgnoreCase)) return;
        if (Audio.Get(name) is not { } s) return;
        var v = Voice3D.OneShot(s, name, Audio.Limits(name), 10, 0);
        target.AddChild(v);
        v.Start();
    }

    /// <summary>A gun's muzzle-flash sprite, null for none or the null placeholder. Cached per sprite file.</summary>
    private EffectSprites.Look? MuzzleLook(string xdf)
    {
        if (Sprites == null || xdf.Length == 0 || xdf.Equals("null", StringComparison.OrdinalIgnoreCase)) return null;
        if (_muzzles.TryGetValue(xdf, out var look)) return look;
        // A missing definition is cached as null, so an unknown file is looked up only once.
        var def = Combat.Effects(xdf);
        return _muzzles[xdf] = def == null ? null : Sprites.Get(def);
    }

    /// <summary>An effect's animated sprite at <paramref name="at"/>, false when it has none. On
    /// <see cref="_anims"/>, which <c>_Process</c> steps.</summary>
    private bool Animate(EffectSprites.Look? look, NVector3 at, Node3D? on = null, NVector3 local = default)
    {
        if (look is null) return false;
        var s = look.Sprite(on is null ? G(at) : Coords.ToGodot(local));
        (on ?? this).AddChild(s);
        _anims.Add((s, look.Frames, _t));
        return true;
    }

    private readonly List<Sprite3D> _warmSprites = [];
    /// <summary>The muzzle flash card's width, length and size by weapon kind.</summary>
    private static (float Width, float Height, float Size) MuzzleSize(uint kind) => kind switch
    {
        6 => (.75f, 1.9f, 3),
        18 => (.28f, .5f, 2),
        _ => (.45f, 1.2f, 2.5f),
    };

    /// <summary>The modern muzzle flash: a card at the muzzle lying along the barrel, randomly scaled and
    /// rolled about it, with a puff of gun smoke at most every tenth of a second.</summary>
    private void ModernMuzzle(ShotFired s)
    {
        var rig = CarOf?.Invoke(s.Shooter);
        // The card is rebuilt when it was freed or when the shooter's drawing node has changed, so
        // it never stays attached to an old car.
        if (!_muzzleFlashes.TryGetValue(s.Weapon, out var m) || !GodotObject.IsInstanceValid(m.Node) || m.Node.GetParent() != (rig ?? this))
        {
            if (m.Node is not null && GodotObject.IsInstanceValid(m.Node)) m.Node.QueueFree();
            m.Node = _fx.NewMuzzleFlash();
            (rig ?? this).AddChild(m.Node);
        }
        var (width, height, size) = MuzzleSize(s.Weapon.Def.Kind);
        var scale = (float)GD.RandRange(.8, 1.2);
        // On a car node the flash lies along the mount's own forward; otherwise along the shot.
        var aim = rig is not null ? Coords.ToGodot(s.Weapon.MuzzleRot.Forward) : Coords.ToGodot(s.Forward);
        var forward = aim.LengthSquared() > 1e-6f ? aim.Normalized() : Vector3.Forward;
        // Near-vertical shots use Forward as the up hint, because LookingAt breaks down when the
        // up hint is parallel to the direction.
        var basis = Basis.LookingAt(forward, Mathf.Abs(forward.Y) > .95f ? Vector3.Forward : Vector3.Up).Rotated(forward, (float)GD.RandRange(0.0, MathF.PI * 2));
        var vsc = new Basis(basis.Column0 * width * scale, basis.Column1 * width * scale, basis.Column2 * height * scale);
        var pos = rig is not null ? Coords.ToGodot(s.Weapon.MuzzlePos) : G(s.Muzzle);
        m.Node.Transform = new Transform3D(vsc, pos);
        m.Node.Visible = true;
        ModernFx.SetMuzzleFlash(m.Node, 0, GD.Randf(), size);
        _muzzleFlashes[s.Weapon] = (m.Node, _t, size);
        // Smoke is throttled to one puff every 0.1 s per gun, so fast-firing guns do not flood the
        // emitter.
        if (!_lastSmoke.TryGetValue(s.Weapon, out var lastPuff) || _t - lastPuff > .1)
        {
            _lastSmoke[s.Weapon] = _t;
            _fx.GunSmoke(G(s.Muzzle + s.Forward * (height * .5f)), Coords.ToGodot(s.Forward), width * 2);
        }
    }

    /// <summary>The muzzle flash's lights: a near lamp by the muzzle, a spot reaching along the shot, and a
    /// cabin lamp when the shooter is viewed from inside.</summary>
    private void MuzzleLight(ShotFired s)
    {
        static void Lit(OmniLight3D n, MuzzleReach.Lamp lamp, Vector3 at, float specular)
        {
            n.LightEnergy = lamp.Energy;
            n.OmniRange = lamp.Range;
            n.OmniAttenuation = lamp.Decay;
            n.LightSpecular = 0.5f * specular;
            n.GlobalPosition = at;
            n.Visible = n.LightEnergy > 0;
        }
        if (MuzzleReach.Off) return;
        _muzzleLights.TryGetValue(s.Weapon, out var cur);
        // The settings are chosen by weapon kind and then passed through Current.
        var fl = MuzzleReach.Current(MuzzleReach.Of(s.Weapon.Def.Kind));
        // Both the near and far lights are created together; Far is only ever set here, which is
        // why it is dereferenced with ! below.
        if (cur.Light is null || !GodotObject.IsInstanceValid(cur.Light))
        {
            // Every render layer but the cabin's (layer 3, bit 4).
            cur.Light = new OmniLight3D { LightColor = MuzzleColour, ShadowEnabled = false, Visible = false, Name = "MuzzleLight", LightCullMask = 0xFFFFFu & ~4u };
            AddChild(cur.Light);
            cur.Far = new SpotLight3D { LightColor = MuzzleColour, ShadowEnabled = false, Visible = false, Name = "MuzzleFarLight", LightCullMask = 0xFFFFFu & ~4u };
            AddChild(cur.Far);
        }
        var aim = G(s.Muzzle + s.Forward) - G(s.Muzzle);
        var horiz = new Vector3(aim.X, 0, aim.Z);
        var lampAt = G(s.Muzzle + s.Forward * fl.Ahead);
        Lit(cur.Light, fl.Near, lampAt, fl.Specular);
        var far = cur.Far!;
        far.LightEnergy = fl.Far.Energy;
        far.SpotRange = fl.Far.Range;
        far.SpotAttenuation = fl.Far.Decay;
        far.SpotAngle = fl.Cone;
        far.SpotAngleAttenuation = .3f;
        far.GlobalPosition = lampAt + Vector3.Up * fl.Lift;
        // The spot is aimed by the horizontal part of the shot only. A near-vertical shot keeps
        // its previous aim, because LookAt with a zero direction fails.
        if (horiz.LengthSquared() > 1e-4f) far.LookAt(far.GlobalPosition + horiz, Vector3.Up);
        far.Visible = far.LightEnergy > 0;
        cur.Until = _t + fl.Life;
        if (Inside?.Invoke(s.Shooter) ?? false)
        {
            var near = MuzzleReach.Before;
            if (cur.Cabin is null || !GodotObject.IsInstanceValid(cur.Cabin))
            {
                // Mask 4 lights only the cabin layer.
                cur.Cabin = new OmniLight3D { LightColor = MuzzleColour, ShadowEnabled = false, Visible = false, Name = "MuzzleCabinLight", LightCullMask = 4 };
                AddChild(cur.Cabin);
            }
            // The cabin lamp uses the "before" settings for range and placement, with this
            // weapon's cabin energy. It always has full specular.
            Lit(cur.Cabin, near.Near with { Energy = fl.Cabin }, G(s.Muzzle + s.Forward * near.Ahead), 1);
            cur.CabinUntil = _t + near.Life;
        }
        _muzzleLights[s.Weapon] = cur;
    }

    /// <summary>A short hot flash where something struck.</summary>
    private void Flash(NVector3 at, float size, double life)
    {
        // The flash starts at 0.3 of its size; _Process grows it to full size over its life.
        var n = new MeshInstance3D { Mesh = _ball, MaterialOverride = _flash, Position = G(at), Scale = Vector3.One * size * .3f };
        n.AddChild(new OmniLight3D { LightColor = new Color(1, .7f, .3f), LightEnergy = 2, OmniRange = size * 4 });
        AddChild(n);
        _flashes.Add((n, _t + life, _t, size));
    }

    private static ArrayMesh ShellMesh()
    {
        // A three-sided prism a metre long, textured along its length, for the cannon shell.
        const int sides = 3;
        const float r = .08f, half = .5f;
        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        for (var i = 0; i < sides; i++)
        {
            var a = i * MathF.PI * 2 / sides;
            var b = (i + 1) * MathF.PI * 2 / sides;
            var p = new Vector3(MathF.Sin(a) * r, MathF.Cos(a) * r, 0);
            var q = new Vector3(MathF.Sin(b) * r, MathF.Cos(b) * r, 0);
            var j = verts.Count;
            verts.Add(p + new Vector3(0, 0, -half)); uvs.Add(new Vector2(0, 0));
            verts.Add(q + new Vector3(0, 0, -half)); uvs.Add(new Vector2(0, 1));
            verts.Add(q + new Vector3(0, 0, half)); uvs.Add(new Vector2(1, 1));
            verts.Add(p + new Vector3(0, 0, half)); uvs.Add(new Vector2(1, 0));
            tris.AddRange([j, j + 1, j + 2, j, j + 2, j + 3]);
        }
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = verts.ToArray();
        arrays[(int)Mesh.ArrayType.TexUV] = uvs.ToArray();
        arrays[(int)Mesh.ArrayType.Index] = tris.ToArray();
        var m = new ArrayMesh();
        MeshArrays.AddSurfaceArrays(m, Mesh.PrimitiveType.Triangles, arrays);
        return m;
    }

    /// <summary>The cannon shell's unshaded material, textured with MCANNON, and <c>null</c> without the texture.</summary>
    private StandardMaterial3D? ShellMaterial()
    {
        if (_shellMatTried) return _shellMat;
        // The lookup is tried only once, whether or not the texture is found, so later calls cost
        // nothing.
        _shellMatTried = true;
        if (Builder?.Resolver?.FindByStem("MCANNON") is { } stem
            && Builder.Textures?.Get(stem) is { } e)
            _shellMat = new StandardMaterial3D { AlbedoTexture = e.Texture, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled, Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor,
                AlphaScissorThreshold = .5f, TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest };
        return _shellMat;
    }
    private void SwitchLook(bool modern)
    {
        _wasModern = modern;
        // Trails from one look are cleared on every switch. Entering the basic look clears the
        // modern effects; entering the modern look frees the running sprite animations.
        _contrails.Clear(); _smoke.Clear(); _sootSmoke.Clear();
        if (!modern) { _fx.Clear(); return; }
        foreach (var (s, _, _) in _anims) if (GodotObject.IsInstanceValid(s)) s.QueueFree();
        _anims.Clear();
    }

    /// <summary>Builds the blast and impact pipelines off screen at <paramref name="at"/>, so the first real
    /// one does not hitch. Synchronous.</summary>
    public void Warm(Vector3 at) { foreach (var _ in WarmSteps(at)) { } }

    /// <summary>The staged warm of <see cref="Warm"/>, a step per yield.</summary>
    public IEnumerable<object?> WarmSteps(Vector3 at)
    {
        // Only the modern look has pipelines worth warming, and only when explosions are
        // available.
        if (!IsModern) yield break;
        if (!_fx.HasExplosions) yield break;
        _warmFx = new ModernFx { Name = "WarmFx", SceneLight = SceneLight, ProcessMode = ProcessModeEnum.Always };
        AddChild(_warmFx);
        foreach (var step in _warmFx.WarmSteps(at)) yield return step;
        // The two explosion sounds are fetched so they are decoded before the first blast.
        Audio?.Get("vexplode.wav"); Audio?.Get("tblow.wav");
    }

    /// <summary>Shows the scene's first impact sprite until <see cref="EndWarm"/>.</summary>
    public void WarmImpacts(Vector3 at)
    {
        var look = PrepareImpacts(Combat, Sprites, Audio);
        if (look is null) return;
        var s = look.Sprite(at);
        AddChild(s);
        _warmSprites.Add(s);
    }

    public void WarmExplosions() => PrepareExplosions(Combat, Sprites);

    /// <summary>Decodes every distinct impact sprite and sound of the scene's ordnance, the handgun's included,
    /// and returns the first impact sprite.</summary>
    public static EffectSprites.Look? PrepareImpacts(Combat combat, EffectSprites? sprites, AudioBank? audio)
    {
        EffectSprites.Look? first = null;
        foreach (var o in combat.World.Vehicles.Select(v => v.Armory).OfType<Armory>()
                     .SelectMany(a => a.Weapons).Select(w => w.Def.Ordnance)
                     .Append(Armory.HandgunDef(1).Ordnance).OfType<OrdnanceDef>()
                     .DistinctBy(o => string.Join('|', o.ImpactXdf) + string.Join('|', o.ImpactWav)))
        {
            foreach (var eff in o.ImpactXdf)
                if (eff.Length > 0 && !eff.Equals("null", StringComparison.OrdinalIgnoreCase)
                    && combat.Effects(eff) is { } ed && sprites?.Get(ed) is { } look) first ??= look;
            foreach (var wav in o.ImpactWav)
                if (wav.Length > 0 && !wav.Equals("null", StringComparison.OrdinalIgnoreCase)) audio?.Get(wav);
        }
        return first;
    }
    /// <summary>Decodes the sprite of every explosion the scene can end on: the combat's own and those of its
    /// static objects and their parts.</summary>
    public static void PrepareExplosions(Combat Combat, EffectSprites? Sprites)
    {
        if (Sprites is null) return;
        var ends = new HashSet<string>(Combat.EndExplosions, StringComparer.OrdinalIgnoreCase);
        // Only grounds that carry statics contribute object and part explosions.
        if (Combat.World.Ground is IHasStatics statics) foreach (var o in statics.World.Objects)
        {
            if (o.Explosion is { } e) ends.Add(e);
            foreach (var n in o.Nodes) if (n.Explosion is { } ne) ends.Add(ne);
        }
        foreach (var name in ends)
            if (Combat.Effects(Combat.ExplosionFile(name)) is { } def) Sprites.Get(def);
    }

    /// <summary>Ends the warm: its sprites and its effects node go.</summary>
    public void EndWarm()
    {
        // Warm sprites are separate from _anims, so they stay until EndWarm rather than expiring.
        foreach (var s in _warmSprites) s.QueueFree();
        _warmSprites.Clear();
        _warmFx?.QueueFree(); _warmFx = null;
    }

    public override void _Process(double delta)
    {
        using var timed = Hitch.Time(Hitch.Phase.Views);
        _t += delta;
        // A chemical hit repeated within a quarter second skips the explosions that follow it.
        var skipBlasts = false;
        foreach (var ev in Combat.Events)
        {
            // A skip applies only to the explosions that directly follow the chemical hit; any
            // other event clears it.
            if (ev is not Explosion) skipBlasts = false;
            // The ground mark for a blast is brushed even when the explosion below is drawn as a
            // sprite, or skipped because it is an "xflht" effect.
            if (ev is Explosion early && !skipBlasts && IsModern && Blast(early.Effect) is { } mark)
                BrushImpacts.Blast(G(early.At), mark.Radius, mark.Strength);
            switch (ev)
            {
            case ShotFired s:
                GunSound(s);
                // From inside the cabin the shooter's own muzzle flash is not drawn.
                if (Inside?.Invoke(s.Shooter) != true
                    && MuzzleLook(s.Weapon.Def.MuzzleFlash) is { } flash)
                {
                    if (IsModern) ModernMuzzle(s);
                    else Animate(flash, s.Muzzle + s.Forward * .3f, CarOf?.Invoke(s.Shooter), s.Weapon.MuzzlePos + s.Weapon.MuzzleRot.Forward * .3f);
                }
                // Dropped ordnance and class 5 weapons get no muzzle light, and lights more than
                // 250 m from the camera are skipped to save light budget.
                if (IsModern && !IsDropped(s.Weapon.Def.Kind) && s.Weapon.Def.Class != 5
                    && G(s.Muzzle).DistanceTo(CameraPos()) < 250)
                    MuzzleLight(s);
                break;
            case Impact impact:
                // Slicks and chemical hits on a victim only play sound, at most once per victim
                // every 0.5 s, so a car sitting in oil is not spammed with sound.
                if (impact.Kind is 12 or 14 or 17 || impact.Kind == 22 && impact.Victim is not null)
                {
                    if (impact.Victim is { } victim && (!_slickVoice.TryGetValue(victim, out var voiced) || _t - voiced > .5))
                    {
                        _slickVoice[victim] = _t;
                        Sound(impact.Sound, impact.At, -2, 100);
                    }
                    if (impact.Kind == 22 && impact.Victim is { } hitVictim)
                    {
                        // A chemical repeat within 0.25 s sets the skip; the first hit records its
                        // time.
                        skipBlasts = _chemBlast.TryGetValue(hitVictim, out var blasted) && _t - blasted < .25;
                        if (!skipBlasts) _chemBlast[hitVictim] = _t;
                    }
                    break;
                }
                Sound(impact.Sound, impact.At, -2, 100);
                var bullet = impact.Kind is 1 or 6 or 18;
                if (IsModern && impact.Kind == 21 && _fx.HasExplosions) _fx.FireBurst(G(impact.At));
                if (IsModern && impact.Kind == 21) BrushImpacts.Blast(G(impact.At), 1.5f, 1);
                // A zero Hit means no surface point was recorded, so the modern spark is only
                // drawn for real hits within 400 m.
                if (IsModern && bullet && impact.Hit != default && G(impact.Hit).DistanceTo(CameraPos()) < 400)
                {
                    // The spark bounces off a surface it hit, and falls back toward the shooter in the air.
                    var d = impact.Dir;
                    var nn = impact.N;
                    var bounce = nn.LengthSquared() > .5f
                        ? NVector3.Normalize(NVector3.Reflect(d, nn) * .6f + nn * .4f)
                        : NVector3.Normalize(-d * .5f + NVector3.UnitY);
                    _fx.Strike(G(impact.Hit), Coords.ToGodot(bounce), impact.Victim is null or StaticObject, impact.Kind == 6);
                    // Only the ground takes a mark.
                    if (impact.Victim is null) BrushImpacts.Round(G(impact.Hit), Coords.ToGodot(d), impact.Kind == 6);
                    break;
                }
                // An impact that names its own effect gets no flash from here; a plain flash is
                // only the fallback for impacts without one.
                if (impact.Effect.Length != 0 && !impact.Effect.Equals("null", StringComparison.OrdinalIgnoreCase)) break;
                Flash(impact.At, .5f, .08);
                break;
            case Explosion e:
                if (skipBlasts) break;
                // In the modern look "xflht" explosions are not drawn at all.
                if (IsModern && System.IO.Path.GetFileNameWithoutExtension(e.Effect.File).StartsWith("xflht", StringComparison.OrdinalIgnoreCase)) break;
                if (IsModern && _fx.HasExplosions && Blast(e.Effect) is { } blast)
                {
                    _fx.Explode(G(e.At), blast.Radius, blast.Life, blast.Smoke, blast.Strength);
                    if (System.IO.Path.GetFileNameWithoutExtension(e.Effect.File).Equals("xbldx2", StringComparison.OrdinalIgnoreCase))
                        _fx.Fireworks(G(e.At));
                    break;
                }
                if (Sprites?.Get(e.Effect) is { } blastLook) { Animate(blastLook, e.At); break; }
                // The splash flash is scaled by radius with a 1.5 m minimum. Its life is clamped
                // to 0.2..1.2 s.
                if (e.Effect.SplashDamage > 0) Flash(e.At, MathF.Max(1.5f, e.Effect.SplashRadius * .25f), Math.Clamp(e.Effect.Life, .2, 1.2));
                else Flash(e.At, .35f, .08);
                break;
            // This must come before the general WeaponClick case, which would otherwise also catch
            // driver cues.
            case WeaponClick click when Combat.IsDriverSound(click.Sound):
                // The driver's own cues play on the player's car node.
                if (ReferenceEquals(click.Shooter, Combat.World.Player) && (CarOf?.Invoke(click.Shooter) as CarNode) is { } rig)
                {
                    Voice3D.Trace($"driver cue {click.Sound} at {Godot.Time.GetTicksMsec()} ms");
                    rig.Cue(Audio?.Get(click.Sound), click.Sound.Equals("clockon.wav", StringComparison.OrdinalIgnoreCase) ? "clockon.wav" : null);
                }
                break;
            case WeaponClick jam:
                if (jam.Sound.Equals("cjamm.wav", StringComparison.OrdinalIgnoreCase) && ReferenceEquals(jam.Shooter, Combat.World.Player)
                    && (CarOf?.Invoke(jam.Shooter) as CarNode) is { } restore)
                    restore.StopSingle("clockon.wav");
                SoundOn(jam.Shooter, jam.Sound);
                break;
            }
        }
        // Events are cleared once everything here has handled them; nothing else reads them after
        // this frame.
        Combat.Events.Clear();
        StopIdleGuns();
        LockTones();
        // Effects animate even when the round is gone.
        for (var i = _anims.Count - 1; i >= 0; i--)
        {
            var (sprite, frames, born) = _anims[i];
            if (!GodotObject.IsInstanceValid(sprite)) { _anims.RemoveAt(i); continue; }
            // Sprite animations run at ten frames a second and are freed after their last frame.
            var frame = (int)((_t - born) * 10);
            if (frame >= frames.Length) { sprite.QueueFree(); _anims.RemoveAt(i); }
            else sprite.Texture = frames[frame];
        }
        foreach (var (_, muzzle) in _muzzleFlashes)
            if (GodotObject.IsInstanceValid(muzzle.Node) && muzzle.Node.Visible)
            {
                var age = (float)((_t - muzzle.Born) / MuzzleLife);
                // Leaving the modern look hides any flash still showing.
                if (age >= 1 || !IsModern)
                    muzzle.Node.Visible = false;
                else
                    muzzle.Node.SetInstanceShaderParameter("age", age);
            }
        foreach (var (_, lamps) in _muzzleLights)
        {
            if (GodotObject.IsInstanceValid(lamps.Light) && lamps.Light.Visible && (_t >= lamps.Until || !IsModern)) lamps.Light.Visible = false;
            if (GodotObject.IsInstanceValid(lamps.Far) && lamps.Far!.Visible && (_t >= lamps.Until || !IsModern)) lamps.Far.Visible = false;
            if (lamps.Cabin is not null && GodotObject.IsInstanceValid(lamps.Cabin) && lamps.Cabin.Visible && (_t >= lamps.CabinUntil || !IsModern)) lamps.Cabin.Visible = false;
        }
        for (var i = _flashes.Count - 1; i >= 0; i--)
        {
            var (n, until, born, size) = _flashes[i];
            if (_t >= until) { n.QueueFree(); _flashes.RemoveAt(i); continue; }
            // A quick bloom opening to full size over the hit's life.
            var k = (float)((_t - born) / (until - born));
            n.Scale = Vector3.One * size * (.3f + .7f * k);
        }
        // Predicted rounds are drawn after the simulated ones.
        IReadOnlyList<Round> shown = Combat.Rounds;
        if (Combat.PredictedRounds.Count > 0)
        {
            // Predicted rounds follow the simulated ones, so an index below Rounds.Count is a
            // simulated round and takes the simulated alpha.
            _all.Clear(); _all.AddRange(Combat.Rounds); _all.AddRange(Combat.PredictedRounds);
            shown = _all;
        }
        var modern = IsModern;
        if (modern != _wasModern) SwitchLook(modern);
        var alpha = Alpha?.Invoke() ?? 1;
        var predictedAlpha = PredictedAlpha?.Invoke() ?? alpha;
        _contrails.Frame(shown, alpha, modern, Combat.Rounds.Count, predictedAlpha);
        _oil.Frame(shown, modern, G);
        _caltrops.Frame(shown, modern, G, r => OrdnanceMesh(r.Def)?.GetAabb());
        _fire.Frame(shown, modern, G, CameraPos());
        _chem.Frame(shown, modern, G, delta);
        // The pools only grow. Entries past the shown count are hidden rather than freed, and are
        // reused on later frames.
        while (_pool.Count < shown.Count)
        {
            var mesh = new MeshInstance3D { Mesh = _box, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            AddChild(mesh);
            _pool.Add(mesh);
        }
        while (modern && _streaks.Count < shown.Count) _streaks.Add(_fx.NewTracer());
        while (_models.Count < shown.Count)
        {
            var it = new MeshInstance3D { CastShadow = GeometryInstance3D.ShadowCastingSetting.On };
            AddChild(it);
            _models.Add(it);
        }
        for (var i = shown.Count; i < _models.Count; i++) _models[i].Visible = false;
        var seen = new HashSet<Round>();
        for (var i = 0; i < Math.Max(_pool.Count, _streaks.Count); i++)
        {
            var box = i < _pool.Count ? _pool[i] : null;
            var ray = i < _streaks.Count ? _streaks[i] : null;
            if (i >= shown.Count)
            {
                if (box is not null) box.Visible = false;
                if (ray is not null) ray.Visible = false;
                continue;
            }
            var r = shown[i];
            seen.Add(r);
            // Simulated and predicted rounds are interpolated with their own alphas.
            var a = i < Combat.Rounds.Count ? alpha : predictedAlpha;
            var rocket = IsRocket(r.Kind);
            var vel = r.Pos - r.PrevPos;
            var here = r.PrevPos + vel * a;
            // A round that has not moved uses its own facing, because normalising a zero vector
            // would produce NaN.
            var trail = vel.LengthSquared() > 1e-8f ? NVector3.Normalize(vel) : r.Rot.Forward;
            var pos = G(here);
            var dir = Coords.ToGodot(trail);
            var travelled = TracerLength.Flown(r.Travelled, vel.Length(), a);

            // A round with its own model; in the modern look slicks and fireballs are drawn by their own views.
            var mesh = HasModel(r) ? OrdnanceMesh(r.Def) : null;
            var m = _models[i];
            // In the modern look, slicks and fireballs are hidden here because their own views
            // draw them.
            m.Visible = mesh is not null && !(modern && r.Kind is 12 or 14 or 17 or 21);
            if (mesh is not null)
            {
                var slick = r.Kind is 12 or 14 or 17;
                var draped = slick && m.Visible ? DrapedSlick(r, mesh) : null;
                m.Mesh = draped ?? mesh;
                // A fireball faces the camera.
                var fireball = r.Kind == 21;
                var basis = fireball && GetViewport()?.GetCamera3D() is { } cam
                    ? Coords.ToGodot(Billboard.EngineRows(Coords.ToGame(-cam.GlobalBasis.Z)))
                    : Coords.ToGodot(r.Rot.ToEngine());
                // A draped mesh already lies in world orientation around the round's column, so it
                // takes no rotation.
                m.Transform = draped is not null ? new Transform3D(Basis.Identity, G(r.Pos)) : new Transform3D(basis, pos);
                m.MaterialOverride = slick ? SlickMaterial(r) : fireball ? FireballMaterial(r) : null;
                m.CastShadow = slick || fireball ? GeometryInstance3D.ShadowCastingSetting.Off : GeometryInstance3D.ShadowCastingSetting.On;
                if (slick && draped is null) m.Position += Vector3.Up * SlickLift;
            }

            // Modern streaks are skipped for dropped rounds, for fireballs and for settled kind-22
            // rounds.
            if (modern && ray is not null && !IsDropped(r.Kind) && r.Kind != 21 && (r.Kind != 22 || !r.Settled))
            {
                var look = StreakLook(r.Kind);
                if (TracerColor(r) is { } tint) look.Color = tint;
                var tail = pos - dir * TracerLength.Streak(look.Length, travelled);
                ray.Visible = true;
                ModernFx.SetTracer(ray, tail, pos, look.Color, look.Width, look.Glow);
            }
            else if (ray is not null) ray.Visible = false;

            if (modern && r.Kind == 21)
            {
                _fx.Fireball(r, pos);
                // Velocity is divided by the tick length, so the smoke receives it in units per
                // second rather than per tick.
                _sootSmoke.Emit(r, here - trail * .6f, vel / SimClock.Tick, .4f, .3f);
                _smoking.Add(r);
                _balls.Add(r);
            }
            if (modern && rocket)
            {
                _smoke.Emit(r, here - trail * 1.2f, vel / SimClock.Tick, 1, .42f);
                _smoking.Add(r);
            }

            if (box is not null)
            {
                // In the modern look the box is only drawn for rockets without a model; streaks
                // replace plain tracers.
                box.Visible = mesh is null && (!modern || rocket);
                if (box.Visible)
                {
                    var mat = r.Kind == 6 && !rocket ? ShellMaterial() : null;
                    box.Mesh = mat is not null ? _shell : _box;
                    box.MaterialOverride = rocket ? _missile : mat ?? (TracerColor(r) is { } colour ? TracerMaterial(colour) : _tracer);
                    var length = rocket ? 1.2f : TracerLength.Bar(vel.Length(), travelled);
                    var right = MathF.Abs(dir.Y) > .99f ? Vector3.Right : Vector3.Up;
                    var w = mat is not null ? 1f : r.Kind == 6 ? 2.5f : 1;
                    var basis = Basis.LookingAt(dir, right) * Basis.FromScale(new Vector3(rocket ? 2.5f : w, rocket ? 2.5f : w, length));
                    // A rocket's box sits 0.6 m behind the nose. A tracer's bar is centred half
                    // its length behind the round, so it ends at the round.
                    box.Transform = new Transform3D(basis, rocket ? pos - dir * .6f : pos - dir * (length / 2));
                }
            }
        }

        _gone.Clear();
        // Smoke and fireballs are released for rounds that have gone, and for all of them on
        // leaving the modern look.
        foreach (var r in _smoking) if (!modern || !seen.Contains(r)) _gone.Add(r);
        foreach (var r in _gone) { _smoke.Release(r); _sootSmoke.Release(r); _smoking.Remove(r); }
        _gone.Clear();
        foreach (var r in _balls) if (!modern || !seen.Contains(r)) _gone.Add(r);
        foreach (var r in _gone) { _fx.ReleaseFireball(r); _balls.Remove(r); }
        // Draped meshes are dropped for rounds no longer shown, so the cache holds only live
        // slicks.
        foreach (var key in _draped.Keys) if (!seen.Contains(key)) _drapedGone.Add(key);
        foreach (var key in _drapedGone) _draped.Remove(key);
        _drapedGone.Clear();
    }
}
