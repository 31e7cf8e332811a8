using System.Globalization;
using System.Numerics;
using I76.Sim.Vehicles;

namespace I76.Sim.Missions;

/// <summary>The settings a co-op mission is started with.</summary>
public sealed record CoopSetup(
    IReadOnlyList<string?> Cars)                 // one per human slot
{
    public float RespawnDelay { get; init; } = 5f;
    public float DamageFactor { get; init; } = 1f;                     // 0.5 / 0.75 / 1 / 1.5
    public int ExtraEnemies { get; init; }                        // 0-3
    public bool RollingStart { get; init; }

    /// <summary>The four values the damage factor may take.</summary>
    public static readonly float[] DamageFactors = { 0.5f, 0.75f, 1f, 1.5f };

    // Accepts an optional leading 'x'; anything that is not one of DamageFactors is refused.
    public static float? ParseDamageFactor(string s)
    {
        // A leading 'x' is trimmed, so "x1.5" reads as 1.5; parsing is culture-invariant, so a
        // comma decimal is refused. The parsed value must equal an entry exactly, and 0.75 and 1.5
        // are exact in binary, so "0.75" matches.
        if (!float.TryParse(s.TrimStart('x', 'X'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var f)
            || Array.IndexOf(DamageFactors, f) < 0) return null;
        return f;
    }

    public const int MaxExtraEnemies = 3;

    /// <summary>
    /// Every slot starts with a null car, so Of(2) gives two empty slots.
    /// </summary>
    public static CoopSetup Of(int humans) => new(Enumerable.Repeat<string?>(null, humans).ToList());
}

/// <summary>One human in a CoopGroup.</summary>
public sealed class CoopSeat
{
    public required int Index { get; init; }
    public required Entity Entity { get; init; }
    public Vehicle Car => Entity.Vehicle;
    public required string CarFile { get; set; }
    /// <summary>
    /// Null when no respawn is pending.
    /// </summary>
    public float? RespawnAt { get; internal set; }
    public int Deaths { get; internal set; }

    // Whether the player is still in the session.
    public bool Present { get; internal set; } = true;

    /// <summary>Present, and the entity is neither dead nor removed.</summary>
    public bool Alive => Present && !Entity.Dead && !Entity.Removed;
}

/// <summary>Something that happened to a seat, reported through CoopGroup.Happened.</summary>
public abstract record CoopEvent(int Seat);

public sealed record CoopRespawned(int Seat, CoopReturn Why, int Beside) : CoopEvent(Seat);
public sealed record CoopLeaveWarning(int Seat, string Sound, int Priority) : CoopEvent(Seat);

/// <summary>The humans playing one mission together.</summary>
public sealed class CoopGroup
{
    public IReadOnlyList<CoopSeat> Seats { get; }
    public float RespawnDelay { get; }
    public int ExtraEnemies { get; init; }
    internal Func<string, Vehicle>? BuildEnemy { get; init; }
    public event Action<Vehicle, string>? Spawned;
    internal void RaiseSpawned(Vehicle v, string def) => Spawned?.Invoke(v, def);
    public bool RollingStart { get; init; }
    internal Func<string, int, Vehicle> Build { get; }
    public event Action<CoopEvent>? Happened;
    internal IReadOnlyList<IReadOnlyList<Vector3>>? Paths { get; init; }

    internal CoopGroup(IReadOnlyList<CoopSeat> seats, float respawnDelay,
        Func<string, int, Vehicle> build)
    {
        Seats = seats;
        RespawnDelay = respawnDelay;
        Build = build;
    }

    internal void Raise(CoopEvent e) => Happened?.Invoke(e);

    internal bool LeadMoved, WasCutscene;

    /// <summary>The index of the first seat that is still alive, or 0 if none is.</summary>
    public int LeadSeat
    {
        // Seats is walked in order, so the lowest-listed live seat leads. When no seat is alive, 0
        // is returned even though seat 0 may be dead or gone.
        get { foreach (var s in Seats) if (s.Alive) return s.Index; return 0; }
    }

    public CoopSeat? SeatOf(object o)
    {
        // Matches either the seat's entity itself or, for a vehicle, the vehicle that entity
        // holds, by reference. The first matching seat wins, and null is returned when none
        // matches.
        foreach (var s in Seats) if (s.Entity == o || (o is Vehicle v && ReferenceEquals(s.Entity.Vehicle, v))) return s;
        return null;
    }
}
