using System;
using Godot;
using I76.Formats.Imaging;
using I76.Game.Sim;
using I76.Sim.Damage;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;

namespace I76.Game.Ui;

/// <summary>
/// The target indicator in the 1997 look: thin square brackets round the target's projected box,
/// the health bar above in the picture's own bands, and nothing for a target out of view. It
/// draws on the <see cref="TargetIndicator"/> that owns it.
/// </summary>
public sealed class TargetIndicator1997
{
    /// <summary>Whether the 1997 look is on; the owner draws its own marks otherwise.</summary>
    public required Func<bool> On { get; init; }
    public required Combat Combat { get; init; }
    public required Func<System.Numerics.Vector3> Origin { get; init; }
    public Func<Vehicle, Node3D>? CarOf { get; init; }
    /// <summary>A texture by stem, for art the look may take from the install.</summary>
    public Func<string, Texture2D?>? Texture { get; init; }
    public Palette? Palette { get; init; }

    private static readonly Color Bracket = Color.Color8(214, 0, 0);

    public void Draw(CanvasItem on, Camera3D cam, Vehicle target, float health, bool mirror)
    {
        var size = on.GetViewportRect().Size;
        var node = CarOf?.Invoke(target);
        Node3D? car = node is not null && GodotObject.IsInstanceValid(node) ? node : null;
        var lo = new Vector2(float.MaxValue, float.MaxValue);
        var hi = new Vector2(float.MinValue, float.MinValue);
        foreach (float bx in new[] { target.BoxX[0], target.BoxX[3] })
            foreach (float by in new[] { target.BoxY[0], target.BoxY[3] })
                foreach (float bz in new[] { target.BoxZ[0], target.BoxZ[3] })
                {
                    var local = new System.Numerics.Vector3(bx, by, bz);
                    var world = car is not null ? car.GlobalTransform * Coords.ToGodot(local)
                        : Coords.ToGodot(target.Pos.ToVector3() + target.Rot.ToWorld(local) - Origin());
                    // A corner behind the camera leaves the target out of view.
                    if (cam.IsPositionBehind(world)) return;
                    var s = cam.UnprojectPosition(world);
                    lo = lo.Min(s);
                    hi = hi.Max(s);
                }
        if (hi.X <= 0 || hi.Y <= 0 || lo.X >= size.X || lo.Y >= size.Y) return;
        // The picture's own pixels: a 640x480 unit, or the mirror's 256 across.
        float unit = mirror ? size.X / 256 : size.Y / 480;
        var half = ((hi - lo) / 2).Max(new Vector2(10, 8) * unit) + new Vector2(3, 3) * unit;
        var centre = (lo + hi) / 2;
        lo = centre - half;
        hi = centre + half;
        float arm = Mathf.Min(half.X, half.Y) * 0.5f;
        foreach (var (c, dx, dy) in new[] { (lo, 1, 1), (new Vector2(hi.X, lo.Y), -1, 1), (new Vector2(lo.X, hi.Y), 1, -1), (hi, -1, -1) })
        {
            on.DrawLine(c, c + new Vector2(dx * arm, 0), Bracket, unit);
            on.DrawLine(c, c + new Vector2(0, dy * arm), Bracket, unit);
        }
        float percent = TargetHealthBar.Percent(Combat.IsDead(target) ? 0 : health);
        var (plate, bar) = TargetHealthBar.Rects(percent, centre.X, lo.Y, unit);
        int band = TargetHealthBar.Band(percent);
        var colour = band == 3 ? Colors.White : band == 2 ? Color.Color8(0, 170, 0) : band == 1 ? Color.Color8(230, 210, 0) : Bracket;
        if (plate.HasArea()) on.DrawRect(plate, Colors.Black);
        if (bar.HasArea()) on.DrawRect(bar, colour);
    }
}
