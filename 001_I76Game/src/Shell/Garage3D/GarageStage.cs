using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Formats.Imaging;
using I76.Formats.Vfs;
using I76.Game.Boot;
using I76.Sim.Trip;

namespace I76.Game.Shell.Garage3D;

/// <summary>The 3D menu background: a SubViewport under this
/// SubViewportContainer with its own world and camera (OwnWorld3D), so nothing
/// of the main scene lights or draws it. It holds the room, the turntable with
/// the car on it, a sun, a marker ring and, when there are installs, the radio.
/// The framing is data (FocusSpec) and the camera animator is this node's
/// one: a page configures focus, this node animates. The rendering look
/// (modern or 1997) is set through SetLook; each SetCar replaces the car.</summary>
public sealed partial class GarageStage : SubViewportContainer
{
    /// The album music level, 0-8; 8 by default.
    public int MusicLevel { get; init; } = 8;

    public required GarageAssets Assets { get; init; }

    /// The game installs the radio plays from. Null or empty: no radio.
    public IReadOnlyList<GameInstall> MusicInstalls { get; init; }

    /// The boombox: an AudioStreamPlayer3D placed in the room over the album,
    /// so spatial panning tracks. Null without installs — silence, not an error.
    public GarageRadio Radio { get; private set; }

    /// The one rendering look, applied on top of the page: the 1997 look is
    /// unlit by the sun, unfiltered and without MSAA.
    public bool Mode1997 { get; private set; }

    /// Render the viewport every frame, also while it is not visible;
    /// otherwise it renders only while visible.
    public bool DrawUnseen { get; init; }

    public GarageCar Car { get; private set; }

    public const float SpinRate = 11f;
    public const float ViewShift = 0.34f;

    SubViewport _vp;
    Camera3D _cam;
    WorldEnvironment _env;
    DirectionalLight3D _sun;
    GarageRoom _room;
    Node3D _holder;
    MeshInstance3D _marker;
    Godot.Environment _modernEnv, _env1997;

    // The camera state (CAMERAS.md): orbit around the focus target, the target
    // glides to whatever the active camera's focus names. Spherical: yaw about
    // world Y, pitch above horizontal, distance.
    Vector3 _tgt = new Vector3(0, 0.9f, 0);
    float _yaw = Mathf.DegToRad(-135), _pitch = Mathf.DegToRad(14), _dist = 9;
    FocusSpec _focus = new(new Vector3(0, 0.9f, 0), false, -135, 14, 9);
    float _userYaw, _userPitch, _userZoom = 1;  // the user's orbit/zoom offset
    float _idle = 10, _spin, _spinSpeed;
    float _markerPhase;
    Vector3? _markerAt;

    /// <summary>
    /// Six comma-separated invariant-culture floats, from x,y,z then at x,y,z; anything else, or
    /// any unparsable value, leaves this null and the orbit camera in charge. It is read once, when
    /// the type is first used.
    /// </summary>
    static readonly (Vector3 From, Vector3 At)? DebugCam = System.Environment.GetEnvironmentVariable("I76_GARAGE_CAM")?.Split(',') is [_, _, _, _, _, _] c && c.Select(v => float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : float.NaN).ToArray() is [var a, var b, var d, var e, var f, var g] && !float.IsNaN(a) && !float.IsNaN(b) && !float.IsNaN(d) && !float.IsNaN(e) && !float.IsNaN(f) && !float.IsNaN(g) ? (new Vector3(a, b, d), new Vector3(e, f, g)) : null;
    bool _frozen;
    int _dbg;

