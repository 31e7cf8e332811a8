using System.Numerics;
using System.Text;

namespace I76.Formats.Mission.Edit;

/// <summary>
/// One <c>BWD2</c> map being changed: the object list (<see cref="Objects"/>, each one's whole
/// <c>ODEF\OBJ\0</c> payload), the <c>RDEF</c> road segments (<see cref="Roads"/>), the <c>LDEF</c> line objects
/// (<see cref="Lines"/>), the <c>TDEF\ZMAP</c> grid (<see cref="Zmap"/>), the <c>WRLD</c> fields (arena name, hour,
/// look, CD track), the terrain name (<see cref="TerrainName"/>) and the script's paths (<see cref="Paths"/>, read and
/// written only when asked). <see cref="ToBytes"/> puts the edited parts back into the tree and keeps everything else
/// the file held.
/// </summary>
public sealed class MapDocument
{
    public const int ArenaNameAt = 315;
    public const int ArenaNameSize = 16;
    public const int ZoneNameSize = 13;
    public const int WrldHourAt = 147;
    public const int WrldCdTrackAt = 0;

    public BwdTree Tree { get; }
    /// <summary>The object list, each one its full 100-byte payload (<see cref="MapObject.Payload"/>).</summary>
    public List<MapObject> Objects { get; }
    /// <summary>
    /// The <c>RDEF</c> road's every <c>RSEG</c> of at least 8 bytes.
    /// </summary>
    public List<RoadEdit> Roads { get; }
    /// <summary>
    /// The <c>LDEF</c> line objects that <see cref="LineEdit.Read"/> accepts.
    /// </summary>
    public List<LineEdit> Lines { get; }

    /// <summary>
    /// The <c>TDEF\ZMAP</c> grid: 6400 bytes, cell <c>y*80 + x</c>. All zero when the map has no such block.
    /// </summary>
    public byte[] Zmap { get; }
    /// <summary>The <c>ZMAP</c> payload's leading byte.</summary>
    public byte TileCount { get; set; }
    /// <summary>The <c>TDEF\ZMAP</c> node the zmap came from, so <see cref="ToBytes"/> can rewrite it in place.</summary>
    private readonly BwdNode? _zmapNode;
    private readonly byte[] _zmapTail;

    public MapDocument(BwdTree tree)
    {
        Tree = tree;
        Objects = [];
        // Payloads are cloned, so edits are not seen in the tree until ToBytes. Shorter entries
        // are skipped here, and ToBytes uses the same filter so they are kept.
        foreach (var (_, sub) in tree.Subs("ODEF", "OBJ\0")) { if (sub.Payload.Length >= MapObject.PayloadSize) Objects.Add(new MapObject((byte[])sub.Payload.Clone())); }

        Roads = [];
        foreach (var (_, sub) in tree.Subs("RDEF", "RSEG")) { if (sub.Payload.Length >= 8) Roads.Add(RoadEdit.Read(sub.Payload)); }

        Lines = [];
        foreach (var (_, sub) in tree.Subs("LDEF", "OBJ\0")) { var line = LineEdit.Read(sub.Payload); if (line != null) Lines.Add(line); }
        // Only a payload holding the lead byte plus the full 80x80 grid counts; a shorter ZMAP is
        // left unread and is never rewritten.
        _zmapNode = tree.Subs("TDEF", "ZMAP").Select(s => s.Sub).FirstOrDefault(n => n.Payload.Length >= 1 + 80 * 80);
        Zmap = new byte[80 * 80];
        _zmapTail = Array.Empty<byte>();
        if (_zmapNode != null)
        {
            TileCount = _zmapNode.Payload[0];
            Array.Copy(_zmapNode.Payload, 1, Zmap, 0, Zmap.Length);
            // Bytes after the grid are held so that rewriting the node keeps them.
            _zmapTail = _zmapNode.Payload.AsSpan(1 + Zmap.Length).ToArray();
        }
    }

    public static MapDocument Parse(byte[] data) => new(BwdTree.Parse(data));

    public static MapDocument Load(string path) => Parse(File.ReadAllBytes(path));

