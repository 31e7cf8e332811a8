namespace I76.Sim.Session;

using System;
using System.Collections.Generic;
using System.Numerics;
using I76.Formats.Mission;
using I76.Sim.Collision;
using I76.Sim.Terrain;

/// <summary>
/// Places on the ground to put a car at during development. Derived, not stored: from the
/// mission's terrain grid and its structures — the start, the highest and lowest level
/// ground reachable from it, the map centre, and a spot beside each structure.
/// </summary>
public static class DevLandmarks
{
    /// <summary>The largest step up, in world units.</summary>
    public const float MaxStep = 4.2f;

    /// <summary>Clearance distance, in world units.</summary>
    public const float Clearance = 100f;

    /// <summary>Level enough that a car is set down — 15 degrees.</summary>
    public const float MaxSlope = 15f;

    /// <summary>The landmarks, with the given start first where there is one.</summary>
    public static IReadOnlyList<DevPoint> Of(SimSession s, (double X, double Z, float Heading)? start)
    {
        List<DevPoint> p = [];
        if (start is { } st) p.Add(new DevPoint("start", st.X, st.Z, st.Heading));

        // Without terrain ground only the given start, if any, comes back.
        if (s.World.Ground is not WorldGround ground) return p;

        Vehicles.Vehicle? player = s.World.Player;
        (double X, double Z)? sx = start is { } s0 ? (s0.X, s0.Z)
            : player is null ? null
            : (player.Pos.X, player.Pos.Z);
        // Reach is taken from the given start, or else from the player; with neither there is
        // nothing to measure from.
        if (sx is not { } st2) return p;

        Reached? reached = Reach(ground.Terrain.Tiles, st2.X, st2.Z);
        if (reached is null) return p;

        TerrainGround terrain = ground.Terrain;
        int high = -1, low = -1;
        for (int i = 0; i < reached.Open.Length; i++)
        {
            if (!reached.Open[i]) continue;
            // Ties keep the first cell found, so high and low are set together and low is valid
            // whenever high is.
            if (high < 0 || reached.H[i] > reached.H[high]) high = i;
            if (low < 0 || reached.H[i] < reached.H[low]) low = i;
        }

        if (high >= 0)
        {
            (double X, double Z) onHigh = reached.World(high);
            // Heights are stored in tenths of a world unit, so 420 prints as 42 up.
            p.Add(new DevPoint($"highest ground ({reached.H[high] * 0.1f:0} up)",
                onHigh.X, onHigh.Z, Slope(terrain, onHigh.X, onHigh.Z, true)));
            (double X, double Z) onLow = reached.World(low);
            p.Add(new DevPoint($"lowest ground ({reached.H[low] * 0.1f:0} up)", onLow.X, onLow.Z,
                Slope(terrain, onLow.X, onLow.Z, false)));
        }

        // The centre is of the used-tile box in grid cells, snapped to the nearest reached cell,
        // not the nearest open one.
        int centre = reached.Nearest(reached.X0 + reached.W / 2.0, reached.Z0 + reached.D / 2.0);
        if (centre >= 0)
        {
            (double X, double Z) onCentre = reached.World(centre);
            p.Add(new DevPoint("map centre", onCentre.X, onCentre.Z, 0f));
        }

        // Structures sharing a name are numbered in the order they come.
        Dictionary<string, int> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (StaticObject o in ground.World.Objects)
        {
            if (!o.IsStructure) continue;
            int count = seen[o.Name] = seen.GetValueOrDefault(o.Name) + 1;
            // World coordinates are divided by 5 to get grid cells, since each cell is 5 world
            // units.
            double cx = o.Centre.X / 5.0, cz = o.Centre.Z / 5.0;
            // The ring starts 10 world units outside the structure's radius and reaches 40 cells
            // beyond, so a 30-unit radius searches cells 8 to 48 from the centre.
            double radius = (o.Radius + 10f) / 5.0;
            int best = -1;
            double cost = double.MaxValue;
            int x0 = Math.Max(0, (int)(cx - radius - 40) - reached.X0);
            int x1 = Math.Min(reached.W - 1, (int)(cx + radius + 40) - reached.X0);
            int z0 = Math.Max(0, (int)(cz - radius - 40) - reached.Z0);
            int z1 = Math.Min(reached.D - 1, (int)(cz + radius + 40) - reached.Z0);
            for (int gz = z0; gz <= z1; gz++)
            for (int gx = x0; gx <= x1; gx++)
            {
                int i = gz * reached.W + gx;
                if (!reached.Cells[i]) continue;
                double dx = reached.X0 + gx - cx, dz = reached.Z0 + gz - cz;
                double dist = Math.Sqrt(dx * dx + dz * dz);
                if (dist < radius || dist > radius + 40) continue;

                // Beside it and roughly where it stands — not where some other part of the
                // map happens to be the same height.
                double score = dist - radius + Math.Abs(reached.H[i] * 0.1 - o.Centre.Y) / 5.0;
                if (score < cost) { cost = score; best = i; }
            }

            if (best >= 0)
            {
                (double X, double Z) p2 = reached.World(best);
                // Type 12 is labelled a bridge; every other structure type is just a structure.
                string kind = o.Type == 12 ? "bridge" : "structure";
                p.Add(new DevPoint(kind + " " + o.Name + (count > 1 ? $" #{count}" : ""),
                    p2.X, p2.Z, DevTools.HeadingOf(new Vector3(o.Centre.X - (float)p2.X, 0, o.Centre.Z - (float)p2.Z))));
            }
        }

        return p;
    }

