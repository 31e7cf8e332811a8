using Godot;
using I76.Formats.Vfs;
using I76.Game.Shell;
using I76.Sim.Trip;
using I76.Sim.Vehicles;

namespace I76.Tests.GameShell;

/// <summary>The menus on the tiny install, as the game starts them: a <see cref="Shell"/> in a tree of the engine
/// stand-in with a user folder of its own. Clicks and keys go in as the engine's input events on a 640x480 window
/// (the shell's own coordinates), and each one runs a frame.</summary>
sealed class ShellRig : IDisposable
{
    public readonly string Root = Temp("install"), User = Temp("user");
    readonly SceneTree _tree = new();
    public Shell Shell { get; private set; } = null!;
    public ShellLaunch? Launched { get; private set; }

    public ShellRig(bool nitro = false)
    {
        TinyInstall.InstallWriter.Write(Root, nitro);
        StandIn.Start(Root, User, []);
        // Files the game serves from memory (saved variants, the launched car) are the process's; each test starts without.
        AssetVfs.Addon.Clear();
        _tree.Root.Size = new Vector2I(640, 480);
        _tree._Initialize();
    }

    static string Temp(string what)
    {
        string d = Path.Combine(Path.GetTempPath(), $"gshell-{what}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(d);
        return d;
    }

    public AssetVfs Vfs() => new(new GameInstall(Root));

    /// <summary>The trip's car as a trip keeps it (user://saves/trip_car.json): the tiny install's red car, changed as
    /// the test wants it.</summary>
    public void TripCar(int mission, Action<TripInventory>? change = null)
    {
        var vfs = Vfs();
        var inv = TripInventory.FromCar(I76.Sim.Trip.TripCar.FromVcf(vfs.Read("vppirna1.vcf"), n => VehicleFactory.EngineCompId(vfs, n)),
            PartsDatabase.Build(vfs), vfs);
        change?.Invoke(inv);
        Directory.CreateDirectory(Path.Combine(User, "saves"));
        File.WriteAllText(Path.Combine(User, "saves", "trip_car.json"), inv.Save());
        File.WriteAllText(Path.Combine(User, "saves", "trip.cfg"), $"[trip]\n\nmission={mission}\nhighest={mission}\n");
    }

    /// <summary>Starts the shell the way the game does after a launch comes back (or at first entry). The settings
    /// have no update check and the OpenGL renderer, which the engine stand-in is taken for.</summary>
    public Shell Start(ShellLaunch? last = null, MissionResult result = MissionResult.FirstEntry, TripResult? trip = null, MeleeResult? melee = null,
        string settings = "", string? anet = null)
    {
        File.WriteAllText(Path.Combine(User, "shell.cfg"), "[port]\n\nupdate_check=false\nrenderer=\"OpenGL\"\n" + settings);
        // A launch that comes back gets a fresh shell, as the game makes one.
        if (Shell is not null) _tree.Root.RemoveChild(Shell);
        Shell = new Shell { Install = new GameInstall(Root), OnLaunch = l => Launched = l, LastLaunch = last, LastResult = result,
                            LastTrip = trip, LastMelee = melee, Faithful = true, AnetServer = anet };
        _tree.Root.AddChild(Shell);
        Step(2);
        return Shell;
    }

    public void Step(int frames = 1)
    {
        for (int i = 0; i < frames; i++) _tree._Process(1 / 60.0);
    }

    public void Click(int x, int y)
    {
        Shell._Input(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = new Vector2(x, y) });
        Step();
    }

    public ShellScreen? Current => Shell.Current;

    public void Dispose()
    {
        _tree._Finalize();
        foreach (var d in new[] { Root, User })
            try { Directory.Delete(d, true); } catch (IOException) { }
    }
}
