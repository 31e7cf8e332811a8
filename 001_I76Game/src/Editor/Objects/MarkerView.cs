/*
 * Builds the editor's marker nodes for spawns, regen areas, checkpoints, flag bases, patrol
 * routes, boxes and outlines. Each builder feeds coloured triangles and lines into a private Geo
 * helper, which commits them into at most two mesh children under one named Node3D. Both children
 * share a cached material picked by whether the marker draws through walls. Builders then attach a
 * billboard text label as a child of the returned node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Game.Net;
using I76.Sim.Missions;

namespace I76.Game.Editor.Objects;

/// <summary>
/// How the editor shows level content: lines and flat tinted
/// panels, optionally on top so a wall can't hide where a spawn is.
/// Shared materials, tinted per vertex, so a level with many
/// markers is still a handful of draw calls.
/// </summary>
public static class MarkerView
{
    public static readonly Color SpawnGreen = new(0.35f, 0.95f, 0.35f);
    public static readonly Color RegenOrange = new(1.00f, 0.60f, 0.15f);
    public static readonly Color CheckRed = new(1.00f, 0.30f, 0.25f);
    public static readonly Color FinishWhite = new(0.95f, 0.95f, 0.95f);
    public static readonly Color Select = new(1.0f, 0.82f, 0.20f);
    public static readonly Color Hover = new(1.00f, 1.00f, 1.00f, 0.55f);

    /// <summary>
    /// Holds at most two materials, keyed by the onTop flag, and is shared by every marker built
    /// here.
    /// </summary>
    private static readonly Dictionary<bool, StandardMaterial3D> Mats = [];

    /// <summary>
    /// The team is clamped into 1..4 before lookup, so team 0 gets team 1's colour and team 7 gets
    /// team 4's.
    /// </summary>
    public static Color TeamColour(int team) => HudStyle.Team(MeleeKind.Free, Math.Clamp(team, 1, 4));

    /// <summary>The material everything the editor draws uses.</summary>
    public static StandardMaterial3D Material(bool onTop = false)
    {
        // A cached material is reused only while it is still a live object; a freed one is rebuilt
        // and replaces the entry.
        if (Mats.TryGetValue(onTop, out var m) && GodotObject.IsInstanceValid(m))
            return m;
        // Unshaded vertex colour with alpha gives flat tinted panels, and culling is off so panels
        // show from below. The on-top variant skips the depth test and sorts later (priority 20
        // against 5) so it draws over level geometry.
        m = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            VertexColorUseAsAlbedo = true,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            NoDepthTest = onTop,
            RenderPriority = onTop ? 20 : 5,
        };
        return Mats[onTop] = m;
    }

    /// <summary>
    /// The label keeps a fixed screen size and ignores depth, so it is always readable. Its outline
    /// priority of 29 sits just under the text's 30, which puts the outline behind the letters.
    /// </summary>
    public static Label3D Label(string text, Color colour, float height, float size = 0.0005f)
        => new()
        {
            Text = text,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            FixedSize = true,
            PixelSize = size,
            NoDepthTest = true,
            Modulate = colour,
            OutlineModulate = new Color(0.05f, 0.03f, 0.02f),
            OutlineSize = 10,
            FontSize = 64,
            Position = new Vector3(0, height, 0),
            RenderPriority = 30,
            OutlineRenderPriority = 29,
            Font = HudStyle.Bold,
        };

    /// <summary>
    /// A spawn: a footprint, an arrow pointing where it faces,
    /// and a tower so it's visible from across the level.
    /// </summary>
    public static Node3D Spawn(string label, Color colour)
    {
        var g = new Geo();
        var t = new Color(colour, 0.35f);
        // With half-width 1.3 and half-length 2.3 the footprint is 2.6 by 4.6, and -Z is the front
        // the arrow marks. Heights 0.2, 0.22 and 0.25 stack fill, arrow and edges so they don't
        // fight for depth.
        float h = 1.3f, f = 2.3f;
        g.Quad(new(-h, 0.2f, f), new(h, 0.2f, f), new(h, 0.2f, -f), new(-h, 0.2f, -f), t);
        // Arrow head at the front edge, so the facing is readable.
        g.Tri(new(-h - 0.4f, 0.22f, -f), new(h + 0.4f, 0.22f, -f), new(0, 0.22f, -f - 2.6f),
            new Color(colour, 0.75f));
        g.Line(new(-h, 0.25f, f), new(h, 0.25f, f), colour);
        g.Line(new(h, 0.25f, f), new(h, 0.25f, -f), colour);
        g.Line(new(h, 0.25f, -f), new(-h, 0.25f, -f), colour);
        g.Line(new(-h, 0.25f, -f), new(-h, 0.25f, f), colour);
        // Tower above the cab, clear of the mesh.
        g.Line(new(0, 0.2f, 0), new(0, 5.0f, 0), colour);
        // The spawn body is depth-tested, but its label still shows through walls because the
        // label ignores depth.
        var n = g.Finish(false, "Spawn");
        n.AddChild(Label(label, colour, 5.8f), false, 0);
        return n;
    }

    public static Node3D Regen(Color colour)
    {
        var g = new Geo();
        float h = 3.2f;
        var fill = new Color(colour, 0.28f);
        g.Quad(new(-h, 0.2f, h), new(h, 0.2f, h), new(h, 0.2f, -h), new(-h, 0.2f, -h), fill);
        // The four edges of the square around the area.
        for (int i = 0; i < 4; i++)
        {
            // Each pass draws one side of the 6.4-wide square. For i = 0, o = (1,0,0) and s =
            // (0,0,1), giving the edge from (3.2, .25, 3.2) to (-3.2, .25, 3.2); later passes
            // rotate it by 90 degrees.
            float a = Mathf.Tau / 4 * i;
            var o = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
            var s = new Vector3(-o.Z, 0, o.X);
            g.Line(o * h + s * h + new Vector3(0, .25f, 0), s * h - o * h + new Vector3(0, .25f, 0), colour);
        }
        // These two crossing 1-by-4 bars form a plus sign at the centre.
        g.Quad(new(-.5f, .3f, 2), new(.5f, .3f, 2), new(.5f, .3f, -2), new(-.5f, .3f, -2), new Color(colour, .85f));
        g.Quad(new(-2, .3f, .5f), new(2, .3f, .5f), new(2, .3f, -.5f), new(-2, .3f, -.5f), new Color(colour, .85f));
        var n = g.Finish(false, "Regen");
        n.AddChild(Label("REGEN", colour, 4.2f), false, 0);
        return n;
    }

    public static Node3D Checkpoint(int number, bool showRing = true)
    {
        // Any number of 99 or more is drawn as the finish, in white and labelled FINISH instead of
        // its number.
        bool finish = number >= 99;
        var c = finish ? FinishWhite : CheckRed;
        var g = new Geo();
        // A 9-tall pole carries two flag panels in the X = 0 plane, spanning 4.5 to each side
        // between heights 6.2 and 9.
        g.Line(new(0, 0f, 0), new(0, 9f, 0), c);
        g.Quad(new(0, 9f, 0), new(0, 9f, -4.5f), new(0, 6.2f, -4.5f), new(0, 6.2f, 0), new Color(c, .9f));
        g.Quad(new(0, 9f, 0), new(0, 9f, 4.5f), new(0, 6.2f, 4.5f), new(0, 6.2f, 0), new Color(c, .9f));
        if (showRing)
        {
            // A faint filled circle of radius 30 and its outline show the checkpoint's catchment
            // area.
            g.Ring(new Vector3(0, 0.4f, 0), 30f, 72, new Color(c, 0.85f));
            g.Disc(new Vector3(0, 0.3f, 0), 30f, 48, new Color(c, 0.06f));
        }
        var n = g.Finish(true, "Checkpoint");
        n.AddChild(Label(finish ? "FINISH" : number.ToString(), c, 11f, 0.0007f), false, 0);
        return n;
    }

    public static Node3D FlagBase(int team)
    {
        var c = TeamColour(team);
        var g = new Geo();
        // Two rings 0.5 apart draw a thicker border than one line can.
        g.Ring(new Vector3(0, 0.35f, 0), 6f, 40, c);
        g.Ring(new Vector3(0, 0.35f, 0), 5.5f, 40, c);
        g.Disc(new Vector3(0, 0.3f, 0), 6f, 40, new Color(c, 0.22f));
        var n = g.Finish(true, "FlagBase");
        n.AddChild(Label($"TEAM {team} FLAG", c, 24f), false, 0);
        return n;
    }

    /// <summary>
    /// A patrol route: where each vehicle heads, in order, with a
    /// chevron mid-leg so the direction of travel is unambiguous.
    /// </summary>
    public static Node3D Route(IReadOnlyList<(Vector3 At, int Order)> stops)
    {
        var g = new Geo();
        var amber = new Color(1, .78f, .2f, .95f);
        void Leg(Vector3 a, Vector3 b, Color c)
        {
            // Legs shorter than 1 unit are skipped, which also avoids dividing by a near-zero
            // length.
            var along = b - a;
            float len = along.Length();
            if (len < 1) return;
            var dir = along / len;
            g.Line(a, b, c);
            var mid = (a + b) / 2;
            var side = new Vector3(-dir.Z, 0, dir.X);
            // Chevron size is 8% of the leg, clamped to 5..14: a 100-long leg gives 8, a 20-long
            // leg gives 1.6, raised to 5. The tip sits s ahead of the midpoint and the back
            // corners 0.6s behind and 0.55s to each side.
            float s = Math.Clamp(len * 0.08f, 5, 14);
            g.Tri(mid + dir * s, mid - dir * s * 0.6f + side * s * 0.55f,
                mid - dir * s * 0.6f - side * s * 0.55f, c);
        }
        // The route a vehicle follows is every stop in list order,
        // wrapping back to the first.
        for (int i = 0; i + 1 < stops.Count; i++)
            Leg(stops[i].At, stops[i + 1].At, amber);
        // With fewer than two stops no leg is drawn at all.
        if (stops.Count >= 2)
        {
            // An explicit return to the first stop closes the loop.
            var last = stops[^1].At;
            // This is the first stop in list order whose Order is 1; the Any check below keeps the
            // default tuple from being used when there is none.
            var first = stops.FirstOrDefault(s => s.Order == 1).At;
            // The closing leg is drawn at 40% alpha and only when an Order 1 stop exists and the
            // last stop isn't it.
            if (stops.Any(s => s.Order == 1) && stops[^1].Order != 1)
                Leg(last, first, new Color(amber, 0.4f));
        }
        return g.Finish(true, "Route");
    }

    public static Node3D WireBox(Vector3 min, Vector3 max, Color colour)
    {
        // Bits 0, 1 and 2 of i choose max instead of min for X, Y and Z, so 0..7 enumerate the
        // eight corners.
        Vector3 P(int i) => new((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y,
            (i & 4) == 0 ? min.Z : max.Z);
        var g = new Geo();
        // Each corner links to the neighbour that sets one of its clear bits, so all 12 edges are
        // drawn exactly once.
        for (int i = 0; i < 8; i++)
            for (int b = 0; b < 3; b++)
                if ((i & (1 << b)) == 0)
                    g.Line(P(i), P(i | (1 << b)), colour);
        return g.Finish(true, "Box");
    }

    public static Node3D Outline(Vector3[] corners, Color colour)
    {
        var g = new Geo();
        // The modulo joins the last corner back to the first; an empty array draws nothing.
        for (int i = 0; i < corners.Length; i++)
            g.Line(corners[i], corners[(i + 1) % corners.Length], colour);
        return g.Finish(true, "Outline");
    }

    /// <summary>Builds tris and lines into one material-overridden node.</summary>
    private sealed class Geo
    {
        /// <summary>
        /// One builder collects triangles and one collects lines; both begin in the constructor so
        /// vertices can be added at once.
        /// </summary>
        public readonly SurfaceTool Tris = new(), Lines = new();

        public Geo()
        {
            Tris.Begin(Mesh.PrimitiveType.Triangles);
            Lines.Begin(Mesh.PrimitiveType.Lines);
        }

        /// <summary>
        /// The colour is set before every vertex so each vertex carries it.
        /// </summary>
        public void Tri(Vector3 a, Vector3 b, Vector3 c, Color col)
        { Tris.SetColor(col); Tris.AddVertex(a); Tris.SetColor(col); Tris.AddVertex(b); Tris.SetColor(col); Tris.AddVertex(c); }

        /// <summary>
        /// The quad is split into a-b-c and a-c-d, so corners must be given in order around the
        /// edge.
        /// </summary>
        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color col)
        { Tri(a, b, c, col); Tri(a, c, d, col); }

        public void Line(Vector3 a, Vector3 b, Color col)
        { Lines.SetColor(col); Lines.AddVertex(a); Lines.SetColor(col); Lines.AddVertex(b); }

        public void Ring(Vector3 c, float r, int seg, Color col)
        {
            for (int i = 0; i < seg; i++)
            {
                // The last segment ends at Tau, which is the starting point, so the ring closes.
                float a1 = Mathf.Tau * i / seg, a2 = Mathf.Tau * (i + 1) / seg;
                Line(c + new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1)) * r,
                     c + new Vector3(Mathf.Cos(a2), 0, Mathf.Sin(a2)) * r, col);
            }
        }

        public void Disc(Vector3 c, float r, int seg, Color col)
        {
            for (int i = 0; i < seg; i++)
            {
                float a1 = Mathf.Tau * i / seg, a2 = Mathf.Tau * (i + 1) / seg;
                // Triangles fan out from the centre, one per segment.
                Tri(c, c + new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1)) * r,
                    c + new Vector3(Mathf.Cos(a2), 0, Mathf.Sin(a2)) * r, col);
            }
        }

        public Node3D Finish(bool onTop, string name)
        {
            var n = new Node3D { Name = name };
            var m = MarkerView.Material(onTop);
            var tris = Tris.Commit();
            // A mesh child is added only when its builder produced a surface, so line-only markers
            // such as boxes get a single child.
            if (tris.GetSurfaceCount() > 0)
                n.AddChild(new MeshInstance3D
                {
                    Mesh = tris,
                    MaterialOverride = m,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
                }, false, 0);
            var lines = Lines.Commit();
            if (lines.GetSurfaceCount() > 0)
                n.AddChild(new MeshInstance3D
                {
                    Mesh = lines,
                    MaterialOverride = m,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
                }, false, 0);
            return n;
        }
    }
}
