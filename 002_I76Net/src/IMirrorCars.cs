using I76.Sim.Session;
using I76.Sim.Vehicles;

namespace I76.Net;

/// <summary>How a mirror builds the cars it is told about.</summary>
public interface IMirrorCars
{
    Vehicle Build(int serial, string def, bool human);

    void Rebuild(Vehicle v, Vehicle fresh, bool human);

    /// <summary>
    /// Does nothing by default, so an implementation only overrides it when it has setup to do.
    /// </summary>
    public void Prepare(SimSession session) { }
}
