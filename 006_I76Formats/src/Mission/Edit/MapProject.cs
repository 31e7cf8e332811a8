using System.Numerics;
using System.Text.RegularExpressions;
using I76.Formats.Vfs;

namespace I76.Formats.Mission.Edit;

using I76.Formats.Assembly;

/// <summary>
/// One piece of road as the designer's prefs list it - comma_LeftEdge, comma_RightEdge
/// and comma_ZPos (BRIEF V.2.13): two corner points and the height of the line between
/// them.
/// <para>The 24 bytes are bound verbatim and never re-derived: the check of the edit is
/// that the game reads back exactly what was pressed.</para>
/// </summary>
public sealed class RoadEditPoint
{
    /// <summary>
    /// Every piece is exactly this many bytes; Read, ToPayload and the offsets below all step by
    /// it.
    /// </summary>
    public const int Size = 24;

    /// <summary>The 24 bytes as they were bound or typed.</summary>
    public byte[] Raw { get; }

    public RoadEditPoint(byte[] raw)
    {
        // Any other length would throw the float offsets out, so a short or long buffer is refused
        // here and not padded.
        if (raw.Length != Size) throw new ArgumentException("24 bytes");
        // The array is kept as passed, not copied, so a caller that changes it later changes this
        // piece too.
        Raw = raw;
    }

    /// <summary>
    /// A piece made between two corners: its height from both.
    /// </summary>
    public RoadEditPoint(Vector2 left, Vector2 right) : this(new byte[Size])
    {
        // The bytes start as zeros, so Flag stays 0, the value every shipped road has.
        Left = left;
        Right = right;
        // For example, corners at Y 10 and Y 30 give a height of 20.
        CentreZ = (left.Y + right.Y) / 2f;
    }

    /// <summary>
    /// The X of a corner sits at one offset and its Y eight bytes on, with the height word (offset
    /// 4) and Flag (offset 16) in between.
    /// </summary>
    public Vector2 Left  { get => new(Bin.F32(Raw, 0), Bin.F32(Raw, 8));  set { Put(0, value.X); Put(8, value.Y); } }
    public Vector2 Right { get => new(Bin.F32(Raw, 12), Bin.F32(Raw, 20)); set { Put(12, value.X); Put(20, value.Y); } }
    /// <summary>The height of the line between the corners, in world units.</summary>
    public float CentreZ { get => Bin.F32(Raw, 4); set => Put(4, value); }
    /// <summary>
    /// The fifth word bound with the piece - 0 on every road the game ships, so what a
    /// designer changes here is recorded rather than guessed at.
    /// </summary>
    public int Flag { get => Bin.I32(Raw, 16); set => BitConverter.TryWriteBytes(Raw.AsSpan(16), value); }

    /// <summary>The middle of the line between the corners - where a click on the piece means it.</summary>
    public Vector2 Centre => (Left + Right) / 2f;

    /// <summary>
    /// Slides the piece without turning it or stretching it - the height moves with
    /// the line's middle, which a road crossing it must count as its own again.
    /// </summary>
    public void Move(Vector2 delta)
    {
        Left += delta;
        Right += delta;
        // Recomputed from the moved corners so the height keeps following the Y of the line's
        // middle.
        CentreZ = (Left.Y + Right.Y) / 2f;
    }

    /// <summary>Slides the piece so its middle is where the cursor is.</summary>
    public void MoveTo(Vector2 centre) => Move(centre - Centre);

    /// <summary>
    /// Copies the bytes, so a clone can be edited without touching the original.
    /// </summary>
    public RoadEditPoint Clone() => new((byte[])Raw.Clone());

    private void Put(int at, float v) => BitConverter.TryWriteBytes(Raw.AsSpan(at), v);
}

/// <summary>
/// One road as the designer edits it: a tag, how many pieces it has and the pieces
/// themselves. What is past the declared count - none of the shipped roads has more
/// bytes than 8 + 24 * count - comes back in Tail untouched.
/// </summary>
public sealed class RoadEdit
{
    /// <summary>The 4 little-endian bytes the road leads with - a road's tag.</summary>
    public uint Kind { get; set; }
    public List<RoadEditPoint> Points { get; }
    public byte[] Tail { get; set; } = Array.Empty<byte>();

    // the counter as the file bound it and the payload this one is bound to - one of ours
    // writes the count that works, and the lie goes with the file
    private uint _declared;
    private int _read = -1;

    public RoadEdit(uint kind, List<RoadEditPoint> points)
    {
        Kind = kind;
        Points = points;
    }

