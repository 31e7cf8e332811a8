using System.Numerics;
using I76.Editor.Intersections;
using I76.Formats.Assembly;
using I76.Formats.Mission;
using I76.Formats.Mission.Edit;

namespace I76.Editor.Objects;

/// <summary>A position and a heading.</summary>
public readonly record struct Pose(Vector3 Position, float Yaw);

/// <summary>Every object edit is a subclass of this; its size counts the objects it touches.</summary>
public abstract class ObjectCommand : IEditCommand {
    public string Name { get; }
    public int Size { get; }
    protected ObjectCommand(string name, int size = 1) {
        Name = name;
        Size = size;
    }
    public abstract void Undo(IMapDocument doc);
    public abstract void Redo(IMapDocument doc);
}

/// <summary>An object the user may touch. <see cref="Data"/> is the mission object; <see cref="Placement"/> is derived from it and rebuilt whenever it changes.</summary>
public sealed class EditObject {
    public int Id { get; }
    public MapObject Data { get; }
    public Placement Placement { get; internal set; }

    /// <summary>The catalogue entry matched to this object's name, or null when none has been matched.</summary>
    public CatalogueItem? Item { get; set; }

    internal EditObject(int id, MapObject data, Placement placement) {
        Id = id;
        Data = data;
        Placement = placement;
    }

    public string Name => Data.Name;
    public MapRole Role => Data.Role;
    public Vector3 Position => Data.Position;
    public float Yaw => Data.Yaw;
    public bool IsPlayer => Data.IsPlayer;

    /// <summary>True for a recognised piece, which its own tool edits rather than a plain drag.</summary>
    public bool Locked => PieceStore.Recognise(Data) is not null;

    /// <summary>True when the object's type marks it as a road piece, so a drag can go through the road tool.</summary>
    public bool IsRoadPiece => (Data.ObjectType & 0xF0) == 0x50;
}

/// <summary>What happened, for anything that keeps its own copy of the layer.</summary>
public readonly record struct LayerChange(ChangeKind Kind, EditObject Item, Placement Old, int Index);

/// <summary>The loaded object list. Every change to it goes through this class, bumps <see cref="Version"/> and raises <see cref="Changed"/>.</summary>
public sealed class ObjectLayer {
    public MapDocument Map { get; }
    /// <summary>The road store the polylines are built from.</summary>
    public Roads.RoadStore Roads { get; }
    private Func<string, string?> _resolve;
    private List<RoadPolyline>? _poly;
    /// <summary>Height of the terrain under a point, in world units. Zero until a scene sets it.</summary>
    public Func<float, float, float> Ground { get; set; } = (_, _) => 0;

    private readonly List<EditObject> _items = [];
    private int _nextId = 1;

    /// <summary>
    /// Ground returns zero until a scene sets it, so objects moved before that are put down at
    /// height zero.
    /// </summary>
    public ObjectLayer(MapDocument map, Func<string, string?> resolveDefinition, Roads.RoadStore roads) {
        Map = map;
        Roads = roads;
        _resolve = resolveDefinition;
        // Each object is copied, so the mission is untouched until the user saves.
        foreach (var o in map.Objects)
            _items.Add(Make(o.Clone()));
    }

    public Func<string, string?> Resolve {
        set => _resolve = value;
        get => _resolve;
    }

    /// <summary>The objects, in file order.</summary>
    public IReadOnlyList<EditObject> Items => _items;

    /// <summary>Bumps on every change. <see cref="SavedVersion"/> is the version last saved, so the two differ while there are unsaved changes.</summary>
    public int Version { get; private set; }
    public int SavedVersion { get; set; }

    public event Action<LayerChange>? Changed;

    // ---------------------------------------------------------------- construction and placement

    private EditObject Make(MapObject o) {
        var name = o.Name;
        // Unnamed objects, spawn points and regen pads have no definition to resolve.
        var def = name.Length == 0 || string.Equals(name, "spawn", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "regen", StringComparison.OrdinalIgnoreCase)
            ? null : _resolve(name);
        // Ids come from a counter that only grows, so an id is never reused within this layer,
        // even after a removal.
        return new EditObject(_nextId++, o, new Placement(ToPlaced(o), def));
    }

    /// <summary>The placed-object entry for a mission object, with a copy of its payload.</summary>
    public static PlacedObject ToPlaced(MapObject o) => new(o.Name, o.NameFlags, o.Rotation, o.Position, (byte[])o.Payload.Clone());

    private void Refresh(EditObject e) {
        // The placement is rebuilt from the data with a fresh payload copy; only the definition is
        // carried over.
        var d = e.Placement.Definition;   // the name did not change, so the definition still holds
        e.Placement = new Placement(ToPlaced(e.Data), d);
    }

    // ---------------------------------------------------------------- queries

    public EditObject? ById(int id) => _items.FirstOrDefault(i => i.Id == id);

    // ---------------------------------------------------------------- mutation (every call raises Changed)

