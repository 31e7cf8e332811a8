namespace I76.Net;

/// <summary>One entity as last sent: its quantized hot channels, its cold bytes, and the tick it was sampled on.</summary>
public sealed record EntityRec(int[] Hot, byte[] Cold, uint SampleTick);

/// <summary>What one snapshot left the client holding: the base a later delta is taken against.</summary>
public sealed class SnapFrame
{
    public uint Tick;
    public byte[] Own = [];
    public byte[] Motion = [];
    public byte[] Slow = [];
    public byte[] Fire = [];
    public readonly Dictionary<int, EntityRec> Cars = new();
    public readonly Dictionary<int, EntityRec> Rounds = new();
}

/// <summary>How a car goes into one client's snapshot.</summary>
public enum CarSend : byte { Full, Coarse, Skip, Cull }

/// <summary>One entity's slice of an <see cref="EntryPlan"/>.</summary>
public struct Entry
{
    public int Serial;
    public int Start, Length;
    /// <summary>What the client holds once this entry is read; null for a removal marker.</summary>
    public EntityRec? Rec;
    /// <summary>What the client held before.</summary>
    public EntityRec? Base;
    public float Priority;
    public bool Essential;
    public bool Selected;
    /// <summary>The entry carries bytes to send.</summary>
    public readonly bool Sendable => Length > 0;
}

/// <summary>Every entity body of one kind encoded into one buffer, and a slice per serial.</summary>
public sealed class EntryPlan
{
    public bool Car;
    public readonly NetWriter Bytes = new(1024);
    public readonly List<Entry> Entries = new();

    public void Clear() { Bytes.Clear(); Entries.Clear(); }

    public ReadOnlySpan<byte> Body(in Entry e) => Bytes.Span.Slice(e.Start, e.Length);
}

/// <summary>One decoded snapshot as the client uses it.</summary>
public sealed class Snapshot
{
    public uint Tick;
    public uint AckedInput;
    public sbyte Slack;
    public OwnCar? Own;
    public OwnMotion.SlowMotion? Slow;
    public OwnMotion? Motion;
    /// <summary>Set when the host confirmed the motion it had: the value it sent with it.</summary>
    public ushort? MotionEcho;
    public OwnFire? Fire;
    public readonly List<CarState> Cars = new();
    public readonly List<RoundState> Rounds = new();
    public readonly List<FlagState> Flags = new();
    public readonly List<FlameState> Flames = new();
    public readonly List<GateState> Gates = new();
    public CameraState? Camera;
    public readonly List<(byte InFlag, CameraState State)> Personal = new();
}
