/*
 * Tests the asset file system built over an install's archive, its pak files and an ADDON folder,
 * and how an install is found. Other tests read gizmo definitions and hardpoints from BWD2 files,
 * assemble a scenery model from SDF and GEO parts, and export it to OBJ and PNG. Temporary folders
 * are made per test and deleted in finally blocks.
 */
using System.Numerics;
using System.Text;
using I76.Formats.Assembly;
using I76.Formats.Bwd2;
using I76.Formats.Export;
using I76.Formats.Geo;
using I76.Formats.Vfs;
using Xunit;

namespace I76.Tests.Formats;

public class ArchiveModelTests
{
    [Fact] // F1
    public void InstallArchivePakAndAddonAreOneFileSystem()
    {
        string dir = Directory.CreateTempSubdirectory("i26f1").FullName;
        try
        {
            byte[] lzo = [17 + 5, .. "hello"u8, 0x11, 0, 0];        // one literal run, then the end
            // a.txt is stored plain and b.txt compressed. tex.pix lists FOO.MAP at offset 1,
            // length 3 of tex.pak, so reading foo.map from "-xyz" gives "xyz".
            File.WriteAllBytes(Path.Combine(dir, "I76.ZFS"), TinyFiles.Zfs(
                ("a.txt", "abc"u8.ToArray(), 0), ("b.txt", lzo, 2 | 5 << 8),
                ("tex.pix", "1\nFOO.MAP 1 3\n"u8.ToArray(), 0), ("tex.pak", "-xyz"u8.ToArray(), 0)));
            // The ADDON copy of a.txt is read in place of the archive's, while InArchive still
            // reports that the archive holds it.
            Directory.CreateDirectory(Path.Combine(dir, "ADDON"));
            File.WriteAllText(Path.Combine(dir, "ADDON", "A.TXT"), "addon");
            // Find returns the folder passed as its second argument because that folder holds an
            // archive.
            Assert.Equal(dir, InstallSearch.Find(null, dir, null));
            var vfs = new AssetVfs(new GameInstall(dir));
            Assert.False(vfs.Install.IsNitro);
            // Names are matched without regard to case: "B.TXT" finds b.txt.
            Assert.Equal("hello", Encoding.ASCII.GetString(vfs.Read("B.TXT")));
            Assert.Equal("xyz", Encoding.ASCII.GetString(vfs.Read("foo.map")));
            Assert.Equal("addon", Encoding.ASCII.GetString(vfs.Read("a.txt")));
            Assert.True(vfs.InArchive("a.txt"));
            Assert.Null(vfs.TryRead("none.txt"));
            // The other game unpacked beside I26 inside this one leaves each its own game (it was Nitro; the other no install).
            string nitro = Path.Combine(dir, "I26", "nitro"), i76 = Path.Combine(nitro, "I26", "i76");
            // The copies nested below make the folder tree hold two archives, yet each folder
            // keeps its own kind of install.
            Directory.CreateDirectory(i76);
            File.Copy(Path.Combine(dir, "I76.ZFS"), Path.Combine(nitro, "nitro.zfs"));
            File.Copy(Path.Combine(dir, "I76.ZFS"), Path.Combine(i76, "I76.ZFS"));
            Assert.False(new GameInstall(dir).IsNitro);
            Assert.True(new GameInstall(nitro).IsNitro);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void AFolderWithoutArchiveIsNoInstall()
    {
        string dir = Directory.CreateTempSubdirectory("i26none").FullName;
        // The folder is empty, so a plain Delete is enough.
        try { Assert.False(InstallSearch.IsInstall(dir)); Assert.Null(InstallSearch.Find(dir, null, null)); }
        finally { Directory.Delete(dir); }
    }

    [Fact] // F2
    public void GizmoAndHardpointsAreReadFromBwd2()
    {
        // The assertions read the name, class 7, tier 2 and a rate of 3 back from this fixed-width
        // GDFC record.
        var gdfc = new Bytes().Str("30cal MG", 16).U32(7).U32(2).Zero(20).U32(1).U32(2).F32(0.5f).Zero(14)
            .F32(1, 2, 3).U32(4).F32(5).U32(6).U32(7).F32(8).Str("fire.wav", 13).Str("hit.wav", 13).U32(9).ToArray();
        // GGEO holds one node, gw1gun, under WORLD.
        var gdf = TinyFiles.Bwd2(("GDFC", gdfc), ("GGEO", TinyFiles.Node(new Bytes().I32(1), "gw1gun", "WORLD", 0, 1, 0, 100).ToArray()));
        var g = GizmoDef.Read("gw_30cal.gdf", gdf)!;
        Assert.Equal(("30cal MG", 7u, 2u), (g.Name, g.Class, g.Tier));
        Assert.Equal(3f, g.Rate);
        Assert.Equal("gw1gun", Assert.Single(g.Geometry).Name);
        // The HLOC record carries the name hp1 in 8 bytes, id 3 and style 1, then twelve floats.
        var hloc = new Bytes().Str("hp1", 8).Zero(8).U32(3).U32(0).U32(1).F32(1, 0, 0, 0, 1, 0, 0, 0, 1, 4, 5, 6).ToArray();
        var hp = Assert.Single(Hardpoint.Read(new Bwd2File(TinyFiles.Bwd2(("HLOC", hloc)))));
        Assert.Equal(("hp1", 3u, 1u), (hp.Name, hp.Id, hp.Style));
        // A BWD2 image cut short is rejected with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => new Bwd2File([.. "BWD2"u8, 8, 0, 0, 0, 1]));
    }

    [Fact] // F3, F17
    public void SceneryIsAssembledFromGeoAndExportedAsObj()
    {
        // bx1base sits at (10, 0, 0) under WORLD, and bx1top sits at (0, 2, 0) under bx1base.
        var sgeo = new Bytes().I32(2);
        TinyFiles.Node(sgeo, "bx1base", "WORLD", 10, 0, 0);
        TinyFiles.Node(sgeo, "bx1top", "bx1base", 0, 2, 0);
        // Only the base quad names a texture, wall.map, so the top part's faces are untextured.
        string dir = TinyFiles.Install(("box.sdf", TinyFiles.Bwd2(("SDFC", new byte[70]), ("SGEO", sgeo.ToArray()))),
            ("bx1base.geo", TinyFiles.Quad("bx1base", "wall.map")), ("bx1top.geo", TinyFiles.Quad("bx1top")));
        try
        {
            var model = new ModelAssembler(new AssetVfs(new GameInstall(dir))).Assemble("box.sdf")!;
            Assert.Equal(["bx1base", "bx1top"], model.Parts.Select(p => p.NodeName));
            Assert.Equal("BX", model.ObjectCode);
            Assert.Equal(new Vector3(10, 2, 0), model.Parts[1].ToModel.Apply(Vector3.Zero));   // composed with its parent
            // Only bx1base is a top node, because bx1top hangs from it.
            Assert.Equal(["bx1base"], model.TopNodes);

            var obj = new ObjMesh();
            // Textured faces take their own texture as material, and all others share "flat".
            int tris = ModelObj.AddModel(obj, model, p => p.NodeName, (p, f) => ModelObj.Textured(f) ? f.Texture : "flat");
            Assert.Equal(4, tris);                                  // two quads, fanned
            Assert.Equal(["wall.map", "flat"], obj.Materials);
            Assert.Contains(new Vector3(11, 2, -1), obj.Positions);   // Z turned over for OBJ
            Assert.Equal(Vector3.UnitY, obj.Normals[0]);              // normals negated, then flipped
            // The first four bytes must be the PNG signature start, 0x89 then "PNG".
            var png = PngWriter.Encode(1, 1, [1, 2, 3], false);
            Assert.Equal("\u0089PNG", Encoding.Latin1.GetString(png, 0, 4));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void GeoMeshRejectsAnotherFormatAndACutFile()
    {
        // 64 zero bytes are not a GEO file, and the quad with its last 10 bytes removed is
        // rejected too.
        Assert.Throws<InvalidDataException>(() => GeoMesh.Parse(new byte[64]));
        byte[] quad = TinyFiles.Quad("q");
        Assert.Throws<InvalidDataException>(() => GeoMesh.Parse(quad[..^10]));
        Assert.Equal(4, GeoMesh.Parse(quad).Faces[0].Vertices.Length);
    }
}
