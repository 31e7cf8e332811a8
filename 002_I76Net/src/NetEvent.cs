using System.Numerics;
using I76.Sim.Math;
using I76.Sim.Missions;

namespace I76.Net;

/// <summary>A voice line over the HUD box (<c>RADIO_Show</c>'s mix buffer id).</summary>
/// <param name="Sound">The sample's file name, <c>.WAV</c> elided.</param>
/// <param name="Speaker">The speaking structure, python's <c>m_id</c>; the director skips a dead one's line.</param>
/// <param name="Priority">The priority byte: a spoken line holds the mixer until it ends; a brief one yields.</param>
public sealed record RadioEvent(string Sound, int Speaker, byte Priority) : NetEvent
{
    /// <summary>For the loaders' lines — carries no body.</summary>
    public const int Nobody = -1;

    /// <summary>For the player's lines (<c>QUEUE_PLR_*</c>).</summary>
    public const int Player = -2;

    /// <summary>A spoken line's addressee: a player index, or <see cref="Nobody"/>.</summary>
    public int To { get; init; } = Nobody;
    public override EventKind Kind => EventKind.Radio;

    /// <summary>
    /// Speaker is written signed so that Nobody (-1) and Player (-2) survive the trip. To is never
    /// written, so a receiver always sees the default Nobody.
    /// </summary>
    protected override void Body(NetWriter w) { w.Name(Sound); w.VarI(Speaker); w.U8(Priority); }
}

/// <summary>Cut the voice clip (<c>VPACKET_RCUT</c>) — bare, the sequence its whole body.</summary>
public sealed record RadioCutEvent : NetEvent
{
    public override EventKind Kind => EventKind.RadioCut;
    /// <summary>
    /// The body is empty; the kind alone carries the message.
    /// </summary>
    protected override void Body(NetWriter w) { }
}

/// <summary>The live objective box (<c>QUEUE_OBJECTIVE</c> / <c>QUEUE_INFORM</c>).</summary>
public sealed record ObjectiveEvent(byte Number, byte Flags) : NetEvent
{
    public override EventKind Kind => EventKind.Objective;

    protected override void Body(NetWriter w) { w.U8(Number); w.U8(Flags); }
}

/// <summary>An animator cue (<c>VPACKET_MOVIE</c>).</summary>
public sealed record MovieEvent(string Name) : NetEvent
{
    public override EventKind Kind => EventKind.Movie;

    protected override void Body(NetWriter w) => w.Str(Name);
}

/// <summary>A movie cue's one-shot end (<c>VPACKET_MOVIEEND</c>).</summary>
public sealed record MovieEndEvent : NetEvent
{
    public override EventKind Kind => EventKind.MovieEnd;
    /// <summary>
    /// The body is empty; the kind alone carries the message.
    /// </summary>
    protected override void Body(NetWriter w) { }
}

/// <summary>Mission end (<c>QUEUE_IGOEND</c> won / <c>QUEUE_PLR_IGOEND</c> / fail timeout).</summary>
public sealed record MissionEndEvent(bool Won, int FailMessage, string Text) : NetEvent
{
    public override EventKind Kind => EventKind.MissionEnd;

    protected override void Body(NetWriter w) { w.Bool(Won); w.VarI(FailMessage); w.Str(Text); }
}

/// <summary>A car's police siren (<c>QUEUE_SIREN</c>).</summary>
public sealed record SirenEvent(int Car, bool On) : NetEvent
{
    public override EventKind Kind => EventKind.Siren;

    /// <summary>
    /// The car index goes out as an unsigned varint. A negative car would be cast to a large uint
    /// and take the longest encoding.
    /// </summary>
    protected override void Body(NetWriter w) { w.VarU((uint)Car); w.Bool(On); }
}

/// <summary>A drawbridge node's landed pose (<c>VPACKET_GTSTATES</c>).</summary>
public readonly record struct GateState(int Structure, byte Node, float X)
{
    public void Write(NetWriter w) { w.VarU((uint)Structure); w.U8(Node); w.F32(X); }
    /// <summary>
    /// The fields are read in the order Write puts them: structure, node, then X. Constructor
    /// arguments are evaluated left to right, so this order holds.
    /// </summary>
    public static GateState Read(ref NetReader r) => new((int)r.VarU(), r.U8(), r.F32());
}

/// <summary>A <see cref="ScriptCamera"/>'s network shape (<c>VPACKET_CAMERA</c>/<c>VPACKET_LCAMERA</c>).</summary>
/// <remarks>
/// · <c>FLAG1</c> — a <see cref="LookAt"/> point follows the eye.<br/>
/// · <c>FLAG2</c> — a frozen pose; the basis crosses as a <see cref="Rows"/>.
/// </remarks>
public sealed record CameraState(Vector3 Eye, Vector3? LookAt, Rows? Basis)
{
    /// <summary>
    /// Writes what <see cref="Read"/> takes: the flags byte, the eye, then the look-at point and
    /// the basis when present.
    /// </summary>
    public void Write(NetWriter w)
    {
        w.U8((byte)((LookAt is not null ? CameraFlags.Car : 0) | (Basis is not null ? CameraFlags.Frozen : 0)));
        w.Vec(Eye);
        if (LookAt is { } look) w.Vec(look);
        if (Basis is { } basis) w.Rot(basis);
    }

    /// <summary>
    /// Reads the flags byte, then the eye, then the optional look-at point, then the optional
    /// basis. The sender must write them in this same order, or every field after the flags is read
    /// shifted.
    /// </summary>
    public static CameraState Read(ref NetReader r)
    {
        byte f = r.U8();
        var eye = r.Vec();
        // The look-at point is only on the wire when the Car flag bit is set. When it is clear,
        // nothing is read and the value stays null.
        Vector3? look = (f & (byte)CameraFlags.Car) != 0 ? r.Vec() : null;
        // The basis is only on the wire when the Frozen flag bit is set, and it comes after any
        // look-at point. Both bits may be set together.
        Rows? basis = (f & (byte)CameraFlags.Frozen) != 0 ? r.Rot() : null;
        return new CameraState(eye, look, basis);
    }

    /// <summary>The host's one shared camera — the only one a stock race has (<c>objc.c</c> <c>LOCAL_CAMERA</c>).</summary>
    public static CameraState Of(ScriptCamera v) => v.Active ? new CameraState(v.Eye, v.LookAt, v.Basis) : null;

    /// <summary>Split-screen's only uses (<c>vloadgame.c</c> <c>LOCAL_CAMERA1..3</c>): player 2's first extra screen, then up.</summary>
    public static List<(byte Index, CameraState State)> PersonalOf(ScriptHost h) =>
        [.. h.PersonalViews.OrderBy(x => x.Seat).Select(x => ((byte)x.Seat, Of(x.Camera)))];
}
