using System.Numerics;
using I76.Editor.Objects;
using I76.Formats.Assembly;
using I76.Formats.Mission.Edit;

namespace I76.Editor.Roads;

/// <summary>
/// Bridges and tunnels, and the two places that must agree with AssmMateCAL <c>BustAMove</c>: how a piece's
/// attach joints turn into a placement, and how a series of pieces tiles a distance.
/// </summary>
public static class RoadStructures
{
    public const float BridgeMaxGrade = 0.07f;     // the deep facing's G4 slopes already total 7% along a bridge
    public const float BridgeWidth = 10f;          // laid across two 5 m quadrants
    public const float Tolerance = 0.06f;          // an attach within this of the level is level
    public const float AxisToleranceDegrees = 25f; // the AI reroutes around a crossing this far off the axes

    /// <summary>
    /// AssmMateCAL's <c>objTransform</c> (ported for a z-up world and lifted here so placing an assembly is a
    /// tested transform rather than Vector3 sign conventions): the Euler → matrix cal applies to an
    /// assembly, transposed, with roll dropped — <c>cy, sy*sp, -sy*cp / 0, cp, sp / sy, -cy*sp, cy*cp</c>.
    /// A server-placed calset rotates by the transpose, <c>(x,y,z) → (x·cy + z·sy, x·sy·sp + y·cp − z·cy·sp,
    /// −x·sy·cp + y·sp + z·cy·cp)</c>, which is what decides which way anything on either end points.
    /// </summary>
    public static float[] Rotation(float yaw, float pitch)
    {
        var sy = MathF.Sin(yaw);
        var cy = MathF.Cos(yaw);
        var sp = MathF.Sin(pitch);
        var cp = MathF.Cos(pitch);
        return
        [
            cy, 0f, -sy,
            -sy * sp, cp, -cy * sp,
            sy * cp, sp, cy * cp,
        ];
    }

    /// <summary>Across-the-bridge in world x/y for a heading — the direction piece joints' <c>X</c> points.</summary>
    private static Vector2 Right(float yaw) => new(MathF.Cos(yaw), -MathF.Sin(yaw));

    public static StretchPlan Plan(StretchQuery q) => q.Mode switch
    {
        BuildMode.Bridge => PlanBridge(q),
        BuildMode.Tunnel => PlanTunnel(q),
        _ => throw new ArgumentException("a ground road has no stretch"),
    };

    /// <summary>
    /// A failed plan starts and ends at the drag start with a +Y direction and empty lists. Only
    /// the problem text carries meaning.
    /// </summary>
    private static StretchPlan Fail(StretchQuery q, string problem) => new(q.Mode, q.Start, q.Start, Vector2.UnitY,
        0, 0, 0, [], null, "", [], problem, [], [], []);

    private static bool Direction(StretchQuery q, out Vector2 u, out float d)
    {
        var delta = q.Aim - q.Start;
        if (q.Heading is { } heading && heading.LengthSquared() > 1e-6f)
        {
            u = Vector2.Normalize(heading);
            d = Vector2.Dot(delta, u); // project the release onto the road, so a wobbly drag is still one line
            // A release less than 1 m ahead along the heading, or behind it, is not a stretch.
            return d > 1f;
        }

        d = delta.Length();
        // A zero-length drag still gets a unit direction, but it is reported as too short.
        u = d > 1e-3f ? delta / d : Vector2.UnitY;
        return d > 1f;
    }

