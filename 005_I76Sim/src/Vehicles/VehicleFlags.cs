using System;
using System.Numerics;

namespace I76.Sim.Vehicles
{
    /// <summary>
    /// Values are single bits and combine with bitwise OR; bits 4, 7, 8, 14, 17, 19 and 20 are
    /// unassigned here.
    /// </summary>
    [Flags]
    public enum VehicleFlags : uint
    {
        EngineOn = 1u << 0,
        Sliding = 1u << 1,
        Airborne = 1u << 2,
        Lights = 1u << 6,
        Started = 1u << 3,
        Dead = 1u << 5,
        JustLanded = 1u << 9,
        NoGripOnLowSurface = 1u << 10,
        TurboDrive = 1u << 11,
        /// <summary>
        /// Members are not in bit order, so check shifts before adding one.
        /// </summary>
        Jamming = 1u << 18,
        CommandedYaw = 1u << 12,
        Blending = 1u << 13,
        LoadBasedCornering = 1u << 16,
        Disabled = 1u << 15,
        Honking = 1u << 21
    }
}
