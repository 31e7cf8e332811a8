using System;
using Godot;
using I76.Game.Sim;
using I76.Sim.Damage;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;

namespace I76.Game.Ui;

/// <summary>The weapons camera's target indicator: an arrow and range when the target is out of view,
/// otherwise corner marks around its projected bounding box, a health bar and the range.</summary>
public partial class TargetIndicator : Control
{
    public required Func<Vehicle> Player { get; init; }
    public required Combat Combat { get; init; }
    public required Func<System.Numerics.Vector3> Origin { get; init; }
    /// <summary>The target's scene node; where it is valid, its transform places the bounding box.</summary>
    public Func<Vehicle, Node3D> CarOf { get; init; }

    /// <summary>The 1997 target indicator, when the selector is on it.</summary>
    public TargetIndicator1997 Look1997 { get; init; }

    /// <summary>Drawn in the rear-view mirror: no arrow or range text, the marks scaled to the mirror's width.</summary>
    public bool Mirror { get; init; }

    public override void _Ready()
    {
        AnchorRight = 1;
        AnchorBottom = 1;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta) => QueueRedraw();

    private static float Health(Vehicle v) => Combat.IsDead(v) ? 0 : HealthGauge.Fraction(v);

    public override void _Draw()
    {
        var player = Player();
        // A target that is missing or dead draws nothing, so the grey dead colour below is never
        // chosen in this method.
        if (player is null || Combat.RadarTarget.GetValueOrDefault(player) is not { } target || Combat.IsDead(target)) return;
        var cam = GetViewport().GetCamera3D();
        if (cam is null) return;

        if (Look1997?.On() ?? false)
        {
            Look1997.Draw(this, cam, target, Health(target), Mirror);
            return;
        }

        var origin = Origin();
        int team = Combat.Team(target), mine = Combat.Team(player);
        var chevronColor = Combat.IsDead(target) ? new Color(0.5f, 0.5f, 0.5f) :
            team == 0 ? new Color(0.85f, 0.85f, 0.85f) : team == mine ? new Color(0.35f, 1f, 0.45f) : new Color(1f, 0.3f, 0.2f);
        var screen = GetViewportRect();
        var size = screen.Size;
        var node = CarOf?.Invoke(target);
        // A freed scene node fails IsInstanceValid and is ignored; the box then comes from
        // simulation pose relative to Origin.
        Node3D car = node is not null && GodotObject.IsInstanceValid(node) ? node : null;
        // The target's bounding box, its eight corners projected; in view only if all eight are in front.
        var lo = new Vector2(float.MaxValue, float.MaxValue);
        var hi = new Vector2(float.MinValue, float.MinValue);
        int infront = 0;
        // Only indices 0 and 3 of each box axis are used, as its extremes, giving the 8 corners.
        foreach (float bx in new[] { target.BoxX[0], target.BoxX[3] })
            foreach (float by in new[] { target.BoxY[0], target.BoxY[3] })
                foreach (float bz in new[] { target.BoxZ[0], target.BoxZ[3] })
                {
                    var local = new System.Numerics.Vector3(bx, by, bz);
                    var world = car is not null ? car.GlobalTransform * Coords.ToGodot(local)
                        : Coords.ToGodot(target.Pos.ToVector3() + target.Rot.ToWorld(local) - origin);
                    // Corners behind the camera are skipped before unprojecting, since their
                    // screen positions would come out mirrored.
                    if (cam.IsPositionBehind(world)) continue;
                    var s = cam.UnprojectPosition(world);
                    lo = lo.Min(s);
                    hi = hi.Max(s);
                    infront++;
                }

        float range = (target.Pos.ToVector3() - player.Pos.ToVector3()).Length();
        var font = ThemeDB.FallbackFont;
        // The box counts as in view only when all 8 corners are in front and the projected box
        // overlaps the screen.
        bool all = infront == 8 && hi.X > 0 && hi.Y > 0 && lo.X < size.X && lo.Y < size.Y;
        // The mirror draws nothing for a target out of view.
        if (!all && Mirror) return;
        if (!all)  // behind or beyond the frustum: an arrow about the screen's centre
        {
            var center = size / 2;
            var toward = cam.GlobalTransform.AffineInverse() * (car?.GlobalPosition ?? Coords.ToGodot(target.Pos.ToVector3() - origin));
            var dir = new Vector2(toward.X, -toward.Y);
            // A target straight ahead or behind has a near-zero screen direction; up is used so
            // Normalized never gets a zero vector.
            if (dir.LengthSquared() < 1e-6f) dir = Vector2.Up;
            dir = dir.Normalized();
            float len = Mathf.Min(size.X, size.Y) * 0.42f;
            var tip = center + dir * len;
            var side = new Vector2(-dir.Y, dir.X);
            DrawColoredPolygon([tip + dir * 14, tip - dir * 6 + side * 10, tip - dir * 6 - side * 10], chevronColor);
            DrawString(font, tip - dir * 26 - new Vector2(20, -5), $"{range:0} m", HorizontalAlignment.Center, 40, 13, chevronColor);
            return;
        }

        var box = (lo, hi);
        var center2 = (box.lo + box.hi) / 2;
        float mirrorScale = Mirror ? size.X / 256 : 1;  // the mirror's width over 256
        // Half-size is at least 14x10 plus 6 padding, so a distant target still gets a readable
        // box.
        var half = ((box.hi - box.lo) / 2).Max(new Vector2(14, 10) * mirrorScale) + new Vector2(6, 6) * mirrorScale;
        box = (center2 - half, center2 + half);
        // Corner marks, each over a darker, wider line
        float extent = Mathf.Clamp(Mathf.Min(half.X, half.Y) * 0.6f, 6 * mirrorScale, 22 * mirrorScale);
        float width = 2.5f * mirrorScale;
        var marksColor = new Color(0, 0, 0, 0.55f);
        foreach (var (c, dx, dy) in new[] { (box.lo, 1, 1), (new Vector2(box.hi.X, box.lo.Y), -1, 1), (new Vector2(box.lo.X, box.hi.Y), 1, -1), (box.hi, -1, -1) })
            foreach (var (color, w) in new[] { (marksColor, width + 2), (chevronColor, width) })
            {
                DrawLine(c, c + new Vector2(dx, 0) * extent, color, w);
                DrawLine(c, c + new Vector2(0, dy) * extent, color, w);
            }

        float percent = TargetHealthBar.Percent(Health(target));
        // Health bar units follow the 480-line picture's height, or the mirror scale in the
        // mirror.
        var (plate, bar) = TargetHealthBar.Rects(percent, center2.X, box.lo.Y, Mirror ? mirrorScale : size.Y / 480);
        int band = TargetHealthBar.Band(percent);  // red, yellow, green, full white
        var barColor = band == 3 ? new Color(1, 1, 1) : band == 2 ? new Color(0.32f, 0.61f, 0.32f) : band == 1 ? new Color(0.8f, 0.78f, 0.13f) : new Color(0.82f, 0, 0.16f);
        if (plate.HasArea()) DrawRect(plate.Grow(1), marksColor);
        if (bar.HasArea()) DrawRect(bar, barColor);

        if (!Mirror) DrawString(font, new Vector2(center2.X - 40, box.hi.Y + 18), $"{range:0} m", HorizontalAlignment.Center, 80, 13, chevronColor);
    }
}
