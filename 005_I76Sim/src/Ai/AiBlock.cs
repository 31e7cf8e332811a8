namespace I76.Sim.Ai;

/// <summary>A computer driver's skill block: how well it drives and shoots.</summary>
public sealed class AiBlock
{
    /// <summary>0 (poor) to 1 (best).</summary>
    public float Skill = 0.5f;
    /// <summary>How fast the throttle creeps up to the car's traction ceiling, 0 to 1.</summary>
    public float AccelFactor = 0.5f;
    /// <summary>The cruising speed ordered, m/s.</summary>
    public float CommandSpeed = 20f;
    public float FireAccuracy = 0.5f;
    public float FireSkill = 0.5f;

    /// <summary>The script's setSkill: a is the driving skill, b the shooting skill, each 0 to 100.</summary>
    public void SetSkill(int a, int b)
    {
        Skill = System.Math.Clamp(a, 0, 100) / 100f;
        AccelFactor = 0.25f + 0.75f * Skill;
        FireSkill = System.Math.Clamp(b, 0, 100) / 100f;
        FireAccuracy = FireSkill;
    }
}
