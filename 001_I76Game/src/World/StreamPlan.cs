using System.Collections.Generic;

namespace I76.Game.World;

/// <summary>The streaming shell's decisions, pure so that the streaming suite can check them
/// without a scene tree. The 32x32 chunks are 160 m on a side.</summary>
public static class StreamPlan
{
    public const float ChunkMetres = 160f;

    /// <summary>Horizontal distance from the car to a chunk's square footprint; zero inside,
    /// so a car in the middle of a chunk holds it at radius zero and anything else meets the
    /// keep radius on the same measure.</summary>
    public static float BoxDistance(float px, float pz, int x0, int z0)
    {
        // Tile coordinates are 5 m units, so a 32-tile chunk spans 160 m. For example, x0 = 64
        // starts at 320 m.
        float minX = x0 * 5f, minZ = z0 * 5f;
        // Each axis gap is zero when the car lies within the chunk's span on that axis.
        float dx = System.MathF.Max(0, System.MathF.Max(minX - px, px - (minX + ChunkMetres)));
        float dz = System.MathF.Max(0, System.MathF.Max(minZ - pz, pz - (minZ + ChunkMetres)));
        return System.MathF.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>True when a chunk tile past the keep radius may be freed.</summary>
    public static bool Frees(float px, float pz, int x0, int z0, float keep)
    {
        // The comparison is strictly greater, so a chunk exactly at the keep radius is kept.
        return BoxDistance(px, pz, x0, z0) > keep;
    }

    /// <summary>Every chunk within the radius of the car, nearest first in rings, each
    /// tagged with its box distance for the load cap.</summary>
    public static List<(float Dist, int X0, int Z0)> Within(System.Func<int, int, bool> present,
        float px, float pz, float radius)
    {
        // The world is 320 chunks across. Scan indices are clamped to that range, so no negative
        // or out-of-world chunk is visited.
        const int grid = 320;
        // The extra ring covers chunks whose box edge is within the radius even though the car's
        // chunk centre lies farther away.
        int ring = (int)System.MathF.Ceiling(radius / ChunkMetres) + 1;
        int cx = (int)System.MathF.Floor(px / ChunkMetres), cz = (int)System.MathF.Floor(pz / ChunkMetres);
        var found = new List<(float, int, int)>();
        for (int z0i = System.Math.Max(0, cz - ring); z0i <= System.Math.Min(grid - 1, cz + ring); z0i++)
        {
            for (int x0i = System.Math.Max(0, cx - ring); x0i <= System.Math.Min(grid - 1, cx + ring); x0i++)
            {
                // Chunk indices are turned back into tile coordinates, 32 tiles per chunk.
                int x0 = x0i * 32, z0 = z0i * 32;
                if (!present(x0, z0)) continue;
                float d = BoxDistance(px, pz, x0, z0);
                // The list is in scan order, row by row. The stored distance lets callers order or
                // cap the loads themselves.
                if (d <= radius) found.Add((d, x0, z0));
            }
        }
        return found;
    }
}
