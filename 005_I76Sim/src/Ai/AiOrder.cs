using I76.Sim.Missions;

namespace I76.Sim.Ai;

/// <summary>The script's orders to a computer driver, each numbered as the tactics state it starts in
/// (Ptable.StateOf), so that Ptable.IsAttack takes only the attack for an attack.</summary>
public enum AiOrder
{
    Attack = Ptable.TacticsInit,
    Sit = Ptable.Sit,
    Hide = Ptable.Hide,
    Guard = Ptable.Guard,
    Goto = Ptable.DoSearch,
    Evade = Ptable.DoEvadeSearch,
    Race = Ptable.DoRace,
    Follow = Ptable.FollowLeader,
}
