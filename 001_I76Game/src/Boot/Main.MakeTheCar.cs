/*
 * Builds the player's car in the running level as an iterator that yields between stages, so the
 * caller can spread the work over several frames. Prebuilt parts are reused when they match the
 * requested car definition. The code then wires up the in-car view, helicopter rotors and gauge
 * needles. When layout, resolver, textures and materials all exist, it creates the 3-D cockpit,
 * hooks it into the sim and may add handguns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Formats;
using I76.Formats.Bwd2;
using I76.Formats.Assembly;
using I76.Game.Sim;
using I76.Game.Shell;
using I76.Game.Ui;
using I76.Game.World;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;
using Environment = System.Environment;

namespace I76.Game.Boot;

/// End-to-end boot: load a level, build terrain+objects, run the world.
public partial class Main : Node3D, IDevHost
{
    /// <summary>
    /// Callers must enumerate to the end, since the cockpit and handgun setup run only after the
    /// first yield.
    /// </summary>
    private IEnumerable<object> MakeTheCar(
        Vehicle vehicle, CarNode node, string carDef, PlayerCarParts? made, Combat? combat, bool staged, bool handguns)
    {
        var br = _builder;
        // Prebuilt parts are used only when their CarDef equals carDef ignoring case; otherwise a
        // fresh set is built, so parts made for another car are never attached.
        PlayerCarParts parts = made is not null && made.CarDef.Equals(carDef, StringComparison.OrdinalIgnoreCase)
            ? made : MakePlayerCarParts(br, carDef);
        var model = parts.Model;
        _car = node;
        _sim.Player = node;
        _playerCollider = Collider(model, vehicle);
        if (Environment.GetEnvironmentVariable("I76_DEBUG_CAM") is not null)
            GD.Print($"collider centre {_playerCollider.Centre} radius {_playerCollider.Radius}");
        var interior = parts.Interior;
        node.AddCockpit(parts.Cockpit, parts.Eye, parts.Ring1, parts.Ring6,
            interior is not null ? frame => br.Meshes.Build(interior, false, CabHood, texFrame: frame) : null);
        if (vehicle.IsHeli && parts.CabRotorSpecs is { Count: > 0 })
            node.AddRotors(parts.CabRotors, parts.CabRotorSpecs,
                Mathf.Clamp(br.Light.Intensity * 1.5f, 0.25f, 1f), inCar: true);
        if (interior is not null && parts.Needle is { } needle)
            foreach (var gauge in model.Locations.Where(l => l.Index is 35 or 36))
                node.AddNeedle(gauge.Index - 35, needle, Coords.ToGodot(Affine.From(gauge.Transform)));
        MissionBuilder.Trace("player's car: the in-car view");
        // The yield lets the caller pause before the heavier cockpit build.
        yield return null;
        // the 3-D dashboard: without a layout, resolver, textures and materials there is no cockpit.
        if (parts.Layout is { } layout && br.Resolver is { } resolver && br.Textures is { } assets && br.Materials is { } materials)
        {
            var act = br.ActPalette;
            var pit = new Cockpit
            {
                Car = vehicle, Node3D = node,
                Panels = new CockpitPanels(layout, resolver, assets, materials), Resolver = resolver,
                Textures = assets, Materials = materials,
                Combat = combat,
                Palette = br.ActPalette,
                Audio = _audio,
                Name = "Cockpit",
                LightVariant = DriverVariant(),
                Instruments = () => _menu == null,
                Staged = staged,
                MirrorBackground = act is not null ? Color.Color8(act[234].Item1, act[234].Item2, act[234].Item3)
                                                   : Colors.Black,
            };
            pit.MirrorSetting = ShellSettings.Load().Graphics[13];
            node.Dash3D = ShellSettings.Load().Dash3D;
            AddChild(pit);
            // When staged, the cockpit's own ready steps pass through before _pit and the sim
            // hooks are set.
            if (staged) foreach (var s in pit.ReadySteps()) yield return s;
            pit.Faithful = _mode1997;
            _pit = pit;
            // Both cockpit checks count as in-car only while no menu is open over the game.
            _sim.InCockpit = () => _menu == null;
            _sim.ArmWanted = pit.WantArm;
            if (handguns && interior is not null)
            {
                var cd = br.Vfs.TryRead(carDef);
                // The handgun file's name is a 13-byte C string at offset 16 of the first VCFC
                // payload; a missing file or chunk skips handguns.
                if (cd is not null && new Bwd2File(cd).First("VCFC") is { } vc
                    && br.Vfs.TryRead(Bin.CStr(cd, vc.PayloadOffset + 16, 13)) is { } vcf)
                {
                    // An existing armory is kept and extended rather than replaced.
                    vehicle.Armory ??= new Armory();
                    vehicle.Armory.AddHandguns(new Bwd2File(vcf), true, true);
                }
            }
        }
    }
}
