using System.Numerics;

namespace I76.Editor.Intersections;

/// <summary>
/// Every intersection piece the game ships, in local coordinates; origin = the piece's (0,0) at
/// its south-left corner, road along local Z, half-width 5.
///
///   SQUARE  (T, X)        — the 10x10 footprint: corners (0,0) (10,0) (10,10) (0,10).
///   FORK-R  (g)           — a 10x25 straight plus the angled branch polygon.
///   FORK-L  (l)           — MIRROR of FORK-R (px -> 25 - px).
///   STRIP   (w)           — the 10x20 footprint.
///   TURN    (i)           — the eight-point octagon, 20x20.
/// </summary>
public static class PieceCatalogue
{
    public const float ForkDegrees = 40.9f;
    public const float ForkOriginZ = 2.73f;
    public const float Half = 5f;
    static readonly Vector2[] Square = { new(0, 0), new(10, 0), new(10, 10), new(0, 10) };
    /// <summary>
    /// The same angle as ForkDegrees, in radians (about 0.714). A change to one must be made to the
    /// other.
    /// </summary>
    static readonly float Fork = 40.9f * MathF.PI / 180f;

    // ---------------------------------------------------------------- arm sets
    static Arm[] TArms() => new[] { new Arm(new(Half, 0), MathF.PI), new Arm(new(Half, 10), 0), new Arm(new(Half + 5, Half), 0.5f * MathF.PI) };
    /// <summary>
    /// Reuses the T arms so indices 0 to 2 match between T and X. The extra west arm sits on the X
    /// = 0 edge with heading -pi/2.
    /// </summary>
    static Arm[] XArms() { var t = TArms(); return new[] { t[0], t[1], t[2], new Arm(new(0, Half), -0.5f * MathF.PI) }; }
    static Arm[] GArms() => new[] { new Arm(new(Half, 0), MathF.PI), new Arm(new(Half, 25), 0), new Arm(new(20, 20), Fork) };
    /// <summary>
    /// The mirror of GArms under px -&gt; 25 - px: the ends move from X = 5 to 20, the branch from
    /// 20 to 5, and the branch heading is negated.
    /// </summary>
    static Arm[] LArms() => new[] { new Arm(new(20, 0), MathF.PI), new Arm(new(20, 25), 0), new Arm(new(Half, 20), -Fork) };
    static Arm[] StripArms() => new[] { new Arm(new(Half, 0), MathF.PI), new Arm(new(Half, 20), 0) };
    static Arm[] CapArms() => new[] { new Arm(new(Half, 0), MathF.PI) };
    static Arm[] TurnArms() => new[] { new Arm(new(10, 0), MathF.PI) };

    // ---------------------------------------------------------------- polygons (local, Z-forward, north at +Z)
    static readonly Vector2[][] GPolys =
    {   // g fork-right
        new Vector2[] { new(0, 0), new(10, 0), new(10, 25), new(0, 25) },
        new Vector2[] { new(10, 0.9f), new(23.8f, 16.7f), new(16.2f, 23.3f), new(10, 16.1f) },
    };
    /// <summary>
    /// Each vertex is mirrored and the vertex order is reversed, so the winding stays the same
    /// after the X flip. For example, (23.8, 16.7) becomes (1.2, 16.7).
    /// </summary>
    static readonly Vector2[][] LPolys = GPolys.Select(p => p.Reverse().Select(v => new Vector2(25 - v.X, v.Y)).ToArray()).ToArray(); // l = MIRROR
    static readonly Vector2[] StripPoly = { new(0, 0), new(10, 0), new(10, 20), new(0, 20) };
    static readonly Vector2[][] CapPolys =
    {   // 'ijd27t1' / 'ijw29t1' cap
        new Vector2[] { new(0, 0), new(8, 8.6f), new(5.9f, 10), new(2.5f, 9.3f), new(0, 8) },
        new Vector2[] { new(0, 0), new(10, 0), new(10, 9.1f), new(8, 8.6f) },
    };
    static readonly Vector2[] Octagon =
    {   // 'i' turn, relative
        new(Half, 0), new(15, 0), new(20, 6), new(20, 14), new(15, 20), new(Half, 20), new(0, 14), new(0, 6),
    };

