using System.Numerics;

namespace I76.Formats.Assembly;

/// <summary>
/// Roof-mounted panels can be drawn after the body because they sit above it. A panel counts as roof-mounted
/// when its 8-character node name has "WEP", "SPC" or "SYS" at positions 4–6, or ends in "RADR".</summary>
public static class PanelPriority
{
    public const float Scale = 0.6f;

    public static bool IsRoofPanel(string node) =>
        node.Length == 8 && (node[4..7] is "WEP" or "SPC" or "SYS" || node[4..] == "RADR");

    /// <summary>Whether a roof panel's mean vertex height in model space lies above the eye point. <paramref name="eye"/> is the viewing origin in model space (0,0,0 = canonical view).</summary>
    public static bool PullForward(ModelPart part, Vector3 eye)
    {
        // An empty mesh would divide by zero below, so it is rejected here.
        if (!IsRoofPanel(part.NodeName) || part.Mesh.Vertices.Length == 0) return false;
        float sum = 0;
        // Heights are compared in model space, so each vertex goes through the part's ToModel
        // transform first.
        foreach (var v in part.Mesh.Vertices) sum += part.ToModel.Apply(v).Y;
        return sum / part.Mesh.Vertices.Length > eye.Y; // above the eye point
    }
}
