using System.Reflection;
using Godot;
using I76.Game.Boot;
using I76.Game.Shell;
using Xunit;
using Environment = System.Environment;

namespace I76.Tests.Game;

/// <summary>The game from project.godot's main scene on the engine stand-in, with the tiny install
/// (G1, G2, G8), and the rules the start rests on. The stand-in's engine is one per process, so
/// these run one after another.</summary>
[Collection("engine stand-in")]
public class StartTests
{
    internal static readonly Lazy<string> Tiny = TinyInstalls.Once("i26-game-tiny");

    /// <summary>001_I76Game, found above this source file (the test may run from a copy elsewhere).</summary>
    static string GameDir([System.Runtime.CompilerServices.CallerFilePath] string here = "")
    {
        for (var d = new DirectoryInfo(Path.GetDirectoryName(here)!); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "001_I76Game", "project.godot"))) return Path.Combine(d.FullName, "001_I76Game");
        throw new DirectoryNotFoundException("001_I76Game");
    }

    static string NewUser() => Directory.CreateTempSubdirectory("i26-user").FullName;

    /// <summary>Runs the main scene as the engine would, frame by frame, until it quits, <paramref name="until"/>
    /// holds or <paramref name="frames"/> have run, in a 640x480 window unless <paramref name="size"/> says otherwise;
    /// the tree is returned still running.</summary>
    internal static (SceneTree Tree, Node Main, int Frames) Run(string user, string[] args, int frames, Func<Node, bool>? until = null,
        Vector2I? size = null)
    {
        StandIn.Start(GameDir(), user, ["--", .. args]);
        // Each run starts as a fresh process would: the game's statics at first-run values.
        GameSwitch.ResetStatics();
        LaunchOptions.Switched = false;
        // The stand-in's renderer is the compatibility one; its notice is taken as already shown.
        RenderBackend.NoticeShown = true;
        var tree = new SceneTree();
        tree.Root.Size = size ?? new Vector2I(640, 480);
        tree._Initialize();
        var main = ResourceLoader.Load<PackedScene>("res://Main.tscn").Instantiate();
        tree.Root.AddChild(main);
        tree.CurrentScene = main;
        int f = 0;
        for (; f < frames; f++)
        {
            if (tree._PhysicsProcess(1 / 60.0) || tree._Process(1 / 60.0)) break;
            if (until?.Invoke(tree.CurrentScene) == true) break;
        }
        return (tree, tree.CurrentScene, f);
    }

    static Shell? ShellOf(Node main) => main?.GetNodeOrNull<Shell>("Shell");

    [Fact] // G1
    public void StartsThroughTheIntroMoviesToTheMainMenu()
    {
        bool movie = false;
        var (tree, main, _) = Run(NewUser(), ["--install", Tiny.Value], 600, m =>
        {
            movie |= m.GetNodeOrNull("Movie") is not null;
            return ShellOf(m) is { Current: MainMenuScreen };
        });
        Assert.True(movie);
        Assert.NotNull(ShellOf(main));
        Assert.Null(main.GetNodeOrNull("BootSplash"));
        tree._Finalize();
    }

    [Fact] // G1
    public void WithNoInstallTheInstallerScreenOpensAndAGameOnlyTheDiscoveryFindsIsOffered()
    {
        string? given = Environment.GetEnvironmentVariable("I76_INSTALL");
        Environment.SetEnvironmentVariable("I76_INSTALL", null);
        var (tree, main, _) = Run(NewUser(), [], 5);
        Assert.Single(main.GetChildren().OfType<InstallerScreen>());
        tree._Finalize();
        // A lone Nitro install, which the install search doesn't look for, opens the chooser with it.
        string nitro = Path.Combine(NewUser(), "nitro");
        TinyInstall.InstallWriter.Write(nitro, true);
        Environment.SetEnvironmentVariable("I76_NITRO_INSTALL", nitro);
        (tree, main, _) = Run(NewUser(), [], 5);
        Environment.SetEnvironmentVariable("I76_INSTALL", given);
        Environment.SetEnvironmentVariable("I76_NITRO_INSTALL", null);
        Assert.Equal(nitro, Assert.Single(main.GetNodeOrNull<GameChooser>("Chooser")!.Games).InstallDir);
        tree._Finalize();
    }

    [Fact] // G8
    public void TelemetryGoesOutOverUdpDuringAMission()
    {
        using var listener = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
        int port = ((System.Net.IPEndPoint)listener.Client.LocalEndPoint!).Port;
        Environment.SetEnvironmentVariable("I76_TELEMETRY_UDP", "127.0.0.1:" + port);
        try
        {
            var (tree, _, _) = Run(NewUser(), ["--install", Tiny.Value, "--skip-movies", "--drive", "", "t01", "--quit-after", "60"], 300);
            tree._Finalize();
        }
        finally { Environment.SetEnvironmentVariable("I76_TELEMETRY_UDP", null); }
        Assert.True(listener.Available > 0);
    }

    [Fact] // G1
    public void WithTwoGamesFoundTheChooserOpensAndAPickedGameReachesItsMainMenu()
    {
        string given = Environment.GetEnvironmentVariable("I76_INSTALL")!, nitro = Path.Combine(NewUser(), "nitro");
        TinyInstall.InstallWriter.Write(nitro, true);
        Environment.SetEnvironmentVariable("I76_INSTALL", Tiny.Value);
        Environment.SetEnvironmentVariable("I76_NITRO_INSTALL", nitro);
        bool chooser = false;
        var (tree, main, _) = Run(NewUser(), ["--skip-movies"], 300, m =>
        {
            // Each game's tile shows its logo, out of its own menus' database.
            if (m.GetNodeOrNull<GameChooser>("Chooser") is { } c) { chooser = c.Games.All(g => GameChooser.LoadLogo(g) != null); c.Pick(I76.Formats.Installers.GogGame.Nitro); }
            return ShellOf(m) is { Current: MainMenuScreen };
        });
        Environment.SetEnvironmentVariable("I76_INSTALL", given);
        Environment.SetEnvironmentVariable("I76_NITRO_INSTALL", null);
        Assert.True(chooser && ShellSettings.Nitro && ShellOf(main) is { Current: MainMenuScreen });
        // Once a game is picked, --choose no longer opens the chooser.
        Assert.False(LaunchOptions.Parse(["--choose"]).Choose);
        LaunchOptions.Extracted = null;
        tree._Finalize();
    }

    [Fact] // G2
    public void AChangedAudioLevelIsSavedAndReadBack()
    {
        string user = NewUser();
        // The third Music box sets the level to 3, and Done saves.
        Environment.SetEnvironmentVariable("I76_SHELL_INPUT", "overlay:audio@20;click:240,168@30;click:356,442@40");
        try
        {
            var (tree, _, _) = Run(user, ["--install", Tiny.Value, "--skip-movies"], 400,
                m => ShellOf(m) is { Current: OptionsScreen });
            tree._Finalize();
        }
        finally { Environment.SetEnvironmentVariable("I76_SHELL_INPUT", null); }
        Assert.True(File.Exists(Path.Combine(user, "shell.cfg")));
        Assert.Equal((3, 1), (ShellSettings.Load().Audio[0], ShellSettings.Load().CrashBlur));
    }

    [Fact] // G2
    public void CreditsOpenAndSwitchGameGoesBackToTheChooser()
    {
        // Options, then Credits; in a second run Options, then Switch Game.
        Environment.SetEnvironmentVariable("I76_SHELL_INPUT", "click:230,249@20;click:210,353@30");
        try
        {
            var (tree, _, _) = Run(NewUser(), ["--install", Tiny.Value, "--skip-movies"], 200, m => ShellOf(m) is { Current: CreditsScreen });
            Assert.IsType<CreditsScreen>(ShellOf(tree.CurrentScene)!.Current);
            tree._Finalize();
            Environment.SetEnvironmentVariable("I76_SHELL_INPUT", "click:230,249@20;click:210,376@30");
            (tree, _, _) = Run(NewUser(), ["--install", Tiny.Value, "--skip-movies"], 200, m => m?.GetNodeOrNull("Chooser") is not null);
            Assert.IsType<GameChooser>(tree.CurrentScene.GetNodeOrNull("Chooser"));
            tree._Finalize();
        }
        finally { Environment.SetEnvironmentVariable("I76_SHELL_INPUT", null); }
    }

    [Fact] // G2
    public void ExitQuits()
    {
        Environment.SetEnvironmentVariable("I76_SHELL_INPUT", "click:230,275@20;click:225,258@30");
        try
        {
            var (tree, _, frames) = Run(NewUser(), ["--install", Tiny.Value, "--skip-movies"], 200);
            Assert.Equal((0, true), (tree.QuitCode, frames < 200));
            tree._Finalize();
        }
        finally { Environment.SetEnvironmentVariable("I76_SHELL_INPUT", null); }
    }

    [Fact] // G8
    public void ScreenshotAndQuitAfterEndTheRun()
    {
        string user = NewUser(), shot = Path.Combine(user, "menu.png");
        var (tree, _, frames) = Run(user, ["--install", Tiny.Value, "--skip-movies", "--screenshot", shot, "--quit-after", "40"], 400);
        Assert.Equal(0, tree.QuitCode);
        Assert.InRange(frames, 38, 42);
        Assert.True(File.Exists(shot));
        // The shot is the menu the shell drew, not one flat colour.
        var png = Image.LoadFromFile(shot); png.Convert(Image.Format.Rgba8);
        Assert.True(png.GetData().Chunk(4).Select(p => BitConverter.ToInt32(p)).Distinct().Skip(1).Any());
        tree._Finalize();
        // A quit asked for before the shot's frame still leaves the shot.
        string early = Path.Combine(user, "early.png");
        (tree, _, _) = Run(NewUser(), ["--install", Tiny.Value, "--skip-movies", "--screenshot", early, "--quit-after", "5"], 400);
        Assert.True(File.Exists(early));
        tree._Finalize();
        // --quit-after alone ends a run on the menu too.
        (tree, _, frames) = Run(NewUser(), ["--install", Tiny.Value, "--skip-movies", "--quit-after", "40"], 400);
        Assert.InRange(frames, 38, 42);
        tree._Finalize();
    }

    [Fact] // G8
    public void MovieRunPlaysTheOneMovieAndQuits()
    {
        bool movie = false;
        // The movie decodes on a thread of its own, so the frames (which run as fast as they can here) are not counted tightly.
        var (tree, _, frames) = Run(NewUser(), ["--install", Tiny.Value, "--movie", "introf01.smk"], 60000,
            m => { movie |= m.GetNodeOrNull("Movie") is not null; return false; });
        Assert.True(movie);
        Assert.Equal(0, tree.QuitCode);
        Assert.True(frames < 60000);
        tree._Finalize();
    }

    [Fact] // G6
    public void AJoinedGameWhoseHostIsOverShowsTheStandingsEightSecondsBeforeItEnds()
    {
        using var server = new I76.Server.NetMeleeServer(new() { Install = Tiny.Value, Arena = "m05", Port = 0, Rounds = false, TimeLimit = 5, AllowCrosshair = true });
        server.Start();
        static double Now() => System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency;
        double start = Now();
        // The player's chase crosshair shows, as the host allows it.
        string user = NewUser();
        File.WriteAllText(Path.Combine(user, "shell.cfg"), "[port]\nchase_crosshair=true\n");
        bool? crosshair = null;
        int hudFrames = 0;
        bool orbit = false;
        var (tree, _, _) = Run(user, ["--install", Tiny.Value, "--connect", "127.0.0.1:" + server.Port], int.MaxValue, m =>
        {
            if (m.GetNodeOrNull<CanvasItem>("Hud/Crosshair") is { } c && ++hudFrames == 60) crosshair = c.IsVisibleInTree();
            // The lone player wins on time; the chase view then orbits the car.
            orbit |= m.GetNodeOrNull<I76.Game.Camera.ChaseCamera>("Chase")?.Orbit?.Invoke() == true;
            Thread.Sleep(10);
            return Now() - start > 40;
        });
        Assert.InRange(Now() - server.OverAt!.Value, 7.9, 12);
        Assert.True(crosshair);
        Assert.True(orbit);
        tree._Finalize();
    }

    [Fact] // G6
    public void AJoinedGameWhoseServerIsGoneEnds()
    {
        var server = new I76.Server.NetMeleeServer(new() { Install = Tiny.Value, Arena = "m05", Port = 0, Rounds = false });
        bool joined = false, gone = false;
        server.Log += m => joined |= m.Contains("joined");
        server.Start();
        // The car's own colours (its sidecar, as the melee menu serves it) go with the join.
        var paint = new I76.Formats.Imaging.CarPaint(new(200, 30, 30));
        I76.Formats.Imaging.CarPaint? seen = null;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var (tree, _, _) = Run(NewUser(), ["--install", Tiny.Value, "--connect", "127.0.0.1:" + server.Port, "--car", "vppirna1.vcf"], int.MaxValue,
            _ =>
            {
                I76.Formats.Vfs.AssetVfs.Addon.TryAdd("vppirna1.i26", I76.Formats.Imaging.CarSidecar.Write(paint));
                Thread.Sleep(10); if (joined && !gone) { gone = true; seen = server.Host.Seats[0].Actor.Paint; server.Dispose(); } return clock.Elapsed.TotalSeconds > 40;
            });
        Assert.True(gone && clock.Elapsed.TotalSeconds < 40);
        Assert.Equal(paint, seen);
        tree._Finalize();
    }

    [Fact]
    public void LaunchOptionsReadTheDocumentedSwitches()
    {
        StandIn.Start(GameDir(), NewUser(), []);
        var o = LaunchOptions.Parse(["--install", Tiny.Value, "--screenshot", "a.png", "--quit-after", "12", "--choose",
            "--movie", "introf01.smk", "--seed", "7", "--ai", "none", "t01"]);
        Assert.Equal((Tiny.Value, "a.png", 12, true, "introf01.smk", 7u, "none"), (o.Install, o.Screenshot, o.QuitAfter, o.Choose, o.Movie, o.Seed, o.Ai));
        Assert.Equal(("t01", true), (o.Mission, o.MissionGiven));
        // --choose offers the game --install names; the one picked there is the one that starts.
        Assert.Contains(o.Games, g => g.InstallDir == Tiny.Value);
        LaunchOptions.Extracted = I76.Tests.Net.ClientTests.Tiny.Value;
        Assert.Equal(LaunchOptions.Extracted, LaunchOptions.Parse(["--install", Tiny.Value, "--choose"]).Install);
        LaunchOptions.Extracted = null;
        // A screenshot run without a seed pins seed 1; a bad number is no seed.
        Assert.Equal(1u, LaunchOptions.Parse(["--screenshot", "b.png", "--install", Tiny.Value]).FixedSeed);
        Assert.Null(LaunchOptions.Parse(["--seed", "x", "--install", Tiny.Value]).Seed);
        Assert.True(LaunchOptions.Parse(["--host", "--install", Tiny.Value]).Network);
        // The menu's time limit is in minutes, --time-limit in seconds.
        Assert.Equal(90, LaunchOptions.Parse(["--time-limit", "90"]).TimeLimit);
        var main = new Main();
        typeof(Main).GetField("_opt", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(main, o);
        typeof(Main).GetMethod("ApplyNetLaunch", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(main, [new ShellLaunch("m05", GameKind.Multiplayer, "x"), new NetLaunch(2) { Minutes = 5 }]);
        Assert.Equal(300, o.TimeLimit);
    }
}
