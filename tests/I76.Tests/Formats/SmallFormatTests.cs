/*
 * Covers the small formats. The tactics table must be found in a minimal PE image and rejected
 * when its pointers leave the code section. Further tests cover cockpit ELT labels, palette luma
 * and car paint, Smacker decoding including a header tree with a missing byte tree, movie stall
 * detection, key specs, input bindings for pad axes and D-pad, and original save folders.
 */
using I76.Formats.Cockpit;
using I76.Formats.Exe;
using I76.Formats.Imaging;
using I76.Formats.Input;
using I76.Formats.Save;
using I76.Formats.Video;
using Xunit;

namespace I76.Tests.Formats;

public class SmallFormatTests
{
    /// <summary>A PE image with one code section at 0x401000 and the bytes given after the headers.</summary>
    static byte[] Exe(byte[] body)
    {
        // ImageBase 0x400000 plus the section's RVA 0x1000 and size 0x1000 give code addresses
        // 0x401000 to 0x402000, the range that table pointers are checked against.
        var b = new Bytes().Raw("MZ").Zero(0x3A).I32(0x40)             // e_lfanew
            .Raw("PE\0\0").U16(0x14C).U16(1).Zero(12).U16(0xE0).U16(0x102)
            .U16(0x10B).Zero(26).U32(0x400000).Zero(0xE0 - 32)          // optional header, ImageBase at 28
            .Str(".text", 8).U32(0x1000).U32(0x1000).U32(0x200).U32(0x200).Zero(12).U32(0x60000020);
        return [.. b.ToArray(), .. body];
    }

    /// <summary>
    /// Each entry is a fixed 4948-byte record. Name, id and tick fields end at 136, the transition
    /// count, address, target and padding end at 220, and the rule count ends at 224, with zeros
    /// filling the rest.
    /// </summary>
    static Bytes Entry(Bytes b, string name, int id, uint tick, int next = -1)
    {
        b.Str(name, 80).I32(id).U32(tick).U32(0).I32(0).Zero(40);       // name, id, tick, enter, no pre
        b.I32(next < 0 ? 0 : 1).U32(0x401010).I32(Math.Max(next, 0)).Zero(72);   // transitions at 136
        b.I32(0);                                                          // no rules, at 220
        return b.Zero(4948 - 224);
    }

    [Fact] // F7
    public void TacticsTableIsFoundInTheExecutable()
    {
        // The first entry has one transition at 0x401010 leading to entry 1.
        var table = Entry(Entry(new Bytes(), "tactics init", 0, 0x401000, next: 1), "road_ram", 1, 0x401020);
        PtEntry[] t = TacticsTable.Read(Exe(table.ToArray()))!;
        Assert.Equal(["tactics init", "road_ram"], t.Select(e => e.Name));
        Assert.Equal((0x401010u, 1), t[0].Trans[0]);
    }

    [Fact]
    public void TacticsTableWithPointersOutsideCodeIsRejected()
    {
        // A tick of 0x900000, and one of 0, both lie outside 0x401000 to 0x402000, so the whole
        // table is refused.
        var table = Entry(Entry(new Bytes(), "tactics init", 0, 0x900000), "road_ram", 1, 0);
        Assert.Null(TacticsTable.Read(Exe(table.ToArray())));
    }

    [Fact] // F13
    public void CockpitLayoutFindsLabelsByName()
    {
        // src and dst lines each open a block, giving two. The line "label bad 1 2" has too few
        // numbers.
        var elt = EltLayout.Parse("src dash.map\nlabel speed 1 2 30 10\ndst cab.map\nlabel fuel 5 6 7 8\nlabel bad 1 2\n");
        Assert.Equal(2, elt.Blocks.Count);
        // Find ignores case and returns the block that holds the label, here cab.map.
        Assert.Equal(("cab.map", new EltLabel("fuel", 5, 6, 7, 8)), elt.Find("FUEL"));
        // fuel is in cab.map, so looking for it in dash.map gives null.
        Assert.Null(elt.FindIn("dash.map", "fuel"));
    }