    internal static RoadEdit Read(byte[] b)
    {
        var kind = Bin.U32(b, 0);
        var declared = Bin.U32(b, 4);
        // The file's count is trusted only as far as the payload has whole pieces. For example, 60
        // bytes hold (60 - 8) / 24 = 2 pieces, even if 5 are declared.
        var n = (int)Math.Min(declared, (uint)((b.Length - 8) / RoadEditPoint.Size));
        var points = new List<RoadEditPoint>(n);
        for (int i = 0; i < n; i++)
            points.Add(new RoadEditPoint(b.AsSpan(8 + i * RoadEditPoint.Size, RoadEditPoint.Size).ToArray()));
        // Whatever follows the pieces read, including any partial piece, is kept byte for byte.
        var tail = b.AsSpan(8 + n * RoadEditPoint.Size).ToArray();
        // Remembering the declared and read counts lets an unedited road write back its original
        // count.
        return new RoadEdit(kind, points) { Tail = tail, _declared = declared, _read = n };
    }

    internal byte[] ToPayload()
    {
        // If Points or Tail changed since Read, the size follows them, not the original length.
        var b = new byte[8 + Points.Count * RoadEditPoint.Size + Tail.Length];
        BitConverter.TryWriteBytes(b.AsSpan(0), Kind);
        // While the piece count is unchanged, the original declared count goes back out, even one
        // the payload could not hold. Once pieces are added or removed, the real count is written
        // instead.
        BitConverter.TryWriteBytes(b.AsSpan(4), (uint)(Points.Count == _read ? (int)_declared : Points.Count));
        for (int i = 0; i < Points.Count; i++)
            Points[i].Raw.CopyTo(b, 8 + i * RoadEditPoint.Size);
        Tail.CopyTo(b, 8 + Points.Count * RoadEditPoint.Size);
        return b;
    }

    /// <summary>
    /// _declared and _read are left at their defaults here, so a clone always writes its real piece
    /// count.
    /// </summary>
    public RoadEdit Clone() => new(Kind, Points.Select(p => p.Clone()).ToList()) { Tail = (byte[])Tail.Clone() };

    /// <summary>The road as driven: its pieces from one end to the other.</summary>
    public float Length()
    {
        float l = 0;
        // Zero or one piece gives 0. The length is measured between piece middles, not corners.
        for (int i = 1; i < Points.Count; i++)
            l += Vector2.Distance(Points[i - 1].Centre, Points[i].Centre);
        return l;
    }
}

/// <summary>
/// One DEF line as the designer edits it: a 100-byte header whose first eight bytes are
/// the line's name, then a point count, the points and whatever follows them. Only the
/// name and the points are taken apart; the rest of the header stays verbatim.
/// <para>Each point is three floats - 12 bytes.</para>
/// </summary>
public sealed class LineEdit
{
    public byte[] Header { get; }
    public List<Vector3> Points { get; }
    public byte[] Tail { get; set; } = Array.Empty<byte>();

    // the counter as the file bound it and the payload this one is bound to - one of ours
    // writes the count that works, and the lie goes with the file
    private uint _declared;
    private int _read = -1;

    public LineEdit(byte[] header, List<Vector3> points)
    {
        Header = header;
        Points = points;
    }

    /// <summary>
    /// The eight letters of the line's name as the file spells them - on some lines a
    /// character has the top bit set, like the markers' letters. Shorter names are
    /// padded with zeros, and each byte's top bit keeps whatever it had.
    /// </summary>
    public string Name
    {
        get
        {
            var bytes = new byte[8];
            // The top bit is masked off for reading only; Header keeps it.
            for (int i = 0; i < 8; i++) bytes[i] = (byte)(Header[i] & 0x7F);
            // For example, "ROAD1" padded with zeros reads back as "ROAD1".
            return Bin.CStr(bytes);
        }
        set
        {
            if (value.Length > 8) throw new ArgumentException("1-8 characters");
            for (int i = 0; i < 8; i++)
                Header[i] = (byte)((Header[i] & 0x80) | (i < value.Length ? value[i] : 0));
        }
    }

