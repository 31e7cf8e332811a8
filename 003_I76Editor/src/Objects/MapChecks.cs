/*
 * Checks a map's objects against the mode and team count that its file extension implies, and
 * reports each problem as an Issue with a severity, a message and a related number. Validate reads
 * the objects once and sorts them by role. It then checks spawn and regen counts, race checkpoints
 * (only for .rac) and CTF flags and spawns (only for .cf2 to .cf4), adding issues in that order.
 * The race check calls EnclosingRadius to find checkpoints that are bunched together.
 */
using System.Numerics;
using I76.Formats.Mission.Edit;

namespace I76.Editor.Objects;

/// <summary>Checks a map's spawn points, regen pads, checkpoints and flags against the mode its extension names.</summary>
public static class MapChecks {
    /// <summary>
    /// Validate reports an error only when a count is above these limits, so exactly 64 of either
    /// passes.
    /// </summary>
    public const int MaxSpawns = 64, MaxRegens = 64;
    /// <summary>The radius of a checkpoint's trigger sphere, in metres.</summary>
    public const float CheckpointRadius = 30f;

    /// <summary>What the extension says the map is and how many teams it has.</summary>
    public static (MapMode Mode, int Teams) ModeOf(string extension) => extension.ToLowerInvariant() switch {
        ".cbt" => (MapMode.Melee, 0),
        ".rac" => (MapMode.Race, 0),
        ".cf2" => (MapMode.Ctf, 2), ".cf3" => (MapMode.Ctf, 3), ".cf4" => (MapMode.Ctf, 4),
        _ => (MapMode.Other, 0)
    };

    /// <summary>The team a spawn point belongs to: its number, or team 1 when the number is not positive.</summary>
    public static int SpawnTeam(MapObject o) {
        // A number of 0 or -3 both give team 1, so an unnumbered spawn serves the first team.
        int n = o.Number;
        return n > 0 ? n : 1;
    }