    // ── bridge ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Piers stand at the units' own attach joints, so a bridge plan is one placement per pier rather than one
    /// clone box per quadrant. The deck is pitched to the chosen grade and each pier takes the pitch that meets
    /// its next joint, which is exactly how <c>BustAMove</c> reads a hand-built bridge back: joint 1 rotated,
    /// then distance divided by the cosine of that pitch. Canyon steps then lie flat in the file, so what the
    /// editor shows between two piers is what they will build.
    /// </summary>
    private static StretchPlan PlanBridge(StretchQuery q)
    {
        var catalogue = StretchPieces.For(q.Catalogue, BuildMode.Bridge);
        if (catalogue.Count == 0 && q.Only == null) return Fail(q, "The palette has no bridge pieces");
        if (!Direction(q, out var u, out var drawn)) return Fail(q, "Drag out the length of the bridge");

        // The bridge runs as far as the drag asks, with one exception: a bridge shorter than its shortest
        // piece cannot exist (a ".1" piece is five metres of ramp on each side of its deck), and short of
        // that the only way to build it is to let it overshoot. Everything else is the drag — even a
        // section that reads as an error in the file reads it back exactly, and the stretch keeps the
        // pieces the drag asked for beyond the deck end level with it.
        var tiling = StretchPieces.Tile(catalogue, q.Only, drawn);
        if (tiling is null) return Fail(q, $"Too short for a bridge: the shortest piece is {catalogue.Min(StretchPieces.Length):0} m");

        var top = tiling.Length;
        var start = q.StartHeight ?? q.Ground(q.Start);
        var maxGrade = MathF.Min(q.MaxGrade, BridgeMaxGrade);

        // The grade is held over the whole run: the pitch is the rise to the ground at the far end, clamped
        // to the grade, and the far end is pulled in by the cosine of that pitch; a few passes settle it.
        float pitch = 0, horizontal = 1;
        var end = q.Start + u * top;
        // Moving the far end changes the ground read there, so pitch and end are recomputed
        // together. Four passes is the fixed settling budget.
        for (var pass = 0; pass < 4; pass++)
        {
            // The rise to the far end's ground is spread over the slope length and clamped to the
            // grade. For example, start 100 m, ground 110 m and top 100 m give 0.1, which clamps
            // to 0.07.
            pitch = Math.Clamp((q.Ground(end) - start) / top, -maxGrade, maxGrade);
            // Pitch is treated as a sine, so this is its cosine. The clamp keeps it far inside ±1.
            // At 0.07 it gives about 0.99755, which pulls a 100 m run in to about 99.76 m on the
            // map.
            horizontal = MathF.Sqrt(1 - pitch * pitch); // the cosine that comes back out as pitch in a file
            end = q.Start + u * (top * horizontal);
        }

        // The rise is the sine times the slope length (top), not the horizontal run.
        var endHeight = start + pitch * top;
        // Atan2(x, y) measures yaw from +Y, turning towards +X.
        var yaw = MathF.Atan2(u.X, u.Y); // 0 = +Y, the direction BustAMove opens with
        // Pitch is a sine of the deck angle, so Asin recovers the angle the pieces are tilted by.
        var angle = MathF.Asin(pitch);
        var right = Right(yaw);

        var pieces = new List<StretchPiece>();
        float run = 0;
        foreach (var item in tiling.Pieces)
        {
            var end0 = item.DeckEnds()[0];
            var length = StretchPieces.Length(item);
            // Each piece's first deck-end joint is placed on the drawn line. Its across (X) and
            // along (Z) offsets are backed out, with the along one scaled to the horizontal.
            var origin = q.Start + u * (run * horizontal) - right * end0.Position.X - u * (end0.Position.Z * horizontal);

            pieces.Add(new StretchPiece(item, origin, yaw, angle, start + pitch * run, length, run * horizontal)
            {
                // The joint marks the top of the slab, so move the piece down by the height the mark adds on
                // the way — the shift ChipVictim applies, and what keeps the deck surface on the drawn line.
                OriginY = start + pitch * run - (end0.Position.Y * horizontal + end0.Position.Z * pitch),
            });
            run += length;
        }

        var top2d = top * horizontal;
        var notes = new List<string>();
        var strip = new List<Vector2>();
        var deckHeights = new List<float>();
        var groundHeights = new List<float>();
        // The deck is sampled about every 4 m, with at least two intervals. The loop is inclusive.
        // For example, top2d 30 m gives 8 intervals of 3.75 m and 9 samples.
        var nSamples = Math.Max(2, (int)MathF.Ceiling(top2d / 4f));
        float over = 0, worstOver = 0; float worstAt = 0;
        float buried = 0; // how far the deck stands above the ground at its highest
        var underPier = pieces.Select(p => p.Along).ToList();
        for (var i = 0; i <= nSamples; i++)
        {
            var run2d = top2d * i / nSamples;
            var p = q.Start + u * run2d;
            // run2d / horizontal turns map distance back into slope distance, which is what the
            // pitch multiplies.
            var deck = start + pitch * (run2d / horizontal);
            // Clearance is taken against the highest of the centreline and 4.5 m either side,
            // which stays inside the 10 m deck width.
            var ground = MathF.Max(q.Ground(p), MathF.Max(q.Ground(p + right * 4.5f), q.Ground(p - right * 4.5f)));
            strip.Add(p); deckHeights.Add(deck); groundHeights.Add(q.Ground(p));
            buried = MathF.Max(buried, deck - q.Ground(p));
            // Ground within 4 m of a piece's start is where a pier stands, so it is not counted as
            // burying the deck.
            var beside = underPier.Any(j => MathF.Abs(j - run2d) < 4f); // under a pier: the ground rises to meet the deck
            if (ground > deck + 0.4f && !beside)
            {
                // Each buried sample stands for one sample interval of deck length.
                over += top2d / nSamples;
                if (ground - deck > worstOver) { worstOver = ground - deck; worstAt = run2d; }
            }
        }
        if (over > 0) notes.Add($"The deck is below the ground for {over:0} m (up to {worstOver:0.0} m, {worstAt:0} m along): the bridge is buried there. Use a tunnel, or start higher.");
        if (MathF.Abs(q.Ground(end) - endHeight) > 1f)
            notes.Add($"The grade is held to {maxGrade * 100:0}%: the far end stands {MathF.Abs(endHeight - q.Ground(end)):0.0} m {(endHeight > q.Ground(end) ? "above" : "below")} the ground, which is graded to meet it.");

        // The ground stands up under every pier and falls away between them, which is what reads on the 2D map
        // as a bridge risen up on pillars: an under-joint sits ~+0.98 m above the ground it stands on while a
        // joint between two piers may be anywhere from level to a 30 cm embankment. Pier 0 rests on the ground;
        // the rest of the line is what the raising below it will do.
        var between = pieces.Skip(1).Count(p => MathF.Abs(q.Ground(p.Origin) - p.OriginY) > Tolerance);
        var raised = new List<string>();
        if (buried > 1.5f && between > 0)
            raised.Add($"The deck stands up to {buried:0} m above the ground: the ground is raised under {between} joint{(between == 1 ? "" : "s")} like a pier.");

        // This folds the heading into 0–90 degrees. % keeps the sign of a negative yaw, and Abs
        // removes it. For example, 100° becomes 10°, and 60° becomes 60° and then 30° on the next
        // line, which exceeds the 25° limit.
        var offAxis = MathF.Abs(MathF.Atan2(u.X, u.Y) * 180f / MathF.PI % 90f);
        offAxis = MathF.Min(offAxis, 90f - offAxis);
        if (offAxis > AxisToleranceDegrees)
            notes.Add($"The bridge is {offAxis:0} degrees off the map's axes: AI cars will not cross a bridge more than {AxisToleranceDegrees:0} degrees off them.");

        if (q.OnMap is { } onMap)
        {
            if (!onMap(q.Start) || !onMap(end) || pieces.Any(p => !onMap(p.Origin)))
                return Fail(q, "The bridge runs off the map");
        }

        var drewM = $"{drawn:0} m drawn";
        // The grade format shows an explicit sign and prints a zero grade as plain 0.
        var fix = $"{tiling.Describe()}: {top:0} m ({(MathF.Abs(tiling.Error) < 0.5f ? "as drawn" : drewM)}), grade {pitch * 100:+0.0;-0.0;0}%";
        return new StretchPlan(BuildMode.Bridge, q.Start, end, u, top2d, start, endHeight, pieces, tiling, fix, notes,
            null, strip, deckHeights, groundHeights)
        {
            Notes = raised,
        };
    }

