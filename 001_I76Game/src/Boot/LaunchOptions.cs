using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using I76.Formats.Installers;
using I76.Formats.Vfs;
using I76.Net.Anet;
using I76.Sim.Missions;
using Godot;

namespace I76.Game.Boot;

/// <summary>
/// Command-line options for the game binary. No arguments = the main menu.
/// </summary>
public sealed class LaunchOptions
{
    public static string Extracted;

    public static bool Switched;

    public string Install { get; set; }   // --install X: where the original game lives
    public string FromInstaller { get; set; }  // --from-installer X: an installer to unpack
    public string InstallerTarget { get; set; } // --target X: where to unpack it
    public bool ChooseGame { get; set; }
    public bool Choose { get; set; }      // --choose
    public bool Mode1997 { get; set; }    // --1997
    public float[] Cam { get; set; }  // --cam: a fixed camera to render from
    public string Screenshot { get; set; } // --screenshot out.png: render one frame and exit
    public int QuitAfter { get; set; }    // --quit-after N
    public string Drive { get; set; } // --drive
    public bool Cockpit { get; set; } // --cockpit: the dashboard camera
    public bool Chase { get; set; }   // --chase: the chase camera
    public bool Melee { get; set; }   // --melee
    public bool HoldThrottle { get; set; } // --hold-throttle
    public bool HoldFire { get; set; }     // --hold-fire
    public bool NoMusic { get; set; }     // --no-music: no in-mission music
    public bool SkipMovies { get; set; }  // --skip-movies: no intro playback at boot
    /// <summary>--skip-cutscenes: skip all movies.</summary>
    public bool SkipCutscenes { get; set; }
    /// <summary>--mute.</summary>
    public bool Mute { get; set; }
    /// <summary>The at-launch mute state, readable without a LaunchOptions instance.</summary>
    public static bool Muted { get; private set; }

    /// <summary>Apply a bare launch switch; false = not one I recognize.</summary>
    public static bool ApplySwitch(LaunchOptions o, string arg) => arg switch
    {
        "--skip-cutscenes" => (o.SkipCutscenes = true) is var _,
        "--mute" => (o.Mute = true) is var _ && (Muted = true) is var _,
        _ => false,
    };
    /// <summary>The dev mode.</summary>
    public bool Dev { get; set; }
    /// <summary>--movie PATH: play one movie and exit.</summary>
    public string Movie { get; set; }
    public bool ModernPhysics { get; set; }   // --modern
    public string Connect { get; set; }       // --connect 127.0.0.1:PORT
    public bool HostListen { get; set; }      // --host
    /// <summary>--coop.</summary>
    public string Coop { get; set; }
    public bool CoopLobby { get; set; }
    public float? CoopDamage { get; set; }    // --damage: this host's damage multiplier
    public int? CoopScale { get; set; }       // --scale
    public bool? CoopRollingStart { get; set; }
    public string JoinAnet { get; set; } // --join-anet g: join an A.NET game by name
    public string SessionName { get; set; } // --game: name the A.NET session this run creates
    public AnetSession AnetGame { get; set; }
    public string PlayerName { get; set; }    // --name
    public string Car { get; set; }           // --car: the player's chassis
    public int Team { get; set; }             // --team

    public int Fill { get; set; }             // --fill N
    public int Bots { get; set; }             // --bots N: force a bot count
    public int Rate { get; set; }             // --rate
    public bool Teams { get; set; }           // --teams
    public int MaxScore { get; set; }         // --max-score N
    public int TimeLimit { get; set; }        // --time-limit N

    /// <summary>--kind: which coop run.</summary>
    public MeleeKind MeleeKind { get; set; }
    /// <summary><see cref="MeleeKind"/> was chosen explicitly.</summary>
    public bool MeleeKindGiven { get; set; }
    public MeleeGoal MeleeGoal { get; set; }
    /// <summary>the goal's number.</summary>
    public int GoalValue { get; set; }

