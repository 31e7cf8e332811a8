namespace I76.Formats.Audio;

/// <summary>Chooses mission music tracks: the first from the mission's own setting, the next when a
/// track ends, and how long to wait for the poll that notices an ended track.</summary>
public sealed class MissionMusic
{
    public enum Policy
    {
        /// <summary>Tracks advance in order within the range; otherwise the next poll is awaited.</summary>
        Retail1997,
        /// <summary>Music never advances on its own; an ended track waits for the next poll.</summary>
        Gog,
        /// <summary>Tracks advance in order within the range, and an ended track is followed at once.</summary>
        Disc,
    }

    public const int FallbackTrack = 2;                // the track used when a mission names none this disc has
    public const int RangeEnd = 15;                    // default end of the advancing range (exclusive)
    public const double PollSeconds = 60.0;            // how often an ended track is noticed

    private readonly int _last;
    private readonly int _rangeEnd;

    public Policy Mode { get; }

    public MissionMusic(int lastAudioTrack, Policy mode = Policy.Disc, int rangeEnd = RangeEnd)
    {
        // Tracks start at 2, so last is raised to at least the fallback track.
        _last = Math.Max(lastAudioTrack, 2);
        // The range cannot extend past the disc: with last 10 and range end 15 it becomes 11.
        _rangeEnd = Math.Min(rangeEnd, _last + 1);
        Mode = mode;
    }

    /// <summary>The track a mission starts on: the WRLD's own, if it names a track this disc has.</summary>
    public int First(int wrldTrack) => wrldTrack >= FallbackTrack && wrldTrack <= _last ? wrldTrack : FallbackTrack;

    /// <summary>True when the chain advances on its own: the next track is still in range and on the
    /// disc, under the retail and disc policies.</summary>
    public bool Continues(int ended) =>
        Mode switch
        {
            Policy.Retail1997 or Policy.Disc => ended >= FallbackTrack && ended + 1 < _rangeEnd && ended + 1 <= _last,
            _ => false,
        };

    /// <summary>The next track on its own; <see cref="Continues"/> first.</summary>
    public int Next(int ended) => Continues(ended) ? ended + 1 : FallbackTrack;

    /// <summary>How long to wait before the next track may start: 0 under the disc policy or when an
    /// advance is due, else the remainder of <paramref name="sinceStart"/> to the next whole
    /// <see cref="PollSeconds"/>.</summary>
    public double Wait(int ended, double sinceStart)
    {
        if (Mode == Policy.Disc || Continues(ended)) return 0;
        // The time already spent in the current poll interval: 130 seconds since start gives 10,
        // so 50 remain.
        double to = sinceStart - Math.Floor(sinceStart / PollSeconds) * PollSeconds;
        // An end landing within 1e-9 of a poll boundary starts at once rather than waiting a full
        // minute.
        return to < 1e-9 ? 0 : PollSeconds - to;
    }

    /// <summary>Maps a setting value: "retail", "gog", anything else (or null) the disc policy.</summary>
    public static Policy PolicyFromEnvironment(string? value) =>
        string.Equals(value, "retail", StringComparison.OrdinalIgnoreCase) ? Policy.Retail1997
        : string.Equals(value, "gog", StringComparison.OrdinalIgnoreCase) ? Policy.Gog
        : Policy.Disc;
}