    // ── tunnel ─────────────────────────────────────────────────────────

    private static StretchPlan PlanTunnel(StretchQuery q)
    {
        var catalogue = StretchPieces.For(q.Catalogue, BuildMode.Tunnel);
        if (catalogue.Count == 0 && q.Only == null) return Fail(q, "The palette has no tunnels");
        if (!Direction(q, out var u, out var drawn)) return Fail(q, "Drag out the length of the tunnel");

        var tiling = StretchPieces.Tile(catalogue, q.Only, drawn);
        if (tiling is null) return Fail(q, $"Too short for a tunnel: the shortest is {catalogue.Min(StretchPieces.Length):0} m");

        var piece = tiling.Pieces[0];
        var tube = StretchPieces.Length(piece);
        var yaw = MathF.Atan2(u.X, u.Y);
        var right = Right(yaw);
        // The piece origin is stepped back by its tunnel offsets so that its mouth lands on the
        // drag start.
        var start = q.Start - right * piece.TunnelX - u * piece.TunnelZ0;

        // The far portal stands a tube's length on from where the drag started.
        var end = q.Start + u * tube;
        var footprint = Footprint.Of(piece, new Vector3(start.X, 0, start.Y), yaw);
        var samples = footprint.Corners().Append(footprint.Centre).ToArray();

        // The whole tube runs level: the floor joint and the deck line between the mouths both answer to
        // the launch height, however far up a hill the far end is.
        var level = q.StartHeight ?? samples.Average(p => q.Ground(p));
        var notes = new List<string>();
        float worstCut = 0, worstFill = 0;
        var strip = new List<Vector2>();
        var deckHeights = new List<float>();
        var groundHeights = new List<float>();
        var nSamples = Math.Max(2, (int)MathF.Ceiling(tube / 4f));
        for (var i = 0; i <= nSamples; i++)
        {
            var p = q.Start + u * (tube * i / nSamples);
            strip.Add(p); deckHeights.Add(level); groundHeights.Add(q.Ground(p));
        }

        // What sticks out either side of the opening: a cut deep in a hill buries a lot of tube (cheap), a
        // fill stands on tube above the slope (taller, and it looks it).
        for (var xi = 0; xi <= 6; xi++)
            for (var zi = 0; zi <= 8; zi++)
            {
                // A 7 × 9 grid across the piece's local X/Z bounds, mapped to world space through
                // the footprint.
                var p = footprint.ToWorld(new Vector2(piece.MinX + (piece.MaxX - piece.MinX) * xi / 6f, piece.MinZ + (piece.MaxZ - piece.MinZ) * zi / 8f));
                var ground = q.Ground(p);
                worstCut = MathF.Max(worstCut, ground - level);
                worstFill = MathF.Max(worstFill, level - ground);
            }

        if (worstFill > 6) notes.Add($"The ground is up to {worstFill:0} m below the tunnel floor: the mountain stands on {worstFill:0} m of fill and sticks out of the terrain. Start lower, or pick a hill.");
        else if (worstFill > 3) notes.Add($"The mountain stands on up to {worstFill:0} m of fill.");

        if (worstCut > AxisToleranceDegrees) notes.Add($"The tunnel is cut {worstCut:0} m into the hill at its highest: a deep cut.");

        var startGround = q.Ground(q.Start);
        var endGround = q.Ground(end);
        // Either portal more than 4 m off the natural ground is reported.
        if (MathF.Abs(startGround - level) > 4 || MathF.Abs(endGround - level) > 4)
            notes.Add($"A portal stands {MathF.Max(MathF.Abs(startGround - level), MathF.Abs(endGround - level)):0} m from the natural ground: the ground is levelled under the mountain and the road is graded out of it.");

        if (q.OnMap is { } onMap)
        {
            if (!onMap(q.Start) || !onMap(end) || footprint.Corners().Any(p => !onMap(p)))
                return Fail(q, "The tunnel runs off the map");
        }

        // Level at the height the tunnel was pinned to rather than pitched to the far mouth, so the interior
        // stack sits at the level the roof was cut to.
        var placed = new StretchPiece(piece, start, yaw, 0, level, tube, 0) { OriginY = level };
        var fix = $"{piece.Name}: tube {tube:0} m ({(MathF.Abs(tiling.Error) < 0.5f ? "as drawn" : $"{drawn:0} m drawn")}), level at {level:0.0} m";
        return new StretchPlan(BuildMode.Tunnel, q.Start, end, u, tube, level, level,
            [placed], tiling, fix, notes, null, strip, deckHeights, groundHeights);
    }

