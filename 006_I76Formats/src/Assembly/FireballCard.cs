namespace I76.Formats.Assembly;

/// <summary>
/// The crash fireball motion card (dam_fbc_p1): a bike knocked off scales a moving 6-frame <c>XFS1_10</c>
/// burst from 128 to 384, rising 256 over 0.4s with a +112 up-drift, pivoted at its midpoint — this
/// motion scales the mesh's 256-unit quads directly (no model-space scale in dam_chip_m, which
/// builds the card's transform — 2A0E03F4/0448/0348), over ~28 frames — from random n1 the life is
/// 34/frames: 49, see below). Not an
/// explosion (1/n1_317, 1/Explosion00.efx, are credit-roll oddities); the mesh is caller-supplied,
/// so the game's optional 4th per-object sprite (property 1018) chases its centroid
/// (dmg_pup_fire, 2A0E0598) — a centroid translation, which these cards have too: their quad
/// centroids are off the pivot (-8/0/+8), uniformly. The zoom and drift are not such — over their
/// 0.4s the two sprite kinds stay within ~9% of each other — so where a card sprite supplies the
/// mesh it is both a move and a zoom (the four distinct split points of its bounds midpoint differ
/// per axis); a part (dam_BikeDrv, n1_0_12) has a collapsed bounds so the two never diverge, and
/// the motion property is a no-op for models with no such object (control2.cpp:16523). The spawn is a one-shot
/// (has_started: zero translation at age 0) and, for every card, a missing definition is the game's
/// own "prd file: %s : part %s does not exist" — valid only because clc_clsw's 20-second spawn
/// interval clamp is unbounded below (2A1E866C/2A145D80). The card hangs from the caller's object
/// (the mapping objects are children of the model object, 2A0E06B0); the frame swap is a loop,
/// texture property 2001 being tagged ANIMATED.
/// </summary>
public static class FireballCard
{
    /// <summary>6 frames, 34/frames seconds each — at the card's 0.4s life that is 48.4 card frames;
    /// at the part's n1 = 49 random window, 47.6–49.6 (dam_tex 0A0DEC58; 2A0E06F0: &amp; 7, then +1).</summary>
    public const int Frames = 6;
    /// <summary>
    /// At 6 per second one frame lasts about 0.167s, so the 0.4s life reaches frame index 2.
    /// </summary>
    public const float FramesPerSecond = 6f;
    /// <summary>The burst frame a card renders at a given age.</summary>
    public static string Frame(float age)
        => $"XFS1_10{(int)(MathF.Max(0f, age) * FramesPerSecond) % Frames + 1}";
}
