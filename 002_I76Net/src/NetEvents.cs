/*
 * Encodes game events for the network and decodes them again. Write puts a one-byte kind before
 * the record's own Body, and Read takes that byte first to choose the decoder. Each decoder arm
 * must read the same fields, in the same order and with the same encodings, that the matching Body
 * writes. Any mismatch shifts every later byte the reader sees. A kind byte with no arm throws
 * WireException. StructureEvent, GameOverEvent and CarInfo decode their own bodies.
 */
using System.Numerics;

namespace I76.Net;

/// <summary>Something that happened, sent as its kind byte and then
/// its body.</summary>
public abstract record NetEvent
{
    /// <summary>
    /// Write casts this to one byte, so it is the only tag a reader gets to tell events apart.
    /// </summary>
    public abstract EventKind Kind { get; }
    /// <summary>
    /// Writes only the fields and never the kind. Write adds the kind in front.
    /// </summary>
    protected abstract void Body(NetWriter w);

    public void Write(NetWriter w) { w.U8((byte)Kind); Body(w); }

    /// <summary>
    /// The reader is passed by ref, so its position moves forward through this event and the next
    /// Read continues straight after it.
    /// </summary>
    public static NetEvent Read(ref NetReader r)
    {
        var kind = (EventKind)r.U8();
        // C# evaluates arguments left to right, so the reads in each constructor call take fields
        // in wire order. For Shot that is VarU car, U8 weapon, Vec muzzle and Dir forward, the
        // same order ShotEvent.Body writes them.
        return kind switch
        {
            EventKind.Shot => new ShotEvent((int)r.VarU(), r.U8(), r.Vec(), r.Dir()),
            EventKind.Impact => new ImpactEvent(r.Name(), r.Name(), r.Vec(), r.U8(), r.U8(),
                r.Vec(), r.HalfVec(), r.HalfVec()),
            EventKind.Explosion => new ExplosionEvent(r.Name(), r.Vec()),
            EventKind.Click => new ClickEvent((int)r.VarU(), r.Name()),
            EventKind.ZoneDamaged => new ZoneEvent((int)r.VarU(), r.U8(), r.U8()),
            EventKind.Killed => new KilledEvent((int)r.VarU(), r.Bool()),
            EventKind.Wrecked => new WreckedEvent((int)r.VarU()),
            EventKind.TyreBlown => new TyreEvent((int)r.VarU(), r.U8()),
            EventKind.PartFlung => new FlungEvent((int)r.VarU(), r.U8(), r.HalfVec()),
            EventKind.Debris => new DebrisEvent(r.Vec(), r.HalfVec()),
            EventKind.SignKnocked => new SignEvent((int)r.VarU(), r.HalfVec()),
            EventKind.StructureDestroyed => StructureEvent.Read(ref r),
            EventKind.CarSpawned => new SpawnEvent(CarInfo.Read(ref r)),
            EventKind.CarRemoved => new RemoveEvent((int)r.VarU()),
            EventKind.PlayerJoined => new JoinedEvent(r.U8(), r.Str(), r.U8()),
            EventKind.PlayerLeft => new LeftEvent(r.U8(), r.Str()),
            EventKind.Score => new ScoreEvent(r.U8(), r.VarI(), (int)r.VarU(), (int)r.VarU()),
            EventKind.Kill => new KillEvent((int)r.VarU(), (int)r.VarU(), r.VarI()),
            EventKind.Renewed => new RenewedEvent((int)r.VarU(), r.Bool()),
            EventKind.Chat => new ChatEvent(r.I8(), r.Str()),
            EventKind.GameOver => GameOverEvent.ReadBody(ref r),
            EventKind.Misfire => new MisfireEvent((int)r.VarU(), r.U8()),
            EventKind.Sound => new SoundEvent((int)r.VarU(), r.Name()),
            EventKind.CarChanged => new CarChangedEvent(CarInfo.Read(ref r), r.U8()),
            EventKind.Ended => new EndEvent(r.Bool(), r.I8(), r.U8(), r.VarI()),
            EventKind.Radio => new RadioEvent(r.Name(), r.VarI(), r.U8()),
            EventKind.RadioCut => new RadioCutEvent(),
            EventKind.Objective => new ObjectiveEvent(r.U8(), r.U8()),
            EventKind.Movie => new MovieEvent(r.Str()),
            EventKind.MissionEnd => new MissionEndEvent(r.Bool(), r.VarI(), r.Str()),
            EventKind.Siren => new SirenEvent((int)r.VarU(), r.Bool()),
            EventKind.MovieEnd => new MovieEndEvent(),
            _ => throw new WireException($"unknown event {kind}"),
        };
    }
}

/// <summary>A shot fired, as the host saw it, so every client can draw
/// and hear the same shot. Muzzle is where the round started; Forward
/// is its direction.</summary>
public sealed record ShotEvent(int Car, byte Weapon, Vector3 Muzzle, Vector3 Forward)
    : NetEvent
{
    public override EventKind Kind => EventKind.Shot;
    /// <summary>
    /// Car is sent as an unsigned varint, and Read casts it back to int.
    /// </summary>
    protected override void Body(NetWriter w)
    { w.VarU((uint)Car); w.U8(Weapon); w.Vec(Muzzle); w.Dir(Forward); }
}

/// <summary>What a round did when it hit something. Effect and Sound
/// are the host's names; Hit, N and Dir describe where and how the
/// round struck.</summary>
public sealed record ImpactEvent(string Effect, string Sound, Vector3 At,
    byte Victim, byte RoundKind, Vector3 Hit, Vector3 N, Vector3 Dir)
    : NetEvent
{
    public override EventKind Kind => EventKind.Impact;
    /// <summary>
    /// At and Hit use full Vec encoding, while N and Dir go out as HalfVec, the same mix Read
    /// expects.
    /// </summary>
    protected override void Body(NetWriter w)
    { w.Name(Effect); w.Name(Sound); w.Vec(At); w.U8(Victim); w.U8(RoundKind);
        w.Vec(Hit); w.HalfVec(N); w.HalfVec(Dir); }
}

/// <summary>An effect played at a point.</summary>
public sealed record ExplosionEvent(string Effect, Vector3 At) : NetEvent
{
    public override EventKind Kind => EventKind.Explosion;
    /// <summary>
    /// Effect goes first and then At, the order the Explosion arm reads them.
    /// </summary>
    protected override void Body(NetWriter w) { w.Name(Effect); w.Vec(At); }
}

public sealed record ClickEvent(int Car, string Sound) : NetEvent
{
    public override EventKind Kind => EventKind.Click;
    /// <summary>
    /// The car id comes first as an unsigned varint, followed by the sound name.
    /// </summary>
    protected override void Body(NetWriter w)
    { w.VarU((uint)Car); w.Name(Sound); }
}

/// <summary>A zone crossed a damage threshold this frame.</summary>
public sealed record ZoneEvent(int Car, byte Zone, byte Level) : NetEvent
{
    public override EventKind Kind => EventKind.ZoneDamaged;
    /// <summary>
    /// Zone and Level are written as single bytes, so each must lie between 0 and 255.
    /// </summary>
    protected override void Body(NetWriter w)
    { w.VarU((uint)Car); w.U8(Zone); w.U8(Level); }
}