    public double Upload { get; set; } // --upload
    /// <summary>--name-game: the name listed in the A.NET room</summary>
    public string GameName { get; set; }
    public bool InviteOnly { get; set; }      // --invite-only
    public string Password { get; set; }      // --password
    public string Restrict { get; set; }      // --restrict
    public bool? Hidden { get; set; }
    public bool? Turrets { get; set; }
    public bool? ShareMaps { get; set; }
    public bool? CarReset { get; set; }
    public bool? IgnitionStaysOn { get; set; }
    public bool? Cb { get; set; }
    public bool? Crosshair { get; set; }
    public bool? Turrets1997 { get; set; }
    public int? MapDownloads { get; set; }

    /// <summary>--seed: the arena's random seed.</summary>
    public uint? Seed { get; set; }

    /// <summary>the seed a launch pins: <see cref="Seed"/>, else the saved setting,
    /// else 1 when taking a screenshot. Null = random.</summary>
    public uint? FixedSeed => Seed ?? I76.Game.Shell.ShellSettings.Load().Seed
                              ?? (Screenshot != null ? 1u : default(uint?));

    /// <summary>
    /// Any one of connecting, hosting or joining an A.NET game by name makes this a network run.
    /// </summary>
    public bool Network => Connect != null || HostListen || JoinAnet != null;

    public bool MissionGiven { get; set; }

    private static bool _migrated;

