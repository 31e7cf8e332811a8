namespace I76.Game.Sim;

/// <summary>
/// How far the muzzle flash reaches, and what it shows on. Each weapon class has its own
/// night reference (<see cref="Night"/>); a percentage setting blends from the plain
/// pre-authorship flash (<see cref="Before"/>, at 0) to that reference (at 100) and beyond
/// (up to 200), with the lamp energy scaled by daylight.
/// Pure arithmetic so it is provable without a window.
/// </summary>
public static class MuzzleReach
{
    /// <summary>100 is the shipped behaviour.</summary>
    public const int Default = 100;

    /// <summary>A feel default, declared as such.</summary>
    public const float ConeEdge = 0.3f;

    /// <summary>The floor the daylight scaling of the lamp energy keeps.</summary>
    public const float DayFloor = 0.12f;

    /// <summary>The weapon classes a flash is authored for. Everything else takes the
    /// pre-authorship parameters.</summary>
    public enum Gun { Handgun, MachineGun, Cannon, Rocket, Mortar, Other }

    /// <summary>Maps the .car's weapon id to its class.</summary>
    public static Gun Of(uint kind) => kind switch
    {
        18 => Gun.Handgun,
        1  => Gun.MachineGun,
        6  => Gun.Cannon,
        2 or 3 or 8 or 20 => Gun.Rocket,
        4 or 5 or 7 or 22 => Gun.Mortar,
        _ => Gun.Other,
    };

    /// <param name="Energy">Daylight-scaled.</param>
    /// <param name="Decay">Attenuation exponent.</param>
    public readonly record struct Lamp(float Range, float Energy, float Decay);

    /// <param name="Near">The lamp at the muzzle.</param>
    /// <param name="Far">The reach lamp.</param>
    public readonly record struct Flash(
        Lamp Near,
        Lamp Far,
        float Ahead,          // how far past the guns the emitter sits
        float Lift,           // how far up the emitter sits
        float Cone,           // deg full cone the fade completes over
        float Life,           // seconds
        float Specular,
        float Cabin);

    /// <summary>Loose parse: anything that is not a number is the default reading it returns, so
    /// a typo can never go dark.</summary>
    public static int Parse(string s) =>
        int.TryParse(s, out var v) ? Math.Clamp(v, 0, 200) : Default;

    /// <summary>The I76_MUZZLE_REACH hook overrides the in-game setting when it holds a number.
    /// DEBUG-ONLY, declared as harness.</summary>
    public static readonly int? Hook =
        int.TryParse(System.Environment.GetEnvironmentVariable("I76_MUZZLE_REACH"), out var hook) ? hook : null;
    /// <summary>I76_MUZZLE_OFF=1 turns the flash off.</summary>
    public static readonly bool Off =
        System.Environment.GetEnvironmentVariable("I76_MUZZLE_OFF") == "1";
    /// <summary>
    /// A hook number wins over Percent, and the result is clamped because the hook is read without
    /// any range check.
    /// </summary>
    public static int Setting => Math.Clamp(Hook ?? Percent, 0, 200);
    /// <summary>
    /// Mutable and unclamped on its own, since every reader goes through Setting or For, and both
    /// clamp to 0..200.
    /// </summary>
    public static int Percent = Default;
    /// <summary>The pre-authorship flash: a single near lamp and no far lamp.</summary>
    public static readonly Flash Before = new(
        Near: new(4f, .8f, 1f),
        Far:  new(4f, 0f, 1f),
        Ahead: 1.2f, Lift: 0f, Cone: 100f, Life: .05f, Specular: 1f, Cabin: .8f);

    /// <summary>Any setting between the cut and the shipped sizes, per weapon class; 100 is
    /// exactly the night reference, with the energy scaled by daylight.</summary>
    public static Flash For(Gun g, float daylight, int percent)
    {
        // Percent maps to a blend factor t of 0 to 2, where 0 gives Before, 1 gives Night and 2
        // extrapolates past it. For example, 150 gives t = 1.5, so the machine-gun far range is 4
        // + (65 - 4) * 1.5 = 95.5.
        var t = Math.Clamp(percent, 0, 200) / 100f;
        static float Lerp(float a, float b, float k) => a * (1 - k) + b * k;
        var full = Night(g);
        var cut = Before;
        var day = Daylight.Scale(daylight, DayFloor);
        // Only the night energy is scaled by daylight, not the Before energy. So at t = 0 the
        // plain flash keeps its full .8 near energy in any light, and daylight only matters as t
        // rises.
        Lamp L(Lamp a, Lamp b) =>
            new(Math.Max(.5f, Lerp(a.Range, b.Range, t)),
                Math.Max(0,   Lerp(a.Energy, b.Energy * day, t)),
                Math.Clamp(Lerp(a.Decay, b.Decay, t), .1f, 2f));
        // Every field is floored or clamped after the blend because t above 1 extrapolates. For
        // example, the far decay at t = 2 is 1 * -1 + .15 * 2 = -.7, which the clamp lifts to .1.
        return new(L(cut.Near, full.Near),
            L(cut.Far, full.Far),
            Math.Max(0, Lerp(cut.Ahead, full.Ahead, t)),
            Math.Max(0, Lerp(cut.Lift,  full.Lift,  t)),
            Math.Clamp(Lerp(cut.Cone,   full.Cone,  t), 30, 179),
            Math.Max(.02f, Lerp(cut.Life, full.Life, t)),
            Math.Clamp(Lerp(cut.Specular, full.Specular, t), 0, 1),
            Math.Max(0, Lerp(cut.Cabin, full.Cabin, t)));
    }

    /// <summary>Night reference per weapon class — pure data, exact. Anything without its own
    /// entry keeps <see cref="Before"/>.</summary>
    public static Flash Night(Gun g) => g switch
    {
        Gun.Handgun    => new(new(3f, .28f, 1f),  new(25f, .9f, .15f), 1.2f, 1.5f, 100f, .05f, .5f, .2f),
        Gun.MachineGun => new(new(4f, .36f, 1f),  new(65f, 1.8f, .15f), 1.5f, 2.5f, 100f, .05f, .5f, .2f),
        Gun.Cannon     => new(new(5f, .48f, 1f),  new(85f, 2.8f, .15f), 1.8f, 3f, 100f, .07f, .5f, .2f),
        Gun.Rocket     => new(new(4.5f, .4f, 1f), new(70f, 2.1f, .15f), 1.5f, 2.5f, 100f, .1f, .5f, .2f),
        Gun.Mortar     => new(new(4f, .36f, 1f),  new(60f, 1.8f, .15f), 1.5f, 2.5f, 100f, .08f, .5f, .2f),
        _              => Before,
    };

    /// <summary>
    /// Combines the live daylight and the effective setting, so two calls can differ when either of
    /// those changes in between.
    /// </summary>
    public static Flash Current(Gun g) => For(g, Daylight.Current, Setting);
}