    [Fact] // F11
    public void PaletteLumaAndPaint()
    {
        var act = new byte[768];
        act[3] = 200; act[4] = 100; act[5] = 50;                 // entry 1 is the brightest
        act[254 * 3] = 255;                                      // shadow entry
        var pal = new Palette(act);
        Assert.Equal(((byte)200, (byte)100, (byte)50), pal[1]);
        // The ramp has 32 rows of 256 entries.
        byte[] ramp = LumaTable.Build(pal, new byte[32 * 256]);
        Assert.Equal(0, ramp[31]);                               // every step maps to entry 0, black
        // (190, 100, 60) is nearest to entry 1's (200, 100, 50).
        Assert.Equal(1, SoftwarePalette.Nearest(pal, 190, 100, 60));
        var paint = CarPaint.FromBytes([1, 3, 1, 255, 0, 0, 0, 0, 255])!;
        Assert.Equal(new CarPaint(new PaintColour(255, 0, 0), new PaintColour(0, 0, 255), PaintFinish.Matte), paint);
        // Writing and reading a sidecar gives back the same paint.
        Assert.Equal(paint, CarSidecar.Read(CarSidecar.Write(paint)));
        Assert.Null(CarPaint.FromBytes([1, 1, 3, 9, 9, 9]));    // finish past 2
    }

    [Fact] // F10
    public void SmackerDecodesTwoFrames()
    {
        // Width 4, height 4, 2 frames, and a positive rate of 100, read as 100 ms per frame, which
        // is 0.1 s.
        var smk = new Bytes().Raw("SMK2").U32(4).U32(4).U32(2).I32(100).U32(0).Zero(28)
            .U32(1).Zero(16).Zero(28).U32(0)                      // trees size 1, sync sizes, audio rates, dummy
            .U32(8).U32(8).U8(1, 1)                               // frame sizes (whole words), palette in both
            .U8(0)                                                // four empty trees
            .U8(1, 63, 0, 0).Zero(4)                              // frame 1: entry 0 red, one mono block
            .U8(1, 0, 63, 0).Zero(4).ToArray();                   // frame 2: entry 0 green
        using var m = new Smacker(new MemoryStream(smk));
        Assert.Equal((4, 4, 2, 0.1), (m.Width, m.Height, m.FrameCount, m.FrameDuration));
        Assert.True(m.NextFrame());
        Assert.Equal(new byte[] { 255, 0, 0 }, m.Palette[..3]);
        Assert.True(m.NextFrame());
        Assert.Equal(new byte[] { 0, 255, 0 }, m.Palette[..3]);
        Assert.All(m.Pixels, p => Assert.Equal(0, p));
        Assert.False(m.NextFrame());
        // 64 zero bytes lack the signature and are rejected.
        Assert.Throws<InvalidDataException>(() => new Smacker(new MemoryStream(new byte[64])));

        // A header tree may leave out a byte tree, and then its closing bit: MMAP has a low byte (0xFF) and no high one.
        var bits = new List<int>();
        // Put appends n bits lowest first, and Tree writes one header tree in that bit order.
        void Put(int v, int n) { for (int i = 0; i < n; i++) bits.Add(v >> i & 1); }
        void Tree(int lo, int hi) { Put(3, 2); Put(lo << 1, 9); Put(0, 1); if (hi < 0) Put(0, 1); else { Put(1, 1); Put(hi << 1, 9); Put(0, 1); } Put(0, 50); }
        // The low-only tree comes first, then a tree with low byte 1 and high byte 5, then two
        // closing zero bits.
        Tree(0xFF, -1); Tree(0x01, 0x05); Put(0, 2);
        // Bits are packed eight to a byte, with bit i of each group at position i.
        byte[] trees = [.. bits.Chunk(8).Select(c => (byte)c.Select((b, i) => b << i).Sum())];
        using var mono = new Smacker(new MemoryStream(new Bytes().Raw("SMK2").U32(4).U32(4).U32(1).I32(100).U32(0).Zero(28)
            .U32((uint)trees.Length).Zero(44).U32(0).U32(0).U8(0).U8(trees).ToArray()));
        Assert.True(mono.NextFrame());
        // The 4 by 4 frame decodes to two rows of 5, then two rows of 1.
        Assert.Equal([5, 5, 5, 5, 5, 5, 5, 5, 1, 1, 1, 1, 1, 1, 1, 1], mono.Pixels);
    }

    [Fact]
    public void MovieWatchDeclaresStallsAndTheEnd()
    {
        var w = new MovieWatch();
        Assert.Equal(MovieStep.Playing, w.Step(0, 0, false, false, false, 0, 10));
        Assert.Equal(MovieStep.NoFirstFrame, w.Step(6, 0, false, false, false, 0, 10));
        Assert.Equal(MovieStep.Over, w.Step(7, 10, true, false, true, 10, 10));
        // A fresh watch given a time of 6 and a frame of -1 reports Stalled.
        Assert.Equal(MovieStep.Stalled, new MovieWatch().Step(6, -1, false, false, true, 3, 10));
    }

