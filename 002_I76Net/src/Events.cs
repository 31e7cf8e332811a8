using System.Numerics;
using I76.Sim;

namespace I76.Net;

public sealed record KilledEvent(int Car, bool DriverKilled) : NetEvent
{
    public override EventKind Kind => EventKind.Killed;
    /// <summary>
    /// Writes the car number as an unsigned varint and then the driver flag, so whatever reads this
    /// event must take the fields in this same order.
    /// </summary>
    protected override void Body(NetWriter w) { w.VarU((uint)Car); w.Bool(DriverKilled); }
}

public sealed record WreckedEvent(int Car) : NetEvent
{
    public override EventKind Kind => EventKind.Wrecked;
    protected override void Body(NetWriter w) => w.VarU((uint)Car);
}

public sealed record TyreEvent(int Car, byte Slot) : NetEvent
{
    public override EventKind Kind => EventKind.TyreBlown;
    protected override void Body(NetWriter w) { w.VarU((uint)Car); w.U8(Slot); }
}

public sealed record FlungEvent(int Car, byte Slot, Vector3 Velocity) : NetEvent
{
    public override EventKind Kind => EventKind.PartFlung;
    /// <summary>
    /// Car and slot come first, laid out as in TyreEvent, and the velocity follows through HalfVec.
    /// </summary>
    protected override void Body(NetWriter w) { w.VarU((uint)Car); w.U8(Slot); w.HalfVec(Velocity); }
}

public sealed record DebrisEvent(Vector3 At, Vector3 Velocity) : NetEvent
{
    public override EventKind Kind => EventKind.Debris;
    /// <summary>
    /// The position is written through Vec and the velocity through HalfVec, so the two vectors use
    /// different writers.
    /// </summary>
    protected override void Body(NetWriter w) { w.Vec(At); w.HalfVec(Velocity); }
}

public sealed record SignEvent(int Structure, Vector3 Velocity) : NetEvent
{
    public override EventKind Kind => EventKind.SignKnocked;
    protected override void Body(NetWriter w) { w.VarU((uint)Structure); w.HalfVec(Velocity); }
}

public sealed record StructureEvent(int Structure, byte[] Mask, int[] Booms) : NetEvent
{
    public override EventKind Kind => EventKind.StructureDestroyed;
    protected override void Body(NetWriter w)
    {
        // Structure and mask reuse StructureState's layout, followed by a count-prefixed list of
        // signed varints for Booms.
        new StructureState(Structure, Mask).Write(w);
        w.VarU((uint)Booms.Length);
        foreach (var b in Booms) w.VarI(b);
    }

    /// <summary>
    /// Mirrors Body step for step: the structure state, then the boom count, then each boom. The
    /// count is read through JoinAccept.Count with 4096 as its second argument before the array is
    /// allocated.
    /// </summary>
    public static StructureEvent Read(ref NetReader r)
    {
        var s = StructureState.Read(ref r);
        var n = JoinAccept.Count(ref r, 4096);
        var booms = new int[n];
        for (var i = 0; i < n; i++) booms[i] = r.VarI();
        return new(s.Serial, s.Mask, booms);
    }

    /// <summary>
    /// Default record equality would compare the array references, so Mask and Booms are compared
    /// element by element here.
    /// </summary>
    public bool Equals(StructureEvent? o) => o is not null && Structure == o.Structure &&
        Mask.AsSpan().SequenceEqual(o.Mask) && Booms.AsSpan().SequenceEqual(o.Booms);
    /// <summary>
    /// Hashing on Structure alone stays consistent with Equals, because equal events always share
    /// Structure.
    /// </summary>
    public override int GetHashCode() => Structure;
}

public sealed record SpawnEvent(CarInfo Car) : NetEvent
{
    public override EventKind Kind => EventKind.CarSpawned;
    protected override void Body(NetWriter w) => Car.Write(w);
}

public sealed record RemoveEvent(int Car) : NetEvent
{
    public override EventKind Kind => EventKind.CarRemoved;
    protected override void Body(NetWriter w) => w.VarU((uint)Car);
}

public sealed record JoinedEvent(byte Slot, string Name, byte Team) : NetEvent
{
    public override EventKind Kind => EventKind.PlayerJoined;
    /// <summary>
    /// Slot, name and team are written in that order.
    /// </summary>
    protected override void Body(NetWriter w) { w.U8(Slot); w.Str(Name); w.U8(Team); }
}
