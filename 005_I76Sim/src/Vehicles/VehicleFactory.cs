using I76.Formats;
using I76.Formats.Bwd2;
using I76.Formats.Vfs;
using I76.Sim.Damage;
using I76.Sim.Trip;
using I76.Sim.Weapons;

namespace I76.Sim.Vehicles;

/// <summary>
/// Builds a vehicle from its files: the car's .vcf (VCFC: body .vdf, engine, suspension, brakes,
/// armour, chassis; SPEC specials; WEPN weapons) and the body's .vdf (VDFC: name, class at +20,
/// mass at +48; WLOC wheel mounts; HLOC hardpoints) and the axles' tyres' .wdf (WDFC: hit points at +40,
/// grip at +44).
/// </summary>
public static class VehicleFactory
{
    /// <summary>The hit points of a wheel, the engine, the brakes and the suspension of a fresh car.</summary>
    public const int WheelHp = 100, EngineHp = 150, BrakeHp = 100, SuspensionHp = 100;

    /// <summary>A car from its .vcf, its configuration kept as its <see cref="Vehicle.Loadout"/>. <paramref name="melee"/>:
    /// built for a melee; <paramref name="requested"/>: the car the player chose; <paramref name="armed"/>: its weapons are
    /// mounted.</summary>
    public static Vehicle Create(AssetVfs vfs, string vcf, bool melee, bool requested, bool armed)
    {
        var data = vfs.Read(vcf);
        var car = TripCar.FromVcf(data);
        var v = new Vehicle { Definition = vcf, EngineNumber = car.Engine };
        Bwd2File? vdf = vfs.TryRead(car.Vdf) is { } vb ? new Bwd2File(vb) : null;
        if (vdf?.First("VDFC") is { } dfc)
        {
            uint cls = dfc.PayloadSize >= 24 ? Bin.U32(vdf.Data, dfc.PayloadOffset + 20) : 0;
            if (cls != 0) v.ObjectClass = cls;
            if (dfc.PayloadSize >= 52 && Bin.F32(vdf.Data, dfc.PayloadOffset + 48) is var mass and > 0) { v.P.Mass = mass; v.P.DriveScale = 1f / mass; }
        }
        // The wheels stand where the body's WLOC puts them; a slot with no offset has no wheel (the middle pair).
        if (vdf is not null)
            foreach (var loc in vdf.Locations().Where(l => l.Tag == "WLOC"))
            {
                var t = loc.Transform.Translation;
                var at = new System.Numerics.Vector3(t[0], t[1], t[2]);
                if (at == System.Numerics.Vector3.Zero) continue;
                var w = loc.Index switch
                {
                    2 => v.MiddleRight ??= new Wheel(), 3 => v.MiddleLeft ??= new Wheel(),
                    _ => v.WheelAt(loc.Index),
                };
                if (w is null) continue;
                w.Offset = at;
                w.InitSuspension();
            }
        if (v.MiddleRight is null != (v.MiddleLeft is null)) v.MiddleRight = v.MiddleLeft = null;
        // The axles present (front, middle when there is one, rear) take their own tyre files; an
        // axle whose file is missing or "null" takes the tyres before it.
        int[] wheelHp = [WheelHp, WheelHp, WheelHp];
        int[] axles = v.MiddleRight is null ? [0, 2] : [0, 1, 2];
        float grip = 1f;
        int hp = WheelHp;
        for (int i = 0; i < axles.Length; i++)
        {
            if (vfs.TryRead(car.Wdf[axles[i]]) is { } wb && new Bwd2File(wb).First("WDFC") is { PayloadSize: >= 48 } wdfc)
            {
                hp = Bin.I32(wb, wdfc.PayloadOffset + 40);
                grip = Bin.F32(wb, wdfc.PayloadOffset + 44);
            }
            int axle = axles[i];
            wheelHp[axle] = hp;
            foreach (var w in new[] { v.WheelAt(2 * axle), v.WheelAt(2 * axle + 1) }) if (w is not null) w.Grip = grip;
        }
        var wheels = v.Wheels.Concat(v.MiddleWheels).ToList();
        if (wheels.Any(w => w.Offset != default))
        {
            v.P.Track = wheels.Max(w => w.Offset.X) - wheels.Min(w => w.Offset.X);
            v.P.Wheelbase = wheels.Max(w => w.Offset.Z) - wheels.Min(w => w.Offset.Z);
        }
        if (armed && vdf is not null) v.Armory = Armory.Create(vfs, new Bwd2File(data), vdf);
        v.Build = new VehicleBuild(car.Armour, car.Chassis, wheelHp, EngineHp, BrakeHp, SuspensionHp, 1f,
            car.Specials.Where(s => s != 0).ToList());
        v.Loadout = new Loadout(car.Wdf, car.Engine, car.Suspension, car.Brakes, car.Specials);
        return v;
    }

    /// <summary>Gives a human driver's car its two sidearms, mounted on its body's nodes.</summary>
    public static void AddDriverHandguns(AssetVfs vfs, string vcf, Vehicle car)
    {
        if (vfs.TryRead(vcf) is not { } data) return;
        var vdfName = TripCar.FromVcf(data).Vdf;
        if (vfs.TryRead(vdfName) is not { } vdf) return;
        car.Armory ??= new Armory();
        car.Armory.AddHandguns(new Bwd2File(vdf), true, true);
    }

    /// <summary>The parts database's component id of a car file's engine number (the same number).</summary>
    public static int EngineCompId(AssetVfs vfs, int engine) => engine;

    /// <summary>The engine loop of an engine number, "engN.wav", when the install has it.</summary>
    public static string? EngineSound(AssetVfs vfs, int engine) =>
        $"eng{engine}.wav" is var f && vfs.Exists(f) ? f : null;

    /// <summary>Whether an engine's loop follows the revs: every engine with a loop.</summary>
    public static bool EngineRevable(AssetVfs vfs, int engine) => EngineSound(vfs, engine) is not null;

    /// <summary>The horn of an engine number, "hornN.wav", when the install has it.</summary>
    public static string? HornSound(AssetVfs vfs, int engine) =>
        $"horn{engine}.wav" is var f && vfs.Exists(f) ? f : null;
}
