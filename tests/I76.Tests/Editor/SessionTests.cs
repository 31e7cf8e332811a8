using System.Numerics;
using I76.Editor;
using I76.Editor.Objects;
using I76.Editor.Paths;
using I76.Editor.Roads;
using I76.Formats.Assembly;
using I76.Formats.Mission;
using I76.Formats.Mission.Edit;
using I76.Formats.Vfs;
using Xunit;

namespace I76.Tests.Editor;

public class SessionTests
{
    /// <summary>A saved map with one road and one spawn, opened the way the editor opens a world.</summary>
    private static (TerrainDocument Doc, string Path, string Dir) Open()
    {
        var dir = TestMaps.TempDir();
        var p = TestMaps.Blank("sess1");
        p.Mission.Roads.Add(RoadBuilder.Build([new(6500, 6500), new(6500, 6550), new(6500, 6600)], 0));
        p.Mission.Objects.Add(MapObject.Spawn(new Vector3(6600, 100, 6600)));
        var path = p.SaveTo(dir).First(f => f.EndsWith(".cbt"));
        var bytes = File.ReadAllBytes(path);
        var roads = RoadStore.FromMission(bytes);
        var project = MapProject.Load(path);
        var doc = new TerrainDocument(project.Terrain, project.Name, "Test", path, dir, null, roads)
        {
            Paths = PathStore.FromMission(bytes),
            Layer = new ObjectLayer(MapDocument.Load(path), _ => null, roads),
        };
        return (doc, path, dir);
    }

    // E4: an editing session over an installed arena, opened as the editor binds the loaded world:
    // roads, paths, objects and the look, and the parked 3D view keyed on the document's revision.
    [Fact]
    public void OpensASession()
    {
        var install = new GameInstall(TestMaps.Tiny.Value);
        var vfs = new AssetVfs(install);
        var world = new MissionWorld(vfs, new ModelAssembler(vfs), install.FindMission("m05")!);
        var roads = RoadStore.FromMission(world.Mission.Data);
        var doc = new TerrainDocument(world.Terrain, world.Mission.Name, WorldSettings.ArenaName(world.Mission)?.Trim(),
            world.Mission.Path, install.AddonDir, install, roads)
        {
            Paths = PathStore.FromMission(world.Mission.Data),
            Layer = new ObjectLayer(MapDocument.Load(world.Mission.Path), _ => null, roads),
        };
        doc.InitLook(MapLook.Of(WorldSettings.Read(world.Mission)), null!);

        Assert.Equal("Tiny Flats", doc.Name);
        Assert.Equal(8, doc.Layer.Spawns.Count());
        Assert.Equal("tiny.act", doc.Look.Palette);
        Assert.Equal(100, doc.GetHeight(256, 256));              // the arena's ground at 10 m
        Assert.False(doc.Modified);
        Assert.True(doc.NeedsSaveAs);                             // a shipped map is saved under a new name

        var disposed = new List<string>();
        var stash = new ViewStash<string>(disposed.Add);
        stash.Hold("view", "m05", doc.Revision);
        Assert.Equal("view", stash.Take("m05", doc.Revision));
        stash.Hold("view", "m05", doc.Revision);
        doc.SetHeight(256, 256, 1234);
        Assert.Null(stash.Take("m05", doc.Revision));            // an edit made the parked view stale
        Assert.Equal(["view"], disposed);
    }

    // E5: saving rewrites the map; what was not changed reads back byte for byte.
    [Fact]
    public void SavesAndReadsBackByteExactly()
    {
        var (doc, path, dir) = Open();
        var before = Directory.GetFiles(dir).ToDictionary(f => f, File.ReadAllBytes);
        doc.Save();
        foreach (var (f, bytes) in before) Assert.Equal(bytes, File.ReadAllBytes(f));

        doc.SetHeight(1300, 1300, 1234);
        doc.Save();
        Assert.False(doc.Modified);
        var back = MapProject.Load(path);
        Assert.Equal(1234, back.Terrain.Height(1300, 1300));
        Assert.Equal(before[path], File.ReadAllBytes(path));      // only the terrain changed

        var written = doc.Save("copy2", "Copy Two");
        Assert.Contains(written, f => Path.GetFileName(f) == "copy2.cbt");
        Assert.Equal("Copy Two", MapDocument.Load(Path.Combine(dir, "copy2.cbt")).ArenaName);
    }

    [Fact]
    public void AMapOutsideTheSaveFolderIsSavedUnderANewNameOnly()
    {
        var (doc, path, _) = Open();
        var other = new TerrainDocument(doc.Tiles, doc.BaseMission, null, path, TestMaps.TempDir());
        Assert.True(other.NeedsSaveAs);
        Assert.Throws<InvalidOperationException>(() => other.Save());
        Assert.Throws<ArgumentException>(() => other.Save("bad name!"));
    }

    // E6: a new flat map is written to the folder and listed with the user's maps.
    [Fact]
    public void NewFlatMapIsListed()
    {
        var dir = TestMaps.TempDir();
        var (project, written) = NewMap.CreateFlat(dir, "flat1", "Flat One", 2, 10, false);
        Assert.Equal(2, written.Count);
        var listed = Assert.Single(NewMap.UserMaps(dir));
        Assert.Equal(("flat1", "Flat One"), (listed.Stem, listed.Title));
        var spawn = Assert.Single(MapDocument.Load(listed.Path).Spawns);
        Assert.Equal(10, MapProject.Load(listed.Path).HeightAt(spawn.Position.X, spawn.Position.Z)!.Value, 3);
    }

    [Theory]
    [InlineData("", "Name")]
    [InlineData("toolongname", "Name")]
    [InlineData("sp ace", "Name")]
    [InlineData("ok", "")]
    [InlineData("ok", "Sixteen chars ab")]
    public void RefusesInvalidNames(string stem, string listed)
        => Assert.Throws<ArgumentException>(() => NewMap.CreateFlat(TestMaps.TempDir(), stem, listed, 1, 10, false));
}
