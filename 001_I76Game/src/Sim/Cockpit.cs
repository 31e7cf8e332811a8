using System.Collections.Generic;
using Godot;
using I76.Formats.Assembly;
using I76.Formats.Imaging;
using I76.Game.Assets;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;

namespace I76.Game.Sim;

/// <summary>
/// The player's in-car view: the composed dashboard panels, the rear-view mirror, the binoculars
/// and the arm keys the dash decides. Built by Main for the player's car once its parts exist.
/// </summary>
public partial class Cockpit : Node
{
    public Vehicle Car { get; init; } = null!;
    /// <summary>The player's car node the view belongs to.</summary>
    public CarNode Node3D { get; init; } = null!;
    public CockpitPanels Panels { get; init; } = null!;
    public TextureResolver Resolver { get; init; } = null!;
    public TextureFactory Textures { get; init; } = null!;
    public MaterialLibrary Materials { get; init; } = null!;
    public Combat? Combat { get; init; }
    public Palette? Palette { get; init; }
    public AudioBank? Audio { get; init; }
    /// <summary>The driver's light variant of the mission (day, dusk, night).</summary>
    public int LightVariant { get; init; }
    /// <summary>Whether the instruments may be drawn now (no menu over the view).</summary>
    public Func<bool>? Instruments { get; init; }
    /// <summary>Built in steps by <see cref="ReadySteps"/> instead of at once.</summary>
    public bool Staged { get; init; }
    public Color MirrorBackground { get; init; } = Colors.Black;

    /// <summary>The graphics setting of the mirror: 0 off, else on.</summary>
    public byte MirrorSetting
    {
        get => _mirrorSetting;
        set { _mirrorSetting = value; ShowMirror(); }
    }
    byte _mirrorSetting = 1;

    /// <summary>The 1997 look: panels drawn in the palette.</summary>
    public bool Faithful { get; set; }
    public bool Dash3D => Node3D?.Dash3D ?? false;
    public bool Binoculars { get; private set; }
    /// <summary>True while the driver looks to a side or back: no panels then.</summary>
    public bool LookingAway { get; set; }
    public float MirrorFar { get => _mirrorCam?.Far ?? 0f; set { if (_mirrorCam != null) _mirrorCam.Far = value; } }
    /// <summary>Extra radar blips (capture-the-flag flags), in game coordinates.</summary>
    public Func<IEnumerable<System.Numerics.Vector3>>? Blips { get; set; }
    public Texture2D? RadarTexture => Panels?.Texture(RadarMap);

    const string RadarMap = "zradar.map";
    const float BinocularFov = 15f;

    SubViewport? _mirror;
    Camera3D? _mirrorCam;
    bool _mirrorOn = true;
    float _eyeFov;
    readonly HashSet<int> _armed = new();

    public override void _Ready()
    {
        if (!Staged) foreach (var _ in ReadySteps()) { }
    }

    /// <summary>Builds the view in steps; each yield is a point a staged build may give a frame back.</summary>
    public IEnumerable<object> ReadySteps()
    {
        if (_mirror != null) yield break;
        _mirror = new SubViewport { Name = "Mirror", Size = new Vector2I(256, 64), TransparentBg = false };
        _mirrorCam = new Camera3D { Name = "MirrorEye", Fov = 40f, Far = 2000f, Current = true };
        _mirror.AddChild(_mirrorCam);
        AddChild(_mirror);
        ShowMirror();
        yield return null!;
        // The layout's panels, each showing its face until something is drawn on it.
        foreach (var b in Panels?.Layout.Blocks ?? [])
            if (!b.IsSource) Panels!.Clear(b.Texture);
        Panels?.Commit();
        yield return null!;
    }

    /// <summary>Makes the car's cockpit camera again, the old one being freed, as the one the binoculars and
    /// mirror follow.</summary>
    public void AddCockpitView()
    {
        _eyeFov = Node3D.AddCockpitCamera().Fov;
        Binoculars = false;
    }

    /// <summary>Draws <paramref name="overlay"/> over the mirror's picture.</summary>
    public void AddMirrorOverlay(Control overlay)
    {
        if (_mirror == null) foreach (var _ in ReadySteps()) { }
        _mirror!.AddChild(overlay);
    }

    public void CycleMirror()
    {
        _mirrorOn = !_mirrorOn;
        ShowMirror();
    }

    /// <summary>The mirror's picture is only drawn while it is switched on and set.</summary>
    void ShowMirror()
    {
        if (_mirror != null)
            _mirror.RenderTargetUpdateMode = _mirrorOn && MirrorSetting != 0 ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
    }

    public void SetBinoculars(bool on)
    {
        if (Node3D?.CockpitCamera is not { } eye) { Binoculars = false; return; }
        if (on && !Binoculars) _eyeFov = eye.Fov;
        Binoculars = on;
        eye.Fov = on ? BinocularFov : (_eyeFov > 0 ? _eyeFov : eye.Fov);
    }

    /// <summary>Whether the dash holds weapon group <paramref name="group"/> armed (1 machine guns,
    /// 2 turret).</summary>
    public bool WantArm(int group) => _armed.Contains(group);

    public void SetArm(int group, bool on)
    {
        if (on) _armed.Add(group); else _armed.Remove(group);
    }

    /// <summary>The reticle sprite and its place on the 640x480 layout; null without one.</summary>
    public (Texture2D tex, float sx, float sy)? Reticle() =>
        Panels?.Texture("zreticle.map") is { } t ? (t, 320 - 16, 240 - 16) : null;

    public override void _Process(double delta)
    {
        if (_mirrorCam != null && Node3D?.CockpitCamera is { } eye && GodotObject.IsInstanceValid(eye))
        {
            var g = eye.GlobalTransform;
            _mirrorCam.GlobalTransform = new Transform3D(g.Basis.Rotated(g.Basis.Y, Mathf.Pi), g.Origin);
        }
        if (Instruments?.Invoke() ?? true) Panels?.Commit();
    }
}
