using System.Linq;
using Godot;
using I76.Formats.Imaging;
using I76.Sim.Trip;
using I76.Sim.Vehicles;

namespace I76.Game.Shell.Garage3D;

/// <summary>
/// The 3D garage, the melee car's chassis form: the car on the turntable in the room
/// (<see cref="GarageStage"/>) under a transparent frame, and the form's sheet drawn over it
/// (<see cref="GarageUiLayer"/>): the car's name and its slots with what each holds. Clicking a
/// slot aims the camera at that part and lists the catalogue's parts that fit it; picking one fits
/// it and rebuilds the car. Done saves the car as a variant, Cancel goes back.
/// The armour form under the slots steps each zone's armour and chassis; the paint sheet on the right
/// picks the scheme, the colours and the finish; a drag over the car turns the view round it.
/// </summary>
public sealed class Garage3DScreen : ShellScreen, IChassisForm
{
    public required MeleeChassis Melee { get; init; }

    private ChassisModel _chassis = null!;
    private MeleeData _data = null!;
    private GarageStage _stage = null!;
    private GarageUiLayer _ui = null!;
    /// <summary>The slot whose list is open, or -1.</summary>
    private int _slot = -1;
    private List<PartNode> _list = [];
    private int _scroll;
    private bool _naming;
    private string _name = "";
    private SwatchLayer _swatches = null!;
    /// <summary>Where the mouse was while a drag over the car goes on, or null.</summary>
    private Vector2I? _drag;

    private const int Record = 5, RowH = 17, ListRows = 14;
    private static readonly Rect2 Sheet = new(8, 8, 226, 464), NameBar = new(8, 8, 226, 22);
    private static readonly Rect2 ListSheet = new(244, 48, 190, ListRows * RowH + 10);
    private static readonly Rect2 DoneButton = new(16, 436, 100, 26), CancelButton = new(126, 436, 100, 26);
    private const float SlotTop = 40;
    private static readonly Rect2 Form = new(DefenseLayout.FormX, DefenseLayout.FormY, DefenseLayout.W, DefenseLayout.H);
    private static readonly Rect2 PaintSheet = new(452, 8, 180, 260), PaintBar = new(452, 8, 180, 22);
    private static readonly Rect2 RestoreButton = new(460, 236, 164, 24), RemoveButton = new(244, 304, 100, 24);
    /// <summary>The armour form's print and hand, small enough for its narrow columns.</summary>
    private static readonly GText FormPrint = new(GFace.Sans, 10f), FormHand = new(GFace.Hand, 12f);
    private const float SchemeTop = 40;
    private const int Schemes = 4;
    /// <summary>The colours on offer: the eight corners of the RGB cube, black, red, green, yellow,
    /// blue, magenta, cyan and white.</summary>
    private static readonly PaintColour[] Palette = [.. Enumerable.Range(0, 8)
        .Select(k => new PaintColour((byte)((k & 1) * 255), (byte)((k >> 1 & 1) * 255), (byte)((k >> 2 & 1) * 255)))];

    public override bool EscapeOpensOptions => false;
    public override bool TransparentFrame => true;
    public override bool SwitchesLook => true;
    public override bool TextEditing => _naming;
    public override void StopEditing() { _naming = false; _chassis.Rename(_name); Repaint(); }

    public override void Enter()
    {
        (_data, _chassis) = GarageScreen.OpenMelee(Shell, Melee);
        GarageFonts.Load(Shell.Install.FindFile("Lee_____.ttf"));
        _stage = new GarageStage { Assets = GarageAssets.For(Shell), MusicInstalls = [Shell.Install], MusicLevel = Shell.Settings.Audio[0], Name = "Garage" };
        Shell.AddLayer(_stage, underFrame: true);
        _stage.SetLook(Shell.Faithful);
        // Added first, so it lies over the form's paper.
        _swatches = new SwatchLayer { Name = "Swatches" };
        Shell.AddLayerOverFrame(_swatches);
        _swatches.Set([.. Enumerable.Range(0, 16).Select(i => (Swatch(i / 8, i % 8),
            Color.Color8(Palette[i % 8].R, Palette[i % 8].G, Palette[i % 8].B)))], true);
        _ui = new GarageUiLayer { Painter = Paint, Name = "GarageForm" };
        Shell.AddLayerOverFrame(_ui);
        Frame.LoadBackground(Shell.Db, Record, false);
        Rebuild();
    }

