using System.Linq;
using Godot;
using I76.Formats.Shell;

namespace I76.Game.Shell;

/// <summary>A single-OK modal: a native popup frame over the current screen,
/// with an optional wrapped message; Escape or a click on OK closes it.</summary>
public sealed class NoticePopup : ShellScreen
{
    public required int Sprite { get; init; }

    /// <summary>Which bank the frame comes from: null takes <see cref="Sprite"/>
    /// from bank 36, else this index in native bank 30.</summary>
    public int? NativeSprite { get; init; }
    public required Rect2I Ok { get; init; }
    /// <summary>A message wrapped to up to three centred lines on the panel.</summary>
    public string? Text { get; init; }
    /// <summary>Runs after the popup closes (to drop the covering art).</summary>
    public System.Action? Closed { get; init; }

    public override bool EscapeOpensOptions => false;

    public override void Enter()
    {
        var f = NativeSprite is int n ? Shell.Db.BankNative(30)[n] : Shell.Db.Bank(36)[Sprite];
        Frame.Blit(f, 179, 194);
        // Without a sprite the shadow uses a 282 by 93 panel.
        int width = f?.Width ?? 282, height = f?.Height ?? 93;
        // The shadow edges follow the panel's size.
        Frame.Fill(185, 194 + height, width, 6, 15);
        Frame.Fill(179 + width, 200, 6, height, 15);
        if (Text == null) return;
        ShellFont lines = Shell.Db.Font(69);
        // Up to three lines, 15 pixels apart, each centred on the panel ('~').
        var wrapped = Wrap(lines, Text, width - 24, 3);
        // Centres the block around y 216: three lines start at 200, one at 216.
        int first = 216 - (wrapped.Count - 1) * 8;
        for (int i = 0; i < wrapped.Count; i++)
            Frame.Text(lines, 179 + width / 2, first + i * 15, "~" + wrapped[i]);
    }

    /// <summary>Greedy word wrap to a pixel width in font <paramref name="f"/>: at most
    /// <paramref name="max"/> lines, the last one marked "..." when text is cut, and
    /// every line fitted to the width.</summary>
    public static System.Collections.Generic.List<string> Wrap(ShellFont f, string text, int width, int max)
    {
        var lines = new System.Collections.Generic.List<string>();
        var line = "";
        foreach (var word in text.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
        {
            var next = line.Length == 0 ? word : line + " " + word;
            // A single word wider than the width still fills its own line; Fit trims it later.
            if (f.Measure(next) <= width || line.Length == 0) line = next;
            else
            {
                lines.Add(line);
                line = word;
            }
        }
        if (line.Length > 0) lines.Add(line);
        if (lines.Count > max)
        {
            lines = lines.Take(max).ToList();
            // The cut marker may push the last line past the width; the Fit pass below trims it
            // again.
            lines[^1] += "...";
        }
        for (int i = 0; i < lines.Count; i++)
            lines[i] = AddressBookPopup.Fit(f, lines[i], width);
        return lines;
    }

    public override System.Collections.Generic.IReadOnlyList<PadRegion> PadRegions => new[]
    {
        PadRegion.Of(new Rect2I(179 + Ok.Position.X, 194 + Ok.Position.Y, Ok.Size)),
    };

    public override void Tick()
    {
        bool ok = Shell.Keys.Contains(global::Godot.Key.Escape)
            || (Shell.Clicked && new Rect2I(179 + Ok.Position.X, 194 + Ok.Position.Y, Ok.Size).HasPoint(Shell.Mouse));
        if (!ok) return;
        // Always a fixed 300 by 110 area, whatever the panel's size.
        Frame.Restore(179, 194, 300, 110);
        Shell.Modal(null);
        // Runs after Modal(null), so Closed sees the popup already gone.
        Closed?.Invoke();
    }
}
