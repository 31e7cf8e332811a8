using System.Threading.Tasks;
using Godot;
using I76.Formats;
using I76.Formats.Assembly;
using I76.Formats.Mission;
using I76.Formats.Vegetation;

namespace I76.Game.World;

/// <summary>
/// The trees the mission files place themselves. Each tree model is matched to a species whose
/// variants are grown on the pool at the model's height; placements are split by variant and
/// drawn as one MultiMesh per (variant, tier), with per-tree wind data carried as instance data.
/// </summary>
public partial class PlacedTrees : Node3D
{
    // Near and far tier distances.
    private const float Mid = 30f, Far = 70f;

    private sealed class Kind
    {
        public required SpeciesDef Species;
        public required float Height;
        // Started the moment the kind is named; Prewarm() joins earlier only when the caller can
        // afford to.
        public required Task<PlantMesh[][]> Job;
        public ArrayMesh[][] Meshes;
        public readonly List<(MultiMeshInstance3D Node, int Group, int Tier)> Nodes = new();
    }

    private readonly Dictionary<string, Kind> _kinds = new(StringComparer.OrdinalIgnoreCase);
    private readonly ShaderMaterial[] _mats = new[] { 0, 1, 2 }.Select(_ => new ShaderMaterial
    {
        Shader = GD.Load<Shader>("res://Shaders/vegetation.gdshader"),
    }).ToArray();
    private bool _shown;

    public PlacedTrees()
    {
        var (ns, nd) = TierBands.Band(Mid);
        var (fs, fd) = TierBands.Band(Far);
        for (int t = 0; t < _mats.Length; t++)
        {
            var m = _mats[t];
            // These fade values sit far beyond any view distance, so only the tier bands decide
            // visibility.
            m.SetShaderParameter("fade_start", 1e6f);
            m.SetShaderParameter("fade_end", 2e6f);
            // Tier 0 only fades out at Mid and tier 2 only fades in at Far; tier 1 covers the band
            // between them.
            m.SetShaderParameter("tier_in", t switch { 1 => new Vector2(ns, nd), 2 => new Vector2(fs, fd), _ => Vector2.Zero });
            m.SetShaderParameter("tier_out", t switch { 1 => new Vector2(fs, fd), 0 => new Vector2(ns, nd), _ => Vector2.Zero });
            m.SetShaderParameter("wind_dir",
                new Vector2(Wind.Direction.X, -Wind.Direction.Y));
        }
    }

    /// <summary>True when the model is a tree this node can grow. The decision is cached whether
    /// it holds or not, so asking costs nothing next time.</summary>
    public bool Has(string def, AssembledModel model, HashSet<string> cards) => KindOf(def, model, cards) is not null;

    /// <summary>The height of a tree model this node grows; 0 for any other.</summary>
    public float HeightOf(string def) => _kinds.GetValueOrDefault(def)?.Height ?? 0f;

    private Kind KindOf(string def, AssembledModel model, HashSet<string> cards)
    {
        // A cached null also counts as a hit, so a model that was rejected is never measured
        // again.
        if (_kinds.TryGetValue(def, out var cold)) return cold;
        float height = 0f;
        float width = float.MaxValue, rim = float.MinValue;
        foreach (var p in model.Parts)
        {
            if (!cards.Contains(p.NodeName)) continue;
            foreach (var v in p.Mesh.Vertices)
            {
                // Height is taken in model space through the part transform, while the width span
                // uses raw mesh X.
                height = MathF.Max(height, p.ToModel.Apply(v).Y);
                width = MathF.Min(width, v.X);
                rim = MathF.Max(rim, v.X);
            }
        }
        SpeciesDef species;
        // Models of 0.2 or less, or with no matching species, are cached as null so Has stays
        // cheap afterwards.
        if (height <= 0.2f || (species = I76.Formats.Vegetation.PlacedTrees.For(def, height, rim - width)) is null)
        {
            _kinds[def] = null;
            return null;
        }
        _ = VegetationNode.AtlasJob;   // both genera lean on cards the atlas paints
        return _kinds[def] = new Kind
        {
            Species = species,
            Height = height,
            Job = Task.Run(() => Grow(species, height)),
        };
    }

    /// <summary>Every variant's tiers, scaled about the ground to the model's own height, with
    /// the ground radius scaled alike. Runs on the pool; nothing on the scene tree is touched.</summary>
    private static PlantMesh[][] Grow(SpeciesDef s, float height)
    {
        var result = new PlantMesh[s.Variants][];
        Parallel.For(0, s.Variants, v =>
        {
            // The seed mixes the species id with the variant index, so each variant grows the same
            // way every time.
            var looks = s.BuildTiers(VegHash.Mix(VegHash.Of(s.Id), (ulong)v));
            // Scale comes from tier 0's height, and the same factor is applied to every tier so
            // the tiers line up; the 0.1 floor avoids dividing by zero for a flat mesh.
            float scale = height / MathF.Max(0.1f, looks[0].Bounds() is var (lo, hi) ? hi.Y - lo.Y : 0f);
            foreach (var l in looks)
            {
                for (int i = 0; i < l.Positions.Count; i++) l.Positions[i] *= scale;
                l.GroundRadius *= scale;
            }
            result[v] = looks;
        });
        return result;
    }

