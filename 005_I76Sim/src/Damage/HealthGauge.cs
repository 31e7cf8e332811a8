using I76.Sim.Vehicles;

namespace I76.Sim.Damage;

/// <summary>
/// Player HUD health: helicopter state wins, then a parked emplacement,
/// else the vehicle's damage model (1.0 when it has none).
/// </summary>
public static class HealthGauge
{
    public static float Fraction(Vehicle v)
    {
        if (v.Heli is { } h) return h.HealthPercent / 100f;
        // The floor of 1 on the maximum keeps a zero MaxHp from dividing by zero.
        if (v.Emplacement is { } e) return e.Hp / (float)System.Math.Max(1, e.MaxHp);
        return v.Health?.GaugeFraction() ?? 1f;
    }
}
