using System.Collections.Generic;
using System.Linq;
using I76.Formats.Shell;

namespace I76.Game.Shell;

/// <summary>Credits: the credits roll over the native menu backdrop in font
/// 66, scrolling up until the last line clears the top edge; a click or
/// Escape ends it.</summary>
public sealed class CreditsScreen : OverlayScreen
{
    private ShellFont? _measure, _draw;
    private readonly List<(string text, int y)> _lines = new();
    private double _since;
    protected override int Record => 13;

    /// <summary>Opened over Options - ending returns to it, not the main menu.</summary>
    public bool FromOptions { get; init; }

    /// <summary>The screen to go to after the roll; the main menu when unset.</summary>
    public System.Func<ShellScreen>? Then { get; init; }

    public override bool EscapeOpensOptions => false;

    protected override void Build()
    {
        _measure = Label;
        _draw = Shell.Db.Font(66);
        var lines = Shell.Db.Credits();
        for (int i = 0; i < lines.Length; i++)
            _lines.Add((lines[i], 480 + (_draw.Height + 2) * i));
        // Stopped first so the single-play credits track does not overlap the menu loop.
        Shell.StopMusic();
        // the credits track, played once
        Shell.PlayMusic(8, false);
    }

    protected override void Redraw() => Frame.RestoreAll(); // the roll scrolls the full view

    public override void Tick()
    {
        // An empty credits list ends the roll on the first tick.
        if (Shell.Clicked || Shell.Keys.Contains(global::Godot.Key.Escape) || _lines.Count == 0) { End(); return; }
        // One pixel up every 30 ms; a line is dropped once it has fully
        // cleared the top edge.
        _since += Shell.Delta;
        if (_since < 0.03) return;
        // Resets rather than subtracting 30 ms, so a slow frame still moves only one pixel.
        _since = 0;
        int step = _draw!.Height + 2;
        // Walks backwards so RemoveAt does not shift lines not yet visited.
        for (int i = _lines.Count - 1; i >= 0;  i--)
        {
            var (text, y) = _lines[i];
            // The old band is restored before moving so no trail is left behind.
            if (y < 480) Frame.Restore(0, y, 640, step);
            y--;
            // Dropped once its whole band, height plus 2, is above the top edge.
            if (y < -step) _lines.RemoveAt(i);
            else _lines[i] = (text, y);
        }
        foreach (var (text, y) in _lines)
            if (y < 480 && text.Length > 0)
                Frame.Text(_draw, 320 - _measure!.Measure(text) / 2, y, text);
    }

    private void End()
    {
        Shell.StopMusic();
        // back on the menu loop
        Shell.PlayMusic(13, true);
        // From Options the shell stays on its current screen under the Options overlay.
        if (FromOptions)
        {
            Shell.Overlay(new OptionsScreen());
            return;
        }
        Shell.Overlay(null);
        Shell.Go(Then?.Invoke() ?? new MainMenuScreen());
    }
}
