/*
 * Tests mission loading against a tiny install: a world's terrain, placements and look settings,
 * the terrain surface, the map file set with its hashes and fingerprints, and safe file names. It
 * also tests MapDocument, which must rewrite an unedited mission byte for byte, keep edits across
 * a parse, and preserve bytes beyond a field. A revision 8 WRLD block is read and written at its
 * earlier layout.
 */
using System.Numerics;
using I76.Formats.Assembly;
using I76.Formats.Mission;
using I76.Formats.Mission.Edit;
using I76.Formats.Vfs;
using Xunit;

namespace I76.Tests.Formats;

public class MissionTests
{
    [Fact] // F4
    public void MissionWorldLoadsItsTerrainLookAndObjects()
    {
        var sgeo = TinyFiles.Node(new Bytes().I32(1), "bx1base", "WORLD", 0, 0, 0);
        string dir = TinyFiles.Install(("box.sdf", TinyFiles.Bwd2(("SDFC", new byte[70]), ("SGEO", sgeo.ToArray()))),
            ("bx1base.geo", TinyFiles.Quad("bx1base")));
        try
        {
            string miss = Directory.CreateDirectory(Path.Combine(dir, "miss16")).FullName;
            // box resolves to box.sdf, while spawn has no definition and is listed as null.
            File.WriteAllBytes(Path.Combine(miss, "t01.msn"), TinyFiles.Mission("t01.ter",
                TinyFiles.Obj("box", 50, 0, 60, 3), TinyFiles.Obj("spawn", 5, 0, 5, 1)));
            File.WriteAllBytes(Path.Combine(miss, "t01.ter"), TinyFiles.Ter(123));
            var install = new GameInstall(dir);
            var vfs = new AssetVfs(install);
            var world = new MissionWorld(vfs, new ModelAssembler(vfs), install.FindMission("t01")!);
            // The one terrain tile gives 123 inside it and null outside, as at x = 200.
            Assert.Equal(123, world.Terrain.Height(10, 10));
            Assert.Null(world.Terrain.Height(200, 10));                 // outside the one tile
            Assert.Equal(["box.sdf", null], world.Placements.Select(p => p.Definition));
            Assert.Equal("p17_16.act", world.PaletteName);
            Assert.Equal(new MapLook("p17_16.act", "sky.map", "gr.map", "h.hzd", 9), MapLook.Of(WorldSettings.Read(world.Mission)));
            Assert.Equal("Dust", WorldSettings.ArenaName(world.Mission));
            // The stored height of 123 comes back as 12.3 both from HorizonEdge.Lowest and from
            // Bilinear.
            Assert.Equal(12.3f, HorizonEdge.Lowest(world, 100, 100, 50), 3);
            var surface = new TerrainSurface(world.Terrain, TerrainSurface.Seeds(world), world.Outside, null);
            Assert.Equal(12.3, surface.Bilinear(3.5, 7.25), 3);
            Assert.True(surface.Open(5, 5));
            Assert.False(surface.Open(127, 5));                         // its far corners are outside
            var set = MapFileSet.Resolve(install, "t01", null)!;
            Assert.Equal(["t01.msn", "t01.ter"], set.Files.Select(f => f.Name));
            // The set hash must be reproducible from the mission name and each file's name, size
            // and SHA-256.
            Assert.Equal(set.Hash, MapFileSet.HashOf("t01.msn", set.Files.Select(f => (f.Name, f.Size, f.Sha256))));
            // With the true mission size, both CRCs and a terrain size of 128 * 128 * 2 = 32768
            // bytes, Mismatch gives null.
            Assert.Null(MapFingerprint.Mismatch(install, "t01", (uint)new FileInfo(Path.Combine(miss, "t01.msn")).Length,
                MapFingerprint.Of(install, "t01")!.MissionCrc, 128 * 128 * 2, MapFingerprint.Of(install, "t01")!.TerrainCrc));
            // Any wrong size or CRC gives a message.
            Assert.NotNull(MapFingerprint.Mismatch(install, "t01", 1, 2, 3, 4));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void MapFileNamesMustStayInTheirFolder()
    {
        Assert.True(MapFileSet.IsSafeName("t01.msn"));
        // A parent step is refused, and so is a base name as long as "toolongname".
        Assert.False(MapFileSet.IsSafeName("../t01.msn"));
        Assert.False(MapFileSet.IsSafeName("toolongname.msn"));
    }

    [Fact] // F5
    public void MapDocumentRewritesByteExactlyAndKeepsEdits()
    {
        byte[] msn = TinyFiles.Mission("t01.ter", TinyFiles.Obj("check1", 1, 2, 3, 1), TinyFiles.Obj("barn", 4, 5, 6, 3));
        // An unedited document must write back exactly the bytes it was parsed from.
        Assert.Equal(msn, MapDocument.Parse(msn).ToBytes());

        var doc = MapDocument.Parse(msn);
        // Roles are taken per object: check1 is a checkpoint and barn a plain object.
        Assert.Equal([MapRole.Checkpoint, MapRole.Object], doc.Objects.Select(o => o.Role));
        doc.Objects.Add(MapObject.Spawn(new Vector3(7, 0, 8), team: 2));
        doc.Look = doc.Look! with { Sky = "night.map", Hour = 22 };
        doc.ArenaName = "Canyon";
        doc.Paths.Add(new PathEntry("route", [new Vector3(1, 2, 3), new Vector3(4, 5, 6)]));
        byte[] edited = doc.ToBytes();

        var back = MapDocument.Parse(edited);
        Assert.Equal(2, Assert.Single(back.Spawns).Number);
        Assert.Equal(("night.map", 22, "Canyon"), (back.Look!.Sky, back.Hour, back.ArenaName));
        var path = Assert.Single(back.Paths);
        Assert.Equal(("route", new Vector3(4, 5, 6)), (path.Name, path.Points[1]));
        Assert.Equal("t01.ter", back.TerrainName);
        // A palette name too long for its field is refused with ArgumentException when Look is
        // set.
        Assert.Throws<ArgumentException>(() => doc.Look = doc.Look! with { Palette = "much_too_long.act" });
    }

    [Fact]
    public void ANewTerrainNameKeepsTheZoneBytesPastItsField()
    {
        // Six NULs pad the terrain field, and zone2.ter follows it. Renaming must write only
        // inside the field.
        var doc = MapDocument.Parse(TinyFiles.Mission("t01.ter" + new string('\0', 6) + "zone2.ter"));
        doc.TerrainName = "t02.ter";
        var back = MapDocument.Parse(doc.ToBytes());
        Assert.Equal("t02.ter", back.TerrainName);
        Assert.Contains("zone2.ter", System.Text.Encoding.Latin1.GetString(doc.ToBytes()));
    }

    [Fact]
    public void RevisionEightWorldHasNoHorizonAndAnEarlierHour()
    {
        // A revision 8 WRLD block is 331 bytes long.
        var wrld = new byte[331];
        BitConverter.GetBytes(21).CopyTo(wrld, 134);                 // the hour, 13 bytes early
        var look = MapLook.Read(wrld, 8);
        Assert.Equal(("", 21), (look.Horizon, look.Hour));
        (look with { Horizon = "h.hzd", Hour = 5 }).WriteTo(wrld, 8, 0);
        Assert.Equal(0, wrld[134 + 4]);
        Assert.Equal(("", 5), (MapLook.Read(wrld, 8).Horizon, MapLook.Read(wrld, 8).Hour));
        // 147 is where the hour sits 13 bytes later in other revisions, and writing revision 8
        // must leave it untouched.
        Assert.Equal(0, BitConverter.ToInt32(wrld, 147));
    }
}
