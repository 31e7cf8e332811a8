/*
 * Encodes and decodes the server's answer to a joining client: the assigned slot, arena, match
 * rules, car list, destroyed structures, map fingerprint hints and optional co-op data. Write
 * emits fields in a fixed order and Read consumes them in that same order, so a new field must go
 * at the same position in both, with the additive flags last. Read checks counts, hash length,
 * rate and melee values, and throws WireException on bad input.
 */
namespace I76.Net;

/// Server→client handshake answer.
public sealed record JoinAccept(
    byte Slot, int CarSerial, string Arena, uint ServerTick,
    string Car, bool TeamPlay, int MaxScore, float TimeLimit, float RespawnDelay,
    IReadOnlyList<CarInfo> Cars, IReadOnlyList<StructureState> DestroyedStructures,
    Sim.Missions.MeleeKind Kind = Sim.Missions.MeleeKind.DeathMatch,
    Sim.Missions.MeleeGoal Goal = Sim.Missions.MeleeGoal.KillCount,
    int GoalValue = 0,
    byte Teams = 2, byte RateHz = 20,
    uint MapSize = 0, uint MapCrc = 0, uint TerrainSize = 0, uint TerrainCrc = 0, byte[]? MapHash = null)
{
    public void Write(NetWriter w)
    {
        // The leading 1 is not consumed by Read, which starts at the slot, so the caller must read
        // this byte before calling Read.
        w.U8(1);
        w.U8(Slot);
        // Negative serials wrap to large unsigned values and Read casts them back, so -1 becomes
        // 0xFFFFFFFF and then -1 again.
        w.VarU((uint)CarSerial);
        w.Str(Arena);
        w.U32(ServerTick);
        w.Str(Car);
        w.Bool(TeamPlay);
        w.VarU((uint)MaxScore);
        w.F32(TimeLimit);
        w.F32(RespawnDelay);
        w.VarU((uint)Cars.Count);
        foreach (var c in Cars) c.Write(w);
        w.VarU((uint)DestroyedStructures.Count);
        foreach (var s in DestroyedStructures) s.Write(w);
        w.U8((byte)Kind);
        w.U8((byte)Goal);
        w.VarU((uint)GoalValue);
        w.U8(Teams);
        w.U8(RateHz);
        w.U32(MapSize); w.U32(MapCrc); w.U32(TerrainSize); w.U32(TerrainCrc);
        // Read accepts only lengths 0 or 32, so MapHash must be null or exactly 32 bytes to
        // round-trip.
        w.U8((byte)(MapHash?.Length ?? 0));
        if (MapHash is { } h) w.Bytes(h);
        // A presence flag precedes the co-op block so Read knows whether to parse it.
        w.Bool(Coop is not null);
        Coop?.Write(w);
        w.Bool(Cb);
        // Additive flags trail behind the payload.
        w.Bool(Crosshair);
        w.Bool(IgnitionStaysOn);
        w.Bool(Turrets1997);
    }

    public bool Turrets1997 { get; init; }
    public bool IgnitionStaysOn { get; init; }

    /// <summary>
    /// Defaults to true only for locally built instances, because Read always takes the value from
    /// the wire.
    /// </summary>
    public bool Cb { get; init; } = true;
    public bool Crosshair { get; init; }
    public CoopInfo? Coop { get; init; }

    public static JoinAccept Read(ref NetReader r)
    {
        var slot = r.U8();
        var serial = (int)r.VarU();
        var arena = r.Str();
        var tick = r.U32();
        var car = r.Str();
        var team = r.Bool();
        var max = (int)r.VarU();
        var limit = r.F32();
        var delay = r.F32();
        // Counts are capped before the array is allocated, at 4096 cars here and a larger cap for
        // structures.
        var cars = new CarInfo[Count(ref r, 4096)];
        for (int i = 0; i < cars.Length; i++) cars[i] = CarInfo.Read(ref r);
        var destroyed = new StructureState[Count(ref r, 1048576)];
        for (int i = 0; i < destroyed.Length; i++) destroyed[i] = StructureState.Read(ref r);
        var kind = (Sim.Missions.MeleeKind)r.U8();
        var goal = (Sim.Missions.MeleeGoal)r.U8();
        var goalValue = (int)r.VarU();
        var teams = r.U8();
        var rateHz = r.U8();
        var mapSize = r.U32(); var mapCrc = r.U32(); var terrSize = r.U32(); var terrCrc = r.U32();
        var hashLen = r.U8();
        // A 32-byte hash is read and copied; any other non-zero length is rejected.
        if (hashLen is not (0 or 32)) throw new WireException($"map hash of {hashLen} bytes");
        var hash = hashLen == 0 ? null : r.Bytes(32).ToArray();
        // Validating the rate here is what makes the Rate property valid on any instance that came
        // from Read.
        if (!Sim.Session.SimRate.IsOffered(rateHz)) throw new WireException($"simulation rate {rateHz}");
        // The enums are read from a byte, so only the upper bound needs checking.
        if (kind > Sim.Missions.MeleeKind.Capture || goal > Sim.Missions.MeleeGoal.Timed)
            throw new WireException($"melee kind {kind} goal {goal}");
        var coop = r.Bool() ? CoopInfo.Read(ref r) : null;
        // Additive flags trailing the payload.
        var cb = r.Bool();
        var crosshair = r.Bool();
        var ignition = r.Bool();
        var turrets = r.Bool();
        return new JoinAccept(slot, serial, arena, tick, car, team, max, limit, delay, cars, destroyed, kind, goal, goalValue, teams, rateHz, mapSize, mapCrc, terrSize, terrCrc, hash)
            { Coop = coop, Cb = cb, Crosshair = crosshair, IgnitionStaysOn = ignition, Turrets1997 = turrets };
    }

    /// The negotiated rate; only valid after deserialization succeeded.
    public Sim.Session.SimRate Rate => Sim.Session.SimRate.FromLabel(RateHz);

    /// Null when the CRC hints are absent (older peers) or match the install.
    public string? MapMismatch(Formats.Vfs.GameInstall install) =>
        MapSize == 0 && MapCrc == 0
            ? null
            : Formats.Mission.MapFingerprint.Mismatch(install, Arena, MapSize, MapCrc, TerrainSize, TerrainCrc);

    internal static int Count(ref NetReader r, int max)
    {
        var n = r.VarU();
        // A count larger than the bytes remaining cannot be honest, so it is rejected before a
        // large array is allocated.
        if (n > max || n > r.Remaining) throw new WireException($"count {n} out of range");
        return (int)n;
    }
}
