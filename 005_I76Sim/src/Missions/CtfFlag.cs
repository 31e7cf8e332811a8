using System.Numerics;
using I76.Sim.Math;
using I76.Sim.Vehicles;

namespace I76.Sim.Missions;

/// <summary>
/// A flag base's hit volumes, offset from its stand: a bounds sphere, a base
/// sphere, and a centre that must enter the car's box grown by `Grow`.
/// </summary>
public readonly record struct CtfBase(Vector3 Origin, Vector3 Centre, float Radius,
    float Grow, Vector3 Bounds, float BoundsRadius)
{
    /// <summary>The stock base's volumes.</summary>
    public static readonly CtfBase Stock = new(new(0, .15f, 0), new(0, .15f, 0), 4, 4,
        new(0, 1.874f, 0), 4.376f);
}

/// <summary>One flag: its team, where it stands, and the runtime state.</summary>
public sealed class CtfFlag
{
    public const int Inactive = 0;   // its team has left the game
    public const int Home = 1;
    public const int Dropped = 2;
    public const int Captured = 3;
    public const int Carried = 4;

    public required int Number { get; init; }
    public required int Team { get; init; }
    public required Math.Double3 HomePos { get; init; }

    public int State { get; internal set; }
    public Math.Double3 Pos { get; internal set; }
    public MeleePlayer? Carrier { get; internal set; }

    /// <summary>Where the flag's base is met: where it lies when dropped, else at home.</summary>
    public Math.Double3 StubPos => State != Dropped ? HomePos : Pos;

    /// <summary>Whether a flag in this state stands at its base: not when dropped
    /// or carried.</summary>
    public static bool StandsAtHome(int state) => state != Dropped && state != Carried;

    /// <summary>This flag's base volumes: stock unless a mission gives its own.</summary>
    public CtfBase Base { get; init; } = CtfBase.Stock;
}

/// <summary>
/// Capture the flag: the flags and what becomes of them. Each flag belongs to a
/// team; an enemy's flag is taken at its base and scored by bringing it to a base
/// of the carrier's own team.
/// </summary>
public sealed class CtfGame
{
    /// <summary>Announcements of what becomes of the flags.</summary>
    public event Action<string>? Message;

    public static readonly string[] TeamNames = ["Red Dawn", "Gang Green", "Purple Reign", "Black Plague"];
    public List<CtfFlag> Flags { get; } = [];
    public Dictionary<int, int> TeamCaptures { get; } = [];
    public event Action<int, int>? Captured;   // carrier's team, the team robbed

    /// <summary>
    /// Team numbers outside 1 to 4 are clamped, so 0 reads as the first name and 7 as the last.
    /// </summary>
    public static string TeamName(int team) => TeamNames[System.Math.Clamp(team - 1, 0, 3)];
    /// <summary>Stock's colour rule: the flag named for a team belongs to it.</summary>
    public static int FlagTeam(int number) => System.Math.Clamp(number, 1, 4);

    /// <summary>Adds a flag standing at its home, with the stock base unless
    /// another is given.</summary>
    public void AddFlag(int number, Math.Double3 home, CtfBase? stand = null) =>
        Flags.Add(new() { Number = number, Team = FlagTeam(number), HomePos = home, Pos = home,
            Base = stand ?? CtfBase.Stock });

    public CtfFlag? Carried(MeleePlayer p) => Flags.FirstOrDefault(f => f.Carrier == p);

    /// <summary>A team with no player has no flag on the field; only living
    /// players touch the bases.</summary>
    public void Update(IReadOnlyList<MeleePlayer> players, Func<MeleePlayer, bool> alive, float dt)
    {
        foreach (var f in Flags)
        {
            var present = players.Any(p => p.Team == f.Team);
            // Only a flag at home leaves with its team. A carried or dropped flag stays where it
            // is until it is touched or its carrier is gone.
            if (!present && f.State == CtfFlag.Home) { f.State = CtfFlag.Inactive; Message?.Invoke("*** The " + TeamName(f.Team) + " team has left the game!"); }
            else if (present && f.State == CtfFlag.Inactive) Home(f, false);
            // A carried flag follows its carrier's car every frame.
            if (f.State == CtfFlag.Carried) { var c = f.Carrier; if (c != null) f.Pos = c.Car.Pos; }
        }
        foreach (var p in players)
        {
            if (!alive(p)) continue;
            // every base the car meets is touched, in the flags' order
            foreach (var f in Flags)
                if (MeetsBase(p.Car, f.StubPos, f.Base, dt)) Touch(p, f, players);
        }
    }

