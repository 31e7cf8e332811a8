/*
 * Builds the scoreboard page from the client's scores. Context turns the accept reply into a score
 * context, with the modern frame or team play using panel order and 32 lines a page. PlayersPage
 * pages the players through ScoreTable with that context and keeps the page it got back. The two
 * static helpers read whether the scores binding, or physical Tab as a fallback, is held, and what
 * label to show for it.
 */
using Godot;
using I76.Formats.Shell;
using I76.Net;
using I76.Net.Hud;
using I76.Sim.Missions;

namespace I76.Game.Net;

public partial class NetHud
{
    ScoreContext Context(bool modern)
    {
        var a = Client.Accept;
        if (a == null) return null;
        return new(a.Kind, a.TeamPlay, a.Slot, Server != null,
            modern || a.TeamPlay ? ScoreOrder.Panel : ScoreOrder.Port,
            modern ? 32 : 10)
        {
            HostSlot = Server != null ? a.Slot : _hostSlot
        };
    }

    /// <summary>
    /// The page of players to draw, at the page asked for; the page is
    /// clamped to what exists.
    /// </summary>
    ScoreView PlayersPage()
    {
        // Null until both the accept reply and a scores list exist. Storing view.Page means the
        // next Ctrl+PageDown or wheel step starts from the page actually shown, not the one asked
        // for.
        if (Client.Scores is not { } board || Context(IsModern) is not { } ctx) return null;
        var view = ScoreTable.Players(board.Players, ctx, _boardPage, TeamName);
        _boardPage = view.Page;
        return view;
    }

    static bool ScoresHeld() =>
        Controls.Down("show_player_scores") ||
        Controls.ScoresOnFallback && !Controls.Suspended && Godot.Input.IsPhysicalKeyPressed(Key.Tab);

    static string ScoresKeyLabel()
    {
        var binding = Controls.Binding("show_player_scores");
        if (binding == "-----") return Controls.ScoresOnFallback ? "Tab" : "";
        return KeyLabel(binding);
    }
}
