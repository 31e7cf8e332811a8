using System;

namespace I76.Editor.Geo;

/// <summary>
/// A pacing gate, not a queue: ask, and you either get a stamped-now permit or you
/// do not, so one page's soup of requests cannot all take a turn at once.
/// </summary>
public sealed class RateLimiter(TimeSpan interval)
{
    private DateTime _next = DateTime.MinValue;

    /// <summary>How long until a permit can be taken, zero means now.</summary>
    public TimeSpan Wait(DateTime now) => _next > now ? _next - now : TimeSpan.Zero;

    /// <summary>
    /// A refused call leaves the next slot where it was; a granted one pushes it a full interval
    /// past now, so at most one permit per interval.
    /// </summary>
    public bool TryAcquire(DateTime now)
    {
        if (Wait(now) > TimeSpan.Zero) return false;
        _next = now + interval;
        return true;
    }
}
