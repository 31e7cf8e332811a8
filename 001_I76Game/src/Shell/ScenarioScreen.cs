using I76.Formats.Input;
using I76.Formats.Shell;
using Godot;

namespace I76.Game.Shell;

/// <summary>
/// SCENARIO screen.
///
/// Lists the focused driver's missions on the left; the selected mission's title is shown
/// above the list and its recommended cars below it. The model and variant popups are the
/// melee's, and engaging saves the picked car to the user file and launches the mission.
/// </summary>
public sealed class ScenarioScreen : ShellScreen
{
    private const int Row = 17;    // list pitch
    private const int Rows = 6;

    private I76.Formats.Shell.ShellFont _font = null!;
    private I76.Formats.Shell.SpriteBank _cars = null!;
    private I76.Formats.Shell.SpriteBank _marks = null!;
    private MeleeData _data = null!;
    private NitroProgress _progress = null!;
    private I76.Formats.Shell.NitUserMel _user = null!;
    private int _ch;
    private int _sel;
    private int _scroll;
    private int _model;
    private int _variant = 1;   // 1-based build index
    private bool _built;
    public int Character { get; init; }
    private I76.Formats.Shell.ScenarioCharacter Char => _progress.Data.Characters[_ch];
    private I76.Formats.Shell.ScenarioMission Mission => Char.Missions[_sel];
    private readonly HoldRepeat _hold = new();

    public override void Enter()
    {
        if (!_built)
        {
            _built = true;
            _font = Shell.Db.Font(69);
            _cars = Shell.Db.BankNative(54);
            _marks = Shell.Db.BankNative(29);
            _data = Shell.ScenarioCars;
            _progress = Shell.NitroProgress;
            _user = NitroUser.Load(Shell.Install);
            // With no cars or no drivers the screen cannot show anything, so it goes back to the
            // main menu, and _built stays set so later entries skip this setup.
            if (_data.Models.Count == 0 || _progress.Data.Characters.Count == 0)
            {
                Shell.Go(new MainMenuScreen());
                return;
            }
            // Saved values may be out of range for the current data, so they are clamped; the
            // variant is 1-based, so it is clamped to 1..Count.
            _ch = Math.Clamp(Character, 0, _progress.Data.Characters.Count - 1);
            _model = Math.Clamp(_user.ScenarioModel, 0, _data.Models.Count - 1);
            _variant = Math.Clamp(_user.ScenarioVariant, 1, _data.Models[_model].Variants.Count);
        }
        Repaint();
    }

    public override void Repaint()
    {
        Frame.LoadBackground(Shell.Db.BackgroundNative(21), 0, 21, true);
        Draw();
    }

    /// <summary>The selected mission's recommended (model, variant) pair, model index clamped.</summary>
    private (int i, int v) Pair(int k)
    {
        var (a, b) = Mission.Recommended[k];
        // Only the model index is clamped here; callers clamp the variant against that model's
        // build count.
        return (Math.Clamp(a, 0, _data.Models.Count - 1), b);
    }

    private void Draw()
    {
        Frame.RestoreAll();
        Frame.Text(_font, 12, 45, Char.Name);
        Frame.Text(_font, 288, 58, Char.Name);

        for (int k = 0; k < Rows && _scroll + k < Char.Missions.Count; k++)
        {
            var m = Char.Missions[_scroll + k];
            int y = 149 + Row * k;
            if (m.Done) Frame.Blit(_marks[5], 15, y);
            Frame.Text(_font, 35, y, m.Title);
        }
        Frame.Text(_font, 35, 109, Mission.Title);
        for (int k = 0; k < Mission.Recommended.Count; k++)
            Frame.Text(_font, 10, 306 + Row * k, _data.Models[Pair(k).i].MakeModel);

        MeleeScreen.DrawCar(Frame, _font, _cars, _data, _model, _variant, Shell.Parts);
    }

    /// <summary>Scrolls the mission list, clamped against the mission count.</summary>
    private bool ScrollMissions(int by)
    {
        // The top row can go no lower than Count - Rows, and a list shorter than Rows stays at 0.
        int next = Math.Clamp(_scroll + by, 0, Math.Max(0, Char.Missions.Count - Rows));
        // Returns false when nothing moved, so the pad navigation can treat the press as not
        // handled.
        if (next == _scroll) return false;
        _scroll = next;
        Draw();
        return true;
    }