    [Fact]
    public void AKeySpecWithNoKeyMakesNoKey()
    {
        // A modifier with no key, or an empty spec, gives -1.
        Assert.Equal(-1, GameKeyMap.ParseKey("Ctrl+"));
        Assert.Equal(-1, GameKeyMap.ParseKey(""));
        // A binding spec with no key leaves action 10 with no key.
        Assert.Null(GameKeyMap.Load("SAVE_SCREEN Control+").KeyOf(10));
    }

    /// <summary>
    /// Always reports one pad in the same state.
    /// </summary>
    sealed class OnePad(PadRaw p) : IPadSource { public IReadOnlyList<PadRaw> Read() => [p]; }

    [Fact] // F12
    public void InputMapBindsAPadAxisToSteering()
    {
        // steer is bound to joystick1 Left/Right with a minus, and throttle_up to the keyboard Up
        // key.
        var table = BindingTable.Parse("steer {\n -joystick1 Left/Right\n}\nthrottle_up {\n +keyboard Up\n}\n");
        var pads = new JoystickBank(new OnePad(new PadRaw(0.5f, 0, 0, 0, 0, 0, 0)));
        pads.Poll(true);
        var axes = new AxisControls(table.Blocks);
        axes.Update(pads, t => t.Channel == "Up");
        // 0.5 squared is 0.25, and 0.25 * 65536 = 16384, negated.
        Assert.Equal(-16384, axes.Steer);                        // 0.5 squared, turned over by the minus
        Assert.Equal(65536, axes.Throttle);                      // the key steps the throttle to full
        Assert.True(axes.Active(pads));
        // Wire halves the steer value, turning -16384 into -8192.
        Assert.Equal(-8192, AxisControls.Wire(axes.Steer));
        var dpad = BindingTable.Parse("SHOW_MAP {\n +joystick1 HatUp\n}\n");
        Assert.True(dpad.PadButtonBound(11));                    // the D-pad's up button is the hat's up
        // The only binding for that button is SHOW_MAP, so excepting SHOW_MAP leaves it unbound.
        Assert.False(dpad.PadButtonBound(11, except: "SHOW_MAP"));
        // A binding made with the shell rule keeps its exclusion list through Write and Parse.
        var map = InputMapFile.Parse(InputMapFile.Write(new Dictionary<string, InputBinding> { ["honk"] = InputMapFile.WithShellRule("honk", "Keyboard", "H") }));
        Assert.Equal(InputMapFile.ShellExclusions, map["honk"].Exclude);
    }

    /// <summary>
    /// Each part record is 116 bytes: three ints, a 32-byte name and a 13-byte definition make 57,
    /// and 59 zeros follow.
    /// </summary>
    static byte[] Part(int type, int state, int cond, string name, string def)
        => new Bytes().I32(type).I32(state).I32(cond).Str(name, 32).Str(def, 13).Zero(116 - 57).ToArray();

    [Fact] // F14
    public void OriginalSavesAreReadFromTheirFolder()
    {
        string dir = Directory.CreateTempSubdirectory("i26save").FullName;
        try
        {
            // Two 64-byte directory entries follow the count. "Gone" points at g2, which has no
            // file, and the single result shows that it is left out.
            File.WriteAllBytes(Path.Combine(dir, "SAVEGAME.DIR"), new Bytes().I32(2)
                .Str("Groove", 32).Str("g1", 16).I32(3).I32(1).I32(2).Zero(4)
                .Str("Gone", 32).Str("g2", 16).Zero(16).ToArray());
            // The garage header is 2244 bytes, with the car name at its start and a part count of
            // 2 at its end.
            var garage = new Bytes().Str("Picard Piranha", 20).Zero(2244 - 20).I32(2).ToArray();
            File.WriteAllBytes(Path.Combine(dir, "g1.cmp"), [.. garage, .. Part(7, 3, 80, "30cal", "gw_30cal.gdf"),
                .. Part(8, 1, 50, "Oil", "sp_oil.xdf"), .. BitConverter.GetBytes(1), .. Part(7, 3, 80, "30cal", "gw_30cal.gdf")]);
            var found = OriginalSaveFolders.Read(dir);
            var (entry, save, error) = Assert.Single(found);
            Assert.Null(error);
            Assert.Equal(("Groove", 3, 2), (entry.Name, entry.Scene, entry.Flags));
            Assert.Equal("Picard Piranha", save!.CarName);
            Assert.Equal([0], save.QueuedInventory());
            // A header followed by only 9 bytes cannot hold the parts and is rejected.
            Assert.Throws<InvalidDataException>(() => OriginalSave.Read([.. garage[..2244], 0, 0, 0, 0, 0, 0, 0, 0, 0]));
        }
        finally { Directory.Delete(dir, true); }
    }
}
