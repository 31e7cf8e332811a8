using System.Numerics;

namespace I76.Editor.Objects;

/// <summary>
///     A bridge deck, as an axis and a width.
/// </summary>
/// <param name="Start">The point at one end of the deck's axis, in world coordinates.</param>
/// <param name="End">The point at the other end of the deck's axis, in world coordinates.</param>
/// <param name="Width">The deck's width across its axis, in map units.</param>
public readonly record struct Deck(Vector2 Start, Vector2 End, float Width)
{
    /// <summary>The unit direction from <see cref="Start" /> to <see cref="End" />.</summary>
    public Vector2 Axis => Vector2.Normalize(End - Start);

    /// <summary>The deck's length, along its axis.</summary>
    public float Length => Vector2.Distance(Start, End);

    /// <summary>
    ///     The deck running along a footprint's local Y extent, through the middle of its X extent,
    ///     as wide as that X extent.
    /// </summary>
    /// <param name="f">The footprint to take the deck from.</param>
    public static Deck Of(Footprint f)
    {
        // Use the footprint's local X midpoint, so the deck runs down the centre of its Y extent.
        float along = (f.Min.X + f.Max.X) / 2f;

        return new Deck(
            f.ToWorld(new Vector2(along, f.Min.Y)),
            f.ToWorld(new Vector2(along, f.Max.Y)),
            f.Max.X - f.Min.X);
    }

    /// <summary>
    ///     The deck's area as a footprint, from <see cref="Start" /> along its axis, widened across it.
    /// </summary>
    /// <param name="slack">How far past the deck's edge the zone reaches, on each side.</param>
    public Footprint Zone(float slack)
    {
        Vector2 axis = Axis;

        return new Footprint(
            Start,
            MathF.Atan2(axis.X, axis.Y),
            new Vector2(-Width / 2f - slack, 0f),
            new Vector2(Width / 2f + slack, Length));
    }
}

/// <summary>
///     How much of a bridge deck has no road surface beneath it.
/// </summary>
public static class DeckCover
{
    /// <summary>
    ///     The length of deck, in map units, sampled every few units along its axis, at which no road
    ///     passes near enough for the sample to lie on its surface.
    /// </summary>
    /// <param name="deck">The deck under test.</param>
    /// <param name="roads">The mission's decoded roads.</param>
    public static float Gap(Deck deck, IReadOnlyList<RoadPolyline> roads)
    {
        const float Along = 3f;
        const float reach = 12f;

        float missed = 0f;
        Vector2 direction = deck.Axis;

        // Samples run from Start every 3 units up to and including the length; e.g. a 10-unit deck
        // samples 0, 3, 6 and 9, so the total can be off by part of a step.
        for (float d = 0f; d <= deck.Length; d += Along)
        {
            Vector2 p = deck.Start + (direction * d);
            // Only roads within 12 units are searched, so a road wider than that may not be found
            // from the middle of a deck over it.
            RoadHit? hit = RoadGeometry.Nearest(roads, p, reach);

            // A sample counts as covered within the interpolated half-width plus one unit of
            // tolerance.
            if (hit is { Distance: var distance, HalfWidth: var halfWidth } && distance <= halfWidth + 1f)
            {
                continue; // there is surface here
            }

            // Each uncovered sample stands for one full 3-unit step of deck.
            missed += Along;
        }

        return missed;
    }
}