    /// <summary>Every problem found with these objects for a map saved under this extension.</summary>
    public static List<Issue> Validate(IEnumerable<MapObject> objects, string extension) {
        // Materialised so the incoming sequence is read once, however many role filters run over
        // it.
        List<MapObject> all = objects.ToList();
        var (mode, teams) = ModeOf(extension);
        var issues = new List<Issue>();
        var spawns = all.Where(o => o.Role == MapRole.Spawn).ToList();
        var regens = all.Where(o => o.Role == MapRole.Regen).ToList();
        var gates  = all.Where(o => o.Role == MapRole.Checkpoint).ToList();
        var flags  = all.Where(o => o.Role == MapRole.Flag).ToList();

        // The else-if means a map with no spawns gets only the error, not the melee warning as
        // well.
        if (spawns.Count == 0) {
            issues.Add(new Issue(Severity.Error, "No spawn point: nobody would have a place to start.", 0));
        } else if (mode == MapMode.Melee && spawns.Count < 2) {
            issues.Add(new Issue(Severity.Warning, "One spawn point: a melee with more than one player needs a place for each.", 0));
        }
        // This is independent of the checks above, so 70 spawns in a melee map give only this
        // error.
        if (spawns.Count > MaxSpawns) {
            issues.Add(new Issue(Severity.Error, $"{spawns.Count} spawn points: the game keeps {MaxSpawns}.", 0));
        }
        if (regens.Count > MaxRegens) {
            issues.Add(new Issue(Severity.Error, $"{regens.Count} regen pads: the game keeps {MaxRegens}.", 0));
        }

        if (mode == MapMode.Race) {
            if (gates.Count == 0) {
                issues.Add(new Issue(Severity.Error, "A race needs checkpoints (check 1, 2, 3...).", 0));
            } else {
                // Numbers of 99 and above are left out, while zero and negative numbers stay in
                // for the duplicate check.
                var numbers = gates.Select(c => c.Number).Where(n => n < 99).ToList();
                if (numbers.Count < 2) {
                    issues.Add(new Issue(Severity.Warning, "A race with fewer than two checkpoints is a short lap.", 0));
                }
                // With numbers {1, 2, 4}, max is 4 and only checkpoint 3 is reported. If every
                // gate is 99, the list is empty, max is 0 and the loop does not run.
                int max = numbers.Count == 0 ? 0 : numbers.Max();
                for (int n = 1; n <= max; n++) {
                    if (!numbers.Contains(n)) {
                        issues.Add(new Issue(Severity.Error, $"Checkpoint {n} is missing: the numbers must run 1 to {max} with no gap.", n));
                    }
                }
                // Duplicates are counted only among the numbers below 99, so repeated finish lines
                // are handled separately below.
                foreach (var dup in numbers.GroupBy(n => n).Where(g => g.Count() > 1)) {
                    issues.Add(new Issue(Severity.Warning, $"Checkpoint {dup.Key} is placed {dup.Count()} times: only one counts.", dup.Key));
                }
                if (gates.Count(c => c.Number == 99) > 1) {
                    issues.Add(new Issue(Severity.Warning, "More than one finish line (check 99).", 0));
                }
                if (!gates.Any(c => c.Number == 99)) {
                    issues.Add(new Issue(Severity.Info, "No finish line (check 99): a lap counts at checkpoint 1.", 0));
                }
                // Neighbouring checkpoints, in number order, that stand closer than a sphere's radius.
                var route = gates.OrderBy(c => c.Number).ToList();
                for (int i = 1; i < route.Count; i++) {
                    // Only X and Z are compared, so height differences are ignored. Gates at
                    // (0,0,0) and (20,50,0) are 20 m apart and trigger the warning. Two gates that
                    // share a number are also compared with each other.
                    float d = Vector2.Distance(new Vector2(route[i - 1].Position.X, route[i - 1].Position.Z), new Vector2(route[i].Position.X, route[i].Position.Z));
                    if (d < MapChecks.CheckpointRadius) {
                        issues.Add(new Issue(Severity.Warning, $"Checkpoints {route[i-1].Number} and {route[i].Number} are {d:0} m apart: their {MapChecks.CheckpointRadius:0} m spheres overlap.", route[i].Number));
                    }
                }
                // One position per checkpoint number (the finish line stands in for checkpoint 1 when present):
                // if they all fit inside one sphere, a car can trigger every gate from a single spot.
                bool finish = route.Any(c => c.Number == 99);
                // For gates 1, 2, 3 and 99, this keeps 2 and 3 and then adds the first 99. Without
                // a finish line, it keeps 1, 2 and 3, taking the first gate of each number.
                var pts = route.Where(c => c.Number < 99 && (!finish || c.Number > 1)).GroupBy(c => c.Number).Select(g => g.First().Position).ToList();
                if (finish) {
                    pts.Add(route.First(c => c.Number == 99).Position);
                }
                // At least two points are needed because a single point always has a radius of 0.
                if (pts.Count >= 2 && EnclosingRadius(pts) < CheckpointRadius) {
                    issues.Add(new Issue(Severity.Warning, $"A car can stand inside every checkpoint's {CheckpointRadius:0} m sphere at once and count a lap every other frame: set them further apart.", 0));
                }
            }
        } else if (gates.Count > 0) {
            issues.Add(new Issue(Severity.Info, "Checkpoints only count in a race map (.rac).", 0));
        }

        if (mode == MapMode.Ctf) {
            // The team count comes from ModeOf and is 2, 3 or 4 here.
            for (int t = 1; t <= teams; t++) {
                int nflags = flags.Count(f => f.Number == t);
                if (nflags == 0) {
                    issues.Add(new Issue(Severity.Error, $"Team {t} has no flag: a {teams}-team CTF map needs a1flag{t}.", t));
                } else if (nflags > 1) {
                    issues.Add(new Issue(Severity.Warning, $"Team {t} has {nflags} flags: one is used.", t));
                }
                // SpawnTeam is used so that a spawn numbered 0 still counts for team 1.
                if (!spawns.Any(s => SpawnTeam(s) == t)) {
                    issues.Add(new Issue(Severity.Error, $"Team {t} has no spawn point (#spawn{t}).", t));
                }
            }
            foreach (var f in flags.Where(f => f.Number < 1 || f.Number > teams)) {
                issues.Add(new Issue(Severity.Warning, $"Flag {f.Number} is not used in a {teams}-team map.", f.Number));
            }
            // Non-positive spawn numbers are not reported, because SpawnTeam puts them on team 1.
            foreach (var s in spawns.Where(s => s.Number > teams)) {
                issues.Add(new Issue(Severity.Warning, $"Spawn for team {s.Number} is not used in a {teams}-team map.", s.Number));
            }
        } else if (flags.Count > 0) {
            issues.Add(new Issue(Severity.Info, "Flags only count in a CTF map (.cf2, .cf3, .cf4).", 0));
        }
        return issues;
    }

    /// <summary>The radius of an approximate smallest sphere around these points, found by stepping its centre towards the farthest point.</summary>
    public static float EnclosingRadius(IReadOnlyList<Vector3> pts) {
        // Needs at least one point, since it reads pts[0]. Each pass moves the centre towards the
        // farthest point by 1/(it+1) of the gap: half the way, then a third, and so on, so the
        // steps shrink and the centre settles. With (0,0,0) and (10,0,0), the first step moves the
        // centre to (5,0,0).
        var centre = pts[0];
        float r = 0;
        for (int it = 1; it <= 4000; it++) {
            r = 0;
            var far = pts[0];
            foreach (var p in pts) {
                float d = Vector3.Distance(centre, p);
                if (d > r) {
                    r = d; far = p;
                }
            }
            centre += (far - centre) / (it + 1);
        }
        // The radius is measured again because the last r in the loop was taken before the final
        // move of the centre.
        r = 0;
        foreach (var p in pts) {
            r = MathF.Max(r, Vector3.Distance(centre, p));
        }
        return r;
    }

    /// <summary>The worst severity present, or Info for a clear report.</summary>
    public static Severity Worst(IEnumerable<Issue> issues) => issues.Select(i => i.Severity).DefaultIfEmpty(Severity.Info).Max();
}
