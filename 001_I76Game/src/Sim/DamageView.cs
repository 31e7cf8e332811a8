using System;
using System.Collections.Generic;
using System.Linq;
using I76.Formats.Assembly;
using I76.Formats.Mission;
using I76.Formats.Geo;
using I76.Game.Assets;
using I76.Game.Editor.RoadTools;
using I76.Game.World;
using I76.Sim.Collision;
using I76.Sim.Damage;
using I76.Sim.Vehicles;
using Godot;

namespace I76.Game.Sim;

/// <summary>Shows what the damage model reports: zone damage as it arrives, the wreck model and its
/// burn when a car dies, flung tyres and weapons, a horn left stuck, engine sounds, debris, knocked
/// signs and destroyed structures.</summary>
public partial class DamageView : Node3D
{
    // Cars the forced damage level has been applied to - per car, so cars that come later get it too.
    readonly HashSet<CarNode> _hooked = new();
    readonly List<(RigidBody3D Node, double Until)> _debris = new();
    readonly Dictionary<CarNode, WreckFire> _fires = new();
    /// <summary>
    /// Wreck meshes for linked placements, keyed by definition, so each definition's wreck, model
    /// and ground faces are built once however many nodes die. A definition that won't assemble is
    /// cached as nulls and never retried.
    /// </summary>
    readonly Dictionary<string, (Mesh? mesh, AssembledModel? model, Func<ModelPart, GeoFace, bool>? faces)> _linkWrecks = new();

    double _t;
    BoxMesh _chunk = null!;
    StandardMaterial3D _chunkMat = null!;
    MeshInstance3D? _warmChunk;
    RigidBody3D? _warmDebris;
    RoadPainter? _roads;

    // The five bodywork zones and their parts.
    static readonly Dictionary<int, string[]> ZoneParts = new()
    {
        [0] = new[] { "BDYF", "HLGT" },
        [1] = new[] { "BDYM" },
        [2] = new[] { "BDYM" },
        [3] = new[] { "BDYB", "TLGT", "BLGT" },
        [4] = new[] { "BDYT" },
    };
    // Forces every car's zones to this damage level (0-3), for checking the damage looks.
    static readonly int? HookLevel = int.TryParse(System.Environment.GetEnvironmentVariable("I76_CAR_DAMAGE"), out var h) ? Math.Clamp(h, 0, 3) : null;
    AudioStreamPlayer? _ignition;
    Vehicle? _ignitionOf;

    /// <summary>The mission's damage model and its coordinates.</summary>
    public required DamageModel Damage { init; get; }
    public required Func<System.Numerics.Vector3> Origin { init; get; }
    public required MissionBuilder Builder { init; get; }
    public required Dictionary<Vehicle, CarNode> Cars { init; get; }
    public required Dictionary<StaticObject, Placement> PlacementOf { init; get; }

    /// <summary>Per structure, the placements its nodes stand for: a destroyed node wrecks its own
    /// placement rather than the structure's mesh.</summary>
    public IReadOnlyDictionary<StaticObject, IReadOnlyList<Placement>> LinksOf { init; get; } = new Dictionary<StaticObject, IReadOnlyList<Placement>>();

    /// <summary>The sound bank; without one nothing is heard.</summary>
    public AudioBank? Audio { init; get; }

    /// <summary>The ground the skid marks are laid on.</summary>
    public I76.Sim.Terrain.IGround? Ground { init; get; }

    /// <summary>Smoke, fire and skid marks follow the scene's light, so they dim with the night rather than
    /// stamping daylight on a darkened scene.</summary>
    float SceneLight => Mathf.Clamp(Builder.Light.Intensity * 1.5f, 0.25f, 1f);

    /// <summary>A wreck's fire, in place of any it had; none when wreck fires are off.</summary>
    void Burn(CarNode car)
    {
        if (_fires.Remove(car, out var old)) { old.Detach(); old.QueueFree(); }
        if (!WreckFire.Enabled) return;
        var fire = new WreckFire { Car = car, SceneLight = SceneLight, Name = $"Fire_{car.Name}" };
        AddChild(fire);
        _fires[car] = fire;
        GD.Print($"wreck fire: {car.Name} burning");
    }

