using System;
using System.Collections.Generic;
using Godot;
using I76.Sim.Weapons;

namespace I76.Game.Sim
{
    // Caltrops as real swarms. Each caltrop round scatters PerPatch four-pointed jacks across its
    // patch, set on the ground beside it, and they are released when the round leaves. One
    // MultiMesh draws the lot, so a full field is a handful of draw calls.
    public partial class CaltropPatches : Node3D
    {
        public const int MaxPatches = 400;
        public const int PerPatch = 32;

        // Length of one spike from the jack's centre.
        private const float Spike = 0.2f;

        private MultiMeshInstance3D _mmi;
        private MultiMesh _mm;
        private readonly Dictionary<Round, int> _slots = new();
        private readonly Stack<int> _free = new();
        private readonly List<Round> _gone = new();
        private System.Numerics.Vector3 _anchor;
        private bool _anchored;
        private int _made;

        // Hidden transform for spare instances: zero scale at the origin, so unused slots in a
        // patch draw nothing.
        private static readonly Transform3D Hidden =
            new(Basis.FromScale(Vector3.Zero), Vector3.Zero);

        public override void _Ready()
        {
            _mm = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                Mesh = Jack(),
                InstanceCount = MaxPatches * PerPatch,
            };
            // Every instance starts hidden so slots not yet handed out draw nothing.
            for (int i = 0; i < _mm.InstanceCount; i++)
                _mm.SetInstanceTransform(i, Hidden);

            _mmi = new MultiMeshInstance3D
            {
                Multimesh = _mm,
                // One instance spans the whole field; a wide cull margin keeps it from being culled.
                CastShadow = GeometryInstance3D.ShadowCastingSetting.On,
                ExtraCullMargin = 4096,
                MaterialOverride = new StandardMaterial3D
                {
                    AlbedoColor = new Color(0.86f, 0.88f, 0.92f, 1f),
                    Metallic = 0.35f,
                    Roughness = 0.4f,
                    EmissionEnabled = true,
                    Emission = new Color(0.55f, 0.57f, 0.6f, 1f),
                    EmissionEnergyMultiplier = 0.25f,
                },
            };
            AddChild(_mmi);
        }

        // Four three-sided spikes, one along each vertex direction of a regular tetrahedron.
        private static ArrayMesh Jack()
        {
            Vector3[] u = {
                Vector3.Up,
                new(MathF.Sqrt(8f / 9f) * MathF.Cos(0f),                        -1f / 3f,  MathF.Sqrt(8f / 9f) * MathF.Sin(0f)),
                new(MathF.Sqrt(8f / 9f) * MathF.Cos(2f * MathF.PI / 3f),        -1f / 3f,  MathF.Sqrt(8f / 9f) * MathF.Sin(2f * MathF.PI / 3f)),
                new(MathF.Sqrt(8f / 9f) * MathF.Cos(4f * MathF.PI / 3f),        -1f / 3f,  MathF.Sqrt(8f / 9f) * MathF.Sin(4f * MathF.PI / 3f)),
            };
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            foreach (Vector3 axis in u)
            {
                // A spike nearly parallel to Up would give a degenerate cross product, so Right is
                // used as the reference for the vertical spike.
                Vector3 side = axis.Cross(MathF.Abs(axis.Y) > 0.9f ? Vector3.Right : Vector3.Up).Normalized();
                Vector3 along = axis.Cross(side);
                const float r = Spike * 0.11f;
                Vector3 tip = axis * Spike;
                Vector3[] mid = new Vector3[3];
                for (int i = 0; i < 3; i++)
                    mid[i] = (side * MathF.Cos(i * 2f * MathF.PI / 3f)
                            + along * MathF.Sin(i * 2f * MathF.PI / 3f)) * r;
                // Three faces from the base triangle to the tip, each wound to face outward.
                for (int edge = 0; edge < 3; edge++)
                {
                    Vector3 a = mid[edge], b = mid[(edge + 1) % 3];
                    Vector3 normal = (b - a).Cross(tip - a).Normalized();
                    // If the normal points toward the jack centre the winding is flipped, keeping
                    // every face outward whatever order the base points come in.
                    if (normal.Dot((a + b + tip) / 3f) < 0)
                    {
                        (a, b) = (b, a);
                        normal = -normal;
                    }
                    verts.Add(a); verts.Add(b); verts.Add(tip);
                    for (int i = 0; i < 3; i++) normals.Add(normal);
                }
            }
            var arr = new Godot.Collections.Array();
            arr.Resize((int)Mesh.ArrayType.Max);
            arr[(int)Mesh.ArrayType.Vertex] = verts.ToArray();
            arr[(int)Mesh.ArrayType.Normal] = normals.ToArray();
            var mesh = new ArrayMesh();
            MeshArrays.AddSurfaceArrays(mesh, Mesh.PrimitiveType.Triangles, arr);
            return mesh;
        }

