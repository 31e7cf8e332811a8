using System.Numerics;
using I76.Formats.Fsm;
using I76.Formats.Mission;
using I76.Formats.Mission.Edit;

namespace I76.Editor.Paths;

/// <summary>
/// The table of a map's scripted paths, kept in file order: every edit bumps Version and raises
/// Changed with the place and the xz area it touched.
/// </summary>
public sealed class PathStore
{
    public const string CannotHold = "this map's script cannot hold paths (its chunk does not parse up to the path table)";

    readonly List<PathEntry> _paths;

    // Which scripted uses name each path: none where there is no script to read.
    public FsmPathUse? Use { get; }
    public bool HasScript { get; }
    /// <summary>
    /// Indices below Fixed are the script's own paths; with no script it is 0 and any place is
    /// open.
    /// </summary>
    public int Fixed { get; } // the paths the script came with: they cannot be removed or have paths put before them

    public PathStore(IEnumerable<PathEntry> paths, FsmPathUse? use = null,
        bool hasScript = false, byte[]? filePayload = null)
    {
        var list = new List<PathEntry>();
        foreach (var p in paths) list.Add(p);
        _paths = list;
        FilePayload = filePayload ?? [];
        Use = use ?? FsmPathUse.None(_paths.Count);
        HasScript = hasScript;
        // Fixed is taken from the count at load, so it counts the script's paths only while
        // nothing was put before them.
        Fixed = hasScript ? _paths.Count : 0;
    }

    public static PathStore FromMission(byte[] missionBytes)
    {
        var map = MapDocument.Parse(missionBytes);
        FsmProgram? script;
        // A script that does not read ends with an ArgumentOutOfRangeException; the store is still
        // made, with no uses, counting the chunk as a script whenever it has bytes.
        try { script = new MissionFile("", missionBytes).ReadFsmProgram(); }
        catch (ArgumentOutOfRangeException) { return new PathStore(map.Paths, null, map.FsmPayload.Length != 0, map.FsmPayload); }
        // An empty code block counts as no script, so Fixed stays 0 and every path can be removed.
        bool hasScript = script is { Code.Length: > 0 };
        return new PathStore(map.Paths, hasScript ? FsmPathUse.Of(script!) : null, hasScript, map.FsmPayload);
    }

    // -------- reading the table --------

    public IReadOnlyList<PathEntry> Entries => _paths;
    public byte[] FilePayload { get; }
    public int Count => _paths.Count;
    public PathEntry this[int i] => _paths[i];

    // -------- the saved state --------

    // One count for everything that has to know the table has changed: the version counts the edits,
    // dirty says whether any came after the last save.
    public int Version { get; private set; }
    int _saved;
    public bool Dirty => Version != _saved;
    public void MarkSaved() => _saved = Version;

    public event Action<PathChange>? Changed;

    // -------- editing --------

    // Why the table cannot be changed at all: the mission's chunk does not parse up to where the path
    // table begins. Editable throws it.
    public string? WhyNotEdit => FsmPaths.CanHold(FilePayload) ? null : CannotHold;

    public void Insert(int index, PathEntry p)
    {
        Editable();
        // Putting a path at an index below Fixed would shift a path the script names by its place.
        if (index < Fixed) throw new InvalidOperationException("a path goes after the script's own");
        _paths.Insert(index, p);
        Touch(index, Bounds(p.Points));
    }

    public void RemoveAt(int index)
    {
        Editable();
        if (index < Fixed) throw new InvalidOperationException("the script names its paths by their place: one of them is not removed");
        var gone = _paths[index];
        _paths.RemoveAt(index);
        // The removed path's own area is the one reported, since it is gone from the table.
        Touch(index, Bounds(gone.Points));
    }

    // One path's entry replaced in its place: the table's length stays as it is.
    public void Replace(int index, PathEntry p)
    {
        Editable();
        // Both the area it had and the one it gets.
        var b = Merge(Bounds(_paths[index].Points), Bounds(p.Points));
        _paths[index] = p;
        Touch(index, b);
    }

    void Editable()
    {
        if (WhyNotEdit is { } why) throw new InvalidOperationException(why);
    }

