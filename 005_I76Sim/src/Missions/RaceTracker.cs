using System.Collections.Generic;
using I76.Sim.Math;

namespace I76.Sim.Missions;

/// <summary>
/// A race course's checkpoints in script terms: numbered gates and an optional
/// finish (99). The gates must be met in numerical order; past the last gate
/// the course goes to the finish, or back to the first gate when there is none.
/// </summary>
public sealed class RaceTracker
{
    public const float Radius = 30f;

    readonly Double3[] _cp;
    readonly Double3? _finish;

    public int Laps { get; private set; }
    public int Current => _cur;
    /// <summary>
    /// The index of the gate last reached; -1 before the first one, so gate 0 is wanted first.
    /// </summary>
    int _cur = -1;

    /// <summary>The checkpoints by number from 1, plus the finish (99) if there is
    /// one. A number never placed leaves its gate at the default position.</summary>
    public RaceTracker(IReadOnlyDictionary<int, Double3> checks)
    {
        _finish = checks.TryGetValue(99, out var f) ? f : null;
        // The gate count is the highest number below 99, so numbers 1, 2 and 5 give five gates,
        // with gates 3 and 4 at the default position. With no numbered gate it is zero.
        var n = checks.Keys.Where(k => k < 99).DefaultIfEmpty(0).Max();
        _cp = new Double3[n];
        for (var i = 0; i < n; i++)
            _cp[i] = checks.GetValueOrDefault(i + 1);
    }

    public bool HasCheckpoints => _cp.Length != 0;

    /// <summary>The next `count` gates to drive through from the current one, in
    /// order and wrapping round the course. `before` records the gate reached
    /// before each position.</summary>
    public Double3[] Route(int count, out int[] before)
    {
        var course = new Double3[count];
        before = new int[count];
        var reached = _cur;
        for (var i = 0; i < count; i++)
        {
            before[i] = reached;
            var ahead = reached + 1;
            if (ahead > _cp.Length - 1)   // past the last gate: the finish, or else the first gate
            {
                course[i] = _finish ?? _cp[0];
                // Past the last gate the next round starts again from the first gate, whether this
                // step went to the finish or not.
                reached = 0;
            }
            else
            {
                course[i] = _cp[ahead];
                reached = ahead;
            }
        }
        return course;
    }

    /// <summary>The placed gates, not counting the finish.</summary>
    public int Count => _cp.Length;

    /// <summary>
    /// The gates from the first up to the one wanted next. Past the last gate this is the whole
    /// course and the finish, or only the first gate. `closing` is true when the last gate is
    /// wanted next, there is no finish and there are two or more gates.
    /// </summary>
    public Double3[] FromStart(out bool closing)
    {
        closing = false;
        if (_cp.Length == 0) return System.Array.Empty<Double3>();
        var next = _cur + 1;
        if (next > _cp.Length - 1)
            return _finish is { } f ? [.. _cp, f] : new[] { _cp[0] };
        closing = _finish is null && next == _cp.Length - 1 && _cp.Length >= 2;
        return _cp[..(next + 1)];
    }

    public bool Update(Double3 pos)
    {
        if (_cp.Length == 0) return false;
        var want = _cur + 1;
        var wrapped = false;
        var toFinish = false;
        // Past the last gate the finish is wanted if there is one; otherwise the first gate is
        // wanted again.
        if (want > _cp.Length - 1) { wrapped = true; if (_finish is not null) toFinish = true; else want = 0; }
        var target = toFinish ? _finish!.Value : _cp[want];

        var dx = pos.X - target.X;
        var dy = pos.Y - target.Y;
        var dz = pos.Z - target.Z;
        // The check compares squared distances, so a car within 30 units of the gate reaches it.
        if (dx * dx + dy * dy + dz * dz >= Radius * Radius) return false;
        // Reaching the finish sets the index to 0, so the following call wants gate 1, not gate 0.
        _cur = (_finish is not null && want > _cp.Length - 1) ? 0 : want;
        if (wrapped)
        {
            Laps++;
        }
        // True only when the lap wraps, whether at the finish or back at the first gate.
        return wrapped;
    }

    internal static void AuditFields(I76.Sim.Save.SaveAudit a)
    {
        a.For<RaceTracker>().Saved("_cur", nameof(Laps)).Structural("the arena's checkpoints", "_cp", "_finish");
    }

    /// <summary>
    /// Only progress and laps are saved; the gates come from the arena when it is built.
    /// </summary>
    internal void Save(I76.Sim.Save.SaveWriter w) { w.Int(_cur); w.Int(Laps); }
    internal void Load(I76.Sim.Save.SaveReader r) { _cur = r.Int(); Laps = r.Int(); }
}
