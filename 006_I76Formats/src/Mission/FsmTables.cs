using System.Numerics;

namespace I76.Formats.Mission;

/// <summary>FSM payload table header in logical units (opcodes/actors/sounds: offset + count + per-record stride)
/// and the frozen-path arrays (count + per path: 40-byte name + u32 pointCount + 3 floats per point).</summary>
public sealed record FsmTables(
    (int offset, int count, int size) Opcodes,
    (int offset, int count, int size) Actors,
    (int offset, int count, int size) Sounds,
    (int offset, int count) NavPaths,
    List<NavPath> Paths,
    int ProgramOffset,
    int PayloadSize);
