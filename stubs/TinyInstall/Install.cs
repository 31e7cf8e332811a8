// Stand-in: the tiny-install writer. It writes a small install in the original game's formats,
// each worked out from the project's readers and no fuller than they read, with its own plain
// content: flat terrain, box meshes, plain colours, silence.
using System.Numerics;
using static TinyInstall.Fmt;

namespace TinyInstall;

public static class InstallWriter
{
    /// <summary>The five cars the server's benchmark bots drive: file stem, node code, name, colour.</summary>
    static readonly (string Stem, string Code, string Name, (byte, byte, byte) Colour)[] Cars =
    [
        ("vppirna", "PI", "Red box", (200, 40, 40)), ("vcgcour", "CG", "Blue box", (40, 60, 200)),
        ("valepre", "LE", "Green box", (40, 170, 60)), ("vfypony", "FY", "Yellow box", (220, 200, 40)),
        ("vdstag", "DS", "Grey box", (130, 130, 130)),
    ];

    /// <summary>The five cars' art rows in the shell's car sprites (their base-game model ids).</summary>
    static readonly int[] Art = [20, 4, 0, 15, 10];

    /// <summary>The arena's middle: the terrain covers tile cells 1-2 in both directions, 640 units each.</summary>
    public const float Mid = 1280, Ground = 10;