    public override void _Ready()
    {
        Stretch = true;
        MouseFilter = MouseFilterEnum.Ignore;  // mouse goes through to the page; orbit comes in by calls
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        _vp = new SubViewport
        {
            OwnWorld3D = true, AudioListenerEnable3D = true,
            HandleInputLocally = false, GuiDisableInput = true,
            RenderTargetUpdateMode = DrawUnseen ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.WhenVisible,
            Name = "Viewport",
        };
        AddChild(_vp);

        _room = new GarageRoom();
        _vp.AddChild(_room.Root);

        _holder = new Node3D { Name = "Holder", Position = new Vector3(0, 0.162f, 0) };
        _room.Turntable.AddChild(_holder);

        _sun = new DirectionalLight3D
        {
            Name = "Sun", LightEnergy = 0.55f, ShadowEnabled = true,
            DirectionalShadowMaxDistance = 24, LightColor = new Color(1.0f, 0.96f, 0.9f),
            RotationDegrees = new Vector3(-62, 28, 0),
        };
        _vp.AddChild(_sun);

        _modernEnv = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Color(0.04f, 0.045f, 0.05f),
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.62f, 0.64f, 0.7f), AmbientLightEnergy = 0.5f,
            ReflectedLightSource = Godot.Environment.ReflectionSource.Sky,
            Sky = new Sky { SkyMaterial = new ProceduralSkyMaterial
            {
                SkyTopColor = new Color(0.5f, 0.52f, 0.56f), SkyHorizonColor = new Color(0.78f, 0.76f, 0.7f),
                GroundHorizonColor = new Color(0.55f, 0.53f, 0.5f), GroundBottomColor = new Color(0.22f, 0.22f, 0.23f),
                SkyEnergyMultiplier = 1.2f,
            } },
            TonemapMode = Godot.Environment.ToneMapper.Filmic,
            SsaoEnabled = !RenderBackend.Compatibility, GlowEnabled = true, GlowIntensity = 0.5f, GlowBloom = 0.05f,
        };

        _env1997 = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Color(0.02f, 0.02f, 0.03f),
            AmbientLightSource = Godot.Environment.AmbientSource.Disabled,
            ReflectedLightSource = Godot.Environment.ReflectionSource.Disabled,
            TonemapMode = Godot.Environment.ToneMapper.Linear,
        };

        _env = new WorldEnvironment { Environment = _modernEnv };
        _vp.AddChild(_env);

        _cam = new Camera3D
        {
            Name = "Camera", Near = 0.1f, Far = 60, Fov = 42, Current = true,
        };
        _vp.AddChild(_cam);

        _marker = new MeshInstance3D
        {
            Name = "Marker", Visible = false, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Mesh = new TorusMesh { InnerRadius = 0.5f, OuterRadius = 0.62f, Rings = 32, RingSegments = 8 },
            MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                AlbedoColor = new Color(1.0f, 0.78f, 0.12f, 0.9f),
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                NoDepthTest = true, RenderPriority = 5,
            },
        };
        _vp.AddChild(_marker);

        if (MusicInstalls is { Count: > 0 })
        {
            Radio = new GarageRadio
            {
                Name = "Radio", Installs = MusicInstalls,
                Level = MusicLevel, Position = GarageRoom.Boombox + new Vector3(0, 0.15f, 0),
            };
            _vp.AddChild(Radio);
        }

        SetLook(Mode1997);
        Place(true);
    }

    /// The rendering look: the appearance of whatever is built — environment
    /// and light, the room, the lamps, the car's mesh variant; the garage's
    /// music is the same album either way.
    public void SetLook(bool mode1997)
    {
        Mode1997 = mode1997;
        // This runs before the viewport check so the asset look and globals follow even when
        // called before _Ready; _Ready then calls it again to apply the scene side.
        Assets.SetLook(mode1997); Assets.SetGlobals(mode1997);  // the in-session model/player globals follow the look
        // Before _Ready nothing under the viewport exists yet; only Mode1997 and the assets are
        // set.
        if (_vp is null) return;
        _room.SetLook(mode1997);
        _env.Environment = mode1997 ? _env1997 : _modernEnv;
        _sun.ShadowEnabled = !mode1997;
        _sun.LightEnergy = mode1997 ? 0 : 0.55f;
        foreach (var sl in _room.Lamps) sl.Visible = !mode1997;
        // 1997: no MSAA, nearest filtering, a 60° lens and a render scale of 1;
        // modern: 4x MSAA, linear filtering and a 42° lens.
        _vp.Msaa3D = mode1997 ? Viewport.Msaa.Disabled : Viewport.Msaa.Msaa4X;
        _cam.Fov = mode1997 ? 60 : 42;
        TextureFilter = mode1997 ? CanvasItem.TextureFilterEnum.Nearest : CanvasItem.TextureFilterEnum.Linear;
        // Only the 1997 look forces a scale of 1; the modern look keeps whatever scale was set.
        if (mode1997) _vp.Scaling3DScale = 1;
        var c = Car;
        if (c != null) c.Node.Modern = !mode1997;
    }

    /// Build the garage's view of a car and put it on the table, measured —
    /// see GarageCar.
    public void SetCar(TripCar car, CarPaint paint = null)
    {
        var next = GarageCar.Build(Assets, car, Mode1997, paint);
        var prev = Car; Car = next;
        // The new car is added and the fit applied before the old one is removed, so the holder
        // never holds no car in between.
        _holder.AddChild(next);
        _holder.Scale = Vector3.One * next.Fit;
        // QueueFree defers the free to the end of the frame; removing the child first takes it out
        // of the tree at once.
        if (prev != null) { _holder.RemoveChild(prev); prev.QueueFree(); }
        // Building a car may change the asset look, so it is set again to the stage's look.
        Assets.SetLook(Mode1997);
    }

    /// World position of a point in the car's body frame, through the
    /// table and the fit.
    public Vector3 ToWorld(Vector3 local) => _holder.ToGlobal(local);

    /// The active camera changed (CAMERAS.md): a new framing to glide
    /// to. The glide continues from the current position.
    public void Focus(FocusSpec spec)
    {
        // An equal spec is ignored so that repeated calls keep the user's orbit and zoom.
        if (spec == _focus) return;
        _focus = spec;
        _userYaw = _userPitch = 0; _userZoom = 1;  // a new camera resets the user's adjustment
    }

    /// The user's orbit: free yaw, pitch held between -40 and 50 degrees.
    /// Resets the idle timer, which holds off the turntable's spin.
    public void Orbit(float dx, float dy)
    {
        // Horizontal drag turns at 0.35° per pixel and vertical drag at 0.25°; only pitch is
        // clamped.
        _userYaw -= Mathf.DegToRad(dx * 0.35f);
        _userPitch = Mathf.Clamp(
            _userPitch + Mathf.DegToRad(dy * 0.25f),
            Mathf.DegToRad(-40), Mathf.DegToRad(50)
        );
        _idle = 0;
    }

    // Zooms the camera in or out by mouse wheel notches, clamped to between
    // 0.45 and 1.7 times the authored distance.
    public void Zoom(int notches)
    {
        // Each notch multiplies the zoom by 0.9, so +3 notches gives 0.729 and a negative count
        // zooms out; the clamp holds it between 0.45 and 1.7.
        _userZoom = Mathf.Clamp(_userZoom * MathF.Pow(0.9f, notches), 0.45f, 1.7f);
        _idle = 0;
    }

    /// The point of interest at a car-local position; null hides it.
    public void Mark(Vector3? local, float size = 0.35f)
    {
        _markerAt = local;
        _marker.Visible = local.HasValue;
        // While a marker is set, _Process replaces this scale with its pulsing one on the next
        // frame.
        _marker.Scale = Vector3.One * size;
    }

    /// Reel-only: a fixed camera from/at that overrides the orbit.
    public (Vector3 From, Vector3 At)? Hold { get; set; }

    public override void _Process(double delta)
    {
        var dt = (float)delta;
        // Viewport resize sync (INPUT_AND_LAYOUT.md): the container follows the
        // live visible size of its viewport each frame.
        if (GetViewport()?.GetVisibleRect().Size is {} live && Size != live)
        {
            Position = Vector2.Zero;
            Size = live;
        }
        if (System.Environment.GetEnvironmentVariable("I76_GARAGE_DEBUG") == "1"
            && ++_dbg % 20 == 1) GD.Print($"garage3d: container {Size} viewport {_vp.Size} cam {_cam.Position} looking at {_tgt} car {Car?.Bounds} spin {_spin}");

        // The turntable spins up once the user has been idle for a while.
        _idle += dt;
        // The table only turns after more than 3 idle seconds, not for a Relative focus and not
        // after Snap or OrthoCamera; the speed eases toward SpinRate (11°/s) or back to 0.
        var rotating = !_focus.Relative && _idle > 3 && !_frozen;
        _spinSpeed = Mathf.Lerp(_spinSpeed, rotating ? SpinRate : 0, 1 - MathF.Exp(-dt * 2.5f));
        _spin += _spinSpeed * dt;
        _room.Turntable.RotationDegrees = new Vector3(0, _spin, 0);
        Place(false, dt);

        if (_markerAt is { } attn)
        {
            _markerPhase += dt * 4.5f;
            _marker.GlobalPosition = ToWorld(attn);
            var beat = 1 + 0.18f * MathF.Sin(_markerPhase);
            _marker.Scale = Vector3.One * 0.3f * beat;
            _marker.LookAt(_cam.GlobalPosition);
            _marker.RotateObjectLocal(Vector3.Right, -Mathf.Pi / 2); // face the camera: the ring lies flat
        }
    }

    /// The reel's cut: stops the turn and snaps the camera to its state;
    /// `wide` widens the lens.
    public void Snap(bool wide = false)
    {
        // Once frozen, nothing here clears it; the turntable stays still for the rest of the
        // node's life.
        _frozen = true; _spin = 0; _spinSpeed = 0;
        _cam.Fov = wide ? 72 : (Mode1997 ? 60 : 42);
        Place(true);
    }

    // Shows or hides the room around the turntable.
    public void ShowRoom(bool on)
    {
        // A copy of the list is iterated; only the turntable is kept visible.
        foreach (var n in _room.Root.GetChildren().OfType<Node3D>().ToList()) if (n != _room.Turntable) n.Visible = on;
    }

    /// The viewport's rendered frame as an image.
    public Image Grab()
    {
        return _vp.GetTexture().GetImage();
    }

    /// A fixed orthogonal camera for backdrop captures: the turn is stopped
    /// and held at 0, and the camera stays where it is put.
    public void OrthoCamera(Vector3 from, Vector3 at, Vector3 up, float height)
    {
        _frozen = true; _spin = 0; _spinSpeed = 0; _room.Turntable.RotationDegrees = Vector3.Zero;
        Hold = (from, at);
        _cam.Projection = Camera3D.ProjectionType.Orthogonal;
        _cam.Size = height; _cam.Near = 0.05f; _cam.Far = 100;
        _cam.Position = from; _cam.LookAt(at, up);
    }

    /// <summary>
    /// Everything on the turntable except the car holder is toggled, so the car stays visible.
    /// </summary>
    public void ShowTurntable(bool on) { foreach (var n in _room.Turntable.GetChildren().OfType<Node3D>().ToList()) if (n != _holder) n.Visible = on; }

    public void Background(Color c)
    {
        // Only the modern environment changes; the 1997 look keeps its own background.
        _modernEnv.BackgroundColor = c;
        _modernEnv.BackgroundMode = Godot.Environment.BGMode.Color;
    }

    /// Moves the orbit camera toward the focus; `snap` lands on the state
    /// directly instead of gliding. A held or debug camera overrides the
    /// orbit; otherwise the view is shifted sideways by ViewShift.
    void Place(bool snap, float dt = 0.016f)
    {
        // An orthogonal camera is placed only by OrthoCamera; from then on the orbit leaves it
        // alone.
        if (_cam.Projection == Camera3D.ProjectionType.Orthogonal) return;
        // The spin is in degrees; only a Relative focus adds it to the yaw, so the camera turns
        // with the car instead of watching it turn.
        var spin = Mathf.DegToRad(_spin);
        var at = ToWorld(_focus.Target);
        var yaw = Mathf.DegToRad(_focus.Yaw) + (_focus.Relative ? spin : 0) + _userYaw;
        var pitch = Mathf.DegToRad(_focus.Pitch) + _userPitch;
        var dist = _focus.Distance * _userZoom;   // orbit zoom applies the same way
        // Frame-rate independent easing: the fraction closed per frame is 1 - e^(-3.2·dt), so at
        // 60 fps about 5.2% of the gap is closed each frame, and a doubled dt closes the same
        // total as two frames.
        var k = snap ? 1f : 1 - MathF.Exp(-dt * 3.2f);
        // The target eases faster (rate 5) than yaw, pitch and distance (rate 3.2); snap sets both
        // fractions to 1 so every value lands directly.
        _tgt = _tgt.Lerp(at, snap ? 1 : 1 - MathF.Exp(-dt * 5));
        // IEEERemainder wraps the yaw difference into -π..π, so the glide always takes the short
        // way round; a plain difference of 350° would swing the long way instead of -10°.
        _yaw += (float)Math.IEEERemainder(yaw - _yaw, Math.Tau) * k;
        _pitch = Mathf.Lerp(_pitch, pitch, k);
        _dist = Mathf.Lerp(_dist, dist, k);
        var dir = new Vector3(MathF.Sin(_yaw) * MathF.Cos(_pitch), MathF.Sin(_pitch), MathF.Cos(_yaw) * MathF.Cos(_pitch));
        var pos = _tgt + dir * _dist;
        // The camera is held inside the room box; at a large zoom the orbit would otherwise pass
        // through the walls, floor or ceiling.
        pos = new Vector3(Mathf.Clamp(pos.X, -7.5f, 7.5f), Mathf.Clamp(pos.Y, 0.25f, 4.7000003f), Mathf.Clamp(pos.Z, -8.5f, 8.5f));
        _cam.Position = pos;
        _cam.LookAt(_tgt);

        // The orbit state above still advances while a held or debug camera is in use, so dropping
        // Hold glides on from the current orbit instead of jumping.
        if ((Hold ?? DebugCam) is (var from, var at0)) { _cam.Position = from; _cam.LookAt(at0); return; }
        if (System.Environment.GetEnvironmentVariable("I76_GARAGE_TOUR") != null) return; // plain camera angles: no offset
        var size = _vp.Size;
        // A viewport of zero height gives no aspect; 1.78 is used instead of dividing by zero.
        var vp = size.Y > 0 ? (float)size.X / size.Y : 1.78f;
        // The sideways look offset scales with distance, the half-angle tangent of the vertical
        // FOV and the aspect, so it stays the same fraction of the screen width. Example: dist 9,
        // FOV 42° (tan 21° ≈ 0.384), aspect 1.78 gives 0.34·9·0.384·1.78 ≈ 2.09 units.
        var fitShift = ViewShift * _dist * MathF.Tan(Mathf.DegToRad(_cam.Fov) / 2) * vp;
        _cam.LookAt(_tgt - _cam.GlobalBasis.X * fitShift);
    }

    public override void _ExitTree()
    {
        // The model and player globals set by SetLook are restored when the stage leaves the tree.
        Assets.RestoreGlobals();
        _vp?.QueueFree();
    }
}
