using System;
using I76.Formats.Vegetation;
using Vec2 = System.Numerics.Vector2;
using Vec3 = System.Numerics.Vector3;
using Quat = System.Numerics.Quaternion;

namespace I76.Game.World;

/// <summary>One tumbleweed: where it is, how it turns, and its fade and life.</summary>
public struct Tumble
{
    public bool Active;
    public Vec3 Position;
    public Vec3 Velocity;
    public Quat Orientation;
    public float Scale;
    public float Radius;
    public int Variant;
    /// <summary>0 hidden .. 1 fully shown, by distance from the eye.</summary>
    public float Fade;
    /// <summary>A fixed 0..1 value per weed, for the shader's variety.</summary>
    public float Phase;
    /// <summary>Seconds left of a burst weed lying squashed; 0 while whole.</summary>
    public float Life;
    /// <summary>Seconds left caught on a shrub.</summary>
    public float Caught;
    public float GroundY;
    /// <summary>The ground's slope under the weed (rise per metre along x and z).</summary>
    public Vec2 Slope;
}

/// <summary>
/// The tumbleweed simulation of a vegetation region, in its frame with the simulation's z: weeds
/// start upwind of the eye within <see cref="Range"/>, roll downwind with the travelling gust
/// front, bounce over the ground, catch on shrubs, and burst when a car runs into them. A weed
/// that leaves the range starts again upwind.
/// </summary>
public sealed class TumbleweedField
{
    const float Gravity = 9.8f;
    /// <summary>Wind speed the weeds are carried towards at a full gust, m/s.</summary>
    const float Carry = 5f;
    const float Bounce = 0.45f;
    const float BurstSeconds = 2f;
    const float CaughtSeconds = 3f;

    readonly ITumbleGround _ground;
    readonly float[] _reach;
    readonly Random _rng;
    readonly Tumble[] _tumbles = new Tumble[16];

    public TumbleweedField(ITumbleGround ground, ulong seed, float[] reach)
    {
        _ground = ground;
        _reach = reach.Length > 0 ? reach : [0.8f];
        _rng = new Random(unchecked((int)(seed ^ (seed >> 32))));
    }

    /// <summary>How many weeds are about (at most 16).</summary>
    public int Count { get; set; }
    /// <summary>Distance from the eye within which weeds live.</summary>
    public float Range { get; set; } = 80f;
    /// <summary>The region's place along the wind, so its gusts line up with its neighbours'.</summary>
    public float FrontOffset { get; set; }
    public float Time { get; private set; }
    public int Bursts { get; private set; }
    public int Snags { get; private set; }
    public int Respawns { get; private set; }

    public ReadOnlySpan<Tumble> Tumbles => _tumbles.AsSpan(0, Math.Min(Count, _tumbles.Length));

    /// <summary>Weeds for a region's rate at a detail level.</summary>
    public static int CountFor(float rate, int level) => level <= 0 ? 0 : (int)MathF.Round(rate * 4f * level);

    /// <summary>The living range of a detail level.</summary>
    public static float RangeFor(int level) => 50f + 30f * Math.Clamp(level, 0, 3);

    /// <summary>Distances over which a weed fades in, from the far edge inwards.</summary>
    public static (float Start, float End) FadeIn(float range) => (range * 0.75f, range);

    /// <summary>Puts weed <paramref name="i"/> down at <paramref name="p"/>.</summary>
    public void Place(int i, Vec2 p)
    {
        if (i < 0 || i >= _tumbles.Length) return;
        Start(ref _tumbles[i], p);
    }

    void Start(ref Tumble t, Vec2 p)
    {
        int v = _rng.Next(_reach.Length);
        float scale = 0.8f + 0.4f * (float)_rng.NextDouble();
        float ground = _ground.Height(p.X, p.Y);
        t = new Tumble
        {
            Active = true, Variant = v, Scale = scale, Radius = _reach[v] * 0.5f * scale,
            Phase = (float)_rng.NextDouble(),
            Orientation = Quat.CreateFromYawPitchRoll((float)_rng.NextDouble() * MathF.Tau, 0, 0),
            GroundY = ground,
        };
        t.Position = new Vec3(p.X, ground + t.Radius, p.Y);
    }

    /// <summary>A spot upwind of the eye, inside the range, on ground that suits; null after a few tries.</summary>
    Vec2? Spot(Vec3 eye)
    {
        var up = -Wind.Direction;
        for (int k = 0; k < 8; k++)
        {
            float a = ((float)_rng.NextDouble() - 0.5f) * MathF.PI;
            var dir = new Vec2(up.X * MathF.Cos(a) - up.Y * MathF.Sin(a), up.X * MathF.Sin(a) + up.Y * MathF.Cos(a));
            var p = new Vec2(eye.X, eye.Z) + dir * Range * (0.5f + 0.45f * (float)_rng.NextDouble());
            if (_ground.Has(p.X, p.Y) && _ground.Suitable(p.X, p.Y) && !_ground.Blocked(p, 1f)) return p;
        }
        return null;
    }

