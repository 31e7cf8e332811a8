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
    // The network game's own choices, kept for this visit: what it is played for and its limits,
    // the weapons it bans, the player's team and the password it is hosted or joined with.
    private I76.Sim.Missions.MeleeKind _kind = I76.Sim.Missions.MeleeKind.DeathMatch;
    private int _minutes, _maxScore, _ctfTeams = 2, _team;
    private bool _teamPlay, _inviteOnly;
    private WeaponRestrictions _restrictions = WeaponRestrictions.None;
    private string _password = "";
    private static readonly string[] KindNames = ["Deathmatch", "Race", "Capture the flag"];

    private bool Network => Mode >= 2;

    public override void Enter()
    {
        _setup = MeleeSetup.Load();
        _data = Mode == 1 && Shell.Install.IsNitro ? Shell.ScenarioCars : Shell.Melee;
        PickAreas();
        if (Network)
        {
            _browser = new SessionBrowser { Nitro = Shell.Install.IsNitro };
            _browser.SearchLan();
            if (I76.Net.Anet.AnetClient.TryParse(Shell.AnetServer ?? "", out var host, out var port)) _browser.List(host, port);
        }
        base.Enter();
    }

    /// <summary>The arenas, the scenarios, or for a co-op game the missions a co-op lobby offers.</summary>
    private void PickAreas() => _areas = Mode == 1 ? [.. MeleeData.Scenarios]
        : Network && _setup.CoopHost ? [.. I76.Formats.Mission.MissionTitles.Coop(Shell.Install).Select(m => (m.Title, m.Stem))]
        : Shell.Install.IsNitro ? Shell.NitroArenas : Shell.BaseArenas;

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
        Add(460, 110, "Car setup", CarSetup);
        if (Mode == 0)
        {
            Add(80, 206, "Opponents", null);
            Add(260, 206, () => Math.Max(1, _setup.Drivers - 1).ToString(), () => { _setup.Drivers = _setup.Drivers % 8 + 1; Save(); });
            Add(460, 134, "Their cars", BotCars);
        }
        if (Network)
        {
            Add(80, 236, "Host a game", () => Go(null));
            Add(460, 134, "Game options", GameOptions);
            Add(460, 158, "Restrictions", Restrictions);
            if (TeamPopup.ChoiceFor(_kind, _teamPlay, _ctfTeams, false) is not null)
                Add(460, 182, () => _team > 0 && _team <= Teams.Count ? Teams[_team - 1] : "Team", Team);
            Add(460, 206, () => _password.Length > 0 ? "Password set" : "Password", () => AskPassword(_setup.Game, null));
            Add(460, 230, "Address book", AddressBook);
            Add(80, 260, () => "Join by address: " + _address + (_addressing ? "_" : ""), () => _addressing = true);
            var found = _browser?.Sessions ?? [];
            for (int i = 0; i < Math.Min(found.Count, 6); i++)
            {
                var f = found[i];
                bool locked = Locked($"{f.EndPoint.Address}:{f.EndPoint.Port}", f.Info.Id);
                string line = $"{ListedName(Shell.Install, f.Info)}  {f.Info.Players}/{f.Info.MaxPlayers}" + (locked ? "  (password)" : "");
                Add(100, 284 + 20 * i, line, () => { if (locked) AskPassword(ListedName(Shell.Install, f.Info), f); else Go(f); }, Small);
                Add(560, 284 + 20 * i, "Info", () => Info(f), Small);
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
                // A car picked for the seat (A.I. CARS) stands; an empty choice is a random one.
                string pick = i < _setup.BotCars.Count && _setup.BotCars[i].Length > 0 ? _setup.BotCars[i] : _data.Vcf(om, ov);
                opponents.Add(new MeleeOpponent(names.Length > 0 ? names[i % names.Length] : $"Driver {i + 1}", pick));
            }
            launch = launch with { Opponents = opponents };
        }
        else if (Network)
        {
            var net = new NetLaunch(Mode)
            {
                GameName = _setup.Game, MaxPlayers = _setup.HostDrivers, Bots = _setup.Bots,
                Rate = _setup.HostRate, Turrets = _setup.HostTurrets, BotCars = _setup.BotCars,
                Kind = _kind, Minutes = _minutes, MaxScore = _maxScore, TeamPlay = _teamPlay, CtfTeams = _ctfTeams,
                Team = _team, Restrictions = _restrictions, Password = _password, InviteOnly = _inviteOnly,
                Hidden = Shell.Settings.HiddenContent, ListOn = Shell.AnetServer,
            };
            if (join is { } f)
                net = net with { Connect = $"{f.EndPoint.Address}:{f.EndPoint.Port}", Port = f.EndPoint.Port,
                    AnetGame = f.Anet?.Session, AnetServer = f.Anet is { } a ? $"{a.Server}:{a.Port}" : null };
            else if (address != null)
                net = net with { Connect = address };
            else
                net = net with { Coop = _setup.CoopHost, CoopDamage = Shell.Settings.CoopDamage, CoopScale = Shell.Settings.CoopScale,
                    CoopRollingStart = Shell.Settings.CoopRollingStart, ShareMaps = Shell.Settings.ShareMaps, CarReset = Shell.Settings.CarReset,
                    IgnitionStaysOn = Shell.Settings.IgnitionStaysOn, Cb = Shell.Settings.CbRadio, Crosshair = Shell.Settings.HostCrosshair,
                    Turrets1997 = Shell.Settings.HostTurrets1997 };
            launch = launch with { Net = net };
        }
        Shell.Launch(launch);
    }

    /// <summary>The car's own setup: the chassis form on the picked car, back here when it's done.</summary>
    private void CarSetup()
    {
        if (_data.Models.Count == 0) return;
        Save();
        Shell.Go(ChassisForm.Create(Shell, new MeleeChassis(ModelIndex, VariantIndex,
            n => { _setup.Variant = n; Save(); Shell.Go(this); }, () => Shell.Go(this)) { Data = _data }));
    }

    /// <summary>The A.I. CARS popup: a car for each computer driver, or a random one.</summary>
    private void BotCars() => Shell.Modal(new BotCarsPopup
    {
        Font = Small, Data = _data, Seats = Math.Max(1, _setup.Drivers - 1), Choices = _setup.BotCars,
        Closed = ok => { if (ok) Save(); Redraw(); },
    });

    /// <summary>The GAME OPTIONS popup: what the network game is played for, its limits, team
    /// play, turrets, computer drivers, invite-only and co-op. Cancel puts back what stood before.</summary>
    private void GameOptions()
    {
        var was = (_kind, _minutes, _maxScore, _teamPlay, _setup.HostTurrets, _setup.Bots, _inviteOnly, _setup.CoopHost);
        // The popups' art is the expansion's; the base game's are drawn without it.
        Shell.Modal(new GameOptionsPopup
        {
            Font = Small, Drawn = !Shell.Install.IsNitro,
            Rows = () =>
            [
                new OptionRow("Game", true, false, KindNames[(int)_kind], d => _kind = (I76.Sim.Missions.MeleeKind)(((int)_kind + d + 3) % 3)),
                new OptionRow("Time limit", true, false, _minutes == 0 ? "None" : $"{_minutes} min", d => _minutes = Math.Clamp(_minutes + 5 * d, 0, 60)),
                new OptionRow("Score limit", true, false, _maxScore == 0 ? "None" : $"{_maxScore}", d => _maxScore = Math.Clamp(_maxScore + 5 * d, 0, 100)),
                new OptionRow("Team play", false, _teamPlay, "", _ => _teamPlay = !_teamPlay),
                new OptionRow("Turrets", false, _setup.HostTurrets, "", _ => _setup.HostTurrets = !_setup.HostTurrets),
                new OptionRow("Computer drivers", true, false, $"{_setup.Bots}", d => _setup.Bots = Math.Clamp(_setup.Bots + d, 0, 8)),
                new OptionRow("Invite only", false, _inviteOnly, "", _ => _inviteOnly = !_inviteOnly),
                new OptionRow("Co-op", false, _setup.CoopHost, "", _ => _setup.CoopHost = !_setup.CoopHost),
            ],
            Closed = done =>
            {
                if (done) Save();
                else (_kind, _minutes, _maxScore, _teamPlay, _setup.HostTurrets, _setup.Bots, _inviteOnly, _setup.CoopHost) = was;
                PickAreas();
                Build();
                Redraw();
            },
        });
    }

    /// <summary>The weapons and specials the hosted game bans.</summary>
    private void Restrictions()
    {
        bool nitro = Shell.Install.IsNitro;
        var list = new RestrictionChecklist(RestrictionChecklist.FromInstall(Shell.Vfs, nitro));
        list.Load(_restrictions);
        var specials = new SpecialChecklist(nitro);
        specials.Load(_restrictions);
        Shell.Modal(new RestrictionsPopup
        {
            Font = Small, List = list, Specials = specials, Original = 0, Drawn = !nitro,
            ColumnX = RestrictionChecklist.GridX, RowY = RestrictionChecklist.GridY,
            Closed = w => { if (w is not null) _restrictions = w; Redraw(); },
        });
    }

    /// <summary>The side the player drives for, where the game has sides.</summary>
    private void Team() => Shell.Modal(new TeamPopup
    {
        Font = Small, CtfTeams = _kind == I76.Sim.Missions.MeleeKind.Capture ? _ctfTeams : 0,
        Picked = t => { if (t >= 0) _team = t + 1; Redraw(); },
    });

    /// <summary>The password to host with, or to join a game that asked for one with.</summary>
    private void AskPassword(string game, SessionBrowser.Found? join) => Shell.Modal(new PasswordPopup
    {
        Font = Small, Game = game, Mask = true, Text = _password,
        Closed = p =>
        {
            if (p is not null) _password = p;
            if (p is not null && join is not null) Go(join);
            else Redraw();
        },
    });

    /// <summary>The saved addresses: picking one fills in the address to join.</summary>
    private void AddressBook() => Shell.Modal(new AddressBookPopup
    {
        Font = Small,
        Picked = e => { if (e is not null) _address = e.Address; Redraw(); },
    });

    /// <summary>What a listed game is: its arena, players and rules.</summary>
    private void Info(SessionBrowser.Found f) => Shell.Modal(new SessionPopup
    {
        Info = f.Info, Type = f.Info.TeamPlay ? "Team melee" : "Melee", Data = _data, Font = Small,
        Closed = Redraw,
    });
}
