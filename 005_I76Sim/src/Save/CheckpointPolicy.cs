using I76.Sim.Missions;
using I76.Sim.Session;
using I76.Sim.Vehicles;

namespace I76.Sim.Save;

/// <summary>When to write a checkpoint during a mission - the caller owns the path and supplies this.</summary>
/// <remarks>
/// Off unless asked, and only for a session <see cref="Allowed"/> accepts. A mission checkpoints at the
/// objective boundaries, or at the first pass when it gives none, and counts each boundary once.
/// </remarks>
public sealed class CheckpointPolicy
{
    private readonly int[] _done;
    private bool _started;

    private CheckpointPolicy(SimSession s, bool resumed)
    {
        var flags = s.Script!.Host.Objectives.Flags;
        // A resumed session must not checkpoint its own starting state again.
        _done = flags.Select(f => f & 2).ToArray();
        // A resumed session also counts as started, which suppresses the "start" checkpoint.
        _started = resumed;
    }

    /// <summary>A scripted single-player session with a player car: the only sessions a checkpoint is worth.</summary>
    /// <remarks>
    /// A melee is outside the boundary; it is not a campaign mission.
    /// </remarks>
    public static bool Allowed(SimSession s) =>
        s.Script is { Vm: not null, Melee: null }
        && s.World.Humans.Count == 0
        && s.World.Player is not null;

    /// <summary>The policy for a session, or null when the caller did not ask for checkpoints.</summary>
    /// <remarks>
    /// Allowed is checked here rather than left to the caller.
    /// </remarks>
    public static CheckpointPolicy? For(SimSession s, bool enabled, bool resumed = false) =>
        enabled && Allowed(s) ? new CheckpointPolicy(s, resumed) : null;

    /// <summary>Non-null once a checkpoint is due on this pass, e.g. "objective 3".</summary>
    public string? Due(SimSession s)
    {
        var host = s.Script!.Host;
        var flags = host.Objectives.Flags;
        string? due = null;
        for (var i = 0; i < flags.Length && i < _done.Length; i++)
        {
            // An objective is due when flag bit 2 is newly set. Marking it done here means it
            // fires once even if the checkpoint below is refused.
            if ((flags[i] & 2) == 0 || _done[i] != 0) continue;
            _done[i] = 2;
            // When several objectives complete on one pass, the label names the first, but all of
            // them are consumed.
            due ??= $"objective {i + 1}";
        }

        // An objective checkpoint also stands in for the start checkpoint, so a later pass will
        // not add "start".
        if (due is not null) _started = true;
        else if (!_started && s.Ticks > 0 && !s.Cutscene)
        {
            // Once, at the first pass that is real play: past at least one full tick, and not
            // while a cutscene owns the camera.
            _started = true;
            due = "start";
        }

        if (due is null) return null;
        // Boundaries are still consumed on a pass that returns null here, so a refused checkpoint
        // is not retried later.
        if (host.End is not null) return null;
        if (s.World.Player is not { } p || (p.Flags & VehicleFlags.Dead) != 0) return null;
        return due;
    }
}
