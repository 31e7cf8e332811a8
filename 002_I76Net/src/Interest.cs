using System.Numerics;
using I76.Sim;
using I76.Sim.Session;

namespace I76.Net;

/// <summary>
/// Deciding what's worth sending to a viewer and how often: each car falls into
/// a tier by distance and view cone, and each tier has its own send interval.
/// </summary>
public static class Interest
{
	public enum Tier : byte
	{
		/// <summary>Related, within the near radius or ahead in the view cone: every tick.</summary>
		Full,
		/// <summary>Within the view radius: every <see cref="HalfRateSeconds"/>.</summary>
		Half,
		/// <summary>Beyond the view radius: every <see cref="LowRateSeconds"/>.</summary>
		Low
	}

	public static int Interval(Tier t, SimRate rate) => t switch
	{
		Tier.Full => 1,
		// Ticks rather than hertz, so the wall-clock cadence is the same at any rate.
		Tier.Half => Ticks(HalfRateSeconds, rate),
		_ => Ticks(LowRateSeconds, rate)
	};

	/// Seconds between snapshots per tier.
	public const float HalfRateSeconds = .1f, LowRateSeconds = .2f;

	/// <summary>
	/// At least one tick, so a fast tier never gets an interval of zero; at 60 Hz, 0.1 s rounds to
	/// 6 ticks.
	/// </summary>
	static int Ticks(float seconds, SimRate rate) => Math.Max(1, (int)MathF.Round(seconds / rate.TickSeconds));

	public const float NearMetres = 200f, ViewMetres = 600f, ViewCos = .5f;
	public const float RadarMetres = 600f;
	public const float RoundMetres = 800f, RoundCullMetres = 650f;

	/// Which tier a car falls in for a viewer: related cars, near ones and those
	/// ahead within the view radius go at full rate.
	public static Tier Of(Vector3 viewer, Vector3 viewerForward, Vector3 car, bool related)
	{
		if (related) return Tier.Full;

		var d = car - viewer;
		var dist = d.Length();
		if (dist < NearMetres) return Tier.Full;
		// Dot exceeding 0.5 times the distance means within about 60 degrees of forward, assuming
		// viewerForward is unit length.
		if (dist < ViewMetres && Vector3.Dot(d, viewerForward) > ViewCos * dist) return Tier.Full;
		return dist < ViewMetres ? Tier.Half : Tier.Low;
	}

	/// The inverse of the tier's send interval.
	public static float Growth(Tier t, SimRate rate) => 1f / Interval(t, rate);

	/// The same for a round car, tiered by distance alone.
	public static float RoundGrowth(float distance, SimRate rate)
	{
		if (distance < NearMetres) return 1f;
		// Round cars switch from half to low rate at 400 m, not at the view radius.
		return 1f / Interval(distance < 400f ? Tier.Half : Tier.Low, rate);
	}

	/// How far <c>cur</c> is from where <c>b</c> dead-reckons to at <c>tick</c>,
	/// extrapolating at most a quarter of a second.
	public static float Drift(EntityRec b, EntityRec cur, uint tick, float tickSeconds)
	{
		// The lookahead is capped at a quarter second in ticks, and the Math.Max below keeps a
		// sample newer than tick from extrapolating backwards.
		var dt = Math.Min((long)tick - b.SampleTick, .25 / tickSeconds) * tickSeconds;
		double sum = 0;
		for (var i = 0; i < 3; i++)
		{
			// Position is fixed-point at 1/1024 m and velocity sits at Hot[7..9] in 1/256 units.
			var p = b.Hot[i] / 1024d + b.Hot[7 + i] / 256d * Math.Max(dt, 0);
			var e = cur.Hot[i] / 1024d - p;
			sum += e * e;
		}
		return (float)Math.Sqrt(sum);
	}

	/// <summary>Whether a car is due this tick: its tier's interval, phased by
	/// <paramref name="serial"/> so cars due together spread out. The low tier
	/// goes out coarse.</summary>
	public static CarSend Send(Tier t, int serial, uint tick, SimRate rate)
	{
		var due = Interval(t, rate);
		// Adding serial staggers cars of the same tier across ticks; with interval 6, serials 0
		// and 1 go out on different ticks.
		if (due > 1 && (uint)(tick + serial) % (uint)due != 0) return CarSend.Skip;
		return t == Tier.Low ? CarSend.Coarse : CarSend.Full;
	}

	/// <summary>
	/// A round car's gate: always when it is the viewer's own or within
	/// <see cref="RoundMetres"/>, otherwise at the low tier's cadence.
	/// </summary>
	public static bool SendRound(Vector3 viewer, Vector3 round, bool own, int serial, uint tick, SimRate rate)
		=> own || Vector3.DistanceSquared(viewer, round) < RoundMetres * RoundMetres || (uint)(tick + serial) % (uint)Interval(Tier.Low, rate) == 0;
}
