using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using I76.Formats.Mission;
using I76.Formats.Vfs;
using Environment = System.Environment;

namespace I76.Game.Ui;

/// <summary>The start screen: every mission on the disc with its authored title,
/// plus a picker for which car stands in for the mission's own.</summary>
public partial class MainMenu : CanvasLayer
{
    // The player's cars, offered for the play field. The last entry keeps the mission's own car.
    private static readonly (string Name, string Vcf)[] Cars =
    {
        ("OP Piranha: best parts from the catalogue, heaviest guns, armour 150 a zone", "dbgop.vcf"),
        ("Stock T17 Piranha (vppt17: V-10, Structo Bumper, Nitrous, Blower)", "vppt17.vcf"),
        ("Army tank (vstank1)", "vstank1.vcf"),
        ("The mission's own car (the first Piranha variant in most)", null),
    };

    private ItemList _list;
    private Label _info;
    private Label _car;
    private int _carChoice;
    private I76.Sim.Trip.TripCar _op;
    private static int _remembered;
    private readonly List<string> _ids = new();
    private string _opError = "";

    /// <summary>Forgets the car chosen last, so the next menu starts from the default.</summary>
    internal static void ResetForGameSwitch() => _remembered = 0;

    public required GameInstall Install { get; init; }

    /// <summary>What Back does when there is somewhere to go back to; on its own the menu is the
    /// beginning of the journey and Back is simply Quit.</summary>
    public Action OnBack { get; init; }

