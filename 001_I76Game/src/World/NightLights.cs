using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Formats.Mission;
using I76.Game.Sim;

namespace I76.Game.World;

/// <summary>Night point lights, handed to the shaders as one texture of
/// positions and directions (<c>i76_night_lights</c>) and a count
/// (<c>i76_night_light_count</c>).</summary>
public partial class NightLights : Node
{
    /// <summary>The most lights uploaded in one frame.</summary>
    public const int Max = 16;

    public required Func<IEnumerable<CarNode>> Cars { get; init; }

    public required Func<float, float, float> Ground { get; init; }

    public float MoonIntensity { get; init; }

    Image _img = null!;
    ImageTexture _tex = null!;

    public override void _Ready()
    {
        // A high priority runs this after the car nodes have moved, so lights match this frame's
        // positions.
        ProcessPriority = 1000;
        _img = Image.CreateEmpty(Max, 2, false, Image.Format.Rgbaf);
        _tex = ImageTexture.CreateFromImage(_img);
        RenderingServer.GlobalShaderParameterSet("i76_night_lights", _tex);
        RenderingServer.GlobalShaderParameterSet("i76_night_light_count", 0);
    }

    public override void _ExitTree()
    {
        // Zeroing the count stops shaders from reading lights once this node leaves.
        RenderingServer.GlobalShaderParameterSet("i76_night_light_count", 0);
    }

    // A light further than this outside any frustum plane is skipped.
    const float Range = 20f;

    readonly List<(Vector3 Line, Vector3 Light)> _active = [];

    public override void _Process(double delta)
    {
        _active.Clear();
        var frustum = GetViewport().GetCamera3D()?.GetFrustum();
        foreach (var car in Cars())
        {
            // Cars past the sixteenth visible light are dropped in enumeration order; later frames
            // may keep a different set.
            if (car.NightLight is (var p, var h) && _active.Count < Max &&
                (frustum is null || !frustum.Any(f => f.DistanceTo(p) > Range)))
            {
                _active.Add((p, h));
            }
        }

        // Rows past _active.Count keep stale data; shaders must read only up to the uploaded
        // count.
        for (int i = 0; i < _active.Count; i++)
        {
            var (p, h) = _active[i];
            _img.SetPixel(i, 0, new Color(p.X, p.Y, p.Z, 18f));
            _img.SetPixel(i, 1, new Color(h.X, h.Y, h.Z, .0025f));
        }
        // Skipping the upload when empty is fine because the count below drops to zero.
        if (_active.Count > 0)
            _tex.Update(_img);
        RenderingServer.GlobalShaderParameterSet("i76_night_light_count", _active.Count);
    }

    /// <summary>
    /// Uses the lights gathered in the last _Process; before the first frame the list is empty.
    /// </summary>
    public Vector3? ShadowLight(Vector3 c) =>
        NightSpot.ShadowLight(ank(c), _active.Select(a => (ank(a.Line), ank(a.Light))),
                              Ground, MoonIntensity) is { } d
            ? new Vector3(d.X, d.Y, d.Z)
            : null;

    internal static System.Numerics.Vector3 ank(Vector3 v) => new(v.X, v.Y, v.Z);
}

/// <summary>Global shader parameters that can be remembered and put back.</summary>
public static class ObjectLight
{
    static readonly Dictionary<string, Variant> Held = [];

    /// <summary>Set one global shader parameter and remember it, so
    /// <see cref="Reapply"/> can put it back.</summary>
    public static void Set(string name, Variant value)
    {
        Held[name] = value;
        RenderingServer.GlobalShaderParameterSet(name, value);
    }

    public static void SetRamp(float[] ab, bool hold = true)
    {
        // ab must hold at least 64 floats: four per ramp entry, sixteen entries, so entry 3 reads
        // ab[12..15].
        for (int i = 0; i < 16; i++)
        {
            var v = new Vector4(ab[4 * i], ab[4 * i + 1], ab[4 * i + 2], ab[4 * i + 3]);
            if (hold) Set($"i76_luma_{i}", v);
            else      RenderingServer.GlobalShaderParameterSet($"i76_luma_{i}", v);
        }
    }

    /// <summary>Uploads every remembered parameter again.</summary>
    public static void Reapply()
    {
        foreach (var (name, v) in Held)
            RenderingServer.GlobalShaderParameterSet(name, v);
    }

    /// <summary>Forgets every remembered parameter.</summary>
    public static void Forget() => Held.Clear();
}