    public override void _Ready()
    {
        _chunk = new() { Size = new(0.35f, 0.2f, 0.5f) };
        _chunkMat = new() { AlbedoColor = new(0.18f, 0.16f, 0.15f, 1f) };
        AddChild(new SkidMarks { Cars = Cars, Origin = Origin, Ground = Ground, Builder = Builder, SceneLight = SceneLight, Name = "SkidMarks" });
        AddChild(new SmokeLayer { Name = "SmokeLayer" });
        AddChild(new DamageSmoke { Cars = Cars, Builder = Builder, Origin = Origin, SceneLight = SceneLight, Name = "DamageSmoke" });
    }

    Vector3 G(System.Numerics.Vector3 p) => Coords.ToGodot(p - Origin());

    /// <summary>Back to the shape a car was assembled with: no damage, no wreck, no fire, no horn.</summary>
    public void Restore(CarNode car)
    {
        car.StopHorn();
        car.Conditions.Clear();
        Array.Clear(car.ZoneFrames);
        if (_fires.Remove(car, out var fire)) { fire.Detach(); fire.QueueFree(); GD.Print($"wreck fire: {car.Name} renewed, out"); }
        car.SetWrecked(false);
        // The cached parts are the undamaged car; with I76_CAR_CONDITION set, for a heli or without
        // cached wheels, the car is rebuilt from its model instead.
        if (System.Environment.GetEnvironmentVariable("I76_CAR_CONDITION") == null && car.Definition is { } def && !IsHeli(car)
            && Builder.CarParts.Get(def, false) is { Wheels: { } wheels } parts)
        {
            car.SetBody(parts.Body);
            car.RefreshHood();
            car.SetLamps(parts.Lamps);
            foreach (var (slot, mesh, _) in wheels) car.SetWheelMesh(slot, mesh, false);
            return;
        }
        Rebuild(car);
        var model = Builder.Assembler.Assemble(car.Definition);
        if (model is not null)
            for (var s = 0; s < 6; s++) car.SetWheelMesh(s, Builder.Meshes.BuildWheel(model, s, false), false);
    }

    /// <summary>Back from a run away: every car's damage, wreck, horn, engine and flung parts shown
    /// again, and every structure that is down destroyed quietly.</summary>
    public void Resync()
    {
        foreach (var (v, car) in Cars) Resync(v, car);
        foreach (var o in PlacementOf.Keys)
            if (o.Destroyed || o.Thrown || o.Nodes.Any(n => n.Destroyed)) Destroy(o, true);
    }

    void Resync(Vehicle v, CarNode car)
    {
        // The flags are read as raw bits; a wreck whose ignition has started is a driver-killed
        // car still standing, so it shows its zone damage rather than the wreck model.
        uint f = (uint)v.Flags;
        bool wrecked = (f & (uint)VehicleFlags.Destroyed) != 0, ignited = wrecked && (f & (uint)VehicleFlags.IgnitionStarted) != 0, explosion = (f & (uint)VehicleFlags.Explosion) != 0;
        bool shows = false;
        // Zones are raised to the health's levels only for a live car or an ignited wreck; a plain
        // wreck takes the wreck model, which overrides zone looks.
        if (v.Health is { } h) { if (!wrecked || ignited) for (int z = 0; z < 5; z++) shows |= ShowZone(car, z, h.ZoneLevel(z)); }
        if (wrecked && !ignited)
        {
            car.SetWrecked(true); shows = true;
            if (explosion) Burn(car);
            if (v.IsEmplacement) car.HideWeapon(0);
        }
        // The horn comes back only for a car that both started its ignition and exploded; the bank
        // is asked for a looping stream.
        if (ignited && explosion && VehicleFactory.HornSound(Builder.Vfs, v.EngineNumber) is { } horn)
            car.StartHorn(Audio?.Get(horn, true));
        if (shows) Rebuild(car);
        // The engine loop is decided from the flags alone, so a car brought back from a run away
        // never keeps an engine the sim has stopped.
        if (EngineSoundPitch.LoopRuns(f, v.IsEmplacement, v.IsHeli)) car.RestartEngine(); else car.StopEngine();
        if (v.Health is { } h2)
            for (int i = 0; i < h2.Slots.Length; i++)
                if (h2.Slots[i] is { Detached: true })
                {
                    // Slots 0-5 are wheels and 10-16 weapons 0-6; slots 6-9 and anything above 16
                    // fling nothing.
                    if (i < 6) car.FlingWheel(i);
                    else if (i >= 10 && i <= 16) car.FlingWeapon(i - 10);
                }
    }

