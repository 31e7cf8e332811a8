using I76.Sim.Missions;

namespace I76.Net.Hud;

/// <summary>
/// What a board needs to know that is not the board's to decide:
/// <b>you cannot score what no screen's own config ever resolved</b>. I76.EXE
/// resolves every stat-column predicate once over a single
/// <c>(match_mode, team_play)</c> pair at startup
/// (<c>THUNK_FUN_00471fc0</c>); <see cref="ScoreEntry"/>'s factories dispatch
/// on <i>entry type</i> alone and never consult the mode at all, let alone
/// <see cref="TeamPlay"/>. The old constructor was therefore a compile error
/// away from any called rule - <b>R116</b>. This record is the unified
/// dispatch's whole sanctioned input, plus the presentation fields the surface
/// renderers need but that are not scoring decisions.
/// </summary>
public sealed record ScoreContext(MeleeKind Kind, bool TeamPlay, int MySlot, bool Host,
    ScoreOrder Order, int PerPage)
{
    /// <summary>The host's slot, or -1.</summary>
    public int HostSlot { get; init; } = -1;

    /// <summary>The same with the page size named PageSize, as the HUD's demo passes it; a long, as a second
    /// constructor can't differ from the first by a name alone.</summary>
    public ScoreContext(MeleeKind Kind, bool TeamPlay, int MySlot, bool Host, ScoreOrder Order, long PageSize)
        : this(Kind, TeamPlay, MySlot, Host, Order, (int)PageSize) { }
}