    /// <summary>Whether a car meets a flag's base over this frame: along its move its
    /// body sphere must come within reach of both the bounds sphere and the base
    /// sphere, and the base's centre must enter the car's grown box.</summary>
    public static bool MeetsBase(I76.Sim.Vehicles.Vehicle car, Math.Double3 stand, CtfBase b, float dt)
    {
        var rel = new Vector3((float)(stand.X - car.Pos.X), (float)(stand.Y - car.Pos.Y), (float)(stand.Z - car.Pos.Z));
        var (bodyC, bodyR) = car.ModelSphere ?? car.BodySphere();
        var ctr = car.Rot.ToWorld(bodyC);
        // Both sphere tests are cheap rejections made before the box test.
        if (!Closest(car.Vel, rel + b.Bounds - ctr, bodyR + b.BoundsRadius, dt)) return false;   // against its bounds
        if (!Closest(car.Vel, rel + b.Origin - ctr, bodyR + b.Radius, dt)) return false;         // against the base sphere
        // The point is taken relative to the car, so it moves with the reverse of the car's
        // velocity. The box's Y bounds use indices 1 and 3, unlike X and Z, which use 0 and 3.
        return Enters(car.Rot.ToLocal(rel + b.Centre),
            car.Rot.ToLocal(-car.Vel),
            new Vector3(car.BoxX[0], car.BoxY[1], car.BoxZ[0]) - new Vector3(b.Grow),
            new Vector3(car.BoxX[3], car.BoxY[3], car.BoxZ[3]) + new Vector3(b.Grow),
            dt);
    }

    /// <summary>Whether a sphere at offset `d0`, moving with `v`, comes within
    /// `reach` at its closest approach over the frame. One that does not move
    /// never does.</summary>
    static bool Closest(Vector3 v, Vector3 d0, float reach, float dt)
    {
        // A still car never meets a base, even when it is parked on one.
        if (v.X * v.X < 1e-8f && v.Y * v.Y < 1e-8f && v.Z * v.Z < 1e-8f) return false;
        var vv = v.LengthSquared();
        // When the speed is very small the closest time is taken as the frame's end. Otherwise it
        // is the time of closest approach, capped at dt. A negative time means the approach is
        // already behind, so the starting offset is used.
        var t = vv < 1e-4f ? dt : MathF.Min(Vector3.Dot(v, d0) / vv, dt);
        return (t > 0 ? d0 - v * t : d0).LengthSquared() <= reach * reach;
    }

    /// <summary>Whether a point moving with `v` enters a box from outside within
    /// `dt`: the axes' entry intervals must overlap and the entry fall inside the
    /// frame; on an axis it does not move along, it must already lie within.</summary>
    static bool Enters(Vector3 p, Vector3 v, Vector3 min, Vector3 max, float dt)
    {
        float tMin = float.MinValue, tMax = float.MaxValue;
        for (int i = 0; i < 3; i++)
        {
            if (MathF.Abs(v[i]) < 1e-4f)
            {
                if (p[i] < min[i] || p[i] > max[i]) return false;
                continue;
            }
            float t0 = (min[i] - p[i]) / v[i], t1 = (max[i] - p[i]) / v[i];
            if (t0 > t1) (t0, t1) = (t1, t0);
            tMin = MathF.Max(tMin, t0); tMax = MathF.Min(tMax, t1);
        }
        // The entry time must fall within [0, dt], so a point that is already inside the box at
        // the start does not count as entering.
        return tMin <= tMax && tMax >= 0 && tMin >= 0 && tMin <= dt;
    }

    void Touch(MeleePlayer p, CtfFlag stub, IReadOnlyList<MeleePlayer> players)
    {
        if (p.Team != stub.Team)
        {
            // A player carries at most one flag, and a flag can be taken only from home or where
            // it was dropped.
            if (Carried(p) == null && stub.Carrier == null &&
                stub.State is CtfFlag.Home or CtfFlag.Dropped)
            {
                stub.State = CtfFlag.Carried; stub.Carrier = p;
                Message?.Invoke("*** " + TeamName(stub.Team) + "'s flag has been taken!");
            }
        }
        else if (Carried(p) is { } c)
        {
            Home(c, false);
            TeamCaptures[p.Team] = TeamCaptures.GetValueOrDefault(p.Team) + 1;
            foreach (var q in players)
            {
                // A capture adds a kill for every member of the scoring team and a death for every
                // member of the robbed team.
                if (q.Team == p.Team) q.Kills++;
                else if (q.Team == c.Team) q.Deaths++;
            }
            Message?.Invoke($"*** Team {TeamName(p.Team)} has captured {TeamName(c.Team)}'s flag!");
            Captured?.Invoke(p.Team, c.Team);
        }
    }

    void Home(CtfFlag f, bool announce)
    {
        f.State = CtfFlag.Home; f.Carrier = null; f.Pos = f.HomePos;
        if (announce) Message?.Invoke("*** " + TeamName(f.Team) + "'s flag has been returned to its base!");
    }

    /// <summary>Its carrier is gone: the flag is returned to its base.</summary>
    public void CarrierGone(MeleePlayer p)
    {
        var f = Carried(p);
        if (f != null) Home(f, true);
    }
}
