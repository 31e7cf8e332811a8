using System.Threading.Tasks;
using I76.Formats.Assembly;

namespace I76.Game.World;

/// <summary>When a terrain surface has a chunk's heights. The formats' surfaces read every height of
/// their window when made, so a chunk's heights are there at once.</summary>
public static class SurfaceReady
{
    public static Task Ready(this ITerrainSurface surface, int x0, int z0) => Task.CompletedTask;
}
