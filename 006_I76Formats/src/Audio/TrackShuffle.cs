namespace I76.Formats.Audio;

/// <summary>Picks the next mix track at random while never repeating the track that just played.</summary>
public static class TrackShuffle
{
    /// <summary>A random index in <c>[0, count)</c> other than <paramref name="last"/> (when
    /// <paramref name="last"/> is a valid index); 0 for a single track, -1 for none.</summary>
    public static int Next(int count, int last, System.Random rand)
    {
        if (count <= 0) return -1;
        if (count == 1) return 0;
        // An out-of-range last means there is no previous track, so every index is allowed.
        if (last < 0 || last >= count) return rand.Next(count);
        // Drawing from count−1 and shifting picks at or above last up by one skips last with even
        // odds; e.g. count 4, last 1: picks 0,1,2 map to 0,2,3.
        int pick = rand.Next(count - 1);
        return pick < last ? pick : pick + 1;
    }
}