    /// <param name="conform">
    /// Whether the road's own ground is read from and raised to the terrain (`RoadPlanner.Commit`). A road that
    /// joins a road already placed passes <c>false</c> and its ground comes from the baseline
    /// (<see cref="RoadOwnGround"/>), so geometry placed since the pass does not flow down the <c>.ter</c> through
    /// that mend's deformed saturated tile and wreck what was built. The structure half (a bridge's piers, a
    /// tunnel's portals) is unchanged by this.
    /// </param>
    public static Result? Commit(IMapDocument doc, ObjectLayer layer, RoadStore roads, StretchPlan plan,
        bool cutRoads, RoadGrade.Settings grade, RoadTerrain.Settings shoulder, uint roadKind = 0,
        SnapResult? start = null, bool conform = true)
    {
        // A failed plan commits nothing and records no edit.
        if (!plan.Ok) return null;
        // Every mode other than tunnel is committed as a bridge.
        if (plan.Mode != BuildMode.Tunnel) return CommitBridge(doc, layer, roads, plan, cutRoads, shoulder);
        return CommitTunnel(doc, layer, roads, plan, grade, shoulder, roadKind, start, conform);
    }

    /// <summary>
    /// The bridge half: one prop per piece at its own joint pitch, flattened under each deck end onto the
    /// grade the deck runs at. The deck is <em>not</em> carried as a road segment: `TerrainRoadPolys_3TS`
    /// evaluates terrain height only, so a road polyline over a bridge deck contributes
    /// the ground under it, never the deck geometry — the bridge stays the `.assm` units, and a road that
    /// passes under one is a separate drag across it.
    /// </summary>
    private static Result? CommitBridge(IMapDocument doc, ObjectLayer layer, RoadStore roads, StretchPlan plan,
        bool cutRoads, RoadTerrain.Settings shoulder)
    {
        var rec = new HeightRecorder(doc);
        var piers = 0;
        var right = Right(plan.Yaw);

        // The raised ground under every pier (BustAMove::ChipVictim's 5 m box under each mount point): the
        // deck is laid down across the whole stretch at the one grade, and what makes the thing stand up is
        // the solid filled in under every joint that does not already sit on the ground. The first pad is as
        // wide as the approach; only the later ones count as piers.
        float WorldSpace(Vector2 p) => RoadTerrain.Ground(doc, p.X, p.Y);
        for (var k = 0; k < plan.Pieces.Count; k++)
        {
            var p = plan.Pieces[k];
            // A piece whose origin already sits within Tolerance of the ground gets no pad and
            // does not count as a pier.
            if (MathF.Abs(WorldSpace(p.Origin) - p.OriginY) <= Tolerance) continue;
            var first = k == 0;
            // The first pad gets a 6.5 m flat and the approach shoulder. Later pads get a 2.5 m
            // flat and a 5 m shoulder.
            Pad(doc, rec, p.Origin, right, p.OriginY, (first ? 6.5f : 2.5f), first ? shoulder.Shoulder : 5f);
            if (!first) piers++;
        }

        // If the far end is off the ground by more than 0.15 m, it is graded over a strip from 2 m
        // before it to 8 m past it.
        if (MathF.Abs(WorldSpace(plan.End) - plan.EndHeight) > 0.15f)
            Conform(doc, rec, [plan.End - plan.Dir * 2, plan.End + plan.Dir * 8], plan.EndHeight, 6.5f, shoulder.Shoulder);

        var lines = new List<RoadOp>();
        var cut = 0;
        // When cutRoads is false, no road ops are produced and cut stays 0.
        if (cutRoads) lines = RoadSplit.Ops(roads.Roads, new Deck(plan.Start, plan.End, BridgeWidth), out cut);

        // A bridge built over open ground cuts nothing: report that as the ground the deck was graded across,
        // not as a count of roads ("0 roads cut").
        var command = new RoadCommand(cut > 0 ? $"Cut {cut} road{(cut == 1 ? "" : "s")}" : "Ground under the bridge", roads, lines, rec.Tiles()).Apply();

        var placed = new List<EditObject>();

        var count = plan.Pieces.Count;
        // These heights are read after the pads were applied, so each piece stands on its raised
        // ground.
        var height = plan.Pieces.Select(p => WorldSpace(p.Origin)).ToArray();
        float JointHeight(int k, ref StructureAttach.Attach end0, ref float cosine, ref float sine)
            => height[k] + end0.Position.Y * cosine + end0.Position.Z * sine;

        for (var i = 0; i < count; i++)
        {
            var p = plan.Pieces[i];
            var end0 = p.Item.DeckEnds()[0];
            var cosine = MathF.Cos(p.Pitch);
            var sine = MathF.Sin(p.Pitch);
            // The last piece aims at the plan's end height because there is no next joint.
            var next = i + 1 < count ? JointHeight(i + 1, ref end0, ref cosine, ref sine) : plan.EndHeight;
            var rise = JointHeight(i, ref end0, ref cosine, ref sine);
            // The ±0.2 clamp keeps Asin in range and caps a piece's pitch at about 11.5 degrees.
            var pitch = MathF.Asin(Math.Clamp((next - rise) / p.Length, -0.2f, 0.2f));

            var obj = MapObject.Create(p.Item.Name, p.Item.Type, new Vector3(p.Origin.X, height[i], p.Origin.Y), p.Yaw);
            obj.Rotation = Rotation(p.Yaw, pitch);
            placed.Add(layer.Add(obj));
        }

        var built = new ObjectCommands.Group(
            plan.Pieces.Count == 1 ? "Bridge (" + plan.Pieces[0].Item.Name + ")" : $"Bridge ({plan.Pieces.Count} pieces)",
            [command, new ObjectCommands.Place(layer, placed, "Place")]);

        var message = $"Bridge: {plan.Tiling!.Describe()}, {plan.Run:0} m" +
            (piers > 0 ? $", {piers} pier{(piers == 1 ? "" : "s")} of ground" : "") +
            (cut > 0 ? $", {cut} road{(cut == 1 ? "" : "s")} cut" : "");
        return new Result(built, placed, command, piers, cut, message);
    }

