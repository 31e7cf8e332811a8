using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using I76.Sim.Ai;
using I76.Sim.Collision;
using I76.Sim.Damage;
using I76.Sim.Fsm;
using I76.Sim.Math;
using I76.Sim.Weapons;
using Veh = I76.Sim.Vehicles.Vehicle;
using V3 = I76.Sim.Math.Double3;

namespace I76.Sim.Missions;

internal static class SpawnSpace
{
    static readonly (int A, int B)[] Formation =
    {
        // Behind the anchor first, up to three ranks deep.
        (0, -1), (0, -2), (1, -1), (-1, -1), (1, -2), (-1, -2), (0, -3), (1, -3), (-1, -3),

        // Then beside it and further out to the sides.
        (1, 0), (-1, 0), (2, -1), (-2, -1), (2, -2), (-2, -2), (2, 0), (-2, 0),

        // Then further back.
        (0, -4), (2, -3), (-2, -3),
        (1, -4), (-1, -4), (0, -5), (2, -4), (-2, -4), (0, -6), (1, -5), (-1, -5),
    };

    // How far a place may climb from the anchor's height, and how many rings
    // SpreadFrom searches.
    internal const float SpreadRise = 1.2f;
    internal const float SpreadGrade = 0.5f;
    internal const int SpreadRings = 6;

    // Half-widths of the lanes kept clear along a car's heading and along a set path.
    internal const float CarLane = 8f;
    internal const float PathLane = 6f;

    // How far ahead a car's heading counts, and how far from the anchor a car
    // or a path is considered at all.
    internal const float Reach = 200f;
    internal const float Near = 400f;

    /// <summary>
    /// A margin of three quarters of the longer of wheelbase and track, plus 1m; 3m and 1.6m give
    /// 3.25m.
    /// </summary>
    internal static float Radius(Veh v) =>
        MathF.Max(v.P.Wheelbase, v.P.Track) * 0.75f + 1;

    internal static Vector3 OnGround(SimWorld world, V3 p) =>
        new((float)p.X, world.Ground.Query(p.X, p.Y + 2, p.Z).Height, (float)p.Z);

    /// <summary>
    /// A car counts unless it has health, is dead and is a wreck; a car without health always
    /// counts.
    /// </summary>
    internal static bool Live(Veh v) =>
        !(v.Health is not null && DamageModel.IsDead(v) && v.Wreck);

    // How much open space a car at this point has before it touches another
    // live car. A car more than 4m above or below does not count.
    internal static float Room(SimWorld world, Vector3 at, Veh? self)
    {
        // With no other live car nearby this stays at float.MaxValue, so Clear passes.
        var room = float.MaxValue;

        foreach (var c in world.Vehicles)
        {
            if (c == self || !Live(c)) continue;

            var d = c.Pos.ToVector3() - at;

            // Only the flat distance matters once a car is within 4m in height.
            if (MathF.Abs(d.Y) > 4) continue;
            room = MathF.Min(room, MathF.Sqrt(d.X * d.X + d.Z * d.Z) - Radius(c));
        }

        return room;
    }

    // A place stays free for a car's own zone of about one fully swung wheel.
    internal static bool Clear(SimWorld world, Vector3 at, float radius, Veh? self) =>
        Room(world, at, self) >= radius + 0.5f;

    internal static V3? SpreadFrom(SimWorld world, Rows rot, V3 pos, Veh v)
    {
        float r = Radius(v);

        // A body fully swung in any direction, so the places tested are ones
        // its own corners would not catch on.
        float free = 2 * r + 1;

        float h0 = world.Ground.Query(pos.X, pos.Y + 2, pos.Z).Height;

        var right = new Vector3(rot.Right.X, 0, rot.Right.Z);
        var fwd = new Vector3(rot.Forward.X, 0, rot.Forward.Z);

        // A heading that points straight up or down has no flat part, so the world axes stand in
        // for it.
        if (right.LengthSquared() < 1e-6f || fwd.LengthSquared() < 1e-6f)
            (right, fwd) = (Vector3.UnitX, Vector3.UnitZ);

        right = Vector3.Normalize(right);
        fwd = Vector3.Normalize(fwd);

        var start = pos.ToVector3();

        for (int ring = 1; ring <= SpreadRings; ring++)
        {
            var order = new List<(int A, int B)>();

            for (int t = -ring; t <= ring; t++)
            {
                for (int b = -ring; b <= ring; b++)
                {
                    // Only the square's border belongs to this ring; inner cells were tried by
                    // earlier rings. Ring 2 gives 16 cells.
                    if (System.Math.Max(System.Math.Abs(t), System.Math.Abs(b)) == ring)
                        order.Add((t, b));
                }
            }

            // Within a ring, places nearer the anchor come first; ties go to the one further back,
            // then further left, so the order never changes between runs.
            order.Sort((a, c) => (a.A * a.A + a.B * a.B).CompareTo(c.A * c.A + c.B * c.B) is 0
               ? (a.B == c.B ? a.A.CompareTo(c.A) : a.B.CompareTo(c.B))
               : (a.A * a.A + a.B * a.B).CompareTo(c.A * c.A + c.B * c.B));

            foreach (var (t, b) in order)
            {
                // Ring steps are one full swung body apart, so with r = 2 a ring-1 place lies 5m
                // out along right, forward or both.
                var p = start + right * (t * free) + fwd * (b * free);

                if (!Standable(world, start, p, h0, r, v)) continue;

                // Clearance is checked at ground height, but the returned place keeps the anchor's
                // ground height h0 and is not yet set on the ground.
                var q = OnGround(world, new V3(p.X, h0, p.Z));
                if (Clear(world, q, r, v)) return new V3(p.X, h0, p.Z);
            }
        }

        return null;
    }

