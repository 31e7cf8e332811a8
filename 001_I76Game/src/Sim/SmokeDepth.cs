using Godot;
using System.Linq;

namespace I76.Game.Sim;

/// <summary>Pure math for the smoke billboards' softness: mapping layer
/// pixels to scene pixels, picking depth taps, sample counts and the
/// depth direction of a projection.</summary>
public static class SmokeDepth
{
    /// <summary>The layer-scene px span of a layer pixel.</summary>
    public static (int, int) Footprint(int px, int layer, int scene)
    {
        // Ratio of scene pixels per layer pixel; 4 layer px over 10 scene px gives r = 2.5, so px
        // 1 covers scene px 2..4.
        var r = (double)scene / layer;
        // Clamping lo to scene - 1 keeps a px past the layer's width inside the scene.
        var lo = System.Math.Clamp((int)System.Math.Floor(px * r), 0, scene - 1);
        // hi never drops below lo, so the span is at least one scene pixel even when r < 1.
        var hi = System.Math.Clamp(
            (int)System.Math.Ceiling((px + 1) * r) - 1, lo, scene - 1);
        return (lo, hi);
    }

    /// <summary>Closest, mid, far in the closed range, in integer
    /// arithmetic.</summary>
    public static int[] Taps(int lo, int hi) => new[] {
        lo + (0 + 1) / 2, lo + (hi - lo + 1) / 2, lo + ((hi - lo) * 2 + 1) / 2,
    };

    /// <summary>Sample count of an MSAA setting.</summary>
    public static int Samples(RenderingServer.ViewportMsaa msaa) => msaa switch {
        RenderingServer.ViewportMsaa.Msaa2X => 2,
        RenderingServer.ViewportMsaa.Msaa4X => 4,
        RenderingServer.ViewportMsaa.Msaa8X => 8,
        _ => 1,
    };

    /// <summary>Sample count of an MSAA setting, capped at
    /// 2^<paramref name="made"/> with <paramref name="made"/> clamped to
    /// 0-6.</summary>
    public static int Samples(RenderingServer.ViewportMsaa msaa, int made) =>
        System.Math.Min(Samples(msaa), 1 << System.Math.Clamp(made, 0, 6));

    /// <summary>Near-not-far, read off the projection itself: true when a
    /// nearer point ends up with the larger depth.</summary>
    public static bool NearerIsLarger(Projection proj)
    {
        // Two view-space points along the view axis, one nearer than the other; comparing their
        // depths after the perspective divide shows which way depth runs.
        var a = proj * new Vector4(0, 0, -1, 1);
        var b = proj * new Vector4(0, 0, -2, 1);
        return a.Z / a.W > b.Z / b.W;
    }
}
