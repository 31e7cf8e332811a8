/*
 * Checks that a look change is one undoable step, with Modified and the LookChanged event
 * following it. Also checks that MapLookCatalog lists an install's palettes and that Checked swaps
 * a palette the install lacks, noting the swap. Suited picks a palette to fit the ground.
 */
using I76.Editor;
using I76.Editor.Geo;
using I76.Formats.Mission;
using I76.Formats.Vfs;
using Xunit;

namespace I76.Tests.Editor;

public class LookTests
{
    // E3: the look changes as one undoable step, and the map reads as modified only while it differs.
    [Fact]
    public void LookChangesUndoably()
    {
        var doc = TestMaps.Doc(TestMaps.Blank());
        // The last argument is the hour that the night look later replaces with 21.
        var file = new MapLook("p17_16.act", "nk_6cld7.map", "tp011gr6.map", "p17_16.hzd", 9);
        // InitLook sets the look the map counts as unmodified.
        doc.InitLook(file, null!);
        var undo = new UndoStack(doc);
        int fired = 0;
        doc.LookChanged += () => fired++;

        var night = file with { Hour = 21 };
        // The command captures the old and new look. The new one is applied by the SetLook call
        // that follows.
        undo.Push(new LookCommand("Time of day", doc.Look, night));
        doc.SetLook(night);
        Assert.True(doc.Modified);
        Assert.Equal(21, doc.Look.Hour);

        undo.Undo();
        Assert.Equal(file, doc.Look);
        Assert.False(doc.Modified);
        // One event for SetLook and one for the undo.
        Assert.Equal(2, fired);
    }

    [Fact]
    public void TheInstallsLooksAreListedAndAMissingOneIsSwappedAndNoted()
    {
        // The tiny test install holds exactly one palette.
        var catalog = MapLookCatalog.Scan(new AssetVfs(new GameInstall(TestMaps.Tiny.Value)));
        var tiny = Assert.Single(catalog.Palettes);
        Assert.Equal("tiny.act", tiny.Name);
        var notes = new List<string>();
        // The grassland look names p17_16.act, which this install lacks, so tiny.act replaces it
        // and a note records the swap.
        var look = GeoMapOutput.Checked(GeoMapOutput.GrasslandLook(), catalog, notes);
        Assert.Equal("tiny.act", look.Palette);
        Assert.Contains(notes, n => n.StartsWith("palette 'p17_16.act'"));
    }

    [Fact]
    public void SuitedPicksAPaletteTheGroundIsUsedUnder()
    {
        var catalog = new MapLookCatalog
        {
            Grounds = [new LookChoice("tp011gr6.map", "grass", ["M01"], null, null, ["a.act", "b.act"])],
        };
        // The ground name differs from the catalogue's only in case, and c.act is not among that
        // ground's palettes.
        var look = new MapLook("c.act", "sky.map", "TP011GR6.MAP", "", 9);
        // The first listed palette for the matched ground is chosen.
        Assert.Equal("a.act", catalog.Suited(look).Palette);
        var kept = look with { Palette = "b.act" };
        // A look already on a listed palette comes back as the same instance.
        Assert.Same(kept, catalog.Suited(kept));
    }
}
