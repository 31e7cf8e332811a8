using System.Diagnostics;
using System.Globalization;

namespace I76.Net;

/// <summary>Network time, scaled by I76_NET_TIME_SCALE when that is a
/// positive number.</summary>
public static class NetClock
{
    /// <summary>
    /// Read once at type initialisation; a missing, unparsable, zero or negative value leaves the
    /// scale at 1, and a set value of 2 makes five real seconds read as 10.
    /// </summary>
    public static readonly double Scale =
        double.TryParse(Environment.GetEnvironmentVariable("I76_NET_TIME_SCALE"),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var s) && s > 0 ? s : 1;

    public static double Seconds(Stopwatch sw) => sw.Elapsed.TotalSeconds * Scale;
}
