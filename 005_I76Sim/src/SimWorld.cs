/*
 * Saves and restores the world's tick state and its computer drivers' tuning for a mission that is
 * rebuilt before loading. AuditFields sorts every member into saved, structural or transient. Save
 * writes four scalars and then the AI riders. Load must read the same values in the same order.
 * Destination callbacks are never written, so the rebuilt mission has to supply them again.
 */
using I76.Sim.Ai;
using I76.Sim.Collision;
using I76.Sim.Math;
using I76.Sim.Missions;
using I76.Sim.Rng;
using I76.Sim.Save;
using I76.Sim.Terrain;
using I76.Sim.Vehicles;

namespace I76.Sim;

public sealed partial class SimWorld
{
    /// <summary>
    /// The fields of the world and of its vehicle step. Each one is declared
    /// as saved, structural or transient.
    /// </summary>
    internal static void AuditFields(SaveAudit a)
    {
        a.For<SimWorld>().Saved(nameof(Vehicles), nameof(Player), nameof(Humans), nameof(Step), nameof(Ai), nameof(Time), nameof(CameraRange))
         .Structural("the mission build's ground and rand stream (whose seed the session saves)", nameof(Ground), nameof(Rand))
         .Structural("the session's options", nameof(Far))
         .Structural("the mission build's co-op flag", nameof(Coop))
         .Structural("the damage model's and the game layer's hooks, set again by the build and the host",
             nameof(CarContact), nameof(External), nameof(HeliDamage), nameof(ExternalFrame))
         .Structural("the script host's camera, saved with the host", nameof(Scene));
        a.For<VehicleStep>().Saved(nameof(VehicleStep.FrameDelta), nameof(VehicleStep.Wrecked))
         .Structural("the mission build's ground, rand stream and damage model", "ground", "rand", nameof(VehicleStep.Damage), nameof(VehicleStep.ExternalContacts))
         .Structural("the session's options, set by the build", nameof(VehicleStep.NetSession))
         .Structural("the session's cut-scene test, set by the session", nameof(VehicleStep.ScriptDrives))
         .Transient("a per-tick output (sounds, the views), cleared at the next tick",
             nameof(VehicleStep.ObjectHits), nameof(VehicleStep.Impacts), nameof(VehicleStep.CarHits), nameof(VehicleStep.Landings), nameof(VehicleStep.DriveOns), nameof(VehicleStep.Honks));
    }

    internal void Save(SaveWriter w)
    {
        // Load reads these four values back in exactly this order, so a change on one side must be
        // matched on the other.
        w.F32(Time);
        w.F32(CameraRange);
        w.F32(Step.FrameDelta);
        w.Bool(Step.Wrecked);

        // AI riders ordered by net id, because the dictionary's own
        // enumeration order is not stable.
        var cars = Ai.OrderBy(kv => kv.Key.NetId).ToList();
        // The count is written first so that Load knows how many car records follow.
        w.VarU((ulong)cars.Count);
        // Only the AI block's five tuning values follow each car; the destination delegate is
        // skipped.
        foreach (var (v, (ai, _)) in cars)
        {
            w.Car(v);
            w.F32(ai.Skill);
            w.F32(ai.AccelFactor);
            w.F32(ai.CommandSpeed);
            w.F32(ai.FireAccuracy);
            w.F32(ai.FireSkill);
        }
    }

    internal void Load(SaveReader r)
    {
        Time = r.F32();
        CameraRange = r.F32();
        Step.FrameDelta = r.F32();
        Step.Wrecked = r.Bool();
        // Every rider in the snapshot must exist in the rebuilt mission.
        // A rebuilt rider that the snapshot does not list is dropped.
        var keep = new HashSet<Vehicle>();
        // The count read here is bounded by the 1 << 24 passed to Count.
        for (int n = r.Count(1 << 24); n > 0; n--)
        {
            var v = r.Car();
            // A listed car with no AI entry aborts the load, but only after the four scalars above
            // have already been assigned.
            if (!Ai.TryGetValue(v, out var rider))
                throw r.Mismatch($"car {v.NetId:x} is AI-driven in the snapshot, not in the rebuilt mission");
            rider.Ai.Skill = r.F32();
            rider.Ai.AccelFactor = r.F32();
            rider.Ai.CommandSpeed = r.F32();
            rider.Ai.FireAccuracy = r.F32();
            rider.Ai.FireSkill = r.F32();
            keep.Add(v);
        }
        // The keys are copied with ToList before removal, because removing from the dictionary
        // while enumerating it would throw. For example, if the rebuilt cars are A, B and C and
        // the snapshot lists A and C, then B loses its driver and Frame no longer steers it.
        foreach (var stale in Ai.Keys.Where(v => !keep.Contains(v)).ToList())
            Ai.Remove(stale);
    }
}