        // Deterministic [0,1) from a round and a jack, so a patch never re-scatters between frames.
        private static float Hash(int x, int y, int s)
        {
            unchecked
            {
                int h = x * 374761393 + y * 668265263 + s * 144665;
                // The >>> shifts are logical, so negative products do not smear sign bits into the
                // mix; unchecked lets the multiplies wrap.
                h = (h ^ (h >>> 13)) * 1274126177;
                // Only the low 16 bits are kept, so the result steps in 1/65535 and can reach
                // exactly 1.0 when all 16 bits are set.
                return ((h ^ (h >>> 16)) & 0xFFFF) / 65535f;
            }
        }

        public required Func<Vector3, float> GroundAt { get; init; }
        public required Func<System.Numerics.Vector3> Origin { get; init; }

        public void Frame(IReadOnlyList<Round> rounds, bool modern,
            Func<System.Numerics.Vector3, Godot.Vector3> toGodot, Func<Round, Godot.Aabb?> patch)
        {
            if (_mmi == null || _mm == null) return;
            if (!modern)
            {
                // Passing null releases every patch, so turning the detailed look back on scatters
                // each live round afresh.
                Release(null);
                _mmi.Visible = false;
                return;
            }
            _mmi.Visible = true;
            if (!_anchored)
            {
                _anchor = Origin();
                _anchored = true;
            }
            // The anchor is captured once and never moves, so all stored instance transforms stay
            // valid while the node follows it.
            Position = toGodot(_anchor);

            var live = new HashSet<Round>();
            foreach (Round r in rounds)
            {
                if (r.Kind != 14) continue;          // caltrop kind
                live.Add(r);
                if (_slots.ContainsKey(r)) continue;
                Godot.Aabb? box = patch(r);
                // A round with no patch box is still counted live but gets no slot, so it is asked
                // for its box again next frame.
                if (box == null) continue;
                int slot;
                // Freed slots are reused before new ones are opened; once MaxPatches slots are in
                // use, further rounds get no jacks until one is released.
                if (_free.Count > 0) slot = _free.Pop();
                else if (_made < MaxPatches) slot = _made++;
                else continue;
                _slots[r] = slot;
                Scatter(r, slot, box.Value, toGodot);
            }
            // Release runs after the loop so any slotted round missing from this frame's list is
            // hidden and its slot returned.
            Release(live);
        }

        private void Release(HashSet<Round> live)
        {
            if (_slots.Count == 0) return;
            // _gone is collected first because removing from _slots while enumerating its keys
            // would throw.
            _gone.Clear();
            foreach (Round r in _slots.Keys)
                if (live == null || !live.Contains(r)) _gone.Add(r);
            foreach (Round r in _gone)
            {
                // Hiding all PerPatch instances of the slot clears it before reuse.
                int slot = _slots[r];
                for (int i = 0; i < PerPatch; i++)
                    _mm.SetInstanceTransform(slot * PerPatch + i, Hidden);
                _free.Push(slot);
                _slots.Remove(r);
            }
        }

        // Place PerPatch jacks in the patch box, laid out in the round's own frame. Each sits on
        // the ground, scales by its hash, and spins about world-up — shapes, not copies.
        private void Scatter(Round r, int slot, Godot.Aabb box, Func<System.Numerics.Vector3, Godot.Vector3> toGodot)
        {
            Godot.Basis yaw = Coords.ToGodot(r.Rot.ToEngine());
            Godot.Vector3 centre = toGodot(r.Pos);
            Godot.Vector3 anchorGodot = toGodot(_anchor);
            // The seed mixes position and NetId so two rounds at the same spot still scatter
            // differently; masking to 31 bits keeps it non-negative before NetId is added.
            int seed = ((int)(uint)(r.Pos.X * 7f + r.Pos.Z * 13f) & 0x7FFFFFFF) + r.NetId;
            for (int i = 0; i < PerPatch; i++)
            {
                float du = Hash(i, seed, 1) - 0.5f;
                float dv = Hash(i, seed, 2) - 0.5f;
                Godot.Vector3 local = new(box.Position.X + (du + 0.5f) * box.Size.X,
                    0f, box.Position.Z + (dv + 0.5f) * box.Size.Z);
                Godot.Vector3 at = centre + yaw * local;
                float scale = 0.85f + 0.3f * Hash(i, seed, 3);
                // The jack's lowest points sit at -1/3 of the spike length (tetrahedron vertices
                // have y = -1/3), so lifting the centre by Spike*scale/3 rests the lower tips on
                // the ground; at scale 1 that is about 0.067.
                at.Y = GroundAt(at) + Spike * scale / 3f;
                // Spun about world-up by its hash so the jacks face any which way.
                Godot.Basis spin = new(Godot.Vector3.Up,
                    Hash(i, seed, 4) * MathF.Tau);
                // Instances are placed relative to the anchor because this node is moved to the
                // anchor each frame; world positions would be offset twice.
                Godot.Transform3D t = new(spin.Scaled(Godot.Vector3.One * scale), at - anchorGodot);
                _mm.SetInstanceTransform(slot * PerPatch + i, t);
            }
        }
    }
}
