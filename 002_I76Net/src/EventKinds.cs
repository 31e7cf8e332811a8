namespace I76.Net;

/// <summary>The kind byte every <see cref="NetEvent"/> leads with.</summary>
public enum EventKind : byte
{
    Shot, Impact, Explosion, Click, ZoneDamaged, Killed, Wrecked, TyreBlown, PartFlung, Debris,
    SignKnocked, StructureDestroyed, CarSpawned, CarRemoved, PlayerJoined, PlayerLeft, Score, Kill,
    Renewed, Chat, GameOver, Misfire, Sound, CarChanged, Ended, Radio, RadioCut, Objective, Movie,
    MissionEnd, Siren, MovieEnd,
}

public sealed record LeftEvent(byte Slot, string Name) : NetEvent
{
    public override EventKind Kind => EventKind.PlayerLeft;
    protected override void Body(NetWriter w) { w.U8(Slot); w.Str(Name); }
}

/// <summary>A player's numbers changed.</summary>
public sealed record ScoreEvent(byte Slot, int Score, int Kills, int Deaths) : NetEvent
{
    public override EventKind Kind => EventKind.Score;
    protected override void Body(NetWriter w) { w.U8(Slot); w.VarI(Score); w.VarU((uint)Kills); w.VarU((uint)Deaths); }
}

/// <summary>A car was killed; Attacker 0 when nobody is credited, the victim itself for a suicide.</summary>
public sealed record KillEvent(int Victim, int Attacker, int Weapon) : NetEvent
{
    public override EventKind Kind => EventKind.Kill;
    protected override void Body(NetWriter w) { w.VarU((uint)Victim); w.VarU((uint)Attacker); w.VarI(Weapon); }
}

/// <summary>A car came back: respawned, or regenerated in place.</summary>
public sealed record RenewedEvent(int Car, bool Respawn) : NetEvent
{
    public override EventKind Kind => EventKind.Renewed;
    protected override void Body(NetWriter w) { w.VarU((uint)Car); w.Bool(Respawn); }
}

/// <summary>A chat line; From is the sender's slot, negative for the server.</summary>
public sealed record ChatEvent(sbyte From, string Text) : NetEvent
{
    public override EventKind Kind => EventKind.Chat;
    protected override void Body(NetWriter w) { w.I8(From); w.Str(Text); }
}

/// <summary>The round is over: the final standings, and the seconds until the next round (0: none).</summary>
public sealed record GameOverEvent(IReadOnlyList<(byte Slot, int Score)> Standings, float NextRoundSeconds) : NetEvent
{
    public override EventKind Kind => EventKind.GameOver;
    protected override void Body(NetWriter w)
    {
        w.VarU((uint)Standings.Count);
        foreach (var (slot, score) in Standings) { w.U8(slot); w.VarI(score); }
        w.F32(NextRoundSeconds);
    }

    public static GameOverEvent ReadBody(ref NetReader r)
    {
        var list = new (byte, int)[JoinAccept.Count(ref r, 256)];
        for (int i = 0; i < list.Length; i++) list[i] = (r.U8(), r.VarI());
        return new(list, r.F32());
    }
}

/// <summary>A weapon failed to fire.</summary>
public sealed record MisfireEvent(int Car, byte Weapon) : NetEvent
{
    public override EventKind Kind => EventKind.Misfire;
    protected override void Body(NetWriter w) { w.VarU((uint)Car); w.U8(Weapon); }
}

/// <summary>A sound a car made.</summary>
public sealed record SoundEvent(int Car, string Name) : NetEvent
{
    public override EventKind Kind => EventKind.Sound;
    protected override void Body(NetWriter w) { w.VarU((uint)Car); w.Name(Name); }
}

/// <summary>A car rebuilt in place (a new def or livery); Epoch tells its own-car states apart.</summary>
public sealed record CarChangedEvent(CarInfo Car, byte Epoch) : NetEvent
{
    public override EventKind Kind => EventKind.CarChanged;
    protected override void Body(NetWriter w) { Car.Write(w); w.U8(Epoch); }
}