    /// <summary>
    /// The tunnel half: the ground under the tube's footprint is levelled to the height the drag started at,
    /// a road is drawn through its mouths at that level, and the tube is placed over it.
    /// </summary>
    private static Result CommitTunnel(IMapDocument doc, ObjectLayer layer, RoadStore roads, StretchPlan plan,
        RoadGrade.Settings grade, RoadTerrain.Settings shoulder, uint roadKind, SnapResult? start, bool conform)
    {
        var piece = plan.Pieces[0];
        var commands = new List<IEditCommand>();

        // First: the ground under the tube is levelled before the road through it is graded.
        var flatten = Leveling.Flatten(doc, Footprint.Of(piece.Item, new Vector3(piece.Origin.X, 0, piece.Origin.Y), piece.Yaw),
            (float x, float z) => RoadTerrain.Ground(doc, x, z), plan.StartHeight);
        if (flatten is not null) commands.Add(flatten);

        // The road through it is an ordinary road drawn through that open level — the launch point and the far
        // end are pins — so it runs as an ordinary plan rather than a stamped cut. `roadKind` is the gesture's
        // own kind, and the snap the drag began on carries over only when it is a road end or a structure.
        var through = new List<Vector2> { plan.Start, plan.End };
        // Snaps of any other kind are dropped, and the road starts free.
        var snap = start is { Kind: SnapKind.RoadEnd or SnapKind.Structure } ? start : null;
        var roadOps = RoadPlanner.Plan(through, roadKind, snap, null, roads, BridgeWidth);
        RoadCommand? road = null;
        if (roadOps.Problem is null)
        {
            // The drag's own height is honoured at every pin rather than left to the terrain under it: the
            // tube's level is where the mouths ride, and the centreline between them is read back from the
            // hill behind, so a free profile dips into that hill around each portal and the roof above the
            // road over the whole through-run reads back as a cut instead of a flat top. Every pin at the
            // level the tunnel was given is what `RoadPlanner.Build` exists for.
            var pinned = Enumerable.Range(0, roadOps.Centres.Count).ToDictionary(i => i, _ => plan.StartHeight);
            roadOps = roadOps with { Pins = pinned };
            // If the road commit returns nothing, the tunnel is still placed, just without a road.
            if (RoadPlanner.Commit(doc, roads, roadOps, conform, grade, shoulder, "Road through the tunnel") is { } committed)
            {
                road = committed.Item1;
                commands.Add(road);
            }
        }

        // The tube's height is read from the map at placement time rather than taken from the
        // plan.
        var y = RoadTerrain.Ground(doc, piece.Origin.X, piece.Origin.Y);
        var obj = MapObject.Create(piece.Item.Name, piece.Item.Type,
            new Vector3(piece.Origin.X, y, piece.Origin.Y), piece.Yaw);
        var placed = layer.Add(obj);
        commands.Add(new ObjectCommands.Place(layer, [placed], "Place"));

        var command = new ObjectCommands.Group("Tunnel (" + piece.Item.Name + ")", commands);
        return new Result(command, [placed], road, 0, 0,
            $"Tunnel: {piece.Item.Name}, {plan.Run:0} m, level at {plan.StartHeight:0.0} m" + (road is null ? "" : ", the road runs through"));
    }

