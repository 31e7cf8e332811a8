using System.Linq;

namespace I76.Sim.Missions;

/// <summary>The leading score toward a melee's goal: each player's points or
/// captures, or in team play a team's total — except a captures match, which
/// reads the most captures one member made rather than the team's total.</summary>
public static class GoalCount
{
    public static int Leader(MeleeGoal goal, bool teamPlay,
        IEnumerable<(int Team, int Points, int Captures)> rows)
    {
        var rs = rows.ToList();
        // With no rows the leading score is 0.
        if (rs.Count == 0) return 0;
        if (!teamPlay)
            return rs.Max(r => goal == MeleeGoal.Points ? r.Points : r.Captures);
        var teams = rs.GroupBy(r => r.Team);
        return goal == MeleeGoal.Captures
            ? teams.Max(g => g.Max(r => r.Captures))
            : teams.Max(g => g.Sum(r => goal == MeleeGoal.Points ? r.Points : r.Captures));
    }
}
