using System.Numerics;
using I76.Sim.Terrain;

namespace I76.Sim.Collision;

/// <summary>Ground that carries a static world besides its terrain.</summary>
public interface IHasStatics
{
    StaticWorld World { get; }
}

/// <summary>
/// The mission's ground: the terrain, with the walkable tops of the static structures (decks,
/// ramps, roofs) standing on it. A probe takes the highest surface at or below its own height.
/// </summary>
public sealed class WorldGround(TerrainGround terrain, StaticWorld statics) : IGround, IHasStatics
{
    /// <summary>How far above the probe point a surface may be and still carry it.</summary>
    public const float StepUp = 0.5f;

    public TerrainGround Terrain { get; } = terrain;
    public StaticWorld World { get; } = statics;

    public (float Height, Vector3 Normal) Query(double x, double y, double z)
    {
        var (h, n) = Terrain.Query(x, y, z);
        float fx = (float)x, fz = (float)z;
        foreach (var o in World.Objects)
        {
            if (!o.Solid || o.Surfaces.Count == 0) continue;
            if (MathF.Abs(o.Centre.X - fx) > o.Radius || MathF.Abs(o.Centre.Z - fz) > o.Radius) continue;
            foreach (var p in o.Surfaces)
            {
                if (p.N.Y < 0.3f || !StaticWorld.InsideXZ(p, fx, fz)) continue;
                float top = -(p.D + p.N.X * fx + p.N.Z * fz) / p.N.Y;
                if (top > h && top <= y + StepUp) { h = top; n = p.N; }
            }
        }
        return (h, n);
    }

    public int SurfaceId(double x, double z) => Terrain.SurfaceId(x, z);
    public Surface Surface(int id) => Terrain.Surface(id);
    public bool Impassable(double x, double z) => Terrain.Impassable(x, z);
    public float BareHeight(double x, double z) => Terrain.BareHeight(x, z);
    public Vector3 BareNormal(double x, double z) => Terrain.BareNormal(x, z);
}