    /// <summary>
    /// Reads the command line (the user arguments after <c>--</c>): the switches named beside each
    /// property, and a bare word as the mission. Then finds the install: the folder an installer or
    /// the chooser just gave (<see cref="Extracted"/>), else <c>--install</c> as given, else the
    /// search; every folder looked in lands in <see cref="Checked"/>.
    /// </summary>
    public static LaunchOptions Parse(string[] args)
    {
        // The old user data is brought over once per process, before anything reads the settings
        // again.
        if (!_migrated)
        {
            _migrated = true;
            MigrateUserData();
        }
        var o = new LaunchOptions();
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            string Next() => i + 1 < args.Length ? args[++i] : null;
            // An optional value: the next argument unless it is another switch.
            string Maybe() => i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : null;
            int Int() => int.TryParse(Next(), out var n) ? n : 0;
            switch (a)
            {
                case "--install": o.Install = Next(); break;
                case "--from-installer": o.FromInstaller = Next(); break;
                case "--target": o.InstallerTarget = Next(); break;
                case "--choose": o.Choose = true; break;
                case "--1997": o.Mode1997 = true; break;
                case "--cam": o.Cam = Floats(Next()); break;
                case "--screenshot": o.Screenshot = Next(); break;
                case "--quit-after": o.QuitAfter = Int(); break;
                case "--drive": o.Drive = Maybe() ?? ""; break;
                case "--cockpit": o.Cockpit = true; break;
                case "--chase": o.Chase = true; break;
                case "--melee": o.Melee = true; break;
                case "--hold-throttle": o.HoldThrottle = true; break;
                case "--hold-fire": o.HoldFire = true; break;
                case "--no-music": o.NoMusic = true; break;
                case "--skip-movies": o.SkipMovies = true; break;
                case "--dev": o.Dev = true; break;
                case "--movie": o.Movie = Next(); break;
                case "--modern": o.ModernPhysics = true; break;
                case "--connect": o.Connect = Next(); break;
                case "--host":
                    o.HostListen = true;
                    if (int.TryParse(Maybe(), out var hp)) o.Port = hp;
                    break;
                case "--port": o.Port = Int(); break;
                case "--coop": o.Coop = Next(); break;
                case "--lobby": o.CoopLobby = true; break;
                case "--damage": o.CoopDamage = float.TryParse(Next(), System.Globalization.CultureInfo.InvariantCulture, out var dm) ? dm : null; break;
                case "--scale": o.CoopScale = Int(); break;
                case "--rolling-start": o.CoopRollingStart = true; break;
                case "--no-rolling-start": o.CoopRollingStart = false; break;
                case "--join-anet": o.JoinAnet = Next(); break;
                case "--anet": o.AnetServers.Add(Next()); break;
                case "--game": o.SessionName = Next(); break;
                case "--name": o.PlayerName = Next(); break;
                case "--car": o.Car = Next(); break;
                case "--team": o.Team = Int(); break;
                case "--fill": o.Fill = Int(); break;
                case "--bots": o.Bots = Int(); break;
                case "--rate": o.Rate = Int(); break;
                case "--teams": o.Teams = true; break;
                case "--max-score": o.MaxScore = Int(); break;
                case "--time-limit": o.TimeLimit = Int(); break;
                case "--kind":
                    if (Enum.TryParse(Next(), true, out MeleeKind kind)) { o.MeleeKind = kind; o.MeleeKindGiven = true; }
                    break;
                case "--goal":
                    if (Enum.TryParse(Next(), true, out MeleeGoal goal)) o.MeleeGoal = goal;
                    break;
                case "--goal-value": o.GoalValue = Int(); break;
                case "--upload": o.Upload = double.TryParse(Next(), System.Globalization.CultureInfo.InvariantCulture, out var up) ? up : 0; break;
                case "--name-game": o.GameName = Next(); break;
                case "--invite-only": o.InviteOnly = true; break;
                case "--password": o.Password = Next(); break;
                case "--restrict": o.Restrict = Next(); break;
                case "--hidden": o.Hidden = true; break;
                case "--no-hidden": o.Hidden = false; break;
                case "--turrets": o.Turrets = true; break;
                case "--no-turrets": o.Turrets = false; break;
                case "--share-maps": o.ShareMaps = true; break;
                case "--no-share-maps": o.ShareMaps = false; break;
                case "--car-reset": o.CarReset = true; break;
                case "--no-car-reset": o.CarReset = false; break;
                case "--ignition-stays-on": o.IgnitionStaysOn = true; break;
                case "--no-ignition-stays-on": o.IgnitionStaysOn = false; break;
                case "--cb": o.Cb = true; break;
                case "--no-cb": o.Cb = false; break;
                case "--crosshair": o.Crosshair = true; break;
                case "--no-crosshair": o.Crosshair = false; break;
                case "--turrets-1997": o.Turrets1997 = true; break;
                case "--no-turrets-1997": o.Turrets1997 = false; break;
                case "--map-downloads": o.MapDownloads = Int(); break;
                case "--seed": o.Seed = uint.TryParse(Next(), out var sd) ? sd : null; break;
                case "--mission": o.Mission = Next(); o.MissionGiven = o.Mission != null; break;
                case "--ai": o.Ai = Next(); break;
                case "--arena": o.Arena = Next(); break;
                case "--bot-skill":
                    if (Enum.TryParse(Next(), true, out BotSkill skill)) o.BotSkill = skill;
                    break;
                case "--bot-car": o.BotCars.Add(Next()); break;
                case "--bot-cars": o.BotCars.AddRange((Next() ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)); break;
                case "--ctf-teams": o.CtfTeams = Int(); break;
                case "--max-players": o.MaxPlayers = Int(); break;
                // Handled before parsing (Main) or by the engine's own window settings; their
                // values are skipped here.
                case "--bake-ground-pack": case "--resolution": Next(); break;
                case "--log": case "--windowed": case "--fullscreen": case "--fullscreen-exclusive": case "--maximized": break;
                default:
                    if (a.StartsWith("cam=")) o.Cam = Floats(a.Substring(4));
                    else if (ApplySwitch(o, a)) { }
                    else if (a.StartsWith("-")) GD.PrintErr($"I26: unknown switch {a}");
                    else { o.Mission = a; o.MissionGiven = true; }
                    break;
            }
        }
        // The shot is taken two frames before the quit and never before frame 8, so a run that
        // takes one lasts at least 10 frames.
        if (o.Screenshot != null && o.QuitAfter is > 0 and < 10) o.QuitAfter = 10;

