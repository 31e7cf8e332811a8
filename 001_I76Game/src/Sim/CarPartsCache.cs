/*
 * Builds and caches per-car-definition render bundles: a model is assembled from the asset store,
 * then Fill turns it into body, weapon, turret, rotor and wheel meshes. Non-helicopter bundles are
 * kept one per definition and reused by Get. Helicopter bundles are never reused; MakeAhead can
 * build them in advance into a per-definition queue, and Get hands each queued one out once. The
 * two dictionaries are each guarded by their own lock, and model assembly runs outside both locks.
 */
using System;
using System.Collections.Generic;
using I76.Formats.Assembly;
using I76.Formats.Vfs;
using I76.Game.Assets;
using I76.Game.World;
using Godot;

namespace I76.Game.Sim;

public sealed class CarPartsCache
{
    private AssetVfs _vfs;

    /// <summary>
    /// Invoked once per build, so each bundle uses whichever mesh builder the source returns at
    /// that moment.
    /// </summary>
    private Func<MeshBuilder> _meshSource;

    /// <summary>
    /// Keys compare case-insensitively, so definition names differing only in case share one
    /// bundle.
    /// </summary>
    private readonly Dictionary<string, Parts> _parts;

    /// <summary>
    /// Prebuilt helicopter bundles per definition; each is dequeued at most once.
    /// </summary>
    private readonly Dictionary<string, Queue<Parts>> _ahead;

    public sealed class Parts
    {
        public AssembledModel Model;

        public Mesh Body;

        public CarNode.LampMeshes Lamps;

        public List<(int Weapon, Mesh Mesh)> Weapons = new List<(int, Mesh)>();

        public List<(int Weapon, Mesh Mesh, System.Numerics.Vector3 Pivot)> Turrets = new List<(int, Mesh, System.Numerics.Vector3)>();

        public Mesh Rotors;

        /// <summary>
        /// Null when any wheel mesh has a strip look; an empty list for helicopters or models
        /// without usable wheel locations.
        /// </summary>
        public List<(int Index, Mesh Mesh, System.Numerics.Vector3 Pos)> Wheels;
    }

