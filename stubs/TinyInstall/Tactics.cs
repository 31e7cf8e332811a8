// Stand-in: part of the tiny-install writer, which writes a small install in the original game's
// formats (worked out from the project's readers) with its own plain content. The executable: a
// bare PE image with one code section, carrying the opponent tactics table as TacticsTable reads it.
namespace TinyInstall;

static class Tactics
{
    const uint ImageBase = 0x400000, CodeVa = 0x1000, CodeSize = 0x1000;
    const int EntrySize = 4948, RuleSize = 472;

    /// <summary>One table entry: the routine keys of its slots (null = unset) and where its transitions
    /// and rules lead. A key names a routine; two slots with one key share one address.</summary>
    sealed record Entry(string Name, string? Tick = null, string? Enter = null, string? Match = null,
        string[]? Pre = null, (string Key, int Next)[]? Trans = null, (string Name, string? Pred, int[] Options, int[] Weights)[]? Rules = null);

    // Entry ids the simulation names: 0 start, 15 circle, 22-27 search/path/evade/race, 30-33 follow/sit/guard/hide.
    static readonly int[] Attack = [4, 5, 8, 15];
    static readonly int[] AttackWeights = [2, 2, 1, 1];
    static (string, string?, int[], int[])[] Rechoose(string pred) => [("timeUp", pred, Attack, AttackWeights)];
    static readonly (string, int)[] DirtTrans = [("road_ram.trans2", 20), ("road_ram.trans3", 16), ("road_ram.trans4", 17)];
    static (string, string?, int[], int[])[] Done(string key) => [(key.Split('.')[1], key, [], [])];

    static readonly Entry[] Table =
    [
        new("tactics init", Rules: [("init", null, Attack, AttackWeights)]),
        new("road_ram", "road_ram.tick", "road_ram.enter", Pre: ["road_ram.pre0", "road_ram.pre1", "road_ram.pre2", "road_ram.pre3"],
            Trans: [("road_ram.trans0", 7), ("road_ram.trans1", 29), ("road_ram.trans2", 20), ("road_ram.trans3", 16), ("road_ram.trans4", 17), ("road_ram.trans5", 18)],
            Rules: [("clsnDmg", "road_ram.clsnDmg", Attack, AttackWeights), ("timeUp", "road_ram.timeUp", Attack, AttackWeights)]),
        new("rw_flee", "rw_flee.tick", "rw_flee.enter"),
        new("road_side", "road_side.tick", "road_side.enter"),
        new("dirt_ram", "dirt_ram.tick", "dirt_ram.enter", Pre: ["road_ram.pre0", "road_ram.pre1", "dirt_ram.pre2"], Trans: DirtTrans, Rules: Rechoose("road_ram.timeUp")),
        new("dirt_gunner", "dirt_gunner.tick", "dirt_gunner.enter", Pre: ["road_ram.pre0", "road_ram.pre1"], Trans: DirtTrans, Rules: Rechoose("road_ram.timeUp")),
        new("dirt_miner", "dirt_miner.tick", "dirt_miner.enter"),
        new("tactic on deck", "tactic on deck.tick", "tactic on deck.enter", "tactic on deck.match", Rules: Done("tactic on deck.termOndk")),
        new("dirt_brave", "dirt_brave.tick", "dirt_brave.enter", Pre: ["road_ram.pre0", "dirt_brave.pre1"], Trans: DirtTrans, Rules: Rechoose("road_ram.timeUp")),
        new("dirt_flee", "dirt_flee.tick", "dirt_flee.enter"),
        new("tactic_skid", "tactic_skid.tick", "tactic_skid.enter", Rules: Done("tactic_skid.clsnTime")),
        new("dirt_standoff", "dirt_standoff.tick", "dirt_standoff.enter"),
        new("road_flee", "road_flee.tick", "road_flee.enter"),
        new("r_rvs_flee", "r_rvs_flee.tick", "r_rvs_flee.enter", "r_rvs_flee.match"),
        new("rockford", "rockford.tick", "rockford.enter", "rockford.match"),
        new("dirt_circle", "dirt_circle.tick", "dirt_circle.enter", Trans: DirtTrans, Rules: Rechoose("road_ram.timeUp")),
        new("stop_sliding_backward", "stop_sliding_backward.tick", "stop_sliding_backward.enter", Rules: Done("stop_sliding_backward.termRev")),
        new("avoid clsn", "avoid clsn.tick", "avoid clsn.enter", "avoid clsn.match", Trans: [("avoid clsn.trans0", 18)], Rules: Done("tactic_skid.clsnTime")),
        new("back_away", "back_away.tick", "back_away.enter", "back_away.match", Trans: [("back_away.trans0", 19)], Rules: Done("back_away.termBK")),
        new("just do it", "just do it.tick", "just do it.enter", "just do it.match", Rules: Done("tactic_skid.clsnTime")),
        new("handle too far search", "handle too far search.tick", "handle too far search.enter", Trans: [("handle too far search.trans0", 21)],
            Rules: [.. Done("handle too far search.termTF"), .. Done("handle too far search.termSrch")]),
        new("handle too far follow", "handle too far follow.tick", Rules: Done("handle too far follow.termFllw")),
        // A goto plans with the too-far search's planner, then follows each leg with its follower until the leg ends.
        new("do search", "handle too far search.tick", "do search.enter", Trans: [("handle too far search.trans0", 23)],
            Rules: Done("handle too far search.termSrch")),
        new("follow path", "handle too far follow.tick", "follow path.enter", Rules: Done("handle too far follow.termFllw")),
        // An evade and a race plan and follow their legs as a goto does, weaving (race.tick, evade.tick) on each leg.
        new("do evade search", "handle too far search.tick", "do search.enter", Trans: [("handle too far search.trans0", 25)],
            Rules: Done("handle too far search.termSrch")),
        new("evade", "evade.tick", "follow path.enter", Rules: Done("handle too far follow.termFllw")),
        new("do race", "handle too far search.tick", "do race.enter", Trans: [("handle too far search.trans0", 27)],
            Rules: Done("handle too far search.termSrch")),
        new("race", "race.tick", "follow path.enter", Rules: Done("handle too far follow.termFllw")),
        new("dirt_rvs", Enter: "dirt_rvs.enter", Match: "r_rvs_flee.match"),
        new("handle los", Rules: Done("handle los.termJam")),
        new("handle follow leader", "handle follow leader.tick", "handle follow leader.enter"),
        new("sit", "sit.tick"),
        new("guard"),
        new("hide", Enter: "hide.enter", Match: "hide.match"),
    ];

