using Godot;
using I76.Game.Sim;

namespace I76.Game.World;

/// <summary>
/// Feeds the lamps nearest the camera to the global retroreflection shader uniforms each frame:
/// up to <see cref="Max"/> positions and aims, plus how many are in use.
/// </summary>
public partial class RetroLamps : Node
{
    public required Func<IEnumerable<(Vector3 At, Vector3 Aim)>> Lamps { get; init; }

    public const int Max = 4;

    private readonly List<(Vector3 At, Vector3 Aim, float Dist)> _near = new();
    private readonly Vector4[] _at = new Vector4[Max];
    private readonly Vector4[] _aim = new Vector4[Max];

    /// <summary>
    /// A high priority makes this run after ordinary nodes, so lamp and camera positions have
    /// already moved this frame.
    /// </summary>
    public override void _Ready() => ProcessPriority = 1000;

    public override void _ExitTree() =>
        RenderingServer.GlobalShaderParameterSet("i76_retro_count", 0);

    public override void _Process(double delta)
    {
        // Only the nearest Max lamps reach the shader.
        _near.Clear();
        var cam = GetViewport().GetCamera3D();
        // With no camera the list stays empty, so the count becomes 0.
        if (cam is not null)
        {
            var eye = cam.GlobalPosition;
            foreach (var (At, Aim) in Lamps())
                _near.Add((At, Aim, eye.DistanceSquaredTo(At)));
            _near.Sort((a, b) => a.Dist.CompareTo(b.Dist));
        }

        int n = Math.Min(_near.Count, Max);
        for (int i = 0; i < Max; i++)
        {
            // Unused slots are zeroed; w carries the strength here and the edge cosine in the aim
            // array.
            _at[i]  = i < n ? new Vector4(_near[i].At.X,  _near[i].At.Y,  _near[i].At.Z,  Retroreflection.Strength) : Vector4.Zero;
            _aim[i] = i < n ? new Vector4(_near[i].Aim.X, _near[i].Aim.Y, _near[i].Aim.Z, CarNode.HeadEdgeCos)      : Vector4.Zero;
        }
        // The four vectors are packed into one Projection so that one global parameter holds all
        // Max lamps.
        RenderingServer.GlobalShaderParameterSet("i76_retro_at",  new Projection(_at[0],  _at[1],  _at[2],  _at[3]));
        RenderingServer.GlobalShaderParameterSet("i76_retro_aim", new Projection(_aim[0], _aim[1], _aim[2], _aim[3]));
        RenderingServer.GlobalShaderParameterSet("i76_retro_count", n);
    }
}

public static class Retroreflection
{
    public const float Strength = 0.9f;

    /// <summary>Width of the beam-angle falloff, roughly 15 degrees.</summary>
    public const float Hot = 0.262f;

    /// <summary>Width of the observation-angle lobe, roughly 5 degrees.</summary>
    public const float Lobe = 0.0873f;

    /// <summary>The distance falloff scale, in metres.</summary>
    public const float Reach = 150f;

    /// <summary>Distance at which the factor is exactly zero.</summary>
    public const float Far = 600f;

    /// <summary>
    /// The two-lobe response as a multiplier on the authored <see cref="Strength"/>: a CPU
    /// reference for the shader's computation.
    /// </summary>
    public static float Factor(float distance, float observation,
                               float entranceCos, float beamCos, float edgeCos)
    {
        // Zero when the light hits from behind, or when the beam angle is outside the headlamp
        // edge.
        if (entranceCos <= 0f || beamCos <= edgeCos)
            return 0f;

        // Clamping guards Acos against cosines drifting just past plus or minus one.
        var angle = MathF.Acos(Math.Clamp(beamCos, -1, 1));
        var hot   = MathF.Exp(-angle * angle / (Hot * Hot));
        var lobe  = MathF.Exp(-observation * observation / (Lobe * Lobe));
        // At 150 m the falloff is 0.5, and from 450 m it eases to exactly 0 at 600 m.
        var near  = 1f / (1f + distance / Reach) * (1 - SmoothStep(450, Far, distance));

        // The square root softens the loss at grazing entrance angles.
        return hot * MathF.Sqrt(entranceCos) * lobe * near;
    }

    private static float SmoothStep(float a, float b, float x)
    {
        var t = Math.Clamp((x - a) / (b - a), 0f, 1f);
        return t * t * (3 - 2 * t);
    }
}