    /// <summary>
    /// Puts the objects, roads, lines, the paths (when they were read) and the zone grid back into the tree and
    /// returns the file's bytes; every chunk not touched here is kept as it was.
    /// </summary>
    public byte[] ToBytes()
    {
        // Each filter matches the one used when reading, so the chunks that were not loaded stay
        // in the tree.
        Tree.ReplaceSubs("ODEF", "OBJ\0", Objects.Select(o => new BwdNode("OBJ\0", (byte[])o.Payload.Clone())).ToList(), n => n.Payload.Length >= MapObject.PayloadSize);
        Tree.ReplaceSubs("RDEF", "RSEG", Roads.Select(r => new BwdNode("RSEG", r.ToPayload())).ToList(), n => n.Payload.Length >= 8);
        // LDEF entries share the OBJ tag with ODEF; which of them are replaced is decided by
        // whether LineEdit.Read accepts them.
        Tree.ReplaceSubs("LDEF", "OBJ\0", Lines.Select(l => new BwdNode("OBJ\0", l.ToPayload())).ToList(), n => LineEdit.Read(n.Payload) != null);
        // Paths go before the zone grid; both only change node payloads, so the order here does
        // not affect the output.
        WritePaths();
        if (_zmapNode != null)
        {
            var payload = new byte[1 + Zmap.Length + _zmapTail.Length];
            payload[0] = TileCount;
            Zmap.CopyTo(payload, 1);
            _zmapTail.CopyTo(payload, 1 + Zmap.Length);
            _zmapNode.Payload = payload;
        }
        return Tree.ToBytes();
    }

    /// <summary>
    /// The <c>WDEF\WRLD</c> chunk's payload; null when the map has no world chunk.
    /// </summary>
    public byte[]? WorldPayload => Tree.Subs("WDEF", "WRLD").Select(s => s.Sub.Payload).FirstOrDefault();

    /// <summary>
    /// The leading word of the <c>WDEF\WREV</c> chunk; 0 when there is none or it is shorter than 4 bytes.
    /// </summary>
    public uint WorldRevision => Tree.Subs("WDEF", "WREV").Select(s => s.Sub.Payload).FirstOrDefault() is { Length: >= 4 } p ? Bin.U32(p, 0) : 0u;

    // where the arena name sits: earlier on a revision 8 world chunk.
    private int ArenaOffset => WorldRevision == 8u ? 302 : ArenaNameAt;

    /// <summary>The arena name; null when the world chunk is missing or too short.</summary>
    public string? ArenaName
    {
        // A payload too short for the name field reads as null rather than throwing.
        get { var p = WorldPayload; return p == null || p.Length < ArenaOffset + ArenaNameSize ? null : Bin.CStr(p, ArenaOffset, ArenaNameSize); }
        set
        {
            var p = WorldPayload;
            if (p == null || p.Length < ArenaOffset + ArenaNameSize) throw new InvalidOperationException("no WRLD chunk with a name field");
            // At most 15 characters, which leaves room for a NUL in the 16-byte field.
            if (value == null || value.Length > ArenaNameSize - 1 || value.Any(c => c is < (char)32 or >= (char)127)) throw new ArgumentException($"arena name: up to {ArenaNameSize - 1} printable ASCII characters");
            // The whole field is cleared first so that a shorter name leaves no bytes from the old
            // one behind.
            Array.Clear(p, ArenaOffset, ArenaNameSize);
            _ = Encoding.Latin1.GetBytes(value, 0, value.Length, p, ArenaOffset);
        }
    }

    /// <summary>
    /// Hour of day (<c>WRLD</c> +147; +134 on a revision 8 world chunk).
    /// </summary>
    public int Hour
    {
        // Throws when the map has no world chunk; unlike ArenaName there is no null check.
        get => Bin.I32(WorldPayload!, WorldRevision == 8u ? 134 : WrldHourAt);
        // The write goes straight into the tree's WRLD payload.
        set => _ = BitConverter.TryWriteBytes(WorldPayload.AsSpan(WorldRevision == 8u ? 134 : WrldHourAt), value);
    }

    /// <summary>
    /// The look settings held in the world chunk, read and written for its revision; null when there is no world chunk.
    /// </summary>
    public MapLook? Look
    {
        get { var p = WorldPayload; return p == null ? null : MapLook.Read(p, WorldRevision); }
        set
        {
            var p = WorldPayload ?? throw new InvalidOperationException("no WRLD chunk");
            (value ?? throw new ArgumentNullException(nameof(value))).WriteTo(p, WorldRevision, 0);
        }
    }