    /// <summary>Writes the install into <paramref name="root"/> (created if needed); <paramref name="nitro"/> writes it
    /// Nitro-flavoured: the archive as nitro.zfs, the exe as nitro.exe, the cars' tables nitscar.def and nitcar.def, and m05.cbt.</summary>
    public static void Write(string root, bool nitro = false)
    {
        Directory.CreateDirectory(root);
        var zfs = new List<(string, byte[])>();
        void Z(string name, byte[] data) => zfs.Add((name, data));
        void Geo(string node, Vector3 lo, Vector3 hi, (byte, byte, byte) c, string texture = "") => Z(node + ".geo", Files.Box(node, lo, hi, c, texture));

        // Cars: .vcf (VCFC, SPEC, WEPN), .vdf (VDFC: name, class +20, mass +48; WLOC wheels, VGEO tree, HLOC
        // hardpoints, VLOC places), .vtf (VTFC). The VGEO tree's detail-5 node (digit 2 '5') is the interior, which only
        // the cockpit assembles; the VLOCs (index, then a transform at +4) are the gauge needles' pivots, 35 the
        // speedometer and 36 the tachometer, and 40 the driver's eye.
        foreach (var (stem, code, name, colour) in Cars)
        {
            string body = code + "11BODY", cab = code + "11CABN", dash = code + "51DASH";
            byte[] vcf = Bwd2(
                Chunk("VCFC", Rec(129, (0, "Stock"), (16, stem + ".vdf"), (29, stem + "1.vtf"),
                    (54, "wauto_0a.wdf"), (67, "null"), (80, "wboxr_0a.wdf"),
                    (93, Enumerable.Repeat(40, 4).SelectMany(BitConverter.GetBytes).ToArray()),
                    (109, Enumerable.Repeat(60, 4).SelectMany(BitConverter.GetBytes).ToArray()))),
                Chunk("SPEC", BitConverter.GetBytes(0)), Chunk("SPEC", BitConverter.GetBytes(0)), Chunk("SPEC", BitConverter.GetBytes(0)),
                Chunk("WEPN", Rec(17, (0, 0u), (4, "gmlight.gdf"))), Chunk("WEPN", Rec(17, (0, 1u), (4, "grkt.gdf"))),
                // The grey box also carries the oil dropper on its rear mount.
                stem == "vdstag" ? Chunk("WEPN", Rec(17, (0, 2u), (4, "goil.gdf"))) : []);
            Z(stem + "1.vcf", vcf);
            // A trip's stock car for mission NN (01-17) is vpptNN.vcf: here the red box for every mission.
            if (stem == "vppirna") for (int m = 1; m <= 17; m++) Z($"vppt{m:00}.vcf", vcf);
            // The cars the choose-vehicle screen offers for mission 17: the red box too.
            if (stem == "vppirna") foreach (string car in new[] { "vcgcourf", "vgoonf", "vstankf", "vhelif" }) Z(car + ".vcf", vcf);
            Z(stem + ".vdf", Bwd2(
                Chunk("VDFC", Rec(77, (0, name), (20, 1u), (48, 1500f))),
                Chunk("WLOC", Wloc()),
                Nodes("VGEO", Node(100, body, "WORLD", [0, 0, 0]), Node(100, cab, body, [0, 0, -0.4f]), Node(100, dash, "WORLD", [0, 0, 0])),
                Chunk("VLOC", Rec(52, (0, 35), (4, Identity), (40, new[] { -0.6f, 1.0f, 0.24f }))),
                Chunk("VLOC", Rec(52, (0, 36), (4, Identity), (40, new[] { -0.2f, 1.0f, 0.24f }))),
                Chunk("VLOC", Rec(52, (0, 40), (4, Identity), (40, new[] { -0.4f, 1.25f, 0f }))),
                Chunk("HLOC", Rec(76, (0, "HPGUNR"), (16, 0u), (20, 1u), (24, 1u), (28, Identity), (64, new[] { 0.45f, 1.3f, 1.6f }))),
                Chunk("HLOC", Rec(76, (0, "HPGUNL"), (16, 1u), (20, 1u), (24, 1u), (28, Identity), (64, new[] { -0.45f, 1.3f, 1.6f }))),
                Chunk("HLOC", Rec(76, (0, "HPDROP"), (16, 2u), (20, 2u), (24, 4u), (28, Yaw(180)), (64, new[] { 0f, 0.5f, -2.4f })))));
            Z(stem + "1.vtf", Bwd2(Chunk("VTFC", Rec(1212, (0, stem + "1"), (13, "Plain")))));
            // The green box's second paint scheme: the cab's faces name tcab.tmt, the VTFC's first .tmt name (+29), which takes
            // the .vtf's first .map, tdark. The first .vtf names none, so there tcab.tmt stands for tcab.map and the cab looks as ever.
            if (stem == "valepre") Z(stem + "2.vtf", Bwd2(Chunk("VTFC", Rec(1212, (0, stem + "2"), (13, "Dark cab"), (29, "tcab.tmt"), (42, "tdark.map")))));
            Geo(body, new(-0.95f, 0.3f, -2.3f), new(0.95f, 1.0f, 2.3f), colour);
            Geo(cab, new(-0.8f, 1.0f, -1.0f), new(0.8f, 1.5f, 0.6f), colour, stem == "valepre" ? "tcab.tmt" : "tcab");
            Geo(dash, new(-0.8f, 0.9f, 0.25f), new(0.8f, 1.12f, 0.45f), (60, 60, 60));
        }
        // The gauge needle every cockpit draws at its pivots: a thin white stick pointing up.
        Geo("needle", new(-0.005f, 0, -0.01f), new(0.005f, 0.08f, 0), (250, 250, 250));
        // The cabs' texture (.map: width, height, palette indices): blank grey.
        Z("tcab.map", [.. BitConverter.GetBytes(8), .. BitConverter.GetBytes(8), .. Enumerable.Repeat((byte)240, 64)]);
        // The green box's second scheme's cab: dark grey (index 43).
        Z("tdark.map", [.. BitConverter.GetBytes(8), .. BitConverter.GetBytes(8), .. Enumerable.Repeat((byte)43, 64)]);
        // The cockpit layout every car falls back to (vpit_1.elt, as EltLayout reads it): a dst block for each panel the
        // instruments draw, and each panel's .map, blank.
        (string Map, int W, int H)[] panels = [("zsy_", 241, 123), ("zcm_", 64, 64), ("zspeedo6", 80, 80), ("ztach6", 80, 80),
            ("zgear101", 213, 30), ("zbks_", 183, 79), ("zbk_", 183, 127), ("zradar", 174, 119), ("zreticle", 32, 32)];
        Z("vpit_1.elt", System.Text.Encoding.ASCII.GetBytes(string.Concat(panels.Select(p => $"dst {p.Map}.map\r\n"))));
        foreach (var (map, w, h) in panels) Z(map + ".map", [.. BitConverter.GetBytes(w), .. BitConverter.GetBytes(h), .. new byte[w * h]]);
        // Wheels: WDFC (name, hit points +40, grip +44, radius +48, code +52) and a WGEO pair each; salvage takes a
        // tyre by the tier letter at +7 of its name and gives it back as wauto_0 with that letter (SalvagePool).
        foreach (var (file, z) in new[] { ("wauto_0a", 1.45f), ("wboxr_0a", -1.45f) })
            Z(file + ".wdf", Bwd2(Chunk("WDFC", Rec(66, (0, "Box tyre"), (40, 50), (44, 1f), (48, 0.35f), (52, file))),
                Nodes("WGEO", Node(100, "TW11RWL", "WORLD", [0.95f, 0.35f, z]), Node(100, "TW11LWL", "WORLD", [-0.95f, 0.35f, z]))));
        Geo("TW11RWL", new(0, -0.35f, -0.35f), new(0.3f, 0.35f, 0.35f), (30, 30, 30));
        Geo("TW11LWL", new(-0.3f, -0.35f, -0.35f), new(0, 0.35f, 0.35f), (30, 30, 30));

        // Weapons: GDFC (see GizmoDef.Read), four gun points (GPOF), GGEO mount geometry; rockets add ORDF and OGEO.
        // The gun's file has a name salvage's table lists.
        byte[] Gdf(string name, uint tier, uint damage, float mass, string code, float life, float rate, float speed, uint kind, uint ammo, float spread, string sound)
            => Rec(164, (0, name), (16, 2u), (20, tier), (44, damage), (48, 100u), (52, mass), (56, code), (70, life), (74, 0f), (78, rate),
                (82, 1u), (86, speed), (90, kind), (94, ammo), (98, spread), (115, sound));
        byte[] Gpof = Chunk("GPOF", Enumerable.Range(0, 4).Select(_ => Rec(48, (0, Identity), (36, new[] { 0f, 0.1f, 0.6f }))).ToArray());
        byte[] Ordf(uint kind, float speed, uint tracer, string[] xdf, string[] wav, float gravity = 0)
            => Chunk("ORDF", Rec(137, (0, kind), (4, speed), (8, gravity), (12, 4u), (16, tracer), (33, xdf[0]), (59, xdf[1]), (85, xdf[2]), (46, wav[0]), (72, wav[1]), (98, wav[2])));
        Z("gmlight.gdf", Bwd2(Chunk("GDFC", Gdf("Box gun", 1, 3, 50, "gmg", 2, 10, 300, 18, 1000, 0.05f, "wmgr1.wav")), Gpof,
            Nodes("GGEO", Node(100, "GMGP11BX", "WORLD", [0, 0, 0])),
            Ordf(18, 300, 240, ["xbulg1.xdf", "xbulc1.xdf", "xbulb1.xdf"], ["wmgr2.wav", "wmgr1.wav", "wmgr2.wav"])));
        Z("grkt.gdf", Bwd2(Chunk("GDFC", Gdf("Box rockets", 2, 60, 80, "grkt", 4, 1, 150, 2, 20, 0, "wmgr2.wav")), Gpof,
            Nodes("GGEO", Node(100, "GRKP11BX", "WORLD", [0, 0, 0])),
            Ordf(2, 150, 0, ["xcarx1.xdf", "xbldx1.xdf", "xbldx1.xdf"], ["vexplode.wav", "vexplode.wav", "vexplode.wav"]),
            Nodes("OGEO", Node(100, "GRKO11RK", "WORLD", [0, 0, 0]))));
        // The oil dropper: its rounds fall behind the car and lie on the ground as slicks (kind 12) for 15 s.
        Z("goil.gdf", Bwd2(Chunk("GDFC", Gdf("Box oil", 1, 0, 40, "goil", 15, 2, 4, 12, 20, 0, "wmgr1.wav")), Gpof,
            Nodes("GGEO", Node(100, "GOLP11BX", "WORLD", [0, 0, 0])),
            Ordf(12, 4, 0, ["", "", ""], ["tskid1.wav", "tskid1.wav", "tskid1.wav"], 9.8f),
            Nodes("OGEO", Node(100, "GOLO11SL", "WORLD", [0, 0, 0]))));
        Geo("GOLP11BX", new(-0.2f, -0.1f, -0.2f), new(0.2f, 0.1f, 0.2f), (40, 40, 40));
        Geo("GOLO11SL", new(-1, 0, -1), new(1, 0.02f, 1), (20, 20, 20));
        Geo("GMGP11BX", new(-0.1f, -0.1f, -0.3f), new(0.1f, 0.1f, 0.5f), (60, 60, 60));
        Geo("GRKP11BX", new(-0.2f, -0.2f, -0.4f), new(0.2f, 0.2f, 0.5f), (90, 90, 60));
        Geo("GRKO11RK", new(-0.08f, -0.08f, -0.4f), new(0.08f, 0.08f, 0.4f), (230, 230, 230));

        // Effects: XDFC (frames, life +24; splash damage +28 and radius +32 left 0) and one XGEO card.
        foreach (string file in new[] { "xcarx1", "xbldx1", "xcars1", "xbulg1", "xbulc1", "xbulb1" })
            Z(file + ".xdf", Bwd2(Chunk("XDFC", Rec(40, (0, 4u), (24, 0.6f))), Nodes("XGEO", Node(100, "XFIREBAL", "WORLD", [0, 0, 0]))));
        Geo("XFIREBAL", new(-1, -1, -0.05f), new(1, 1, 0.05f), (250, 150, 30));

        // A structure: SDFC (name, explosion +44, sound +57) and one SGEO part with its hit points.
        Z("tbox.sdf", Bwd2(Chunk("SDFC", Rec(70, (0, "Box house"), (44, "xbldx1.xdf"), (57, "vexplode.wav"))),
            Nodes("SGEO", Node(120, "BX1_BODY", "WORLD", [0, 0, 0], type: 2, hp: 400))));
        Geo("BX1_BODY", new(-6, 0, -6), new(6, 7, 6), (160, 150, 130));
        // The CTF arena's flags a1flag1/a1flag2 (red, blue): a structure each, one pole standing at its home.
        foreach (var (n, c) in new[] { (1, ((byte)200, (byte)40, (byte)40)), (2, ((byte)40, (byte)60, (byte)200)) })
        {
            Z($"a1flag{n}.sdf", Bwd2(Chunk("SDFC", Rec(70, (0, "Box flag"))), Nodes("SGEO", Node(120, $"A1FLAG{n}", "WORLD", [0, 0, 0], type: 2, hp: 1000))));
            Geo($"A1FLAG{n}", new(-0.1f, 0, -0.1f), new(0.1f, 4, 0.1f), c);
        }
        // A bridge piece for the editor's bridge tool (a "be" structure of type 12, 10 m wide, 20 m long, a low deck).
        Z("bebridga.sdf", Bwd2(Chunk("SDFC", Rec(70, (0, "Box bridge"), (44, "xbldx1.xdf"), (57, "vexplode.wav"))),
            Nodes("SGEO", Node(120, "BEA_DECK", "WORLD", [0, 0, 0], type: 2, hp: 2000))));
        Geo("BEA_DECK", new(-5, 0, -10), new(5, 1, 10), (120, 120, 120));
        // A tunnel piece for the road tool's tunnels: a "be" structure, a 20 m hill with a "_TUN" band the road runs through.
        Z("betunnl1.sdf", Bwd2(Chunk("SDFC", Rec(70, (0, "Box tunnel"), (44, "xbldx1.xdf"), (57, "vexplode.wav"))),
            Nodes("SGEO", Node(120, "BET_HILL", "WORLD", [0, 0, 0], type: 2, hp: 3000), Node(120, "BET_TUN", "BET_HILL", [0, 0, 0], type: 2, hp: 3000))));
        Geo("BET_HILL", new(-10, 0, -10), new(10, 8, 10), (110, 100, 80));
        Geo("BET_TUN", new(-4, 0, -10), new(4, 5, 10), (40, 40, 40));
        // The pieces the editor's junctions and road ends lay on a plain road (T, X, the cap's strip and cap, the
        // turn-around): a flat slab of the piece's footprint (width, length) from its corner.
        foreach (var (piece, w, l) in new[] { ("ita21_1", 10, 10), ("ixa21_1", 10, 10), ("ija2171", 10, 20), ("ijd27t1", 10, 10), ("ica21_1", 20, 20) })
        {
            Z(piece + ".sdf", Bwd2(Chunk("SDFC", Rec(70, (0, "Box crossing"))), Nodes("SGEO", Node(120, piece.ToUpperInvariant(), "WORLD", [0, 0, 0], type: 2, hp: 1000))));
            Geo(piece.ToUpperInvariant(), new(0, 0, 0), new(w, 0.05f, l), (70, 70, 70));
        }

        // Parts table: tables of 16-byte names, then ENGN/BRAK (hit points, mass +8, code +12) and SUSP (mass +12, code +16);
        // the codes are the names salvage gives these parts.
        byte[] Names(string tag, string name) => Chunk(tag, BitConverter.GetBytes(1), Rec(16, (0, name)));
        Z("compnent.cdf", Bwd2(Names("NTBL", "Box engine"), Names("BTBL", "Box brakes"), Names("STBL", "Box springs"),
            Chunk("ENGN", Rec(32, (0, 150), (8, 150f), (12, "eng01"))), Chunk("BRAK", Rec(32, (0, 100), (8, 20f), (12, "bra01"))),
            Chunk("SUSP", Rec(32, (0, 100), (12, 40f), (16, "sus01")))));

        Z("tiny.act", Files.Palette());
        // Sounds the simulation names (engine 0's loop and horn, tyres, hits, radio), all silent.
        foreach (string w in new[] { "vexplode", "wmgr1", "wmgr2", "eng0", "horn0", "h45ch", "hssr1", "hssr2", "wempty", "cjamm", "bnitro",
            "tflat", "tturn1", "tturn2", "tturn3", "tturn4", "tskid1", "tskid2", "tskid3", "tskid4", "vcddirt", "vcdsand", "vcdgrav",
            "fdmg1", "cnote", "cmike", "clockon", "cammo" }) Z(w + ".wav", Files.Wav());

        File.WriteAllBytes(Path.Combine(root, nitro ? "nitro.zfs" : "I76.ZFS"), Files.Zfs(zfs));
        // The mission music (CdMusic): track 2, which a mission naming no track this install has plays.
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "music")).FullName, "2.mp3"), Files.Mp3());
        File.WriteAllBytes(Path.Combine(root, nitro ? "nitro.exe" : "i76.exe"), Tactics.Exe());
        // Nitro's scenario and melee cars (CarTable.Parse): a count, then 28-byte rows of art id, variants, stock variants,
        // stem; the same five in both.
        if (nitro) foreach (string def in new[] { "nitscar.def", "nitcar.def" }) File.WriteAllBytes(Path.Combine(root, def),
            [.. BitConverter.GetBytes(Cars.Length), .. Cars.SelectMany((c, i) => Rec(28, (0, Art[i]), (4, 1), (8, 1), (12, c.Stem)))]);
        string miss = Directory.CreateDirectory(Path.Combine(root, "miss16")).FullName;
        File.WriteAllBytes(Path.Combine(miss, "tiny.ter"), Terrain());
        // m05, and a copy as m01, the multiplayer menu's first arena; Nitro's melee and multiplayer lists take .cbt arenas
        // (and .lvl levels): m05 again as m05.cbt.
        byte[] flats = Mission("Tiny Flats", Arena(), null, "");
        foreach (string arena in nitro ? new[] { "m05.msn", "m01.msn", "m05.cbt" } : ["m05.msn", "m01.msn"])
            File.WriteAllBytes(Path.Combine(miss, arena), flats);
        File.WriteAllBytes(Path.Combine(miss, "c01.cf2"), Mission("Tiny Flags", FlagArena(), null, ""));
        // The trip's missions t01-t17 (the trip router walks them to the choose-vehicle screen at 17): one map.
        byte[] trip = Mission("Tiny Trip", Trip(), Script(), "tbrief.smk");
        for (int m = 1; m <= 17; m++) File.WriteAllBytes(Path.Combine(miss, $"t{m:00}.msn"), trip);
        File.WriteAllBytes(Path.Combine(miss, "a01.msn"), Mission("Tiny Training", Trip(), Script(), "tbrief.smk"));
        Shell.Write(root, nitro);
    }

    /// <summary>The body's wheel mounts (WLOC): six 56-byte slots, a transform at +4 each; slots 0/1 front right/left,
    /// 2/3 the middle pair (none here: zero), 4/5 rear right/left. +X is right, +Z forward.</summary>
    static byte[] Wloc() => Rec(336, [.. new[] { (0, 0.95f, 1.45f), (1, -0.95f, 1.45f), (4, 0.95f, -1.45f), (5, -0.95f, -1.45f) }
        .SelectMany(w => new (int, object)[] { (w.Item1 * 56 + 4, Identity), (w.Item1 * 56 + 40, new[] { w.Item2, 0.35f, w.Item3 }) })]);

    /// <summary>One .ter tile: 128x128 u16 samples, height in the low 12 bits (100 = 10 units), surface 0.</summary>
    static byte[] Terrain() => Enumerable.Repeat(BitConverter.GetBytes((ushort)(Ground * 10)), 128 * 128).SelectMany(x => x).ToArray();

    /// <summary>A mission (.msn): WDEF/WRLD world settings, TDEF with ZONE (terrain name) and ZMAP (tile count and
    /// the 80x80 tile grid), ODEF with one OBJ per placed object, empty RDEF and LDEF, ADEF with the FSM script when there is one.</summary>
    static byte[] Mission(string title, IEnumerable<byte[]> objects, byte[]? fsm, string briefing)
    {
        // WRLD: CD track, 13-byte names from +4 (briefing movie +4, palette +30), hour +147, eight 20-byte surfaces
        // from +151, arena name +315.
        var wrld = new Buf().I(1).S(briefing, 13).S("", 13).S("tiny.act", 13).S("", 104).I(12);
        for (int i = 0; i < 8; i++) wrld.F(1.9f, 0.03f, 0, 0).I(0);
        wrld.I(0).S(title, 16);
        var zmap = new byte[1 + 6400];
        zmap[0] = 1;
        Array.Fill(zmap, (byte)0xFF, 1, 6400);
        foreach (int cell in new[] { 81, 82, 161, 162 }) zmap[1 + cell] = 0;
        var chunks = new List<byte[]>
        {
            Chunk("WDEF", Chunk("WRLD", wrld.Bytes)),
            Chunk("TDEF", Chunk("ZONE", Rec(14, (1, "tiny.ter"))), Chunk("ZMAP", zmap)),
            // No roads or lines, but their containers stand, as in every shipped map, for the editor to add to.
            Chunk("RDEF", Chunk("RREV", BitConverter.GetBytes(1)), Chunk("EXIT")),
            Chunk("ODEF", objects.Select(o => Chunk("OBJ", o)).ToArray()),
            Chunk("LDEF", Chunk("LREV", BitConverter.GetBytes(1)), Chunk("EXIT")),
        };
        if (fsm is not null) chunks.Add(Chunk("ADEF", Chunk("FSM", fsm)));
        return Bwd2(chunks);
    }

    /// <summary>A placed object (OBJ): 8-byte name, rotation at 8, position at 44, object type at 92, flags at 96
    /// (16 = the player; team in bits 16-18).</summary>
    static byte[] Obj(string name, float x, float z, uint type, uint flags = 0, double yaw = 0)
        => Rec(100, (0, name), (8, Yaw(yaw)), (44, new[] { Mid + x, Ground, Mid + z }), (92, type), (96, flags));

    /// <summary>The melee arena m05: eight spawn points round the middle, two regeneration points, four houses.</summary>
    static IEnumerable<byte[]> Arena()
    {
        for (int i = 0; i < 8; i++)
        {
            double a = i * 45;
            yield return Obj("spawn", 150 * (float)Math.Sin(a * Math.PI / 180), 150 * (float)Math.Cos(a * Math.PI / 180), 1, yaw: a + 180);
        }
        yield return Obj("regen", 0, 40, 1);
        yield return Obj("regen", 0, -40, 1);
        foreach (var (x, z) in new[] { (60f, 60f), (-60f, 60f), (60f, -60f), (-60f, -60f) }) yield return Obj("tbox", x, z, 11);
    }

    /// <summary>The CTF arena c01 (.cf2: a two-team capture the flag): each team's four spawn points (#spawn1, #spawn2)
    /// and flag (a1flag1, a1flag2, object type 2) at its own end, two regeneration points, four houses.</summary>
    static IEnumerable<byte[]> FlagArena()
    {
        foreach (var (team, z, yaw) in new[] { (1, -150f, 0.0), (2, 150f, 180.0) })
        {
            for (int i = 0; i < 4; i++) yield return Obj($"#spawn{team}", -45 + 30 * i, z, 1, yaw: yaw);
            yield return Obj($"a1flag{team}", 0, z * 1.2f, 2);
        }
        foreach (var o in Arena().Skip(8)) yield return o;
    }

    /// <summary>The trip and co-op missions: the player's car, one enemy car, two houses.</summary>
    static IEnumerable<byte[]> Trip() =>
    [
        Obj("vppirna1", 0, -100, 1, 0x10010), Obj("vcgcour1", 0, 100, 1, 0x20000, 180),
        Obj("tbox", 50, 0, 11), Obj("tbox", -50, 0, 11),
    ];

    /// <summary>The FSM payload as MissionFile.ReadFsmProgram reads it: counted tables of 40-byte prototype names,
    /// 48-byte actors (40-byte label, the object's 8 name bytes), 40-byte sounds, paths (40-byte name, count,
    /// points), threads (start pc, argument count, 40 argument cells), the int data, then (opcode, arg) code.
    /// One thread that yields forever (opcode 10 jumps to 0), the two cars as actors, one path round the middle.</summary>
    static byte[] Script()
    {
        var b = new Buf().I(0);
        b.I(2).S("player", 40).S("vppirna1", 8).S("enemy", 40).S("vcgcour1", 8);
        b.I(0);
        b.I(1).S("loop", 40).I(4);
        foreach (var (x, z) in new[] { (-100f, -100f), (100f, -100f), (100f, 100f), (-100f, 100f) }) b.F(Mid + x, Ground, Mid + z);
        b.I(1).I(0).I(0).Zero(160);
        b.I(0);
        b.I(1).I(10).I(0);
        return b.Bytes;
    }
}
