using System;
using System.Linq;
using System.Numerics;

namespace I76.Formats.Mission;

/// <summary>One placed object of a mission file; fields not decoded are carried in <see cref="Raw"/>.</summary>
public sealed record PlacedObject(string Name, byte Flags, float[] Rotation, Vector3 Position, byte[] Raw)
{
    public bool IsKeyword => MissionFile.Keywords.Contains(Name.ToLowerInvariant());
    /// <summary>
    /// Throws when Raw is shorter than 0x38 + 36 = 92 bytes, unlike ObjectType and ObjectFlags,
    /// which return 0 for short records.
    /// </summary>
    public ReadOnlySpan<byte> Unk_0x38 => Raw.AsSpan(0x38, 36);
    public uint ObjectType => Raw.Length < 96 ? 0 : BitConverter.ToUInt32(Raw, 92);
    public uint ObjectFlags => Raw.Length < 100 ? 0 : BitConverter.ToUInt32(Raw, 96);
    /// <summary>
    /// The player bit is 16 (0x10) of ObjectFlags, so records under 100 bytes never count as
    /// player.
    /// </summary>
    public bool IsPlayer => (ObjectFlags & 16u) != 0;
}
