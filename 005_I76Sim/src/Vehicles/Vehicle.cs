/*
 * Declares a vehicle's loadout record, its contact record, and the Vehicle object. Vehicle holds
 * pose, motion, control inputs, wheels and body box. Its optional Heli and Emplacement states
 * decide which kind of object it is.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using I76.Formats.Imaging;
using I76.Sim.Damage;
using I76.Sim.Math;
using I76.Sim.Weapons;

namespace I76.Sim.Vehicles;

/// <summary>
/// A vehicle's loadout: the definition files, engine, suspension, brakes and specials.
/// </summary>
public sealed record Loadout(string[] Wdf, int Engine, int Suspension, int Brakes, int[] Specials);

/// <summary>
/// A contact record: the hit flag, the struck object with its mass and velocity, the impact
/// time and world point, the relative velocity, the surface normal and the hit node.
/// </summary>
public struct Contact
{
    public bool Hit;
    public object? Other;
    public float OtherMass;
    public Vector3 OtherVel;
    public float T;
    public Vector3 C;
    public Vector3 RelVel;
    public Vector3 N;
    public int? Node;
    /// <summary>
    /// Only the hit flag, struck object, normal, mass and velocity are reset. T, C, RelVel and Node
    /// keep their old values.
    /// </summary>
    public void Clear() { Hit = false; Other = null; N = default; OtherMass = 0; OtherVel = default; }
}

/// <summary>
/// A vehicle instance.
/// </summary>
public sealed class Vehicle
{
    public VehicleParams P = new();
    public Engine Engine = new();
    public Wheel FrontRight = new(), FrontLeft = new(), RearRight = new(), RearLeft = new();
    public Wheel? MiddleRight, MiddleLeft;
    /// <summary>
    /// Slots 2 and 3 return null on a vehicle without middle wheels. Any slot outside 0–5 also
    /// returns null.
    /// </summary>
    public Wheel? WheelAt(int slot) => slot switch
    {
        0 => FrontRight, 1 => FrontLeft, 2 => MiddleRight, 3 => MiddleLeft, 4 => RearRight, 5 => RearLeft, _ => null,
    };
    public IEnumerable<Wheel> Wheels { get { return [FrontRight, FrontLeft, RearRight, RearLeft]; } }
    /// <summary>
    /// This yields the middle pair only when both are set, so a vehicle with just one of them
    /// contributes none.
    /// </summary>
    public IEnumerable<Wheel> MiddleWheels { get { if (MiddleRight != null && MiddleLeft != null) return [MiddleRight, MiddleLeft]; return []; } }
    public string? Definition;
    public CarPaint? Paint;
    public int EngineNumber;
    public IgnitionRow? Ignition;
    public bool HornLoops;
    public Double3 Pos;
    public Vector3 Vel, AngVel, Accel;
    public float Speed;
    public Rows Rot = Rows.Identity;
    public Vector3 GroundNormal = new(0, 1, 0);
    public float NormalLoad = 9.8f;
    public float Gear = 1;
    public int DriveState = (int)DriveControls.ManualAutomatic;
    public VehicleFlags Flags = VehicleFlags.EngineOn;
    /// <summary>
    /// Each axis has four edges. BodySphere uses X and Z entries 0 and 3 with Y entries 1 and 3.
    /// Corners sits at the midpoint of Y entries 1 and 2, which is 0.65 by default.
    /// </summary>
    public float[] BoxX = { -0.9f, -0.5f, 0.5f, 0.9f }, BoxY = { 0, 0.3f, 1.0f, 1.4f }, BoxZ = { -2.1f, -1.0f, 0.5f, 2.0f };
    private float Ym => (BoxY[1] + BoxY[2]) * 0.5f;
    public float Steer;
    public float Throttle;
    public int Handbrake;
    public int Unk_0xf4;
    public CrewArms Arms = new();
    public int StartEngineKey;
    public int Surface;
    public float HeightAboveGround, GroundHeight;
    public (Vector3, float)? ModelSphere;
    public Contact Rec;
    public Armory? Armory;
    public VehicleDamage? Health;
    public VehicleBuild? Build;
    /// <summary>Body bounding sphere, from BoxX/BoxY/BoxZ.</summary>
    public (Vector3 origin, float radius) BodySphere()
    {
        // With the default box the centre is (0, 0.85, -0.05). Every extreme corner lies about
        // 2.305 away, so the radius comes to about 2.405.
        var o = new Vector3((BoxX[0] + BoxX[3]) / 2, (BoxY[1] + BoxY[3]) / 2, (BoxZ[0] + BoxZ[3]) / 2);
        float r = 0;
        foreach (var x in new[] { BoxX[0], BoxX[3] })
            foreach (var y in new[] { BoxY[1], BoxY[3] })
                foreach (var z in new[] { BoxZ[0], BoxZ[3] }) r = MathF.Max(r, Vector3.Distance(o, new Vector3(x, y, z)));
        return (o, r + 0.1f);
    }
    /// <summary>
    /// Speeds at or under 0.0001 give 1e30 instead of dividing by zero or a near-zero value.
    /// </summary>
    public float InvSpeed => Speed <= 0.0001f ? 1e30f : 1f / Speed;
    /// <summary>
    /// The corners run round the footprint in order: (x0,z0), (x3,z0), (x3,z3), then (x0,z3).
    /// </summary>
    public Vector3[] Corners => new[]{new Vector3(BoxX[0],Ym,BoxZ[0]),new Vector3(BoxX[3],Ym,BoxZ[0]),
        new Vector3(BoxX[3],Ym,BoxZ[3]),new Vector3(BoxX[0],Ym,BoxZ[3])};
    /// <summary>
    /// UprightReset.Can accepts only class 1.
    /// </summary>
    public uint ObjectClass = 1;
    public bool IsHeli => Heli != null;
    public bool IsEmplacement => Emplacement != null;

    public Loadout? Loadout;
    public float Timer;
    public bool Wreck;
    public int NetId;
    /// <summary>
    /// UprightReset.Apply increments this after every reset.
    /// </summary>
    public int NetGeneration;

    /// <summary>
    /// HeliStep.Setup creates this state. A non-null value is what makes IsHeli true.
    /// </summary>
    public HeliState? Heli;
    public EmplacementState? Emplacement;
}
