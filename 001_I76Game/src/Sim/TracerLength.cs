namespace I76.Game.Sim;

/// <summary>How long a round's tracer is drawn: never longer than the way it has come from the
/// muzzle, so a fresh round's streak does not reach back behind the gun.</summary>
public static class TracerLength
{
    /// <summary>The distance flown at the drawn moment: the round's travelled distance less the
    /// part of this tick's <paramref name="step"/> not yet reached at <paramref name="alpha"/>.</summary>
    public static float Flown(float travelled, float step, float alpha) =>
        MathF.Max(0f, travelled - step * (1f - alpha));

    /// <summary>A modern streak of <paramref name="length"/>, cut to the distance flown.</summary>
    public static float Streak(float length, float flown) => MathF.Min(length, flown);

    /// <summary>The 1997 tracer bar: one tick's step long, cut to the distance flown.</summary>
    public static float Bar(float step, float flown) => MathF.Min(step, flown);
}
