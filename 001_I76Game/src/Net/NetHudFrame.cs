using System.Collections.Generic;
using I76.Net.Hud;
using I76.Sim.Missions;

namespace I76.Game.Net;

/// <summary>
/// One frame of what the match overlay shows.
///
/// It is a plain-data record: no Godot types, no live session, so a frame
/// is safe to read on the draw thread while the sim moves on.
/// </summary>
public sealed class NetHudFrame
{
    public double T;

    // Standing for the round in progress.
    public MeleeKind Kind;
    public MeleeGoal Goal;
    public bool TeamPlay;
    public int GoalValue;
    public float TimeLimit;
    public float Clock;

    /// <summary>
    /// Defaults to empty so the overlay can draw it unchecked, unlike Debug, Connection and
    /// HostStatus, which start null.
    /// </summary>
    public string GoalLine = "";
    public string Debug;

    /// <summary>
    /// True once this round has a first score.
    /// </summary>
    public bool HasScores;

    // The head-to-head snapshot: the team leader, my own score and my place.
    public int MyTeam;
    public int Leader;
    public int Mine;
    public int Place;
    /// <summary>
    /// Starts at -1 so a frame that never had a slot assigned points at no slot; check for it
    /// before using this as an index.
    /// </summary>
    public int MySlot = -1;
    public int Field;

    // The flags on the field, one entry per flag.
    public List<(int Slot, byte Owner, string City, int Team)> Flags = new();

    // Where the cursor stands on the table (-1: nowhere).
    public int BoardCursor = -1;

    // Voice state: transmitting, the hint, muted, and who is talking.
    public bool CbTx;
    public bool CbHint;
    public bool CbMuted;
    /// <summary>
    /// The key fields hold display labels, and these defaults show until something else is
    /// assigned.
    /// </summary>
    public string CbKey = "K";
    /// <summary>
    /// Starts empty rather than null, so the overlay can loop over it with no guard.
    /// </summary>
    public List<(string Name, int Team)> CbTalking = new();

    // Connection line, round-trip time and host health line as the frame carries them.
    public int Ping;
    public string Connection;
    public string HostStatus;

    public bool ScoresHint;
    public string ScoresKey = "Tab";

    public sealed record DeathInfo(
        string Killer, int KillerTeam, bool Self, double Left,
        double Delay, string RaiseKey, string NextCar);

    public DeathInfo? Death;

    /// <summary>
    /// The chat entry box is open.
    /// </summary>
    public bool ChatOpen;
    public string ChatText = "";
    public bool ChatHint;
    public string ChatKey = "Backspace";

    public bool NewCarHint;
    public string NewCarKey = "Ctrl+Delete";

    public bool Pad;

    public bool Coop;

    /// <summary>
    /// This machine owns the round: the host prompt is its to show.
    /// </summary>
    public bool Host;

    public enum PromptKind { Invite, Boot }

    /// <summary>
    /// A question waiting on this machine while it owns the round.
    /// Null means nothing to answer.
    /// </summary>
    public sealed record PromptInfo(PromptKind Kind, string Name);

    public PromptInfo? Prompt;

    public sealed record EndInfo(
        string Line, bool Won, bool TimeUp, string Winner, int WinnerTeam,
        int Count, double At);

    /// <summary>
    /// Null until this round is decided.
    /// </summary>
    public EndInfo? End;

    public sealed record Standing(
        int Rank, string Name, int Team, int Score, int Kills, int Deaths,
        bool Me);

    public sealed record FinalInfo(
        System.Collections.Generic.IReadOnlyList<Standing> Standings,
        double? NextRound);

    /// <summary>
    /// The final leaderboard with the countdown to the next round.
    /// </summary>
    public FinalInfo? Final;

    /// <summary>
    /// The scoreboard table.
    /// </summary>
    public ScoreView Board;

    public bool BoardLocked;

    /// <summary>
    /// Reads Kind from this frame, so Kind must be filled in before team names are asked for.
    /// </summary>
    public string TeamName(int team) => MeleeGame.TeamName(Kind, team);
    /// <summary>
    /// Each frame gets its own feed instance, so frames do not share one list.
    /// </summary>
    public HudFeed Feed = new();
}
