using I76.Formats.Assembly;
using I76.Formats.Vfs;
using I76.Sim.Missions;
using I76.Sim.Rng;
using I76.Sim.Session;

namespace I76.Tests.Sim;

/// <summary>The tiny install, written once, and missions built from it as the programs build them.</summary>
static class SimFixture
{
    static readonly Lazy<string> Tiny = TinyInstalls.Once("sim-tiny");

    public static AssetVfs Vfs() => new(new GameInstall(Tiny.Value));

    /// <summary>A mission's scene: the trip t01 (script on) unless a melee roster is given (the arena m05).</summary>
    public static (AssetVfs Vfs, MissionSetup Setup) Build(string mission = "t01", IReadOnlyList<string>? melee = null, MeleeRules? rules = null)
    {
        var vfs = Vfs();
        var install = vfs.Install;
        string path = install.FindMission(mission) ?? throw new FileNotFoundException(mission);
        ModelAssembler asm = new(vfs);
        MissionWorld world = new(vfs, asm, path);
        return (vfs, MissionSetup.Build(vfs, world, asm, rand: new CrtRand(7), melee: melee, meleeRules: rules));
    }

    public static SimSession Session(string mission = "t01")
    {
        var (_, setup) = Build(mission);
        var s = new SimSession(setup, SessionOptions.SinglePlayer, SimRate.R20);
        if (setup.World.Player is { } p) s.AddDriver(p);
        return s;
    }

    /// <summary>Full throttle, as the analog axes give it.</summary>
    public static CarInput Throttle(short t = 30000) => new() { Buttons = CarButtons.Analog, Throttle = t };
}