    private static float Slope(TerrainGround t, double x, double z, bool downhill)
    {
        // Central differences 10 units either side; on flat ground the gradient vanishes and
        // heading 0 is returned.
        float hx = t.Height(x + 10, z) - t.Height(x - 10, z);
        float hz = t.Height(x, z + 10) - t.Height(x, z - 10);
        Vector3 grad = new(hx, 0, hz);
        return grad.LengthSquared() < 1e-6f ? 0f : DevTools.HeadingOf(downhill ? -grad : grad);
    }

    /// <summary>
    /// The grid cells reachable from a point over the map's used tiles: a cell is there
    /// where the tiles give a sample without the blocked bit, and it is reached from a
    /// neighbour whose height differs by no more than the step. Of those, the level cells
    /// well away from any missing cell are kept open; cells on the map's rim are dropped
    /// when an inner level cell exists lower than them.
    /// </summary>
    public static Reached? Reach(TerrainTiles tiles, double x, double z)
    {
        // The tile grid is 80 by 80; 0xFF marks an unused tile, and the box is shrunk to the used
        // ones.
        int zt0 = 80, zt1 = -1, xt0 = 80, xt1 = -1;
        for (int tz = 0; tz < 80; tz++)
        for (int tx = 0; tx < 80; tx++)
        {
            if (tiles.TileAt(tz, tx) == 0xFF) continue;
            zt0 = Math.Min(zt0, tz); zt1 = Math.Max(zt1, tz);
            xt0 = Math.Min(xt0, tx); xt1 = Math.Max(xt1, tx);
        }

        if (zt1 < 0) return null;
        // Each tile is 128 grid cells across.
        int x0 = xt0 * 128, z0 = zt0 * 128, w = (xt1 - xt0 + 1) * 128, d = (zt1 - zt0 + 1) * 128;
        int n = w * d;
        ushort[] h = new ushort[n];
        bool[] ok = new bool[n];
        for (int gz = 0; gz < d; gz++)
        for (int gx = 0; gx < w; gx++)
        {
            // Bit 0x1000 marks a blocked sample; the low 12 bits are the height in tenths.
            if (tiles.Sample(x0 + gx, z0 + gz) is { } raw && (raw & 0x1000) == 0)
            {
                ok[gz * w + gx] = true;
                h[gz * w + gx] = (ushort)(raw & 0x0FFF);
            }
        }

        int sx = (int)Math.Round(x / 5.0) - x0, sz = (int)Math.Round(z / 5.0) - z0;
        int start = sx >= 0 && sz >= 0 && sx < w && sz < d && ok[sz * w + sx] ? sz * w + sx : -1;
        if (start < 0)
        {
            Reached probe = new() { X0 = x0, Z0 = z0, W = w, D = d, Cells = ok, Open = ok, H = h };
            // A start off the usable grid is moved to the nearest usable cell rather than given up
            // on.
            start = probe.Nearest(x / 5.0, z / 5.0);
        }

        if (start < 0) return null;

        bool[] reached = new bool[n];
        // 42 tenths equals MaxStep of 4.2 world units.
        int step = 42;
        Queue<int> queue = new();
        bool Rim(int i)
        {
            int tx = x0 + i % w, tz = z0 + i / w;
            // A cell counts as rim when a sample 64 cells away in any direction is missing.
            return tiles.Sample(tx - 64, tz) is null || tiles.Sample(tx + 64, tz) is null
                || tiles.Sample(tx, tz - 64) is null || tiles.Sample(tx, tz + 64) is null;
        }

        reached[start] = true;
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            int i = queue.Dequeue();
            void Try(int ni, int nz)
            {
                if (ni < 0 || nz < 0 || ni >= w || nz >= d) return;
                int j = nz * w + ni;
                if (reached[j] || !ok[j] || Math.Abs(h[j] - h[i]) > step) return;
                reached[j] = true; queue.Enqueue(j);
            }

            int gx = i % w, gz = i / w;
            Try(gx + 1, gz); Try(gx - 1, gz); Try(gx, gz + 1); Try(gx, gz - 1);
        }