    /// <summary>Null when the DEF line is shorter than the header and point count it should carry.</summary>
    internal static LineEdit? Read(byte[] p)
    {
        // 100 header bytes plus the 4-byte count are the least a line can be.
        if (p.Length < 104) return null;
        const int tailCount = 100 + 4;
        var declared = Bin.U32(p, 100);
        // As with roads, the count is capped at the whole 12-byte points present.
        var n = (int)Math.Min(declared, (uint)((p.Length - tailCount) / 12));
        var pts = new List<Vector3>(n);
        for (int i = 0; i < n; i++)
            pts.Add(new Vector3(Bin.F32(p, 104 + 12 * i), Bin.F32(p, 108 + 12 * i), Bin.F32(p, 112 + 12 * i)));
        // The header is copied out of p, so renaming the line does not write into the source
        // array.
        return new LineEdit(p[..100], pts) { Tail = p.AsSpan(tailCount + n * 12).ToArray(), _declared = declared, _read = n };
    }

    internal byte[] ToPayload()
    {
        // An unchanged point count writes the file's original count back, so an untouched line
        // saves as it was read.
        var count = Points.Count == _read ? (int)_declared : Points.Count;
        var b = new byte[104 + Points.Count * 12 + Tail.Length];
        Header.CopyTo(b, 0);
        BitConverter.TryWriteBytes(b.AsSpan(100), (uint)count);
        for (int i = 0; i < Points.Count; i++)
        {
            BitConverter.TryWriteBytes(b.AsSpan(104 + 12 * i), Points[i].X);
            BitConverter.TryWriteBytes(b.AsSpan(108 + 12 * i), Points[i].Y);
            BitConverter.TryWriteBytes(b.AsSpan(112 + 12 * i), Points[i].Z);
        }
        Tail.CopyTo(b, 104 + Points.Count * 12);
        return b;
    }
}

/// <summary>
/// A mission + its terrain, openable and savable together. Parsing holds the complete
/// chunk tree (<see cref="MapDocument"/>, <see cref="BwdTree"/>) so that re-saving
/// emits the original bytes wherever no node was changed: routine data saves losslessly,
/// only the road chunks the designer explicitly edits get rebuilt.
/// </summary>
public sealed class MapProject
{
    /// <summary>
    /// The longest map name the game loads: 8 letters, digits or underscores.
    /// </summary>
    public const int MaxStem = 8;
    /// <summary>
    /// Anchored and culture-invariant, so one to eight characters of exactly this ASCII set match
    /// and nothing else.
    /// </summary>
    static readonly Regex StemRx = new($"^[A-Za-z0-9_]{{1,{MaxStem}}}$", RegexOptions.CultureInvariant);

    public string Name { get; private set; }
    public string Extension { get; private set; }
    public MapDocument Mission { get; }
    public TerrainTiles Terrain { get; }

    public string MissionFileName => Name + Extension;
    /// <summary>
    /// A mission without a terrain reference falls back to its own name plus .ter.
    /// </summary>
    public string TerrainFileName => Mission.TerrainName ?? Name + ".ter";

    public MapProject(string name, string extension, MapDocument mission, TerrainTiles terrain)
    {
        Name = name;
        Extension = extension;
        Mission = mission;
        Terrain = terrain;
    }

    public static bool IsValidStem(string name) => StemRx.IsMatch(name);

    /// <summary>Open a mission file; its terrain is read from the same folder.</summary>
    public static MapProject Load(string missionPath, GameInstall? install = null, string? terrainPath = null)
    {
        var missionBytes = File.ReadAllBytes(missionPath);
        var mission = MapDocument.Parse(missionBytes);
        if (terrainPath == null)
        {
            var file = new MissionFile(missionPath, missionBytes);
            // The install's own lookup goes first; the mission's folder is searched only when it
            // gives no answer.
            terrainPath = install == null ? null : MissionWorld.FindTerrain(install, file);
            if (terrainPath == null)
            {
                var dir = Path.GetDirectoryName(Path.GetFullPath(missionPath))!;
                // what the file names first, else the stem's sibling
                foreach (var wanted in new[] { mission.TerrainName, file.Name + ".ter" }.OfType<string>())
                {
                    // Names are compared case-insensitively, so a file named either way is found,
                    // even on case-sensitive disks.
                    var hit = Directory.EnumerateFiles(dir).FirstOrDefault(p =>
                        string.Equals(Path.GetFileName(p), wanted, StringComparison.OrdinalIgnoreCase));
                    if (hit != null) { terrainPath = hit; break; }
                }
            }
        }
        if (terrainPath == null)
            throw new FileNotFoundException(
                $"the terrain of {Path.GetFileName(missionPath)} ({mission.TerrainName}) was not found");

        // A missing terrain has already thrown above, so a project is never opened without one.
        return Open(Path.GetFileNameWithoutExtension(missionPath), Path.GetExtension(missionPath),
            mission, File.ReadAllBytes(terrainPath));
    }

