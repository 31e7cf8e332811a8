using System.Linq;
using Godot;

namespace I76.Game.Shell;

/// <summary>A bordered yes/no prompt over the current screen: clicking Yes or No inside
/// the box answers and closes it, anywhere else does nothing. Drawn with the native
/// popup box (bank 36, sprite 11) and its shadow edges; Escape declines.</summary>
public sealed class ConfirmPopup : ShellScreen
{
    public required string[] Lines { get; init; }
    public required System.Action<bool> Answer { get; init; }

    /// <summary>Per-line pixel anchors (640x480); by default a column at x 224,
    /// lines 15 pixels apart.</summary>
    public Vector2I[]? At { get; init; }

    private static readonly Rect2I Yes = new(369, 245, 49, 27);
    private static readonly Rect2I No = new(428, 245, 44, 27);

    public override bool EscapeOpensOptions => false;

    public override void Enter()
    {
        // the popup box with its shadow along the bottom and right edges
        Frame.Blit(Shell.Db.Bank(36)[11], 115, 130);
        // The shadow is a 6-pixel strip in colour 15, offset 6 pixels from the box's left and top.
        Frame.Fill(121, 350, 410, 6, 15);
        Frame.Fill(525, 136, 6, 220, 15);
        var lines = Shell.Db.Font(69);
        for (int i = 0; i < Lines.Length; i++)
        {
            // Lines past the end of At fall back to the default column.
            var at = At != null && i < At.Length ? At[i]
                : new Vector2I(224, 166 + 15 * i);
            Frame.Text(lines, at.X, at.Y, Lines[i]);
        }
    }

    public override System.Collections.Generic.IReadOnlyList<PadRegion> PadRegions => new[]
    {
        PadRegion.Of(Yes), PadRegion.Of(No),
    };

    public override void Tick()
    {
        bool answer;
        // Escape is checked first, so it wins over a click in the same tick.
        if (Shell.Keys.Contains(global::Godot.Key.Escape)) answer = false;
        // clicks outside the answer boxes are ignored
        else if (Shell.Clicked && Yes.HasPoint(Shell.Mouse)) answer = true;
        else if (Shell.Clicked && No.HasPoint(Shell.Mouse)) answer = false;
        else return;
        // restore the covered panel, close, hand the answer back
        Frame.Restore(115, 130, 416, 240);
        Shell.Modal(null);
        Answer(answer);
    }
}
