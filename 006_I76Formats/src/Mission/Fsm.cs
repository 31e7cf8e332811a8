using System.Collections.Generic;
using System.Numerics;

namespace I76.Formats.Mission;

/// <summary>A named path of points.</summary>
public sealed record NavPath(string Name, List<Vector3> Points);

/// <summary>The FSM block: prototypes, actors, sounds, paths, threads, the int32 data pool and the
/// (opcode, param) instructions.</summary>
public sealed record FsmProgram(
    List<string> Prototypes,
    List<(string Type, byte[] Data)> Actors,
    List<string> Sounds,
    List<NavPath> Paths,
    List<(int StartPc, int ParamOffset, int[] ParamTypes)> Threads,
    int[] Data, (uint Opcode, uint Param)[] Code, bool EndsExactly);