    // ---- input ----------------------------------------------------------
    // 0=character button, 1=missions, 2/3=up/down, 4=recommended models, 5=model button,
    // 6=variant button, 7=car button, 8=engage, 9=back. The two list regions hand their
    // boundary presses to the mission scroll.
    private static readonly (int id, int x0, int x1, int y0, int y1)[] Spots =
    {
        (0, 200, 215, 44, 58), (1, 31, 216, 150, 270),
        (2, 9, 27, 128, 144), (3, 9, 27, 250, 268), (4, 9, 216, 306, 390),
        (5, 610, 621, 400, 415), (6, 437, 449, 419, 434), (7, 456, 616, 422, 435),
        (8, 229, 369, 453, 471), (9, 489, 630, 453, 471),
    };

    public override IReadOnlyList<PadRegion> PadRegions
    {
        get
        {
            var regions = new List<PadRegion>();
            foreach (var s in Spots)
                if (s.id == 1)
                {
                    // Only visible mission rows get pad regions, so the list can have fewer than
                    // six.
                    int shown = Math.Min(Rows, Char.Missions.Count - _scroll);
                    for (int k = 0; k < shown; k++)
                    {
                        int slot = k;
                        // Up on the first visible row and Down on the last scroll the list; any
                        // other direction is left to normal navigation.
                        regions.Add(PadRegion.Of(s.x0 + 1, 151 + Row * k, s.x1 - s.x0 - 2, Row,
                            d => d == NavDir.Up && slot == 0 ? ScrollMissions(-1)
                               : d == NavDir.Down && slot == shown - 1 ? ScrollMissions(1) : false));
                    }
                }
                else if (s.id == 4)
                {
                    for (int k = 0; k < Mission.Recommended.Count; k++)
                        regions.Add(PadRegion.Of(s.x0 + 1, 308 + Row * k, s.x1 - s.x0 - 2, Row, null));
                }
                else regions.Add(PadRegion.Of((s.x0, s.x1, s.y0, s.y1)));
            return regions;
        }
    }

    /// <summary>
    /// Edges are exclusive and the first matching spot wins; a miss gives -1.
    /// </summary>
    private int HitId(Vector2I p) => Spots.Where(s => s.x0 < p.X && p.X < s.x1 && s.y0 < p.Y && p.Y < s.y1)
        .Select(s => s.id).DefaultIfEmpty(-1).First();

    public override void Tick()
    {
        // The id is read before Update so repeats fire for the region the hold began on.
        int id = _hold.Id;
        int fires = _hold.Update(Shell.MouseHeld, HitId(Shell.Mouse), Shell.Delta);
        if (fires > 0) { for (int i = 0; i < fires; i++) Act(id, Shell.Mouse); Draw(); }
        // Mouse wheel scrolls the mission list anywhere on the screen.
        if (Shell.Wheel != 0)
        {
            // Wheel scrolling uses the same clamp as ScrollMissions.
            _scroll = Math.Clamp(_scroll + Shell.WheelRows, 0, Math.Max(0, Char.Missions.Count - Rows));
            Draw();
        }
        if (!Shell.Clicked) return;
        int hit = HitId(Shell.Mouse);
        if (hit < 0) return;
        Shell.Sound(82);
        // Only the up and down arrows start a hold, so other buttons fire once per click.
        if (hit is 2 or 3) _hold.Begin(hit);   // arrows repeat while held
        Act(hit, Shell.Mouse);
        // An action may have switched screens, and then this screen must not draw over the new
        // one.
        if (Shell.Current == this) Draw();
    }