    /// <summary>
    /// One node per (variant group, tier) with the transform carried as instance data. The
    /// returned instances are where a chop hides that tree.
    /// </summary>
    public IEnumerable<(int Index, Node3D Node, int Instance)> Add(string def, AssembledModel model,
        HashSet<string> cards, IReadOnlyList<Placement> placements, IReadOnlyList<Transform3D> xf)
    {
        if (KindOf(def, model, cards) is not { } k) return Array.Empty<(int, Node3D, int)>();
        var made = new List<(int, Node3D, int)>();
        // Each placement picks a variant from a hash of its position; each group's nodes are
        // centred on the group so their bounds cover just what they hold.
        int variants = k.Species.Variants;
        ulong key = VegHash.Of(k.Species.Id);
        // Positions are rounded to quarter metres before hashing, so the same placement always
        // picks the same variant across loads; the remainder keeps the group key below
        // Species.Variants.
        foreach (var g in Enumerable.Range(0, placements.Count)
            .GroupBy(i => (int)(VegHash.Mix(key,
                (ulong)(long)MathF.Round(placements[i].Object.Position.X * 4),
                (ulong)(long)MathF.Round(placements[i].Object.Position.Z * 4)) % (ulong)variants)))
        {
            var idxs = g.ToList();
            // Instance transforms are stored relative to this mean origin, so each node's bounds
            // enclose only its own group.
            var centre = idxs.Aggregate(Vector3.Zero, (a, i) => a + xf[i].Origin) / idxs.Count;
            for (int t = 0; t < 3; t++)
            {
                var mm = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, UseCustomData = true, InstanceCount = idxs.Count };
                var node = new MultiMeshInstance3D { Multimesh = mm, Position = centre, MaterialOverride = _mats[t], Name = $"{k.Species.Id}_{g.Key}_{t}" };
                node.AddToGroup("i76_no_drop_shadow");
                for (int j = 0; j < idxs.Count; j++)
                {
                    int i = idxs[j];
                    mm.SetInstanceTransform(j, new Transform3D(xf[i].Basis, xf[i].Origin - centre));
                    var p = placements[i].Object.Position;
                    int ax = (int)MathF.Round(p.X), az = (int)MathF.Round(p.Z);
                    // x: stiffness, y: stable per-tree phase, z: height, w: lean
                    mm.SetInstanceCustomData(j, new Color(k.Species.Stiffness, VegHash.Unit(ax, az, key), k.Height, VegHash.Unit(az, ax, key) * 1.2f - 0.6f));
                    made.Add((i, node, j));
                }
                AddChild(node);
                k.Nodes.Add((node, g.Key, t));
            }
        }
        // When the meshes are already built, they are attached now; otherwise _Process attaches
        // them once the job finishes.
        if (k.Meshes is not null) Attach(k);
        // Each new batch re-enables polling, since _Process turns itself off once nothing is
        // pending.
        SetProcess(true);
        return made;
    }

    public override void _Process(double delta)
    {
        bool busy = false;
        foreach (var k in _kinds.Values)
        {
            // Null kinds and kinds already attached are skipped; a job that is still pending keeps
            // processing switched on for the next frame.
            if (k is null || k.Meshes is not null) continue;
            if (!k.Job.IsCompleted) busy = true;
            else Attach(k);
        }
        SetProcess(busy);
    }

    /// <summary>Blocks until the kinds already named finish and moves their meshes on: a loader
    /// that knows its work up front pays the wait where the screen is still black, not the first
    /// frames a car is on the place.</summary>
    public void Prewarm()
    {
        foreach (var k in _kinds.Values)
        {
            if (k is null || k.Meshes is not null) continue;
            // A job still running after ten seconds is left for _Process to attach later.
            if (k.Job.Wait(10_000)) Attach(k);
        }
    }

    private static void Attach(Kind k)
    {
        // The mesh conversion runs only once; later calls only fill in nodes added afterwards.
        k.Meshes ??= k.Job.Result.Select(v => v.Select(VegetationNode.ToMesh).ToArray()).ToArray();
        foreach (var (node, group, tier) in k.Nodes)
        {
            var mm = node.Multimesh;
            // Nodes that already hold a mesh are left as they are, so calling Attach again is
            // harmless.
            if (mm.Mesh is null) mm.Mesh = k.Meshes[group][tier];   // instances already wait underneath
        }
    }

    /// <summary>Called once per mission with the mission's ground look, so these trees take the
    /// same tint, dust and saturation as the rest of the cover. Later calls do nothing.</summary>
    public void Show(MissionBuilder b)
    {
        // When every kind was rejected, _shown stays false, so a later call can still apply the
        // look once real trees appear.
        if (_shown || _kinds.Values.All(k => k is null)) return;
        _shown = true;
        var (tint, ground, sat, darken) = VegetationNode.GroundLook(b);
        var atlas = VegetationNode.AtlasTexture();
        foreach (var m in _mats)
        {
            m.SetShaderParameter("atlas", atlas);
            m.SetShaderParameter("tint", tint);
            m.SetShaderParameter("dust", ground);
            m.SetShaderParameter("saturation", sat);
            m.SetShaderParameter("brush", false);
        }
    }
}
