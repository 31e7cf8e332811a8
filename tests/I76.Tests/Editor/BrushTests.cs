/*
 * Each test drives a BrushStroke over a blank test map with TestMaps.Doc and reads the effect back
 * through GetHeight, or through Locate plus GetSample. The stroke must be stamped first and ended
 * second. End yields the command that UndoStack.Push takes, or null when the stroke changed
 * nothing. The last test pushes strokes through an UndoStack built with a sample budget.
 */
using I76.Editor;
using Xunit;

namespace I76.Tests.Editor;

public class BrushTests
{
    // E1: a stroke raises the ground under the brush only, and one undo takes it back.
    [Fact]
    public void StrokeRaisesTheGroundAndUndoes()
    {
        var doc = TestMaps.Doc(TestMaps.Blank());
        var undo = new UndoStack(doc);
        var stroke = new BrushStroke(doc, new BrushSettings { Kind = BrushKind.Raise, Radius = 30, Strength = 1 });
        // Ten stamps at one spot, each passing 1/30 s as the time step, so the raise is rate ×
        // time rather than a fixed amount per stamp.
        for (int i = 0; i < 10; i++) stroke.Stamp(1400, 1400, 1 / 30.0);
        // End returns a nullable command. The `!` holds here because the stroke did change the
        // ground.
        undo.Push(stroke.End()!);

        // The Level test reads 1200 for TargetHeight 120, so heights read ten units per metre.
        // Here 10 × 20 × 1/30 ≈ 6.67 m gives about 1066.7 above the blank 1000.
        Assert.InRange(doc.GetHeight(1400, 1400), 1060, 1070);   // 10 stamps of 20 m/s over 1/30 s
        Assert.Equal(1000, doc.GetHeight(1407, 1400));            // outside the 30 m radius
        // NextUndo reports the label of the pushed stroke, which is its brush kind.
        Assert.Equal("Raise", undo.NextUndo);
        Assert.True(undo.Undo());
        Assert.Equal(1000, doc.GetHeight(1400, 1400));
        Assert.True(undo.Redo());
        Assert.InRange(doc.GetHeight(1400, 1400), 1060, 1070);
    }

    // E2: the surface brush writes the type into bits 13-15 and leaves the height alone.
    [Fact]
    public void SurfaceBrushPaintsTheTypeNotTheHeight()
    {
        var doc = TestMaps.Doc(TestMaps.Blank());
        var stroke = new BrushStroke(doc, new BrushSettings { Kind = BrushKind.Surface, SurfaceId = 5, Radius = 20 });
        stroke.Stamp(1400, 1400, 1 / 30.0);
        var cmd = stroke.End()!;

        // Locate turns world x, z into a tile and an offset, and GetSample returns the raw packed
        // sample that SurfaceTypes.Of unpacks.
        Assert.True(doc.Locate(1400, 1400, out int t, out int o));
        Assert.Equal(5, SurfaceTypes.Of(doc.GetSample(t, o)));
        Assert.Equal(1000, doc.GetHeight(1400, 1400));
        Assert.True(doc.Locate(1405, 1400, out t, out o));
        Assert.Equal(0, SurfaceTypes.Of(doc.GetSample(t, o)));   // past the hard 20 m edge
        cmd.Undo(doc);
        Assert.True(doc.Locate(1400, 1400, out t, out o));
        Assert.Equal(0, SurfaceTypes.Of(doc.GetSample(t, o)));
    }

    [Fact]
    public void LevelBringsTheGroundToTheTargetAndAStrokeThatChangesNothingLeavesNoStep()
    {
        var doc = TestMaps.Doc(TestMaps.Blank());
        // Plateau falloff with a time step of 1 s and strength 1 lets one stamp reach the target
        // fully near the centre.
        var level = new BrushStroke(doc, new BrushSettings { Kind = BrushKind.Level, Falloff = Falloff.Plateau, Radius = 20, Strength = 1, TargetHeight = 120 });
        level.Stamp(1400, 1400, 1);
        // TargetHeight 120 reads back as 1200, the same ten-to-one scale as in the Raise test.
        Assert.Equal(1200, doc.GetHeight(1400, 1400));
        Assert.Equal(1200, doc.GetHeight(1402, 1400));            // inside the plateau
        Assert.NotNull(level.End());

        // Default falloff this time, stamped on ground that already sits at the target in the
        // middle.
        var again = new BrushStroke(doc, new BrushSettings { Kind = BrushKind.Level, Radius = 20, Strength = 1, TargetHeight = 120 });
        again.Stamp(1400, 1400, 1);
        Assert.True(doc.GetHeight(1403, 1400) > 1000);
        var flat = new BrushStroke(doc, new BrushSettings { Kind = BrushKind.Flatten, Radius = 5, Strength = 1 });
        flat.Stamp(1500, 1500, 1);                                // flat ground: nothing to do
        // A null from End means no undo step, so a no-op stroke never reaches an UndoStack.
        Assert.Null(flat.End());
    }

    [Fact]
    public void UndoKeepsItsBudgetAndANewEditDropsTheRedoBranch()
    {
        var doc = TestMaps.Doc(TestMaps.Blank());
        // The limit counts changed samples, not steps.
        var undo = new UndoStack(doc, limit: 100);
        StrokeCommand Raise(int x)
        {
            var s = new BrushStroke(doc, new BrushSettings { Kind = BrushKind.Raise, Radius = 30, Strength = 1 });
            s.Stamp(x, 1400, 0.1);
            return s.End()!;
        }
        undo.Push(Raise(1300));
        // Two strokes of more than 50 samples each exceed 100 together, so Push drops the older
        // one.
        undo.Push(Raise(1400));                                   // each stroke changes more than 50 samples
        Assert.Equal(1, undo.Count);                              // the oldest went over the budget
        undo.Undo();
        Assert.True(undo.CanRedo);
        // Pushing after an Undo discards the redone branch.
        undo.Push(Raise(1500));
        Assert.False(undo.CanRedo);
        // Between yields null when the two snapshots are equal, so an edit that changed nothing
        // leaves no command.
        Assert.Null(SnapshotCommand.Between("none", doc.Snapshot(), doc.Snapshot()));
    }
}
