using System;
using System.Numerics;

namespace I76.Sim.Vehicles
{
    /// <summary>
    /// Values are single bits and combine with bitwise OR; bit 7 is the helicopter's Landed
    /// (HeliStep). The flags go as 32 bits into saves (VehicleSave) and onto the wire (CarState),
    /// so no bit is left.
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
        Honking = 1u << 21,
        /// <summary>A damage-state change waits for the end-of-frame latch pass.</summary>
        Update = 1u << 4,
        /// <summary>The death latch: set with Dead, cleared once the latch pass has run.</summary>
        Death = 1u << 8,
        Ignited = 1u << 14,
        Enabled = 1u << 17,
        EngineDestruction = 1u << 19,
        EngineReviving = 1u << 20,
        DestroyedChassis = 1u << 22,
        LotsOfGrip = 1u << 23,
        FarStepped = 1u << 24,
        TerrainContact = 1u << 25,
        TouchingGround = 1u << 26,
        GlancingTouch = 1u << 27,
        Nitro = 1u << 28,
        /// <summary>The car stands on a bridge deck.</summary>
        Bridged = 1u << 29,
        /// <summary>The car takes no damage.</summary>
        NotDestructible = 1u << 30,
        /// <summary>The car is towed; auto-reverse leaves it alone. Nothing in the sim tows yet.</summary>
        BeingTowed = 1u << 31,
        // The same bits under the names other callers use.
        FlagChopperDisabled = Disabled,
        Destroyed = Dead,
        InAir = Airborne,
        Drifting = Blending,
        EngineRunning = EngineOn,
        IgnitionStarted = Ignited,
        BlendingWithTerrain = Blending,
        Boost = Nitro,
        Oiled = NoGripOnLowSurface,
        SurfaceGrip = LoadBasedCornering,
        Wrecked = DestroyedChassis,
        /// <summary>The starter turns until the ignition timer runs out (DamageModel.Ignite).</summary>
        StarterCranking = Enabled,
        /// <summary>The death latch, while DamageModel.Timer keeps rolling the wreck's explosions.</summary>
        Explosion = Death,
        /// <summary>The play options' arcade physics on the player's car; death clears it.</summary>
        StrongVs1987 = LotsOfGrip,
        /// <summary>The "slide" and "blend" columns of the game's telemetry and input log.</summary>
        SideOfRoad = Sliding,
        LowGear = Blending,
    }
}
