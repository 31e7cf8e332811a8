/*
 * Keeps movie playback time and judges whether playback can go on. MovieClock advances from the
 * audio mixer's reported position, falling back to frame deltas once that position stops rising.
 * MovieWatch combines decoder progress, queue state and the wanted frame into a MovieStep each
 * tick.
 */
namespace I76.Formats.Video;

/// <summary>Sound's clock, with the wall falling back to its own only when the clock has
/// stopped and <b>stayed</b> stopped. Each half alone fails: sound's alone and the picture hangs
/// with a frame that will never fire; the wall's alone and two clocks argue over every frame.</summary>
public sealed class MovieClock
{
    /// <summary>
    /// _lastHeard starts at negative infinity so any first figure, even 0, counts as sound
    /// advancing.
    /// </summary>
    public MovieClock(double frameDuration) { FrameDuration = frameDuration; _lastHeard = double.NegativeInfinity; }
    public double FrameDuration { get; }
    public double Seconds { get; private set; }
    /// <summary>
    /// Truncates: at 1.05 seconds with 0.1-second frames this is frame 10.
    /// </summary>
    public int Frame => (int)(Seconds / FrameDuration);

    public const double StallSeconds = 0.25;
    private double _lastHeard, _still;

    /// <param name="heard">Seconds the mixer has handed over, or null before sound exists.</param>
    public void Step(double delta, double? heard)
    {
        if (heard is not { } h) { Seconds += delta; return; }
        // With 60 steps a second and a frozen figure, the still time passes 0.25 s after about 16
        // steps; from then on wall deltas drive Seconds until the figure rises again.
        if (h > _lastHeard) { _lastHeard = h; _still = 0; }
        else if ((_still += delta) > StallSeconds) { Seconds += delta; return; }
        // The mixer's figure updates infrequently but never withdraws: floor at what's
        // reported. The wall keeps running only when sound has gone quiet rather than the
        // picture.
        Seconds = Math.Max(Seconds, h);
    }

    public void Set(double seconds) => Seconds = seconds;
}

/// <summary>Whether playback goes on, is over, or has stalled waiting on the decoder. A stall
/// is declared only when nothing is queued and no frame has been produced for
/// <see cref="StallSeconds"/>, or decoding has ended without reaching the wanted frame.</summary>
public sealed class MovieWatch
{
    public const double StallSeconds = 5;

    public MovieStep Step(double now, int produced, bool decoded, bool queued, bool started, int want, int frameCount)
    {
        // _seen starts at -1, so the first call always records progress at now.
        if (produced != _seen) { _seen = produced; _progressAt = now; }
        bool lost = !queued && (decoded || now - _progressAt > StallSeconds);
        if (!started) return queued ? MovieStep.Playing : lost ? MovieStep.NoFirstFrame : MovieStep.Playing;
        if (decoded && !queued && want >= frameCount) return MovieStep.Over;
        // Once started, Stalled needs nothing queued, decoding unfinished and no new frame for
        // five seconds.
        return !lost || decoded ? MovieStep.Playing : MovieStep.Stalled;
    }

    private int _seen = -1;
    private double _progressAt;
}
