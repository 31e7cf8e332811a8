using System.Numerics;
using I76.Formats.Bwd2;
using I76.Sim.Vehicles;

namespace I76.Sim.Weapons;

/// <summary>A weapon's hit: the effect and sound to play where it struck, and what it struck.</summary>
public sealed record Impact(string Effect, string Sound, Vector3 At, object Victim, uint Kind = 0, Vector3 Hit = default, Vector3 N = default, Vector3 Dir = default) : CombatEvent;

/// <summary>
/// A one-shot effect played at a point, not tied to a hit. It owns no sim state, so nothing needs cleaning up
/// and every output reads <c>Explosions</c> the same way.
/// </summary>
public sealed record Explosion(EffectDef Effect, Vector3 At) : CombatEvent;

/// <summary>The weapon's own report, not a contact: the shooter and the sound it makes.</summary>
public sealed record WeaponClick(Vehicle Shooter, string Sound) : CombatEvent;

/// <summary>
/// One flame blast: who fired it, with what, and its state from tick to tick.
/// </summary>
public sealed class Flame
{
    /// <summary>The firing vehicle.</summary>
    public required Vehicle Owner { get; init; }
    /// <summary>The weapon that fired it.</summary>
    public required Weapon Weapon { get; init; }
    /// <summary>The flame's style.</summary>
    public required int Style { get; init; }
    public int Damage;
    /// <summary>Spurt lifetime, ticks.</summary>
    public int Count;
    public bool Fired;
    public bool Built;
    /// <summary>End of the ground patch this blaze last drew.</summary>
    public System.Numerics.Vector3 PrevEnd;
    /// <summary>The owner's position and orientation last tick.</summary>
    public System.Numerics.Vector3 OwnerPos;
    public I76.Sim.Math.Rows OwnerRot;

    /// <summary>Fifty-seven cross-section samples, one per tick.</summary>
    public System.Numerics.Vector3[] Cross = new System.Numerics.Vector3[57];
    /// <summary>First sample that reads a body, or <c>-1</c> for none.</summary>
    public int FirstHit = -1;
}

/// <summary>A cluster round's payload: up to <see cref="Slots"/> children, each live or spent.</summary>
public sealed class Bomblets
{
    /// <summary>
    /// Live, At and Due are all sized by this count and indexed by the same slot number.
    /// </summary>
    public const int Slots = 14;

    /// <summary>The parent round whose state the children report through, for kills.</summary>
    public required Round Round;
    /// <summary>Undetonated children.</summary>
    public int Left;
    /// <summary>
    /// A slot index is valid in all three arrays together; a spent slot keeps its last At and Due
    /// values.
    /// </summary>
    public readonly bool[] Live = new bool[Slots];
    public readonly System.Numerics.Vector3[] At = new System.Numerics.Vector3[Slots];
    /// <summary>When each goes off.</summary>
    public readonly float[] Due = new float[Slots];
}

/// <summary>
/// Effect templates by .xdf, loaded on first use and shared.
/// </summary>
public sealed class EffectTemplates(System.Func<string, byte[]> read)
{
    // Effect files meant to be registered up front.
    public static readonly string[] Preloaded = ["xcarx1.xdf", "xbldx1.xdf", "xcars1.xdf"];

    private readonly System.Collections.Generic.Dictionary<string, EffectDef?> _byFile =
        new(System.StringComparer.OrdinalIgnoreCase);

    public EffectDef? this[string file]
    {
        get
        {
            if (_byFile.TryGetValue(file, out var hit)) return hit;
            var t = read(file) is { } b ? EffectDef.Read(file, b) : null;
            // When a second file's first geometry name is already keyed, the earlier template is
            // reused. Both files then resolve to one shared instance.
            if (t?.Geometry is [var g, ..] && !_byKey.TryAdd(g.Name, t))
                t = _byKey[g.Name];
            // A null result is cached as well, so a missing or unreadable file is read only once
            // and then stays null.
            return _byFile[file] = t;
        }
    }