    /// <summary>Runs the action of region <paramref name="id"/> at point <paramref name="p"/>.</summary>
    void Act(int id, Vector2I p)
    {
        switch (id)
        {
            case 0: CharacterPopup(); break;
            case 1:
                // Clicks are mapped to a row using the padded top at 151; a row outside the list
                // leaves the selection unchanged.
                int k = _scroll + (p.Y - 151) / Row;
                if (k >= 0 && k < Char.Missions.Count) _sel = k;
                break;
            case 2: _scroll = Math.Max(0, _scroll - 1); break;  // selector arrows step one row
            case 3: _scroll = Math.Min(Math.Max(0, Char.Missions.Count - Rows), _scroll + 1); break;
            case 4:
                int c = (p.Y - 308) / Row;
                if (c >= 0 && c < Mission.Recommended.Count)
                {
                    var (i, v) = Pair(c);
                    (_model, _variant) = (i, Math.Clamp(v, 1, _data.Models[i].Variants.Count));
                }
                break;
            case 5: ModelPopup(); break;
            case 6: VariantPopup(); break;
            case 7:
                int ci = _model, cv = _variant;
                // Copies are made so the chassis form starts from the pair picked at click time.
                Shell.Go(ChassisForm.Create(Shell, new MeleeChassis(ci, cv,
                    n => { _variant = n; Shell.Go(this); }, () => Shell.Go(this))
                { Data = _data, DoneAs = (i, v) => { (_model, _variant) = (i, v); Shell.Go(this); } }));
                break;
            case 8: EnterArea(); break;
            case 9: Shell.Go(new MainMenuScreen()); break;
        }
    }

    /// <summary>Driver picker: the first three drivers, or all of them once every driver
    /// but the last is done.</summary>
    private void CharacterPopup()
    {
        // Before every driver but the last is done, only up to three drivers can be picked.
        int home = _progress.AllDoneExceptLast ? _progress.Data.Characters.Count
                                               : Math.Min(3, _progress.Data.Characters.Count);
        Shell.Modal(new ListPopup
        {
            Sprite = 7, NativeSprite = 32, X = 234, Y = 173,
            TextX = 12, TextY = 29,
            Visible = 4, Items = _progress.Data.Characters.Take(home).Select(c => c.Name).ToList(),
            Font = _font, Up = (0,0,0,0), Down = (0,0,0,0),
            List = (12, 159, 29, 97), Cancel = (89, 160, 109, 125),
            // A new driver starts at the first mission and takes its first recommended pair.
            Picked = i =>
            {
                // Cancel or an out-of-range pick changes nothing, but the screen is still
                // repainted.
                if (i >= 0 && i < home)
                {
                    _ch = i; _sel = 0; _scroll = 0;
                    if (Mission.Recommended.Count > 0)
                    {
                        var (m, v) = Pair(0);
                        (_model, _variant) = (m, Math.Clamp(v, 1, _data.Models[m].Variants.Count));
                    }
                }
                Repaint();
            },
        });
    }

    /// <summary>Model picker; the variant popup is the shared car one.</summary>
    private void ModelPopup()
    {
        Shell.Modal(new ListPopup
        {
            Sprite = 7, NativeSprite = 6, X = 206, Y = 122,
            TextX = 22, TextY = 48,
            Visible = 9,
            Items = _data.Models.Select(m => m.MakeModel).ToList(),
            Font = _font, Up = (18,36,12,25), Down = (18,36,204,217),
            List = (16, 214, 47, 198), Cancel = (146, 215, 209, 225),
            // Value -1 leaves the current pick alone; a new model resets to its first build.
            Picked = i => { if (i >= 0) { _model = i; _variant = 1; } Repaint(); },
        });
    }

    private void VariantPopup()
    {
        VariantPopups.Show(Shell, _font, _data, _model, _variant, nitro: true,
            v => { _variant = v; Repaint(); },
            (n, left) => { _variant = I76.Formats.Shell.VariantFiles.Remap(_variant, n, left); _user.ScenarioVariant = Math.Clamp(_user.ScenarioVariant, 1, left); },
            Repaint);
    }

    /// <summary>Saves the picked pair to the user file and launches the selected mission
    /// with the picked car and the driver's name.</summary>
    private void EnterArea()
    {
        // The pair is saved before launching, so the next visit restores it.
        _user.ScenarioModel = _model;
        _user.ScenarioVariant = _variant;
        NitroUser.Save(_user);
        var m = _data.Models[_model];
        Shell.Launch(new ShellLaunch(Mission.Stem, GameKind.Scenario, _data.Vcf(_model, _variant))
        {
            Driver = Char.Name, Model = m.MakeModel, ModelIndex = _model,
        });
    }
}
