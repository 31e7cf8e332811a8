using System.Numerics;
using I76.Sim.Math;
using I76.Sim.Session;

namespace I76.Net;

/// <summary>Drives one car from the client's snapshots. In coop it follows its owner or the
/// nearest teammate and engages foes; in arena it either roams around its spawn point or
/// hunts the nearest live car.</summary>
public sealed class BotDriver
{
    bool _roams;
    int _ticks, _deadTicks;        // ticks driven, and ticks spent dead
    int _until, _stuck, _backOff;
    int _trailOf = -1;             // the serial the trail is of.
    Vector3? _home, _waypoint;
    readonly Random _rng;

    // Longest trail kept.
    const int Cap = 500;

    // What each serial is, learnt from the accept or handed in through Learn.
    readonly Dictionary<int, CarInfo> _info;
    JoinAccept _learnt;

    public BotDriver(bool roams = false, int seed = 1) { _roams = roams; _rng = new Random(seed); _info = new(); _trail = new(); }

    public void Learn(CarInfo info) => _info[info.Serial] = info;

    /// <summary>Serials in the latest snapshot that this driver has no car info for.</summary>
    public List<int> Unknown(MeleeClient c)
    {
        if (c.Snapshots.Count == 0) return new List<int>();
        var ids = c.Snapshots.Values[^1].Cars.Select(x => x.Serial);
        var miss = new List<int>();
        foreach (var s in ids) if (!_info.ContainsKey(s)) miss.Add(s);
        return miss;
    }

    public CarInput Next(MeleeClient c)
    {
        int t = _ticks++;
        if (c.Snapshots.Count == 0 || c.Accept is not { } acc) return default;
        // A new accept reloads every car it lists, so serials learnt earlier for the same ids are
        // overwritten.
        if (_learnt != acc) { _learnt = acc; foreach (var i in acc.Cars) Learn(i); }

        var snap = c.Snapshots.Values[^1];
        var me = snap.Cars.FirstOrDefault(x => x.Serial == acc.CarSerial);
        if (me is null) return default;

        // Dead: wait out the onset, then send the forced command once per pulse.
        if ((me.Flags & I76.Sim.Session.CarFlags.Death) != 0 || me.Wreck) {
            // Counts from zero on the first dead tick and is reset once the car is alive again, so
            // each death restarts the onset wait.
            int mine = _deadTicks++;
            int onset = acc.Rate.TicksFor(5.5f), pulses = acc.Rate.TicksFor(1f);
            // Stays silent for the onset, then sends on exactly one tick per pulse; for example,
            // at 60 ticks per second that is a 330-tick wait, then every 60 ticks.
            if (mine < onset || (mine - onset) % pulses != 0) return default;
            return new CarInput { Commands = I76.Sim.Session.CarCommands.ForcedStamp };
        }
        _deadTicks = 0;

        var pos = me.Pos.ToVector3();

        if (acc.Coop is not null) {
            return Teammate(me, snap, t);
        }

        // In each 600-tick cycle a roaming bot roams for ticks 0 to 450 and hunts for the other
        // 149.
        if (_roams && t % 600 <= 450)
        {
            // Roam around the spawn point, picking a new waypoint on arrival or every 300 ticks.
            _home ??= pos;
            // The roaming waypoint is replaced if it was never set, after 300 ticks, or once the
            // bot is within 30 of it.
            if (_waypoint is null || t >= _until ||
                Vector3.DistanceSquared(pos, _waypoint.Value) < 30 * 30)
            {
                // Waypoints lie in an 800 by 800 square centred on the first position seen, with
                // height kept at home's.
                _waypoint = _home.Value + new Vector3(_rng.NextSingle() * 800 - 400, 0, _rng.NextSingle() * 800 - 400);
                _until = t + 300;
            }
            return Toward(me, _waypoint.Value, t);
        }

        // Hunt the nearest live car, firing once it is within 200.
        CarState? target = null;
        // Distances stay squared, so the 200 range is compared as 200 squared.
        float range = float.MaxValue;
        foreach (var o in snap.Cars)
        {
            if (o.Serial == me.Serial || (o.Flags & I76.Sim.Session.CarFlags.Death) != 0 || o.Wreck) continue;
            float d = Vector3.DistanceSquared(o.Pos.ToVector3(), pos);
            if (d < range) { range = d; target = o; }
        }
        var input = target is null
            ? new CarInput { Buttons = I76.Sim.Session.CarButtons.Trigger, Throttle = 26_000 }
            : Toward(me, target.Pos.ToVector3(), t, range < 200f * 200f);

        if (t % 90 == 0) input.Commands |= I76.Sim.Session.CarCommands.Stamper;
        return input;
    }

