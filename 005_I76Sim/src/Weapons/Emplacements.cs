using I76.Sim.Vehicles;

namespace I76.Sim.Weapons;

/// <summary>The gun emplacements: each one switched on turns on the nearest player-side car in reach and fires at it.</summary>
public static class Emplacements
{
    public static void Frame(SimWorld world, Combat combat, bool network)
    {
        foreach (var v in world.Vehicles)
        {
            if (v.Emplacement is not { Enabled: not 0 } || v.Armory is not { } a || !Combat.IsLive(v)) continue;
            // In a network game every human is a target; otherwise the player's side.
            var target = world.Vehicles
                .Where(o => o != v && Combat.IsLive(o) && (network ? world.IsHuman(o) : world.IsPlayerSide(o)))
                .OrderBy(o => (o.Pos.ToVector3() - v.Pos.ToVector3()).LengthSquared())
                .FirstOrDefault();
            combat.RadarTarget[v] = target;
            if (target is null) continue;
            foreach (var w in a.Weapons)
                if (w.Hp > 0 && combat.AiShouldFire(v, target, w, 1f, 1f)) w.Trigger = true;
        }
    }
}
