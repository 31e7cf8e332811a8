namespace I76.Sim.Ai;

/// <summary>The script's orders to a computer driver, in the order the FSM's calls give them.</summary>
public enum AiOrder
{
    Attack,
    Sit,
    Hide,
    Guard,
    Goto,
    Evade,
    Race,
    Follow,
}