    void Touch(int i, Vector4 b)
    {
        // Dirty is Version against the saved count, so undoing an edit by hand still leaves the
        // table dirty.
        Version++;
        Changed?.Invoke(new PathChange(i, b));
    }

    // The whole groups, for the panel's list: entries that are the same path make one group, listed
    // at the first of them.
    public List<PathGroup> Groups()
    {
        // Marks entries already taken into an earlier group so each lands in one group only,
        // listed at its lowest index.
        var done = new bool[_paths.Count];
        var groups = new List<PathGroup>();
        for (int i = 0; i < _paths.Count; i++)
        {
            if (done[i]) continue;
            var entries = new List<int> { i };
            for (int j = i + 1; j < _paths.Count; j++)
                if (!done[j] && _paths[j].SameAs(_paths[i]))
                { entries.Add(j); done[j] = true; }
            groups.Add(new PathGroup(i, entries, _paths[i].Name, _paths[i].Points));
        }
        return groups;
    }

    // Which group an entry is one of.
    public PathGroup? GroupOf(int index) => Groups().FirstOrDefault(g => g.Entries.Contains(index));
    /// <summary>
    /// The uses of every entry in the group, strung together in entry order.
    /// </summary>
    public IEnumerable<PathUse> UsesOf(PathGroup g) => g.Entries.SelectMany(Use.Of);

    // Why a group cannot be deleted, or null: only one with no entry among the script's own can go.
    public string? WhyNotDelete(PathGroup g) => g.Entries.Any(i => i < Fixed)
        ? "the mission's script names its paths by their place in its table: a path it came with can be moved and reshaped, not deleted"
        : null;

    public string? LabelProblem(string label, PathGroup? self)
    {
        if (label.Length == 0) return "a path needs a label";
        // For example a 40-character label is refused, a 39-character one kept.
        if (label.Length > 39) return $"a label has at most {39} characters";
        if (!FsmPaths.ValidLabel(label)) return "letters, digits and plain punctuation only";
        // Passing the group being renamed lets it keep its own label; comparison ignores case, so
        // "Path1" clashes with "PATH1".
        return Groups().Any(g => g.First != self?.First
            && string.Equals(g.Label, label, StringComparison.OrdinalIgnoreCase))
            ? "another path is called " + label : null;
    }

    public string FreeLabel(string stem = "path")
    {
        int n = 1;
        while (_paths.Any(p => string.Equals(p.Name, stem + n, StringComparison.OrdinalIgnoreCase))) n++;
        return stem + n;
    }


    // -------- saving --------

    // What the map's chunk becomes: the paths rewritten into it. A chunk that cannot hold them is
    // returned as it was.
    public byte[] Payload() => WhyNotEdit is null ? FsmPaths.Write(FilePayload, _paths) : FilePayload;

    /// <summary>
    /// Puts the edited paths into the document in place of its own list.
    /// </summary>
    public void WriteTo(MapDocument doc)
    {
        doc.Paths.Clear();
        doc.Paths.AddRange(_paths);
    }

    // The points' extent in world xz as (min x, min z, max x, max z); no points give an empty (0, 0, -1, -1).
    public static Vector4 Bounds(IReadOnlyList<Vector3> pts)
    {
        // An empty extent has max below min, which Merge reads as nothing to merge.
        if (pts.Count == 0) return new(0, 0, -1, -1);
        // Starting at the float extremes lets the first point set all four bounds.
        float x0 = float.MaxValue, z0 = float.MaxValue, x1 = float.MinValue, z1 = float.MinValue;
        foreach (var p in pts) { x0 = MathF.Min(x0, p.X); z0 = MathF.Min(z0, p.Z); x1 = MathF.Max(x1, p.X); z1 = MathF.Max(z1, p.Z); }
        return new(x0, z0, x1, z1);
    }
    public static Vector4 Merge(Vector4 a, Vector4 b)
        => a.Z < a.X ? b : b.Z < b.X ? a : new(MathF.Min(a.X, b.X), MathF.Min(a.Y, b.Y), MathF.Max(a.Z, b.Z), MathF.Max(a.W, b.W));
}
