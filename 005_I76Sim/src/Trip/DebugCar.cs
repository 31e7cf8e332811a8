using I76.Formats.Bwd2;
using I76.Formats.Vfs;

namespace I76.Sim.Trip;

/// <summary>The developer's OP car: a stock car given the catalogue's best engine, suspension, brakes and
/// tyres (the most hit points), the heaviest gun each hardpoint of its body takes, and armour 150 a zone.</summary>
public static class DebugCar
{
    public const int Armour = 150;

    public static TripCar Build(TripCar car, PartsDatabase db, AssetVfs vfs)
    {
        PartDef? Best(int type) => db.Parts.Where(p => p.Type == type && !p.IsEmpty).MaxBy(p => p.MaxHp);
        car.Engine = Best(PartsDatabase.TypeEngine)?.Ordinal ?? car.Engine;
        car.Suspension = Best(PartsDatabase.TypeSusp)?.Ordinal ?? car.Suspension;
        car.Brakes = Best(PartsDatabase.TypeBrake)?.Ordinal ?? car.Brakes;
        if (Best(PartsDatabase.TypeWheel) is { } tyre) car.Wdf = [tyre.Stem, tyre.Stem, tyre.Stem];
        Array.Fill(car.Armour, Armour);
        var hardpoints = vfs.TryRead(car.Vdf) is { } vdf ? Hardpoint.Read(new Bwd2File(vdf)) : [];
        car.Weapons = [.. hardpoints.Select(h => ((int)h.Id, ChassisRules.WeaponsFor(db, ChassisRules.WeaponSlot((int)h.Id, h),
            vfs.Install.IsNitro, false).MaxBy(p => p.Weight)?.Stem ?? "null"))];
        return car;
    }
}
