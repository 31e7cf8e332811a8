using System.Linq;
using Godot;
using I76.Sim.Trip;
using I76.Sim.Vehicles;

namespace I76.Game.Shell.Garage3D;

/// <summary>
/// The 3D garage, the melee car's chassis form: the car on the turntable in the room
/// (<see cref="GarageStage"/>) under a transparent frame, and the form's sheet drawn over it
/// (<see cref="GarageUiLayer"/>): the car's name and its slots with what each holds. Clicking a
/// slot aims the camera at that part and lists the catalogue's parts that fit it; picking one fits
/// it and rebuilds the car. Done saves the car as a variant, Cancel goes back.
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

    private const int Record = 5, RowH = 17, ListRows = 14;
    private static readonly Rect2 Sheet = new(8, 8, 226, 464), NameBar = new(8, 8, 226, 22);
    private static readonly Rect2 ListSheet = new(244, 48, 190, ListRows * RowH + 10);
    private static readonly Rect2 DoneButton = new(16, 436, 100, 26), CancelButton = new(126, 436, 100, 26);
    private const float SlotTop = 40;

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
        _ui = new GarageUiLayer { Painter = Paint, Name = "GarageForm" };
        Shell.AddLayerOverFrame(_ui);
        Frame.LoadBackground(Shell.Db, Record, false);
        Rebuild();
    }

    public override void Leave()
    {
        _stage.QueueFree();
        _ui.QueueFree();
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
        ui.Button(DoneButton, "DONE", false);
        ui.Button(CancelButton, "CANCEL", false);
        if (_slot < 0) return;
        ui.Paper(ListSheet);
        for (int i = 0; i < ListRows && _scroll + i < _list.Count; i++)
            ui.Text(GText.Entry, GarageUi.Fit(GText.Entry, _list[_scroll + i].Part.Id, ListSheet.Size.X - 12),
                ListSheet.Position.X + 6, ListSheet.Position.Y + 5 + i * RowH + 13);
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
            return r;
        }
    }

    private static PadRegion Region(Rect2 r) => PadRegion.Of(new Rect2I((Vector2I)r.Position, (Vector2I)r.Size));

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
        if (!Shell.Clicked) return;
        if (DoneButton.HasPoint(m))
        {
            Shell.Sound(Sfx.Select);
            GarageScreen.MeleeDone(Shell, _chassis, _data, Melee, Notice, Repaint);
            return;
        }
        if (CancelButton.HasPoint(m)) { Shell.Sound(Sfx.Select); CancelMelee(); return; }
        if (NameBar.HasPoint(m)) { _name = _chassis.Inv.Car.Variant; _naming = true; Repaint(); return; }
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
