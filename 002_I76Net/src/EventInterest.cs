using System.Numerics;
using I76.Sim;

namespace I76.Net;

/// <summary>
/// Whether an event is worth relaying to a client at all: events about the
/// client's own car always, others only within a radius that depends on their
/// kind.
/// </summary>
public static class EventInterest
{
	/// <summary>What a shot, an impact, debris or a flung car is seen from.</summary>
	public const float CosmeticMetres = 600f;
	/// <summary>What a click or a sound is heard from.</summary>
	public const float SoundMetres = 400f;
	/// <summary>What an explosion is seen from.</summary>
	public const float ExplosionMetres = 2000f;

	/// <summary>The car an event is <em>about</em>, or 0 for none.</summary>
	public static int CarOf(NetEvent e) => e switch
	{
		ShotEvent s => s.Car,
		ClickEvent c => c.Car,
		SoundEvent s => s.Car,
		FlungEvent f => f.Car,
		MisfireEvent m => m.Car,
		_ => 0
	};

	/// <summary>Whether an event should reach someone standing at
	/// <paramref name="viewer"/> whose <paramref name="own"/> car is this.
	/// <paramref name="carAt"/> is where a car is right now, or null if unknown.
	/// An event of any other kind always goes through.</summary>
	public static bool Relevant(NetEvent e, Vector3 viewer, int own, Func<int, Vector3?> carAt)
	{
		var car = CarOf(e);
		// Car 0 means the event is about no car, so it never matches as the viewer's own.
		if (car != 0 && car == own) return true;

		(Vector3? At, float Limit) hit = e switch
		{
			// From its own muzzle, not its car.
			ShotEvent s => (s.Muzzle, CosmeticMetres),
			ImpactEvent i => (i.At, CosmeticMetres),
			DebrisEvent d => (d.At, CosmeticMetres),
			// From where the flung car is now.
			FlungEvent f => (carAt(f.Car), CosmeticMetres),
			ExplosionEvent x => (x.At, ExplosionMetres),
			ClickEvent c => (carAt(c.Car), SoundMetres),
			SoundEvent s => (carAt(s.Car), SoundMetres),
			// Only the car it happened in hears it (matched above).
			MisfireEvent => (null, 0f),
			_ => (null, float.PositiveInfinity)
		};

		// Infinite limit marks kinds without a position rule; they always pass.
		if (float.IsPositiveInfinity(hit.Limit)) return true;
		// A null position means an unknown car or a misfire not in the viewer's car, and these are
		// dropped.
		return hit.At is { } p && Vector3.DistanceSquared(p, viewer) < hit.Limit * hit.Limit;
	}
}
