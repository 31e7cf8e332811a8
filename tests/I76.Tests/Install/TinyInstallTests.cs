using I76.Formats.Assembly;
using I76.Formats.Audio;
using I76.Formats.Bwd2;
using I76.Formats.Exe;
using I76.Formats.Input;
using I76.Formats.Mission;
using I76.Formats.Mission.Edit;
using I76.Formats.Shell;
using I76.Formats.Video;
using I76.Formats.Vfs;
using Xunit;

namespace I76.Tests.Install;

/// <summary>006's readers read back the tiny install that stubs/TinyInstall writes.</summary>
public class TinyInstallTests
{
    static readonly Lazy<string> Dir = TinyInstalls.Once("tiny-install");

    static AssetVfs Vfs() => new(new GameInstall(Dir.Value));

    [Fact]
    public void InstallIsFoundAndItsArchiveServesTheCars()
    {
        Assert.True(InstallSearch.IsInstall(Dir.Value));
        var vfs = Vfs();
        Assert.False(vfs.Install.IsNitro);
        Assert.NotNull(vfs.Install.FindMission("m05"));
        foreach (string car in new[] { "vppirna1.vcf", "vcgcour1.vcf", "valepre1.vcf", "vfypony1.vcf", "vdstag1.vcf" })
            Assert.True(vfs.InArchive(car) && new Bwd2File(vfs.Read(car)).VcfcFields() is not null, car);
        Assert.True(vfs.InArchive("vppt01.vcf") && vfs.InArchive("vppt17.vcf"));
    }

    [Fact]
    public void ArenaLoadsWithTerrainSpawnsAndHouses()
    {
        var vfs = Vfs();
        var world = new MissionWorld(vfs, new ModelAssembler(vfs), vfs.Install.FindMission("m05")!);
        Assert.Equal(8, world.Placements.Count(p => p.Object.Name == "spawn" && p.Object.ObjectType == 1));
        Assert.Equal(4, world.Placements.Count(p => p.Definition == "tbox.sdf"));
        Assert.Equal("tiny.act", world.PaletteName);
        Assert.Equal(10, world.BilinearHeight(TinyInstall.InstallWriter.Mid, TinyInstall.InstallWriter.Mid), 3);
    }

    [Fact]
    public void CarsAssembleWithWheelsAndWeapons()
    {
        var asm = new ModelAssembler(Vfs());
        foreach (string car in new[] { "vppirna1.vcf", "vcgcour1.vcf", "valepre1.vcf", "vfypony1.vcf", "vdstag1.vcf" })
        {
            AssembledModel m = asm.Assemble(car)!;
            Assert.Empty(m.MissingGeo);
            Assert.Equal(4, m.WheelGeos.Count);
            Assert.Equal(2, m.Gizmos.Count);
            Assert.True(m.Parts.Count >= 4, car);
        }
        Assert.Single(asm.Assemble("tbox.sdf")!.Parts);
    }

    [Fact]
    public void CoopMissionCarriesItsScript()
    {
        var msn = new MissionFile(new GameInstall(Dir.Value).FindMission("t01")!);
        FsmProgram p = msn.ReadFsmProgram()!;
        Assert.True(p.EndsExactly);
        Assert.Equal(["player", "enemy"], p.Actors.Select(a => a.Type));
        Assert.Single(p.Threads);
        Assert.Single(p.Code);
        Assert.Contains(msn.PlacedObjects(), o => o.IsPlayer);
        Assert.Equal("tbrief.smk", WorldSettings.Read(msn).Briefing);
    }

    [Fact]
    public void ExeCarriesTheTacticsTable()
    {
        PtEntry[] t = TacticsTable.For(new GameInstall(Dir.Value));
        Assert.Equal("road_ram", t[1].Name);
        Assert.Equal("hide", t[33].Name);
        Assert.NotEmpty(t[0].Rules[0].Options);
    }

    [Fact]
    public void WeaponsAndEffectsRead()
    {
        var vfs = Vfs();
        GizmoDef gun = GizmoDef.Read("grkt.gdf", vfs.Read("grkt.gdf"))!;
        Assert.Equal("xcarx1.xdf", gun.Ordnance!.ImpactXdf[0]);
        Assert.Single(gun.Geometry);
        Assert.Equal(0.6f, EffectDef.Read("xcarx1.xdf", vfs.Read("xcarx1.xdf"))!.Life);
    }

    [Fact]
    public void MenusDatabaseServesBackgroundsBanksFontsSoundsAndCredits()
    {
        var install = new GameInstall(Dir.Value);
        var db = ShellDatabase.Open(install.FindFile("DATABASE.MW2")!);
        Assert.Equal((640, 480), (db.Background(26).Width, db.Background(26).Height));
        Assert.NotNull(db.Bank(36)[0]);
        Assert.True(db.Font(69).Measure("Tiny") > 0);
        Assert.Equal(1, db.Font(69).InkValue);
        Assert.True(SoundFiles.Parse(db.Wave(82))!.Seconds > 0);
        Assert.Contains("Tiny install", db.Credits());
    }

    [Fact]
    public void MoviesControlsAndScenariosRead()
    {
        var install = new GameInstall(Dir.Value);
        using (var movie = Smacker.Open(Path.Combine(install.FindDir("smk")!, "introf01.smk")))
            Assert.True(movie.NextFrame() && !movie.NextFrame());
        Assert.Equal("GreyUpArrow", InputMapFile.Parse(File.ReadAllText(install.FindFile("input.map")!))["throttle_up"].Key);
        Assert.Equal("t01", ScenarioDat.Parse(File.ReadAllText(install.Resolve("addon", "SCENARIO.DAT")!)).Characters[0].Missions[0].Stem);
        Assert.Equal("Driver", NitUserMel.Parse(File.ReadAllBytes(install.FindFile("nituser.mel")!)).MeleeDriver);
    }

    [Fact]
    public void NitroInstallIsFoundAsNitroAndItsScenarioDataReads()
    {
        string d = Path.Combine(Path.GetTempPath(), "tiny-nitro-" + Environment.ProcessId);
        TinyInstall.InstallWriter.Write(d, nitro: true);
        var vfs = new AssetVfs(new GameInstall(d));
        Assert.True(vfs.Install.IsNitro);
        var cars = CarTable.NitroScenario(vfs.Install);
        Assert.Equal(["vppirna", "vcgcour", "valepre", "vfypony", "vdstag"], cars.Select(c => c.Stem));
        Assert.All(cars, c => Assert.NotNull(new Bwd2File(vfs.Read(c.Stem + "1.vcf")).VcfcFields()));
        Assert.Equal("t01", vfs.Install.DefaultMission());
    }

    [Fact]
    public void FlagArenaCarriesEachTeamsFlagAndSpawns()
    {
        var vfs = Vfs();
        var map = MapDocument.Load(vfs.Install.FindMission("c01")!);
        Assert.Equal([1, 2], map.WithRole(MapRole.Flag).Select(o => o.Number));
        Assert.Equal([1, 1, 1, 1, 2, 2, 2, 2], map.WithRole(MapRole.Spawn).Select(o => o.Number));
        var world = new MissionWorld(vfs, new ModelAssembler(vfs), vfs.Install.FindMission("c01")!);
        Assert.Equal(["a1flag1.sdf", "a1flag2.sdf"], world.Placements.Where(p => p.Object.ObjectType == 2).Select(p => p.Definition));
    }
}
