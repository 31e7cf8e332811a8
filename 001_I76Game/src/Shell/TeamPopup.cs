using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Godot;
using I76.Formats.Input;
using I76.Formats.Shell;
using I76.Sim.Missions;

namespace I76.Game.Shell;

/// <summary>The team picker over the mission lobby.
/// Shell/TeamPopup.cs.</summary>
public sealed class TeamPopup : ShellScreen
{
    /// <summary>
    /// Team row hit boxes relative to the popup's corner; the same Y is used for the X mark. Only
    /// the first Names.Count rows are active.
    /// </summary>
    internal static readonly (int X, int XE, int Y, int YE)[] Row =
    [
        (37, 190, 56, 70),
        (37, 162, 82, 95),
        (37, 175, 108, 121),
        (37, 222, 134, 147),
        (37, 178, 160, 173),
        (37, 173, 186, 199),
        (37, 163, 212, 225),
        (37, 170, 238, 251),
    ];
    private Layout? _layout;
    private int _team;

    /// <summary>The letters. Shell/TeamPopup.cs.</summary>
    public required ShellFont Font { get; init; }

    /// <summary>The CTF board's team count (unset 0).
    /// Shell/TeamPopup.cs.</summary>
    public int CtfTeams { get; init; }

    /// <summary>Shell/TeamPopup.cs.</summary>
    public required Action<int> Picked { get; init; }

    /// <summary>Escape closes the popup instead. Shell/TeamPopup.cs.</summary>
    public override bool EscapeOpensOptions => false;

    /// <summary>The board's row: none for FFA and coop, team 0 for TDM and
    /// 2..4 teams for CTF. Shell/TeamPopup.cs.</summary>
    public static int? ChoiceFor(MeleeKind? kind, bool teamPlay, int ctfTeams, bool coop) =>
        coop
            ? null
            : kind == MeleeKind.CaptureTheFlag
                ? Math.Clamp(ctfTeams, 2, 4)
                :
                teamPlay ? 0 : null;

    /// <summary>The TDM and CTF panels; the CTF list is the CTF table's
    /// names, capped at the team count. Shell/TeamPopup.cs.</summary>
    public static Layout LayoutOf(int ctfTeams)
    {
        // Zero or less means no CTF board, so the TDM layout is used.
        if (ctfTeams <= 0)
        {
            return new Layout(191, 83, 259, 314, null,
                MeleeGame.TeamNames, 37,
                (90, 162, 286, 303),
                (169, 241, 286, 303));
        }

        // Team count is held to 2..4; the sprite index 48 - n picks the panel for that count.
        int n = Math.Clamp(ctfTeams, 2, 4);
        return new Layout(205, 136, 231, 208, 48 - n,
            CtfGame.TeamNames[..n],
            36,
            (58, 129, 180, 196),
            (137, 208, 180, 196));
    }

    /// <summary>
    /// Built once on first use, so changing CtfTeams after that has no effect.
    /// </summary>
    private Layout L => _layout ??= LayoutOf(CtfTeams);

    /// <summary>Shell/TeamPopup.cs.</summary>
    public override void Enter() => Draw();

    private void Draw()
    {
        Layout l = L;
        // Restores the area including the 6-pixel drop shadow before drawing again.
        Frame.Restore(l.X, l.Y, l.W + 6, l.H + 6);
        // The CTF panel is a native sprite; the TDM panel comes from the
        // menus bank.
        Frame.Blit(
            l.NativeSprite is int c
                ? Shell.Db.BankNative(30)[c]
                : Shell.Db.Bank(36)[19],
            l.X,
            l.Y);
        // Shadow strips along the bottom and right edges.
        Frame.Fill(l.X + 6, l.Y + l.H, l.W, 6, 15);
        Frame.Fill(l.X + l.W, l.Y + 6, 6, l.H, 15);
        Frame.Text(Font, l.X + l.MarkX, l.Y + Row[_team].Y, "X", null);
    }

    /// <summary>
    /// Bounds are exclusive on all sides, so a click on a box's edge misses it.
    /// </summary>
    private bool In((int X, int XE, int Y, int YE) r, Vector2I p) =>
        r.X < p.X - L.X && p.X - L.X < r.XE && r.Y < p.Y - L.Y && p.Y - L.Y < r.YE;

    private PadRegion Reg((int X, int XE, int Y, int YE) r) =>
        PadRegion.Of((r.X + L.X, r.XE + L.X, r.Y + L.Y, r.YE + L.Y));

    /// <summary>The team rows and the two buttons. Shell/TeamPopup.cs.</summary>
    public override IReadOnlyList<PadRegion> PadRegions =>
        [.. Row.Take(L.Names.Count).Select(Reg), Reg(L.Done), Reg(L.Cancel)];

    /// <summary>Shell/TeamPopup.cs.</summary>
    public override void Tick()
    {
        if (Shell.Keys.Contains(Key.Escape))
        {
            Close(-1);
            return;
        }

        if (!Shell.Clicked)
        {
            return;
        }

        Vector2I p = Shell.Mouse;
        // Row clicks are checked before the buttons and only redraw; the popup stays open.
        for (int i = 0; i < L.Names.Count; i++)
        {
            if (In(Row[i], p))
            {
                Shell.Sound(82);
                _team = i;
                Draw();
                return;
            }
        }

        if (In(L.Done, p))
        {
            // Done gives back the marked team, which starts as row 0 if no row was clicked.
            Close(_team);
        }
        else if (In(L.Cancel, p))
        {
            // -1 tells the caller the pick was cancelled, the same as Escape.
            Close(-1);
        }
    }

    private void Close(int team)
    {
        Shell.Sound(82);
        Layout l = L;
        // Erases the popup and drops the modal before the callback, so the callback sees the
        // screen without it.
        Frame.Restore(l.X, l.Y, l.W + 6, l.H + 6);
        Shell.Modal(null);
        Picked(team);
    }

    /// <summary>The popup's markup. Shell/TeamPopup.cs.</summary>
    public sealed record Layout(
        int X,
        int Y,
        int W,
        int H,
        int? NativeSprite,
        IReadOnlyList<string> Names,
        int MarkX,
        (int X, int XE, int Y, int YE) Done,
        (int X, int XE, int Y, int YE) Cancel);
}