    public override void _Ready()
    {
        var dim = new ColorRect { Color = new Color(0.08f, 0.06f, 0.05f, 1f) };
        dim.AnchorRight = 1;
        dim.AnchorBottom = 1;
        AddChild(dim);

        var box = new VBoxContainer { AnchorLeft = .5f, AnchorRight = .5f, AnchorTop = 0, AnchorBottom = 1 };
        box.OffsetLeft = -380;
        box.OffsetRight = 380;
        box.OffsetTop = 40;
        box.OffsetBottom = -40;
        AddChild(box);

        var title = new Label { Text = "INTERSTATE '76", HorizontalAlignment = HorizontalAlignment.Center };
        title.AddThemeFontSizeOverride("font_size", 44);
        title.AddThemeColorOverride("font_color", new Color(1f, 0.75f, 0.3f));
        box.AddChild(title);

        _list = new ItemList { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        _list.AddThemeFontSizeOverride("font_size", 18);
        box.AddChild(_list);

        _info = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(0, 60) };
        box.AddChild(_info);

        _car = new Label { HorizontalAlignment = HorizontalAlignment.Center, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _car.AddThemeColorOverride("font_color", new Color(1f, 0.75f, 0.3f));
        box.AddChild(_car);

        var hint = new Label
        {
            Text = "Enter or double-click to play  ·  Left/Right to change the car  ·  Esc to " +
                   (OnBack == null ? "quit" : "go back"),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        box.AddChild(hint);

        // The OP car, built from the roster Piranha. A failure here costs the player the
        // best car, never the game, so the menu still stands on vppt17.vcf below.
        var vfs = new AssetVfs(Install);
        try
        {
            var parts = I76.Sim.Trip.PartsDatabase.Build(vfs);
            _op = I76.Sim.Trip.DebugCar.Build(I76.Sim.Trip.TripCar.FromVcf(vfs.Read("vppirna1.vcf")), parts, vfs);
        }
        catch (Exception e)
        {
            _opError = e.Message;
            GD.PrintErr($"debug car: {e}");
        }

        // Without the OP car, and with nothing remembered, the default is the stock T17.
        _carChoice = _op == null && _remembered == 0 ? 1 : _remembered;
        ShowCar();

        string lastGroup = null;
        foreach (string id in MissionIds(Install))
        {
            // Headers are emitted only when the group changes, which relies on MissionIds
            // returning each group contiguously.
            string group = IsTrip(id) ? "TRIP" : "MELEE";
            if (group != lastGroup)
            {
                lastGroup = group;
                int h = _list.AddItem("— " + group + " —", null, false);
                _list.SetItemDisabled(h, true);
                // This placeholder keeps _ids index-aligned with the list rows, so a row index can
                // always be looked up in _ids.
                _ids.Add("");
            }

            string first = "";
            // Without a .npt file for the mission, the row shows the id alone.
            byte[] bytes = vfs.TryRead(id.ToLowerInvariant() + ".npt");
            if (bytes != null)
            {
                first = ObjectiveText.Parse(System.Text.Encoding.Latin1.GetString(bytes)).Objectives
                    .FirstOrDefault().Text ?? "";
            }

            // Melee rows also name the arena or scenario they are fought on.
            string where = group == "MELEE" ? ArenaName(Install, id) : null;
            // When there is no arena name, trips and unnamed melee missions get "id   objective".
            // Otherwise it is "id   where — objective", or just "id   where" when there is no
            // objective text.
            _list.AddItem(where == null ? id + "   " + first
                : first.Length > 0 ? $"{id}   {where} — {first}"
                : $"{id}   {where}");
            _ids.Add(id);
        }

        _list.ItemSelected += i => _info.Text = _ids[(int)i].Length == 0 ? ""
            : _ids[(int)i] + ": " + _list.GetItemText((int)i)[(_ids[(int)i].Length + 3)..];
        _list.ItemActivated += i => Play((int)i);

        // The first selectable row, skipping the header; -1 when the disc has no missions.
        int firstRow = _ids.FindIndex(x => x.Length > 0);
        if (firstRow >= 0)
        {
            _list.Select(firstRow);
            _list.GrabFocus();
        }
    }

    private void ShowCar()
    {
        var (name, vcf) = Cars[_carChoice];
        // The reason the OP car failed is shown next to its entry whenever that car is
        // unavailable.
        _car.Text = $"Car {_carChoice + 1}/{Cars.Length}: {name}"
            + (vcf == "dbgop.vcf" && _op == null ? "  (unavailable: " + _opError + ")" : "");
    }

    private void Play(int i)
    {
        // Out-of-range indices and header rows are ignored. This also covers the -1 that an
        // unknown I76_MENU_PICK produces.
        if (i < 0 || i >= _ids.Count || _ids[i].Length == 0) return;
        // The choice lives in a static field, so it outlives the scene reload below and becomes
        // the start choice on the next menu.
        _remembered = _carChoice;

        // The OP car is not on the disc: it is handed over as an added file.
        string car = Cars[_carChoice].Vcf;
        if (car == "dbgop.vcf")
        {
            // The OP car failed to build, so the stock T17 is driven instead.
            if (_op == null)
                car = "vppt17.vcf";
            else
                AssetVfs.Addon[car] = _op.ToVcf();
        }
        Boot.Main.DebugCar = car;
        Boot.Main.DevCar = null;
        Boot.Main.NextMission = _ids[i];
        // Reloading rebuilds the scene from scratch, and the Boot.Main values set above carry the
        // mission and car across.
        GetTree().ReloadCurrentScene();
    }

    public override void _Input(InputEvent e)
    {
        // This runs in _Input, ahead of the list's own handling. Marking the key handled stops
        // Left/Right from reaching the ItemList.
        if (e is InputEventKey k && k.Pressed
            && (k.Keycode == Key.Left || k.Keycode == Key.Right))
        {
            // Adding Length-1 instead of subtracting 1 keeps the sum non-negative before the
            // modulo. With 4 cars, Left from 0 gives (0+3)%4 = 3, and Right from 3 gives 0.
            _carChoice = (_carChoice + (k.Keycode == Key.Right ? 1 : Cars.Length - 1)) % Cars.Length;
            ShowCar();
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Esc goes back where there is somewhere to go; otherwise it quits.
        if (e is InputEventKey k && k.Pressed && !k.Echo && k.Keycode == Key.Escape)
        {
            if (OnBack != null) OnBack();
            else GetTree().Quit();
        }
    }

    /// <summary>Where a mission is fought: the shell's arena or scenario name for it, else
    /// the name the mission's own script gives.</summary>
    internal static string ArenaName(GameInstall Install, string id)
    {
        // Arenas first, then scenarios.
        foreach (var table in new[] { Shell.MeleeData.Arenas, Shell.MeleeData.Scenarios })
            for (int i = 0; i < table.Length; i++)
                if (string.Equals(table[i].File, id, StringComparison.OrdinalIgnoreCase))
                    return table[i].Caption;

        // Not a stage the shell offers: the mission's own script still names where it is fought.
        try
        {
            // Lookups use the lower-cased id, and a null path means no mission file was found.
            string path = Install.FindMission(id.ToLowerInvariant());
            if (path != null)
            {
                string name = WorldSettings.ArenaName(new MissionFile(path));
                if (name?.Length > 0) return name.Trim();
            }
        }
        catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException
            or IndexOutOfRangeException) { }
        return null;
    }

    public override void _Process(double delta)
    {
        // Smoke-test hook: start a mission without walking the menu.
        if (++_frames != 3) return;
        string pick = Environment.GetEnvironmentVariable("I76_MENU_PICK");
        // Ids are stored upper-cased, so the picked name is upper-cased to match.
        if (!string.IsNullOrEmpty(pick)) { Play(_ids.IndexOf(pick.ToUpperInvariant())); return; }
        // I76_MENU_SHOW=ID just selects a row (its text in the info strip) without
        // starting one, for taking a picture of the list.
        string show = Environment.GetEnvironmentVariable("I76_MENU_SHOW");
        if (!string.IsNullOrEmpty(show))
        {
            int i = _ids.IndexOf(show.ToUpperInvariant());
            if (i >= 0)
            {
                _list.Select(i);
                _list.EnsureCurrentIsVisible();
                // Emitting the signal updates the info strip the same way a player's selection
                // would.
                _list.EmitSignal(ItemList.SignalName.ItemSelected, i);
            }
        }
    }
    private int _frames;

    /// <summary>Every mission on the disc, trips first.</summary>
    internal static List<string> MissionIds(GameInstall install)
    {
        string dir = install.MissionDir;
        // A missing mission directory gives an empty menu rather than an error.
        var ids = dir == null ? new List<string>()
            : Directory
                .EnumerateFiles(dir)
                .Where(f => GameInstall.IsMissionFile(f))
                .Select(f => Path.GetFileNameWithoutExtension(f).ToUpperInvariant())
                .ToList();

        // A/P sort as 0, T/B as 1, anything else as 2 and S as 3. All trips therefore come before
        // all melee missions, so the grouping loop emits exactly one TRIP header and one MELEE
        // header.
        int Order(string id) => id[0] switch { 'A' or 'P' => 0, 'T' or 'B' => 1, 'S' => 3, _ => 2 };
        var sorted = new List<string>();
        foreach (string id in ids.OrderBy(Order).ThenBy(x => x, StringComparer.Ordinal)) sorted.Add(id);
        return sorted;
    }

    /// <summary>A,P,T,B are the interactive campaign; the rest are melee.</summary>
    internal static bool IsTrip(string id) => id[0] is 'A' or 'P' or 'T' or 'B';
}
