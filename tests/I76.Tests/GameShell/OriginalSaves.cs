using System.Text;

namespace I76.Tests.GameShell;

/// <summary>An original campaign save as the game writes it, for the tiny install's red car: savegame.dir's entries
/// (i32 count, 64 bytes each) and a .cmp (the 2244-byte garage record, the parts, the repair queue).</summary>
static class OriginalSaves
{
    static void Put(byte[] d, int at, string s) => Encoding.Latin1.GetBytes(s).CopyTo(d, at);
    static void Put(byte[] d, int at, int v) => BitConverter.GetBytes(v).CopyTo(d, at);

    public static byte[] Dir(params (string Name, string File, int Scene)[] entries)
    {
        var d = new byte[4 + 64 * entries.Length];
        Put(d, 0, entries.Length);
        for (int i = 0; i < entries.Length; i++)
        {
            Put(d, 4 + 64 * i, entries[i].Name);
            Put(d, 4 + 64 * i + 32, entries[i].File);
            Put(d, 4 + 64 * i + 48, entries[i].Scene);
        }
        return d;
    }

    /// <summary>The garage with the tiny car's engine, springs and brakes fitted, then the given parts (116 bytes each:
    /// type, state, condition, name at 12, def at 44) and an empty repair queue.</summary>
    public static byte[] Cmp(params (string Name, string Def, int Type, int State, int Condition)[] parts)
    {
        var d = new byte[2244 + 8 + 116 * parts.Length];
        Put(d, 0, "Red box");
        Put(d, 20, "Stock");
        string[] fitted = ["Box engine", "Box springs", "Box brakes"];
        for (int s = 0; s < fitted.Length; s++) Put(d, 0x400 + 30 * s, fitted[s]);
        for (int n = 0; n < 4; n++) { Put(d, 0x7FC + 4 * n, 40); Put(d, 0x80C + 4 * n, 60); }
        Put(d, 0x820, "vppirna.vdf");
        Put(d, 0x82D, "vppirna1.vtf");
        Put(d, 0x83A, "twf.wdf");
        Put(d, 0x847, "twr.wdf");
        Put(d, 2244, parts.Length);
        for (int i = 0; i < parts.Length; i++)
        {
            int o = 2248 + 116 * i;
            Put(d, o, parts[i].Type);
            Put(d, o + 4, parts[i].State);
            Put(d, o + 8, parts[i].Condition);
            Put(d, o + 12, parts[i].Name);
            Put(d, o + 44, parts[i].Def);
        }
        return d;
    }
}