    /// <summary>Open a shipped map (expansion overrides win) for editing.</summary>
    public static MapProject Load(GameInstall install, string arena)
    {
        var path = install.FindMission(arena)
                   ?? throw new FileNotFoundException($"no map '{arena}' in the install");
        return Load(path, install);
    }

    public static MapProject Open(string name, string extension, MapDocument mission, byte[] ter) =>
        new(name, extension, mission, new TerrainTiles(ter, mission.TileCount, mission.Zmap));

    /// <summary>Serialize terrain then mission (tile count synchronised first).</summary>
    public IReadOnlyDictionary<string, byte[]> ToFiles()
    {
        // The mission's tile count is set from the terrain before serialising; a byte holds at
        // most 255.
        Mission.TileCount = (byte)Terrain.TileCount;
        // The dictionary ignores case, so a terrain name that differs from the mission's only in
        // case still gives two entries only if the names really differ.
        return new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
        {
            [TerrainFileName] = Terrain.ToBytes(),
            [MissionFileName] = Mission.ToBytes(),
        };
    }

    /// <summary>Write next to the game CDs.</summary>
    public IReadOnlyList<string> SaveTo(string dir)
    {
        // Checked before any folder or file is made, so a bad name writes nothing.
        if (!IsValidStem(Name)) throw new InvalidOperationException($"map name '{Name}': 1-{MaxStem} letters, digits and underscores");
        if (Path.GetFileName(TerrainFileName) != TerrainFileName) throw new InvalidOperationException($"file name '{TerrainFileName}' is not a plain name");
        Directory.CreateDirectory(dir);
        var written = new List<string>();
        foreach (var (fileName, data) in ToFiles())
        {
            var path = Path.Combine(dir, fileName);
            File.WriteAllBytes(path, data);
            written.Add(path);
        }
        return written;
    }

    /// <summary>Write a mod-consumable addon overlay folder.</summary>
    public IReadOnlyList<string> SaveToAddon(GameInstall install) =>
        SaveTo(install.AddonDir ?? throw new DirectoryNotFoundException("the install has no addon folder"));