    /// <summary>The leading word of the world chunk (the CD-track number).</summary>
    public uint CdTrack
    {
        get => Bin.U32(WorldPayload!, 0);
        set => _ = BitConverter.TryWriteBytes(WorldPayload.AsSpan(0), value);
    }

    /// <summary>The world settings, read from the tree's current bytes.</summary>
    public WorldSettings? World => WorldSettings.Read(new MissionFile("", Tree.ToBytes()));

    /// <summary>The first <c>TDEF\ZONE</c> sub-chunk.</summary>
    private BwdNode? Zone => Tree.Subs("TDEF", "ZONE").Select(s => s.Sub).FirstOrDefault();

    /// <summary>
    /// The terrain name held after the <c>ZONE</c> payload's first byte (1-12 characters, no folder); null when the
    /// map has no zone block.
    /// </summary>
    public string? TerrainName
    {
        // Reads up to the first NUL in everything after byte 0.
        get { var z = Zone; return z is { Payload.Length: > 1 } ? Bin.CStr(z.Payload, 1, z.Payload.Length - 1) : null; }
        set
        {
            var z = Zone;
            if (z == null || z.Payload.Length < 1 + ZoneNameSize) throw new InvalidOperationException("no TDEF/ZONE chunk");
            // The name must be shorter than the 13-byte field so the NUL fits.
            if (value is not { Length: > 0 } || value.Length >= ZoneNameSize || value.Any(c => c is <= (char)32 or >= (char)127 or '/' or '\\')) throw new ArgumentException($"terrain name: 1-{ZoneNameSize - 1} printable ASCII characters, no folder");
            // Only the 13-byte name field after byte 0 is cleared.
            Array.Clear(z.Payload, 1, ZoneNameSize);
            _ = Encoding.Latin1.GetBytes(value, 0, value.Length, z.Payload, 1);
        }
    }

    /// <summary>The <c>ADEF\FSM\0</c> script chunk's payload, or an empty payload when the map has none.</summary>
    public byte[] FsmPayload => Tree.Subs("ADEF", "FSM\0").Select(s => s.Sub.Payload).FirstOrDefault() ?? [];

    private List<PathEntry>? _paths;

    /// <summary>
    /// The script's paths, read on first use (<see cref="FsmPaths"/>) and written back by <see cref="ToBytes"/>.
    /// </summary>
    public List<PathEntry> Paths => _paths ??= FsmPaths.Read(FsmPayload);

    /// <summary>
    /// Writes the paths table back, only when <see cref="Paths"/> was read and the result differs from the payload;
    /// a map without a script chunk gets one ahead of <c>ADEF</c>'s <c>EXIT</c>.
    /// </summary>
    private void WritePaths()
    {
        // Paths that were never read are never written, which spares payloads that cannot hold a
        // path table.
        if (_paths == null) return;
        var payload = FsmPayload;
        if (!FsmPaths.CanHold(payload))
        {
            // No paths to write into an unparseable script is not an error.
            if (_paths.Count == 0) return;
            throw new InvalidOperationException("this map's script cannot hold paths (its chunk does not parse up to the path table)");
        }
        var written = FsmPaths.Write(payload, _paths);
        // A payload that comes out identical is left alone.
        if (written.AsSpan().SequenceEqual(payload)) return;
        var node = Tree.Subs("ADEF", "FSM\0").Select(s => s.Sub).FirstOrDefault();
        if (node != null) { node.Payload = written; return; }
        var host = Tree.Chunks.FirstOrDefault(c => c.Tag == "ADEF" && c.Children != null) ?? throw new InvalidOperationException("the map has no ADEF chunk to keep its paths in");
        var exit = host.Children!.FindIndex(c => c.Tag == "EXIT");
        // Only reached when the map had no script chunk; the payload started empty and CanHold
        // accepted it.
        host.Children.Insert(exit < 0 ? host.Children.Count : exit, new BwdNode("FSM\0", written));
    }

    /// <summary>The objects with this role, in file order.</summary>
    public IEnumerable<MapObject> WithRole(MapRole role) => Objects.Where(o => o.Role == role);

    /// <summary>The spawn slots in file order.</summary>
    public IEnumerable<MapObject> Spawns => WithRole(MapRole.Spawn);

