/*
 * Shows one simulated vehicle in the Godot scene and drives its sounds. Each completed sim step,
 * Snapshot (or SetPoses) records the previous and current body rows, position, rolled distance,
 * turret aims and wheel steer and travel. Each frame, Place blends those two records by an alpha
 * and sets the node transform, turret bases, wheel poses, lamp and glare visibility, rotor discs
 * and the lean and steer shader parameters. Init sets Sim, which most other methods read, and the
 * Add and Set builders create the child nodes that Apply and Place later show, hide or move.
 * Static state shared by every car covers the layer hook, the PartsVersion counter, cached glow
 * materials and meshes, and the HeadCars list that ranks which non-player cars may light their
 * spots.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using I76.Formats.Assembly;
using I76.Formats.Geo;
using I76.Formats.Imaging;
using I76.Game.Assets;
using I76.Sim;
using I76.Sim.Damage;
using I76.Sim.Views;
using I76.Sim.Weapons;
using Double3 = I76.Sim.Math.Double3;
using Matrix3 = I76.Sim.Math.Rows;
using I76.Sim.Vehicles;
using Environment = System.Environment;

namespace I76.Game.Sim;

// A live vehicle in the world. The Sim holds untransformed body rows and
// positions; this node interpolates them per frame and places the body,
// wheels, turrets, lamps and rotors. It also owns the car's sounds and its
// first-person cockpit.
public partial class CarNode : Node3D
{
    /// <summary>
    /// One entry per placed wheel: the node, the Sim wheel it follows, whether it steers (slots 0
    /// and 1, set in AddWheel), and its rest centre in sim coordinates, converted with
    /// Coords.ToGodot each frame after travel is added.
    /// </summary>
    private readonly List<(Node3D Node, Wheel W, bool Front, System.Numerics.Vector3 Centre)> _wheels = new();
    /// <summary>
    /// Per wheel node, the WheelStrip that picks the texture frame; Place creates each one lazily
    /// the first time a wheel's look has strips.
    /// </summary>
    private readonly Dictionary<Node3D, WheelStrip> _strips = new();
    /// <summary>
    /// Seconds accumulated from frame deltas in Place; WheelStrip.Tick reads it together with the
    /// signed speed below.
    /// </summary>
    private float _stripClock;
    /// <summary>
    /// Sim speed, negated while velocity points against the forward row; Place updates it only
    /// while flag bit 4 is clear and otherwise keeps the last value.
    /// </summary>
    private float _stripSpeed;
    // Engine loop, one per car.
    private Voice3D? _engine;
    /// <summary>
    /// The loop and its settings are kept after StopEngine so RestartEngine can rebuild the voice
    /// with the same stream, volume and rev behaviour.
    /// </summary>
    private Godot.AudioStream? _engineLoop;
    private bool _engineRevable = true;
    /// <summary>
    /// Sample rate passed to EngineSoundPitch.Scale; it stays 11025 unless the loop is a WAV with a
    /// positive MixRate.
    /// </summary>
    private float _engineRate = 11025;
    private int _engineVolume = 100;
    private bool _enginePlayer;
    // Horn loop while it is held.
    private Voice3D? _horn;

    /// <summary>
    /// Assigned only in Init; every method that reads Sim, such as AddWheel, AddHeadlights,
    /// Snapshot and Place, needs Init to have run first.
    /// </summary>
    public Vehicle Sim { get; private set; } = null!;

    /// <summary>
    /// A null loop returns before any field changes, so earlier engine settings stay in force.
    /// </summary>
    public void SetEngineSound(Godot.AudioStream? loop, bool player, bool revable = true,
        int volume = 100)
    {
        if (loop == null) return;
        _engineVolume = volume;
        _engineRevable = revable;
        // Example: a WAV mixed at 22050 gives a rate of 22050; an Ogg stream or a WAV reporting 0
        // falls back to 11025.
        _engineRate = loop is AudioStreamWav w && w.MixRate > 0 ? w.MixRate : 11025f;
        _engineLoop = loop; _enginePlayer = player;
        // The volume setting shifts the voice's base level by SoundFiles.VolumeDb on top of a
        // fixed -6 dB.
        _engine = new Voice3D
        {
            Stream = loop, Autoplay = true,
            BaseDb = -6.0f + I76.Formats.Audio.SoundFiles.VolumeDb(_engineVolume),
            Name = "Engine",
        };
        AddChild(_engine);
        Voice3D.Trace($"engine loop on: {Name}{(_engine.Playing ? "" : " (parked, out of range)")}");
    }
    public void RestartEngine()
    {
        // Does nothing while a voice exists or before any loop was set; otherwise rebuilds with
        // the stored settings.
        if (_engine == null && _engineLoop != null) SetEngineSound(_engineLoop, _enginePlayer, _engineRevable, _engineVolume);
    }
    public void StopEngine()
    {
        if (_engine != null) Voice3D.Trace($"engine loop off: {Name}");
        // Stop silences the voice at once, while QueueFree only frees it at the end of the frame.
        _engine?.Stop(); _engine?.QueueFree(); _engine = null;
    }

    public void StartHorn(Godot.AudioStream? horn)
    {
        // Ignoring a second call while a horn voice exists keeps a held horn from stacking several
        // loops.
        if (horn == null || _horn != null) return;
        _horn = new Voice3D { Stream = horn, Autoplay = true, BaseDb = -4.0f };
        AddChild(_horn);
    }
    public void StopHorn()
    {
        _horn?.Stop(); _horn?.QueueFree(); _horn = null;
    }

    // A positional one-shot sound on this car; freed when it finishes.
    public void OneShot(Godot.AudioStream? s, float db = 0, string bus = "SFX")
    {
        if (s == null) return;
        // Each call makes a new player, so repeated one-shots overlap; 10 is the unit size and 300
        // the maximum audible distance.
        var p = new AudioStreamPlayer3D { Bus = bus, Stream = s,
            UnitSize = 10, MaxDistance = 300, VolumeDb = db };
        AddChild(p);
        // The player frees itself when the stream ends, so nothing here has to track it.
        p.Finished += p.QueueFree;
        p.Play();
    }
    // A positional one-shot kept per key: no-op while the key's sound still
    // plays. StopSingle stops it.
    private readonly Dictionary<string, AudioStreamPlayer3D> _single = new();
    public void OneShotSingle(string key, Godot.AudioStream? s, float db = 0, string bus = "SFX")
    {
        if (s == null) return;
        // Finished players free themselves but stay in the dictionary, so an invalid or stopped
        // entry counts as done and a new sound may start.
        if (_single.TryGetValue(key, out var cur) && Godot.GodotObject.IsInstanceValid(cur) && cur.Playing)
            return;
        var p = new AudioStreamPlayer3D { Bus = bus, Stream = s,
            UnitSize = 10, MaxDistance = 300, VolumeDb = db };
        AddChild(p);
        p.Finished += p.QueueFree;
        p.Play();
        // The key always points at the newest player, replacing a freed or finished one.
        _single[key] = p;
    }
    // A non-positional cue on the "Cues" bus. With a key, no-op while the
    // previous cue of that key still plays.
    private readonly Dictionary<string, AudioStreamPlayer> _cues = new();
    public void Cue(Godot.AudioStream? s, string? single = null)
    {
        if (s == null) return;
        // Without a key a cue is neither tracked nor blocked, so keyless cues always overlap.
        if (single != null && _cues.TryGetValue(single, out var carried) && Godot.GodotObject.IsInstanceValid(carried) && carried.Playing)
            return;
        var p = new AudioStreamPlayer { Bus = "Cues", Stream = s };
        AddChild(p);
        p.Finished += p.QueueFree;
        p.Play();
        // Only keyed cues are remembered, so StopSingle can reach them.
        if (single != null) _cues[single] = p;
    }
    public void StopSingle(string key)
    {
        // The same key is looked up in both the positional and cue tables, so a key shared by both
        // stops both.
        if (_single.Remove(key, out var p) && Godot.GodotObject.IsInstanceValid(p)) { p.Stop(); p.QueueFree(); }
        if (_cues.Remove(key, out var c) && Godot.GodotObject.IsInstanceValid(c)) { c.Stop(); c.QueueFree(); }
    }
    // One voice line owned by this car; freed when it finishes.
    public void Voice(Godot.AudioStream? s, float minDistance = 10f, float db = 0)
    {
        if (s == null) return;
        // The voice is parented to the car before Start, so it follows the car while it plays.
        var v = Voice3D.OneShot(s, minDistance, db);
        AddChild(v);
        v.Start();
    }

    // The first-person camera, built by AddCockpit.
    public Camera3D? CockpitCamera { get; private set; }
    // True when the cockpit interior was added.
    public bool HasInterior { get; private set; }
    /// <summary>
    /// The hull mesh, made only when Init receives a mesh; SetBody, Apply, lean and wreck settling
    /// do nothing to it when it is null.
    /// </summary>
    private MeshInstance3D? _body;
    // The interior mesh.
    private MeshInstance3D? _cockpit;
    /// <summary>
    /// Read-only access to the interior node made by AddCockpit; null when no interior was given.
    /// </summary>
    public MeshInstance3D? CockpitMesh => _cockpit;

    // Every visual under a car goes on the vehicle layer, including parts
    // added later.
    public override void _EnterTree()
    {
        // The hook is static, so the first car to enter the tree subscribes the tree signals once,
        // and those handlers then serve every car.
        if (!_layerHook)
        {
            _layerHook = true;
            GetTree().NodeAdded += MarkVehicle;
            // Any MeshInstance3D leaving the tree bumps the version, even outside a car, so cached
            // caster lists rebuild on the next read.
            GetTree().NodeRemoved += n => { if (n is MeshInstance3D) PartsVersion++; };
        }
        // MarkTree covers visuals already under the car when it enters; MarkVehicle, through
        // NodeAdded, covers those added later.
        MarkTree(this);
    }
    // Bumped when a MeshInstance3D leaves the tree or joins a car, so cached
    // part lists notice tree changes.
    public static int PartsVersion { get; private set; }
    // This vehicle's meshes, cockpit and light pool excluded.
    private List<MeshInstance3D>? _casters;
    private int _castersVersion = -1;
    /// <summary>
    /// Meshes under this car that may cast drop shadows, cached until PartsVersion changes; the
    /// search is recursive and includes nodes without an owner, as code-built children have none.
    /// </summary>
    public IReadOnlyList<MeshInstance3D> DropCasters
    {
        get
        {
            // The -1 start value makes the first read build the list even when PartsVersion is
            // still 0.
            if (_casters == null || _castersVersion != PartsVersion)
            {
                _castersVersion = PartsVersion;
                // Cockpit-layer meshes (interior, needles, hood, cab rotors) and the node named as
                // the light pool are left out.
                _casters = FindChildren("*", "MeshInstance3D", true, false)
                    .OfType<MeshInstance3D>()
                    .Where(mi => (mi.Layers & CockpitLayer) == 0 && !IsLightPool(mi))
                    .ToList();
            }
            return _casters;
        }
    }
    /// <summary>
    /// Bit masks for VisualInstance3D.Layers: 4 is render layer 3 and 32 is render layer 6.
    /// </summary>
    public const uint CockpitLayer = 4, VehicleLayer = 32;
    private static bool _layerHook;
    private static void MarkTree(Node n)
    {
        // The vehicle bit is ORed in, so existing bits stay; any visual already on the cockpit
        // layer is left alone.
        if (n is VisualInstance3D vi && (vi.Layers & CockpitLayer) == 0) vi.Layers |= VehicleLayer;
        foreach (var child in n.GetChildren()) MarkTree(child);
    }
    private static void MarkVehicle(Node n)
    {
        // Cockpit visuals must have their cockpit layer set before AddChild, as every builder here
        // does; otherwise this handler sees no cockpit bit and adds the vehicle bit.
        if (n is not VisualInstance3D vi || (vi.Layers & CockpitLayer) != 0) return;
        // Walks up the ancestors and stops at the first CarNode; visuals outside any car are left
        // alone and do not bump the version.
        for (Node? p = n.GetParent(); p != null; p = p.GetParent())
            if (p is CarNode) { vi.Layers |= VehicleLayer; if (n is MeshInstance3D) PartsVersion++; return; }
    }

    // Cockpit ring meshes; null when the interior has none.
    public MeshInstance3D? Rtc1 { get; private set; }
    public MeshInstance3D? Rtc6 { get; private set; }

    // The first-person eye in Godot coordinates.
    public Vector3 Eye { get; private set; }
    // The two needle pivots and their rest poses, 0 = speedo, 1 = tacho.
    public (Godot.Node3D Node, Godot.Transform3D RestPose)?[] Needles { get; } = new (Godot.Node3D, Godot.Transform3D)?[2];

    // A needle pivot under the cockpit mesh holding its rest pose.
    public void AddNeedle(int which, Godot.Mesh? mesh, Godot.Transform3D rest)
    {
        // Needs the interior node, so a needle added before AddCockpit, or for a car without an
        // interior, is dropped.
        if (mesh == null || _cockpit == null) return;
        // Only 0 is named Speedo; any other value is named Tacho, and which must be 0 or 1 to
        // index Needles.
        var pivot = new Node3D { Transform = rest, Name = which == 0 ? "Speedo" : "Tacho" };
        var mi = new MeshInstance3D { Mesh = mesh, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        // Cockpit layer only, so the needle stays off the vehicle layer and out of DropCasters.
        mi.Layers = CockpitLayer;
        pivot.AddChild(mi);
        _cockpit.AddChild(pivot);
        // The rest transform is stored with the pivot so a needle can be re-posed from rest rather
        // than from its last angle.
        Needles[which] = (pivot, rest);
    }
    public void AddCockpit(Godot.Mesh? interior, System.Numerics.Vector3 eye,
        Godot.Mesh? ring1 = null, Godot.Mesh? ring6 = null, Func<Func<string, int>, Mesh?>? hood = null)
    {
        // An interior without surfaces counts as none.
        if (interior != null && interior.GetSurfaceCount() == 0) interior = null;
        // HasInterior reflects only this call, so a later call with no interior clears it.
        HasInterior = interior != null;
        if (interior != null)
        {
            // Starts hidden; Apply shows it only in the cab, not from outside, with Dash3D on.
            _cockpit = new MeshInstance3D { Mesh = interior, Name = "Cockpit", Visible = false };
            _cockpit.Layers = CockpitLayer;
            AddChild(_cockpit);
            // The interior may land after the hull was painted: must match.
            if (Paint != null) ApplyPaint(_cockpit);
        }
        // Also true when an earlier call built the interior and this one passes none, in which
        // case the hood and rings attach to that earlier interior.
        if (_cockpit != null)
        {
            _buildHood = hood;
            // The first refresh always builds, since _hoodFrame still holds -1 and TexFrame gives
            // 0, 2, 3 or a zone frame.
            RefreshHood();
            if (ring1 != null)
            {
                Rtc1 = new MeshInstance3D { Mesh = ring1, Name = "Ring1" };
                Rtc1.Layers = CockpitLayer;
                _cockpit.AddChild(Rtc1);
            }
            if (ring6 != null)
            { Rtc6 = new MeshInstance3D { Mesh = ring6, Name = "Ring6", Visible = false };
                Rtc6.Layers = CockpitLayer;
                _cockpit.AddChild(Rtc6); }
        }
        Eye = Coords.ToGodot(eye);
        // The camera is made even without an interior, so a first-person view exists for any car;
        // 70 is the field of view and 0.05 to 20000 the clip range.
        CockpitCamera = new Camera3D { Name = "Eye", Position = Eye, Fov = 70, Near = 0.05f, Far = 20000f };
        AddChild(CockpitCamera);
    }

    // A new first-person camera at the eye, once the one AddCockpit made is freed.
    public Camera3D AddCockpitCamera()
    {
        // Uses the Eye stored by AddCockpit, so before that call the camera sits at the car's
        // origin.
        CockpitCamera = new Camera3D { Name = "Eye", Position = Eye, Fov = 70, Near = 0.05f, Far = 20000f };
        AddChild(CockpitCamera);
        return CockpitCamera;
    }

    // The hood mesh in the cockpit, rebuilt when the hood zone's texture
    // frame changes.
    private Func<Func<string, int>, Mesh?>? _buildHood;
    private MeshInstance3D? _hood;
    /// <summary>
    /// -1 makes the first RefreshHood build the hood.
    /// </summary>
    private int _hoodFrame = -1;
    /// <summary>
    /// Rebuilds only when the frame of the last texture slot in zone 0 changes, so call it whenever
    /// damage frames or the wrecked state may have moved.
    /// </summary>
    public void RefreshHood()
    {
        if (_cockpit == null || _buildHood == null) return;
        // Only the last slot of zone 0 decides; other slots changing alone trigger no rebuild.
        string[] slots = DamageTextures.ZoneSlots[0];
        int frame = TexFrame(slots[slots.Length - 1]);
        if (frame == _hoodFrame) return;
        _hoodFrame = frame;
        // The builder gets TexFrame itself, so it can look up the frame of each texture it uses.
        var mesh = _buildHood(TexFrame);
        // The frame is already stored, so an empty result is not retried until that frame changes
        // again.
        if (mesh == null || mesh.GetSurfaceCount() == 0)
        {
            _hood?.QueueFree(); _hood = null;
            return;
        }
        // The hood node is made once and reused; later rebuilds only swap its mesh.
        if (_hood == null)
        {
            _hood = new MeshInstance3D { Name = "Hood" };
            _hood.Layers = CockpitLayer;
            _cockpit.AddChild(_hood);
        }
        _hood.Mesh = mesh;
        // The hood takes the hull paint so it matches the interior and body.
        if (Paint != null) ApplyPaint(_hood);
    }
    /// <summary>
    /// Union of the interior and hood mesh boxes in the interior's local space; null without an
    /// interior mesh.
    /// </summary>
    public Aabb? CockpitBounds
    {
        get
        {
            var cockpit = _cockpit?.Mesh;
            if (cockpit == null) return null;
            var hood = _hood?.Mesh;
            return hood != null ? cockpit.GetAabb().Merge(hood.GetAabb()) : cockpit.GetAabb();
        }
    }

    // View state: in the cockpit, seen from outside, hood view.
    private bool _inCar;
    /// <summary>
    /// Starts true, so the interior shows as soon as the player is in the cab.
    /// </summary>
    private bool _dash3d = true;
    private bool _outside;
    private bool _hoodView;
    private bool _heliGone;
    public bool Dash3D
    {
        get => _dash3d;
        // Unlike the two setters below, this one reapplies even when the value is unchanged.
        set { _dash3d = value; Apply(); }
    }
    public bool SeenFromOutside
    {
        get => _outside;
        // Same-value writes return early, so toggling each frame costs nothing.
        set { if (_outside == value) return; _outside = value; Apply(); }
    }
    public bool HoodView
    {
        get => _hoodView;
        set { if (_hoodView == value) return; _hoodView = value; Apply(); }
    }
    /// <summary>
    /// Only switching on from inside makes the cockpit camera current; switching off leaves the
    /// current camera as it is.
    /// </summary>
    public void SetCockpit(bool on)
    {
        _inCar = on;
        Apply();
        if (on && !_outside) CockpitCamera?.MakeCurrent();
    }
    private void Apply()
    {
        // The cab is in use only when in the car and not seen from outside.
        bool cab = _inCar && !_outside;
        // OwnCar.Drawn decides whether the exterior draws for this view combination; a vanished
        // helicopter hides it regardless.
        bool hidden = !OwnCar.Drawn(_inCar, _hoodView, _outside) || _heliGone;
        if (_cockpit != null) _cockpit.Visible = cab && _dash3d;
        if (_body != null) _body.Visible = !hidden;
        // Flung wheels stay hidden even when the car is drawn, until SetWrecked(false) clears the
        // set.
        foreach (var w in _wheels) w.Node.Visible = !hidden && !_flung.Contains(w.Node);
        foreach (var (_, mesh) in _weapons) mesh.Visible = !hidden && !_flung.Contains(mesh);
        foreach (var (node, _) in _turrets) node.Visible = !hidden && !_flung.Contains(node);
    }
    // A wrecked helicopter vanishes outside modern mode.
    private void UpdateHeliGone()
    {
        // The wreck vanishes only in the classic mode; in modern mode it stays drawn.
        bool gone = Wrecked && Sim.IsHeli && !Modern;
        if (gone == _heliGone) return;
        _heliGone = gone;
        Apply();
    }

    public bool Wrecked { get; private set; }
    /// <summary>
    /// Setting the flag never changes visibility by itself while on; Apply and UpdateHeliGone pick
    /// it up.
    /// </summary>
    public void SetWrecked(bool on)
    {
        Wrecked = on;
        // -1 forces Place to resend the rear glare level on the next frame.
        _rearLevel = -1f;
        // Turning the wreck on leaves burn to SetBurn; turning it off restores flung parts,
        // visibility and clears burn.
        if (on) return;
        _flung.Clear();
        Apply();
        SetBurn(0f, 0f);
    }
    private Vector2 _burn;
    /// <summary>
    /// Packs charred and heat into the "wreck" vec2 on every burnt mesh; an unchanged pair is
    /// skipped, so meshes added later get the value only when it next changes.
    /// </summary>
    public void SetBurn(float charred, float heat)
    {
        var burn = new Vector2(charred, heat);
        if (burn == _burn) return;
        _burn = burn;
        foreach (var m in BurntMeshes()) m.SetInstanceShaderParameter("wreck", burn);
    }

    public CarPaint? Paint { get; private set; }
    /// <summary>
    /// A paint marked IsNone is stored as null, which writes zero vectors, so "none" and null look
    /// the same to the shader.
    /// </summary>
    public void SetPaint(CarPaint? paint)
    {
        Paint = paint != null && paint.IsNone ? null : paint;
        foreach (var m in BurntMeshes()) ApplyPaint(m);
        // The interior and hood are painted too, since BurntMeshes leaves them out.
        foreach (var m in new[] { _cockpit, _hood })
            if (m != null) ApplyPaint(m);
    }
    private void ApplyPaint(MeshInstance3D m)
    {
        // The w component is 1 plus the finish value, so w 0 means no colour. Example: colour
        // (255, 128, 0) with finish 2 gives (1, 0.502, 0, 3).
        static Vector4 Of(PaintColour? c, PaintFinish f) =>
            c is { } col ? new Vector4(col.R / 255f, col.G / 255f, col.B / 255f, 1 + (byte)f) : Vector4.Zero;
        var paint = Paint;
        m.SetInstanceShaderParameter("paint_a", paint == null ? Vector4.Zero : Of(paint.Primary, paint.Finish));
        m.SetInstanceShaderParameter("paint_b", paint == null ? Vector4.Zero : Of(paint.Secondary, paint.Finish));
    }
    // Body, wheels, weapons and turret meshes: everything that burns and takes paint.
    public IEnumerable<MeshInstance3D> BurntMeshes()
    {
        // Lamps, glow twins, rotors, the light pool and cockpit meshes are not included.
        if (_body != null) yield return _body;
        foreach (var w in _wheels)
            if (w.Node is MeshInstance3D mi) yield return mi;
        foreach (var (_, mesh) in _weapons) yield return mesh;
        // Turret nodes are searched recursively, since the gun mesh sits under the pivot.
        foreach (var (node, _) in _turrets)
            foreach (var mi in node.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
                yield return mi;
    }
    /// <summary>
    /// Without a body mesh, a 2 × 1.2 × 4 box spanning x -1..1, y 0..1.2 and z -2..2.
    /// </summary>
    public Aabb BodyBounds =>
        _body?.Mesh?.GetAabb() ?? new Aabb(new Vector3(-1f, 0f, -2f), new Vector3(2f, 1.2f, 4f));

    // Parts thrown off the car stay hidden until the wreck is reset.
    private readonly HashSet<Node3D> _flung = new();
    /// <summary>
    /// Weapon index to mesh; one index can have several meshes, and all of them fly or hide
    /// together.
    /// </summary>
    private readonly List<(int Weapon, MeshInstance3D Mesh)> _weapons = new();
    /// <summary>
    /// Returns the hidden node, or null when the slot has no Sim wheel or its node is already
    /// flung, so each wheel flies off at most once.
    /// </summary>
    public Node3D? FlingWheel(int slot)
    {
        var wheel = Sim.WheelAt(slot);
        foreach (var w in _wheels)
            if (w.W == wheel && wheel != null && _flung.Add(w.Node))
            {
                w.Node.Visible = false;
                return w.Node;
            }
        return null;
    }
    /// <summary>
    /// Both gizmo meshes and turret pivots of the weapon are collected; parts already flung or
    /// hidden are skipped, so a repeat call returns an empty list.
    /// </summary>
    public List<Node3D> FlingWeapon(int index)
    {
        var flung = new List<Node3D>();
        foreach (var (weapon, mesh) in _weapons)
            if (weapon == index && _flung.Add(mesh)) flung.Add(mesh);
        foreach (var (node, weapon) in _turrets)
            if (weapon == index && _flung.Add(node)) flung.Add(node);
        foreach (var n in flung) n.Visible = false;
        return flung;
    }
    /// <summary>
    /// Marks parts as flung without returning them, so a later FlingWeapon for the same index
    /// returns nothing.
    /// </summary>
    public void HideWeapon(int index)
    {
        foreach (var (weapon, mesh) in _weapons)
            if (weapon == index && _flung.Add(mesh)) mesh.Visible = false;
        foreach (var (node, weapon) in _turrets)
            if (weapon == index && _flung.Add(node)) node.Visible = false;
    }
    public void AddWeapon(int weapon, Mesh? mesh)
    {
        if (mesh == null) return;
        // Starts with the body's current visibility, or visible without a body, so a weapon added
        // while the car is hidden stays hidden until Apply runs.
        var mi = new MeshInstance3D { Mesh = mesh, Name = $"Weapon{weapon}", Visible = _body?.Visible ?? true };
        // Painted only if paint already exists; a later SetPaint reaches it through BurntMeshes.
        if (Paint != null) ApplyPaint(mi);
        AddChild(mi);
        _weapons.Add((weapon, mi));
    }

    // Gap between a wreck's crest and the ride height, used to settle a
    // modern wreck onto the ground.
    private float _wreckGap;
    public void SetBody(Mesh? mesh) {
        // Only swaps the mesh of a body made by Init; without one the call does nothing.
        if (mesh == null || _body == null) return;
        _body.Mesh = mesh;
        // The crest is the top of the new mesh's box.
        float crest = mesh.GetAabb().End.Y;
        float spring = Sim?.P.RideOffset ?? 0f;
        // Example: a ride offset of 0.9 and a crest of 0.5 give a gap of 0.4; a crest of 0.1, or
        // one above the offset, gives 0.
        _wreckGap = crest > 0.2f && spring > crest ? spring - crest : 0f;
    }

    /// <summary>
    /// Keys compare without regard to case.
    /// </summary>
    public Dictionary<string, char> Conditions { get; } = new(StringComparer.OrdinalIgnoreCase);
    // Texture frame per damage zone.
    public int[] ZoneFrames { get; } = new int[5];
    /// <summary>
    /// Label returns this value, so it is also the car's name in lists.
    /// </summary>
    public string Definition { get; set; } = "";
    /// <summary>The car's name in lists: its definition.</summary>
    public string Label => Definition;
    /// <summary>Where the chase camera looks: the car's place, none while it is out of the scene.</summary>
    public Vector3? ChaseTarget => IsInsideTree() ? GlobalPosition : null;

    public int TexFrame(string faceTexture)
    {
        // Textures outside every damage zone always use frame 0.
        int zone = DamageTextures.Zone(faceTexture);
        if (zone < 0) return 0;
        // A wreck uses one fixed frame for every zoned texture, 2 in modern mode and 3 otherwise,
        // ignoring ZoneFrames.
        if (Wrecked) return Modern ? 2 : 3;
        return ZoneFrames[zone];
    }

    // Cached glow materials keep their textures alive; drop them on a game switch.
    internal static void ResetForGameSwitch() => GlowMats.Clear();

    // Additive glow twin of the lamp meshes: lights the red parts of the lamp texture.
    private const string GlowSource = "shader_type spatial;\nrender_mode unshaded, blend_add, cull_disabled, depth_draw_never;\nuniform sampler2D albedo_tex : source_color, filter_linear_mipmap;\ninstance uniform float level = 0.0;\nvoid fragment() {\n    vec4 t = texture(albedo_tex, UV);\n    float red = clamp((t.r - max(t.g, t.b)) * 2.0, 0.0, 1.0);\n    float lum = clamp(t.r * 1.2, 0.0, 1.0);\n    ALBEDO = vec3(1.0, 0.1, 0.05) * red * (0.25 + 0.75 * lum) * level;\n}";
    /// <summary>
    /// Compiled once, on the first glow mesh, and shared by every glow material.
    /// </summary>
    private static Shader? _glowShader;
    /// <summary>
    /// One glow material per lamp texture, shared by every lamp mesh and every car that uses that
    /// texture.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Texture2D, ShaderMaterial> GlowMats = new();
    /// <summary>
    /// Per source lamp mesh, its glow twin, so cars sharing a lamp mesh share one twin.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Mesh, Mesh> GlowTwins = new();
    /// <summary>
    /// Scales the glow shader's level: 1.3 for brakes and 0.6 for tail lamps, both multiplied by
    /// the ramp and the halo factor in Place.
    /// </summary>
    private const float BrakeLevel = 1.3f;
    private const float TailLevel = 0.6f;
    private static Mesh? GlowMesh(Mesh? tail)
    {
        if (tail == null) return null;
        // A null twin, from a mesh with no glowing surface, is stored too, so that mesh is not
        // scanned again.
        if (GlowTwins.TryGetValue(tail, out var twin)) return twin;
        GlowTwins.AddOrUpdate(tail, twin = MakeGlowMesh(tail)!);
        return twin;
    }
    private static Mesh? MakeGlowMesh(Mesh tail)
    {
        if (tail is not ArrayMesh source) return null;
        // The duplicate keeps the source mesh untouched; only the copy's surface materials are
        // swapped.
        var twin = (ArrayMesh)source.Duplicate();
        _glowShader ??= new Shader { Code = GlowSource };
        bool any = false;
        // Glow shader on a texel (0.8, 0.2, 0.1): red = clamp(1.2) = 1 and lum = 0.96, giving (1,
        // 0.1, 0.05) × 0.97 × level; a grey texel gives red 0 and adds no light.
        for (int i = 0; i < twin.GetSurfaceCount(); i++)
        {
            // Surfaces without a ShaderMaterial or an albedo texture keep the material they had in
            // the copy.
            if (twin.SurfaceGetMaterial(i) is not ShaderMaterial sm) continue;
            var tex = sm.GetShaderParameter("albedo_tex").As<Texture2D>();
            if (tex == null) continue;
            if (!GlowMats.TryGetValue(tex, out var glow))
            {
                // Priority 1 sorts the additive glow after default-priority transparent surfaces.
                glow = new ShaderMaterial { Shader = _glowShader, RenderPriority = 1 };
                glow.SetShaderParameter("albedo_tex", tex);
                GlowMats.Add(tex, glow);
            }
            twin.SurfaceSetMaterial(i, glow);
            any = true;
        }
        // A twin with no glow surface is useless, so null is returned and SetLamps makes no glow
        // node.
        return any ? twin : null;
    }

    // Parts that belong to the hull: no turrets, lamps, weapon gizmos or rotors.
    public static Func<ModelPart, bool> BodyParts(AssembledModel m)
    {
        // Turrets are matched by node name, gizmos through GizmoOf, rotors by IsRotor and lamps by
        // the tag in the name.
        var turrets = m.Turrets.Select(t => t.Node).ToHashSet();
        return p => !turrets.Contains(p.NodeName) && !IsLamp(p.NodeName) && !m.GizmoOf.ContainsKey(p) && !IsRotor(p);
    }
    // A rotor part is textured with blades only.
    public static bool IsRotor(ModelPart p) =>
        p.Mesh.Faces.Length != 0
        && p.Mesh.Faces.All(f => f.Texture.StartsWith("BLADE", StringComparison.OrdinalIgnoreCase));
    // One disc per rotor part: the shaft runs along the part's thinnest extent.
    public static List<RotorSpec> Rotors(AssembledModel m, Func<ModelPart, bool>? include = null)
    {
        // The shaft is the axis of smallest half-extent, with ties going to X, then Y. Example:
        // half-extents (3, 0.1, 3) give axis Y and radius 3; (0.05, 0.8, 0.8) give axis X and
        // radius 0.8.
        var specs = new List<RotorSpec>();
        foreach (var part in m.Parts.Where(p => IsRotor(p) && (include?.Invoke(p) ?? true)))
        {
            var verts = part.Mesh.Vertices;
            // The box is taken in the part's own vertex space.
            var min = verts.Aggregate(System.Numerics.Vector3.Min);
            var max = verts.Aggregate(System.Numerics.Vector3.Max);
            var half = (max - min) * 0.5f;
            int axis = half.X <= half.Y && half.X <= half.Z ? 0 : half.Y <= half.Z ? 1 : 2;
            float radius = axis switch
            {
                0 => MathF.Max(half.Y, half.Z),
                1 => MathF.Max(half.X, half.Z),
                _ => MathF.Max(half.X, half.Y),
            };
            // The centre adds ToModel's translation to the box centre.
            specs.Add(new RotorSpec(part.ToModel.T + (min + max) * 0.5f, axis, radius));
        }
        return specs;
    }

    // Modern mode draws the shader rotor discs; otherwise the original blades.
    public bool Modern { get; set; } = true;

    /// <summary>
    /// Each disc with its spin direction (+1 or -1) and turns per unit of phase.
    /// </summary>
    private readonly List<(MeshInstance3D Node, float Phase, float Blur)> _rotors = new();
    private readonly List<MeshInstance3D> _rotorOriginal = new();
    // Spin factor 0..1, eased toward its target; -1 = unseeded.
    private float _rotorSpin = -1;
    /// <summary>
    /// Spin integrated over time; at full spin it grows by one unit per second.
    /// </summary>
    private float _rotorPhase;
    /// <summary>
    /// A template shared by all cars; each disc gets its own duplicate.
    /// </summary>
    private static ShaderMaterial? _rotorMat;

    // Turret pivots driven by weapon aim.
    private readonly List<(Node3D Node, int Weapon)> _turrets = new();

    /// <summary>
    /// Discs and blades go under the interior on the cockpit layer when inCar, under the body on
    /// layer 1 otherwise; without that hull nothing is added.
    /// </summary>
    public void AddRotors(Mesh? original, IReadOnlyList<RotorSpec> specs,
        float sceneLight, bool inCar = false)
    {
        var hull = inCar ? _cockpit : _body;
        if (hull == null) return;
        uint layer = inCar ? CockpitLayer : 1u;
        if (original != null)
        {
            var orig = new MeshInstance3D { Mesh = original,
                Name = inCar ? "CabRotorBlades" : "RotorBlades", Layers = layer };
            // The blade mesh passed in stays listed so UpdateRotors can show it outside modern
            // mode.
            hull.AddChild(orig);
            _rotorOriginal.Add(orig);
        }
        _rotorMat ??= new ShaderMaterial { Shader = GD.Load<Shader>("res://Shaders/rotor_disc.gdshader") };
        // Set on the template before each duplicate, so every disc made in this call carries this
        // call's scene light.
        _rotorMat.SetShaderParameter("scene_light", sceneLight);
        foreach (var (centre, axis, r) in specs)
        {
            // Per-spec copy: main and tail discs differ.
            var mat = (ShaderMaterial)_rotorMat.Duplicate();
            // A Y shaft marks a main rotor: 2 blades of width 0.03 spinning +5.5 turns per phase
            // unit; other axes give a 4-bladed tail disc of width 0.05 at 16 in the opposite
            // direction.
            bool vert = axis == 1;
            mat.SetShaderParameter("blades", vert ? 2 : 4);
            mat.SetShaderParameter("blade_width", vert ? 0.03f : 0.05f);
            var disc = new MeshInstance3D
            {
                Mesh = new PlaneMesh { Size = new Vector2(r * 2, r * 2) },
                MaterialOverride = mat,
                Name = (inCar ? "Cab" : "") + (vert ? "RotorDisc" : "TailRotorDisc"),
                Layers = layer,
                Position = Coords.ToGodot(centre),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Visible = false,
                // Disc mesh local normal is +Y; X and Z axes tilt it onto local +X / +Z.
                Basis = axis == 0 ? new Basis(Vector3.Back, -Mathf.Pi / 2)
                      : axis == 2 ? new Basis(Vector3.Right, Mathf.Pi / 2)
                      : Basis.Identity,
            };
            // Discs start hidden and UpdateRotors shows them only in modern mode.
            hull.AddChild(disc);
            _rotors.Add((disc, vert ? 1.0f : -1.0f /* counter-rotating tail */,
                vert ? 5.5f : 16f));
        }
    }
    private void UpdateRotors(float dt)
    {
        // Cars without rotors skip all the work below.
        if (_rotors.Count == 0 && _rotorOriginal.Count == 0) return;
        bool modern = Modern;
        // The blade meshes and the discs swap each frame, so toggling Modern takes effect at once.
        foreach (var mi in _rotorOriginal) mi.Visible = !modern;
        int flags = (int)Sim.Flags;
        // The target spin is 0 when flag bit 128 or bit 32 is set, and 1 otherwise.
        float target = (flags & 128) != 0 || (flags & 32) != 0 ? 0f : 1f;
        // The first update snaps to the target, so a car spawned running or stopped does not ease
        // into it.
        if (_rotorSpin < 0f) _rotorSpin = target;
        // Spin-up runs at 1/3 per second and spin-down at 1/5, so from rest to full takes 3 s and
        // back takes 5 s.
        _rotorSpin = Mathf.MoveToward(_rotorSpin, target, dt / (target > _rotorSpin ? 3f : 5f));
        _rotorPhase += dt * _rotorSpin;
        // Blur is 0 below a spin of 0.12 and 1 above 0.6, easing between.
        float blur = Mathf.SmoothStep(0.12f, 0.6f, _rotorSpin);
        foreach (var (disc, dir, rate) in _rotors)
        {
            disc.Visible = modern;
            if (!modern) continue;
            // At full spin a main disc turns 5.5 revolutions per second and a tail disc 16 the
            // other way.
            disc.SetInstanceShaderParameter("angle", dir * _rotorPhase * rate * Mathf.Tau);
            disc.SetInstanceShaderParameter("blur", blur);
        }
    }

    // Gizmo parts of one weapon, turret nodes excluded.
    public static Func<ModelPart, bool> WeaponParts(AssembledModel m, int weapon)
    {
        var turrets = m.Turrets.Select(t => t.Node).ToHashSet();
        // A part counts when GizmoOf maps it to this weapon and it is not a turret node.
        return p => m.GizmoOf.TryGetValue(p, out int w) && w == weapon && !turrets.Contains(p.NodeName);
    }

    // Lamp nodes carry their code at characters 4..7: TLGT tail, BLGT brake, HLGT head.
    public static bool IsLamp(string node, string? code = null)
    {
        // Names shorter than 8 characters can never hold a tag, so they are never lamps.
        if (node.Length < 8) return false;
        // For a name such as "abcdHLGT" the tag is "HLGT".
        string tag = node.Substring(4, 4);
        // With no code, any of the three tags matches whatever its case; with a code, only that
        // tag matches, also ignoring case.
        return code == null
            ? tag.ToUpperInvariant() is "TLGT" or "BLGT" or "HLGT"
            : tag.Equals(code, StringComparison.OrdinalIgnoreCase);
    }

    // A rear lamp (tail or brake) when rear, a head lamp otherwise.
    public static bool IsLamp(string node, bool rear) => IsLamp(node) && IsLamp(node, "HLGT") != rear;

    private MeshInstance3D? _tail, _brake, _head;
    private MeshInstance3D? _tailGlow, _brakeGlow, _brakeHeld, _tailHeld;
    private HeldLamps? _held;
    /// <summary>
    /// Frees every earlier lamp node first, so it may be called again to replace the set.
    /// </summary>
    public void SetLamps(Mesh? tail, Mesh? brake, Mesh? head = null, HeldLamps? held = null)
    {
        // Brake and head meshes start hidden; the tail mesh starts visible until the first Place.
        _tail?.QueueFree(); _brake?.QueueFree(); _head?.QueueFree();
        _tailGlow?.QueueFree(); _tailHeld?.QueueFree(); _brakeGlow?.QueueFree(); _brakeHeld?.QueueFree();
        _tail = tail == null ? null : new MeshInstance3D { Mesh = tail, Name = "TailLamps" };
        _brake = brake == null ? null : new MeshInstance3D { Mesh = brake, Name = "BrakeLamps", Visible = false };
        _head = head == null ? null : new MeshInstance3D { Mesh = head, Name = "HeadLamps", Visible = false };
        _held = held;
        // Held variants exist only when BuildLamps found floating lamp faces.
        _tailHeld = held?.Tail == null ? null
            : new MeshInstance3D { Mesh = held.Tail, Name = "TailLampsHeld", Visible = false };
        _brakeHeld = held?.Brake == null ? null
            : new MeshInstance3D { Mesh = held.Brake, Name = "BrakeLampsHeld", Visible = false };
        // The glow twins share the lamp geometry: the held set when there is one.
        _tailGlow = GlowMesh(held == null ? tail : held.Tail) is Mesh tg ? new MeshInstance3D
            { Mesh = tg, Name = "TailGlow", Visible = false,
              CastShadow = GeometryInstance3D.ShadowCastingSetting.Off } : null;
        // The tail glow uses the held tail mesh when held lamps exist, else the tail mesh; the
        // brake glow tries held brake, held tail, brake, then tail.
        _brakeGlow = GlowMesh(held != null ? held.Brake ?? held.Tail : brake ?? tail) is Mesh bg2 ? new MeshInstance3D
            { Mesh = bg2, Name = "BrakeGlow", Visible = false,
              CastShadow = GeometryInstance3D.ShadowCastingSetting.Off } : null;
        // -1 forces Place to push the rear glare level to the new nodes.
        _rearLevel = -1;
        if (_tail != null) AddChild(_tail);
        if (_tailHeld != null) AddChild(_tailHeld);
        if (_tailGlow != null) AddChild(_tailGlow);
        if (_brake != null) AddChild(_brake);
        if (_brakeHeld != null) AddChild(_brakeHeld);
        if (_brakeGlow != null) AddChild(_brakeGlow);
        if (_head != null) AddChild(_head);
    }

    // Per side (left, right): whether that side's lamp is still held on the body.
    private bool RearHeld(int i) => _held == null || i >= _held.Rear.Length || _held.Rear[i];
    /// <summary>
    /// Without held data, or for an index past the array, a side counts as held.
    /// </summary>
    private bool HeadHeld(int i) => _held == null || i >= _held.Head.Length || _held.Head[i];

    public void SetLamps(MeshBuilder meshes, AssembledModel m, AssembledModel? intact) =>
        SetLamps(BuildLamps(meshes, m, intact));

    // Pure mesh construction — no Godot node state — so it may run off the
    // main thread.
    public static LampMeshes BuildLamps(MeshBuilder meshes, AssembledModel m, AssembledModel? intact = null)
    {
        // With no intact model nothing floats, so held stays null and only the full meshes are
        // built.
        HashSet<(ModelPart, GeoFace)> floating = intact == null ? new HashSet<(ModelPart, GeoFace)>()
            : LampSupport.Floating(m, intact,
                p => IsLamp(p.NodeName), p => !IsLamp(p.NodeName));
        // Builds one mesh from every part whose tag matches code; the face filter, when given, is
        // passed on to the builder.
        ArrayMesh Lamps(string code, Func<ModelPart, GeoFace, bool>? faces) =>
            meshes.Build(m, false, p => IsLamp(p.NodeName, code), default, faces, false, true, null, false, false, false, null);
        // A side counts as held when it has no lamp faces or any face still attached.
        bool[] Sides(string code)
        {
            // Every face of the coded lamp parts, each paired with its part, for the side test
            // below.
            var faces = m.Parts.Where(p => IsLamp(p.NodeName, code))
                .SelectMany(p => p.Mesh.Faces.Select(f => (p, f)))
                .ToList();
            return new[] { -1, 1 }.Select(side =>
            {
                // The side is the sign of the face middle's X: -1 first, then +1, so index 0 and 1
                // map to those signs; a face centred at X = 0 belongs to neither.
                var own = faces.Where(x => System.Math.Sign(LampSupport.Middle(x.p, x.f).X) == side).ToList();
                return own.Count == 0 || own.Any(x => !floating.Contains(x));
            }).ToArray();
        }
        HeldLamps? held = null;
        // Held meshes are built only when some lamp face came loose.
        if (floating.Count > 0)
        {
            // When brake bulbs exist, rear sides are judged from their faces, else from tail
            // faces.
            bool bulbs = m.Parts.Any(p => IsLamp(p.NodeName, "BLGT"));
            var tail = Lamps("TLGT", (p, f) => floating.Contains((p, f)));
            held = new HeldLamps(tail, Sides(bulbs ? "BLGT" : "TLGT"), Sides("HLGT"),
                Lamps("BLGT", (p, f) => floating.Contains((p, f))));
        }
        // The full tail, brake and head meshes are always built, with held data only when
        // something floats.
        return new LampMeshes(Lamps("TLGT", null), Lamps("BLGT", null), Lamps("HLGT", null), held);
    }

    // Replace all lamp meshes with pre-built ones (see BuildLamps) on the main thread.
    public void SetLamps(LampMeshes l) => SetLamps(l.Tail, l.Brake, l.Head, l.Held);

    // A turret pivot carrying the gun mesh; its basis follows the weapon's aim.
    public void AddTurret(int weapon, Mesh? gunMesh, System.Numerics.Vector3 pivot)
    {
        // A null gun mesh adds no turret.
        if (gunMesh == null) return;
        var node = new Node3D { Position = Coords.ToGodot(pivot), Name = "Turret" + weapon };
        // The gun mesh sits at identity under the pivot, so it must be modelled relative to the
        // pivot point.
        node.AddChild(new MeshInstance3D { Mesh = gunMesh });
        AddChild(node);
        // The list order is the index CaptureAnim and Place use for this turret's aim history.
        _turrets.Add((node, weapon));
    }

    private static Shader? _glareShader;
    private static QuadMesh? _glareQuad;
    private static ShaderMaterial? _rearMat;
    /// <summary>
    /// Rear spots sit 0.08 plus the lamp's overhang behind the lamp, pitched 38° down, with a 32°
    /// cone and 6 m range.
    /// </summary>
    private const float RearSetBack = 0.08f;
    private const float RearPitch = -38f;
    private const float RearAngle = 32f;
    private const float RearRange = 6f;
    private const float RearAttenuation = 1.2f;
    private static readonly Color RearColour = new(1f, 0.06f, 0.03f);
    /// <summary>
    /// Head glare quads, one per headlamp, in the same order as _lamps.
    /// </summary>
    private MeshInstance3D[] _glare = Array.Empty<MeshInstance3D>();
    private MeshInstance3D[] _rearGlare = Array.Empty<MeshInstance3D>();
    private SpotLight3D[] _rearLights = Array.Empty<SpotLight3D>();
    /// <summary>
    /// -1 never equals a real level, so the next Place writes the rear glare.
    /// </summary>
    private float _rearLevel = -1f;

    // Rear lamps: a red glare billboard and a red ground spot per lamp.
    public void AddRearLamps(System.Numerics.Vector3[]? at, float[]? overhang = null)
    {
        // A null array adds nothing and leaves any earlier rear glare and spots in place.
        if (at == null) return;
        _glareShader ??= GD.Load<Shader>("res://Shaders/headlight_glare.gdshader");
        _glareQuad ??= new QuadMesh { Size = new Vector2(2, 2) };
        // The rear glare material is static, so every car's rear glare shares these settings.
        if (_rearMat == null)
        {
            _rearMat = new ShaderMaterial { Shader = _glareShader };
            _rearMat.SetShaderParameter("tint", new Color(1f, 0.1f, 0.06f));
            _rearMat.SetShaderParameter("strength", 0.6f);
            _rearMat.SetShaderParameter("sharpness", 2.5f);
            _rearMat.SetShaderParameter("wide", 0f);
            _rearMat.SetShaderParameter("size_near", 0.12f);
            _rearMat.SetShaderParameter("size_far", 0.26f);
            _rearMat.SetShaderParameter("streak_amount", 0.25f);
            _rearMat.SetShaderParameter("halo_amount", 0.1f);
            _rearMat.SetShaderParameter("day_floor", 0.4f);
        }
        // One glare quad per lamp position, in the order given.
        _rearGlare = at.Select(p =>
        {
            // Rotated to face rearward, just behind the lamp.
            var gq = new MeshInstance3D { Mesh = _glareQuad, MaterialOverride = _rearMat,
                Position = Coords.ToGodot(p) + new Vector3(0, 0, 0.05f),
                Basis = new Basis(Vector3.Up, Mathf.Pi), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                ExtraCullMargin = 8, Visible = false, Name = "RearGlare" };
            AddChild(gq);
            // Sitting 0.05 behind the lamp and turned half a turn about up, the quad faces
            // rearward.
            return gq;
        }).ToArray();
        // A shadowless red spot behind each lamp, pitched down onto the road.
        foreach (var old in _rearLights) old.QueueFree();
        _rearLights = at.Select((p, i) =>
        {
            // A missing or short overhang array gives 0 for that lamp.
            float over = overhang != null && i < overhang.Length ? overhang[i] : 0;
            var l = new SpotLight3D
            {
                Position = Coords.ToGodot(p) + new Vector3(0, 0, RearSetBack + over),
                RotationDegrees = new Vector3(RearPitch, 180f, 0f),
                SpotRange = RearRange, SpotAngle = RearAngle,
                SpotAttenuation = RearAttenuation, SpotAngleAttenuation = 0.8f,
                LightEnergy = 0, LightColor = RearColour, ShadowEnabled = false,
                Visible = false, Name = "RearLight",
            };
            AddChild(l);
            return l;
        }).ToArray();
        // Forces Place to send the ground energy to the new spots.
        _rearGroundApplied = -1f;
    }

    private SirenBar? _siren;
    /// <summary>
    /// Replaces any earlier siren bar; Place calls Update on it each frame.
    /// </summary>
    public void AddSirenBar(SirenBar bar) { _siren?.QueueFree(); _siren = bar; AddChild(bar); }

    // The ground light pool in front of the car, shown when the lamps are on
    // outside modern mode.
    private MeshInstance3D? _lightPool;
    private Vector3 _lightPoolAt;
    /// <summary>
    /// The position is taken in Godot coordinates as given, unlike the lamp builders, which convert
    /// sim positions.
    /// </summary>
    public void AddLightPool(Mesh mesh, Material material, Vector3 at)
    {
        _lightPool?.QueueFree();
        _lightPoolAt = at;
        _lightPool = new MeshInstance3D
        {
            Mesh = mesh, MaterialOverride = material, Position = at,
            Name = LightPoolName, Visible = false,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ExtraCullMargin = 4,
        };
        // The fixed name lets IsLightPool, and so DropCasters, leave it out.
        AddChild(_lightPool);
    }
    private const string LightPoolName = "LightPool";
    /// <summary>
    /// Matching is by name only, so any mesh named "LightPool" counts.
    /// </summary>
    public static bool IsLightPool(MeshInstance3D mi)
        => mi.Name == LightPoolName;
    // The light pool's position and forward aim; null when it is off.
    public (Godot.Vector3 Pos, Godot.Vector3 Aim)? NightLight { get; private set; }

    /// <summary>
    /// Non-player spots beyond 200 m from the camera are not shown.
    /// </summary>
    private const float HeadFar = 200f;
    private const float HeadAngle = 42f;
    /// <summary>
    /// Full-ramp spot energy; Place scales it by the head ramp.
    /// </summary>
    private const float HeadEnergy = 14f;
    private const float HeadPitch = -2.5f;
    public const float HeadRange = 110f;
    public const float HeadAttenuation = 0.6f;
    private static readonly Color HeadColour = new(1f, 0.95f, 0.8f);
    // Every car with headlights that is inside the tree.
    public override void _ExitTree() => HeadCars.Remove(this);
    /// <summary>
    /// Lists every held headlamp of cars whose headlights are on and in the tree, whether or not
    /// their spot passes the distance and rank limits.
    /// </summary>
    public static IEnumerable<(Godot.Vector3 Pos, Godot.Vector3 Aim)> LitHeadlamps()
    {
        foreach (var c in HeadCars)
        {
            // Cars removed by _ExitTree are already gone from the list; this check catches any
            // that are not.
            if (!c._lampsOn || !c.IsInsideTree()) continue;
            for (int i = 0; i < c._lamps.Length; i++)
            {
                if (c.HeadHeld(i))
                {
                    var t = c._lamps[i].GlobalTransform;
                    // The direction is the lamp's -Z axis, the way a SpotLight3D points.
                    yield return (t.Origin, -t.Basis.Z.Normalized());
                }
            }
        }
    }
    // Cosine of the headlight cone's edge.
    public static readonly float HeadEdgeCos = Mathf.Cos(Mathf.DegToRad(HeadAngle));
    // At most this many non-player cars light their spots, nearest first.
    public static readonly int MaxHeadLit = int.TryParse(
        Environment.GetEnvironmentVariable("I76_HEADLIGHTS"), out var hc) ? hc : 6;
    /// <summary>
    /// Shared by all cars, filled by AddHeadlights and emptied per car by _ExitTree; _EnterTree
    /// does not add a car back.
    /// </summary>
    private static readonly List<CarNode> HeadCars = new();
    private bool _isPlayer;
    private bool _lampsOn;
    /// <summary>
    /// MaxValue while no lamp is lit or no camera exists, so such cars never rank ahead of lit
    /// ones.
    /// </summary>
    private float _headDist2 = float.MaxValue;
    private SpotLight3D[] _lamps = Array.Empty<SpotLight3D>();
    /// <summary>
    /// Tick time in ms when throttle last went below -0.2; 0 means never.
    /// </summary>
    private ulong _brakeSeenMs;
    private float _headRamp, _brakeRamp, _tailRamp, _rearRamp, _brakeLamp, _tailLamp;
    /// <summary>
    /// The first Place snaps every ramp to its target instead of easing.
    /// </summary>
    private bool _rampFresh = true;
    /// <summary>
    /// Last values written to lights and shaders; -1 sentinels force the first write, and a halo
    /// change resets them.
    /// </summary>
    private float _headApplied = -1f;
    private float _rearGroundApplied = -1f;
    private float _brakeGlowApplied = -1f;
    private float _tailGlowApplied = -1f;
    private float _haloApplied = -1f;

    // Other non-player cars nearer the camera than this one.
    private int HeadRank()
    {
        // Counts non-player cars strictly nearer the camera; ties are not counted, so equally near
        // cars can all pass the limit.
        int rank = 0;
        foreach (var c in HeadCars)
            if (c != this && !c._isPlayer && c._headDist2 < _headDist2) rank++;
        return rank;
    }

    // Headlight spots and glare billboards; by default two lamps at the
    // front of the box.
    public void AddHeadlights(bool player, System.Numerics.Vector3[]? at = null)
    {
        var v = Sim;
        // Default lamps sit 0.1 inside the box's front face, at the midpoint of two box heights.
        float front = v.BoxZ[3] - 0.1f;
        float height = (v.BoxY[1] + v.BoxY[2]) * 0.5f;
        // Example: a box from x -1 to 1 gives side 0.6, placing the lamps at x ±0.6.
        float side = (v.BoxX[3] - v.BoxX[0]) * 0.3f;
        at ??= new[]
        {
            new System.Numerics.Vector3(-side, height, front),
            new System.Numerics.Vector3(side, height, front),
        };
        _isPlayer = player;
        // The check keeps a car listed once when called again.
        if (!HeadCars.Contains(this)) HeadCars.Add(this);
        // One spot per position; only the player's spots cast shadows.
        _lamps = at.Select(p =>
        {
            var l = new SpotLight3D
            {
                Position = Coords.ToGodot(p), RotationDegrees = new Vector3(HeadPitch, 0f, 0f),
                SpotRange = HeadRange, SpotAngle = HeadAngle,
                SpotAttenuation = HeadAttenuation, SpotAngleAttenuation = 0.7f,
                LightEnergy = HeadEnergy, LightColor = HeadColour, ShadowEnabled = player,
                ShadowBias = 0.08f, ShadowNormalBias = 2.5f, Visible = false,
            };
            AddChild(l);
            return l;
        }).ToArray();
        _glareShader ??= GD.Load<Shader>("res://Shaders/headlight_glare.gdshader");
        _glareQuad ??= new QuadMesh { Size = new Vector2(2, 2) };
        // Each car gets its own glare material.
        var mat = new ShaderMaterial { Shader = _glareShader };
        _glare = at.Select(p =>
        {
            // The glare sits 0.05 in front of the lamp, along Godot's -Z.
            var gq = new MeshInstance3D { Mesh = _glareQuad, MaterialOverride = mat,
                Position = Coords.ToGodot(p) + new Vector3(0, 0, -0.05f),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                ExtraCullMargin = 12, Visible = false, Name = "Glare" };
            AddChild(gq);
            return gq;
        }).ToArray();
    }

    public void Init(Vehicle vehicle, Mesh? mesh)
    {
        // Init must run before any method that reads Sim.
        Sim = vehicle;
        // Without a mesh there is no body node, so SetBody, lean and steer updates do nothing for
        // this car.
        if (mesh != null)
        {
            _body = new MeshInstance3D { Mesh = mesh, Name = "Body" };
            AddChild(_body);
        }
        // Two snapshots make the previous and current poses both equal the Sim's, so the first
        // Place has no jump from a default pose.
        Snapshot();
        Snapshot();
    }

    /// <summary>
    /// Per slot 0..5, the blown state last shown.
    /// </summary>
    private readonly bool[] _blownShown = new bool[6];
    public void SetWheelMesh(int slot, Mesh? mesh, bool blown)
    {
        // Slots outside 0..5 and null meshes are ignored without recording anything.
        if (mesh == null || slot < 0 || slot > 5) return;
        _blownShown[slot] = blown;
        var wheel = Sim.WheelAt(slot);
        // Every node bound to the slot's Sim wheel takes the mesh.
        foreach (var w in _wheels)
            if (w.W == wheel && w.Node is MeshInstance3D mi) mi.Mesh = mesh;
    }
    // Swap in blown or intact tyre meshes where the Sim's state changed.
    public void SyncTyres(Func<int, bool, Mesh?> build)
    {
        // The same six slots as _blownShown.
        for (int slot = 0; slot < 6; slot++)
        {
            var w = Sim.WheelAt(slot);
            // A null mesh from build is not recorded, so the same slot is tried again on the next
            // call.
            if (w != null && w.Blown != _blownShown[slot]) SetWheelMesh(slot, build(slot, w.Blown), w.Blown);
        }
    }
    public void AddWheel(int slot, Mesh mesh, System.Numerics.Vector3 centre)
    {
        // Slots with no Sim wheel add nothing.
        var w = Sim.WheelAt(slot);
        if (w == null) return;
        var mi = new MeshInstance3D { Mesh = mesh, Name = $"Wheel{slot}" };
        AddChild(mi);
        // Slots 0 and 1 steer; the rest only spin and travel.
        _wheels.Add((mi, w, slot < 2, centre));
    }

    // Render-side interpolation: each Snapshot stores the completed sim step;
    // Place lerps previous → current by the frame's alpha.
    private Matrix3 _prevRot, _rot;
    private Double3 _prevPos, _pos;
    // Distance rolled along the forward axis, for wheel spin.
    private double _roll, _prevRoll;
    /// <summary>
    /// Previous and current turret yaw and pitch, indexed like _turrets.
    /// </summary>
    private (float Yaw, float Pitch)[] _aimPrev = Array.Empty<(float, float)>();
    private (float Yaw, float Pitch)[] _aimCur = Array.Empty<(float, float)>();
    /// <summary>
    /// Previous and current steer and suspension travel, indexed like _wheels.
    /// </summary>
    private (float Steer, float Travel)[] _wheelPrev = Array.Empty<(float, float)>();
    private (float Steer, float Travel)[] _wheelCur = Array.Empty<(float, float)>();
    private bool _animSeeded;

    /// <summary>
    /// Call once per completed sim step; Place blends between the last two calls.
    /// </summary>
    public void Snapshot()
    {
        _prevRot = _rot;
        _prevPos = _pos;
        _rot = Sim.Rot;
        _pos = Sim.Pos;
        _prevRoll = _roll;
        // The step is the displacement along the new forward row. Example: moving (0, 0, 0.5) with
        // forward (0, 0, 1) adds 0.5 to the roll; a move of 25 adds nothing.
        float step = System.Numerics.Vector3.Dot(new System.Numerics.Vector3(
            (float)(_pos.X - _prevPos.X), (float)(_pos.Y - _prevPos.Y), (float)(_pos.Z - _prevPos.Z)), _rot.Forward);
        // A jump (teleport) doesn't spin the wheels.
        if (MathF.Abs(step) < 20f) _roll += step;
        CaptureAnim();
    }
    private void CaptureAnim()
    {
        // A change in turret or wheel count reallocates both history arrays, so after the first
        // capture the new previous values read as zero for one step.
        if (_aimCur.Length != _turrets.Count)
        {
            _aimPrev = new (float, float)[_turrets.Count];
            _aimCur = new (float, float)[_turrets.Count];
        }
        if (_wheelCur.Length != _wheels.Count)
        {
            _wheelPrev = new (float, float)[_wheels.Count];
            _wheelCur = new (float, float)[_wheels.Count];
        }
        bool seed = !_animSeeded;
        _animSeeded = true;
        for (int i = 0; i < _turrets.Count; i++)
        {
            _aimPrev[i] = _aimCur[i];
            // A turret whose index is past the load order finds no weapon and keeps its last aim.
            var weapon = Sim.Armory?.LoadOrder.ElementAtOrDefault(_turrets[i].Weapon);
            if (weapon != null) _aimCur[i] = (weapon.AimYaw, weapon.AimPitch);
            // Only the first capture copies current into previous, so the first blend has nothing
            // to move from.
            if (seed) _aimPrev[i] = _aimCur[i];
        }
        for (int i = 0; i < _wheels.Count; i++)
        {
            _wheelPrev[i] = _wheelCur[i];
            _wheelCur[i] = (_wheels[i].W.SteerAngle, TravelOf(_wheels[i].W));
            if (seed) _wheelPrev[i] = _wheelCur[i];
        }
    }
    private static float TravelOf(Wheel w) => w.Travel;
    /// <summary>
    /// IEEERemainder wraps the difference into -π..π, so the blend turns the short way. Example: a
    /// = 6.1, b = 0.2 gives a difference of 0.383, so halfway is about 6.29.
    /// </summary>
    private static float LerpAngle(float a, float b, float t) =>
        a + (float)System.Math.IEEERemainder(b - a, 2 * System.Math.PI) * t;

    // Set both poses directly instead of reading them from the Sim.
    public void SetPoses(Matrix3 prevRot, Double3 prevPos, Matrix3 rot, Double3 pos)
    {
        // Both poses come from the caller, but roll and animation history still advance as in
        // Snapshot.
        _prevRot = prevRot;
        _prevPos = prevPos;
        _rot = rot;
        _pos = pos;
        _prevRoll = _roll;
        float step = System.Numerics.Vector3.Dot(new System.Numerics.Vector3(
            (float)(_pos.X - _prevPos.X), (float)(_pos.Y - _prevPos.Y), (float)(_pos.Z - _prevPos.Z)), _rot.Forward);
        if (MathF.Abs(step) < 20f) _roll += step;
        CaptureAnim();
    }

    /// <summary>
    /// The current sim position, not the blended one.
    /// </summary>
    public System.Numerics.Vector3 GamePosition => _pos.ToVector3();
    public (Matrix3 Prev, Matrix3 Cur) TickRows => (_prevRot, _rot);

    // The interpolated pose at alpha, or the live pose when one is supplied.
    public (Matrix3 Rows, Double3 Origin) PoseAt(float alpha)
    {
        // The live pose wins; otherwise the rows are blended and re-orthonormalised, as a blend of
        // two rotations is not a rotation.
        double Lerp(double a, double b) => a + (b - a) * alpha;
        // Unlike Place, no far heading easing and no ground height apply here.
        if (LivePose?.Invoke() is { } live) return live;
        return (new Matrix3(
                System.Numerics.Vector3.Lerp(_prevRot.Right, _rot.Right, alpha),
                System.Numerics.Vector3.Lerp(_prevRot.Up, _rot.Up, alpha),
                System.Numerics.Vector3.Lerp(_prevRot.Forward, _rot.Forward, alpha)).Orthonormalized(),
            new Double3(Lerp(_prevPos.X, _pos.X), Lerp(_prevPos.Y, _pos.Y), Lerp(_prevPos.Z, _pos.Z)));
    }

    // Ground height (x, z) → y for far cars; used instead of the lerped y.
    public Func<double, double, double>? GroundForDisplay { get; set; }
    // When set and non-null, overrides the interpolated pose.
    public System.Func<System.Nullable<(Matrix3 Rows, Double3 Origin)>>? LivePose { get; set; }

    // Far cars: the heading eases toward the Sim's yaw so it doesn't jitter.
    private float? _farHeading;
    /// <summary>
    /// Easing time constant: at 60 fps the factor 1 - exp(-dt / 0.2) is about 0.08, so each frame
    /// closes 8% of the heading gap.
    /// </summary>
    private const float FarHeadingTau = 0.2f;
    private Matrix3 FarRows(Matrix3 rows)
    {
        float dt = (float)GetProcessDeltaTime();
        // Heading is measured about up from the forward row's X and Z.
        float target = Mathf.Atan2(rows.Forward.X, rows.Forward.Z);
        float heading = _farHeading ?? target;
        float smooth = 1f - MathF.Exp(-dt / FarHeadingTau);
        heading += ((float)System.Math.IEEERemainder(target - heading, 2 * MathF.PI)) * smooth;
        // Wrapped into -π..π so the stored heading stays bounded.
        _farHeading = heading = (float)System.Math.IEEERemainder(heading, 2 * MathF.PI);
        float delta = heading - target;
        float c = MathF.Cos(delta), s = MathF.Sin(delta);
        // Turns each row about up by the eased heading minus the target, keeping pitch and roll.
        System.Numerics.Vector3 Turn(System.Numerics.Vector3 v) => new(v.X * c + v.Z * s, v.Y, -v.X * s + v.Z * c);
        return new Matrix3(Turn(rows.Right), Turn(rows.Up), Turn(rows.Forward));
    }

    // Body lean and steer shown through instance shader parameters.
    private float _steerShown;
    private float _lean, _leanSpeed, _leanTarget, _leanShown;
    /// <summary>
    /// Time since the Sim's velocity last changed; velocity moves only on sim steps, so it spans
    /// several frames.
    /// </summary>
    private float _velAge;
    private System.Numerics.Vector3 _leanVel0;
    private bool _phaseSet;
    /// <summary>
    /// When I76_WINDOWS_STEER parses as a float, it replaces Sim.Steer for the steer shader value;
    /// it is read once, at class start.
    /// </summary>
    private static readonly float? ForcedSteer = float.TryParse(
        Environment.GetEnvironmentVariable("I76_WINDOWS_STEER"),
        System.Globalization.CultureInfo.InvariantCulture, out var steer) ? steer : null;

    // Place the car for this frame: pose, turrets, lamps, sounds, rotors and wheels.
    public void Place(float alpha, System.Numerics.Vector3 origin)
    {
        double Lerp(double a, double b) => a + (b - a) * alpha;
        int flags = (int)Sim.Flags;
        // Far handling needs flag bit 131072 and a ground function.
        bool far = (flags & 131072) != 0 && GroundForDisplay != null;
        var live = LivePose?.Invoke();
        // Blended rows need re-orthonormalising, as in PoseAt.
        Matrix3 rows = live.HasValue
            ? live.Value.Rows
            : new Matrix3(
                System.Numerics.Vector3.Lerp(_prevRot.Right, _rot.Right, alpha),
                System.Numerics.Vector3.Lerp(_prevRot.Up, _rot.Up, alpha),
                System.Numerics.Vector3.Lerp(_prevRot.Forward, _rot.Forward, alpha)).Orthonormalized();
        // Outside far mode the easing state is cleared, so the next far stretch starts from the
        // real heading.
        if (far && !live.HasValue) rows = FarRows(rows);
        else _farHeading = null;

        // Turret pose = aimed rows relative to the weapon's base rows.
        for (int i = 0; i < _turrets.Count && i < _aimCur.Length; i++)
        {
            var (node, index) = _turrets[i];
            var weapon = Sim.Armory?.LoadOrder.ElementAtOrDefault(index);
            if (weapon == null) continue;
            var aim = weapon.TurretRot(LerpAngle(_aimPrev[i].Yaw, _aimCur[i].Yaw, alpha),
                (float)Lerp(_aimPrev[i].Pitch, _aimCur[i].Pitch));
            // The aimed rotation times the inverse of the weapon's base rotation, so a weapon at
            // its base aim leaves the pivot unrotated.
            node.Basis = (Coords.ToGodot(aim.ToEngine()) * Coords.ToGodot(weapon.BaseRot.ToEngine()).Inverse()).Orthonormalized();
        }

        var health = Sim.Health;
        // Zones 0 and 3 need at least half their ratio for front and rear lamps to work; a car
        // without Health keeps them working.
        bool frontOk = health == null || health.ZoneRatio(0) >= 0.5f;
        bool rearOk = health == null || health.ZoneRatio(3) >= 0.5f;
        ulong now = Time.GetTicksMsec();
        if (Sim.Throttle < -0.2f) _brakeSeenMs = now;
        // The time since the last hard brake is null when never seen; LampSupport.BrakeLit decides
        // from throttle, that age and the mode.
        bool braking = rearOk && LampSupport.BrakeLit(Sim.Throttle,
            _brakeSeenMs == 0 ? (ulong?)null : now - _brakeSeenMs, Modern);
        if (_body != null)
            _body.Position = Wrecked && Modern ? new Vector3(0f, _wreckGap * Mathf.Max(0f, -rows.Up.Y), 0f) : Vector3.Zero;
        bool shown = (_body?.Visible ?? true) && !Wrecked;
        // Flag bit 64 switches the lamps; headlights need the front zone and tails the rear.
        bool lightsOn = (flags & 64) != 0 && frontOk;
        bool headOn = lightsOn && !Wrecked;
        bool tailOn = (flags & 64) != 0 && rearOk;
        bool ramped = Modern && LampRamp.Enabled;
        float halo = LampHalo.Factor;
        // A new halo factor invalidates every cached level so all are rewritten.
        if (halo != _haloApplied)
        {
            _haloApplied = halo;
            _headApplied = -1f;
            _rearLevel = -1f;
            _brakeGlowApplied = -1f;
            _tailGlowApplied = -1f;
        }

        float headTarget = headOn ? 1f : 0f;
        float brakeTarget = Modern && shown && braking ? 1f : 0f;
        float tailTarget = Modern && shown && lightsOn ? 1f : 0f;
        // Rear glare targets 1 while braking, 0.3 with only tails, and 0 when hidden or outside
        // modern mode.
        float rearTarget = !Modern || !shown ? 0f : braking ? 1f : tailOn ? 0.3f : 0f;
        float brakeLampTarget = Modern && !Wrecked && braking ? 1f : 0f;
        float tailLampTarget = Modern && headOn ? 1f : 0f;
        // Easing runs only in modern mode with LampRamp enabled, and never on the first frame.
        if (ramped && !_rampFresh)
        {
            float dt = (float)GetProcessDeltaTime();
            _headRamp = LampRamp.Head(_headRamp, headTarget, dt);
            _brakeRamp = LampRamp.Rear(_brakeRamp, brakeTarget, dt);
            _tailRamp = LampRamp.Rear(_tailRamp, tailTarget, dt);
            _rearRamp = LampRamp.Rear(_rearRamp, rearTarget, dt);
            _brakeLamp = LampRamp.Rear(_brakeLamp, brakeLampTarget, dt);
            _tailLamp = LampRamp.Rear(_tailLamp, tailLampTarget, dt);
        }
        else
        {
            _headRamp = headTarget;
            _brakeRamp = brakeTarget;
            _tailRamp = tailTarget;
            _rearRamp = rearTarget;
            _brakeLamp = brakeLampTarget;
            _tailLamp = tailLampTarget;
            _rampFresh = false;
        }

        // With ramps, faces switch when a ramp crosses 0.5; otherwise they follow the raw brake
        // and light state.
        var (brakeFaces, tailFaces) = ramped
            ? LampSupport.RearFaces(_brakeRamp >= 0.5f, _tailRamp >= 0.5f, true, _brake != null)
            : LampSupport.RearFaces(braking, (flags & 64) != 0, frontOk, _brake != null);
        bool brakeShown = shown && brakeFaces;
        bool tailShown = shown && tailFaces;
        // In modern mode the held mesh, when present, replaces the full one; outside it the full
        // mesh is always used.
        if (_brake != null) _brake.Visible = brakeShown && (!Modern || _brakeHeld == null);
        if (_brakeHeld != null) _brakeHeld.Visible = brakeShown && Modern;
        if (_tail != null) _tail.Visible = tailShown && (!Modern || _held == null);
        if (_tailHeld != null) _tailHeld.Visible = tailShown && Modern;
        if (_brakeGlow != null)
        {
            // Example: full brake at a halo of 1 gives 1.3.
            float level = Modern && shown ? BrakeLevel * _brakeRamp * halo : 0f;
            _brakeGlow.Visible = level > 0f;
            if (_brakeGlow.Visible && level != _brakeGlowApplied)
                _brakeGlow.SetInstanceShaderParameter("level", _brakeGlowApplied = level);
        }
        if (_tailGlow != null)
        {
            // The tail glow fades as the brake glow rises: tail 1 and brake 0.5 give 0.6 × 1 × 0.5
            // = 0.3.
            float level = Modern && shown && rearOk ? TailLevel * _tailRamp * (1f - _brakeRamp) * halo : 0f;
            _tailGlow.Visible = level > 0f;
            if (_tailGlow.Visible && level != _tailGlowApplied)
                _tailGlow.SetInstanceShaderParameter("level", _tailGlowApplied = level);
        }
        // The plain head mesh shows only outside modern mode, where the spots and glare take over.
        if (_head != null) _head.Visible = shown && lightsOn && !Modern;
        _lampsOn = headOn;

        bool headLit = _headRamp > 0f;
        var cam = GetViewport()?.GetCamera3D();
        // Distance counts only while some lamp is lit; an unlit car drops to the back of the
        // ranking.
        _headDist2 = (!headLit && !(_tailLamp > 0f) && !(_brakeLamp > 0f)) || cam == null
            ? float.MaxValue
            : cam.GlobalPosition.DistanceSquaredTo(GlobalPosition);
        // The player always shows spots; others need to be within 200 m and to have fewer than
        // MaxHeadLit non-player cars nearer. With the default 6, the seventh nearest stays dark.
        bool headShown = headLit && (_isPlayer || _headDist2 < HeadFar * HeadFar && HeadRank() < MaxHeadLit);
        for (int i = 0; i < _lamps.Length; i++) _lamps[i].Visible = headShown && HeadHeld(i);
        // Energy, colour and glare are rewritten only when the head ramp changed.
        if (_headRamp != _headApplied)
        {
            _headApplied = _headRamp;
            var (wr, wg, wb) = LampRamp.Warmth(_headRamp);
            var colour = new Color(HeadColour.R * wr, HeadColour.G * wg, HeadColour.B * wb, 1f);
            foreach (var l in _lamps)
            {
                l.LightEnergy = HeadEnergy * _headRamp;
                l.LightColor = colour;
            }
            if (Modern)
                foreach (var g in _glare)
                {
                    g.SetInstanceShaderParameter("level", _headRamp * halo);
                    g.SetInstanceShaderParameter("warmth", new Vector3(wr, wg, wb));
                }
        }
        // A broken rear zone gives no ground light; otherwise the energy follows the tail and
        // brake ramps and the daylight.
        float ground = rearOk ? RearLampLight.Energy(_tailLamp, _brakeLamp, Daylight.Current) : 0f;
        if (ground != _rearGroundApplied)
        {
            _rearGroundApplied = ground;
            foreach (var l in _rearLights) l.LightEnergy = ground;
        }
        // Rear spots follow the same distance and rank rule as headlights.
        bool rearShown = ground > 0f && (_isPlayer || _headDist2 < HeadFar * HeadFar && HeadRank() < MaxHeadLit);
        for (int i = 0; i < _rearLights.Length; i++) _rearLights[i].Visible = rearShown && RearHeld(i);
        if (_lightPool != null) _lightPool.Visible = !Wrecked && lightsOn && !Modern;
        for (int i = 0; i < _glare.Length; i++) _glare[i].Visible = shown && headLit && Modern && HeadHeld(i);
        float rearLevel = _rearRamp * halo;
        // Rear glare visibility and level are rewritten only when the level changes.
        if (rearLevel != _rearLevel)
        {
            _rearLevel = rearLevel;
            for (int i = 0; i < _rearGlare.Length; i++)
            {
                _rearGlare[i].Visible = rearLevel > 0f && RearHeld(i);
                _rearGlare[i].SetInstanceShaderParameter("level", rearLevel);
            }
        }
        _siren?.Update(shown, !Wrecked, Modern);
        if (_engine != null)
            _engine.PitchScale = _engineRevable ? EngineSoundPitch.Scale(Sim.Engine.Rpm, _engineRate) : 1f;

        double x = Lerp(_prevPos.X, _pos.X);
        double z = Lerp(_prevPos.Z, _pos.Z);
        // Far cars take their height from the ground function at the blended x and z, not from the
        // blended y.
        double y = far ? GroundForDisplay!(x, z) : Lerp(_prevPos.Y, _pos.Y);
        // A live pose replaces all three coordinates.
        if (live.HasValue)
        {
            var o = live.Value.Origin;
            x = o.X;
            y = o.Y;
            z = o.Z;
        }
        // The position is made relative to origin before conversion.
        Transform = new Transform3D(Coords.ToGodot(rows.ToEngine()), Coords.ToGodot(x - origin.X, y - origin.Y, z - origin.Z));
        // Uses the transform just set, so the pool position follows this frame's pose.
        NightLight = _lightPool != null && lightsOn && !Wrecked
            ? (Transform * _lightPoolAt, -Transform.Basis.Z.Normalized())
            : null;

        float delta = (float)GetProcessDeltaTime();
        _stripClock += delta;
        UpdateRotors(delta);
        UpdateHeliGone();
        // Bit 4 set freezes the strip speed at its last value.
        if ((flags & 4) == 0)
            _stripSpeed = System.Numerics.Vector3.Dot(Sim.Vel, Sim.Rot.Forward) < 0f ? -Sim.Speed : Sim.Speed;

        if (_body != null)
        {
            float steerNow = ForcedSteer ?? Sim.Steer;
            // Steer is sent only after it moves more than 0.002, which keeps shader writes rare.
            if (MathF.Abs(steerNow - _steerShown) > 0.002f)
            {
                _steerShown = steerNow;
                _body.SetInstanceShaderParameter("steer", steerNow);
            }
            // Lean follows sideways acceleration, springing back when it stops.
            _velAge += delta;
            if (Sim.Vel != _leanVel0)
            {
                // Lateral acceleration: the velocity change along the right row over the time
                // since the last change, at least 1/120 s.
                float lateral = System.Numerics.Vector3.Dot(Sim.Vel - _leanVel0, Sim.Rot.Right) / MathF.Max(_velAge, 1f / 120f);
                // Example: 6 m/s² to the right gives a lean target of -0.5; the target is clamped
                // to ±1.5.
                _leanTarget = System.Math.Clamp(-lateral / 12f, -1.5f, 1.5f);
                _leanVel0 = Sim.Vel;
                _velAge = 0f;
            }
            else if (_velAge > 0.2f) _leanTarget = 0f;
            // A damped spring with stiffness 70 and damping 10, under critical damping (about
            // 16.7), so the lean overshoots slightly before settling.
            _leanSpeed += ((_leanTarget - _lean) * 70f - _leanSpeed * 10f) * delta;
            _lean = System.Math.Clamp(_lean + _leanSpeed * delta, -1.5f, 1.5f);
            // Sent only after moving more than 0.004.
            if (MathF.Abs(_lean - _leanShown) > 0.004f)
            {
                _leanShown = _lean;
                _body.SetInstanceShaderParameter("lean", _lean);
            }
            if (!_phaseSet)
            {
                _phaseSet = true;
                // Set once per car: the instance id modulo 997 times 0.37 gives a phase from 0 to
                // about 368.5, so idle motion differs between cars.
                _body.SetInstanceShaderParameter("idle_phase", (GetInstanceId() % 997) * 0.37f);
            }
        }

        // Wheels: spin by rolled distance over rest radius, steer the fronts,
        // lift by suspension travel.
        for (int i = 0; i < _wheels.Count; i++)
        {
            var (node, wheel, front, centre) = _wheels[i];
            // Wheels added after the last capture use live values instead of blended ones.
            float steerAngle = i < _wheelCur.Length ? LerpAngle(_wheelPrev[i].Steer, _wheelCur[i].Steer, alpha) : wheel.SteerAngle;
            float travel = i < _wheelCur.Length ? (float)Lerp(_wheelPrev[i].Travel, _wheelCur[i].Travel) : TravelOf(wheel);
            var look = MeshBuilder.LookOf((node as MeshInstance3D)?.Mesh);
            if (look?.Original is { } original && node is MeshInstance3D mi)
            {
                // In modern mode the smooth mesh replaces the look's Original mesh when one
                // exists.
                var want = Modern && look.Smooth != null ? look.Smooth : original;
                if (mi.Mesh != want) mi.Mesh = want;
            }
            if (look?.Strips is { Count: > 0 } strips)
            {
                if (!_strips.TryGetValue(node, out var strip))
                    _strips[node] = strip = new WheelStrip(_stripClock);
                // One frame index for the wheel, wrapped by each material's frame count.
                int frame = strip.Tick(_stripClock, _stripSpeed);
                foreach (var (mat, frames) in strips)
                    MaterialLibrary.ShowFrame(mat, frames[frame % frames.Length]);
            }
            // Spin angle is rolled distance over the rest radius, with 0.33 used for radii of 0.05
            // or less. Example: 2.0 rolled on a 0.4 radius gives 5 rad; looks that do not roll
            // stay at 0.
            float roll = look != null && !look.Rolls ? 0f
                : (float)(Lerp(_prevRoll, _roll) / (wheel.Rest > 0.05f ? wheel.Rest : 0.33f));
            var basis = new Basis(Vector3.Right, -roll);
            // Spin is applied first and steering then turns the spinning wheel about up.
            if (front) basis = new Basis(Vector3.Up, -steerAngle) * basis;
            var at = centre;
            // Suspension travel lifts the centre along sim Y before conversion.
            at.Y = centre.Y + travel;
            node.Transform = new Transform3D(basis, Coords.ToGodot(at));
        }
    }

    // A rotor disc: centre in model space, shaft axis (0 = X, 1 = Y, 2 = Z) and radius.
    public readonly record struct RotorSpec(System.Numerics.Vector3 Centre, int Axis, float Radius);

    // Lamp faces still attached to a damaged body, and which sides
    // (left, right) of the rear and head lamps remain.
    public sealed record HeldLamps(Godot.Mesh Tail, bool[] Rear, bool[] Head, Godot.Mesh? Brake = null);

    // All lamp meshes for one car, built off the main thread.
    public sealed record LampMeshes(Godot.Mesh? Tail, Godot.Mesh? Brake, Godot.Mesh? Head, HeldLamps? Held);
}
