// Stand-in: part of the tiny-install writer, which writes a small install in the original game's
// formats (worked out from the project's readers) with its own plain content. What the start and
// the menus read: the menus' database, movies, controls files, SCENARIO.DAT, nituser.mel.
using System.Text;

namespace TinyInstall;

static class Shell
{
    /// <summary>Record ids of the menus' database by kind (1-based; the credits are 83).</summary>
    public const int Records = 90, Credits = 83;
    /// <summary>29 and 30 are Nitro's native banks; the base game's 29 and 30 are backgrounds (the trip's No Repair and
    /// mission 5's salvage).</summary>
    public static bool IsBank(int id, bool nitro) => id is >= 33 and <= 65 || nitro && id is 29 or 30;
    public static bool IsFont(int id) => id is >= 66 and <= 71;
    public static bool IsWave(int id) => id is >= 72 and not Credits;

    public static void Write(string root, bool nitro)
    {
        void Put(string name, byte[] data)
        {
            string path = Path.Combine(root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, data);
        }
        void Text(string name, string text) => Put(name, Encoding.Latin1.GetBytes(text.Replace("\n", "\r\n")));

        // The menus' database is database.tvf in a Nitro install (AvailableGame.ShellDatabaseName, which the chooser reads).
        Put(nitro ? "database.tvf" : "DATABASE.MW2", Database(nitro));
        Put("loadgame.pcx", Pcx(225));
        // Movies sit in smk/: the intro and credits the start plays, and the trip missions' briefing.
        foreach (string m in new[] { "introf01.smk", "credf01.smk", "tbrief.smk" }) Put(Path.Combine("smk", m), Smacker());
        Text("input.map", "# Interstate '76 Input mapping file\n\n" + string.Concat(new[]
        {
            ("throttle_up", "GreyUpArrow"), ("throttle_down", "GreyDownArrow"), ("steer_left", "GreyLeftArrow"),
            ("steer_right", "GreyRightArrow"), ("weapon_fire", "Space"), ("start_engine", "I"), ("reverse_direction", "R"),
            ("show_player_scores", "Tab"),
        }.Select(b => $"{b.Item1} {{\n   + Keyboard   {b.Item2}\n}}\n")));
        Text("input.def", "# tiny install: no fixed bindings\n");
        Text("gamekey.map", "PRESET_VIEW_1                 F1\nPRESET_VIEW_2                 F2\nPAUSE_GAME                    PAUSE\nSAVE_SCREEN                   Control+P\nSELF_DESTRUCT                 Control+Delete\n");
        Text(Path.Combine("ADDON", "SCENARIO.DAT"), "# tiny install\nCHAR Tiny_Driver\nMISS 1\nTiny Trip, t01.msn, 0 1 1-1\n");
        Put("nituser.mel", Fmt.Rec(140, (0, 1), (4, 1), (16, 1), (20, 2), (24, "Driver"), (56, 1), (68, 1), (108, "Driver")));
    }

    /// <summary>The menus' database as ShellDatabase reads it: a record count, the records' offsets, the records.
    /// Backgrounds are LZSS-packed 640x480 PCX of one colour; sprite banks hold 8x8 frames; fonts have a
    /// one-pixel ink line per glyph; sounds are silent RIFF waves stored with the tag's R as P; credits are text.</summary>
    static byte[] Database(bool nitro)
    {
        var recs = new List<byte[]>();
        for (int id = 1; id <= Records; id++)
            recs.Add(id == Credits ? Encoding.Latin1.GetBytes("Tiny install\r\n\r\nPlain boxes, flat ground.\r\n")
                : IsBank(id, nitro) ? Bank() : IsFont(id) ? Font() : IsWave(id) ? [(byte)'P', .. Files.Wav()[1..]] : Lzss(Pcx((byte)(216 + id % 30))));
        var b = new Buf().I(Records);
        int at = 4 + 4 * Records;
        foreach (var r in recs) { b.I(at); at += r.Length; }
        foreach (var r in recs) b.Raw(r);
        return b.Bytes;
    }

    /// <summary>A sprite bank: 4 unread bytes, the count, 8-byte entries (frame offset, 0), then frames of u16 width,
    /// u16 height, i16 x0, i16 y0 and the pixels.</summary>
    static byte[] Bank(int count = 48)
    {
        var b = new Buf().I(0).I(count);
        for (int i = 0; i < count; i++) b.I(8 + 8 * count + i * 72).I(0);
        for (int i = 0; i < count; i++) b.H(8).H(8).H(0).H(0).Raw(Enumerable.Repeat((byte)7, 64).ToArray());
        return b.Bytes;
    }

    /// <summary>A font: height, key colour, first character, glyph count, the widths, then each glyph's pixels.
    /// The ink is index 1 (white in the palette), the index the shell's ink remaps recolour; 0 and 255 key out.</summary>
    static byte[] Font(int height = 12, int width = 6)
    {
        var b = new Buf().U8((byte)height, 0, 32, 96).Raw(Enumerable.Repeat((byte)width, 96).ToArray());
        for (int g = 0; g < 96; g++)
            for (int y = 0; y < height; y++) b.Raw(Enumerable.Repeat((byte)(y == height - 2 && g > 0 ? 1 : 0), width).ToArray());
        return b.Bytes;
    }

    /// <summary>A 640x480 8-bit single-plane PCX of one colour: 128-byte header, RLE runs, marker 12, the palette.</summary>
    static byte[] Pcx(byte colour)
    {
        var b = new Buf().U8(10, 5, 1, 8).H(0).H(0).H(639).H(479).To(65).U8(1).H(640).To(128);
        for (int left = 640 * 480; left > 0; left -= 63) b.U8((byte)(0xC0 | Math.Min(63, left)), colour);
        return b.U8(12).Raw(Files.Palette()).Bytes;
    }

    /// <summary>LZSS as ShellDatabase.Lzss unpacks it: the length, then groups of a flag byte (bit set = literal) and
    /// eight items; a reference is 12 bits of window position and 4 of length less 3. Here references only
    /// repeat the last one to four bytes, which is enough for runs.</summary>
    static byte[] Lzss(byte[] data)
    {
        var o = new Buf().I(data.Length);
        var items = new List<byte[]>();
        for (int i = 0; i < data.Length;)
        {
            int best = 0, dist = 0;
            for (int d = 1; d <= 4 && d <= i; d++)
            {
                int n = 0;
                while (n < 18 && i + n < data.Length && data[i + n] == data[i + n - d]) n++;
                if (n > best) (best, dist) = (n, d);
            }
            if (best >= 3) { int v = ((i - dist) & 0xFFF) | (best - 3) << 12; items.Add([(byte)v, (byte)(v >> 8)]); i += best; }
            else items.Add([data[i++]]);
        }
        for (int g = 0; g < items.Count; g += 8)
        {
            var group = items.Skip(g).Take(8).ToList();
            o.U8((byte)group.Select((x, k) => x.Length == 1 ? 1 << k : 0).Sum());
            foreach (var x in group) o.Raw(x);
        }
        return o.Bytes;
    }

    /// <summary>The smallest Smacker (SMK2) movie the reader plays: 64x48, one frame carrying a palette and no
    /// coded video (empty trees paint every block with colour 0), no audio.</summary>
    static byte[] Smacker()
    {
        byte[] frame = [2, 10, 20, 40, 0xFF, 0xFE, 0, 0];
        return new Buf().T("SMK2").I(64).I(48).I(1).I(100).I(0).Zero(28).I(1).Zero(16).Zero(28).I(0)
            .I(frame.Length).U8(1).U8(0).Raw(frame).Bytes;
    }
}
