namespace I76.Tests.Formats;

/// <summary>Small files in the game's own formats, and a tiny install holding them.</summary>
static class TinyFiles
{
    /// <summary>A ZFS archive: header, one directory table of 36-byte entries, then the data;
    /// flags 0 store a file, 2 | size &lt;&lt; 8 mark it LZO1X.</summary>
    public static byte[] Zfs(params (string Name, byte[] Data, uint Flags)[] files)
    {
        int at = 28 + 3604;
        var b = new Bytes().Raw("ZFSF").I32(1).I32(16).I32(100).I32(files.Length).U32(0).I32(28).I32(0);
        foreach (var (name, data, flags) in files)
        {
            b.Str(name, 16).I32(at).I32(0).I32(data.Length).I32(0).U32(flags);
            at += data.Length;
        }
        b.Zero(3604 - 4 - 36 * files.Length);
        foreach (var f in files) b.U8(f.Data);
        return b.ToArray();
    }

    /// <summary>A BWD2 file: the BWD2 header chunk, then each chunk as tag, size with header, payload.</summary>
    public static byte[] Bwd2(params (string Tag, byte[] Payload)[] chunks)
    {
        var b = new Bytes().Raw("BWD2").I32(8);
        foreach (var (tag, p) in chunks) b.Raw(tag).I32(p.Length + 8).U8(p);
        return b.ToArray();
    }

    /// <summary>A scene node record of <paramref name="stride"/> bytes: name, identity rotation,
    /// position, parent.</summary>
    public static Bytes Node(Bytes b, string name, string parent, float x, float y, float z, int stride = 120)
        => b.Str(name, 8).F32(1, 0, 0, 0, 1, 0, 0, 0, 1, x, y, z).Str(parent, 8).Zero(stride - 64);

    /// <summary>A one-quad .geo mesh in the plane y = 0, facing up, its one face textured.</summary>
    public static byte[] Quad(string name, string texture = "")
    {
        var b = new Bytes().Raw("GEO.").I32(1).Str(name, 16).I32(4).I32(1).I32(0)
            .F32(0, 0, 0, 1, 0, 0, 1, 0, 1, 0, 0, 1);
        for (int i = 0; i < 4; i++) b.F32(0, -1, 0);
        b.I32(0).I32(4).U8(90, 80, 70).F32(0, -1, 0, 0).I32(0).U8(0, texture.Length > 0 ? (byte)1 : (byte)0, 0)
            .Str(texture, 13).Zero(8);
        for (int i = 0; i < 4; i++) b.I32(i).I32(i).F32(i is 1 or 2 ? 1 : 0, i >= 2 ? 1 : 0);
        return b.ToArray();
    }

    /// <summary>A folder holding I76.ZFS with these files; the caller deletes it.</summary>
    public static string Install(params (string Name, byte[] Data)[] files)
    {
        string dir = Directory.CreateTempSubdirectory("i26tiny").FullName;
        File.WriteAllBytes(Path.Combine(dir, "I76.ZFS"), Zfs([.. files.Select(f => (f.Name, f.Data, 0u))]));
        return dir;
    }

    /// <summary>A sub-chunk run for a container chunk's payload.</summary>
    public static byte[] Subs(params (string Tag, byte[] Payload)[] chunks)
    {
        var b = new Bytes();
        foreach (var (tag, p) in chunks) b.Raw(tag).I32(p.Length + 8).U8(p);
        return b.ToArray();
    }

    /// <summary>The 331-byte world chunk: CD track, 13-byte names from 4 (palette 30, sky 82,
    /// ground 108, horizon 134), the hour at 147, the arena name at 315.</summary>
    public static byte[] Wrld(string palette, string sky, string ground, string horizon, int hour, string arena)
    {
        var w = new byte[331];
        void Put(int at, string s) => System.Text.Encoding.Latin1.GetBytes(s).CopyTo(w, at);
        Put(30, palette); Put(82, sky); Put(108, ground); Put(134, horizon); Put(315, arena);
        BitConverter.GetBytes(hour).CopyTo(w, 147);
        return w;
    }

    /// <summary>A 100-byte placed object: name, identity rotation, position, type at 92.</summary>
    public static byte[] Obj(string name, float x, float y, float z, uint type)
        => new Bytes().Str(name, 8).F32(1, 0, 0, 0, 1, 0, 0, 0, 1, x, y, z).Zero(36).U32(type).U32(0).ToArray();

    /// <summary>A mission file: world settings, a one-tile zone grid naming its terrain, objects.</summary>
    public static byte[] Mission(string terrain, params byte[][] objects)
    {
        var zmap = new byte[1 + 80 * 80];
        Array.Fill(zmap, (byte)0xFF);
        zmap[0] = 1; zmap[1] = 0;                                   // one tile, at row 0 column 0
        return Bwd2(("WDEF", Subs(("WREV", BitConverter.GetBytes(9)), ("WRLD", Wrld("p17_16.act", "sky.map", "gr.map", "h.hzd", 9, "Dust")))),
            ("TDEF", Subs(("ZONE", [0, .. System.Text.Encoding.Latin1.GetBytes(terrain), 0]), ("ZMAP", zmap))),
            ("ODEF", Subs([.. objects.Select(o => ("OBJ\0", o))])),
            ("ADEF", Subs(("EXIT", new byte[4]))));
    }

    /// <summary>One 128 x 128 terrain tile, every sample at this raw height.</summary>
    public static byte[] Ter(ushort height)
    {
        var t = new byte[128 * 128 * 2];
        for (int i = 0; i < t.Length; i += 2) BitConverter.GetBytes(height).CopyTo(t, i);
        return t;
    }
}
