using I76.Sim.Collision;

namespace I76.Sim.Vehicles;

/// <summary>The drive states of <see cref="Vehicle.DriveState"/>; 0 brakes fully, 2 cancels positive throttle.</summary>
public enum DriveControls
{
    Handbrake = 0,
    ReverseAutomatic = 1,
    Brakeratio = 2,
    ManualAutomatic = 3,
    ReverseManual = 4,
}

/// <summary>A helicopter's own state: its hit-point pool, its thrust and its hover height.</summary>
public sealed class HeliState
{
    public int Hp, MaxHp;
    /// <summary>100 over the pool, so that Hp · InvMax is the health in percent.</summary>
    public float InvMax;
    public float Thrust, Side, Height;
    /// <summary>Set by a contact in the frame; <see cref="HeliStep.Frame"/> clears it.</summary>
    public bool Touched;

    /// <summary>Fills the pool: n hit points, whole.</summary>
    public void SetPool(int n)
    {
        Hp = MaxHp = n;
        InvMax = n > 0 ? 100f / n : 0f;
    }

    public float HealthPercent => Hp * InvMax;
}

/// <summary>A gun emplacement's own state: its hit points, whether it fires and its rate.</summary>
public sealed class EmplacementState
{
    public int Hp = 400, MaxHp = 400;
    public float InvMax = 100f / 400;
    /// <summary>Set by the script's setArtillery; nonzero fires.</summary>
    public int Enabled = 1;
    public int Rate;
    /// <summary>Its placement's collider, linked by the mission build.</summary>
    public StaticObject? Collider;

    public float HealthPercent => Hp * InvMax;
}

/// <summary>One crew arm of the cockpit: moving from Cur to Tgt along Axis until Next.</summary>
public sealed class CrewArm
{
    public bool Busy;
    public int Cur, Tgt, Axis;
    public double Next;
}

/// <summary>The car's two crew arms; index 1 is the right arm, 2 the left.</summary>
public sealed class CrewArms
{
    public CrewArm Right = new(), Left = new();
    public double Clock;

    public CrewArm this[int i] => i switch
    {
        1 => Right,
        2 => Left,
        _ => throw new ArgumentOutOfRangeException(nameof(i)),
    };

    public CrewArms Clone()
    {
        var c = new CrewArms();
        c.CopyFrom(this);
        return c;
    }

    public void CopyFrom(CrewArms o)
    {
        foreach (var (to, from) in new[] { (Right, o.Right), (Left, o.Left) })
        { to.Busy = from.Busy; to.Cur = from.Cur; to.Tgt = from.Tgt; to.Axis = from.Axis; to.Next = from.Next; }
        Clock = o.Clock;
    }
}
