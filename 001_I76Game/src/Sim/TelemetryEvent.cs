namespace I76.Game.Sim;

using System.Numerics;

/// <summary>
/// One event queued for the next telemetry frame: its kind, two small fields whose
/// meaning depends on the kind, the tick it happened on, and four floats.
/// </summary>
public record struct TelemetryEvent(
    TelemetryEventKind Kind, byte A, ushort B, uint Tick, Vector4 V);
