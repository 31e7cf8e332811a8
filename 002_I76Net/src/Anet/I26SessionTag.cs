/*
 * Packs a session's settings into a 14-byte tag starting with 0x26 and unpacks it, rejecting
 * malformed ones. Byte 3 holds four flags, the melee kind and the CTF team count; bytes 4 to 11
 * the arena stem; byte 12 an extension index; byte 13 the goal and extra flags.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using I76.Sim.Missions;

namespace I76.Net.Anet;

public sealed record I26SessionTag(
    ushort Protocol, bool Nitro, bool TeamPlay, bool InviteOnly, bool Over,
    MeleeKind Kind, int CtfTeams, MeleeGoal Goal, string Arena,
    bool CustomMap = false, bool MapShared = false, bool Locked = false, bool? Hidden = null,
    bool Coop = false, bool Lobby = false)
{
    public const byte Mark = 0x26;
    static readonly string[] Exts = { "", ".CBT", ".RAC", ".CF2", ".CF3", ".CF4" };

    public byte[] Write()
    {
        var t = new byte[14];
        t[0] = Mark;
        BinaryPrimitives.WriteUInt16LittleEndian(t.AsSpan(1), Protocol);
        // The team count is clamped to 2..5 and stored minus 2 in the top two bits, so 7 teams are
        // sent as bits 3 and Read gives back 5.
        t[3] = (byte)((Nitro ? 1 : 0) | (TeamPlay ? 2 : 0) | (InviteOnly ? 4 : 0) | (Over ? 8 : 0)
            // A coop session is sent as kind 3.
            | ((Coop ? 3 : (int)Kind & 3) << 4) | ((Math.Clamp(CtfTeams, 2, 5) - 2) << 6));
        var ext = Path.GetExtension(Arena);
        var stem = Path.GetFileNameWithoutExtension(Arena);
        if (ext.Equals(".msn", StringComparison.OrdinalIgnoreCase))
            ext = "";
        // An unknown extension gives -1 and is sent as 127, which Read turns into no extension;
        // ".msn" maps to index 0, and "DESERT.CBT" gives stem DESERT with index 1.
        int low = Array.FindIndex(Exts, (string x) => x.Equals(ext, StringComparison.OrdinalIgnoreCase));
        var s = Encoding.Latin1.GetBytes(stem);
        // Stems longer than 8 bytes are cut; shorter ones leave zero padding, where Read stops.
        s.AsSpan(0, Math.Min(8, s.Length)).CopyTo(t.AsSpan(4));

        t[12] = (byte)((low < 0 ? 127 : low) | (CustomMap ? 128 : 0));
        // Goal bit 3 is shared with the coop lobby flag, so Read masks the goal to three bits for
        // coop sessions. Hidden uses bit 7 for present and bit 6 for its value.
        int goalByte = (int)Goal & 15
            | (Coop && Lobby ? 8 : 0)
            | (CustomMap && MapShared ? 16 : 0)
            | (Locked ? 32 : 0)
            | (Hidden is null ? 0 : 128 | (Hidden == true ? 64 : 0));
        t[13] = (byte)goalByte;
        return t;
    }

    // null when the bytes are not a valid tag.
    public static I26SessionTag? Read(ReadOnlySpan<byte> u)
    {
        if (u.Length < 14 || u[0] != Mark)
            return null;
        byte flags = u[3];
        var name = u.Slice(4, 8);
        int terminator = name.IndexOf((byte)0);
        var stem = Encoding.Latin1.GetString(terminator < 0 ? name : name.Slice(0, terminator));
        if (stem.Length == 0 || stem.Any((char c) => c < 0x20 || c == '/' || c == ':' || c == '\\'))
            return null;
        int low = u[12] & 127;
        string ext = low < Exts.Length ? Exts[low] : "";
        var kind = (MeleeKind)((flags >> 4) & 3);
        // Kind 3 marks a coop session.
        bool coop = kind == (MeleeKind)3;
        if (coop)
            kind = 0;
        int goalBits = u[13] & (coop ? 7 : 15);
        // Goal values above 4 read as the default goal.
        var goal = goalBits > 4 ? default(MeleeGoal) : (MeleeGoal)goalBits;
        return new I26SessionTag(
            BinaryPrimitives.ReadUInt16LittleEndian(u[1..]),
            (flags & 1) != 0, (flags & 2) != 0, (flags & 4) != 0, (flags & 8) != 0,
            kind, ((flags >> 6) & 3) + 2, goal, stem + ext,
            (u[12] & 128) != 0, (u[13] & 16) != 0,
            (u[13] & 32) != 0, (u[13] & 128) == 0 ? null : (u[13] & 64) != 0,
            coop, coop && (u[13] & 8) != 0);
    }
}