    /// <summary>The executable: MZ stub, PE header, one code section; the table sits in the file after it.</summary>
    public static byte[] Exe()
    {
        var addr = new Dictionary<string, uint>();
        uint A(string? key) => key is null ? 0 : addr.TryGetValue(key, out uint a) ? a : addr[key] = ImageBase + CodeVa + 16u * (uint)addr.Count;
        var b = new Buf().T("MZ").To(0x3c).I(0x40)
            .T("PE\0\0").H(0x14c).H(1).Zero(12).H(0xE0).H(0x102)      // file header: i386, one section
            .H(0x10b).Zero(26).U(ImageBase).To(0x40 + 24 + 0xE0)      // optional header: ImageBase at +28
            .S(".text", 8).U(CodeSize).U(CodeVa).U(0x200).U(0x200).Zero(12).U(0x60000020)
            .To(0x400);
        for (int id = 0; id < Table.Length; id++)
        {
            Entry e = Table[id];
            var rec = new Buf().S(e.Name, 80).I(id).U(A(e.Tick)).U(A(e.Enter)).I(e.Pre?.Length ?? 0);
            foreach (string p in e.Pre ?? []) rec.U(A(p));
            rec.To(136).I(e.Trans?.Length ?? 0);
            foreach (var (key, next) in e.Trans ?? []) rec.U(A(key)).I(next);
            rec.To(220).I(e.Rules?.Length ?? 0);
            foreach (var (name, pred, options, weights) in e.Rules ?? [])
            {
                int at = rec.Length;
                rec.U(A(pred)).S(name, 80).I(options.Length);
                foreach (int o in options) rec.I(o);
                rec.To(at + 152);
                for (int row = 0; row < 5; row++) { foreach (int w in weights) rec.I(w); rec.To(at + 152 + 64 * (row + 1)); }
                rec.To(at + RuleSize);
            }
            b.Raw(rec.To(EntrySize - 4).U(A(e.Match)).Bytes);
        }
        return b.Bytes;
    }
}
