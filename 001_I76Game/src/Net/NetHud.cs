using System;
using System.Linq;
using System.Collections.Generic;
using Godot;
using I76.Formats.Input;
using I76.Formats.Shell;
using I76.Net;
using I76.Net.Hud;
using I76.Server;
using I76.Sim.Missions;
using Environment = System.Environment;

namespace I76.Game.Net;

/// <summary>
/// The network HUD: chat, kill feed, link state, game-over panel.
/// </summary>
public partial class NetHud : CanvasLayer
{
    /// <summary>
    /// Any non-empty value other than "0" turns the prediction debug line on.
    /// </summary>
    readonly bool _debug = Environment.GetEnvironmentVariable("I76_NET_DEBUG") is { Length: > 0 } d && d != "0";
    string _hostStatus;

    /// <summary>
    /// Set by the session that hosts.
    /// </summary>
    public bool Host { get; set; }

    /// <summary>
    /// The server we host; null when we only joined.
    /// </summary>
    public NetMeleeServer Server { get; set; }
    public bool Nitro { get; init; }
    public Action Won { get; init; }
    public Func<bool> Cutscene { get; init; }

    /// <summary>
    /// True while we may send a chat line.
    /// </summary>
    public Func<bool> CanChat { get; init; }

    public string RaiseKey => GameKeys.KeyOf(GameKey.CbMode) ?? "Space";

    /// <summary>
    /// A co-op round is told by the accept carrying co-op data; co-op hides scores, the new-car
    /// hint and the come-back option.
    /// </summary>
    bool Coop => Client.Accept?.Coop != null;

    public Func<bool> Modern { get; init; }
    public string LeeFont { get; init; }

    /// <summary>
    /// True while the locked scoreboard takes the mouse.
    /// </summary>
    public bool Pointer => _boardUp && _lock.Locked && (CanChat?.Invoke() ?? true) && Cutscene?.Invoke() != true;

    public bool Decided { get; private set; }

    string _reconfigured;
    /// <summary>
    /// The host's slot, learned from its announcement; -1 until then.
    /// </summary>
    int _hostSlot = -1;
    CbVoice _cb;
    NetHudClassic _classic;
    NetHudModern _modern;

