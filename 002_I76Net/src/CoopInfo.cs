using I76.Sim.Missions;

namespace I76.Net;

/// <summary>The co-op sidecar: the seat roster, respawn delay, assigned seat, objective
/// states, sirens, radio cue, mission-end outcome, and pending movie, which a joiner
/// needs beyond the mission itself.</summary>
/// <param name="SeatCars">The VHCL car file for each seat, host (seat 0) first; up to 8.</param>
/// <param name="RespawnDelay">Seconds a destroyed driver waits before returning.</param>
/// <param name="Seat">The index the host assigned this client into <see cref="SeatCars"/>.</param>
/// <param name="Objectives">The objective state bytes.</param>
/// <param name="Sirens">The siren sound ids.</param>
/// <param name="Radio">The outstanding radio event, or null.</param>
/// <param name="RadioSeconds">The radio clip's clock.</param>
/// <param name="End">The mission's outcome, or null until it's decided.</param>
/// <param name="Movie">The pending movie name, or null.</param>
public sealed record CoopInfo(
    IReadOnlyList<string> SeatCars, float RespawnDelay, byte Seat,
    IReadOnlyList<byte> Objectives, IReadOnlyList<int> Sirens,
    RadioEvent? Radio = null, float RadioSeconds = 0f,
    MissionEndEvent? End = null, string? Movie = null)
{
    public CoopSetup Setup => new(SeatCars) { RespawnDelay = RespawnDelay };

    public void Write(NetWriter w)
    {
        // Count is cast to a byte, so the roster must stay at 8 or fewer seats to round-trip
        // through Read.
        w.U8((byte)SeatCars.Count);
        foreach (string c in SeatCars)
            w.Str(c ?? "");
        w.F32(RespawnDelay);
        w.U8(Seat);
        w.U8((byte)Objectives.Count);
        foreach (byte o in Objectives)
            w.U8(o);
        w.VarU((uint)Sirens.Count);
        foreach (int s in Sirens)
            w.VarU((uint)s);
        w.Bool(Radio is not null);
        // The radio clock is written only when a radio event exists, so Read must consume it
        // inside the same flag branch.
        if (Radio is RadioEvent re) { w.Str(re.Sound); w.VarI(re.Speaker); w.U8(re.Priority); w.F32(RadioSeconds); }
        w.Bool(End is not null);
        if (End is MissionEndEvent me) { w.Bool(me.Won); w.VarI(me.FailMessage); w.Str(me.Text); }
        w.Str(Movie ?? "");
    }

    public static CoopInfo Read(ref NetReader r)
    {
        int n = r.U8();
        // The seat count is one byte on the wire, so only 1 to 8 seats are accepted; zero or a
        // larger count rejects the whole packet.
        if (n is < 1 or > 8)
            throw new WireException($"{n} co-op seats");
        string?[] seats = new string?[n];
        for (int i = 0; i < n; i++)
            seats[i] = r.Str() is { Length: > 0 } c ? c : null;
        float delay = r.F32();
        byte seat = r.U8();
        byte[] objectives = new byte[r.U8()];
        for (int i = 0; i < objectives.Length; i++)
            objectives[i] = r.U8();
        // The siren count is bounded at 4096 before allocating, so a corrupt count can't size a
        // huge array.
        var sirens = new int[JoinAccept.Count(ref r, 4096)];
        for (int i = 0; i < sirens.Length; i++)
            sirens[i] = (int)r.VarU();
        RadioEvent? radio = null;
        float radioSeconds = 0f;
        if (r.Bool())
        {
            radio = new RadioEvent(r.Str(), r.VarI(), r.U8());
            radioSeconds = r.F32();
        }
        MissionEndEvent? end = r.Bool() ? new MissionEndEvent(r.Bool(), r.VarI(), r.Str()) : null;
        // Movie is always written, with empty meaning none, so this read needs no presence flag.
        string movie = r.Str();
        return new CoopInfo(seats!, delay, seat, objectives, sirens, radio, radioSeconds,
            end, movie is { Length: > 0 } ? movie : null);
    }
}
