namespace I76.Net;

public sealed partial class ClientWorld
{
    /// Every car one frame on: its track gives the pose to draw, its newest state is laid on the
    /// vehicle once, and the vehicle stands where it is drawn. The own car is the prediction's
    /// unless the snapshots drive it.
    void StepCars(double dt)
    {
        var ts = (float)Session.TickSeconds;
        var p = Prediction;
        // Nearby cars are drawn at the present the own car is predicted at, not behind it.
        CarTrack.Present? present = NearAtPresent && p is { Ready: true }
            ? new CarTrack.Present(p.PresentTick(InputAlpha), p.Pose(InputAlpha).Pos) : null;
        foreach (var m in Cars.Values)
        {
            bool own = m.Info.Serial == OwnSerial;
            if (own && Predicted && !OwnFromSnapshots) { m.Present = true; continue; }
            m.Drawn = m.Track.Step(RenderTick, dt / ts, ts, own ? null : present);
            m.Present = m.Drawn is not null;
            if (m.Drawn is not { } d || (m.Track.B ?? m.Track.A) is not { } now) continue;
            bool first = m.PoseFrom is null;
            Pose(m, now);
            if (!ReferenceEquals(m.Applied, now)) { now.ApplyTo(m.Vehicle); m.Applied = now; }
            // A car first seen already a wreck (one a joiner finds) is wrecked here as its killing wrecked it for the others.
            if (first && (m.Vehicle.Flags & I76.Sim.Vehicles.VehicleFlags.Destroyed) != 0)
                Setup.Damage.Events.Add(new I76.Sim.Damage.VehicleKilled(m.Vehicle, (m.Vehicle.Flags & I76.Sim.Vehicles.VehicleFlags.IgnitionStarted) != 0));
            (m.Vehicle.Rot, m.Vehicle.Pos) = d;
            SurfaceUnder(m.Vehicle);
        }
    }
}
