/*
 * Wires the HUD into the scene and turns input and network news into HUD state. _Ready adds the
 * classic and modern frames and the CB voice node, then subscribes to the world's news and
 * renewals. _Input gives the locked board the first look, then handles page turns and opening
 * chat; while chat is open it feeds every key press to the chat entry. A finished line goes to ban
 * commands, then CB commands, then the server. OnNews fills the feed, slot names, death, boot and
 * end-of-round fields that Gather reads each frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Formats.Input;
using I76.Formats.Shell;
using I76.Net;
using I76.Net.Hud;
using I76.Server;
using I76.Sim.Missions;
using TextEntry = I76.Game.Shell.TextEntry;

namespace I76.Game.Net;

public partial class NetHud
{
    public override void _Ready()
    {
        // A canvas layer of 20 draws over layers with lower numbers.
        Layer = 20;
        AddChild(_classic = new() { LeeFont = LeeFont, Name = "Classic" });
        AddChild(_modern = new() { Name = "Modern" });
        // The voice node gets callbacks rather than values, so host status, names and the player
        // list are read fresh on each use. Players leaves out our own slot and yields an empty
        // list before any scores arrive.
        AddChild(_cb = new()
        {
            Client = Client,
            Name = nameof(CbVoice),
            Say = s => Say(s, FeedKind.Cb),
            // An open chat line cuts the talking off.
            CanTalk = () => (CanChat?.Invoke() ?? true) && !_chat.Active,
            NameOf = SlotName,
            TeamOf = SlotTeam,
            IsHost = () => Server != null,
            HostMute = (who, mute) => Server?.CbMute(who, mute),
            HostMutedList = () => Server?.CbMuted ?? [],
            Players = () => Client.Scores?.Players
                .Where(p => p.Slot != Client.Accept?.Slot)
                .Select(p => ((int)p.Slot, p.Name)) ?? []
        });
        World.News += OnNews;
        // Only a respawn of our own car clears the death panel, the queued new car and the killer.
        // A renewal without respawn is reported by OnNews as a regeneration instead.
        World.Renewed += (m, respawn) =>
        {
            if (m == World.Own && respawn) { _deadAt = null; _reconfigured = null; _killer = null; }
        };
    }

    /// <summary>
    /// With no Modern callback the modern frame is used.
    /// </summary>
    bool IsModern => Modern?.Invoke() ?? true;

    public override void _Input(InputEvent e)
    {
        // While chat is closed the locked board takes the mouse and the pad first.
        if (!_chat.Active && Pointer && BoardInput(e))
        {
            // Returning here keeps a board click or pad press from also reaching the chat or
            // page-turn handling below.
            GetViewport().SetInputAsHandled();
            return;
        }

        // Only key presses go on; releases and other events pass through untouched.
        if (e is not InputEventKey k || !k.Pressed) return;

        if (!_chat.Active)
        {
            if (!k.Echo && k.CtrlPressed && k.Keycode is Key.Pagedown or Key.Pageup)
            {
                // The page is clamped at zero here; a page past the end is clamped when
                // PlayersPage next builds the view.
                _boardPage = Math.Max(0, _boardPage + (k.Keycode == Key.Pagedown ? 1 : -1));
                GetViewport().SetInputAsHandled();
            }
            else if (!k.Echo && GameKeys.CommandOf(k) == GameKey.Chat && Client.State == ClientState.InGame)
            {
                if (CanChat?.Invoke() ?? true)
                {
                    _chat.Open();
                    // Suspending Controls keeps the typed letters from driving the car. It also
                    // stops ScoresHeld and PadBackHeld from raising the board while chat is open.
                    Controls.Suspended = true;
                    GetViewport().SetInputAsHandled();
                }
            }

            // Other keys are left unhandled so the game's own bindings still see them.
            return;
        }
        // While chat is open every key press is consumed, including ones bound to game commands.
        GetViewport().SetInputAsHandled();

        var key = k.Keycode switch
        {
            Key.Enter or Key.KpEnter => ChatKey.Send,
            Key.Escape => ChatKey.Close,
            Key.Backspace => ChatKey.Back,
            _ => ChatKey.Other
        };
        // A held Enter or Escape must not send or close again.
        if (k.Echo && key is ChatKey.Send or ChatKey.Close) return;
        char typed = TextEntry.Typed((int)k.Unicode, (int)k.KeyLabel, k.ShiftPressed,
            k.CtrlPressed || k.AltPressed || k.MetaPressed);
        // A written line is tried first as a /ban or /unban command, then as a CB voice command.
        // Only if neither takes it is it sent to the server as chat.
        if (_chat.Press(key, typed) == ChatResult.Write && !BanCommand(_chat.Sent))
            if (_cb?.Command(_chat.Sent) != true) Client.SendChat(_chat.Sent);
        // Send or Escape can close the entry, and then the game controls are given back.
        if (!_chat.Active) Controls.Suspended = false;
    }

    public override void _ExitTree()
    {
        // Controls' flags are shared, so a HUD removed with chat open or the board locked would
        // otherwise leave the game's controls suspended or its clicks captured.
        Controls.PointerClicks = Controls.Suspended = false;
    }

    /// <summary>/ban NAME and /unban NAME, the host's roster of banned callsigns.
    /// Taken only when we host.</summary>
    bool BanCommand(string text)
    {
        // At most two pieces, so a name with spaces stays whole: "/ban Big Al" gives the command
        // "/ban" and the name "Big Al".
        var w = text.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        bool ban = w.Length > 0 && w[0].Equals("/ban", StringComparison.OrdinalIgnoreCase);
        bool unban = w.Length > 0 && w[0].Equals("/unban", StringComparison.OrdinalIgnoreCase);
        // False lets any other text go on to the CB commands or chat.
        if (!ban && !unban) return false;
        var who = w.Length > 1 ? w[1].Trim() : "";
        // True even when refused, so a non-host's /ban is never sent out as a chat line.
        if (Server == null) { Say("Only the host can ban a player", FeedKind.Cb); return true; }
        // A null from Unban is taken as success and gets a confirmation line; any other string is
        // shown as it is.
        if (unban) { Say(Server.Unban(who) ?? who + ": the ban is lifted", FeedKind.Cb); return true; }
        // Without a name, list the roster.
        if (who.Length == 0)
        {
            // A bare /ban lists the roster instead of banning.
            var banned = Server.Banned;
            Say(banned.Count == 0 ? "Nobody is banned (/ban NAME, /unban NAME)" : "Banned: " + string.Join(", ", banned), FeedKind.Cb);
        }
        else if (Server.Ban(who) is { } err) Say(err, FeedKind.Cb);
        return true;
    }

    /// <summary>
    /// The board's rows in screen terms, from whichever frame is shown.
    /// </summary>
    IReadOnlyList<(HudRect Row, int Line)> BoardRows => IsModern ? _modern.BoardRows : _classic.BoardRows;

    /// <summary>
    /// The board's mouse, keyboard and gamepad handling: the mouse moves the
    /// cursor, a click picks a row and the wheel turns the page; Escape closes
    /// the lock; on a standard pad the D-Pad moves up and down, right picks
    /// and left closes.
    /// </summary>
    bool BoardInput(InputEvent e)
    {
        if (e is InputEventMouseMotion)
        {
            var at = GetViewport().GetMousePosition();
            _cursor = BoardCursor.RowAt(BoardRows, at.X, at.Y);
            // Motion only moves the cursor and returns false, so the motion event is not consumed.
            return false;
        }

        if (e is InputEventMouseButton sw)
            if (sw.Pressed && sw.ButtonIndex is MouseButton.WheelDown or MouseButton.WheelUp)
            {
                // The wheel turns the page like Ctrl+PageDown and Ctrl+PageUp, clamped at zero in
                // the same way.
                _boardPage = Math.Max(0, _boardPage + (sw.ButtonIndex == MouseButton.WheelDown ? 1 : -1));
                return true;
            }

        if (e is InputEventMouseButton m && m.Pressed && m.ButtonIndex == MouseButton.Left)
        {
            var at = GetViewport().GetMousePosition();
            // The row under the mouse is picked, and a double click is passed on so Pick can turn
            // it into a confirming kick.
            Pick(BoardCursor.RowAt(BoardRows, at.X, at.Y), m.DoubleClick);
            return true;
        }

        if (e is InputEventKey key && key.Pressed && !key.Echo && key.Keycode == Key.Escape)
        {
            _lock.Close();
            return true;
        }

        // Only standard-layout pads are read, the same test PadBackHeld uses for raising the
        // board.
        if (e is InputEventJoypadButton b && b.Pressed && GodotPads.IsStandard(b.Device))
            switch (b.ButtonIndex)
            {
                case JoyButton.DpadUp: Move(-1); return true;
                case JoyButton.DpadDown: Move(1); return true;
                case JoyButton.DpadRight: Pick(_cursor); return true;
                case JoyButton.DpadLeft: _lock.Close(); return true;
            }

        return false;
    }

    /// <summary>
    /// Steps the cursor along the page's lines, turning the page when it runs
    /// off either end.
    /// </summary>
    void Move(int delta)
    {
        var page = PlayersPage();
        if (page == null) return;
        // Step gives the line to land on and how many pages it ran off. With zero pages the cursor
        // moves within the page, or stays put when no line was found.
        var (targeted, pages) = BoardCursor.Step(page.Lines, _cursor, delta);
        if (pages == 0) { if (targeted >= 0) _cursor = targeted; return; }
        var was = page.Page;
        _boardPage = Math.Max(0, was + pages);
        var moved = PlayersPage();
        // If clamping leaves the same page, as when stepping down off the last page, the cursor
        // stays where it was. Otherwise End places it at one end of the new page, told whether the
        // step went back.
        if (moved != null && moved.Page != was) _cursor = BoardCursor.End(moved.Lines, pages < 0);
    }

    /// <summary>
    /// Points the cursor at a player line; on the host, a pick asks to boot
    /// that driver and a confirming pick kicks them.
    /// </summary>
    void Pick(int slot, bool doubleClick = false)
    {
        if (slot < 0) return;
        // The cursor moves on any client; only a host goes on to booting.
        _cursor = slot;
        if (Server == null) return;
        var line = PlayersPage()?.Lines.FirstOrDefault(l => l.Kind == ScoreLineKind.Player && l.Slot == slot);
        if (line == null) return;
        // Boot decides from the pending boot slot and the double click whether this pick asks or
        // kicks. An Ask sets _boot, which Gather shows as the prompt and HostKey can confirm with
        // fire.
        switch (BoardCursor.Boot(true, line, _boot?.Slot ?? -1, doubleClick))
        {
            case BootPick.Ask:
                _boot = ((byte)slot, line.Name);
                break;
            case BootPick.Kick:
                _boot = null;
                if (Server.Kick(slot) is { } err) Say(err);
                break;
        }
    }

    /// <summary>
    /// Teams 1 to 3 get their own colours; team 0 and any other value draw grey.
    /// </summary>
    public static Color TeamColour(int team) => team switch
    {
        1 => new(1.0f, 0.15f, 0.15f, 1.0f),
        2 => new(0.2f, 0.9f, 0.2f, 1.0f),
        3 => new(0.7f, 0.3f, 1.0f, 1.0f),
        _ => new(0.85f, 0.85f, 0.85f, 1.0f),
    };

    /// <summary>
    /// Before the accept reply arrives, the kind reads as Massacre.
    /// </summary>
    MeleeKind Kind => Client.Accept?.Kind ?? MeleeKind.Massacre;

    MeleeGoal Goal
    {
        get
        {
            var a = Client.Accept;
            if (a == null) return MeleeGoal.Deathmatch;
            // A Massacre goal means the goal follows the kind: Rampage plays to Team, Ctf to Ctf,
            // anything else to Deathmatch. Before the accept reply, Deathmatch is used.
            if (a.Goal != MeleeGoal.Massacre) return a.Goal;
            return a.Kind switch { MeleeKind.Rampage => MeleeGoal.Team, MeleeKind.Ctf => MeleeGoal.Ctf, _ => MeleeGoal.Deathmatch };
        }
    }

    string TeamName(int team) => MeleeGame.TeamName(Kind, team);

    /// <summary>
    /// The round's goal line: the time left on a timed round, else the
    /// leading count, out of the goal value where there is one.
    /// </summary>
    public static string GoalLine(MeleeGoal goal, int value, float timeLimit, float clock, bool hasScores, int lead)
    {
        // A timed round shows the time left once scores exist. For a limit of 900 and a clock of
        // 125.5, left is 774, shown as 00H:12M:54S; an overrun clock shows zero.
        if (timeLimit > 0 && hasScores) { int left = (int)Math.Max(0, timeLimit - clock); return $"{left / 3600:00}H:{left / 60 % 60:00}M:{left % 60:00}S Minutes Remaining"; }
        if (!hasScores) return "";
        var unit = goal switch { MeleeGoal.Team => "Laps Completed", MeleeGoal.Ctf => "Flag Captures", MeleeGoal.Tag => "Kills", _ => "Points" };
        // With no goal value, only Team and Ctf show the bare count; other goals show nothing.
        // With a value, a lead of 3 out of 10 reads "3 of 10 Points".
        if (value <= 0) return goal is MeleeGoal.Team or MeleeGoal.Ctf ? $"{lead} {unit}" : "";
        return $"{lead} of {value} {unit}";
    }

    string SlotName(int slot) =>
        Client.Scores?.Players.FirstOrDefault(p => p.Slot == slot)?.Name ?? _slotNames.GetValueOrDefault(slot) ?? $"player {slot + 1}";

    int SlotTeam(int slot) => Client.Scores?.Players.FirstOrDefault(p => p.Slot == slot)?.Team ?? 0;

    /// <summary>
    /// The name shown for a car: its driver's, or for a computer-driven car
    /// its filler name, else "AI" and the car's definition.
    /// </summary>
    string CarName(int serial)
    {
        var info = World.Cars.GetValueOrDefault(serial)?.Info;
        if (info == null) return "?";
        // A negative owner marks a computer-driven car: its filler name, or "AI" and the
        // definition's file name without extension.
        if (info.Owner < 0)
        {
            return MeleeDrivers.ForFillEntity(info.Name)
                ?? "AI " + System.IO.Path.GetFileNameWithoutExtension(info.Def);
        }
        // A player car with an empty name falls back on its owner's slot name.
        return info.Name.Length > 0 ? info.Name : SlotName(info.Owner);
    }

    int CarTeam(int serial) => World.Cars.GetValueOrDefault(serial)?.Info.Team ?? 0;

    // ---- kill feed and prompts ------------------------------------------------

    public void Say(string s, FeedKind kind = FeedKind.Info)
    {
        GD.Print($"[melee] {s}");
        // Feed entries are stamped with the HUD clock, which _Process uses to expire them.
        _feed.Add(new(kind, s, _t));
    }

    void Line(FeedEntry e)
    {
        GD.Print($"[melee] {e.Text}");
        _feed.Add(e);
    }
    /// <summary>
    /// Standings set by the game-over news; once non-null, Gather shows the final panel instead of
    /// the death panel. _nextRound is an absolute HUD time.
    /// </summary>
    IReadOnlyList<(byte Slot, int Score)> _final;
    double? _nextRound;

    void OnNews(NetEvent e)
    {
        bool team = Client.Accept?.TeamPlay ?? false;
        // Read per event, since the accept reply may not have come yet; then team play is off and
        // the slot is -1.
        int mySlot = Client.Accept?.Slot ?? -1;

        switch (e)
        {
            case JoinedEvent j:
                _slotNames[j.Slot] = j.Name;
                // The name kept here lets SlotName name a player before the scoreboard lists them.
                // Clearing _gone lets a later leave be reported again.
                _gone.Remove(j.Slot);
                Line(new(FeedKind.Join, NetLines.Join(Nitro, team, j.Name, TeamName(j.Team)), _t) { Who = j.Name, WhoTeam = team ? j.Team : 0 });
                break;
            case LeftEvent l:
                // HashSet.Add is false for a slot already gone, so a repeated leave is reported
                // only once. A boot prompt or cursor on the leaving slot is dropped.
                if (_gone.Add(l.Slot)) Line(new(FeedKind.Link, NetLines.Leave(Nitro, SlotName(l.Slot)), _t) { Who = SlotName(l.Slot), WhoTeam = team ? SlotTeam(l.Slot) : 0 });
                if (_boot?.Slot == l.Slot) _boot = null;
                if (_cursor == l.Slot) _cursor = -1;
                break;
            case KillEvent k:
                string hit = CarName(k.Victim);
                // Attacker serial 0 means no attacker, so the feed line names only the victim.
                string src = k.Attacker == 0 ? null : CarName(k.Attacker);
                Line(new(FeedKind.Kill, NetLines.Kill(hit, src), _t)
                {
                    Who = src, What = hit,
                    WhoTeam = team && k.Attacker != 0 ? CarTeam(k.Attacker) : 0,
                    WhatTeam = team ? CarTeam(k.Victim) : 0,
                    ByMe = k.Attacker != 0 && k.Attacker == World.OwnSerial,
                    OnMe = k.Victim == World.OwnSerial
                });
                if (k.Victim == World.OwnSerial)
                {
                    _deadAt = _t;
                    // _deadAt starts the respawn countdown Gather shows. The kill counts as a
                    // suicide when attacker and victim are the same car.
                    _killer = (src, team && k.Attacker != 0 ? CarTeam(k.Attacker) : 0, k.Attacker == k.Victim);
                }

                break;
            case KilledEvent kd:
                // Starts the countdown only when a kill line has not already set it, so the
                // earlier time is kept.
                if (kd.Car == World.OwnSerial && _deadAt == null) _deadAt = _t;
                break;
            case RenewedEvent rn:
                if (rn.Car == World.OwnSerial && !rn.Respawn) Say("regenerated  +400", FeedKind.Cb);
                break;
            case ChatEvent c:
                // A server line starting with *** may name the new host.
                if (c.From < 0 && c.Text.StartsWith("***"))
                {
                    Say(c.Text);
                    // The line is matched against NetLines.NewHost for each scoreboard name. The
                    // nameless form is taken as naming this client, whose slot becomes the host
                    // slot that CanSkip checks.
                    if (Client.Scores?.Players.FirstOrDefault(p => c.Text == NetLines.NewHost(p.Name)) is { } cb)
                        _hostSlot = cb.Slot;
                    else if (c.Text == NetLines.NewHost(null)) _hostSlot = mySlot;
                }
                else Line(new(FeedKind.Chat, NetLines.Chat(c.From < 0 ? "Server" : SlotName(c.From), c.Text), _t) { Who = c.From < 0 ? "Server" : SlotName(c.From), What = c.Text, WhoTeam = c.From >= 0 && team ? SlotTeam(c.From) : 0, ByMe = c.From == mySlot });
                break;
            case EndEvent end:
                Decided = true;
                // Decided hides the death panel and ends CanComeBack. Closing the lock keeps the
                // board from holding the mouse over the end text.
                _lock.Close();
                // rank is read from our scoreboard row's Team, 0 when the row is missing.
                var rank = Client.Scores?.Players.FirstOrDefault(p => p.Slot == mySlot)?.Team ?? 0;
                var winner = end.Winner >= 0 ? SlotName(end.Winner) : "?";
                var text = NetLines.End(end, Nitro, Goal, team, mySlot, rank, winner, TeamName(end.Team), out var won);
                if (text != null) Say(text);
                _end = new(text, won, end.TimeUp,
                    team ? TeamName(end.Team) : end.Winner >= 0 ? winner : null,
                    team ? end.Team : end.Winner >= 0 ? SlotTeam(end.Winner) : 0,
                    end.Count, _t);
                // The Won callback fires only when NetLines.End reports a win.
                if (won) Won?.Invoke();
                break;
            case GameOverEvent go:
                // A co-op crew only closes the round; the standings panel is for melee.
                if (Coop)
                {
                    Decided = true;
                    _lock.Close();
                    break;
                }
                // The countdown is absolute: at _t 300 with 15 seconds to the next round,
                // _nextRound is 315, and Gather shows max(0, 315 - _t).
                _lock.Close();
                _final = go.Standings;
                if (go.NextRoundSeconds > 0) _nextRound = _t + go.NextRoundSeconds;
                break;
            case MissionEndEvent me:
                Decided = true;
                // The co-op mission end sets Decided, which hides the death panel and ends
                // CanComeBack; the result is only printed.
                GD.Print($"[co-op] the mission is {(me.Won ? "won" : "failed")}{(me.Text.Length > 0 ? ": " + me.Text : "")}");
                break;
            case RadioEvent rd:
                GD.Print($"[co-op] radio: {rd.Sound}");
                break;
            case ObjectiveEvent o:
                GD.Print($"[co-op] objective {o.Number}: {Objectives.Describe(o.Flags)}");
                break;
            case MovieEvent mv:
                GD.Print($"[co-op] movie: {mv.Name}");
                break;
        }
    }

    public void Reconfigured(ReconfigureAnswer a, string carName)
    {
        // The car's name is preferred over the answer's text. It stays on the death panel until
        // our next respawn clears it.
        if (a.Taken) _reconfigured = carName ?? a.Text;
        Say(a.Taken
            ? $"You will come back in the {carName ?? a.Text}."
            : $"New car refused: {a.Text}", FeedKind.Cb);
    }
}