    public override void Leave()
    {
        _stage.QueueFree();
        _ui.QueueFree();
        _swatches.QueueFree();
    }

    public override void LookChanged() => _stage.SetLook(Shell.Faithful);

    public override void Repaint() => _ui.Redraw();

    /// <summary>Puts the car as it now stands on the turntable.</summary>
    private void Rebuild()
    {
        _stage.SetCar(_chassis.Inv.ToCar(), _chassis.Colours);
        _stage.Focus(GarageViews.Overview(_stage.Car, _stage.Mode1997));
        Repaint();
    }

    private void Paint(GarageUi ui)
    {
        var inv = _chassis.Inv;
        ui.Paper(Sheet);
        ui.Bar(NameBar, _naming ? _name + "_" : inv.Car.Variant);
        for (int i = 0; i < inv.Slots.Count && SlotTop + (i + 1) * RowH < DoneButton.Position.Y; i++)
        {
            float y = SlotTop + i * RowH;
            if (i == _slot) ui.Highlighter(new Rect2(Sheet.Position.X + 4, y, Sheet.Size.X - 8, RowH));
            ui.Text(GText.Label, inv.Slots[i].Label, Sheet.Position.X + 6, y + 13);
            if (inv.InSlot(i) is { } n) ui.Text(GText.Entry, GarageUi.Fit(GText.Entry, n.Part.Id, 130), Sheet.Position.X + 86, y + 13);
        }
        // The armour form: each zone's armour and chassis with their boxes, the spare lbs and Balance.
        ui.Paper(Form);
        for (int r = 0; r < DefenseLayout.Zones; r++)
        {
            float y = Form.Position.Y + r * DefenseLayout.RowH + 13;
            int z = ChassisRules.Zone[r];
            ui.Text(FormPrint, DefenseLayout.ZoneNames[r], Form.Position.X + DefenseLayout.ZoneX, y);
            ui.Text(FormPrint, "Armor", Form.Position.X + DefenseLayout.ArmorLabelX, y);
            ui.Text(FormPrint, "Chassis", Form.Position.X + DefenseLayout.ChassisLabelX, y);
            ui.Text(FormHand, DefenseLayout.Value(inv.Car.Armour[z]), Form.Position.X + DefenseLayout.ArmorValueX, y);
            ui.Text(FormHand, DefenseLayout.Value(inv.Car.Chassis[z]), Form.Position.X + DefenseLayout.ChassisValueX, y);
        }
        for (int c = 0; c < DefenseLayout.Cells * 2; c++)
            ui.StepBox(OnForm(DefenseLayout.Box(c / 2, c % 2 == 1)), c % 2 == 1, form: true);
        ui.Text(FormPrint, "Spare lbs", Form.Position.X + DefenseLayout.LbsLabelX, Form.Position.Y + DefenseLayout.LbsY + 13);
        ui.Text(FormHand, DefenseLayout.Value(inv.Car.Ninth), Form.Position.X + DefenseLayout.LbsValueX, Form.Position.Y + DefenseLayout.LbsY + 13);
        ui.HLine(Form.Position.X + DefenseLayout.UnderlineX0, Form.Position.X + DefenseLayout.UnderlineX1, Form.Position.Y + DefenseLayout.UnderlineY, GarageInk.Ink);
        ui.Button(OnForm(DefenseLayout.Balance), "BALANCE", false, GText.ButtonSmall);
        // The paint sheet: the car's schemes, the one in use marked, its colours and the finish.
        ui.Paper(PaintSheet);
        ui.Bar(PaintBar, "PAINT");
        var schemes = _chassis.PaintSchemes();
        for (int i = 0; i < Schemes && i < schemes.Count; i++)
        {
            float y = SchemeTop + i * RowH;
            if (schemes[i] == _chassis.Paint) ui.Highlighter(new Rect2(PaintSheet.Position.X + 4, y, PaintSheet.Size.X - 8, RowH));
            ui.Text(GText.Entry, GarageUi.Fit(GText.Entry, schemes[i].Id, PaintSheet.Size.X - 12), PaintSheet.Position.X + 6, y + 13);
        }
        var colours = _chassis.Colours;
        ui.Text(GText.Label, "PRIMARY", PaintSheet.Position.X + 6, Swatch(0, 0).Position.Y - 6);
        ui.Text(GText.Label, "SECONDARY", PaintSheet.Position.X + 6, Swatch(1, 0).Position.Y - 6);
        for (int k = 0; k < Palette.Length; k++)
        {
            if (colours?.Primary == Palette[k]) ui.Frame(((Rect2)Swatch(0, k)).Grow(2), GarageInk.Red, 1.5f);
            if (colours?.Secondary == Palette[k]) ui.Frame(((Rect2)Swatch(1, k)).Grow(2), GarageInk.Red, 1.5f);
        }
        ui.Text(GText.Label, "FINISH", PaintSheet.Position.X + 6, FinishBox(0).Position.Y - 4);
        foreach (var f in Enum.GetValues<PaintFinish>())
        {
            ui.Text(GText.Entry, f.ToString(), FinishBox(f).Position.X + 2, FinishBox(f).Position.Y + 13);
            if (colours?.Finish == f) ui.Pencil(FinishBox(f).Position.X + 2, FinishBox(f).End.Y, FinishBox(f).Size.X - 4, false);
        }
        ui.Button(RestoreButton, "RESTORE", false);
        ui.Button(DoneButton, "DONE", false);
        ui.Button(CancelButton, "CANCEL", false);
        if (_slot < 0) return;
        ui.Paper(ListSheet);
        for (int i = 0; i < ListRows && _scroll + i < _list.Count; i++)
            ui.Text(GText.Entry, GarageUi.Fit(GText.Entry, _list[_scroll + i].Part.Id, ListSheet.Size.X - 12),
                ListSheet.Position.X + 6, ListSheet.Position.Y + 5 + i * RowH + 13);
        if (_chassis.Fitted(_slot) != null) ui.Button(RemoveButton, "REMOVE", false);
    }