    /// <summary>Keyed by the first geometry node's name, so files sharing it share one template.</summary>
    private readonly System.Collections.Generic.Dictionary<string, EffectDef> _byKey =
        new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Load the given files' templates ahead of use, so a later lookup never waits on the disk.
    /// </summary>
    public void Register(System.Collections.Generic.IEnumerable<string> files)
    {
        // The indexer fills the cache as a side effect, so the value returned here is discarded.
        foreach (var f in files) { _ = this[f]; }
    }
}

/// <summary>The radar scope: the sweep frames and the car's own projection.</summary>
public static class RadarScope
{
    /// <summary>Frames in one revolution of the sweep.</summary>
    public const int SweepFrames = 30;

    public const int PingSteps = 29;

    /// <summary>
    /// True where the camera is clear: a mask index of 1 is clear, anything else is not.
    /// </summary>
    public static bool[] WeaponCameraClear(byte[] maskIndices)
    {
        var clear = new bool[maskIndices.Length];
        for (var n = 0; n < clear.Length; n++) { clear[n] = maskIndices[n] == 1; }
        return clear;
    }

    /// <summary>
    /// Frame of the fixed scope that looks along a target: atan2(x, z) is the bearing
    /// from straight ahead, so frame 0 is dead ahead.
    /// </summary>
    public static int LockedFrame(float x, float z)
    {
        // With both components near zero the bearing is taken as 0, so a contact on top of the car
        // maps to frame 0 rather than an arbitrary atan2 result.
        var a = System.MathF.Abs(x) < 1e-5f && System.MathF.Abs(z) < 1e-5f ? 0f : System.MathF.Atan2(x, z);
        if (a < 0) { a += System.MathF.PI * 2; }
        // 4.7746487 is 30 / (2π), so a bearing of π (dead astern) gives frame 15.
        var frame = (int)(a * 4.7746487f); // SweepFrames per full turn
        // A bearing just under 2π can round up to 30 in float maths, so it wraps to 0 here.
        if (frame >= SweepFrames) { return frame - SweepFrames; }
        return frame < 0 ? frame + SweepFrames : frame;
    }

    /// <summary>
    /// The next revolution frame, wrapping back to 0 after the last.
    /// </summary>
    public static int NextSweep(int cur) => (cur + 1) % SweepFrames;

    /// <summary>True where a bearing lies between the last two swept frames.</summary>
    public static bool InPingWedge(int prev, int cur, float x, float z)
    {
        // The wedge splits the turn into PingSteps (29) parts, not SweepFrames (30), so frame
        // numbers map to slightly wider angles here than in LockedFrame.
        var step = System.MathF.PI * 2 / 29f;
        var a = prev * step;
        var b = cur * step;
        // Both ends are moved into (-π, π] to match the range of atan2, so the comparison below
        // uses the same signed bearing.
        if (a > System.MathF.PI) { a -= System.MathF.PI * 2; }
        if (b > System.MathF.PI) { b -= System.MathF.PI * 2; }
        var v = System.MathF.Abs(x) < 1e-5f && System.MathF.Abs(z) < 1e-5f ? 0f : System.MathF.Atan2(x, z);
        // The test is inclusive at both ends and assumes a is not greater than b. A pair that
        // straddles π, where a ends up positive and b negative, matches no bearing.
        return v >= a && v <= b;
    }

    /// <summary>
    /// A world position on the car's own radar projection: the contact's horizontal offset in the car's frame, scaled
    /// by range, so a contact at the range sits at the rim and its y is ignored; null outside the range.
    /// </summary>
    public static (float X, float Z)? Project(Sim.Math.Rows carRot, Vector3 carPos, Vector3 contactPos, float range)
    {
        var o = carRot.ToLocal(contactPos - carPos);
        var x = o.X / range;
        var z = o.Z / range;
        // The test is written as not-greater-than, so a contact exactly at the rim (x² + z² = 1)
        // is kept. For example, range 100 and a local offset of (60, 80) gives (0.6, 0.8).
        return !(x * x + z * z > 1) ? (x, z) : null;
    }
}
