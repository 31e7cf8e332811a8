using System.Numerics;
using I76.Sim.Vehicles;

namespace I76.Sim.Trip
{
    /// <summary>
    /// Numbering starts at one, so zero is no named state.
    /// </summary>
    public enum PartState
    {
        Car = 1,
        Van = 2,
        Repair = 3,
        Field = 4,
        /// <summary>Salvage carried off the field, not yet in the van.</summary>
        Bag = 5,
        /// <summary>The garage's names: parts left blown on the field, and parts reserved for the car (fitted).</summary>
        Blown = Field, Reserved = Car,
    }

    /// <summary>
    /// Zero-based values, ordered front to rear.
    /// </summary>
    public enum Axle
    {
        Front = 0,
        Middle = 1,
        Rear = 2
    }
}