    /// <summary>Raises a zone's parts and frame to the level's, never lowers them; true when anything
    /// changed.</summary>
    static bool ShowZone(CarNode car, int zone, int level)
    {
        bool shows = false;
        // Conditions compare as characters, so a part never drops from a higher condition to a
        // lower one; a part not yet set counts as '1'.
        char detail = DamageTextures.Condition(level);
        foreach (var part in ZoneParts[zone])
            if (car.Conditions.GetValueOrDefault(part, '1') < detail)
            { car.Conditions[part] = detail; shows = true; }
        // The level is capped at 3 before it picks a frame, so a higher level shows the last
        // frame.
        int frame = DamageTextures.Frame(Math.Min(level, 3));
        if (car.ZoneFrames[zone] < frame) { car.ZoneFrames[zone] = frame; shows = true; }
        return shows;
    }

    /// <summary>Builds a car's wreck and blown tyres ahead, at load, and the fire's shared resources.</summary>
    public void Prewarm(CarNode car)
    {
        // Helis don't take the ground wreck.
        if (!IsHeli(car)) PrewarmWrecks(new[] { car.Definition }, car.Modern);
        if (WreckFire.Enabled) WreckFire.Shared.Init();
    }

    /// <summary>Wrecks and tyres built once per car and look, shared across views; without one this
    /// view keeps a cache of its own.</summary>
    public WreckMeshes? Wrecks { init; get; }
    /// <summary>
    /// The shared cache wins when given; otherwise this view makes one on first use and keeps it.
    /// </summary>
    WreckMeshes WreckCache => _wreckMeshes ??= Wrecks ?? new(Builder);
    WreckMeshes? _wreckMeshes;

    ArrayMesh? TyreMesh(string def, int slot, bool blown, ref AssembledModel? model) =>
        WreckCache.TyreMesh(def, slot, blown, ref model);

    public void PrewarmWrecks(IEnumerable<string> defs, bool modern) => WreckCache.Prewarm(defs, modern);

    /// <summary>Puts a car through the wreck, its burn and a thrown piece once, so that their first use
    /// later costs nothing.</summary>
    public void Warm(CarNode car)
    {
        if (IsHeli(car)) return;   // this is the ground-wreck path
        // This leaves the car wrecked and burning; EndWarm takes the fire away, but the wreck look
        // stays until Restore.
        car.SetWrecked(true);
        Rebuild(car);
        Burn(car);
        // Runs even while the tree is paused, so the warm-up happens.
        if (_fires.TryGetValue(car, out var fire)) fire.ProcessMode = ProcessModeEnum.Always;
        foreach (var name in new[] { "SmokeLayer", "DamageSmoke" }) if (GetNodeOrNull(name) is { } n) n.ProcessMode = ProcessModeEnum.Always;
        _warmChunk = new()
        {
            Mesh = _chunk, MaterialOverride = _chunkMat,
            Position = car.GlobalPosition,
        };
        AddChild(_warmChunk);
        // One through the real debris path: shelled - what flying out of a wreck first cost.
        var before = _debris.Count;
        // Zero velocity keeps the warm piece where the chunk stands.
        ThrowPiece(_warmChunk, System.Numerics.Vector3.Zero);
        // The piece is remembered only if ThrowPiece actually added one, so EndWarm never frees
        // some other debris.
        _warmDebris = _debris.Count > before ? _debris[^1].Node : null;
    }

    public void EndWarm(CarNode car)
    {
        _warmChunk?.QueueFree();
        _warmChunk = null;
        if (_warmDebris is not null)
        {
            // The warm piece leaves the debris list first, so the expiry pass never frees it a
            // second time.
            _debris.RemoveAll(d => d.Node == _warmDebris);
            _warmDebris.QueueFree();
            _warmDebris = null;
        }
        // Inherit puts the smoke nodes back under the tree's pause, undoing Warm.
        foreach (var name in new[] { "SmokeLayer", "DamageSmoke" }) if (GetNodeOrNull(name) is { } n) n.ProcessMode = ProcessModeEnum.Inherit;
        if (_fires.Remove(car, out var fire)) { fire.Detach(); fire.QueueFree(); }
        DamageSmoke.Current?.Clear();
    }