    public void Step(float dt, Vec3 eye, ReadOnlySpan<TumbleCar> cars)
    {
        Time += dt;
        if (dt <= 0f) return;
        var (fadeStart, fadeEnd) = FadeIn(Range);
        for (int i = 0; i < Math.Min(Count, _tumbles.Length); i++)
        {
            ref var t = ref _tumbles[i];
            var flat = new Vec2(t.Position.X - eye.X, t.Position.Z - eye.Z);
            bool gone = t.Active && (flat.Length() > Range * 1.2f || !_ground.Has(t.Position.X, t.Position.Z));
            if (t.Active && t.Life > 0f && (t.Life -= dt) <= 0f) gone = true;
            if (!t.Active || gone)
            {
                if (Spot(eye) is not { } p) { t.Active = false; continue; }
                if (gone) Respawns++;
                Start(ref t, p);
                flat = new Vec2(t.Position.X - eye.X, t.Position.Z - eye.Z);
            }
            float d = flat.Length();
            float fade = 1f - Math.Clamp((d - fadeStart) / MathF.Max(fadeEnd - fadeStart, 1e-3f), 0f, 1f);
            t.Fade = t.Life > 0f ? fade * Math.Clamp(t.Life / BurstSeconds * 2f, 0f, 1f) : fade;
            if (t.Life > 0f) continue;

            // Cars: a car close and quick enough bursts the weed and flings it along.
            foreach (var car in cars)
            {
                if (car.Velocity.Length() < 3f || Vec3.Distance(car.Position, t.Position) > t.Radius + 1.5f) continue;
                Bursts++;
                t.Life = BurstSeconds;
                t.Velocity = car.Velocity * 0.6f + new Vec3(0, 2f, 0);
                break;
            }

            // Shrubs hold a weed a while.
            if (t.Caught > 0f) { t.Caught -= dt; t.Velocity = Vec3.Zero; continue; }
            var here = new Vec2(t.Position.X, t.Position.Z);
            if (t.Life <= 0f && _ground.Shrub(here) is { } shrub && Vec2.Distance(shrub.Position, here) < shrub.Radius + t.Radius)
            {
                Snags++;
                t.Caught = CaughtSeconds;
                t.Velocity = Vec3.Zero;
                // Pushed just past the shrub's downwind edge so it frees itself afterwards.
                var away = Vec2.Normalize(here - shrub.Position + Wind.Direction * 0.01f);
                var freed = shrub.Position + away * (shrub.Radius + t.Radius + 0.05f);
                t.Position = t.Position with { X = freed.X, Z = freed.Y };
                continue;
            }

            // The wind carries the weed towards the gust's speed.
            float along = Vec2.Dot(here, Wind.Direction) + FrontOffset;
            var wind = Wind.Direction * (Carry * Wind.Front(Time, along) * Wind.Breeze);
            float pull = 1f - MathF.Exp(-1.5f * dt);
            t.Velocity = new Vec3(t.Velocity.X + (wind.X - t.Velocity.X) * pull, t.Velocity.Y - Gravity * dt,
                t.Velocity.Z + (wind.Y - t.Velocity.Z) * pull);
            var next = t.Position + t.Velocity * dt;
            if (_ground.Blocked(new Vec2(next.X, next.Z), t.Radius)) { t.Velocity = new Vec3(-t.Velocity.X * 0.3f, t.Velocity.Y, -t.Velocity.Z * 0.3f); next = t.Position; }
            float ground = _ground.Rough(next.X, next.Z);
            if (next.Y - t.Radius <= ground)
            {
                next.Y = ground + t.Radius;
                // A bounce, and a small hop now and then as the gust lifts it.
                t.Velocity = t.Velocity with { Y = MathF.Abs(t.Velocity.Y) * Bounce + (_rng.NextDouble() < dt * 0.5 ? 2.5f : 0f) };
            }
            // Rolling: turned about the axis across its motion by distance over radius.
            var move = new Vec3(next.X - t.Position.X, 0, next.Z - t.Position.Z);
            float dist = move.Length();
            if (dist > 1e-5f)
            {
                var axis = Vec3.Normalize(Vec3.Cross(Vec3.UnitY, move));
                t.Orientation = Quat.Normalize(Quat.CreateFromAxisAngle(axis, dist / MathF.Max(t.Radius, 0.05f)) * t.Orientation);
            }
            t.Position = next;
            t.GroundY = ground;
            t.Slope = new Vec2((_ground.Height(next.X + 0.5f, next.Z) - _ground.Height(next.X - 0.5f, next.Z)),
                (_ground.Height(next.X, next.Z + 0.5f) - _ground.Height(next.X, next.Z - 0.5f)));
        }
    }
}
