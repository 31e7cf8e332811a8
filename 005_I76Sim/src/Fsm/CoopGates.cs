using I76.Formats.Mission;

namespace I76.Sim.Fsm;

using FsmOp = I76.Formats.Fsm.FsmOp;

/// <summary>
/// Finds zone tests (<c>iswithin</c>, <c>iswithinnav</c>, <c>iswithinsqnav</c>)
/// whose branch runs a <c>triggergate</c> fed by a <c>loadcell</c>, where a
/// cell loaded right before the test holds a player.
///
/// A measured zone is read back by the operand its <c>loadcell</c> carried.
/// </summary>
public static class CoopGates
{
    private static readonly string[] Tests = { "iswithin", "iswithinnav", "iswithinsqnav" };

    /// <summary>Opcodes that load what a test or a gate reads.</summary>
    private const uint OpPush = 1, OpLoadcell = 4, OpLoadcellInst = 5;

    /// <param name="isPlayer">The slot at a cell holds the player, not an NPC.</param>
    /// <returns>One record per gate whose zone is measured against a player.</returns>
    public static IReadOnlyDictionary<int, Site> Analyze(FsmProgram p, Func<int, bool> isPlayer)
    {
        string Name(int a) => a >= 0 && a < p.Prototypes.Count ? p.Prototypes[a].ToLowerInvariant() : "";
        var found = new Dictionary<int, Site>();
        var ent = CoopRoutines.Entries(p).ToList();
        for (int pc = 0; pc < p.Code.Length; pc++)
        {
            if (p.Code[pc].Opcode != FsmOp.Exec) continue;
            if (!Tests.Contains(Name((int)p.Code[pc].Param))) continue;
            // Test result, then the machine:
            int z = pc + 1; while (z < p.Code.Length && p.Code[z].Opcode == FsmOp.Free) z++;
            if (z >= p.Code.Length || p.Code[z].Opcode != FsmOp.BranchIfFalse) continue;
            int target = (int)p.Code[z].Param;
            // Only the body guarded by the jrf, up to its target, is searched for a gate.
            for (int g = z + 1; g < target && g < p.Code.Length; g++)
            {
                var (op, a) = p.Code[g];
                // Any control transfer ends the straight-line body; a gate after it may not belong
                // to this test.
                if (op is FsmOp.Jump or FsmOp.Yield or FsmOp.BranchIfFalse or FsmOp.Call or FsmOp.Return) break;
                if (op == FsmOp.Exec && Name((int)a) == "triggergate")
                {
                    // The gate has to be fed by a loadcell, and the test has to
                    // read the player.
                    bool modeled = g > 0 && p.Code[g - 1].Opcode is OpLoadcell or OpLoadcellInst;
                    if (!modeled || !OnThePlayer(p, ent, pc, isPlayer)) break;
                    // Keyed by the test pc, so each test records at most one gate: the first in
                    // its body.
                    found[pc] = new Site(pc, g, p.Code[g - 1].Opcode, (int)p.Code[g - 1].Param);
                    break;
                }
                // A second zone test in the body starts its own region, so the search stops there.
                if (op == FsmOp.Exec && Tests.Contains(Name((int)a))) break;
            }
        }
        return found;
    }

    /// <summary>Whether a cell loaded right before the test holds the player,
    /// for any thread that starts at the test's routine.</summary>
    private static bool OnThePlayer(FsmProgram p, List<int> entries, int test, Func<int, bool> isPlayer)
    {
        var loads = new List<int>();
        // Walks back over the contiguous load run feeding the test; only instance loads with a
        // negative argument name cells, stored as positive indices.
        for (int d = test - 1; d >= 0 && p.Code[d].Opcode is OpPush or OpLoadcell or OpLoadcellInst; d--)
            if (p.Code[d].Opcode == OpLoadcellInst && (int)p.Code[d].Param < 0) loads.Add(-(int)p.Code[d].Param);
        // An exact hit is the entry itself; otherwise the preceding entry owns the test, and a
        // test before every entry gets -1, which matches no thread.
        int i = entries.BinarySearch(test), entry = i >= 0 ? entries[i] : ~i > 0 ? entries[~i - 1] : -1;
        for (int t = 0; t < p.Threads.Count; t++) if (p.Threads[t].StartPc == entry)
        foreach (int n in loads)
        {
            int c = CoopRoutines.CellOf(p, t, n);
            // One thread seeing the player in any loaded cell is enough, unlike the all-threads
            // rule for cameras.
            if (c >= 0 && c < p.Data.Length && isPlayer(p.Data[c])) return true;
        }
        return false;
    }

    public readonly record struct Site(int Test, int GatePc, uint ArgOp, int Arg);
}
