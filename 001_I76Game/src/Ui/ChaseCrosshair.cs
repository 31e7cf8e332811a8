using System.Collections.Generic;

using Godot;

using I76.Game.Camera;
using I76.Game.Sim;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;

namespace I76.Game.Ui;

/// <summary>The firing weapon's line of fire, marked in the chase view.</summary>
public partial class ChaseCrosshair : Control
{
    /// <summary>Whether the mark is drawn.</summary>
    public static bool Enabled;

    /// <summary>The occupied car, or <see langword="null"/> outside play.</summary>
    public required System.Func<Vehicle?> Player { get; init; }

    /// <summary>The track's live hits.</summary>
    public required Combat Combat { get; init; }

    /// <summary>The render origin — where a world point sits before mapping.</summary>
    public required System.Func<System.Numerics.Vector3> Origin { get; init; }

    /// <summary>The renderer's car node, or <see langword="null"/> in the unit test.</summary>
    public System.Func<Vehicle, Node3D?>? CarOf { get; init; }

    /// <summary>The cockpit's art and gun mounts, read live.</summary>
    public System.Func<Cockpit>? Pit { get; init; }

    /// <summary>Whether the cockpit frame is shown.</summary>
    public System.Func<bool>? InCockpit { get; init; }

    /// <summary>Whether the authentic chaser stands in place of the diamond.</summary>
    public System.Func<bool>? Faithful { get; init; }


    public override void _Ready()
    {
        // Stretching to the full parent lets the mark land anywhere the viewport maps a point to.
        AnchorRight = 1;
        AnchorBottom = 1;
        // Ignoring the mouse keeps the overlay from swallowing clicks meant for the game.
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.Nearest;
    }


    /// <summary>
    /// The mark follows the camera and car every frame, so it is redrawn each frame.
    /// </summary>
    public override void _Process(double delta) => QueueRedraw();


    /// <summary>
    /// The selected weapon and, when the armory is linked, the rest of its group.
    /// </summary>
    private static IEnumerable<Weapon> Firing(Armory a)
    {
        // A negative or out-of-range selection yields nothing rather than throwing.
        if (a.Selected < 0)
            yield break;

        if (a.Selected >= a.Weapons.Count)
            yield break;

        yield return a.Weapons[a.Selected];
        if (!a.Link)
            yield break;

        // Group indices are range-checked and the selected one skipped, so no weapon is yielded
        // twice.
        foreach (int index in a.Group)
            if (index != a.Selected && index >= 0 && index < a.Weapons.Count)
                yield return a.Weapons[index];
    }


    public override void _Draw()
    {
        // The mark is hidden while the cockpit frame is shown.
        if (!Enabled || InCockpit?.Invoke() == true)
            return;

        Vehicle? pl = Player();
        if (pl == null || Combat.IsDead(pl))
            return;

        if (pl.Armory is not Armory armory)
            return;

        // Only a free-moving chase camera gets the mark; a fixed view does not.
        if (GetViewport().GetCamera3D() is not ChaseCamera chase || chase.Fixed != null)
            return;

        // The first firing weapon with a line of fire, unless another one's
        // line hits a car, or hits a car nearer than the current one does.
        Weapon? weapon = null;
        FireLine line = default;
        foreach (Weapon fired in Firing(armory))
        {
            // A wrecked weapon or one with no line of fire is passed over.
            if (fired.HpRatio <= 0f || Combat.LineOfFire(pl, fired) is not { } ray)
                continue;

            // A car hit outranks a miss, and among car hits the nearest wins; among misses the
            // first stays.
            if (weapon == null || (ray.Car && (!line.Car || ray.Distance < line.Distance)))
                (weapon, line) = (fired, ray);
        }

        if (weapon == null)
            return;

        Node3D? car = CarOf?.Invoke(pl);
        // A freed node would throw on access, so it is treated as absent.
        Node3D? carRoot = car != null && GodotObject.IsInstanceValid(car) ? car : null;

        // The muzzle from the rendered car when there is one, else from the simulation.
        Vector3 origin = carRoot != null
            ? carRoot.GlobalTransform * Coords.ToGodot(weapon.MuzzlePos)
            : Coords.ToGodot(pl.Pos.ToVector3() + pl.Rot.ToWorld(weapon.MuzzlePos) - Origin());

        Vector3 dir = (carRoot != null
                        ? (carRoot.GlobalTransform.Basis * Coords.ToGodot(weapon.MuzzleRot.Forward)).Normalized()
                        : Coords.ToGodot(pl.Rot.ToWorld(weapon.MuzzleRot.Forward)).Normalized());

        // A near-zero direction means the mount gave no usable forward; drawing would place the
        // mark at the muzzle.
        if (dir.LengthSquared() < 1e-4f)
            return;

        float reach = line.Distance;
        bool onCar = line.Car;

        Vector3 aim = origin + dir * reach;
        // Unprojecting a point behind the camera gives a mirrored screen position, so it is
        // skipped.
        if (chase.IsPositionBehind(aim))
            return;

        Vector2 view = GetViewportRect().Size;
        Vector2 at = chase.UnprojectPosition(aim);
        if (at.X < 0f || at.Y < 0f || at.X > view.X || at.Y > view.Y)
            return;
        // Rounding to whole pixels keeps the thin arms crisp under nearest filtering.
        at = at.Round();

        // Sizes are authored for a 480-pixel-tall view; at 1080 the scale is 2.25, giving a gap of
        // 8 and arms 9 long.
        float scale = Mathf.Max(1f, view.Y / 480f);
        float gap = Mathf.Round(3.5f * scale);
        float length = Mathf.Round(4f * scale);
        float thick = Mathf.Max(1f, Mathf.Round(0.85f * scale));

        Color red = onCar ? new Color(1f, 0.25f, 0.2f, 0.72f) : new Color(0.95f, 0.95f, 0.95f, 0.48f);
        Color shade = new(0f, 0f, 0f, onCar ? 0.35f : 0.22f);

        Rect2[] arms =
        [
            new(at.X - gap - length, at.Y - thick, length, thick * 2f),
            new(at.X + gap, at.Y - thick, length, thick * 2f),
            new(at.X - thick, at.Y - gap - length, thick * 2f, length),
            new(at.X - thick, at.Y + gap, thick * 2f, length),
        ];

        foreach (Rect2 arm in arms)
        {
            // The shade is drawn one pixel larger first so it outlines each arm.
            DrawRect(arm.Grow(1f), shade, true);
            DrawRect(arm, red);
        }
    }
}
