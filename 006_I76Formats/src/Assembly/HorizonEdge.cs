using I76.Formats.Mission;

namespace I76.Formats.Assembly;

/// <summary>Where the ground meets the horizon band around the camera.</summary>
public static class HorizonEdge
{
    /// <summary>The lowest ground height on a ring of radius <paramref name="far"/> around
    /// (<paramref name="x"/>, <paramref name="z"/>), sampled every 10 degrees; 0 where the terrain
    /// has no samples there.</summary>
    public static float Lowest(MissionWorld w, float x, float z, float far)
    {
        float low = float.MaxValue;
        for (int d = 0; d < 360; d += 10)
        {
            double a = d * Math.PI / 180;
            int sx = (int)Math.Round((x + far * Math.Cos(a)) / MissionFile.WorldScale);
            int sz = (int)Math.Round((z + far * Math.Sin(a)) / MissionFile.WorldScale);
            if (w.Terrain.Height(sx, sz) is int h) low = Math.Min(low, h * 0.1f);
        }
        return low == float.MaxValue ? 0f : low;
    }
}