        // Until a game is picked, the chooser opens for --choose, after a game switch, and without
        // --install when more than one game is found, or one that the install search below misses.
        // A given --install is among the games it offers.
        bool pick = Extracted == null && (o.Choose || Switched || string.IsNullOrEmpty(o.Install));
        if (pick)
        {
            string app = ExtractionPlaces.AppFolder(OS.GetExecutablePath());
            o.Games = GameDiscovery.Discover([o.Install, .. OtherGameDirs()],
                [app, app == null ? null : Path.GetDirectoryName(app), LocalRoot(), .. ExtractedPlaces]);
        }
        o.Choose = pick && (o.Choose || Switched || o.Games.Count > 1);
        // The game just picked or unpacked starts; else a given --install is kept as it is: Main
        // ends the run when it is no install.
        bool unpacked = Extracted != null && InstallSearch.IsInstall(Extracted);
        if (string.IsNullOrEmpty(o.Install) || unpacked)
        {
            o.Install = unpacked ? Extracted
                : InstallSearch.Find(null, System.Environment.GetEnvironmentVariable("I76_INSTALL"),
                      OS.GetExecutablePath(), o.Checked)
                  ?? InstallSearch.Find(null, null, null, o.Checked, InstallPlaces);
        }
        o.Choose |= o.Install == null && o.Games.Count > 0;
        return o;
    }

    /// <summary>"x,y,z[,yaw,pitch]" as numbers; null when any is unreadable.</summary>
    private static float[] Floats(string text)
    {
        var parts = (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
        var r = new float[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            if (!float.TryParse(parts[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out r[i]))
                return null;
        return r.Length > 0 ? r : null;
    }

    /// <summary>Copies settings and saves from the old user data folder into <c>user://</c>,
    /// then migrates the saves there.</summary>
    private static void MigrateUserData()
    {
        // The two migrations are guarded separately, so a failed copy from the old folder still
        // lets the saves migration run.
        try
        {
            // The old data folder's vendor name is lowercase on Linux and FreeBSD and capitalised
            // elsewhere.
            string os = Godot.OS.GetName() == "Linux" || OS.GetName() == "FreeBSD" ? "godot" : "Godot";
            string old = System.IO.Path.Combine(
                Godot.OS.GetDataDir(), os, "app_userdata", "Interstate '76 (Godot)");
            if (I76.Formats.UserDataMigration.Run(old, ProjectSettings.GlobalizePath("user://")))
                GD.Print($"settings and saves copied from {old}");
        }
        catch (System.Exception ex) { GD.PrintErr($"user data migration: {ex.Message}"); }
        try
        {
            // This runs after the copy, so saves brought over from the old folder get migrated as
            // well.
            I76.Formats.SavesMigration.Run(ProjectSettings.GlobalizePath("user://"), s => GD.Print(s));
        }
        catch (System.Exception ex) { GD.PrintErr($"saves migration: {ex.Message}"); }
    }

    /// <summary>Every candidate game folder: the I76_GARAGE_MUSIC list when set, else the
    /// I76_INSTALL and I76_NITRO_INSTALL variables followed by the games discovered in the
    /// app's folder, its parent and <see cref="InstallPlaces"/>.</summary>
    public static List<string> OtherGameDirs()
    {
        var r = new List<string>();
        // A non-empty I76_GARAGE_MUSIC replaces every other source: its semicolon-separated
        // entries are returned alone, with empty entries dropped, so "a;;b" gives two folders.
        var forced = System.Environment.GetEnvironmentVariable("I76_GARAGE_MUSIC");
        if (!string.IsNullOrEmpty(forced))
        {
            r.AddRange(forced.Split(';', StringSplitOptions.RemoveEmptyEntries));
            return r;
        }
        // Without I76_GARAGE_MUSIC these two variables are added as they are, so either may be
        // null or empty; FindI76Install filters those out.
        r.Add(System.Environment.GetEnvironmentVariable("I76_INSTALL"));
        r.Add(System.Environment.GetEnvironmentVariable("I76_NITRO_INSTALL"));
        string appFolder = ExtractionPlaces.AppFolder(Godot.OS.GetExecutablePath());
        // The parent is only taken when the app folder is known; otherwise a null candidate stands
        // in its place.
        var candidates = new List<string> { appFolder, appFolder == null ? null : Path.GetDirectoryName(appFolder) };
        candidates.AddRange(InstallPlaces);
        // Discovered games without an install folder are dropped, so only real paths follow the
        // two environment variables.
        r.AddRange(GameDiscovery.Discover(candidates, Array.Empty<string>())
                    .Where(g => g.InstallDir != null).Select(g => g.InstallDir));
        return r;
    }

    /// <summary>The first of <see cref="OtherGameDirs"/> that holds a base (non-Nitro)
    /// install, or null. A candidate that cannot be read is skipped.</summary>
    public static string FindI76Install()
    {
        // Empty entries and repeats are removed before probing, so each folder is checked once, in
        // the order OtherGameDirs gives.
        var game = OtherGameDirs()
            .Where(d => !string.IsNullOrEmpty(d))
            .Distinct()
            .FirstOrDefault(d =>
            {
                // A folder that throws while being read counts as no install, and the search moves
                // on to the next candidate instead of failing.
                try
                {
                    return InstallSearch.IsInstall(d)
                        && !new GameInstall(d).IsNitro; // a Nitro Pack install is no base install
                }
                catch (IOException) { return false; }
                catch (UnauthorizedAccessException) { return false; }
            });
        return game;
    }

    /// <summary>The per-user local data folder of the program.</summary>
    public static string LocalRoot() => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "I26");

    /// <summary>Where extracted installs are looked for.</summary>
    public static List<string> ExtractedPlaces => ExtractionPlaces.All(OS.GetExecutablePath(), LocalRoot());
    /// <summary>Where GOG installations are on this system.</summary>
    public static List<string> GogPlaces => GogLibrary.FindOnSystem(msg => GD.Print(msg), 4000);

    /// <summary><see cref="ExtractedPlaces"/> followed by <see cref="GogPlaces"/>.</summary>
    public static List<string> InstallPlaces => [.. ExtractedPlaces, .. GogPlaces];

    /// <summary>Where an installer should put its files.</summary>
    public static string DefaultExtractFolder(I76.Formats.Installers.GogGame game, long bytes = 0)
        => I76.Formats.Installers.ExtractionPlaces.Choose(game, OS.GetExecutablePath(),
               LocalRoot(), bytes);

    public List<AvailableGame> Games { get; set; } = new();
    public List<string> Checked { get; } = new();

    /// <summary>
    /// With no mission given, a01 is the default.
    /// </summary>
    public string Mission { get; set; } = "a01";
    public string Ai { get; set; } = "script";   // --ai
    /// <summary>The A.NET servers, in order.</summary>
    public List<string> AnetServers { get; set; } = new();
    public string Arena { get; set; } = "m05";   // --arena: the coop battleground the server loads
    /// <summary>
    /// One port serves both --connect and --host, so a client and host left on defaults meet on
    /// 7676.
    /// </summary>
    public int Port { get; set; } = 7676;    // --connect / --host
    public BotSkill BotSkill { get; set; } = BotSkill.Medium;  // --bot-skill
    public List<string> BotCars { get; set; } = new(); // each coop bot's chassis, cycled
    public int CtfTeams { get; set; } = 2;
    public int MaxPlayers { get; set; } = 8;
}
