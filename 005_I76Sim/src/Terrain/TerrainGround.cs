using System;
using System.Numerics;
using I76.Formats.Assembly;
using I76.Formats.Mission;
namespace I76.Sim.Terrain;
/// <summary>The live ground, from the raw mission tiles.</summary>
/// <remarks>
/// Heights come from the tile heightfield, 0.1 units per step of the raw value.
/// <para>
/// Off the mission tiles the outside ring answers wherever it has terrain at a corner of the
/// quad; everywhere else out there the ground is the flat zero plane. See <see cref="OutsideGround"/>.
/// </para>
/// </remarks>
public sealed class TerrainGround : IGround
{
    /// <summary>World units to heightfield vertices.</summary>
    public const float Scale = 0.2f;
    /// <summary>Vertices sit on the half grid.</summary>
    public const double Bias = 0.5;

    private readonly TerrainTiles _tiles;
    private readonly Surface[] _surfaces;
    private readonly OutsideGround? _outside;

    /// <summary>
    /// The outside ring is optional; without it everything off the mission tiles is the flat zero
    /// plane.
    /// </summary>
    public TerrainGround(TerrainTiles tiles, Surface[] surfaces, OutsideGround? outside = null)
    {
        _tiles = tiles; _surfaces = surfaces; _outside = outside;
    }
    public OutsideGround? Outside => _outside;
    public TerrainTiles Tiles => _tiles;

    /// <summary>The eight surface records.</summary>
    /// <remarks>
    /// Each is a 20-byte row: four floats and an int.
    /// </remarks>
    public static Surface[] ReadSurfaces(WorldSettings w)
    {
        var s = new Surface[8];
        for (int i = 0; i < 8; i++)
        {
            // Record i starts at byte i * 20; float k sits at offset k * 4 within it, so record
            // 2's third float is read at byte 48.
            float F(int k) => BitConverter.ToSingle(w.Unk_0x97, i * 20 + k * 4);
            s[i] = new Surface(F(0), F(1), F(2), F(3),
                BitConverter.ToInt32(w.Unk_0x97, i * 20 + 16));
        }
        return s;
    }

    /// <summary>
    /// The heightfield at an integer vertex, the low 12 bits of the sample.
    /// Where <see cref="TerrainTiles.Sample"/> is null, the outside ring answers.
    /// </summary>
    private int Raw(int sx, int sz)
    {
        var v = _tiles.Sample(sx, sz);
        // Only the low 12 bits are height; bit 12 is the impassable flag and bits 13..15 the
        // surface class, so they must be masked off here.
        return v.HasValue ? v.Value & 4095 : (_outside?.Raw(sx, sz) ?? 0);
    }

    /// <summary>
    /// Is this point on the flat plane: off the mission tiles, with no outside terrain at any corner?
    /// </summary>
    private bool Flat(double x, double z)
    {
        if (InRange(x, z)) return false;                // the mission tile
        if (_outside == null) return true;              // no outside ring
        // Floor rather than truncation, so negative coordinates pick the quad to their lower side.
        int sx = (int)MathF.Floor(Scale * (float)x);
        int sz = (int)MathF.Floor(Scale * (float)z);
        for (int j = 0; j <= 1; j++)
        for (int i = 0; i <= 1; i++)
            if (_tiles.Sample(sx + i, sz + j) == null
                && _outside.Raw(sx + i, sz + j) != 0) return false;   // the ring has terrain here
        return true;
    }

    private static bool InRange(double x, double z)
    {
        double fx = Scale * (float)x + Bias, fz = Scale * (float)z + Bias;
        // The grid spans 64 tiles of 160 vertices; a point exactly on the far edge still counts as
        // in range.
        return fx >= 0 && fz >= 0 && fx <= 64 * 160 && fz <= 64 * 160;
    }

