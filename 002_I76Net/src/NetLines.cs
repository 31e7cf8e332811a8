using System;
using I76.Formats.Vfs;
using I76.Sim.Missions;

namespace I76.Net
{
    /// <summary>
    /// The notices that reach the player.
    /// </summary>
    public static class NetLines
    {
        /// <summary>Displayed while the session is re-homed after a host left.</summary>
        public const string Migrating = "*** Migrating host...";

        /// <summary><c>MemberJoined</c>, on the game's two rule sets.</summary>
        public static string Join(bool nitro, bool teams, string name, string team) =>
            nitro
                ? (teams ? $"*** A {team} team member has joined the game!" : $"*** Player {name} has joined the game")
                : $"*** {name} has joined the game";

        /// <summary>
        /// <c>MemberLeft</c>.
        /// </summary>
        public static string Leave(bool nitro, string name) =>
            nitro
                ? $"*** Player {name} has left the game"
                : $"*** {name} has left the game";

        /// <summary>
        /// <c>Kill</c>, with or without a killer.
        /// </summary>
        public static string Kill(string victim, string? killer) =>
            killer is null
                ? $"*** {victim} has been killed"
                : $"*** {victim} was killed by {killer}";

        /// <summary><c>ChatEvent</c>.</summary>
        public static string Chat(string from, string text) => $"From {from}: {text}";

        /// <summary>
        /// The session-type line the browse screens show, off the session's rules.
        /// </summary>
        public static string SessionType(SessionInfo g) =>
            g.Coop
                ? (g.Lobby ? "Co-op lobby" : "Co-op")
                : g.Kind switch
                {
                    MeleeKind.Ctf => g.Teams is >= 2 and <= 4
                        ? $"{g.Teams} Team C.T.F."
                        : "Unknown",
                    MeleeKind.Race => "Race",
                    MeleeKind.Combat => g.TeamPlay ? "Team Combat" : "Combat",
                    _ => "Unknown",
                };

        /// <summary>
        /// The area a listing names: the host's area for a custom map, else the local name,
        /// else the host's area, else the arena's file name.
        /// </summary>
        public static string AreaName(SessionInfo g, string? local)
        {
            string host = g.ArenaName.Trim();
            // A custom map's own area name beats the local name, since the local install may not
            // know that map.
            if (g.CustomMap && host.Length > 0) return host;

            string mine = local?.Trim() ?? "";
            if (mine.Length > 0) return mine;

            // With no names at all, the arena path gives the name, for example "arena7.msn"
            // becomes "arena7".
            return host.Length > 0 ? host : System.IO.Path.GetFileNameWithoutExtension(g.Arena);
        }

        /// <summary>
        /// The session's own name where it has one that is not a mission file name, falling
        /// back to the area name.
        /// </summary>
        public static string GameName(SessionInfo g, string? local)
        {
            string name = g.Name.Trim();
            // A name equal to the arena, its bare file name, or a mission file name without spaces
            // is treated as untitled.
            if (name.Length != 0 && !IsMissionFile(name, g.Arena)) return name;

            return AreaName(g, local);
        }

        /// <summary>Whether <paramref name="name"/> reads as a mission file name rather than a title.</summary>
        static bool IsMissionFile(string name, string arena) =>
            name.Equals(arena, StringComparison.OrdinalIgnoreCase) ||
            name.Equals(System.IO.Path.GetFileNameWithoutExtension(arena), StringComparison.OrdinalIgnoreCase) ||
            (GameInstall.IsMissionFile(name) && !name.Contains(' '));

        /// <summary>
        /// The win condition the listing's limit cell reads off the session rules: the
        /// goal's own value, else the clock when one is set.
        /// </summary>
        public static string SessionLimit(SessionInfo g)
        {
            // Co-op sessions ignore goal and clock values altogether.
            if (g.Coop) return "The mission's end";

            // A positive goal value of a goal not listed falls through to the clock.
            if (g.GoalValue > 0)
            {
                switch (g.Goal)
                {
                    case MeleeGoal.Laps: return $"{g.GoalValue} Laps";
                    case MeleeGoal.Captures: return $"{g.GoalValue} Captures";
                    case MeleeGoal.Points: return $"{g.GoalValue} Points";
                    case MeleeGoal.Kills: return $"{g.GoalValue} Kills";
                }
            }

            // The clock counts seconds and is shown in whole minutes, at least one.
            if (g.TimeLimit > 0f && g.TimeLimit < 1e7f)
                return $"{Math.Max(1, (int)Math.Round(g.TimeLimit / 60f))} Minutes";

            return "No Limits!";
        }

        /// <summary>
        /// The notice given when the session is re-homed onto a new host; with no name the
        /// new host is the local player.
        /// </summary>
        public static string NewHost(string? name) =>
            name is null ? "*** You are now the host!" : $"*** {name} is now the host!";

        /// <summary>
        /// The line for an <see cref="EndEvent"/> to announce, or <c>null</c> for the time-up
        /// branch.
        /// </summary>
        public static string? End(
            EndEvent e, bool nitro, MeleeGoal goal, bool teams, int mySlot, int myTeam,
            string? winnerName, string? teamName, out bool won)
        {
            // A time-up end counts as won for every player, and with teams the winner is judged by
            // team rather than slot.
            won = e.TimeUp || (teams ? e.Team == myTeam : e.Winner == mySlot);
            // No line is given for time-up, but won has already been set for the caller.
            if (e.TimeUp) return null;

            string verdict = won ? "You win!" : "You lose, chump!";
            // Outside nitro, a points goal has its own wording that omits the count, and a solo
            // winner is addressed as "You".
            if (!nitro && goal == MeleeGoal.Points)
                return teams
                    ? $"*** Team {teamName} has reached the maximum score! {verdict}"
                    : won
                        ? "*** You have reached the maximum score! You win!"
                        : $"*** {winnerName} has reached the maximum score! You lose, chump!";

            // The caller must pass teamName when teams is set and winnerName otherwise, since both
            // are dereferenced without a check.
            string who = teams ? teamName! : winnerName!;
            return goal switch
            {
                MeleeGoal.Laps => $"*** {who} has completed {e.Count} laps! {verdict}",
                MeleeGoal.Captures => $"*** {who} has reached {e.Count} captures! {verdict}",
                MeleeGoal.Kills => $"*** {who} has reached {e.Count} kills! {verdict}",
                MeleeGoal.Points => $"*** {who} has reached {e.Count} points! {verdict}",
                _ => $"*** {who} has reached {e.Count} points! {verdict}",
            };
        }
    }
}
