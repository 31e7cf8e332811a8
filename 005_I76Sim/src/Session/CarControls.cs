using I76.Sim.Vehicles;

namespace I76.Sim.Session;

/// <summary>
/// The held driver state of a tick (<see cref="CarInput.Buttons"/>). Bits 0 to 3 are the driving
/// keys; bit 6+i is hardpoint i (<see cref="CarInput.Hardpoint"/>). Several members are the same bit
/// under the names different callers use.
/// </summary>
[Flags]
public enum CarButtons : uint
{
    None = 0,
    ThrottleUp = 1u << 0, Up = ThrottleUp,
    ThrottleDown = 1u << 1, Down = ThrottleDown,
    SteerLeft = 1u << 2, Left = SteerLeft,
    SteerRight = 1u << 3, Right = SteerRight,
    ETB = 1u << 4,
    Fire = 1u << 5, Weapon = Fire,
    Hardpoint1 = 1u << 6,
    Hardpoint2 = 1u << 7,
    Hardpoint3 = 1u << 8,
    Hardpoint4 = 1u << 9,
    Hardpoint5 = 1u << 10,
    Horn = 1u << 11,
    RaiseRightArm = 1u << 12, MachineGunFire = RaiseRightArm,
    TimeBased = 1u << 13,
    Cockpit = 1u << 14, MachineGun = Cockpit,
    /// <summary>The axes carry the steer and throttle (the 0x8000 button a peer's input needs for them, InputQueue.Check).</summary>
    Analog = 1u << 15, Special1 = Analog, Trigger = Analog,
    RaiseLeftArm = 1u << 16, TurretFire = RaiseLeftArm,
}

/// <summary>
/// One-shot presses of a tick (<see cref="CarInput.Commands"/>). <see cref="CommandQueue"/> walks the
/// bits up from <see cref="Reverse"/>, so Reverse is the lowest.
/// </summary>
[Flags]
public enum CarCommands : uint
{
    None = 0,
    Reverse = 1u << 0,
    ShiftUp = 1u << 1,
    ShiftDown = 1u << 2,
    Start = 1u << 3,
    Lights = 1u << 4,
    CycleWeapon = 1u << 5,
    CycleWeaponPrev = 1u << 6,
    WeaponLinkToggle = 1u << 7,
    // The bits a peer may send are InputQueue.Commands (0x1E0FFCFF); the skip is 0x200. The
    // local-only commands (developer, poem, radar camera, cheats) take the bits outside it.
    SkipLatch = 1u << 9,
    Special1 = 1u << 10,
    Special2 = 1u << 11,
    Special3 = 1u << 12,
    Target = 1u << 13,
    NextTarget = 1u << 14,
    PrevTarget = 1u << 15,
    FrontalTarget = 1u << 16,
    ResetTarget = 1u << 17,
    RadarRange = 1u << 18,
    RadarRangeReset = 1u << 19,
    Poetry = 1u << 20,
    RadarCameraToggle = 1u << 21,
    CheatGetDown = 1u << 22,
    CheatFlatFL = 1u << 23,
    CheatFlatFR = 1u << 24,
    ResetUpright = 1u << 25,
    SelfDestruct = 1u << 26,
    Stamper = 1u << 27,
    ForcedStamp = 1u << 28,
    /// <summary>A dead driver's ask to come back: the forced command a dead bot driver sends, a peer's like it.</summary>
    RaiseDead = ForcedStamp,
    CheatFlatRL = 1u << 29,
    CheatFlatRR = 1u << 30,
}

/// <summary>The cheat words of <see cref="CheatTyper"/>.</summary>
public enum Cheat
{
    None,
    WiggleBurger, Wiggle = WiggleBurger,
    Freelance,
    GetDown,
    FlatFrontLeft,
    FlatFrontRight,
    FlatBackLeft,
    FlatBackRight,
    ThirdNostril,
}

/// <summary>A driver's key hold times (seconds) for <see cref="KeyRamp"/>.</summary>
public struct DriverState
{
    public float HoldUp, HoldDown, HoldLeft, HoldRight;
}

/// <summary>The car's state flags under the names the session's callers read them by.</summary>
public static class CarFlags
{
    public const VehicleFlags Death = VehicleFlags.Dead;
    public const VehicleFlags EngineRunning = VehicleFlags.EngineOn;
    public const VehicleFlags EngineDestroyed = VehicleFlags.EngineDestruction;
}