    public override IReadOnlyList<PadRegion> PadRegions
    {
        get
        {
            var r = new List<PadRegion> { Region(DoneButton), Region(CancelButton), Region(NameBar) };
            for (int i = 0; i < _chassis.Inv.Slots.Count && SlotTop + (i + 1) * RowH < DoneButton.Position.Y; i++)
                r.Add(Region(new Rect2(Sheet.Position.X, SlotTop + i * RowH, Sheet.Size.X, RowH)));
            for (int i = 0; _slot >= 0 && i < ListRows && _scroll + i < _list.Count; i++)
                r.Add(Region(new Rect2(ListSheet.Position.X, ListSheet.Position.Y + 5 + i * RowH, ListSheet.Size.X, RowH)));
            for (int c = 0; c < DefenseLayout.Cells * 2; c++) r.Add(Region(OnForm(DefenseLayout.Hit(c / 2, c % 2 == 1))));
            for (int i = 0; i < DefenseLayout.Zones; i++) r.Add(Region(ZoneLabel(i)));
            r.Add(Region(OnForm(DefenseLayout.Balance)));
            for (int i = 0; i < Schemes && i < _chassis.PaintSchemes().Count; i++)
                r.Add(Region(new Rect2(PaintSheet.Position.X, SchemeTop + i * RowH, PaintSheet.Size.X, RowH)));
            for (int i = 0; i < 2 * Palette.Length; i++) r.Add(PadRegion.Of(Swatch(i / Palette.Length, i % Palette.Length)));
            foreach (var f in Enum.GetValues<PaintFinish>()) r.Add(Region(FinishBox(f)));
            r.Add(Region(RestoreButton));
            if (_slot >= 0 && _chassis.Fitted(_slot) != null) r.Add(Region(RemoveButton));
            return r;
        }
    }