    static bool IsHeli(CarNode car) => car.Sim?.IsHeli == true;

    /// <summary>A car's wreck body and lamps, built once per definition, look and set of parts.</summary>
    (ArrayMesh Body, CarNode.LampMeshes Lamps) WreckLook(string def, bool modern, AssembledModel m) =>
        WreckCache.WreckLook(def, modern, m);

    public void Rebuild(CarNode car)
    {
        // Each part gets the car's condition character, '1' where none is set; the wreck shape
        // follows the car's look.
        var model = new ModelAssembler(Builder.Vfs) { PartCondition = p => car.Conditions.GetValueOrDefault(p, '1'), SkipParts = new(), Wrecked = car.Wrecked, WreckShape = car.Modern }.Assemble(car.Definition);
        if (model is null) return;
        if (car.Wrecked)
        {
            // A wrecked car takes the cached wreck body and lamps and skips the texture frame and
            // lamp build below.
            var (body, lamps) = WreckLook(car.Definition, car.Modern, model);
            car.SetBody(body);
            car.RefreshHood();
            car.SetLamps(lamps);
            return;
        }
        car.SetBody(Builder.Meshes.Build(model, skipTruck: false, body: CarNode.BodyParts(model),
            texFrame: car.TexFrame, useWreck: car.Wrecked && car.Modern));
        car.RefreshHood();
        // The lamps are built from a second, undamaged assembly as well as the damaged one.
        car.SetLamps(Builder.Meshes, model, new ModelAssembler(Builder.Vfs) { SkipParts = new() }.Assemble(car.Definition));
    }

    void Sound(string name, System.Numerics.Vector3 at, float minDistance = 10f)
    {
        if (Audio?.Get(name) is not { } s) return;
        var v = Voice3D.OneShot(s, name, Audio.Limits(name), minDistance);
        v.Position = G(at);
        AddChild(v);
        v.Start();
    }

    /// <summary>A sound on the car itself, so it's heard where it sits.</summary>
    void SoundOn(Node3D car, string name)
    {
        if (Audio?.Get(name) is not { } s) return;
        var v = Voice3D.OneShot(s, name, Audio.Limits(name), 10f);
        car.AddChild(v);
        v.Start();
    }

