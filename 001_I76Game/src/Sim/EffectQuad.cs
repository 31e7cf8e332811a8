using I76.Formats.Geo;

namespace I76.Game.Sim;

/// <summary>Reads an effect node's quad: whether its texture stands upside down on it, and how far
/// its middle sits above the node's origin, so a billboard drawn in its place matches it.</summary>
public static class EffectQuad
{
    /// <summary>
    /// FlipV when the first textured face's V runs upwards (its highest corner has the larger V);
    /// Lift is the middle of the mesh's height.
    /// </summary>
    public static (bool FlipV, float Lift) Of(GeoMesh mesh)
    {
        float lo = mesh.Vertices.Min(v => v.Y), hi = mesh.Vertices.Max(v => v.Y);
        bool flip = false;
        if (mesh.Faces.FirstOrDefault(f => f.Texture.Length > 0 && f.Vertices.Length >= 3
                && f.Vertices.All(v => (uint)v.Index < mesh.Vertices.Length)) is { } face)
        {
            var top = face.Vertices.MaxBy(v => mesh.Vertices[v.Index].Y);
            var bottom = face.Vertices.MinBy(v => mesh.Vertices[v.Index].Y);
            flip = top.V > bottom.V;
        }
        return (flip, (lo + hi) / 2f);
    }
}