    /// <summary>The standing regenerator(s).</summary>
    public IEnumerable<MapObject> Regens => WithRole(MapRole.Regen);

    /// <summary>The checkpoint gates, in number order, not in file order.</summary>
    public IEnumerable<MapObject> Checkpoints => WithRole(MapRole.Checkpoint).OrderBy(o => o.Number);

    /// <summary>The capture-the-flag bases, in team order, not in file order.</summary>
    public IEnumerable<MapObject> Flags => WithRole(MapRole.Flag).OrderBy(o => o.Number);

    /// <summary>
    /// Removes every object, road segment and line object.
    /// </summary>
    public void ClearContent()
    {
        Objects.Clear();
        Roads.Clear();
        Lines.Clear();
    }

}

/// <summary>
/// One entry of a map's object table (the <c>ODEF\OBJ\0</c> body), held as its whole 100-byte payload so bytes no
/// accessor touches are written back as read. The accessors cover the name (+0, 8 bytes, the top bit of each byte
/// kept as a name flag), the 3x3 rotation matrix (+8, a Y rotation being <c>[cos 0 -sin; 0 1 0; sin 0 cos]</c>, which
/// <see cref="Yaw"/> builds and splits), the position (+44) and the two type words (+92 object type, +96 object
/// flags). Roles follow from type and name: type 1 <c>spawn</c>/<c>#spawnN</c>, <c>regen</c> and <c>checkN</c>,
/// type 2 or 3 <c>a1flagN</c>.
/// </summary>
public sealed class MapObject
{
    public const int PayloadSize = 100;

    /// <summary>The object type word: <c>1</c> for a spawn/regenerator/checkpoint, <c>2</c> for a capture-the-flag base.</summary>
    public const int ObjectTypeAt = 92;

    /// <summary>The object flags word.</summary>
    public const int ObjectFlagsAt = 96;

    /// <summary>The whole 100-byte entry, as read (or made); change it in place or build one with <see cref="Create"/>.</summary>
    public byte[] Payload { get; }

    public MapObject(byte[] payload)
    {
        if (payload.Length < PayloadSize)
            throw new InvalidDataException($"OBJ payload of {payload.Length} bytes");
        Payload = payload;
    }

    /// <summary>
    /// A new entry at this position with all other fields zero and a Y rotation of <paramref name="yaw"/>.
    /// </summary>
    public static MapObject Create(string name, uint objectType, Vector3 position, float yaw = 0f, uint objectFlags = 0)
    {
        return new MapObject(new byte[PayloadSize]) { Name = name, ObjectType = objectType, ObjectFlags = objectFlags, Position = position, Yaw = yaw };
    }

    /// <summary>A spawn entry (type 1; <paramref name="team"/> &gt; 0 names it <c>#spawnN</c>).</summary>
    public static MapObject Spawn(Vector3 position, float yaw = 0f, int team = 0) => Create(team > 0 ? $"#spawn{team}" : "spawn", 1, position, yaw, 0);

    /// <summary>The standing regenerator's entry (type 1, named <c>regen</c>).</summary>
    public static MapObject Regen(Vector3 position, float yaw = 0f) => Create("regen", 1, position, yaw, 0);

    /// <summary>A checkpoint gate (type 1, named <c>check{number}</c>).</summary>
    public static MapObject Checkpoint(int number, Vector3 position, float yaw = 0f) => Create($"check{number}", 1, position, yaw, 0);

    /// <summary>A capture-the-flag base (type 2, named <c>a1flag{team}</c>).</summary>
    public static MapObject Flag(int team, Vector3 position, float yaw = 0f) => Create($"a1flag{team}", 2, position, yaw, 0);

    public MapObject Clone() => new((byte[])Payload.Clone());

    /// <summary>
    /// The display name: the bytes up to the first NUL, with the top bit of each masked off.
    /// </summary>
    public string Name
    {
        get
        {
            Span<byte> clean = stackalloc byte[8];
            // The top bit of each byte is a flag, not part of the character.
            for (var i = 0; i < 8; i++) clean[i] = (byte)(Payload[i] & 0x7F);
            return Bin.CStr(clean);
        }
        set
        {
            // An empty name is accepted here, even though the message says otherwise.
            if (value.Length > 8 || value.Any(c => c is < (char)32 or >= (char)127))
                throw new ArgumentException($"object name '{value}': 1-8 printable ASCII characters");
            // The flags are saved before the name is overwritten and restored afterwards, so
            // renaming keeps each position's flag bit.
            var flags = NameFlags;
            for (var i = 0; i < 8; i++) Payload[i] = (byte)(i < value.Length ? value[i] : 0);
            NameFlags = flags;
        }
    }

