/*
 * Reads and writes a fixed 140-byte record of menu selections: integers stored little-endian at
 * fixed offsets, plus three 32-byte text fields at offsets 24, 76 and 108. Parse starts from the
 * property defaults and fills every field from the buffer, and ToBytes writes the same layout back
 * into a zero-filled buffer.
 */
using System.Text;

namespace I76.Formats.Shell;

/// <summary>
/// NIT.EXE's 140-byte MUSER.MEL: the previous session's menu selections.
/// </summary>
public sealed class NitUserMel
{
    public const int Size = 140;

    public int ScenarioModel { get; set; } = 23;
    public int ScenarioVariant { get; set; } = 1;
    public int MeleeArena { get; set; }
    public int MeleeModel { get; set; }
    public int MeleeVariant { get; set; } = 1;
    public int MeleeDrivers { get; set; } = 2;
    public string MeleeDriver { get; set; } = "Unknown";
    public int MultiKind { get; set; } = 1;
    public int MultiArena { get; set; }
    public int MultiModel { get; set; }
    public int MultiVariant { get; set; } = 1;
    public int MultiExtra { get; set; }
    public string MultiGame { get; set; } = "";
    public string MultiDriver { get; set; } = "Unknown";

    public static NitUserMel Parse(byte[] d)
    {
        var m = new NitUserMel();
        // A buffer shorter than 140 bytes yields only the defaults, never a partial read; bytes
        // past 140 are ignored.
        if (d.Length < Size) return m;
        m.ScenarioModel = (int)Bin.U32(d, 0);
        m.ScenarioVariant = (int)Bin.U32(d, 4);
        m.MeleeArena = (int)Bin.U32(d, 8);
        m.MeleeModel = (int)Bin.U32(d, 12);
        m.MeleeVariant = (int)Bin.U32(d, 16);
        m.MeleeDrivers = (int)Bin.U32(d, 20);
        m.MeleeDriver = Bin.CStr(d, 24, 32);
        m.MultiKind = (int)Bin.U32(d, 56);
        m.MultiArena = (int)Bin.U32(d, 60);
        m.MultiModel = (int)Bin.U32(d, 64);
        m.MultiVariant = (int)Bin.U32(d, 68);
        m.MultiExtra = (int)Bin.U32(d, 72);
        m.MultiGame = Bin.CStr(d, 76, 32);
        m.MultiDriver = Bin.CStr(d, 108, 32);
        return m;
    }

    public byte[] ToBytes()
    {
        var d = new byte[Size];
        void U(int o, int v) => System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(d.AsSpan(o), v);
        // Text is cut to 31 characters, so the zero-filled buffer always leaves a terminating zero
        // inside each 32-byte field; a 40-character name keeps its first 31 characters.
        void S(int o, string s) => Encoding.Latin1.GetBytes(s.Length > 31 ? s[..31] : s).CopyTo(d, o);
        U(0, ScenarioModel); U(4, ScenarioVariant); U(8, MeleeArena); U(12, MeleeModel);
        U(16, MeleeVariant); U(20, MeleeDrivers); S(24, MeleeDriver);
        U(56, MultiKind); U(60, MultiArena); U(64, MultiModel); U(68, MultiVariant);
        U(72, MultiExtra); S(76, MultiGame); S(108, MultiDriver);
        return d;
    }
}
