/*
 * Five cursor modes numbered 0 to 4; Visible is the default zero.
 */
using System.Numerics;

namespace I76.Sim.Views
{
    public enum CursorMode
    {
        Visible = 0,
        Confined = 1,
        Hidden = 2,
        ConfinedHidden = 3,
        Captured = 4
    }
}
