using System;
using System.Collections.Generic;
using System.Linq;
using I76.Formats.Shell;
using I76.Formats.Vfs;
using I76.Net;
using I76.Sim.Trip;

namespace I76.Game.Shell;

/// <summary>
/// Setting up a fight: the arena, the car, the opponents and the driver's name, then off. Mode 0
/// is a melee against the computer's drivers, 1 a scenario, 2 and up a network game (the mode
/// goes on in <see cref="NetLaunch.Mode"/>): host one, or join one found on the network or
/// typed in by address.
/// </summary>
public sealed class MeleeScreen : OverlayScreen
{
    public int Mode { get; init; }
    /// <summary>A line shown on entry, such as why the last launch came back.</summary>
    public string? Notice { get; init; }
    /// <summary>How many network games the browser has found (the shell's script waits on it).</summary>
    public int GamesFound { get; private set; }

    protected override int Record => 2;

    /// <summary>The team names, by team number from 1.</summary>
    public static readonly IReadOnlyList<string> Teams = ["Blue Thunder", "Yellow Jackets", "Orange Crush", "Silver Bullets"];

    /// <summary>Games that asked this player for a password, by address and by listing.</summary>
    private static readonly HashSet<string> LockedGames = [];

    public static void NoteLocked(string address, ulong listing)
    {
        LockedGames.Add(address);
        if (listing != 0) LockedGames.Add("#" + listing);
    }

    public static bool Locked(string address, ulong listing)
        => LockedGames.Contains(address) || (listing != 0 && LockedGames.Contains("#" + listing));

    /// <summary>About what a full game of <paramref name="players"/> sends upstream from its host,
    /// in Mbit/s: every other player gets every car's state 20 times a second.</summary>
    public static double UploadMbit(int players)
        => Math.Max(0, players - 1) * Math.Max(1, players) * 20 * 100 * 8 / 1e6;

    /// <summary>Where a listed game is fought, by its arena's own name.</summary>
    public static string AreaOf(GameInstall install, SessionInfo info)
        => string.IsNullOrEmpty(info.Arena) ? "" : NitroLists.DisplayName(install, info.Arena);

    /// <summary>A listed game's name, or where it is fought when it has none.</summary>
    public static string ListedName(GameInstall install, SessionInfo info)
        => string.IsNullOrWhiteSpace(info.Name) ? AreaOf(install, info) : info.Name;

    /// <summary>The car's picture from the menu's car bank, its name under it (or
    /// <paramref name="name"/>), a note line, and the first of the parts it carries.</summary>
    public static void DrawCar(ShellFrame f, ShellFont font, SpriteBank cars, MeleeData data, int model, int variant,
        PartsDatabase parts, string? name = null, string? note = null, bool list = true)
    {
        if (model < 0 || model >= data.Models.Count) return;
        var m = data.Models[model];
        f.Blit(cars[m.Art], 330, 300);
        int v = Math.Clamp(variant, 1, Math.Max(1, m.Variants.Count));
        f.Text(font, 330, 399, name ?? (m.Variants.Count > 0 ? $"{m.MakeModel} ({m.Variants[v - 1]})" : m.MakeModel));
        int y = 399 + font.Height + 2;
        if (note != null) { f.Text(font, 330, y, note); y += font.Height + 2; }
        if (!list) return;
        foreach (var part in data.Parts(model, v, parts).Take(3))
        {
            f.Text(font, 330, y, part);
            y += font.Height + 2;
        }
    }

    private MeleeSetup _setup = null!;
    private MeleeData _data = null!;
    private List<(string Caption, string File)> _areas = [];
    private SessionBrowser? _browser;
    private int _seenVersion = -1;
    private bool _naming, _addressing;
    private string _address = "";

    private bool Network => Mode >= 2;

    public override void Enter()
    {
        _setup = MeleeSetup.Load();
        _data = Mode == 1 && Shell.Install.IsNitro ? Shell.ScenarioCars : Shell.Melee;
        _areas = Mode == 1 ? [.. MeleeData.Scenarios]
            : Shell.Install.IsNitro ? Shell.NitroArenas : Shell.BaseArenas;
        if (Network)
        {
            _browser = new SessionBrowser { Nitro = Shell.Install.IsNitro };
            _browser.SearchLan();
        }
        base.Enter();
    }

    public override void Leave()
    {
        _browser?.Dispose();
        _browser = null;
    }

    private int Area => _areas.Count == 0 ? 0 : ((_setup.Area % _areas.Count) + _areas.Count) % _areas.Count;
    private int ModelIndex => _data.Models.Count == 0 ? 0 : Math.Clamp(_setup.Model, 0, _data.Models.Count - 1);
    private int VariantIndex => Math.Clamp(_setup.Variant, 1, Math.Max(1, _data.Models.Count == 0 ? 1 : _data.Models[ModelIndex].Variants.Count));