    public EditObject Add(MapObject o, int? index = null) {
        var e = Make(o);
        Insert(e, index ?? _items.Count);
        return e;
    }

    public void Insert(EditObject e, int index) {
        // An out-of-range index is clamped, so a too large index appends and a negative one
        // inserts at the front.
        index = Math.Clamp(index, 0, _items.Count);
        _items.Insert(index, e);
        Version++;
        // An added object has no earlier placement, so Old is null here; handlers must not read it
        // for Added.
        Changed?.Invoke(new LayerChange(ChangeKind.Added, e, null!, index));
    }

    public int Remove(EditObject e) {
        int i = _items.IndexOf(e);
        // An object not in the layer leaves the version alone and raises no event.
        if (i < 0) {
            return -1;
        }
        _items.RemoveAt(i);
        Version++;
        Changed?.Invoke(new LayerChange(ChangeKind.Removed, e, e.Placement, i));
        return i;
    }

    /// <summary>Moves and turns an object.</summary>
    public void SetPose(EditObject e, Vector3 position, float yaw) {
        // The object is put down on the ground where it lands.
        position = new Vector3(position.X, Ground(position.X, position.Z), position.Z);
        // Yaw is compared after wrapping, so a turn of a full circle counts as no change and
        // raises no event.
        if (position == e.Data.Position && MathF.Abs(Snapping.Wrap(yaw - e.Data.Yaw)) < 1e-6f) {
            return;
        }
        var old = e.Placement;
        e.Data.Position = position;
        // The yaw is only written when it really differs, which keeps the stored angle from
        // drifting through tiny float changes.
        if (MathF.Abs(Snapping.Wrap(yaw - e.Data.Yaw)) > 1e-6f) {
            e.Data.Yaw = yaw;
        }
        Refresh(e);
        Version++;
        Changed?.Invoke(new LayerChange(ChangeKind.Changed, e, old, _items.IndexOf(e)));
    }

    /// <summary>Overwrites an object's payload with as many bytes as fit, then rebuilds its placement.</summary>
    public void SetData(EditObject e, byte[] payload, string? definition = null) {
        var old = e.Placement;
        // A longer payload is cut off and a shorter one leaves the tail bytes as they were; the
        // payload array never changes size.
        Array.Copy(payload, e.Data.Payload, Math.Min(payload.Length, e.Data.Payload.Length));
        // The name did not change, so the catalogue definition is still right unless the caller says otherwise.
        var n = e.Data.Name;
        var d = definition ?? (n.Length == 0 || string.Equals(n, "spawn", StringComparison.OrdinalIgnoreCase)
            || string.Equals(n, "regen", StringComparison.OrdinalIgnoreCase) ? null : _resolve(n));
        // This always raises Changed, even when the bytes written match the old ones.
        e.Placement = new Placement(ToPlaced(e.Data), d);
        Version++;
        Changed?.Invoke(new LayerChange(ChangeKind.Changed, e, old, _items.IndexOf(e)));
    }

    // ---------------------------------------------------------------- linkage

    /// <summary>The road polylines, rebuilt only when the road store's version has moved.</summary>
    public IReadOnlyList<RoadPolyline> Polylines {
        get {
            // The cache starts at version -1 and null, so the first read always builds.
            if (_poly == null || _polyVersion != Roads.Version)
                (_poly, _polyVersion) = (RoadGeometry.Build(Roads.Roads), Roads.Version);
            return _poly;
        }
    }
    private int _polyVersion = -1;

    /// <summary>Replaces the mission's objects with copies of the layer's.</summary>
    public void ApplyTo(MapDocument mission) {
        mission.Objects.Clear();
        foreach (var e in _items) {
            mission.Objects.Add(e.Data.Clone());
        }
    }

    // ---------------------------------------------------------------- the modes

    public IEnumerable<EditObject> OfRole(MapRole role) => _items.Where(i => i.Role == role);
    public IEnumerable<EditObject> Spawns => OfRole(MapRole.Spawn);
    public IEnumerable<EditObject> Regens => OfRole(MapRole.Regen);
    public IEnumerable<EditObject> Checkpoints => OfRole(MapRole.Checkpoint).OrderBy(i => i.Data.Number);
    public IEnumerable<EditObject> Flags => OfRole(MapRole.Flag).OrderBy(i => i.Data.Number);

    /// <summary>The lowest checkpoint number not yet on the map, below 99: a new checkpoint's default, so placing a run of them needs no typing.</summary>
    public int NextCheckpointNumber() {
        // Number 99 is the finish line, so it never counts as taken.
        var taken = Checkpoints.Select(c => c.Data.Number).Where(n => n < 99).ToHashSet();
        for (int n = 1; n < 99; n++) {
            if (!taken.Contains(n)) {
                return n;
            }
        }
        // When 1 to 98 are all taken, 98 is returned, which duplicates an existing checkpoint.
        return 98;
    }
}