    /// <summary>What either frame needs to draw.</summary>
    NetHudFrame Gather()
    {
        var f = new NetHudFrame { T = _t, Feed = _feed, Ping = Client.Ping, Kind = Kind,
            Goal = Goal, Host = Host,
            Pad = Godot.Input.GetConnectedJoypads().Count > 0,
            Coop = Coop
        };
        var a = Client.Accept;
        var sc = Client.Scores;
        if (Client.State != ClientState.InGame)
            f.Connection = $"{Client.State}{(Client.Reason != null ? ": " + Client.Reason : "")}";

        // Distances are in metres and shown in centimetres, so an error of 0.034 reads "3.4 cm";
        // "ahead" is how many input ticks the server has not yet acknowledged.
        if (_debug) f.Debug = Predictor is { } p
            ? $"prediction: off {p.LastError * 100:0.0} cm, fix {p.LastCorrection * 100:0.0} cm, offset {p.Offset * 100:0.0} cm, {p.Corrections}/{p.Compared} off, {p.Snaps} snaps, ahead {Client.InputTick - Client.AckedInput}"
            : "prediction: off";

        var host = HostStatus?.Invoke();
        if (host != null)
        {
            // The host status is printed only when it changes, so a steady status does not flood
            // the log every frame.
            if (host != _hostStatus) GD.Print($"[melee] {host}");
            _hostStatus = host;
            f.HostStatus = host;
        }

        if (a != null)
        {
            f.TeamPlay = a.TeamPlay;
            f.MySlot = a.Slot;
            f.TimeLimit = a.TimeLimit;
            // A missing goal value falls back to the maximum score only for deathmatch; other
            // goals get 0, which the goal line reads as "no target".
            f.GoalValue = a.GoalValue > 0 ? a.GoalValue
                : f.Goal == MeleeGoal.Deathmatch ? a.MaxScore : 0;
        }

        if (sc != null && !f.Coop)
        {
            f.HasScores = true;
            f.Clock = sc.Clock;

            var me = sc.Players.FirstOrDefault(p => p.Slot == f.MySlot);
            f.MyTeam = me?.Team ?? 0;

            var rows = sc.Players.Select(p => (Team: (int)p.Team, p.Score, p.Kills)).ToList();
            // Each row is reduced to team, score and kills so the leader can be computed the same
            // way for sides and for single players.
            f.Leader = GoalCount.Leader(f.Goal, f.TeamPlay, rows);

            // The count a player is chasing is their own team's, or their own
            // when the sides are not playing.
            f.Mine = me == null ? 0 : f.TeamPlay
                ? GoalCount.Leader(f.Goal, true, rows.Where(r => r.Team == me.Team))
                : f.Goal == MeleeGoal.Deathmatch ? me.Score : me.Kills;

            // Places are ranked among teams in team play and among players otherwise, so Field is
            // the number of teams or of players.
            var slots = f.TeamPlay ? ScoreTable.Teams(sc.Players, f.Kind, TeamName).Select(t => ScoreTable.Metric(f.Kind, t.Score, t.Kills)).ToList()
                : sc.Players.Select(p => ScoreTable.Metric(f.Kind, p.Score, p.Kills)).ToList();
            // A player not on the board gets 0, which still yields a place from the full field.
            var mine = me == null ? 0 : f.TeamPlay
                ? ScoreTable.Teams(sc.Players, f.Kind, TeamName).Where(t => t.Team == me.Team).Select(t => ScoreTable.Metric(f.Kind, t.Score, t.Kills)).FirstOrDefault()
                : ScoreTable.Metric(f.Kind, me.Score, me.Kills);
            f.Field = slots.Count;
            f.Place = ScoreTable.Place(mine, slots);
        }

        f.GoalLine = GoalLine(f.Goal, f.GoalValue, f.TimeLimit, f.Clock, f.HasScores, f.Leader);

        if (f.Kind == MeleeKind.Ctf)
            foreach (var fl in World.Flags)
                f.Flags.Add((fl.Team, fl.State, fl.State == 4 && fl.Carrier != 0 ? CarName(fl.Carrier) : null,
                    sc?.Players.Where(p => p.Team == fl.Team).Select(p => p.Kills).DefaultIfEmpty(0).Max() ?? 0));

        bool boardHeld = ScoresHeld() || PadBackHeld();
        // The lock turns a held key into an open board and can keep it open after release; the
        // cursor is dropped whenever the lock is off so a stale row is never picked.
        bool board = _lock.Update(boardHeld, _t);
        _boardUp = board;
        if (!_lock.Locked) _cursor = -1;
        if (board)
        {
            f.Board = PlayersPage();
            _boardSeen = true;
            f.BoardLocked = _lock.Locked;
            f.BoardCursor = _cursor;
        }

        f.ScoresKey = ScoresKeyLabel();
        // The scores hint shows only during the first 90 seconds and only until the board has been
        // opened once.
        f.ScoresHint = !_boardSeen && _t < 90;
        f.ChatKey = GameKeys.KeyOf(GameKey.Chat) ?? "Backspace";
        f.NewCarKey = GameKeys.KeyOf(GameKey.NewCar) ?? "Ctrl+Delete";
        f.ChatHint = CanChat?.Invoke() ?? true;
        f.NewCarHint = !f.Coop;
        f.CbTx = _cb?.Transmitting ?? false;
        // Muted is shown only while voice is not switched off, so an off voice never reads as
        // muted.
        f.CbMuted = _cb is { Off: false } && Client.CbMuted;
        if (_cb is { Enabled: true, Off: false })
        {
            var talking = new List<(string, int)>();
            foreach (var t in _cb.Talking) talking.Add(t);
            f.CbTalking = talking;
            var key = Controls.Binding("POETRY");
            // An empty binding or the unbound marker "-----" falls back to the C label.
            f.CbKey = key is { Length: > 0 } and not "-----" ? key : "C";
            f.CbHint = true;
        }

        f.ChatOpen = _chat.Active;
        f.ChatText = _chat.Text;
        // A pending boot outranks an invite, so only one prompt is drawn at a time.
        if (_boot is { } b) f.Prompt = new(NetHudFrame.PromptKind.Boot, b.Name);
        else if (Server?.PendingInvite is { } inv) f.Prompt = new(NetHudFrame.PromptKind.Invite, inv.Item1);
        f.End = _end;
        if (_final is { } standings)
        {
            // Ranks come from the final scores in the order given, so tied scores can share a
            // rank.
            var ranks = ScoreTable.Ranks(standings.Select(x => x.Score).ToList());
            f.Final = new(standings.Select((x, i) =>
            {
                var row = sc?.Players.FirstOrDefault(p => p.Slot == x.Slot);
                return new NetHudFrame.Standing(ranks[i], SlotName(x.Slot), row?.Team ?? 0,
                    x.Score, row?.Kills ?? 0, row?.Deaths ?? 0, x.Slot == f.MySlot);
            }).ToList(), _nextRound is { } at ? Math.Max(0, at - _t) : null);
        }
        else if (_deadAt is { } died)
        {
            // The death panel is dropped once the round is decided; the respawn countdown can go
            // below zero if the respawn is late.
            if (a != null && !Decided) f.Death = new(_killer?.Name, _killer?.Team ?? 0,
                _killer?.Suicide == true, a.RespawnDelay - (_t - died), a.RespawnDelay, RaiseKey, _reconfigured);
        }

        return f;
    }