    /// <summary>The top bit of each of the eight name bytes, collected into one bit per character position (bit <c>i</c> masks byte <c>i</c>).</summary>
    public byte NameFlags
    {
        get { var f = 0; for (var i = 0; i < 8; i++) f |= ((Payload[i] >> 7) & 1) << i; return (byte)f; }
        set { for (var i = 0; i < 8; i++) Payload[i] = (byte)((Payload[i] & 0x7F) | (((value >> i) & 1) << 7)); }
    }

    /// <summary>The nine floats at +8, row-major.</summary>
    public float[] Rotation
    {
        get => Bin.F32s(Payload, 8, 9);
        // All nine floats are checked before any is written, so a wrong length never writes part
        // of the matrix.
        set { if (value.Length != 9) throw new ArgumentException("nine floats"); for (var i = 0; i < 9; i++) _ = BitConverter.TryWriteBytes(Payload.AsSpan(8 + 4 * i), value[i]); }
    }

    /// <summary>Heading: <c>atan2(m[2][0], m[2][2])</c>; setting it writes a pure Y rotation.</summary>
    public float Yaw { get { var m = Rotation; return MathF.Atan2(m[6], m[8]); } set { var s = MathF.Sin(value); var c = MathF.Cos(value); Rotation = [c, 0, -s, 0, 1, 0, s, 0, c]; } }

    public Vector3 Position
    {
        get => new(Bin.F32(Payload, 44), Bin.F32(Payload, 48), Bin.F32(Payload, 52));
        // Position starts right after the rotation: 8 + 9*4 = 44.
        set { _ = BitConverter.TryWriteBytes(Payload.AsSpan(44), value.X); _ = BitConverter.TryWriteBytes(Payload.AsSpan(48), value.Y); _ = BitConverter.TryWriteBytes(Payload.AsSpan(52), value.Z); }
    }

    public uint ObjectType { get => Bin.U32(Payload, ObjectTypeAt); set => _ = BitConverter.TryWriteBytes(Payload.AsSpan(ObjectTypeAt), value); }

    public uint ObjectFlags { get => Bin.U32(Payload, ObjectFlagsAt); set => _ = BitConverter.TryWriteBytes(Payload.AsSpan(ObjectFlagsAt), value); }

    /// <summary>
    /// A leading '#' is dropped, so "#spawn2" is handled like "spawn2".
    /// </summary>
    private string Stem => Name.TrimStart('#'); // the name without its leading '#'
    public MapRole Role => ObjectType == 1
        ? (Stem.StartsWith("spawn", StringComparison.OrdinalIgnoreCase) ? MapRole.Spawn
           : Stem.Equals("regen", StringComparison.OrdinalIgnoreCase) ? MapRole.Regen
           : Stem.StartsWith("check", StringComparison.OrdinalIgnoreCase) && int.TryParse(Stem[5..], out var c) && c is >= 1 and <= 99 ? MapRole.Checkpoint
           : MapRole.Object)
        : ObjectType is 2 or 3 && Stem.StartsWith("a1flag", StringComparison.OrdinalIgnoreCase) && int.TryParse(Stem[6..], out _) ? MapRole.Flag
        : MapRole.Object;

    /// <summary>
    /// The per-role number: the checkpoint gate's number, the flag's team, the <c>#spawnN</c> team (the unnumbered
    /// spawn is number 0); 0 for any other object.
    /// </summary>
    public int Number => Role == MapRole.Checkpoint ? int.Parse(Stem[5..])
        : Role == MapRole.Flag ? int.Parse(Stem[6..])
        : Role == MapRole.Spawn ? int.TryParse(Stem[5..], out var t) ? t : 0
        : 0;

    /// <summary>True when the flags word has its 0x10 bit set.</summary>
    public bool IsPlayer => (ObjectFlags & 0x10) != 0;
}