    CarInput Teammate(CarState me, Snapshot snap, int t)
    {
        var pos = me.Pos.ToVector3();
        int? myTeam = _info.TryGetValue(me.Serial, out var mine) ? mine.Team : null;

        CarState? nearestMate = null, nearestFoe = null, owner = null;
        float dMate = float.MaxValue, dFoe = float.MaxValue;
        // Only a car whose Owner value is below this bot's own Owner can lead it, and the highest
        // such value wins; a bot with no info accepts any owner.
        int depth = mine?.Owner ?? int.MaxValue, ownerOf = -1;

        foreach (var o in snap.Cars)
        {
            if (o.Serial == me.Serial || (o.Flags & I76.Sim.Session.CarFlags.Death) != 0 || o.Wreck) continue;
            if (!_info.TryGetValue(o.Serial, out var i)) continue;

            if (i.Owner >= 0)
            {
                // Cars with a non-negative Owner are owners, never counted as mates or foes.
                if (i.Owner < depth && i.Owner > ownerOf) { owner = o; ownerOf = i.Owner; }
                continue;
            }
            // Team 0 is neither mate nor foe, and without its own team the bot sees no mates or
            // foes at all.
            if (myTeam is null || i.Team == 0) continue;

            float d = Vector3.DistanceSquared(o.Pos.ToVector3(), pos);
            if (i.Team == myTeam.Value) { if (d < dMate) { dMate = d; nearestMate = o; } }
            else if (d < dFoe) { dFoe = d; nearestFoe = o; }
        }

        // Follow the owner, or failing that the nearest mate, along its trail unless a foe is close.
        var leading = owner ?? nearestMate;
        // A foe ends the following when it comes within 150 of a bot with an owner, or within 300
        // of one following a mate.
        if (leading is not null && (nearestFoe is null || dFoe > (owner is not null ? 150f * 150f : 300f * 300f)))
        {
            var at = leading.Pos.ToVector3();
            // Restart the trail when the leader changes or jumps, sample it every four metres,
            // and drop the points already reached.
            if (_trailOf != leading.Serial || (_trail.Count > 0 && Vector3.DistanceSquared(_trail[^1], at) > 60f * 60f))
            {
                _trail.Clear();
                _trailOf = leading.Serial;
            }
            if (_trail.Count == 0 || Vector3.DistanceSquared(_trail[^1], at) > 4f * 4f)
                _trail.Add(at);
            // The trail never holds more than Cap points; the oldest is dropped first.
            if (_trail.Count > Cap) _trail.RemoveAt(0);
            // Points within 10 of the bot, or ones behind a nearer next point, are reached; the
            // last point always stays so _trail[0] is valid.
            while (_trail.Count > 1 && (Vector3.DistanceSquared(_trail[0], pos) < 10f * 10f ||
                                        Vector3.DistanceSquared(_trail[1], pos) < Vector3.DistanceSquared(_trail[0], pos)))
                _trail.RemoveAt(0);

            var follow = Toward(me, _trail[0], t);
            float gap = Vector3.Distance(pos, at) - 15f;
            // Positive means the bot is closing on the leader; Normalize yields NaN when both
            // positions are equal.
            float close = Vector3.Dot(me.Vel - leading.Vel, Vector3.Normalize(at - pos));
            // Hold about fifteen metres behind the leader, easing off while closing on it.
            if (follow.Throttle > 0) follow.Throttle = (short)(Math.Clamp(gap / 25f - close / 15f, -.8f, 1) * 26_000);
            if (t % 90 == 0) follow.Commands |= I76.Sim.Session.CarCommands.Stamper;
            return follow;
        }
        // Otherwise drive at the nearest foe, firing once it is within 200.
        if (nearestFoe is not null)
        {
            var foe = nearestFoe.Pos.ToVector3();
            var here = Toward(me, foe, t, dFoe < 200f * 200f);
            if (t % 90 == 0) here.Commands |= I76.Sim.Session.CarCommands.Stamper;
            return here;
        }
        var idle = new CarInput { Buttons = I76.Sim.Session.CarButtons.Trigger, Throttle = 14_000 };
        if (t % 90 == 0) idle.Commands |= I76.Sim.Session.CarCommands.Stamper;
        return idle;
    }

    readonly List<Vector3> _trail;

    CarInput Toward(CarState me, Vector3 at, int t, bool fire = false)
    {
        var rel = me.Rot.ToLocal(at - me.Pos.ToVector3());
        float aim = MathF.Atan2(rel.X, rel.Z);
        var input = new CarInput
        {
            Buttons = I76.Sim.Session.CarButtons.Trigger,
            Throttle = 26_000,
            Steer = (short)(Math.Clamp(-aim / (.6f + me.Speed * .02f), -1, 1) * 32_000),
        };
        // Fires only when the target is within about 20 degrees of straight ahead.
        if (fire && MathF.Abs(aim) < .35f) input.Buttons |= I76.Sim.Session.CarButtons.Weapon;

        _stuck = me.Speed < 1.5f ? _stuck + 1 : 0;
        // After more than 40 slow ticks the bot reverses with mirrored steering for 30 ticks.
        if (_stuck > 40) _backOff = t + 30;
        if (t < _backOff) { input.Throttle = -20_000; input.Steer = (short)-input.Steer; _stuck = 0; }
        return input;
    }
}
