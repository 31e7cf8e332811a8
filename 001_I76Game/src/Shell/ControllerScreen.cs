/*
 * Shows a gamepad diagram whose inputs are labelled with the actions bound to them, and edits a
 * cloned binding table until the player leaves. Make builds one El per pad input, holding its
 * outline, optional hit test and live reading. On each draw, Layout wraps each input's bindings
 * into text rows and searches for row orders whose leader lines to the diagram are short and don't
 * cross. Clicks, keys and pad input pick an input, either through the Walk order or by hit tests,
 * and Open shows a popup list whose choice is written into the working table. Done passes the
 * edited table to a new ControlsScreen and Cancel passes back the untouched one; Enter sets the
 * fonts that layout needs, so it must run before drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using I76.Formats.Input;
using I76.Formats.Shell;
using Godot;

namespace I76.Game.Shell;

public sealed class ControllerScreen : OverlayScreen
{
    /// <summary>
    /// The table as handed in, never edited here, so Cancel can return it unchanged.
    /// </summary>
    private readonly BindingTable _given;
    private readonly PadMenu _menu = new();
    /// <summary>
    /// Working copy that every edit writes to; Done passes it on and the dead zone screen receives
    /// it.
    /// </summary>
    private readonly BindingTable _map;
    private ShellFont _f = null!;
    /// <summary>
    /// One element per pad input, built once; At searches it backwards, so its order also sets hit
    /// priority.
    /// </summary>
    internal readonly El[] Els = Make();
    private PadDiagram? _diagram;
    private Control? _layer;
    /// <summary>
    /// Index into Walk, not into Els; Selected maps it to an element by key.
    /// </summary>
    private int _sel;
    /// <summary>
    /// Pad state from the previous Tick, kept so Pushed can react only to the moment a stick or
    /// trigger crosses PushAt.
    /// </summary>
    private PadRaw _lastPad;
    /// <summary>
    /// Set by the connection event and consumed in Tick, where the redraw happens.
    /// </summary>
    private bool _replugged;
    private bool _hadPad;
    /// <summary>
    /// Raised by Enter so the first Tick loads the background instead of handling input.
    /// </summary>
    private bool _loading;
    protected override int Record => 16;
    internal bool ShowPad = true;

    /// <summary>
    /// Edits go to a clone so the passed table stays intact; pad defaults are added only if the
    /// table has no pad bindings yet.
    /// </summary>
    public ControllerScreen(BindingTable pending)
    {
        _given = pending;
        _map = pending.Clone();
        _map.AddPadSideIfNone(Controls.PadDefaults());
    }

    /// <summary>
    /// Page frame: 600 by 402 from (20, 37), so its bottom edge is at y 439, just below the 23 rows
    /// (42 + 23 * 17 = 433).
    /// </summary>
    internal static readonly Rect2I Outer = new(20, 37, 600, 402);
    internal const int Inset = 4;
    internal const int RowH = 17;
    internal const int RowTop = 42;
    internal const int Rows = 23;
    internal const int LeftRule = 170, RightRule = 470;
    private const int LeftText = 29, RightText = 476;
    /// <summary>
    /// Wrap widths for label text on the left and right of the diagram.
    /// </summary>
    private const int LeftRoom = 138, RightRoom = 135;
    /// <summary>
    /// Clickable caption boxes under the frame, in the same order as SlotText and the indices
    /// ClickElsewhere tests.
    /// </summary>
    internal static readonly Rect2I[] Slots =
    [
        new(Inset + 5, 450, LeftRoom, 19),
        new(168, 450, 140, 19),
        new(330, 450, 140, 19),
        new(490, 450, 140, 19),
    ];
    internal static readonly string[] SlotText = ["DEAD ZONES", "RESTORE PAD DEFAULTS", "DONE", "CANCEL"];
    internal const string Title = "CONTROLLER CONFIGURATION";
    /// <summary>
    /// Screen point that all diagram-relative coordinates are offset from; P adds it and hit tests
    /// subtract it.
    /// </summary>
    internal static readonly Vector2 C = new(320, 244);
    internal static readonly Vector2 LeftStick = new(-55, -18), RightStick = new(29, 12), DPad = new(-29, 12), BackAt = new(-17, -27), StartAt = new(17, -27), GuideAt = new(0, -41);
    internal const float StickR = 19, CapR = 15, FaceR = 7.5f, PressR = 7.5f;
    internal static readonly (string Label, Vector2 At)[] Face = [("Y", new(55, -34)), ("X", new(39, -18)), ("B", new(71, -18)), ("A", new(55, -2))];
    internal const float DpA = 4.8f, DpR = 14.5f;
    internal static readonly Vector2[] Body = MakeBody();
    /// <summary>
    /// Order in which keyboard and D-pad stepping visit inputs; it holds the same 20 keys that Make
    /// creates.
    /// </summary>
    private static readonly string[] Walk =
    [
        "LT", "LB", "LSY", "LSX", "L3", "Back",
        "DUp", "DLeft", "DRight", "DDown", "Start",
        "RT", "RB", "Y", "X", "B", "A", "RSY", "RSX", "R3",
    ];
    private static readonly int[] Entries = [.. ControlsScreen.LeftRows, .. ControlsScreen.RightRows];
    private static readonly string[] AxisItems = ["Accelerate / Brake", "Steer", "Camera / Look"];
    internal static readonly Color RuleColor = Color.Color8(177, 141, 74);
    internal static readonly Color BarColor = Color.Color8(239, 165, 82), BarEdge = Color.Color8(73, 65, 41);
    internal static readonly Color TitleInk = Color.Color8(82, 66, 41);
    internal static readonly Color Marker = Color.Color8(222, 96, 38);
    internal static readonly Color RedPencil = Color.Color8(150, 36, 22);
    private static readonly string[] Help =
    [
        "A stick's top and bottom are its up / down, its sides its left / right, its middle its press.",
        "Right-click or Delete clears the selected input.",
        "Start is Done, B is Cancel.",
    ];
    /// <summary>
    /// Deflection past which a stick or trigger counts as pushed, for both Pushed and its own
    /// square test.
    /// </summary>
    internal const float PushAt = 0.6f;

    /// <summary>
    /// One pad input: its binding channel, its outline in diagram-relative coordinates, and the
    /// layout results (Lines, Slot, Start, Anchor) that Layout rewrites on every draw.
    /// </summary>
    internal sealed class El
    {
        public required string Key;
        public required string Channel;
        /// <summary>
        /// Inputs sharing a group (LS, RS, D) may have leader lines pass over each other's outlines
        /// without the 150 penalty in Place.
        /// </summary>
        public required string Group;
        public bool Axis;
        public bool Left;
        /// <summary>
        /// When set, the leader line ends here instead of at the nearest point of the outline.
        /// </summary>
        public Vector2? Tip;
        public required System.Func<PadRaw, float> Live;
        /// <summary>
        /// When set, it alone decides clicks, letting the two stick axes and the stick press split
        /// one circle.
        /// </summary>
        public System.Func<Vector2, bool>? Hit;
        public bool HasRow;
        public int Slot;
        public Vector2 Start, Anchor;
        /// <summary>
        /// Label block: starts 4 or 5 pixels left of the text, 144 wide, one RowH per wrapped line.
        /// </summary>
        public Rect2I Row => new(Left ? LeftText - 4 : RightText - 5, RowY(Slot), 144, Lines.Length * RowH);
        /// <summary>
        /// Vertex average of the outline, or zero for an empty one.
        /// </summary>
        public Vector2 Centre => Poly.Length == 0 ? Vector2.Zero : Poly.Aggregate(Vector2.Zero, (a, p) => a + p) / Poly.Length;
        public Vector2[] Poly = [];
        public string[] Lines = [];
    }

    /// <summary>
    /// Greedy word wrap: words are appended while the line fits in room; a single word wider than
    /// room still becomes its own line, because the split is only made when current is non-empty.
    /// </summary>
    private IEnumerable<string> Words(string text, int room)
    {
        string current = "";
        foreach (var w in text.Split(' '))
        {
            string next = current.Length == 0 ? w : current + " " + w;
            if (current.Length > 0 && _f.Measure(next) > room) { yield return current; current = w; }
            else current = next;
        }
        if (current.Length > 0) yield return current;
    }
    /// <summary>
    /// Breaks each line at the last space whose prefix fits in room, prefixing continuation lines
    /// with two spaces; a line with no fitting break is kept whole and may overrun.
    /// </summary>
    private string[] Wrap(string[] lines, int room)
    {
        var list = new List<string>();
        foreach (string line in lines)
        {
            string w = line;
            while (_f.Measure(w) > room && w.LastIndexOf(' ') > 0)
            {
                int cut = w.Length;
                // Walks left through the spaces until the prefix fits or none remain.
                do cut = w.LastIndexOf(' ', cut - 1); while (cut > 0 && _f.Measure(w[..cut]) > room);
                if (cut <= 0 || string.IsNullOrWhiteSpace(w[..cut])) break;
                list.Add(w[..cut]);
                w = "  " + w[(cut + 1)..];
            }
            list.Add(w);
        }
        return [.. list];
    }

    /// <summary>
    /// Slot 0 is at y 42 and each slot is 17 pixels further down, e.g. slot 3 at 93.
    /// </summary>
    internal static int RowY(int slot) => RowTop + slot * RowH;

    /// <summary>The page's ruled lines: the outer frame and the two rules beside the pad.</summary>
    internal static IEnumerable<Rect2I> FrameRules() =>
    [
        new(Outer.Position.X, Outer.Position.Y, Outer.Size.X, 2), new(Outer.Position.X, Outer.End.Y - 2, Outer.Size.X, 2),
        new(Outer.Position.X, Outer.Position.Y, 2, Outer.Size.Y), new(Outer.End.X - 2, Outer.Position.Y, 2, Outer.Size.Y),
        new(LeftRule, Outer.Position.Y, 1, Outer.Size.Y), new(RightRule, Outer.Position.Y, 1, Outer.Size.Y),
    ];

    /// <summary>A table's ruled lines: the outer frame, a rule between its two columns and one under each row.</summary>
    internal static IEnumerable<Rect2I> TableRules() =>
        FrameRules().Take(4).Append(new(320, Outer.Position.Y, 1, Outer.Size.Y))
            .Concat(Enumerable.Range(1, Rows - 1).Select(i => new Rect2I(Outer.Position.X, RowY(i), Outer.Size.X, 1)));

    internal static Vector2 P(Vector2 rel) => C + rel;

    internal enum StickPart { None, Press, X, Y }
    /// <summary>
    /// Classifies an offset from a stick centre: beyond 21 px it is None, within 7.5 px it is
    /// Press, and otherwise it is whichever axis dominates. For example, (3, -12) gives Y.
    /// </summary>
    internal static StickPart PartOf(Vector2 d) => d.Length() > CapR + 6 ? StickPart.None : d.Length() <= 7.5f ? StickPart.Press : Mathf.Abs(d.Y) > Mathf.Abs(d.X) ? StickPart.Y : StickPart.X;
    internal static El ButtonEl(string key, string ch, int btn, bool left, Vector2[] poly, string? group = null, Vector2? tip = null, System.Func<Vector2, bool>? hit = null)
        => new() { Key = key, Channel = ch, Group = group ?? key, Left = left, Poly = poly, Tip = tip, Live = p => Pad(p, btn), Hit = hit };
    internal static El AxisEl(string key, string ch, bool left, Vector2[] poly, System.Func<PadRaw, float> live, string? group = null, System.Func<Vector2, bool>? hit = null)
        => new() { Key = key, Channel = ch, Group = group ?? key, Axis = true, Left = left, Poly = poly, Live = live, Hit = hit };
    private static float Pad(PadRaw p, int b) => p.Has(b) ? 1 : 0;
    internal static Vector2[] Circle(Vector2 c, float r, int n = 28)
        => [.. Enumerable.Range(0, n).Select(k => c + r * Vector2.FromAngle(k * Mathf.Tau / n))];
    private static Vector2[] Box(float x0, float y0, float x1, float y1) => [new(x0, y0), new(x1, y0), new(x1, y1), new(x0, y1)];

    internal static El[] Make()
    {
        // Builds a click test that maps a diagram-relative point to the stick-relative part.
        System.Func<Vector2, bool> Part(Vector2 q, StickPart part) => v => PartOf(v - q) == part;
        var left = Circle(LeftStick, StickR);
        var right = Circle(RightStick, StickR);
        float a = DpA, r = DpR;
        var d = DPad;
        // LSY and LSX share the same circle outline, and their Part tests divide it. L3 is added
        // after them, so At finds the press test first.
        var els = new List<El>
        {
            AxisEl("LT", "Throttle", true, Band(-100, -64, 8, StickR), p => p.TriggerLeft),
            ButtonEl("LB", "Button5", 9, true, Band(-102, -40, 2, 10)),
            AxisEl("LSY", "Down/Up", true, left, p => Math.Abs(p.LeftY), "LS", Part(LeftStick, StickPart.Y)),
            AxisEl("LSX", "Left/Right", true, left, p => Math.Abs(p.LeftX), "LS", Part(LeftStick, StickPart.X)),
            ButtonEl("L3", "Button9", 7, true, Circle(LeftStick, CapR), "LS", hit: Part(LeftStick, StickPart.Press)),
            ButtonEl("Back", "Button7", 4, true, Circle(BackAt, 4.5f, 16)),
            ButtonEl("DUp", "HatUp", 11, true, Box(d.X - a, d.Y - r, d.X + a, d.Y - a), "D", d + new Vector2(0, -r)),
            ButtonEl("DLeft", "HatLeft", 13, true, Box(d.X - r, d.Y - a, d.X - a, d.Y + a), "D", d + new Vector2(-r, 0)),
            ButtonEl("DRight", "HatRight", 14, true, Box(d.X + a, d.Y - a, d.X + r, d.Y + a), "D", d + new Vector2(r, 0)),
            ButtonEl("DDown", "HatDown", 12, true, Box(d.X - a, d.Y + a, d.X + a, d.Y + r), "D", d + new Vector2(0, r)),
            ButtonEl("Start", "Button8", 6, false, Circle(StartAt, 4.5f, 16)),
            AxisEl("RT", "Throttle", false, Band(64, 100, 8, StickR), p => p.TriggerRight),
            ButtonEl("RB", "Button6", 10, false, Band(40, 102, 2, 10)),
        };
        // Face buttons come from the Face table, each with its own channel name and pad button
        // number.
        els.AddRange(Face.Select(f => ButtonEl(
            f.Label,
            f.Label switch { "A" => "Button1", "B" => "Button2", "X" => "Button3", _ => "Button4" },
            f.Label switch { "A" => 0, "B" => 1, "X" => 2, _ => 3 },
            false, Circle(f.At, 7.5f, 20))));
        els.Add(AxisEl("RSY", "5thAxis", false, right, p => Math.Abs(p.RightY), "RS", Part(RightStick, StickPart.Y)));
        els.Add(AxisEl("RSX", "Rudder", false, right, p => Math.Abs(p.RightX), "RS", Part(RightStick, StickPart.X)));
        els.Add(ButtonEl("R3", "Button10", 8, false, Circle(RightStick, CapR), "RS", hit: Part(RightStick, StickPart.Press)));
        return [.. els];
    }

    /// <summary>
    /// Mirrors the right half's control points across x = 0 into a closed outline of 28 points,
    /// then smooths it with 12 spline steps per point, giving 336 vertices.
    /// </summary>
    private static Vector2[] MakeBody()
    {
        Vector2[] pts = [new(26, -53), new(60, -52), new(88, -44), new(105, -28), new(114, -4), new(119, 24), new(118, 50), new(108, 70), new(94, 76), new(82, 66), new(68, 54), new(50, 49), new(28, 47)];
        var p = new List<Vector2> { new(0, -53) };
        p.AddRange(pts);
        p.Add(new(0, 45));
        for (int i = pts.Length - 1; i >= 0; i--) p.Add(new(-pts[i].X, pts[i].Y));
        return Spline(p, 12);
    }
    /// <summary>
    /// Uniform Catmull-Rom spline through p. Closed curves wrap neighbour indices; open curves
    /// clamp them at the ends and append the last point so the curve ends on it.
    /// </summary>
    internal static Vector2[] Spline(IReadOnlyList<Vector2> p, int steps, bool closed = true)
    {
        var o = new List<Vector2>();
        int n = p.Count;
        for (int i = 0; i < (closed ? n : n - 1); i++)
        {
            var p0 = p[closed ? (i + n - 1) % n : Math.Max(0, i - 1)];
            var p1 = p[i];
            var p2 = p[(i + 1) % n];
            var p3 = p[closed ? (i + 2) % n : Math.Min(n - 1, i + 2)];
            for (int k = 0; k < steps; k++)
            {
                float u = k / (float)steps;
                o.Add(0.5f * (2 * p1 + (p2 - p0) * u + (2 * p0 - 5 * p1 + 4 * p2 - p3) * u * u + (3 * p1 - p0 - 3 * p2 + p3) * u * u * u));
            }
        }
        if (!closed) o.Add(p[n - 1]);
        return [.. o];
    }
    /// <summary>
    /// Makes a strip along the top edge of the body (points with Y below -30) between x0 and x1. It
    /// is offset outward by near on the inner side, and by up to far on the outer side.
    /// </summary>
    private static Vector2[] Band(float x0, float x1, float near, float far)
    {
        var top = Body.Where(p => p.Y < -30 && p.X >= Math.Min(x0, x1) && p.X <= Math.Max(x0, x1)).OrderBy(p => p.X).ToList();
        var mid = new Vector2(0, 10);
        Vector2 Out(int i)
        {
            var a = top[Math.Max(0, i - 1)];
            var b = top[Math.Min(top.Count - 1, i + 1)];
            var n = new Vector2(b.Y - a.Y, a.X - b.X).Normalized();
            // Normal from the two neighbours, flipped to point away from (0, 10) so it faces out
            // of the body.
            return n.Dot(top[i] - mid) < 0 ? -n : n;
        }
        int m = top.Count;
        var innerSide = top.Select((p, i) => p + Out(i) * near).ToList();
        // Thickness tapers toward the ends: the outer offset is 35% of the extra at either end and
        // rises to full by 22% of the points in. For LT (near 8, far 19) that is 11.85 at the ends
        // and 19 in the middle.
        var outerSide = top.Select((p, i) => p + Out(i) * (near + (far - near) * (0.35f + 0.65f * Mathf.Sqrt(Math.Min(1f, Math.Min(i, m - 1 - i) / (m * 0.22f)))))).ToList();
        // Reversed so inner and outer sides join into one loop.
        outerSide.Reverse();
        return [.. innerSide, .. outerSide];
    }

    private El Selected => Els.First(e => e.Key == Walk[_sel]);

    /// <summary>
    /// Entry numbers index Names through their position in Entries, which lists the left rows and
    /// then the right rows.
    /// </summary>
    private static string NameOf(int entry) => ControlsScreen.Names[System.Array.IndexOf(Entries, entry)].Item1;
    private static bool IsY(string channel) => channel.Equals("Down/Up", System.StringComparison.OrdinalIgnoreCase) || channel.Equals("5thAxis", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the labels for what an input currently does, without duplicates.
    /// </summary>
    private string[] Describe(El e)
    {
        var lines = new List<string>();
        if (e.Axis)
        {
            foreach (string row in AxisControls.Rows)
            {
                var t = _map.AxisOf(row);
                if (t is null || !t.Channel.Equals(e.Channel, System.StringComparison.OrdinalIgnoreCase)) continue;
                // Both triggers share the Throttle channel, so the term's sign splits it: when
                // Plus is set, RT reads Brake and LT reads Accelerate, and the reverse when it is
                // not.
                if (row == "throttle" && e.Channel == "Throttle") lines.Add((e.Key == "RT") == t.Plus ? "Brake" : "Accelerate");
                else lines.Add(row == "throttle" ? AxisItems[0] : row == "steer" ? AxisItems[1] : AxisItems[2]);
            }
            return [.. lines.Distinct()];
        }
        foreach (int i in Entries)
            foreach (var action in _map.Of(Controls.Commands[i]))
                if (BindingTable.IsPad(action) && action.Terms[0].Plus && VirtualStick.DiscreteId(action.Terms[0].Channel) == VirtualStick.DiscreteId(e.Channel))
                { lines.Add(NameOf(i)); break; }
        return [.. lines.Distinct()];
    }

    /// <summary>
    /// Recomputed on every draw, so labels always follow the current table.
    /// </summary>
    private void Layout()
    {
        foreach (var e in Els) { e.Lines = Wrap(Describe(e), e.Left ? LeftRoom : RightRoom); e.HasRow = e.Lines.Length > 0; }
        (string, string)[] arms = [("LSX", "LSY"), ("RSX", "RSY")];
        foreach (var (x, y) in arms)
        { var ax = Els.First(e => e.Key == x); if (!(ax is { HasRow: true })) continue; var ady = Els.First(e => e.Key == y); if (ady is { HasRow: true } && ax.Lines.SequenceEqual(ady.Lines)) ady.HasRow = false; }
        foreach (bool side in new[] { true, false })
        {
            // Starting order is by leader target height; ties on the left side put the input
            // nearer the centre first.
            var order = Els.Where(e => e.Left == side && e.HasRow).OrderBy(e => (e.Tip ?? e.Centre).Y).ThenBy(e => side ? -e.Centre.X : e.Centre.X).ToList();
            float best = Place(order);
            bool more = true;
            // Local search: tries every pairwise swap, keeps one only if it lowers the cost by
            // more than 0.5, and repeats until a full pass finds none.
            while (more)
            {
                more = false;
                for (int i = 0; i < order.Count; i++)
                    for (int j = i + 1; j < order.Count; j++)
                    {
                        (order[i], order[j]) = (order[j], order[i]);
                        float cost = Place(order);
                        if (cost < best - 0.5f) { best = cost; more = true; } else (order[i], order[j]) = (order[j], order[i]);
                    }
            }
            // Rerun because the last trial may have been a swap that was undone, leaving slots
            // from that trial order.
            Place(order);
        }
    }
    /// <summary>
    /// Assigns slots to the blocks in order and scores the result; lower is better.
    /// </summary>
    private float Place(List<El> order)
    {
        int need = 0;
        foreach (var e in order)
        {
            var t = e.Tip;
            // Centres each block on its target height without overlapping the previous block or
            // leaving the 23 rows. For example, a 2-line block targeting y 200 wants (200 - 17 -
            // 42) / 17 ≈ 8.3, so slot 8.
            e.Slot = Math.Clamp(Math.Max((int)MathF.Round((P(t ?? e.Centre).Y - e.Lines.Length * RowH / 2f - RowTop) / RowH), need), 0, Rows - e.Lines.Length);
            need = e.Slot + e.Lines.Length;
        }
        int limit = Rows;
        // Backward pass: moves blocks up wherever the forward clamp left one running into the next
        // block or past the last row.
        for (int i = order.Count - 1; i >= 0; i--)
        {
            if (order[i].Slot + order[i].Lines.Length > limit) order[i].Slot = limit - order[i].Lines.Length;
            limit = order[i].Slot;
        }
        float cost = 0;
        foreach (var e in order)
        {
            // Each leader starts on the vertical rule at the middle of its block and ends at the
            // tip or the nearest point of the outline.
            e.Start = new(e.Left ? LeftRule : RightRule, RowY(e.Slot) + e.Lines.Length * RowH / 2f);
            e.Anchor = e.Tip is { } t ? P(t) : Nearest([.. e.Poly.Select(P)], e.Start);
            cost += Math.Abs(e.Start.Y - e.Anchor.Y) * 0.5f;
        }
        for (int i = 0; i < order.Count; i++)
        {
            for (int j = i + 1; j < order.Count; j++)
                if (Cross(order[i].Start, order[i].Anchor, order[j].Start, order[j].Anchor)) cost += 1000;
            foreach (var e in Els)
                if (e.Group != order[i].Group && Through(order[i].Start, order[i].Anchor, [.. e.Poly.Select(P)])) cost += 150;
        }
        return cost;
    }

    /// <summary>
    /// Closest point to p on the outline's edges, including the closing edge back to the first
    /// vertex.
    /// </summary>
    internal static Vector2 Nearest(Vector2[] poly, Vector2 p)
    {
        var best = poly[0];
        float bestD = float.MaxValue;
        for (int i = 0; i < poly.Length; i++)
        {
            var q = OnSegment(p, poly[i], poly[(i + 1) % poly.Length]);
            float d = q.DistanceSquaredTo(p);
            if (d < bestD) { bestD = d; best = q; }
        }
        return best;
    }
    /// <summary>
    /// Projection of p onto segment ab, clamped to its ends; a zero-length segment gives a.
    /// </summary>
    private static Vector2 OnSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        var d = b - a;
        float l2 = d.LengthSquared();
        return l2 <= 0 ? a : a + d * Math.Clamp((p - a).Dot(d) / l2, 0, 1);
    }
    /// <summary>
    /// Even-odd ray cast: each edge that straddles p's height to its right flips the result.
    /// </summary>
    private static bool Inside(Vector2[] poly, Vector2 p)
    {
        bool inside = false;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            if (poly[i].Y > p.Y != poly[j].Y > p.Y && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) inside = !inside;
        return inside;
    }
    private static bool Cross(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        => Geometry2D.SegmentIntersectsSegment(a, b, c, d).VariantType != Variant.Type.Nil;
    /// <summary>
    /// Leader test: the segment is trimmed by 2% at its start and 6% at its end, so touching its
    /// own target outline does not count. It is true if the trimmed segment crosses an edge or ends
    /// inside the polygon.
    /// </summary>
    private static bool Through(Vector2 a, Vector2 b, Vector2[] poly)
    {
        var t = a + (b - a) * 0.02f;
        var u = b - (b - a) * 0.06f;
        for (int i = 0; i < poly.Length; i++)
            if (Cross(t, u, poly[i], poly[(i + 1) % poly.Length])) return true;
        return Geometry2D.IsPointInPolygon(u, poly);
    }

    public override void Enter()
    {
        Label = Shell.Db.Font(70);
        Small = Shell.Db.Font(71);
        _f = Shell.Db.Font(68);
        _diagram = new PadDiagram { Screen = this, Faithful = Shell.Faithful };
        // Faithful mode renders the diagram into a 640 by 480 viewport and shows it scaled with
        // nearest filtering; otherwise the diagram itself is the layer.
        if (Shell.Faithful)
        {
            var window = new SubViewport { Size = new Vector2I(640, 480), TransparentBg = true, Disable3D = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
            window.AddChild(_diagram);
            var sheet = new TextureRect { AnchorRight = 1, AnchorBottom = 1, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, TextureFilter = CanvasItem.TextureFilterEnum.Nearest, MouseFilter = Control.MouseFilterEnum.Ignore, Texture = window.GetTexture() };
            sheet.AddChild(window);
            _layer = sheet;
        }
        else _layer = _diagram;
        Shell.AddLayerOverFrame(_layer);
        // Paired with the removal in Leave; the handler only sets a flag.
        Input.JoyConnectionChanged += Replugged;
        _hadPad = Controls.HasPad;
        // Settling the pad menu when entering keeps input that is already held from acting at
        // once.
        _menu.Settle();
        _loading = true;
    }
    public override void Leave()
    {
        Input.JoyConnectionChanged -= Replugged;
        _layer?.QueueFree();
        _layer = null;
        _diagram = null;
    }
    private void Replugged(long device, bool connected) => _replugged = true;
    protected override void Build() { }
    internal El Current => Selected;
    /// <summary>
    /// Palette holds three bytes per colour, so index i starts at byte 3i.
    /// </summary>
    internal Color Pal(int i) => Color.Color8(Frame.Palette[i * 3], Frame.Palette[i * 3 + 1], Frame.Palette[i * 3 + 2]);
    internal Color InkColor => Pal(213);
    /// <summary>
    /// Faithful mode snaps colours to the nearest palette entry.
    /// </summary>
    internal Color Tone(Color c) => Shell.Faithful ? Pal(Frame.Nearest(c)) : c;

    private void Center(ShellFont f, int cx, int y, string s, byte[]? ink = null) => Frame.Text(f, cx - f.Measure(s) / 2, y, s, ink ?? ShellFrame.OverlayInk);

    private static string[] Notice => Controls.HasPad
        ? new[] { "Click an input, or pick it with the D-pad (or push a stick, pull a trigger) and press A, to choose what it does." }
        : new[] { "No controller connected" };

    /// <summary>
    /// Notice lines fill rows from the top and help lines fill the bottom rows, both wrapped to 288
    /// pixels between the rules.
    /// </summary>
    protected override void DrawExtra()
    {
        Layout();
        if (Shell.Faithful) DrawSheet1997();
        string[] notice = [.. Notice.SelectMany(n => Words(n, 288))];
        for (int i = 0; i < notice.Length; i++)
            Center(_f, 320, RowY(i) + 3, notice[i]);
        string[] help = [.. Help.SelectMany(h => Words(h, 288))];
        for (int i = 0; i < help.Length; i++)
            Center(_f, 320, RowY(Rows - help.Length + i) + 3, help[i]);
        foreach (var e in Els.Where(e => e.HasRow))
            for (int i = 0; i < e.Lines.Length; i++)
                Frame.Text(_f, e.Left ? LeftText : RightText, RowY(e.Slot + i) + 3, e.Lines[i], ShellFrame.OverlayInk);
        // Face letters are centred on their buttons, one pixel right and half a font height up.
        foreach (var (label, at) in Face)
        { var a = P(at); Center(_f, (int)MathF.Round(a.X) + 1, (int)MathF.Round(a.Y) - _f.Height / 2, label); }
    }
    private void DrawSheet1997()
    {
        var t = Shell.Db.Font(67);
        // Title and captions are drawn twice, one pixel apart, to thicken them.
        Frame.Text(t, 320 - t.Measure(Title) / 2, 12, Title, Solid(t, Frame.Nearest(TitleInk)));
        Frame.Text(t, 320 - t.Measure(Title) / 2 + 1, 12, Title, Solid(t, Frame.Nearest(TitleInk)));
        var f = Shell.Db.Font(71);
        var ink = Solid(f, Frame.Nearest(TitleInk));
        for (int i = 0; i < SlotText.Length; i++)
        {
            var at = Slots[i];
            string text = Fit(SlotText[i], s => f.Measure(s) + 1, at.Size.X - 8);
            int x = at.Position.X + (at.Size.X - f.Measure(text)) / 2;
            int y = at.Position.Y + (at.Size.Y - f.Height) / 2 + 1;
            Frame.Text(f, x, y, text, ink);
            Frame.Text(f, x + 1, y, text, ink);
        }
    }

    /// <summary>
    /// Maps every source byte to the single ink index, except the entry for the font's Key, which
    /// is set to 255.
    /// </summary>
    private static byte[] Solid(ShellFont f, byte ink)
    {
        var table = new byte[256];
        System.Array.Fill(table, ink);
        table[f.Key & 255] = 255;
        return table;
    }

    /// <summary>
    /// Shrinks a caption in steps: whole text, then without " PAD", then only its first word. For
    /// example, "RESTORE PAD DEFAULTS" becomes "RESTORE DEFAULTS" if that fits.
    /// </summary>
    internal static string Fit(string text, System.Func<string, float> measure, float room)
    {
        if (measure(text) <= room) return text;
        string shorter = text.Replace(" PAD", "");
        return measure(shorter) <= room ? shorter : text.Split(' ')[0];
    }

    private void Back()
    {
        // Discards every edit by handing back the original table.
        Shell.Overlay(new ControlsScreen(_given));
    }

    private void Done()
    {
        Shell.Overlay(new ControlsScreen(_map));
    }

    protected override void Escape() => Back();

    private El? RowAt(Vector2I m) => Els.FirstOrDefault(e => e.HasRow && e.Row.HasPoint(m));
    /// <summary>
    /// Label rows take priority over the diagram under the mouse.
    /// </summary>
    private El? ElementAt(Vector2I m) => RowAt(m) ?? At(Els, m - C);

    /// <summary>
    /// Searches from the last element so later entries win overlaps. Elements with a Hit use only
    /// it; others match inside the outline or within 2 px of it.
    /// </summary>
    internal static El? At(IReadOnlyList<El> els, Vector2 rel)
    {
        for (int i = els.Count - 1; i >= 0; i--)
        {
            var e = els[i];
            if (e.Hit is { } hit) { if (hit(rel)) return e; continue; }
            if (Inside(e.Poly, rel) || Nearest(e.Poly, rel).DistanceTo(rel) <= 2) return e;
        }
        return null;
    }

    /// <summary>
    /// Swaps the axis letter of a stick key, e.g. LSX gives LSY; other inputs have no twin.
    /// </summary>
    private El? Twin(El e) => e.Key is "LSX" or "LSY" or "RSX" or "RSY" ? Els.First(o => o.Key == e.Key[..2] + (e.Key[2] == 'X' ? "Y" : "X")) : null;
    /// <summary>
    /// True for an X row that stands for its whole stick because Layout hid an identical Y row.
    /// </summary>
    private bool Whole(El row) => row.HasRow && row.Key is "LSX" or "RSX" && Twin(row) is { HasRow: false, Lines.Length: > 0 };

    /// <summary>
    /// Item is the popup index: 0 none, 1 Accelerate / Brake, 2 Steer, 3 Camera / Look. When y is
    /// given, the whole stick is set: throttle on the Y channel, steer on X, and camera yaw on X
    /// with pitch on Y. Any other index changes nothing.
    /// </summary>
    internal static void PickAxis(BindingTable map, int item, string channel, string? y = null)
    {
        if (y is not null)
        {
            if (item == 0) { map.ClearInput(channel); map.ClearInput(y); return; }
            if (item == 1) { map.AssignAxis("throttle", "joystick1", y); return; }
            if (item == 2) { map.AssignAxis("steer", "joystick1", channel); return; }
            if (item == 3) { map.AssignAxis("track_yaw_delta", "joystick1", channel); map.AssignAxis("track_pitch_delta", "joystick1", y); }
            return;
        }
        if (item == 0) { map.ClearInput(channel); return; }
        // A single axis chosen for camera gets pitch if it is a Y channel and yaw otherwise.
        if (item > 0) map.AssignAxis(item == 1 ? "throttle" : item == 2 ? "steer" : IsY(channel) ? "track_pitch_delta" : "track_yaw_delta", "joystick1", channel);
    }

    /// <summary>
    /// Reports the input that just crossed PushAt this tick; sticks use the larger of their two
    /// deflections. For example, before at rest and now LeftX 0.3, LeftY -0.8 gives LSY. The left
    /// stick is checked first, so it wins ties within a tick.
    /// </summary>
    internal static string? Pushed(in PadRaw before, in PadRaw now)
    {
        bool Out(float x, float y) => Math.Max(Math.Abs(x), Math.Abs(y)) > PushAt;
        if (Out(now.LeftX, now.LeftY) && !Out(before.LeftX, before.LeftY)) return Math.Abs(now.LeftY) > Math.Abs(now.LeftX) ? "LSY" : "LSX";
        if (Out(now.RightX, now.RightY) && !Out(before.RightX, before.RightY)) return Math.Abs(now.RightY) > Math.Abs(now.RightX) ? "RSY" : "RSX";
        if (now.TriggerLeft > PushAt && before.TriggerLeft <= PushAt) return "LT";
        if (now.TriggerRight > PushAt && before.TriggerRight <= PushAt) return "RT";
        return null;
    }

    private void Clear(El e, bool whole = false)
    {
        Shell.Sound(82);
        _map.ClearInput(e.Channel);
        if (whole && Twin(e) is { } o)
            _map.ClearInput(o.Channel);
        Redraw();
    }

    /// <summary>
    /// Popup choices are "(none)" then either the axis labels or the command names, so choice i
    /// maps to Entries[i - 1].
    /// </summary>
    private void Open(El e, bool byPad, bool whole = false)
    {
        Shell.Sound(82);
        _sel = System.Array.IndexOf(Walk, e.Key);
        ShowPad = false;
        var items = new List<string> { "(none)" };
        if (e.Axis) items.AddRange(AxisItems);
        else foreach (int i in Entries) items.Add(NameOf(i));
        var art = Shell.Db.Bank(36)[16];
        // Sprite size centres the popup, with 172 by 235 when the art is missing.
        int w = art?.Width ?? 172, h = art?.Height ?? 235;
        Shell.Modal(new ListPopup
        { Sprite = 16, X = 320 - w / 2, Y = 240 - h / 2, TextX = 22, TextY = 48, Visible = 9, Items = items, Font = _f,
            Up = (18, 36, 12, 25), Down = (18, 36, 204, 217), List = (16, 214, 47, 198), Cancel = (88, 159, 209, 225),
            PadPicks = true, CursorShown = byPad,
            Picked = i =>
            {
                // Settled again so the button that picked the item does not also act on this
                // screen.
                _menu.Settle();
                ShowPad = true;
                if (e.Axis) PickAxis(_map, i, e.Channel, whole ? Twin(e)?.Channel : null);
                else if (i == 0) _map.ClearInput(e.Channel);
                else if (i > 0) _map.Assign(Controls.Commands[Entries[i - 1]], "joystick1", e.Channel);
                Redraw();
            } });
    }
    protected override void ClickElsewhere(Vector2I m)
    {
        for (int i = 0; i < Slots.Length; i++)
            if (Slots[i].HasPoint(m))
            {
                Shell.Sound(82);
                // The dead zone screen receives the working table, not the original.
                if (i == 0) { Shell.Overlay(new PadDeadZoneScreen(_map)); return; }
                // Restoring defaults edits the working copy only, so Cancel still undoes it.
                if (i == 1) { _map.ResetSide(Controls.PadDefaults(), true); Redraw(); }
                else if (i == 2) Done();
                else Back();
                return;
            }
        if (RowAt(m) is { } row) { Open(row, false, Whole(row)); return; }
        if (At(Els, m - C) is { } e) Open(e, false);
    }

    /// <summary>
    /// Reads the first pad, or an all-zero state when none is connected.
    /// </summary>
    internal PadRaw ReadPad() => Controls.PadSource.Read() is { Count: > 0 } pads ? pads[0] : default;

    /// <summary>
    /// Wraps around the 20 Walk keys, e.g. stepping -1 from 0 gives 19.
    /// </summary>
    private void Step(int d) { _sel = (_sel + d + Walk.Length) % Walk.Length; Shell.Sound(82); }

    public override void Tick()
    {
        if (_loading)
        {
            _loading = false;
            // The first tick after Enter only loads the background and redraws.
            Frame.LoadBackground(PaperSheet.Make(Shell.Db.Background(Record), Shell.Faithful, 0, false, null), 0, 0, false);
            Redraw();
            return;
        }
        // Redraws on any connection change so the notice switches between instructions and "No
        // controller connected".
        if (_replugged || Controls.HasPad != _hadPad) { _replugged = false; _hadPad = Controls.HasPad; Redraw(); }
        var pad = ReadPad();
        var held = _menu.Update(ref pad);

        var pushed = Pushed(_lastPad, pad);
        if (pushed is not null)
        {
            int j = System.Array.IndexOf(Walk, pushed);
            if (j != _sel)
            {
                _sel = j;
                Shell.Sound(82);
            }
        }
        // Stored on every tick, so a push is reported only on the tick it crosses the threshold.
        _lastPad = pad;

        if ((held & PadMenu.Act.Up) != 0) Step(-1);
        if ((held & PadMenu.Act.Down) != 0) Step(1);
        // Each pad action that leaves the screen or opens the popup returns at once, skipping the
        // remaining input for this tick.
        if ((held & PadMenu.Act.Confirm) != 0) { Open(Selected, true); return; }
        if ((held & PadMenu.Act.Cancel) != 0) { Back(); return; }
        if ((held & PadMenu.Act.Aux) != 0) { Done(); return; }

        foreach (Key k in Shell.Keys)
            if (k is Key.Left or Key.Up) Step(-1);
            else if (k is Key.Right or Key.Down) Step(1);
            else if (k == Key.Space || k is Key.Enter or Key.KpEnter) { Open(Selected, false); return; }
            else if (k is Key.Delete or Key.Backspace) Clear(Selected);
        // Right-click clears whatever is under the mouse and selects it; clicking a merged stick
        // row clears both axes.
        if (Shell.RightClicked && ElementAt(Shell.Mouse) is { } cleared) { _sel = System.Array.IndexOf(Walk, cleared.Key); Clear(cleared, RowAt(Shell.Mouse) == cleared && Whole(cleared)); return; }
        base.Tick();
    }
}
