using System.Collections.Generic;
using System.Linq;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;

namespace I76.Net;

/// <summary>What <see cref="ClientWorld"/> adds on top of the shared <see cref="Combat"/> for the local player's own rounds: which
/// client-owned rounds match a shot in a server snapshot, and what to drop when the server refused one.</summary>
public sealed class OwnShots
{
    /// <param name="Round">the round handed to <see cref="Combat"/> for movement and collision</param>
    private readonly record struct Pending(uint Tick, Weapon Weapon, Round Round);

    private ClientWorld mq;
    private readonly List<Pending> _pending = new();
    private readonly Dictionary<Weapon, ushort> _confirmed = new();
    private readonly HashSet<int> _adopted = new();
    private readonly HashSet<int> _seen = new();
    private readonly HashSet<int> _matched = new();
    private int _generation = -1;
    private Vehicle _car;
    private bool _synced;

    public int Predicted, Rejected, Removed, Adopted, HandedOver;

    public OwnShots(ClientWorld world) { mq = world; Rtt = 0.1; }

    /// <summary>The tick the next OnShot is recorded under.</summary>
    public uint Tick { get; set; }

    /// <summary>The link's round trip in seconds, fed each frame from the session and read by <see cref="Sweep"/>.</summary>
    public double Rtt { get; set; }

    /// <summary>The shared combat state whose predicted rounds this manages.</summary>
    private Combat Combat => mq.Setup.Combat;

    /// <summary>Records a round the local player's own input just fired; it stays pending until the server's shot count for
    /// that weapon covers its tick.</summary>
    public void OnShot(Weapon w, Round r)
    {
        Predicted++;
        _pending.Add(new Pending(Tick, w, r));
    }

    /// <summary>Round kinds that stay in flight: they are handed over to the server's copy in <see cref="Show"/> rather than
    /// adopted by count.</summary>
    private static bool Lasting(uint kind) => kind is 12 or 14 or 15 or 16 or 17 or 19 or 22;

    /// <summary>Apply one server state: compare the server's shot count per weapon with the shots predicted up to the
    /// acknowledged input, drop the refused ones and adopt the confirmed ones the snapshot lists.</summary>
    public void Reconcile(Snapshot s, Vehicle car)
    {
        var fire = s.Fire;
        if (fire == null)
            return;
        uint acked = s.AckedInput;
        int generation = car.NetGeneration;
        foreach (var cs in s.Cars)
            if (cs.Serial == mq.OwnSerial)
            {
                // The snapshot carries only the low byte of the generation; the high bits come
                // from the car's own counter, so 0x1FE with byte 0x03 gives 0x103.
                generation = (generation & ~0xFF) | cs.Generation;
                break;
            }
        // A new car, a respawn or the first state resets the baseline: counts are taken as they
        // stand and current rounds marked seen, so nothing is compared across a spawn.
        if (car != _car || generation != _generation || !_synced)
        {
            _car = car;
            _generation = generation;
            _synced = true;
            _confirmed.Clear();
            foreach (var e in fire.Weapons)
            {
                var w = RoundState.WeaponOf(car, e.Weapon);
                if (w != null)
                    _confirmed[w] = e.Shots;
            }
            // Shots up to the acknowledged tick are covered by the baseline just taken and are not
            // counted again.
            _pending.RemoveAll(p => p.Tick <= acked);
            foreach (var r in s.Rounds)
                if (r.Shooter == mq.OwnSerial)
                    _seen.Add(r.Serial);
            return;
        }

        // Only own rounds not listed before are candidates for adoption, newest serial first.
        var fresh = s.Rounds.Where(rs => rs.Shooter == mq.OwnSerial && !_seen.Contains(rs.Serial)).OrderByDescending(rs => rs.Serial).ToList();
        foreach (var e in fire.Weapons)
        {
            var w = RoundState.WeaponOf(car, e.Weapon);
            if (w == null)
                continue;
            // A weapon first reported now has no earlier count to compare, so it only sets its
            // baseline.
            if (!_confirmed.TryGetValue(w, out ushort was))
            {
                _confirmed[w] = e.Shots;
                continue;
            }
            var mine = _pending.Where(p => p.Weapon == w && p.Tick <= acked).ToList();
            // The server count is a wrapping ushort: the difference is taken mod 2^16 and read as
            // signed, so 65535 to 2 gives 3. Subtracting the shots predicted up to the
            // acknowledged tick leaves negative for refused shots and positive for server shots to
            // adopt.
            int have = (short)(ushort)(e.Shots - was) - mine.Count;
            if (have < 0)
            {
                Rejected -= have;
                // The newest predicted shots are taken as the refused ones; a round already gone
                // from the combat list is not counted as removed.
                foreach (var p in mine.OrderByDescending(p => p.Tick).Take(-have))
                    if (p.Round is { } pr && Combat.PredictedRounds.Remove(pr))
                        Removed++;
            }
            else if (have > 0 && !Lasting(w.Def.Kind))
                foreach (var rs in fresh.Where(rs => rs.Weapon == e.Weapon).Take(have))
                    if (_adopted.Add(rs.Serial))
                        Adopted++;
            _confirmed[w] = e.Shots;
        }
        _pending.RemoveAll(p => p.Tick <= acked);
        foreach (var rs in fresh)
            _seen.Add(rs.Serial);
        // The seen set is bounded: past 4096 it is rebuilt from this snapshot's own rounds alone.
        if (_seen.Count > 4096)
        {
            _seen.Clear();
            foreach (var r in s.Rounds)
                if (r.Shooter == mq.OwnSerial)
                    _seen.Add(r.Serial);
        }
        // Adopted serials no longer held as seen are dropped so the set cannot outgrow it.
        _adopted.IntersectWith(_seen);
    }

    /// <summary>Whether this listed snapshot round is already carried: one adopted by count, or a lasting round that takes over
    /// the age and life of the matching predicted round, most aged first.</summary>
    public bool Show(int serial, Round r)
    {
        if (_adopted.Contains(serial))
            return true;
        if (!Lasting(r.Kind))
            return false;
        // Kind 22 is only handed over once settled; before that it stays unmatched and hidden.
        if (r.Kind == 22 && !r.Settled)
            return false;
        // Each server round takes over at most one predicted round; later calls just report it
        // carried.
        if (!_matched.Add(serial))
            return true;
        // A settled predicted match is preferred; failing that, any lasting one of the same
        // definition, oldest first.
        var p = Combat.PredictedRounds.Where(p => p.Def == r.Def && Lasting(p.Kind) && (p.Kind != 22 || p.Settled)).OrderByDescending(p => p.Age).FirstOrDefault()
              ?? Combat.PredictedRounds.Where(p => p.Def == r.Def && Lasting(p.Kind)).OrderByDescending(p => p.Age).FirstOrDefault();
        if (p != null && Combat.PredictedRounds.Remove(p))
        {
            HandedOver++;
            r.Age = p.Age;
            r.Life = p.Life;
        }
        if (_matched.Count > 4096)
            _matched.Clear();
        return true;
    }

    /// <summary>Drops predicted lasting rounds older than the round trip plus the given delay and a margin; kind 22 gets three
    /// seconds more.</summary>
    public void Sweep(double delay)
    {
        // A predicted lasting round unanswered after about a round trip, the delay and 0.6 s is
        // taken as never confirmed.
        double wait = Rtt + delay + 0.6;
        Combat.PredictedRounds.RemoveAll(r => Lasting(r.Kind) && r.Age > (r.Kind == 22 ? wait + 3 : wait));
    }
}