    /// <summary>
    /// Raises the ground under a pier: the 5 m box under each of its two mount points (<c>ChipVictim</c>
    /// takes <c>FloorRange + (100,0,100)</c>).
    /// </summary>
    private static void Pad(IMapDocument doc, HeightRecorder rec, Vector2 origin, Vector2 right, float height, float flat, float shoulder)
    {
        Conform(doc, rec, [origin, origin + right * BridgeWidth], height, flat, shoulder);

        // The four cells at the origin are set to the pad's height outright, so the mounts sit on level ground.
        var mark = (int)Math.Round(height / 0.1);
        // Cells are 5 m. An origin at (12, 7) falls in cell (2, 1), and cells (2–3, 1–2) are then
        // set.
        var ix = (int)Math.Floor(origin.X / 5d);
        var iy = (int)Math.Floor(origin.Y / 5d);
        for (var y = 0; y <= 1; y++)
            for (var x = 0; x <= 1; x++)
                rec.Set(ix + x, iy + y, mark);
    }

    /// <summary>
    /// A level strip at one height under the deck: full height across its width, standing shoulders on each
    /// side and both ends, bites that taper down and out onto the ground it crosses.
    /// </summary>
    private static void Conform(IMapDocument doc, HeightRecorder rec, Vector2[] line, float height, float flat, float shoulder)
        => RoadTerrain.Conform(doc, rec, line, [height, height], new RoadTerrain.Settings(flat, shoulder));

    // ── result ─────────────────────────────────────────────────────────────────

    /// <param name="Piers">How many ground patches the bridge was raised under.</param>
    /// <param name="Cuts">How many roads the bridge deck was laid across.</param>
    /// <param name="Road">The through-road the tunnel was drawn with, or <c>null</c> on a tunnel with none.</param>
    public sealed record Result(IEditCommand Command, IReadOnlyList<EditObject> Objects, RoadCommand? Road, int Piers, int Cuts, string Message);
}