    // Walks from the anchor to the place in steps of at most 1.5m, failing on
    // impassable ground, a sudden step or too great a climb; then checks the
    // ground on all four sides and any structure standing there.
    internal static bool Standable(SimWorld world, Vector3 from, Vector3 at, float h0, float r, Veh? v)
    {
        var ground = world.Ground;
        float lift = h0;

        float length = (at - from).Length();
        // At least one step, so a place on top of the anchor is still checked.
        int split = System.Math.Max(1, (int)MathF.Ceiling(length / 1.5f));

        for (int i = 1; i <= split; i++)
        {
            var pt = from + (at - from) * (i / (float)split);

            if (ground.Impassable(pt.X, pt.Z)) return false;

            float h = ground.Query(pt.X, lift + 2, pt.Z).Height;

            // A step may rise half its horizontal length plus 0.15m, and the whole walk may never
            // leave the anchor's height by more than SpreadRise. For a 6m walk in 4 steps of 1.5m,
            // each step may rise 0.9m.
            if (MathF.Abs(h - lift) > 0.5f * (length / split) + 0.15f || MathF.Abs(h - h0) > SpreadRise) return false;

            // Each query starts from the last height found, so the walk follows the ground up and
            // down rather than jumping to a higher layer.
            lift = h;
        }

        // The four sides at the car's radius stand in for every orientation.
        foreach (var (dx, dz) in new[] { (r, 0f), (-r, 0f), (0f, r), (0f, -r) })
        {
            if (MathF.Abs(ground.Query(at.X + dx, lift + 2, at.Z + dz).Height - lift) >
                SpreadRise * 0.7f)
                return false;
        }

        return !InsideStructure(world, new Vector3(at.X, lift, at.Z), r);
    }

    internal static bool InsideStructure(SimWorld world, Vector3 at, float r)
    {
        if (world.Ground is not IHasStatics h) return false;

        foreach (var o in h.World.Objects)
        {
            if (!o.Solid) continue;

            float dx = at.X - o.Centre.X, dz = at.Z - o.Centre.Z;
            float reach = MathF.Max(o.Radius, o.BoundRadius) + r;

            if (dx * dx + dz * dz > reach * reach) continue;

            // A sphere counts only inside its own radius plus r, even when the wider reach above
            // already let the object through.
            if (o.SphereRadius > 0 && dx * dx + dz * dz < (o.SphereRadius + r) * (o.SphereRadius + r))
                return true;

            foreach (var b in o.Boxes)
            {
                var loc = b.Rot.ToLocal(at - b.Origin);

                // The box holds only if the car's 2.5m height overlaps the box's vertical span; a
                // box wholly overhead or underfoot is ignored.
                if (loc.X >= b.Min.X - r && loc.X <= b.Max.X + r &&
                    loc.Z >= b.Min.Z - r && loc.Z <= b.Max.Z + r &&
                    at.Y + 2.5f >= b.Origin.Y + b.Min.Y && at.Y <= b.Origin.Y + b.Max.Y)
                    return true;
            }
            // Each polygon or surface is tested by its axis-aligned bounds grown by r, so a
            // slanted or hollow shape blocks its whole rectangle.
            foreach (var pl in o.Polys.Concat(o.Surfaces))
            {
                if (pl.V.Length == 0) continue;

                float minX = float.MaxValue, maxX = float.MinValue;
                float minZ = float.MaxValue, maxZ = float.MinValue;
                float minY = float.MaxValue, maxY = float.MinValue;

                foreach (var t in pl.V)
                {
                    minX = MathF.Min(minX, t.X); maxX = MathF.Max(maxX, t.X);
                    minZ = MathF.Min(minZ, t.Z); maxZ = MathF.Max(maxZ, t.Z);
                    minY = MathF.Min(minY, t.Y); maxY = MathF.Max(maxY, t.Y);
                }

                if (at.X >= minX - r && at.X <= maxX + r &&
                    at.Z >= minZ - r && at.Z <= maxZ + r &&
                    at.Y + 2.5f >= minY && at.Y <= maxY)
                    return true;
            }
        }

        return false;
    }

