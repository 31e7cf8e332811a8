/*
 * Each frame advances the HUD clock and expires old feed lines. It builds a frame from the demo
 * source when one is set, else from Gather, and shows it in the chosen modern or classic frame,
 * hiding both during a cutscene unless chat is open.
 */
using Godot;
using I76.Net;
using I76.Net.Hud;
using I76.Sim.Missions;

namespace I76.Game.Net;

public partial class NetHud
{
    public override void _Process(double delta)
    {
        _t += delta;
        _feed.Expire(_t);

        bool modern = IsModern;
        if (_demo != null) _demo.Classic = !modern;
        bool host = Server != null || Host;
        var target = _demo?.Frame(_t, host) ?? Gather();

        // A cutscene hides both frames unless chat is open.
        bool cutscene = (Cutscene?.Invoke() ?? false) && !_chat.Active;
        Controls.PointerClicks = Pointer;
        _classic.Visible = !modern && !cutscene;
        _modern.Visible = modern && !cutscene;
        if (modern) _modern.Show(target); else _classic.Show(target);
    }
}