    /// <summary>
    /// Order matters: Pick falls back to the first matching entry, so for each shape and kind the
    /// lowest flavour is added first.
    /// </summary>
    static List<PieceDef> Build()
    {
        var defs = new List<PieceDef>();

        // the 12 flavour pieces
        for (int k = 1; k <= 3; k++)
        {
            // The flavour index k is both the Variant and the digit in the name. For example, k =
            // 2 gives "ita22_1".
            defs.Add(new PieceDef($"ita2{k}_1", PieceShape.T, 0, k, TArms(), new[] { Square }));
            defs.Add(new PieceDef($"ixa2{k}_1", PieceShape.X, 0, k, XArms(), new[] { Square }));
            defs.Add(new PieceDef($"iga2{k}_1", PieceShape.ForkRight, 0, k, GArms(), GPolys));
            defs.Add(new PieceDef($"ila2{k}_1", PieceShape.ForkLeft, 0, k, LArms(), LPolys));
        }
        // the single-variant pieces of the other kinds
        defs.Add(new PieceDef("itd27_1", PieceShape.T, 1, 1, TArms(), new[] { Square }));
        defs.Add(new PieceDef("ixd27_1", PieceShape.X, 1, 1, XArms(), new[] { Square }));
        defs.Add(new PieceDef("igd27_1", PieceShape.ForkRight, 1, 1, GArms(), GPolys));
        defs.Add(new PieceDef("ild27_1", PieceShape.ForkLeft, 1, 1, LArms(), LPolys));
        defs.Add(new PieceDef("igw29_1", PieceShape.ForkRight, 2, 1, GArms(), GPolys));
        defs.Add(new PieceDef("ilw29_1", PieceShape.ForkLeft, 2, 1, LArms(), LPolys));
        for (int k = 1; k <= 3; k++)
        {
            defs.Add(new PieceDef($"ija2{k}71", PieceShape.Strip, 0, k, StripArms(), new[] { StripPoly }));
            defs.Add(new PieceDef($"ica2{k}_1", PieceShape.TurnAround, 0, k, TurnArms(), new[] { Octagon }));
        }
        defs.Add(new PieceDef("ijd27t1", PieceShape.Cap, 1, 1, CapArms(), CapPolys));
        defs.Add(new PieceDef("ijw29t1", PieceShape.Cap, 2, 1, CapArms(), CapPolys));
        // the test pieces (isect)
        defs.Add(new PieceDef("itisect1", PieceShape.T, 0, 1, TArms(), new[] { Square }));
        defs.Add(new PieceDef("itisect2", PieceShape.T, 1, 1, TArms(), new[] { Square }));
        defs.Add(new PieceDef("ixisect1", PieceShape.X, 0, 1, XArms(), new[] { Square }));
        defs.Add(new PieceDef("ixisect2", PieceShape.X, 1, 1, XArms(), new[] { Square }));
        defs.Add(new PieceDef("iyisect1", PieceShape.ForkRight, 0, 1, GArms(), GPolys));
        defs.Add(new PieceDef("iyisect2", PieceShape.ForkRight, 1, 1, GArms(), GPolys));
        defs.Add(new PieceDef("iyisect3", PieceShape.ForkRight, 2, 1, GArms(), GPolys));
        defs.Add(new PieceDef("iyisect4", PieceShape.ForkLeft, 0, 1, LArms(), LPolys));
        defs.Add(new PieceDef("iyisect5", PieceShape.ForkLeft, 1, 1, LArms(), LPolys));
        defs.Add(new PieceDef("iyisect6", PieceShape.ForkLeft, 2, 1, LArms(), LPolys));
        defs.Add(new PieceDef("idisect1", PieceShape.Strip, 0, 1, StripArms(), new[] { StripPoly }));
        defs.Add(new PieceDef("idisect2", PieceShape.Cap, 1, 1, CapArms(), CapPolys));
        defs.Add(new PieceDef("ieisect1", PieceShape.TurnAround, 0, 1, TurnArms(), new[] { Octagon }));

        return defs;
    }

    /// <summary>All pieces.</summary>
    public static readonly IReadOnlyList<PieceDef> All = Build();

    /// <summary>
    /// ToDictionary throws on a duplicate key, so two names equal except for case would fail type
    /// initialisation.
    /// </summary>
    static readonly Dictionary<string, PieceDef> ByName = All.ToDictionary(d => d.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>Look up by piece name, '#'-stripped — 'ita21_1', 'iga22_1', 'ixisect1'.</summary>
    public static PieceDef? Lookup(string name) => ByName.GetValueOrDefault(name.Trim().TrimStart('#'));

    /// <summary>The piece for a shape and kind, picking a flavour index. Never crosses a kind boundary.</summary>
    public static PieceDef Pick(PieceShape shape, uint kind, int variant = 1)
    {
        // Folds any kind into 0..2. For example, 4 selects kind 1.
        kind %= 3;
        // The isect test pieces share shape and kind with real pieces and are never returned by
        // Pick. They can only be reached through Lookup.
        var set = All.Where(d => d.Shape == shape && d.Kind == kind && !d.Name.Contains("isect")).ToList();
        // An unknown variant falls back to the first piece of that shape and kind. Kinds 1 and 2
        // only have variant 1.
        return set.FirstOrDefault(d => d.Variant == variant) ?? set.FirstOrDefault();
    }

    /// <summary>True when the object type's high nibble of the low byte is 0x5.</summary>
    public static bool IsPieceType(uint objectType) => (objectType & 0xF0) == 0x50;
}