    // Lanes to keep clear near the anchor: one ahead of each live computer car
    // along its motion or heading, and one along each segment of the given paths.
    internal static List<(Vector2 A, Vector2 B, float Pad)> Ways(
        SimWorld world, Veh anchor, IReadOnlyList<IReadOnlyList<Vector3>>? paths)
    {
        var at = new Vector2((float)anchor.Pos.X, (float)anchor.Pos.Z);
        var ways = new List<(Vector2 A, Vector2 B, float Pad)>();

        foreach (var c in world.Vehicles)
        {
            if (world.IsHuman(c) || c.IsEmplacement || !Live(c)) continue;

            var p = new Vector2((float)c.Pos.X, (float)c.Pos.Z);
            if (Vector2.Distance(p, at) > Near) continue;

            var head = new Vector2(c.Vel.X, c.Vel.Z);
            // Below 1m/s the car's facing stands in for its motion.
            if (head.LengthSquared() < 1) head = new Vector2(c.Rot.Forward.X, c.Rot.Forward.Z);

            // A car with no flat heading keeps a round zone of CarLane about itself.
            if (head.LengthSquared() < 1e-6f)
                ways.Add((p, p, CarLane));
            else
                ways.Add((p, p + Vector2.Normalize(head) * Reach, CarLane));
        }

        if (paths is not null)
        {
            foreach (var path in paths)
            {
                for (int i = 0; i < path.Count; i++)
                {
                    var a = new Vector2(path[i].X, path[i].Z);
                    var b = i + 1 < path.Count
                        ? new Vector2(path[i + 1].X, path[i + 1].Z) : a;

                    // The last point only gets its own zero-length lane when the path has a single
                    // point; otherwise it already ends the segment before it.
                    if (i + 1 == path.Count && i > 0) break;
                    if (SegDist(at, a, b) > Near) continue;

                    ways.Add((a, b, PathLane));
                }
            }
        }

        return ways;
    }

    static float SegDist(Vector2 p, Vector2 a, Vector2 b)
    {
        var ab = b - a; float len = ab.LengthSquared();

        // A zero-length segment measures distance to its one point.
        float t = len < 1e-9f
            ? 0 : System.Math.Clamp(Vector2.Dot(p - a, ab) / len, 0, 1);

        return Vector2.Distance(p, a + ab * t);
    }

    // How far this place lies outside the nearest lane; negative when it is
    // inside one.
    internal static float Wayside(
        List<(Vector2 A, Vector2 B, float Pad)> ways, Vector3 at)
    {
        var a = new Vector2(at.X, at.Z);

        var least = float.MaxValue;

        foreach (var (A, B, Pad) in ways)
            least = MathF.Min(least, SegDist(a, A, B) - Pad);

        // With no lanes this stays at float.MaxValue, so every place counts as clear of them.
        return least;
    }