    public CarPartsCache(AssetVfs vfs, Func<MeshBuilder> meshSource)
    {
        _vfs = vfs;
        _meshSource = meshSource;
        _parts = new Dictionary<string, Parts>(StringComparer.OrdinalIgnoreCase);
        _ahead = new Dictionary<string, Queue<Parts>>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The lambda reads builder.Meshes on every call rather than capturing it once.
    /// </summary>
    public CarPartsCache(MissionBuilder builder)
        : this(builder.Vfs, () => builder.Meshes)
    {
    }

    /// <summary>
    /// Consults only the reusable non-helicopter cache, not the prebuilt helicopter queues.
    /// </summary>
    public bool Has(string carDef)
    {
        return _parts.ContainsKey(carDef);
    }

    /// <summary>
    /// A cached bundle is returned only when heli is false; for heli, a queued prebuilt bundle is
    /// tried next, and failing both a fresh one is assembled. Only non-helicopter results are
    /// stored, so repeated heli calls return distinct bundles.
    /// </summary>
    public Parts Get(string carDef, bool heli = false)
    {
        lock (_parts)
        {
            if (!heli && _parts.TryGetValue(carDef, out var value))
            {
                return value;
            }
        }
        lock (_ahead)
        {
            if (heli && _ahead.TryGetValue(carDef, out var value2) && value2.TryDequeue(out var result))
            {
                return result;
            }
        }
        // Assembly and mesh building happen without holding either lock, so a slow build does not
        // block other callers.
        MeshBuilder meshes = _meshSource();
        AssembledModel model = new ModelAssembler(_vfs)
        {
            SkipParts = new HashSet<string>()
        }.Assemble(carDef);
        Parts parts = new Parts
        {
            Model = model
        };
        Fill(parts, meshes, model, heli, CarNode.BuildLamps(meshes, model));
        if (!heli)
        {
            lock (_parts)
            {
                _parts[carDef] = parts;
            }
        }
        return parts;
    }

    /// <summary>
    /// For non-helicopters this just warms the shared cache via Get; helicopter bundles are built
    /// and appended to that definition's queue for a later Get.
    /// </summary>
    public void MakeAhead(string carDef, bool heli)
    {
        if (!heli)
        {
            Get(carDef);
            return;
        }
        MeshBuilder meshes = _meshSource();
        AssembledModel model = new ModelAssembler(_vfs)
        {
            SkipParts = new HashSet<string>()
        }.Assemble(carDef);
        Parts parts = new Parts
        {
            Model = model
        };
        Fill(parts, meshes, model, heli, CarNode.BuildLamps(meshes, model));
        lock (_ahead)
        {
            if (!_ahead.TryGetValue(carDef, out var value))
            {
                value = (_ahead[carDef] = new Queue<Parts>());
            }
            value.Enqueue(parts);
        }
    }

    /// <summary>
    /// Wraps a model the caller already assembled, with caller-supplied lamps; the result is not
    /// cached.
    /// </summary>
    public Parts Make(AssembledModel model, bool heli, CarNode.LampMeshes lamps)
    {
        Parts parts = new Parts
        {
            Model = model
        };
        Fill(parts, _meshSource(), model, heli, lamps);
        return parts;
    }

    private static void Fill(Parts parts, MeshBuilder meshes, AssembledModel model, bool heli, CarNode.LampMeshes lamps)
    {
        parts.Body = meshes.Build(model, false, CarNode.BodyParts(model));
        parts.Lamps = lamps;
        for (int m = 0; m < model.Gizmos.Count; m++)
        {
            // One weapon mesh per gizmo index, from 0 to Gizmos.Count - 1.
            parts.Weapons.Add((Weapon: m, Mesh: meshes.Build(model, false, CarNode.WeaponParts(model, m))));
        }
        foreach (TurretPart turret in model.Turrets)
        {
            // A turret mesh takes only parts on the turret's node that belong to the turret's
            // weapon gizmo, built around the turret pivot.
            parts.Turrets.Add((Weapon: turret.Weapon, Mesh: meshes.Build(model, false, (ModelPart p) => p.NodeName == turret.Node && model.GizmoOf.TryGetValue(p, out int value) && value == turret.Weapon, turret.Pivot), Pivot: turret.Pivot));
        }
        if (heli && CarNode.Rotors(model).Count > 0)
        {
            parts.Rotors = meshes.Build(model, false, CarNode.IsRotor);
        }
        List<(int, Mesh, System.Numerics.Vector3)> list = new List<(int, Mesh, System.Numerics.Vector3)>();
        // Stays true only while no wheel mesh has a strip look.
        bool flag = true;
        // For helicopters the filter rejects every location, so no wheels are built.
        using (IEnumerator<I76.Formats.Bwd2.Location> enumerator = System.Linq.Enumerable.Where(model.Locations, (I76.Formats.Bwd2.Location l) => !heli && l.Tag == "WLOC").GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                I76.Formats.Bwd2.Location location = enumerator.Current;
                float[] pos = location.Transform.Translation;
                // Locations whose coordinates sum in absolute value below 1e-6 are treated as
                // unset; (0, 0, 0) is skipped, (0.5, 0, 0) is kept.
                if (!(MathF.Abs(pos[0]) + MathF.Abs(pos[1]) + MathF.Abs(pos[2]) < 1E-06f))
                {
                    ArrayMesh arrayMesh = meshes.BuildWheel(model, location.Index);
                    if (!(arrayMesh == null))
                    {
                        MeshBuilder.WheelLook wheelLook = MeshBuilder.LookOf(arrayMesh);
                        // One wheel with strips is enough to drop the whole wheel list below.
                        if (wheelLook != null && wheelLook.Strips != null && wheelLook.Strips.Count > 0)
                        {
                            flag = false;
                        }
                        list.Add((location.Index, arrayMesh, new System.Numerics.Vector3(pos[0], pos[1], pos[2])));
                    }
                }
            }
        }
        parts.Wheels = (flag ? list : null);
    }
}
