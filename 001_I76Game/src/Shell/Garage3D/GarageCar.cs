using System;
using System.Collections.Generic;
using System.Linq;
using I76.Formats.Assembly;
using I76.Formats.Bwd2;
using I76.Formats.Imaging;
using I76.Game.Assets;
using I76.Game.Sim;
using I76.Sim.Trip;
using I76.Sim.Vehicles;
using Godot;

namespace I76.Game.Shell.Garage3D;

/// <summary>
/// One assembled car on a plain ground plane. The same `CarNode` the driving world uses
/// — body, lamps, weapons, turrets and wheels — set down so its lowest wheel stands on
/// the floor.
/// </summary>
public partial class GarageCar : Node3D
{
    public CarNode? Node { get; private set; }
    public AssembledModel? Model { get; private set; }
    public Aabb Bounds { get; private set; }
    public bool IsHeli { get; private set; }
    public System.Collections.Generic.Dictionary<int, (Vector3 Origin, Vector3 Heading)> Hardpoints { get; } = new();
    public System.Collections.Generic.Dictionary<int, Vector3> Wheels { get; } = new();
    public string Name2 { get; private set; } = "";
    /// <summary>The garage's view fit for the car's biggest dimension.</summary>
    public float Fit { get; private set; } = 1f;

    public static GarageCar Build(GarageAssets assets, TripCar car, bool mode1997, CarPaint? paint = null)
    {
        var (name, vehicle, heli, parts) = Parts(assets, car);

        var node = new CarNode { Name = "Car", Definition = name };
        var car3d = new GarageCar { Name = "GarageCar", Node = node, Model = parts.Model,
            Name2 = name, IsHeli = heli };
        car3d.AddChild(node);
        node.Init(vehicle, parts.Body);
        node.SetLamps(parts.Lamps);
        foreach (var (pep, weapon) in parts.Weapons)
            node.AddWeapon(pep, weapon);
        foreach (var (pep, turret, origin) in parts.Turrets)
            node.AddTurret(pep, turret, origin);
        if (!heli)
        {
            // Without cached wheel meshes, build one at each wheel location.
            if (parts.Wheels is { } meshed)
                foreach (var (loc, wheel, origin) in meshed)
                    node.AddWheel(loc, wheel, origin);
            else foreach (var wloc in parts.Model.Locations.Where(l => l.Tag == "WLOC"))
            {
                var p = wloc.Transform.Translation;
                // A WLOC at the origin is treated as empty and gets no wheel.
                if (Math.Abs(p[0]) + Math.Abs(p[1]) + Math.Abs(p[2]) < 1e-6f) continue;
                var wheel = assets.Meshes.BuildWheel(parts.Model, wloc.Index);
                if (wheel is not null) node.AddWheel(wloc.Index, wheel, new(p[0], p[1], p[2]));
            }
        }

        // This is set before the paint is applied and before Place.
        node.Modern = !mode1997;

        if (paint is not null && !paint.IsNone)
        {
            // Paint meshes are only built when a real paint is given, and a None paint leaves the
            // body as assembled.
            assets.Meshes.EnsurePaint(parts.Model);
            node.SetPaint(paint);
        }

        node.Place(1f, System.Numerics.Vector3.Zero);

        byte[]? vdf = assets.Vfs.TryRead(car.Vdf);
        // A missing VDF gives no hardpoints, but the car is still settled and measured.
        car3d.Settle(parts, vdf is null ? new List<Hardpoint>() : Hardpoint.Read(new Bwd2File(vdf)));
        return car3d;
    }

    /// <summary>
    /// The paint names a VCF, the VCF is served under its hash name, and that name
    /// assembles to one model, kept in the assets' parts cache.
    /// </summary>
    private static (string Name, Vehicle Vehicle, bool Heli, CarPartsCache.Parts Parts) Parts(
        GarageAssets assets, TripCar car)
    {
        byte[] vcf = car.ToVcf();
        string name = assets.NameOf(vcf);
        Vehicle vehicle;
        using (assets.Serve(name, vcf))
            vehicle = VehicleFactory.Create(assets.Vfs, name, false, false, true);
        bool heli = vehicle.IsHeli;
        return (name, vehicle, heli, assets.PartsOf(name, vcf, heli));
    }

    /// <summary>Prime the garage's parts cache before the building is live.</summary>
    public static void Prepare(GarageAssets assets, TripCar car) => Parts(assets, car);

    private void Settle(CarPartsCache.Parts parts, IReadOnlyList<Hardpoint> hardpoints)
    {
        // The floor is the lowest wheel's mesh bottom; a car with no wheel meshes
        // stands on its body bounds.
        float floor = float.MaxValue;
        // Only children named with a Wheel prefix count, so other parts do not lower the floor.
        foreach (var wheel in Node!.GetChildren().OfType<MeshInstance3D>()
                     .Where(m => m.Name.ToString().StartsWith("Wheel")))
            if (wheel.Mesh is { } mesh)
                floor = Mathf.Min(floor, wheel.Position.Y + mesh.GetAabb().Position.Y);
        // With no wheel mesh the floor falls back to the bottom of the body bounds.
        if (floor == float.MaxValue) floor = Node.CallBodyBounds().Position.Y;
        // The node is shifted so that the floor height lands at y = 0.
        Node.Position = new(0, -floor, 0);

        // The union of the body and every other part at its built position.
        var bounds = Node.CallBodyBounds();
        foreach (var part in Node.GetChildren().OfType<MeshInstance3D>()
                     .Where(m => m.Mesh is not null && m.Name.ToString() != "Body"))
            bounds = bounds.Merge(new Aabb(part.Position + part.Mesh.GetAabb().Position,
                                           part.Mesh.GetAabb().Size));
        // The bounds are taken in node space and then moved by the same shift, so they sit in the
        // car's own frame.
        Bounds = new(bounds.Position + Node.Position, bounds.Size);
        Fit = GarageViews.FitFor(Bounds.GetLongestAxisSize());

        foreach (var hardpoint in hardpoints)
        {
            var t = hardpoint.Transform.Translation;
            // The heading is always zero here, and only the origin is stored, converted to Godot
            // axes and shifted by the floor offset.
            Hardpoints[(int)hardpoint.Id] = (Coords.ToGodot(new System.Numerics.Vector3(t[0], t[1], t[2])) + Node.Position, Vector3.Zero);
        }

        // A helicopter records no wheel locations.
        foreach (var location in parts.Model.Locations.Where(l => !IsHeli && l.Tag == "WLOC"))
        {
            var v = location.Transform.Translation;
            Wheels[location.Index] = Coords.ToGodot(new System.Numerics.Vector3(v[0], v[1], v[2])) + Node.Position;
        }
    }
}

internal static class CarNodeExt
{
    public static Aabb CallBodyBounds(this CarNode n) => n.BodyBounds;
}
