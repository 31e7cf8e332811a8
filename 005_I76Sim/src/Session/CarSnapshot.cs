namespace I76.Sim.Session;

using I76.Sim.Damage;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;

/// <summary>
/// One chassis's mortal deep state, for the respawn reset. Capture mirrors each part; the clones
/// are the baseline and are never restored into, and Restore writes through the live references
/// Combat and the driver hold.
/// </summary>
public sealed class CarSnapshot
{
	private readonly Vehicle _body;

	private readonly VehicleParams _p;

	private readonly Engine _engine;

	private readonly I76.Sim.Vehicles.Wheel[] _wheels;

	private readonly CrewArms _arms;

	private readonly ArmoryState? _armory;

	private readonly DamageState? _health;

	private readonly bool _hasTarget;

	private readonly Vehicle? _target;

	private readonly DriverState _driverState;

	private readonly Driver? _driver;

	/// <summary>The chassis this snapshot captures and restores into (deterministic tooling reads
	/// its posture directly).</summary>
	public Vehicle Car { get; }

	private CarSnapshot(Vehicle v, Combat? combat, Driver? driver)
	{
		Car = v;
		// The clones are detached copies that Restore reads from; live objects are never swapped
		// for them.
		_body = FieldCopy.Clone(v);
		_p = FieldCopy.Clone(v.P);
		_engine = FieldCopy.Clone(v.Engine);
		var wheels = new List<I76.Sim.Vehicles.Wheel>();
		// Main and middle wheels share one array in this order; Restore zips the live list in the
		// same order, so a changed wheel count would misalign.
		foreach (I76.Sim.Vehicles.Wheel w in v.Wheels.Concat(v.MiddleWheels).Select(FieldCopy.Clone))
		{
			wheels.Add(w);
		}

		_wheels = wheels.ToArray();
		_arms = v.Arms.Clone();
		Armory? a = v.Armory;
		if (a != null)
		{
			Armory of = a;
			int selected = a.Selected;
			bool link = a.Link;
			// Copied, so later edits to the live group list do not alter the baseline.
			int[] group = [.. a.Group];
			var weapons = new List<(Weapon Live, Weapon Copy)>();
			// Handguns that are not Weapon are skipped by OfType and so are never restored.
			foreach ((Weapon Live, Weapon Copy) m in a.Weapons.Concat(a.Handguns.OfType<Weapon>()).Select(w => ((Weapon)w, FieldCopy.Clone(w))))
			{
				weapons.Add(m);
			}

			_armory = new ArmoryState(of, selected, link, group, [.. weapons]);
		}

		if (v.Health is { } health)
		{
			int[] armour = [.. health.Armour];
			int[] chassis = [.. health.Chassis];
			int[] armourMax = [.. health.ArmourMax];
			int[] chassisMax = [.. health.ChassisMax];
			int[] armourMirror = [.. health.ArmourMirror];
			int[] chassisMirror = [.. health.ChassisMirror];
			// The order of the pools must match the live array built in Restore; pools are copied
			// element by element.
			int[][] pools = [armour, chassis, armourMax, chassisMax, armourMirror, chassisMirror];
			float roughCarry = health.RoughCarry;
			float[] coopCarry = [.. health.CoopCarry];
			var slots =
				new List<(Part Live, Part Copy)?>();
			// Empty slots stay null so Restore can clear a slot that was filled after capture.
			foreach ((Part Live, Part Copy)? s in health.Slots.Select(s => s is { } p ? (p, FieldCopy.Clone(p)) : ((Part, Part)?)null))
			{
				slots.Add(s);
			}

			_health = new DamageState(health, pools, roughCarry, coopCarry, [.. slots]);
		}

		if (combat != null)
		{
			// Whether a target existed is stored too, so Restore can remove a target added later.
			_hasTarget = combat.RadarTarget.TryGetValue(v, out _target);
		}

		_driver = driver;
		if (driver != null)
		{
			// The state is read once at capture; it is not cloned.
			_driverState = driver.State;
		}
	}

	/// <summary>Capture the posture; combat/driver are optional so tooling can snapshot bare
	/// Vehicle games.</summary>
	public static CarSnapshot Capture(Vehicle v, Combat? combat = null, Driver? driver = null)
	{
		return new CarSnapshot(v, combat, driver);
	}

	/// <summary>Restore the captured posture: the fields copy back through the live references
	/// (FieldCopy.Into), the damage slots re-seat their captured parts in captured order, and the
	/// radar target and driver state are put back.</summary>
	public void Restore(Combat? combat = null)
	{
		Vehicle car = Car;
		// Copying into the live objects keeps the references Combat and the driver hold valid.
		FieldCopy.Into(_body, car);
		FieldCopy.Into(_p, car.P);
		FieldCopy.Into(_engine, car.Engine);
		foreach ((I76.Sim.Vehicles.Wheel Live, I76.Sim.Vehicles.Wheel Copy) pair in
			car.Wheels.Concat(car.MiddleWheels).Zip(_wheels))
		{
			FieldCopy.Into(pair.Copy, pair.Live);
		}

		car.Arms.CopyFrom(_arms);
		if (_armory is { Of: { } armory, Selected: var selected, Link: var link, Group: { } group, Weapons: { } weaponList })
		{
			armory.Selected = selected;
			armory.Link = link;
			armory.Group.Clear();
			armory.Group.AddRange(group);
			foreach ((Weapon live, Weapon copy) in weaponList)
			{
				FieldCopy.Into(copy, live);
			}
		}

		if (_health is { Of: { } health, Pools: { } pools, RoughCarry: var rough, CoopCarry: { } carry } state)
		{
			int[][] live = [health.Armour, health.Chassis, health.ArmourMax, health.ChassisMax, health.ArmourMirror, health.ChassisMirror];
			for (int p = 0; p < live.Length; p++)
			{
				// CopyTo writes in place; a live pool shorter than the captured one throws.
				pools[p].CopyTo(live[p], 0);
			}

			health.RoughCarry = rough;
			carry.CopyTo(health.CoopCarry, 0);
			// Each snapshot part is paired with its live object, so a slot whose part was
			// swapped re-seats explicitly.
			for (int s = 0; s < state.Slots.Length; s++)
			{
				if (state.Slots[s] is { } slot)
				{
					FieldCopy.Into(slot.Copy, slot.Live);
				}

				// Put the captured live part back in its slot, or null, which drops any part
				// swapped in since capture.
				health.Slots[s] = state.Slots[s]?.Live;
			}
		}

		if (combat != null)
		{
			if (_hasTarget)
			{
				// The captured target reference comes back as is, even if that vehicle has changed
				// since.
				combat.RadarTarget[car] = _target!;
			}
			else
			{
				combat.RadarTarget.Remove(car);
			}
		}

		// Driver.State restores last.
		if (_driver != null)
		{
			_driver.State = _driverState;
		}
	}

	private sealed record ArmoryState(Armory Of, int Selected, bool Link, int[] Group, (Weapon Live, Weapon Copy)[] Weapons);

	private sealed record DamageState(VehicleDamage Of, int[][] Pools, float RoughCarry, float[] CoopCarry, (Part Live, Part Copy)?[] Slots);
}