        int[] dist = new int[n];
        // Missing cells are distance 0 and usable cells start effectively infinite; halving
        // int.MaxValue keeps the added 3 or 4 from overflowing.
        for (int i = 0; i < n; i++) dist[i] = ok[i] ? int.MaxValue / 2 : 0;
        // Two passes, forward then backward, give a 3-4 chamfer distance to the nearest missing
        // cell or grid edge; 3 is one straight step and 4 one diagonal.
        for (int gz = 0; gz < d; gz++)
        for (int gx = 0; gx < w; gx++)
        {
            int i = gz * w + gx;
            if (dist[i] == 0) continue;
            int v = dist[i];
            if (gx > 0) v = Math.Min(v, dist[i - 1] + 3);
            if (gz > 0) v = Math.Min(v, dist[i - w] + 3);
            if (gx > 0 && gz > 0) v = Math.Min(v, dist[i - w - 1] + 4);
            if (gx < w - 1 && gz > 0) v = Math.Min(v, dist[i - w + 1] + 4);
            // The grid edge counts as one step from a missing cell.
            if (gx == 0 || gz == 0) v = Math.Min(v, 3);
            dist[i] = v;
        }

        for (int gz = d - 1; gz >= 0; gz--)
        for (int gx = w - 1; gx >= 0; gx--)
        {
            int i = gz * w + gx;
            if (dist[i] == 0) continue;
            int v = dist[i];
            if (gx < w - 1) v = Math.Min(v, dist[i + 1] + 3);
            if (gz < d - 1) v = Math.Min(v, dist[i + w] + 3);
            if (gx < w - 1 && gz < d - 1) v = Math.Min(v, dist[i + w + 1] + 4);
            if (gx > 0 && gz < d - 1) v = Math.Min(v, dist[i + w - 1] + 4);
            if (gx == w - 1 || gz == d - 1) v = Math.Min(v, 3);
            dist[i] = v;
        }

        // 60 is 20 straight steps, so open cells sit about 20 cells, 100 world units, from any
        // gap, matching Clearance.
        const int clear = 60;
        // 0.2617994 radians is 15 degrees; the difference spans 4 cells, 20 units, and heights are
        // in tenths, hence the factor of 10.
        float slope = MathF.Tan(0.2617994f) * 20f * 10f;
        bool[] dipped = new bool[n];
        // Two cells are left at each border so the ±2 samples stay inside the grid.
        for (int gz = 2; gz < d - 2; gz++)
        for (int gx = 2; gx < w - 2; gx++)
        {
            int i = gz * w + gx;
            if (!reached[i] || dist[i] < clear) continue;
            float nx = h[i + 2] - h[i - 2], nz = h[i + 2 * w] - h[i - 2 * w];
            dipped[i] = nx * nx + nz * nz <= slope * slope;
        }

        int top = -1, bottom = -1;
        for (int i = 0; i < n; i++)
        {
            if (!dipped[i]) continue;
            if (Rim(i)) top = Math.Max(top, h[i]);
            else bottom = Math.Max(bottom, h[i]);
        }

        // Rim cells are dropped only when some inner level cell exists and the rim has higher
        // level ground than any of the inner cells.
        if (bottom >= 0 && top > bottom)
            for (int i = 0; i < n; i++) if (dipped[i] && Rim(i)) dipped[i] = false;

        return new Reached { X0 = x0, Z0 = z0, W = w, D = d, Cells = reached, Open = dipped, H = h };
    }

    /// <summary>What comes out of a reach: the grid it is on and which of its cells a point there is one of.</summary>
    public sealed class Reached
    {
        public required int X0, Z0, W, D;
        public required bool[] Cells, Open;
        public required ushort[] H;

        /// <summary>
        /// Converts a cell index back to world coordinates at 5 units per cell.
        /// </summary>
        public (double X, double Z) World(int i) => ((X0 + i % W) * 5.0, (Z0 + i / W) * 5.0);

        /// <summary>
        /// Takes grid-cell coordinates, not world ones, and returns -1 when no cell is set.
        /// </summary>
        public int Nearest(double sx, double sz)
        {
            int best = -1;
            double sep = double.MaxValue;
            for (int i = 0; i < Cells.Length; i++)
            {
                if (!Cells[i]) continue;
                double dx = X0 + i % W - sx, dz = Z0 + i / W - sz, v = dx * dx + dz * dz;
                if (v < sep) { sep = v; best = i; }
            }

            return best;
        }
    }
}

/// <summary>A place a car can be put down.</summary>
public readonly record struct DevPoint(string Name, double X, double Z, float Heading);