    private static PadRegion Region(Rect2 r) => PadRegion.Of(new Rect2I((Vector2I)r.Position, (Vector2I)r.Size));

    /// <summary>A rect of the armour form's own layout, on the screen.</summary>
    private static Rect2 OnForm(Rect2I r) => new(r.Position.X + DefenseLayout.FormX, r.Position.Y + DefenseLayout.FormY, r.Size.X, r.Size.Y);

    /// <summary>A zone's name on the armour form, left of its boxes.</summary>
    private static Rect2 ZoneLabel(int row)
        => OnForm(new Rect2I(0, row * DefenseLayout.RowH, DefenseLayout.BoxX[0] - DefenseLayout.Slop, DefenseLayout.RowH));

    /// <summary>A colour's swatch on the paint sheet: row 0 the primary, row 1 the secondary.</summary>
    private static Rect2I Swatch(int row, int k) => new(460 + k * 20, 128 + row * 40, 16, 16);

    /// <summary>A finish's name on the paint sheet.</summary>
    private static Rect2 FinishBox(PaintFinish f) => new(458 + (int)f * 56, 208, 54, 17);

    public override void Tick()
    {
        // The car's own name is typed into the title bar.
        if (_naming)
        {
            if (Typing.Edit(Shell, ref _name, 15)) StopEditing();
            else Repaint();
            return;
        }
        if (Shell.Keys.Contains(Key.Escape)) { if (_slot >= 0) { _slot = -1; Repaint(); } else CancelMelee(); return; }
        var m = new Vector2(Shell.Mouse.X, Shell.Mouse.Y);
        if (Shell.Wheel != 0)
        {
            if (_slot >= 0 && ListSheet.HasPoint(m))
            {
                _scroll = Math.Clamp(_scroll + Shell.WheelRows, 0, Math.Max(0, _list.Count - ListRows));
                Repaint();
            }
            else _stage.Zoom(Shell.Wheel);
        }
        // A drag that began over the car turns the view round it.
        if (_drag is { } from && Shell.MouseHeld) { _stage.Orbit(Shell.Mouse.X - from.X, Shell.Mouse.Y - from.Y); _drag = Shell.Mouse; }
        else _drag = null;
        if (!Shell.Clicked) return;
        if (DoneButton.HasPoint(m))
        {
            Shell.Sound(Sfx.Select);
            GarageScreen.MeleeDone(Shell, _chassis, _data, Melee, Notice, Repaint);
            return;
        }
        if (CancelButton.HasPoint(m)) { Shell.Sound(Sfx.Select); CancelMelee(); return; }
        if (NameBar.HasPoint(m)) { _name = _chassis.Inv.Car.Variant; _naming = true; Repaint(); return; }
        if (Form.HasPoint(m)) { Defense(m); return; }
        if (PaintSheet.HasPoint(m)) { PaintPick(Shell.Mouse); return; }
        if (_slot >= 0 && _chassis.Fitted(_slot) != null && RemoveButton.HasPoint(m))
        {
            Shell.Sound(Sfx.Select);
            _chassis.Strip(_slot);
            _slot = -1;
            Rebuild();
            return;
        }
        if (_slot >= 0 && ListSheet.HasPoint(m))
        {
            int row = (int)((m.Y - ListSheet.Position.Y - 5) / RowH) + _scroll;
            if (row >= _scroll && row < _list.Count) Fit(_slot, _list[row]);
            return;
        }
        if (Sheet.HasPoint(m) && m.Y >= SlotTop)
        {
            int slot = (int)((m.Y - SlotTop) / RowH);
            if (slot < _chassis.Inv.Slots.Count && SlotTop + (slot + 1) * RowH < DoneButton.Position.Y) Open(slot);
        }
        else if (!Sheet.HasPoint(m)) _drag = Shell.Mouse;
    }

