using System.Numerics;

namespace I76.Formats.Vegetation;

/// <summary>
/// One plant: where it stands, its radius, height and stiffness, and whether it is on the ground.
/// </summary>
public readonly record struct PlantSpot(Vector3 Root, float Radius, float Height, float Stiffness, bool Ground)
{
    public bool Burns => Stiffness < .6f;
}

/// <summary>
/// Plants bucketed by where they stand, so a caller asks for the handful near it instead of walking all of them.
/// </summary>
public sealed class PlantIndex
{
    public const float Bucket = 8;

    private readonly float _x0, _z0;
    private readonly int _w;
    private readonly int[] _start;   // CSR over the w×w grid
    private readonly PlantSpot[] _spots;

    public int Count => _spots.Length;

    public PlantIndex(float x0, float z0, float side, IReadOnlyList<PlantSpot> spots)
    {
        _x0 = x0; _z0 = z0;
        // At least one bucket. Example: side 100 gives ceil(12.5) = 13, so a 13×13 grid.
        _w = Math.Max(1, (int)MathF.Ceiling(side / Bucket));
        _start = new int[_w * _w + 1];
        var bucket = new int[spots.Count];
        for (int i = 0; i < spots.Count; i++)
            _start[(bucket[i] = BucketOf(spots[i].Root.X, spots[i].Root.Z)) + 1]++;
        for (int b = 0; b < _w * _w; b++) _start[b + 1] += _start[b];
        _spots = new PlantSpot[spots.Count];
        var fill = (int[])_start.Clone();
        // Stable placement: plants within a bucket keep their input order.
        for (int i = 0; i < spots.Count; i++) _spots[fill[bucket[i]]++] = spots[i];
    }

    /// <summary>
    /// Points outside the area clamp into the edge buckets, so no plant is dropped.
    /// </summary>
    private int BucketOf(float x, float z) => Math.Clamp((int)MathF.Floor((z - _z0) / Bucket), 0, _w - 1) * _w
                                            + Math.Clamp((int)MathF.Floor((x - _x0) / Bucket), 0, _w - 1);

    /// <summary>Plants whose disc reaches within `radius` of (x,z), at most `max` in the list. Order follows the buckets.</summary>
    public void Near(float x, float z, float radius, List<PlantSpot> into, int max = int.MaxValue)
    {
        // Reach widens the search by 3 so it also finds plants rooted in the next bucket whose
        // disc reaches in. Plants with a radius over 3 in a bucket that is not scanned can still
        // be missed.
        int x0 = Math.Clamp((int)MathF.Floor((x - radius - Reach - _x0) / Bucket), 0, _w - 1);
        int x1 = Math.Clamp((int)MathF.Floor((x + radius + Reach - _x0) / Bucket), 0, _w - 1);
        int z0 = Math.Clamp((int)MathF.Floor((z - radius - Reach - _z0) / Bucket), 0, _w - 1);
        int z1 = Math.Clamp((int)MathF.Floor((z + radius + Reach - _z0) / Bucket), 0, _w - 1);
        for (int j = z0; j <= z1; j++)
            for (int i = x0; i <= x1; i++)
            {
                int b = j * _w + i;
                for (int k = _start[b]; k < _start[b + 1]; k++)
                {
                    // The list stops growing at max. Entries already in into count toward the
                    // limit.
                    if (into.Count >= max) return;
                    var s = _spots[k];
                    float dx = s.Root.X - x, dz = s.Root.Z - z, r = radius + s.Radius;
                    if (dx * dx + dz * dz <= r * r) into.Add(s);
                }
            }
    }

    private const float Reach = 3;
}