    /// <summary>
    /// Start from an existing map (its tile plan and textures) renamed as <paramref name="newName"/>,
    /// optionally with a new display name and a new mission <paramref name="extension"/>; a terrain
    /// reference in the mission follows the new name.
    /// </summary>
    public MapProject CloneAs(string newName, string? displayName = null, string? extension = null)
    {
        if (!IsValidStem(newName)) throw new ArgumentException($"map name '{newName}': 1-{MaxStem} letters, digits and underscores");
        var ext = (extension ?? Extension).ToLowerInvariant();
        if (!GameInstall.MissionExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException($"'{ext}' is not a mission extension");
        // The copy is made by serialising and re-parsing, so the clone shares no objects with this
        // project.
        var files = ToFiles();
        var mission = MapDocument.Parse(files[MissionFileName]);
        // Only a mission that names a terrain has it renamed; one without keeps falling back to
        // its own name.
        if (mission.TerrainName != null) mission.TerrainName = newName + ".ter";
        if (displayName != null) mission.ArenaName = displayName;
        return Open(newName, ext, mission, files[TerrainFileName]);
    }

    /// <summary>
    /// A blank playable map: a flat world spanning <paramref name="tilesWide"/> x
    /// <paramref name="tilesHigh"/> tiles placed at <paramref name="row"/>, <paramref name="col"/>
    /// of the grid, no roads or lines. The model is a rebuilt copy of a shipped tree's general
    /// chunks, so every field the loader reads is present and plausible.
    /// </summary>
    public static MapProject CreateBlank(string name, string displayName, string extension = ".cbt",
        int tilesWide = 2, int tilesHigh = 2, int height = 100, int row = 72, int col = 4)
    {
        if (!IsValidStem(name)) throw new ArgumentException($"map name '{name}': 1-{MaxStem} letters, digits and underscores");
        if (!GameInstall.MissionExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException($"'{extension}' is not a mission extension");
        // The product is capped at 254 because the tile index is a byte and 0xFF marks an empty
        // cell in ZMAP.
        if (tilesWide < 1 || tilesHigh < 1 || tilesWide * tilesHigh > 254 ||
            col < 0 || row < 0 || col + tilesWide > 80 || row + tilesHigh > 80)
            throw new ArgumentException("tiles do not fit the 80x80 grid");

        BwdNode U32(string tag, uint v) => new(tag, BitConverter.GetBytes(v));
        BwdNode Exit() => new("EXIT", Array.Empty<byte>());
        BwdNode Box(string tag, params BwdNode[] kids) => new(tag, kids.ToList());

        // a shipped flat-zone world's WRLD
        var wrld = Convert.FromHexString(DefaultWrld);
        // The length check guards against an edited DefaultWrld before it is built into the tree.
        if (wrld.Length != 331) throw new InvalidOperationException("default WRLD");
        var zone = new byte[14];
        zone[0] = 0xFF;                                       // "index byte 1", a uniform-zone record
        // 80 * 80 cells plus one leading byte; every cell starts as 0xFF, meaning no tile.
        var zmap = new byte[80 * 80 + 1];
        zmap.AsSpan(1, 80 * 80).Fill(0xFF);
        // the shipped flat-zone world's tree, rebuilt with its own numbers
        List<BwdNode> general =
        [
            new("BWD2", Array.Empty<byte>()), U32("REV\0", 2),
            Box("WDEF", U32("WREV", 9), new BwdNode("WRLD", wrld), Exit()),
            Box("TDEF", U32("TREV", 4), new BwdNode("ZMAP", zmap), new BwdNode("ZONE", zone), Exit(), Exit()),
            Box("RDEF", U32("RREV", 1), Exit(), Exit(), Exit(), Exit()),
            Box("ODEF", U32("OREV", 3), Exit()),
            Box("LDEF", U32("LREV", 1), Exit()),
            Box("ADEF", U32("AREV", 1), new BwdNode("FSM\0", Array.Empty<byte>()), Exit()),
            Exit(),
        ];
        var doc = new MapDocument(new BwdTree(general, null)) { TerrainName = name + ".ter", ArenaName = displayName };

        int tile = 0;
        for (int r = 0; r < tilesHigh; r++)
            for (int c = 0; c < tilesWide; c++)
                doc.Zmap[(row + r) * 80 + col + c] = (byte)tile++;
        doc.TileCount = (byte)tile;

        // every vertex at the same height, so the world drives and is shot on a flat plain
        var ter = new byte[tile * 128 * 128 * 2];
        // Any height is clamped into 0-4095 before it is stored.
        var h = (ushort)Math.Clamp(height, 0, 4095);
        for (int v = 0; v < ter.Length / 2; v++) BitConverter.TryWriteBytes(ter.AsSpan(v * 2), h);

        // the model above is built from BwdNode, so it carries no source bytes - serialize
        // and re-parse so load-time strictness checks (ADEF, SceneSet...) treat it as loaded data
        return Open(name, extension, MapDocument.Parse(doc.ToBytes()), ter);
    }

    // ---- measurement ----

    /// <summary>The terrain sample a world coordinate falls on.</summary>
    public static int SampleOf(double world) => MissionWorld.ToSample(world);

    /// <summary>The height of the ground at this world position, in world units.</summary>
    public double? HeightAt(double x, double z) =>
        Terrain.Height(SampleOf(x), SampleOf(z)) is { } h ? h * 0.1 : null;

    /// <summary>The whole built-up area, as world units: x0, z0, x1, z1.</summary>
    public Vector4 WorldBounds()
    {
        var (r0, r1, c0, c1) = Terrain.Bounds();
        const float tile = 640f;
        // Each tile is 640 world units wide. The +1 makes the far edge include the last row and
        // column.
        return new Vector4(c0 * tile, r0 * tile, (c1 + 1) * tile, (r1 + 1) * tile);
    }

    // A shipped flat-zone world's WRLD chunk, used unchanged for a blank map.
    const string DefaultWrld =
        "0a00000000000000000000000000000000000000000000000000000000007031385f31362e6163740000007031382e4c554d0000000000007031382e54424c0000000000006d30312e6e70740000000000006e6b5f36636c64622e6d6170006e677363726e67322e5344460074703138317377362e6d6170007a6d6170366d30302e6d6170007031385f31362e485a44000000120000003333f33f8fc2f53c0000000000000000000000000000c03fcdcccc3d000000000000000003000000666606400ad7233c0000000000000000000000003333f33f8fc2f53c0000000000000000000000000000c03f0ad7a33d0000000000000000000000000000c03fcdcc4c3e000000000000000000000000666606400ad7233c0000000000000000000000003333f33f8fc2f53c0000000000000000000000005802000000000000000000000000000000000000";
}