    void Throw(System.Numerics.Vector3 at, System.Numerics.Vector3 vel, Mesh? mesh = null)
    {
        // Raised 0.8 so the chunk starts above the ground it's thrown from; the fixed spin tumbles
        // every chunk alike.
        var body = new RigidBody3D { Position = G(at) + new Vector3(0, 0.8f, 0), LinearVelocity = Coords.ToGodot(vel), AngularVelocity = new(3, 5, 2) };
        body.AddChild(new MeshInstance3D { Mesh = mesh ?? _chunk, MaterialOverride = mesh != null ? null : _chunkMat });
        body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new(0.4f, 0.4f, 0.4f) } });
        AddChild(body);
        // Chunks last 6 seconds of view time, then the expiry pass frees them.
        _debris.Add((body, _t + 6));
    }

    /// <summary>A part off the car itself - a wheel, a weapon - falling from where it left in the
    /// attitude it left in. Shelled: a copy of the part on a body of its own, so its lie and its spin
    /// are the part's.</summary>
    void ThrowPiece(Node3D piece, System.Numerics.Vector3 vel)
    {
        var shell = (Node3D)piece.Duplicate()!;
        // The copy's own transform is zeroed because the body takes the piece's global transform
        // below; kept, it would count twice.
        shell.Transform = Transform3D.Identity;
        // The piece itself may be hidden once flung, so the copy is made visible.
        shell.Visible = true;
        // A piece carries the wreck look the car had reached, its second value scaled down.
        var source = piece as MeshInstance3D ?? piece.FindChildren("*", nameof(MeshInstance3D), true, false).OfType<MeshInstance3D>().FirstOrDefault();
        if (source?.GetInstanceShaderParameter("wreck") is { VariantType: Variant.Type.Vector2 } wreck)
            foreach (var mi in (shell is MeshInstance3D one ? new[] { one } : shell.FindChildren("*", nameof(MeshInstance3D), true, false).OfType<MeshInstance3D>()))
                mi.SetInstanceShaderParameter("wreck", new Vector2(wreck.AsVector2().X, wreck.AsVector2().Y * 0.6f));
        // Loose parts show their inside faces, except in the 1997 material mode.
        if (Builder.Materials is { Mode1997: false } materials) materials.ShowBothSides(shell);
        var body = new RigidBody3D { LinearVelocity = Coords.ToGodot(vel), AngularVelocity = new(3, 5, 2) };
        body.AddChild(shell);
        body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new(0.4f, 0.4f, 0.4f) } });
        AddChild(body);
        // The transform is set after AddChild, since a global transform needs the body in the
        // tree.
        body.GlobalTransform = piece.GlobalTransform;
        _debris.Add((body, _t + 6));
    }

    void StopIgnition()
    {
        _ignition?.Stop();
        // Stop then free, so a sound cut off never plays on while the node awaits freeing.
        _ignition?.QueueFree();
        _ignition = null;
    }

    public override void _Process(double delta)
    {
        using var _p = Hitch.Time(Hitch.Phase.Views);
        _t += delta;
        // Road repaints that destroyed structures asked for.
        _roads?.Pump();
        foreach (var e in Damage.Events)
            switch (e)
            {
                // A car is rebuilt only when a zone actually rose; repeated or lower levels cost
                // nothing.
                case ZoneDamaged z when Cars.TryGetValue(z.Vehicle, out var car) && ShowZone(car, z.Zone, z.Level):
                    Rebuild(car);
                    break;
                case VehicleKilled k when Cars.TryGetValue(k.Vehicle, out var car):
                    car.StopEngine();
                    // A dead driver leaves the car whole and the horn stuck; only a car blown up
                    // wrecks, burns and explodes.
                    if (k.DriverKilled)
                    {
                        if (VehicleFactory.HornSound(Builder.Vfs, k.Vehicle.EngineNumber) is { } horn)
                            car.StartHorn(Audio?.Get(horn, true));
                    }
                    else
                    {
                        car.SetWrecked(true);
                        Rebuild(car);
                        Burn(car);
                        if (k.Vehicle.IsEmplacement) car.HideWeapon(0);
                        // The explosion's minimum distance is 100 against the usual 10, so it
                        // carries much farther.
                        Sound("vexplode.wav", k.Vehicle.Pos.ToVector3(), 100);   // heard down the run
                    }
                    break;
                case VehicleWrecked w when Cars.TryGetValue(w.Vehicle, out var car):
                    // The horn stops only when the wreck event comes.
                    car.StopHorn();
                    break;

                // The ignition's sound, one at a time and not tied to a car.
                case IgnitionStarted ig:
                    StopIgnition();
                    // The vehicle is remembered so only its own engine start cuts the ignition
                    // sound.
                    _ignitionOf = ig.Vehicle;
                    if (Audio?.Get(ig.Sound) is { } cue)
                    {
                        AddChild(_ignition = new AudioStreamPlayer { Bus = "SFX", Stream = cue, VolumeDb = -4 });
                        _ignition.Play();
                    }
                    break;
                // An engine started again ends the ignition sound that was for it.
                case EngineStarted st:
                    // An engine start for a car with no node is ignored, and leaves any ignition
                    // sound playing.
                    if (!Cars.TryGetValue(st.Vehicle, out var started)) break;
                    if (st.Vehicle == _ignitionOf) StopIgnition();
                    started.RestartEngine();
                    break;
                case EngineStopped st when Cars.TryGetValue(st.Vehicle, out var stopped):
                    stopped.StopEngine();
                    break;

                case TyreBlown t:
                    // A car's tyre burst follows the car; one without a node plays once where the
                    // vehicle stood.
                    if (Cars.TryGetValue(t.Vehicle, out var carT)) SoundOn(carT, "tblow.wav");
                    else Sound("tblow.wav", t.Vehicle.Pos.ToVector3());
                    break;
                case PartFlung f:
                    var flung = new List<Node3D>();
                    if (Cars.TryGetValue(f.Vehicle, out var flungCar))
                    {
                        // Slots from 10 up are weapons, which may fling several pieces; below that
                        // a wheel slot flings one or none.
                        if (f.Slot >= 10) flung.AddRange(flungCar.FlingWeapon(f.Slot - 10));
                        else if (flungCar.FlingWheel(f.Slot) is { } wheel) flung.Add(wheel);
                    }
                    // Nothing flung off a car: one chunk stands in.
                    if (flung.Count == 0) Throw(f.Vehicle.Pos.ToVector3(), f.Velocity);
                    foreach (var p in flung) ThrowPiece(p, f.Velocity);
                    break;
                case Debris d:
                    // Debris gets up to 4 units of random sideways spread on X and Z, none upward.
                    Throw(d.At, d.Velocity + new System.Numerics.Vector3(GD.RandRange(-4, 4), 0, GD.RandRange(-4, 4)));
                    break;
                case SignKnocked s when PlacementOf.TryGetValue(s.Object, out var p):
                    Builder.Scenery.Destroy(p);
                    var thrown = s.Object;
                    // With destroyed nodes the sign is built without them, so the flung piece
                    // matches what was left standing.
                    var flungMesh = p.Definition is { } fd
                        ? (thrown.Nodes.Any(n => n.Destroyed) ? new ModelAssembler(Builder.Vfs) { DestroyedNode = name => { int gi = thrown.Nodes.FindIndex(n => n.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); return gi >= 0 && thrown.Nodes[gi].Destroyed; } }.Assemble(fd) : Builder.Assembler.Assemble(fd))
                          is { } fm ? Builder.Meshes.Build(fm, true) : null
                        : null;
                    var piece = new RigidBody3D
                    {
                        Transform = new(Coords.ToGodot(p.Object.Rotation), G(Builder.World?.GroundedPosition(p) ?? p.Object.Position)),
                        LinearVelocity = Coords.ToGodot(s.Velocity),
                        AngularVelocity = new(GD.RandRange(-4, 4), GD.RandRange(-4, 4), GD.RandRange(-4, 4)),
                    };
                    if (flungMesh is not null) piece.AddChild(new MeshInstance3D { Mesh = flungMesh });
                    // The 1.5-tall box is lifted 0.75, so its base sits at the sign's origin.
                    piece.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new(0.5f, 1.5f, 0.5f) }, Position = new(0, 0.75f, 0) });
                    AddChild(piece);
                    // Knocked signs last 8 seconds, longer than 6-second debris.
                    _debris.Add((piece, _t + 8));
                    break;
                case StructureDestroyed d:
                    Destroy(d.Object, false, d.Booms);
                    break;
            }
        // Events are cleared after handling, so each is shown only once.
        Damage.Events.Clear();
        if (HookLevel is { } hooked)
            foreach (var car in Cars.Values)
                if (_hooked.Add(car))
                {
                    bool shows = false;
                    for (int z = 0; z < 5; z++) shows |= ShowZone(car, z, hooked);
                    if (shows) Rebuild(car);
                }
        foreach (var car in Cars.Values)
        {
            // One model per car per frame, assembled only when a tyre mesh is missing from the
            // cache.
            AssembledModel? model = null;
            car.SyncTyres((slot, blown) => TyreMesh(car.Definition, slot, blown, ref model));
        }
        // Run backwards so RemoveAt leaves the unvisited entries in place.
        for (int i = _debris.Count - 1; i >= 0; i--)
            if (_t > _debris[i].Until) { _debris[i].Node.QueueFree(); _debris.RemoveAt(i); }
        // The list is taken before removing, as the dictionary can't change while enumerated.
        foreach (var (car, fire) in _fires.Where(kv => kv.Value.Finished).ToList()) { _fires.Remove(car); fire.QueueFree(); }
    }

    /// <summary>A destroyed structure: its mesh cut to what's left of it, or the wreck its level has,
    /// its ground paint taken back, and its explosions heard unless quiet. <paramref name="booms"/>
    /// is where the blasts are: -1 its marker, other negatives its origin, 0.. a node by index.</summary>
    public void Destroy(StaticObject o, bool quiet, IReadOnlyList<int>? booms = null)
    {
        // A structure standing for other placements wrecks those instead.
        if (LinksOf.TryGetValue(o, out var links)) { DestroyLinks(o, links); return; }
        // Structures with no placement are ignored.
        if (!PlacementOf.TryGetValue(o, out var p)) return;
        // A thrown structure is only taken off the scenery.
        if (o.Thrown) { Builder.Scenery.Destroy(p); return; }
        // A node by name is gone when it's destroyed; a name that's no node goes with the whole structure.
        bool Gone(string name) { int i = o.Nodes.FindIndex(n => n.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); return i >= 0 ? o.Nodes[i].Destroyed : o.Destroyed; }
        Mesh? wreck = null; AssembledModel? model = null;
        // A structure with nodes is cut to its surviving nodes; one without nodes uses its
        // destroyed variant.
        if (p.Definition is { } def && o.Nodes.Count > 0)
        {
            var intact = new ModelAssembler(Builder.Vfs) { DestroyedNode = Gone }.Assemble(def);
            if (intact?.Parts is { Count: > 0 } parts)
            {
                // Each destroyed gate node gets a mesh of its own parts; the rest is the structure's wreck.
                bool PartOf(ModelPart part, string node) => node.Equals(Builder.Scenery.GateOf(p, part.NodeName), StringComparison.OrdinalIgnoreCase);
                // Type 7 nodes are gates; each dead gate gets a mesh of only its parts, and gate
                // and card parts are kept out of the main wreck.
                foreach (var n in o.Nodes)
                    if (n.Destroyed && n.Type == 7) Builder.Scenery.GateDied(p, n.Name, Builder.Meshes.Build(intact, true, part => PartOf(part, n.Name), default, GroundFaces(p, intact), undersides: false));
                wreck = Builder.Meshes.Build(intact, true, part => !Builder.Scenery.IsGatePart(p, part.NodeName) && !Builder.Scenery.IsCardPart(p, part.NodeName), default, GroundFaces(p, intact), undersides: false); model = intact;
            }
            else foreach (var n in o.Nodes) if (n.Destroyed && n.Type == 7) Builder.Scenery.GateDied(p, n.Name);
        }
        else if (p.Definition is { } d2)
        {
            var w = new ModelAssembler(Builder.Vfs) { Destroyed = true }.Assemble(d2);
            // The destroyed variant is used only when its parts differ from the intact ones;
            // otherwise the structure has no wreck and is simply removed.
            if (w is not null && Builder.Assembler.Assemble(d2) is { } intact && !w.Parts.Select(x => x.NodeName).SequenceEqual(intact.Parts.Select(x => x.NodeName)))
            {
                wreck = Builder.Meshes.Build(w, true, part => !Builder.Scenery.IsCardPart(p, part.NodeName), default, GroundFaces(p, w));
                model = w;
            }
        }
        // The wreck takes the structure's place; its ground faces say where the road paint goes.
        Builder.Scenery.Destroy(p, wreck, model, model is null ? null : GroundFaces(p, model),
            o.Nodes.Count > 0 ? Gone : (Func<string, bool>?)null);
        // What the structure painted goes with it, where a level did that.
        if (GroundDecals.Applies(p) && p.Definition is { } paintedDef && Builder.Assembler.Assemble(paintedDef) is { } whole
            && Builder.Unpaint(p, GroundDecals.PaintedOut(whole, model, Gone)) is { } area)
            (_roads ??= new(Builder)).Request(area);
        // Quiet destroys, as on Resync, still swap meshes and unpaint but make no sound.
        if (quiet || booms is null) return;
        foreach (var b in booms)
        {
            // -1 takes the marker or the centre, other negatives the origin, 0 and up the node's
            // base or the centre.
            var outAt = b == -1 ? o.Marker ?? o.Centre : b < 0 ? o.Origin : o.Nodes[b].Base ?? o.Centre;
            var name = o.BoomSound(b);
            // The vehicle explosion is heard from farther.
            Sound(name, outAt, name.Equals("vexplode.wav", StringComparison.OrdinalIgnoreCase) ? 100 : 10f);
        }
    }

    /// <summary>A structure whose nodes stand for placements of their own: each destroyed node wrecks
    /// its placement, with the wreck built once per definition.</summary>
    void DestroyLinks(StaticObject o, IReadOnlyList<Placement> links)
    {
        // Links beyond the node count, or nodes beyond the links, are skipped.
        for (int i = 0; i < links.Count && i < o.Nodes.Count; i++)
        {
            var link = links[i];
            if (!o.Nodes[i].Destroyed || link.Definition is not { } def) continue;
            if (!_linkWrecks.TryGetValue(def, out var wreck))
            {
                var model = new ModelAssembler(Builder.Vfs) { Destroyed = true }.Assemble(def);
                var faces = model is null ? null : GroundFaces(link, model);
                _linkWrecks[def] = wreck = (model is null ? null : Builder.Meshes.Build(model, true, null, default, faces, undersides: false), model, faces);
            }
            Builder.Scenery.Destroy(link, wreck.mesh, wreck.model, wreck.faces);
        }
    }

    /// <summary>The faces whose ground paint goes with a wreck: the painted ones, and for a placement
    /// limited to its lots only those in its lots. Null where the placement paints nothing.</summary>
    Func<ModelPart, GeoFace, bool>? GroundFaces(Placement p, AssembledModel m)
    {
        bool restricted = GroundDecals.LotsOnly(p);
        // Placements that neither paint nor are restricted to lots have no ground faces, so their
        // wreck leaves the paint alone.
        if (!(GroundDecals.Applies(p) || restricted)
            || p.Definition is not { } d
            || Builder.Assembler.Assemble(d) is not { } intact) return null;
        var painted = GroundDecals.Painted(intact);
        // Painted faces are found on the intact model, whatever model the wreck uses.
        return restricted ? (part, f) => intact.Lots.Contains(part.NodeName) && painted(part, f) : painted;
    }

    /// <summary>Wreck bodies and tyres, built once per car definition and look.</summary>
    public sealed class WreckMeshes
    {
        readonly MissionBuilder _builder;
        readonly Dictionary<(string, int, bool), ArrayMesh?> _tyres = new();
        readonly Dictionary<string, (ArrayMesh, CarNode.LampMeshes)> _wrecks = new();
        readonly HashSet<(string, bool)> _prewarmed = new();

        public WreckMeshes(MissionBuilder builder) => _builder = builder;

        public ArrayMesh? TyreMesh(string def, int slot, bool blown, ref AssembledModel? model)
        {
            if (_tyres.TryGetValue((def, slot, blown), out var mesh)) return mesh;
            var assembled = model ??= _builder.Assembler.Assemble(def);
            // A failed assembly is cached as null, so that tyre is never tried again.
            return _tyres[(def, slot, blown)] = assembled is null ? null : _builder.Meshes.BuildWheel(assembled, slot, blown);
        }

        public (ArrayMesh Body, CarNode.LampMeshes Lamps) WreckLook(string def, bool modern, AssembledModel m)
        {
            // The key takes in the part list, so cars that lost different parts get wrecks of
            // their own.
            var key = $"{def}|{modern}|{string.Join(',', m.Parts.Select(p => p.NodeName))}";
            if (_wrecks.TryGetValue(key, out var look)) return look;
            var body = _builder.Meshes.Build(m, false, CarNode.BodyParts(m), default, null, modern, false,
                part => DamageTextures.Zone(part) >= 0 ? (modern ? 2 : 3) : 0);
            var lamps = CarNode.BuildLamps(_builder.Meshes, m, new ModelAssembler(_builder.Vfs) { SkipParts = new() }.Assemble(def));
            return _wrecks[key] = (body, lamps);
        }

        public void Prewarm(IEnumerable<string> defs, bool modern)
        {
            foreach (var def in defs.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Names are deduplicated ignoring case, so each definition and look is warmed
                // once.
                if (!_prewarmed.Add((def.ToLowerInvariant(), modern))) continue;
                var assembler = new ModelAssembler(_builder.Vfs) { PartCondition = _ => '1', SkipParts = new(), Wrecked = true, WreckShape = modern };
                try
                {
                    if (assembler.Assemble(def) is { } wreck) WreckLook(def, modern, wreck);
                    AssembledModel? model = null;
                    for (var s = 0; s < 6; s++) TyreMesh(def, s, true, ref model);
                }
                catch (Exception e)
                {
                    GD.Print($"wreck prewarm {def}: {e.Message}");
                }
            }
        }
    }
}