    public bool CanComeBack => _deadAt != null && !Decided && _final == null && !Coop;
    public bool CanSkip(int mySlot)
    {
        if (Server != null) return true; // the host may always start the round
        if (_hostSlot >= 0) return _hostSlot == mySlot;
        // Otherwise the lowest slot on the scoreboard is the host.
        var players = Client.Scores?.Players;
        // With no scoreboard, any player may skip; otherwise only a player whose slot is at or
        // below every listed slot.
        return players == null || players.Count == 0 || players.Min(p => p.Slot) >= mySlot;
    }

    readonly ChatEntry _chat = new() { MaxLength = 120 };
    /// <summary>
    /// The host's keys for the pending prompt: fire confirms a boot or accepts
    /// an invite, skip drops the boot or declines, exit hides the invite.
    /// Any other key with a board row picks that row's driver for booting.
    /// </summary>
    public bool HostKey(GameKey g, int bootRow = 0)
    {
        if (Server == null) return false;
        switch (g)
        {
            case GameKey.FireGun:
                if (_boot is { } b)
                {
                    _boot = null;
                    // The boot is cleared before kicking so a failed kick does not leave the
                    // prompt up; the error goes to the feed.
                    if (Server.Kick(b.Slot) is { } err) Say(err);
                    return true;
                }
                return Server.AnswerInvite(InviteAnswer.Accept) != null;
            case GameKey.Skip:
                if (_boot is { } k) { _boot = null; return true; }
                return Server.AnswerInvite(InviteAnswer.Decline) != null;
            case GameKey.Exit:
                // Exit hides an invite only when no boot is pending, so it cannot drop a boot by
                // mistake.
                return _boot is null && Server.AnswerInvite(InviteAnswer.Hide) != null;
        }
        if (bootRow <= 0) return false;
        var numbered = PlayersPage()?.Numbered ?? [];
        // Only rows 1 to 9 that exist on the page can be picked; any other number clears the boot
        // but still counts as handled.
        _boot = bootRow <= 9 && bootRow <= numbered.Count ? numbered[bootRow - 1] : null;
        return true;
    }


    /// <summary>
    /// The Back button held on a standard gamepad, unless Back is bound to
    /// something else.
    /// </summary>
    static bool PadBackHeld()
    {
        // Back is left alone while controls are suspended, the window is unfocused, or Back has
        // its own binding.
        if (Controls.Suspended || !Controls.Focused() || Controls.PadButtonBound(JoyButton.Back)) return false;
        foreach (var pad in Godot.Input.GetConnectedJoypads())
            if (GodotPads.IsStandard(pad) && Godot.Input.IsJoyButtonPressed(pad, JoyButton.Back)) return true;
        return false;
    }

    /// <summary>
    /// The label of a binding: the first token of a combination, or "Tab"
    /// for an unbound slot.
    /// </summary>
    public static string KeyLabel(string binding)
    {
        // "Ctrl+Tab" gives "Ctrl"; an empty or whitespace-only binding gives no token and reads as
        // Tab.
        var token = binding.Split([' ', '\t', '+', ','], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (token == null || token == "-----") return "Tab";
        return token switch
        {
            "Quote" => "'",
            "SemiColon" => ";",
            "BackQuote" or "Grave" => "`",
            "Comma" => ",",
            "Period" => ".",
            _ => token
        };
    }
    public bool CbTransmitting => _cb?.Transmitting ?? false;
}