    public float Height(double x, double z)
    {
        if (Flat(x, z)) return 0f;
        float fx = Scale * (float)x, fz = Scale * (float)z;
        // World x 12.5 gives fx 2.5, so cx 2 and dx 0.5: the height blends vertices 2 and 3
        // equally.
        int cx = (int)MathF.Floor(fx), cz = (int)MathF.Floor(fz);
        float dx = fx - cx, dz = fz - cz;
        float b0 = Raw(cx, cz), b1 = Raw(cx + 1, cz);
        float b2 = Raw(cx, cz + 1), b3 = Raw(cx + 1, cz + 1);
        float top = b0 + ((b1 - b0) * dx);
        float bot = b2 + ((b3 - b2) * dx);
        // Bilinear blend across the quad, then 0.1 units per raw step; raw 1000 gives height 100.
        return (top + ((bot - top) * dz)) * 0.1f;
    }

    public Vector3 Normal(double x, double z)
    {
        bool inRange = InRange(x, z);
        // Inside the mission tiles the normal is always computed, even where the height test would
        // report flat.
        if (!inRange && Flat(x, z))
            return Vector3.UnitY;
        double fx = Scale * x, fz = Scale * z;
        // Truncation matches floor for non-negative values; negative values off the tiles are
        // floored below.
        int cx = (int)fx, cz = (int)fz;
        if (!inRange && fx < 0) cx = (int)System.Math.Floor(fx);
        if (!inRange && fz < 0) cz = (int)System.Math.Floor(fz);
        // The quad's triangle under the point
        float b0, b2, b1 = 0;
        // The diagonal splits the quad: below it (dz <= dx) the lower-right triangle, otherwise
        // the upper-left.
        if (fz - cz <= fx - cx)
        {
            b0 = Raw(cx + 1, cz);
            b2 = Raw(cx, cz);
            b1 = Raw(cx + 1, cz + 1);
        }
        else
        {
            b0 = Raw(cx, cz + 1);
            b2 = Raw(cx + 1, cz + 1);
            b1 = Raw(cx, cz);
        }
        // 0.02 is Scale times the 0.1 height step, turning a raw difference between neighbouring
        // vertices into a slope; a difference of 50 gives a slope of 1.
        float nx = 0.020000001f * (b0 - b2);
        float nz = 0.020000001f * (b1 - b0);
        // Normalises (nx, 1, nz); on level ground inv is 1 and the normal is straight up.
        float inv = 1f / MathF.Sqrt((nx * nx) + (nz * nz) + 1f);
        return new Vector3(nx * inv, inv, nz * inv);
    }

    /// <summary>Height and normal in one call.</summary>
    public (float Height, Vector3 Normal) Query(double x, double y, double z)
        => (Height(x, z), Normal(x, z));

    /// <summary>
    /// The bare ground. Nothing stands on this ground, so these agree with
    /// <see cref="Height"/> and <see cref="Normal"/>.
    /// </summary>
    public float BareHeight(double x, double z) => Height(x, z);
    public Vector3 BareNormal(double x, double z) => Normal(x, z);

    /// <summary>The surface class at this point, 0..7.</summary>
    public int SurfaceId(double x, double z) => SurfaceAt(_tiles, x, z);

    /// <summary>The surface class from bits 13..15 of the vertex sample. Off the grid it is 5.</summary>
    public static int SurfaceAt(TerrainTiles tiles, double x, double z)
    {
        // Adding 0.5 before the floor rounds to the nearest vertex rather than the quad's corner.
        int vertexX = (int)MathF.Floor(Scale * (float)x + 0.5f);
        int vertexZ = (int)MathF.Floor(Scale * (float)z + 0.5f);
        return (vertexX >= 0 && vertexZ >= 0 && vertexX <= 64 * 160 && vertexZ <= 64 * 160)
            ? (tiles.Sample(vertexX, vertexZ) ?? 0) >> 13 & 7 : 5;
    }

    /// <summary>The surface record <c>SurfaceId</c> names.</summary>
    public Surface Surface(int id) => _surfaces[id & 7];

    /// <summary>Is this ground water or cliff to the car: bit 12 of the vertex's sample.</summary>
    public bool Impassable(double x, double z)
    {
        int vertexX = (int)MathF.Floor(Scale * (float)x + 0.5f);
        int vertexZ = (int)MathF.Floor(Scale * (float)z + 0.5f);
        // Nearest vertex, as in SurfaceAt; a missing sample counts as passable.
        return ((_tiles.Sample(vertexX, vertexZ) ?? 0) & 4096) != 0;
    }
}
