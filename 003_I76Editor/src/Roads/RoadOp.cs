using I76.Formats.Mission.Edit;

namespace I76.Editor.Roads;

/// <summary>
/// One atomic change to the road band. Composites (a branch, a widen) are applied as
/// many ops inside one <see cref="RoadCommand"/>, which also records the terrain the
/// step touched, so a single undo snaps the map back exactly.
/// </summary>
public abstract record RoadOp
{
    public sealed record Insert(int Index, RoadEdit Road) : RoadOp;   // piece added at Index
    public sealed record Remove(int Index, RoadEdit Road) : RoadOp;   // piece that was at Index
    /// <summary>In place: same pieces, new edges. What turning a road one way
    /// or the other is.</summary>
    public sealed record Replace(int Index, RoadEdit Before, RoadEdit After) : RoadOp;

    public void Do(RoadStore s)
    {
        // Each case in Do is undone by the matching case in Undo, so Do followed by Undo leaves
        // the store as it was.
        switch (this)
        {
            case Insert i:  s.Insert(i.Index, i.Road); break;
            // Remove keeps the road it took out so that Undo can put it back at the same index.
            case Remove r:  s.RemoveAt(r.Index);       break;
            case Replace r: s.Replace(r.Index, r.After); break;
        }
    }

    public void Undo(RoadStore s)
    {
        switch (this)
        {
            case Insert i:  s.RemoveAt(i.Index);       break;
            case Remove r:  s.Insert(r.Index, r.Road); break;
            case Replace r: s.Replace(r.Index, r.Before); break;
        }
    }
}
