using System.Collections.Generic;
using Godot;
using I76.Sim.Weapons;
using NVector3 = System.Numerics.Vector3;

namespace I76.Game.Sim;

/// <summary>
/// The clouds of settled chemical rounds (kind 22): a soft, turning puff on each, swelling over
/// its first second and thinning over its round's last two. Pooled like the slicks: nodes are
/// made as needed and hidden when their round is gone.
/// </summary>
public partial class ChemClouds : Node3D
{
    public const uint ChemKind = 22;
    const float Radius = 4f;
    const float FadeOut = 2f;

    /// <summary>The scene's light level, so the cloud is no brighter than what it hangs in.</summary>
    public float SceneLight { get; init; } = 1;
    /// <summary>Looks up a texture's image by stem (for a painted puff).</summary>
    public Func<string, Image?>? Texture { get; init; }

    readonly List<MeshInstance3D> _pool = new();
    StandardMaterial3D? _material;

    StandardMaterial3D Material()
    {
        if (_material != null) return _material;
        // A round puff, densest in the middle.
        const int n = 64;
        var img = Image.CreateEmpty(n, n, false, Image.Format.Rgba8);
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float dx = (x + 0.5f) / n * 2 - 1, dy = (y + 0.5f) / n * 2 - 1;
                float a = Mathf.Clamp(1 - MathF.Sqrt(dx * dx + dy * dy), 0, 1);
                img.SetPixel(x, y, new Color(0.72f, 0.85f, 0.35f, a * a));
            }
        return _material = new StandardMaterial3D
        {
            AlbedoTexture = ImageTexture.CreateFromImage(img),
            AlbedoColor = new Color(SceneLight, SceneLight, SceneLight),
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
    }

    /// <summary>Called once a frame with the live rounds.</summary>
    public void Frame(IReadOnlyList<Round> rounds, bool modern, Func<NVector3, Vector3> toGodot, double delta)
    {
        int used = 0;
        for (int i = 0; i < rounds.Count; i++)
        {
            var r = rounds[i];
            if (r.Kind != ChemKind || !r.Settled) continue;
            if (used == _pool.Count)
            {
                var mi = new MeshInstance3D
                {
                    Mesh = new QuadMesh { Size = new Vector2(2 * Radius, 2 * Radius) },
                    MaterialOverride = Material(),
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                };
                AddChild(mi);
                _pool.Add(mi);
            }
            var m = _pool[used++];
            float grow = Mathf.Clamp(r.Age, 0.3f, 1f);
            float fade = Mathf.Clamp(r.Life / FadeOut, 0f, 1f);
            m.Position = toGodot(r.Pos) + Vector3.Up * Radius * 0.5f * grow;
            m.Scale = Vector3.One * grow;
            m.Transparency = 1 - fade * (modern ? 0.8f : 1f);
            m.Visible = true;
        }
        for (int k = used; k < _pool.Count; k++) _pool[k].Visible = false;
    }
}
