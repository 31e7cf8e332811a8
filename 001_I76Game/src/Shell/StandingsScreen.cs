/*
 * Lists the results after a melee and pages through them 16 rows at a time. Repaint builds its
 * rows from Rows when given, ranked by score. In team play each team gets a totals row followed by
 * its drivers, and teams are ordered by total score. When Rows is absent, a single Result row is
 * shown instead. Tick handles the wheel and keys by calling Page, which repaints only when the top
 * row changes, and the Close button moves on to Then or to a new MeleeScreen.
 */
using I76.Formats.Input;
using I76.Sim.Missions;

namespace I76.Game.Shell;

/// <summary>
/// The standings after a melee, paged when there are more rows than fit.
/// </summary>
public sealed class StandingsScreen : ShellScreen
{
    /// <summary>A single melee result, shown when there are no rows.</summary>
    public MeleeResult? Result { get; init; }
    /// <summary>Every entrant's row.</summary>
    public IReadOnlyList<StandingRow>? Rows { get; init; }
    public Func<ShellScreen>? Then { get; init; }
    public string? Notice { get; init; }
    public bool TeamPlay { get; init; }
    public MeleeKind Kind { get; init; }
    /// <summary>The team names, for the team totals rows.</summary>
    static readonly string[] TeamNames = [.. MeleeScreen.Teams, "Red Dawn", "Gang Green", "Purple Reign", "Black Plague"];

    public override void Enter()
    {
        Repaint();
        // Closed is set to Repaint so that the standings are redrawn once the notice is dismissed.
        if (Notice is { Length: > 0 } notice)
            Shell.Modal(new NoticePopup
            {
                Sprite = 17, Ok = new(119, 61, 42, 16),
                Text = notice, Closed = Repaint,
            });
    }

    public override void Repaint()
    {
        // In the Nitro install, team kinds show only the name and score columns, with the score
        // moved to x 500.
        bool nitro = Shell.Install.IsNitro && Kind is MeleeKind.TeamBG or MeleeKind.TeamCapture;
        int artSlot = Kind == MeleeKind.TeamCapture ? 25 : Kind == MeleeKind.TeamBG ? 24 : 23;
        if (Shell.Install.IsNitro)
            Frame.LoadBackground(Shell.Db.BackgroundNative(artSlot), 0, artSlot, true);
        else
            Frame.LoadBackground(Shell.Db, 28, true);
        var rows = new List<(bool Team, string Name, string Car, int Deaths,
            int Kills, int Score)>();
        if (Rows is not null)
        {
            // GroupBy keeps the order of this ranked list, so drivers within each team stay sorted
            // by score.
            var ranked = Rows.OrderByDescending(r => r.Score).ToList();
            // Per team: its totals row, then each driver and car.
            if (TeamPlay)
            {
                foreach (var tm in ranked.GroupBy(r => r.Team).OrderByDescending(g => g.Sum(r => r.Score)))
                {
                    // Team numbers start at 1. A number with no entry in TeamNames gets an empty
                    // name.
                    int idx = tm.Key - 1;
                    rows.Add((true, idx >= 0 && idx < TeamNames.Length ? TeamNames[idx] : "",
                        "", tm.Sum(r => r.Deaths), tm.Sum(r => r.Kills),
                        tm.Sum(r => r.Score)));
                    foreach (var r in tm)
                        rows.Add((false, "  " + r.Driver,
                            Shell.Melee.CarName(r.Car), r.Deaths, r.Kills, r.Score));
                }
            }
            else
                foreach (var r in ranked)
                    rows.Add((false, r.Driver, Shell.Melee.CarName(r.Car),
                        r.Deaths, r.Kills, r.Score));
        }
        else if (Result is { } res)
            rows.Add((false, res.Driver, res.Model, res.Deaths, res.Kills, res.Score));
        var font = Shell.Db.Font(69);
        int y = 70;
        _count = rows.Count;
        // Repaint re-clamps the top row each time. For example, 20 rows allow a top of 0 to 4.
        _top = Math.Clamp(_top, 0, Math.Max(0, _count - PerPage));
        if (_count > PerPage)
            Frame.Text(font, 410, 459, $"{_top + 1}-{Math.Min(_top + PerPage, _count)} of {_count}");
        // One page is drawn; more than that scrolls.
        foreach (var r in rows.Skip(_top).Take(PerPage))
        {
            Frame.Text(font, 32, y, r.Name);
            if (!nitro)
            {
                Frame.Text(font, 191, y, r.Car);
                Frame.Text(font, 436, y, r.Deaths.ToString());
                Frame.Text(font, 500, y, r.Kills.ToString());
            }
            Frame.Text(font, nitro ? 500 : 553, y, r.Score.ToString());
            // Rows are 24 pixels apart, so 16 rows run from y 70 to y 430.
            y += 24;
        }
    }

    /// <summary>
    /// The pad region sits at the Close button's position, which Tick hit-tests with the mouse.
    /// </summary>
    public override IReadOnlyList<PadRegion> PadRegions => [PadRegion.Of(250, 456, 138, 15)];

    int _top, _count;
    const int PerPage = 16;
    void Page(int rows)
    {
        int next = Math.Clamp(_top + rows, 0, Math.Max(0, _count - PerPage));
        if (next != _top)
        {
            _top = next;
            Repaint();
        }
    }

    public override void Tick()
    {
        // The wheel and Up/Down move one row at a time, while PageUp/PageDown move a whole page;
        // Page clamps every move.
        if (Shell.Wheel != 0) Page(Shell.WheelRows);
        if (Shell.Keys.Contains(Godot.Key.Down)) Page(1);
        if (Shell.Keys.Contains(Godot.Key.Up)) Page(-1);
        if (Shell.Keys.Contains(Godot.Key.Pagedown)) Page(PerPage);
        if (Shell.Keys.Contains(Godot.Key.Pageup)) Page(-PerPage);
        var m = Shell.Mouse;
        // The Close button.
        if (Shell.Clicked && 249 < m.X && m.X < 389 && 455 < m.Y && m.Y < 472)
        {
            // On to the next screen, or back to a fresh melee setup.
            Shell.Sound(82);
            Shell.Go(Then?.Invoke() ?? new MeleeScreen { Mode = 0 });
        }
    }
}