    /// <summary>A click on the armour form: a box steps its zone's armour or chassis, Balance evens
    /// the zones, and a zone's name swings the camera round to that side.</summary>
    private void Defense(Vector2 m)
    {
        for (int c = 0; c < DefenseLayout.Cells * 2; c++)
        {
            if (!OnForm(DefenseLayout.Hit(c / 2, c % 2 == 1)).HasPoint(m)) continue;
            var (row, chassis) = DefenseLayout.ZoneOf(c / 2);
            // A refused step changes nothing and makes no sound.
            if (_chassis.AdjustDefense(row, chassis, c % 2 == 1)) Shell.Sound(Sfx.Select);
            Repaint();
            return;
        }
        if (OnForm(DefenseLayout.Balance).HasPoint(m)) { Shell.Sound(Sfx.Select); _chassis.Balance(); Repaint(); return; }
        for (int r = 0; r < DefenseLayout.Zones; r++)
            if (ZoneLabel(r).HasPoint(m))
            {
                Shell.Sound(Sfx.Select);
                _stage.Focus(GarageViews.Side(_stage.Car, ChassisRules.Zone[r], _stage.Mode1997));
            }
    }

    /// <summary>A click on the paint sheet: a scheme, a colour, a finish or Restore, and the car
    /// shown with it.</summary>
    private void PaintPick(Vector2I m)
    {
        var schemes = _chassis.PaintSchemes();
        int row = (int)((m.Y - SchemeTop) / RowH);
        // A colour or a finish keeps the other two fields; with no colours yet they are none and gloss.
        var was = _chassis.Colours ?? new CarPaint(null);
        var c = was;
        for (int k = 0; k < Palette.Length; k++)
        {
            if (Swatch(0, k).HasPoint(m)) c = c with { Primary = Palette[k] };
            if (Swatch(1, k).HasPoint(m)) c = c with { Secondary = Palette[k] };
        }
        foreach (var f in Enum.GetValues<PaintFinish>())
            if (FinishBox(f).HasPoint(m)) c = c with { Finish = f };
        if (m.Y >= SchemeTop && row < Schemes && row < schemes.Count) _chassis.SetPaint(schemes[row].Stem);
        else if (RestoreButton.HasPoint(m)) _chassis.RestoreEntry();
        else if (c != was) _chassis.SetColours(c);
        else return;
        Shell.Sound(Sfx.Select);
        Rebuild();
    }

    /// <summary>Lists what fits a slot and swings the camera round to it.</summary>
    private void Open(int slot)
    {
        Shell.Sound(Sfx.Select);
        _slot = slot;
        _list = _chassis.CatalogueFor(slot);
        _scroll = 0;
        var s = _chassis.Inv.Slots[slot];
        var car = _stage.Car;
        bool old = _stage.Mode1997;
        _stage.Focus(s.Type switch
        {
            PartsDatabase.TypeWheel when GarageScreen.AxleOf(_chassis, slot) is { } a => GarageViews.Wheel(car, a, old),
            PartsDatabase.TypeFront or PartsDatabase.TypeRear when s.Hardpoint >= 0 => GarageViews.Hardpoint(car, s.Hardpoint, old),
            PartsDatabase.TypeEngine => GarageViews.Engine(car, old),
            PartsDatabase.TypeSusp or PartsDatabase.TypeBrake => GarageViews.Underside(car, old),
            12 => GarageViews.Specials(car, old),
            _ => GarageViews.Overview(car, old),
        });
        Repaint();
    }

    /// <summary>Fits the part, a wheel on both corners of its axle, and shows the car with it.</summary>
    private void Fit(int slot, PartNode n)
    {
        Shell.Sound(Sfx.Select);
        if (GarageScreen.AxleOf(_chassis, slot) is { } a) _chassis.FitAxle(a, n.Part);
        // A special goes on once: picked again, it leaves the special slot it was in.
        else _chassis.Fit(slot, n.Part, _chassis.SpecialSlots().Select(m => m.Slot));
        _slot = -1;
        Rebuild();
    }

    private void Notice(int sprite)
        => Shell.Modal(new NoticePopup { Sprite = sprite, Ok = new Rect2I(119, 61, 42, 16), Closed = Repaint });

    public void CancelMelee() => Melee.Cancel();
}
