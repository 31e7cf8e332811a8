using System;
using System.Linq;
using Godot;
using I76.Formats.Assembly;
using I76.Game.Sim;
using I76.Game.Assets;

namespace I76.Game.World;

/// <summary>
/// Self-lit lamps in a structure. Every face that paints a bright colour gets
/// a <see cref="SpotLight3D"/> cone aimed along its own baked normal, positioned
/// at the lamp.
/// </summary>
public static class StructureLamps
{
    /// <summary>The luma threshold (0x3eb33333 = 0.35).</summary>
    public const float MinLuma = 0.35f;
    /// <summary>Light energy per square unit of drop from the lamp to the ground.</summary>
    public const float Irradiance = 0.2f;
    /// <summary>
    /// Spot range per unit of drop from the lamp to the ground.
    /// </summary>
    public const float ReachPerHeight = 4f;
    public const float MinReach = 6f;
    public const float MaxReach = 30f;
    /// <summary>
    /// Distance fade of the lamps; their shadows fade out first.
    /// </summary>
    public const float FadeBegin = 180f;
    public const float FadeLength = 40f;
    public const float ShadowFade = 60f;
    /// <summary>The spot cone angle, in degrees.</summary>
    public const float Cone = 72f;

    /// <summary><paramref name="shadows"/> turns each lamp's shadow on or off.</summary>
    public static Node3D Build(AssembledModel model, MeshBuilder meshes, Func<ModelPart, bool>? include = null, bool shadows = true)
    {
        // A face becomes a lamp only if it has a colour and its Rec. 709 luma is strictly above
        // MinLuma; faces with no colour never qualify.
        var lamps = SelfLitLamps.Of(model, include,
            (part, f) => meshes.FaceColour(model, f) is { } c && Luma(c) > MinLuma);
        // With no lamps the caller gets null, not an empty node, so it must check before adding
        // the result to the scene.
        if (lamps.Count == 0) return null!;

        // The lowest included vertex serves as ground; with no included vertices the ground is 0.
        float datum = model.Parts.Where(p => include?.Invoke(p) ?? true)
            .SelectMany(p => p.Mesh.Vertices.Select(v => p.ToModel.Apply(v).Y))
            .DefaultIfEmpty(0).Min();
        var root = new Node3D { Name = "Lamps" };
        foreach (var lamp in lamps)
        {
            // The face's own colour, lerped towards white.
            var baked = meshes.FaceColour(model, lamp.Face) ?? Colors.White;
            // Drop is floored at 1.5, so a lamp at or below ground still gets energy 0.2*1.5*1.5 =
            // 0.45 and reach Clamp(6, 6, 30) = 6.
            float drop = MathF.Max(1.5f, lamp.At.Y - datum);
            // Example: a drop of 5 gives reach 20 and energy 5; a drop of 10 gives reach 40,
            // clamped to 30, and energy 20.
            var godot = Coords.ToGodot(lamp.Facing).Normalized();
            var spot = new SpotLight3D
            {
                Name = "Lamp",
                Position = Coords.ToGodot(lamp.At) + godot * 0.05f,
                SpotRange = Math.Clamp(drop * ReachPerHeight, MinReach, MaxReach),
                SpotAngle = Cone,
                SpotAngleAttenuation = 0.6f,
                SpotAttenuation = 1f,
                // Energy grows with the square of the drop.
                LightEnergy = Irradiance * drop * drop,
                LightColor = LampColour(baked),
                LightSpecular = 0.4f,
                ShadowEnabled = shadows,
                ShadowBias = 0.05f,
            ShadowNormalBias = 1.5f,
                DistanceFadeEnabled = true,
                DistanceFadeBegin = FadeBegin,
                DistanceFadeLength = FadeLength,
                DistanceFadeShadow = ShadowFade,
            };
            // The emitter looks along its own -Z: aim it down the face normal
            // (Basis.LookingAt takes the -Z target, ours is the emission vector).
            spot.Basis = Basis.LookingAt(godot,
                Mathf.Abs(godot.Y) > 0.99f ? Vector3.Forward : Vector3.Up);
            // Falls back to Forward as the up hint when the normal is near vertical, since
            // LookingAt cannot use an up vector parallel to the view direction.
            root.AddChild(spot);
        }
        return root;
    }

    static float Luma(Color c) => 0.2126f * c.R + 0.7152f * c.G + 0.0722f * c.B;

    /// <summary>
    /// What the lamp actually emits: the face colour driven to its dominant
    /// channel, then every channel lifted halfway towards white.
    /// </summary>
    public static Color LampColour(Color face)
    {
        float top = MathF.Max(face.R, MathF.Max(face.G, face.B));
        // A black face would divide by zero below, so it emits plain white.
        if (top <= 0f) return Colors.White;
        // Dividing by the brightest channel makes that channel 1. Example: (0.4, 0.2, 0) becomes
        // (1, 0.5, 0), then lerps to (1, 0.75, 0.5).
        Color hue = new Color(face.R / top, face.G / top, face.B / top);
        return Colors.White.Lerp(hue, 0.5f);
    }
}