    protected override void Build()
    {
        Items.Clear();
        Add(80, 60, Mode switch { 0 => "MELEE", 1 => "SCENARIOS", _ => "MULTIPLAYER" }, null);
        if (Notice != null) Add(80, 80, Notice, null, Small);
        Add(80, 110, Mode == 1 ? "Scenario" : "Arena", null);
        Add(260, 110, () => _areas.Count == 0 ? "(none)" : _areas[Area].Caption, () => { _setup.Area++; Save(); });
        Add(80, 134, "Car", null);
        Add(260, 134, () => _data.Models.Count == 0 ? "(none)" : _data.Models[ModelIndex].MakeModel,
            () => { _setup.Model = (ModelIndex + 1) % Math.Max(1, _data.Models.Count); _setup.Variant = 1; Save(); });
        Add(80, 158, "Variant", null);
        Add(260, 158, () => _data.Models.Count == 0 || _data.Models[ModelIndex].Variants.Count == 0 ? ""
            : _data.Models[ModelIndex].Variants[VariantIndex - 1],
            () => { _setup.Variant = VariantIndex % Math.Max(1, _data.Models[ModelIndex].Variants.Count) + 1; Save(); });
        Add(80, 182, "Driver", null);
        Add(260, 182, () => _setup.Driver + (_naming ? "_" : ""), () => _naming = true);
        if (Mode == 0)
        {
            Add(80, 206, "Opponents", null);
            Add(260, 206, () => Math.Max(1, _setup.Drivers - 1).ToString(), () => { _setup.Drivers = _setup.Drivers % 8 + 1; Save(); });
        }
        if (Network)
        {
            Add(80, 236, "Host a game", () => Go(null));
            Add(80, 260, () => "Join by address: " + _address + (_addressing ? "_" : ""), () => _addressing = true);
            var found = _browser?.Sessions ?? [];
            for (int i = 0; i < Math.Min(found.Count, 6); i++)
            {
                var f = found[i];
                string line = $"{ListedName(Shell.Install, f.Info)}  {f.Info.Players}/{f.Info.MaxPlayers}"
                    + (Locked($"{f.EndPoint.Address}:{f.EndPoint.Port}", f.Info.Id) ? "  (password)" : "");
                Add(100, 284 + 20 * i, line, () => Go(f), Small);
            }
        }
        else Add(80, 236, "Start", () => Go(null));
        Add(80, 438, "Back", Escape);
    }

    private void Save() => _setup.Save();

    public override bool TextEditing => _naming || _addressing;

    public override void StopEditing()
    {
        _naming = _addressing = false;
        Save();
        Redraw();
    }

    public override void Tick()
    {
        if (_naming || _addressing)
        {
            string text = _naming ? _setup.Driver : _address;
            bool done = Typing.Edit(Shell, ref text, _naming ? 15 : 60);
            if (_naming) _setup.Driver = text; else _address = text;
            if (done)
            {
                bool join = _addressing && Shell.Keys.Contains(Godot.Key.Enter) && _address.Length > 0;
                StopEditing();
                if (join) Go(null, _address);
                return;
            }
            Redraw();
            return;
        }
        if (_browser is { } b)
        {
            b.Poll();
            GamesFound = b.Sessions.Count;
            if (b.Version != _seenVersion)
            {
                _seenVersion = b.Version;
                Build();
                Redraw();
            }
        }
        base.Tick();
    }

    protected override void Escape() => Shell.Go(new MainMenuScreen());

    /// <summary>Off to the mission: a melee with opponents, a scenario, or a network game
    /// (hosted, or joined at a game found or an address).</summary>
    private void Go(SessionBrowser.Found? join, string? address = null)
    {
        if (_areas.Count == 0 || _data.Models.Count == 0) return;
        Save();
        var m = _data.Models[ModelIndex];
        string car = _data.Vcf(ModelIndex, VariantIndex);
        string arena = _areas[Area].File;
        var kind = Mode switch { 0 => GameKind.AutoMelee, 1 => GameKind.Scenario, _ => GameKind.Multiplayer };
        var launch = new ShellLaunch(arena, kind, car) { Driver = _setup.Driver, Model = m.MakeModel, ModelIndex = ModelIndex };
        if (Mode == 0)
        {
            // The opponents drive cars picked at random from the menu's own, under the drivers' names.
            var names = MeleeData.DriverNames;
            var opponents = new List<MeleeOpponent>();
            for (int i = 0; i < Math.Max(1, _setup.Drivers - 1); i++)
            {
                int om = Shell.Rand() % _data.StockCount;
                int ov = 1 + Shell.Rand() % Math.Max(1, _data.Models[om].Variants.Count);
                opponents.Add(new MeleeOpponent(names.Length > 0 ? names[i % names.Length] : $"Driver {i + 1}", _data.Vcf(om, ov)));
            }
            launch = launch with { Opponents = opponents };
        }
        else if (Network)
        {
            var net = new NetLaunch(Mode)
            {
                GameName = _setup.Game, MaxPlayers = _setup.HostDrivers, Bots = _setup.Bots,
                Rate = _setup.HostRate, Turrets = _setup.HostTurrets,
            };
            if (join is { } f)
                net = net with { Connect = $"{f.EndPoint.Address}:{f.EndPoint.Port}", Port = f.EndPoint.Port,
                    AnetGame = f.Anet?.Session, AnetServer = f.Anet is { } a ? $"{a.Server}:{a.Port}" : null };
            else if (address != null)
                net = net with { Connect = address };
            launch = launch with { Net = net };
        }
        Shell.Launch(launch);
    }
}