    // A place for v near the anchor, taking the formation in order: the first
    // standable, clear place outside every lane wins; failing that, the clear
    // place least inside a lane; failing that, a ring search, and last a place
    // two steps behind the anchor, set on the ground.
    internal static V3 Beside(
        SimWorld world, Veh anchor, Veh v,
        IReadOnlyList<IReadOnlyList<Vector3>>? paths = null)
    {
        // The larger of the two radii sets the spacing, so neither car can touch the other's
        // formation slot.
        float r = MathF.Max(Radius(v), Radius(anchor));
        float step = 2 * r + 1;

        var pos = anchor.Pos;
        float h0 = world.Ground.Query(pos.X, pos.Y + 2, pos.Z).Height;

        var right = new Vector3(anchor.Rot.Right.X, 0, anchor.Rot.Right.Z);
        var fwd = new Vector3(anchor.Rot.Forward.X, 0, anchor.Rot.Forward.Z);

        if (right.LengthSquared() < 1e-6f || fwd.LengthSquared() < 1e-6f)
            (right, fwd) = (Vector3.UnitX, Vector3.UnitZ);

        right = Vector3.Normalize(right);
        fwd = Vector3.Normalize(fwd);

        var start = new Vector3((float)pos.X, h0, (float)pos.Z);

        var ways = Ways(world, anchor, paths);
        Vector3? best = null;
        float bestSpare = float.MinValue;

        foreach (var (t, b) in Formation)
        {
            var at = start + right * (t * step) + fwd * (b * step);

            if (!Standable(world, start, at, h0, r, v)) continue;

            var p = OnGround(world, new V3(at.X, h0, at.Z));
            if (!Clear(world, p, r, v)) continue;

            var spare = Wayside(ways, p);
            // The first fully fitting place wins, so the Formation order decides the preference.
            if (spare >= 0) return new V3(p.X, p.Y, p.Z);

            // Only a strictly better spare replaces the kept place, so an earlier formation slot
            // wins ties.
            if (spare > bestSpare) (bestSpare, best) = (spare, p);
        }

        if (best is { } fit) return new V3(fit.X, fit.Y, fit.Z);

        var spread = SpreadFrom(world, anchor.Rot, pos, v)
            ?? new V3(start.X - fwd.X * 2 * step, h0, start.Z - fwd.Z * 2 * step);
        // SpreadFrom returns the anchor's height, so the final place is set on the ground here.
        spread.Y = world.Ground.Query(spread.X, spread.Y + 2, spread.Z).Height;
        return spread;
    }
}

/// <summary>
/// Watches the computer-driven cars of a mission: when each one leaves its
/// sitting or hiding order, and whether it drives, fires or stays exposed
/// while hidden.
/// </summary>
public sealed class WakeAudit
{
    MissionSetup world;

    public WakeAudit(MissionSetup setup)
    {
        world = setup;

        Cars = world.Entities
            .Where(e => e.Vehicle is { } v && !v.IsEmplacement && v != world.World.Player)
            .Select(e => new Car(e))
            .ToList();
    }

    public List<Car> Cars { get; }

    public sealed class Car
    {
        public Car(Entity e) => Entity = e;

        public Entity Entity { get; }
        public float? Woke;
        public float? FirstShot;
        public float? MovedAsleep;
        public float? FiredAsleep;
        public float? LiveHidden;

        public AiOrder? WokeBy;
        public string? MovedOrder;

        // How long this car has been driving under throttle while still asleep;
        // it has to last a moment before it counts, so a brief press of the
        // throttle does not.
        internal float MoveRun;
        internal float LiveRun;
    }

    public static bool Asleep(AiOrder? o) =>
        o is null or AiOrder.Sit or AiOrder.Hide;

    public void Tick(float now, float dt)
    {
        foreach (var c in Cars)
        {
            var (e, v) = (c.Entity, c.Entity.Vehicle!);
            // Removed or dead cars keep their earlier records but are no longer updated.
            if (e.Removed || e.Dead) continue;

            bool asleep = Asleep(e.Order);

            if (!asleep && c.Woke is null)
            {
                c.Woke = now;
                c.WokeBy = e.Order;
            }

            // The run only builds before the car first wakes and resets on any tick without speed
            // and throttle.
            c.MoveRun = asleep && c.Woke is null && v.Speed > 2 && MathF.Abs(v.Throttle) > 0.05f
                ? c.MoveRun + dt : 0;

            // One second of steady movement is needed before it counts.
            if (c.MoveRun >= 1 && c.MovedAsleep is null)
            {
                c.MovedAsleep = now;
                c.MovedOrder = e.Order?.ToString() ?? "none";
            }

            // A hidden car that stays live for half a second is noted; helicopters are left out.
            c.LiveRun = e.Order == AiOrder.Hide && !v.IsHeli && Combat.IsLive(v)
                ? c.LiveRun + dt : 0;

            if (c.LiveRun >= .5f && c.LiveHidden is null)
                c.LiveHidden = now;
        }

        // Shots by watched cars; one fired while still asleep is noted apart.
        foreach (var ho in world.Combat.Events.OfType<ShotFired>())
        {
            var c = Cars.FirstOrDefault(c => c.Entity.Vehicle == ho.Shooter);
            if (c is null) continue;

            // Shots are tied to a watched car by its vehicle; shots from cars not watched are
            // ignored.
            c.FirstShot ??= now;
            if (Asleep(c.Entity.Order)) c.FiredAsleep ??= now;
        }
    }

    /// <summary>
    /// A car is reported if it never woke or if it moved, fired or stayed live while asleep or
    /// hidden.
    /// </summary>
    public IEnumerable<Car> Findings => Cars.Where(
        c => c.Woke is null || c.MovedAsleep is not null || c.FiredAsleep is not null ||
             c.LiveHidden is not null);
}
