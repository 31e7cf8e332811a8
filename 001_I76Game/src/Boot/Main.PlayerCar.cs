using Godot;
using I76.Editor;
using Godot.Collections;
using I76.Formats;
using I76.Formats.Assembly;
using I76.Formats.Bwd2;
using I76.Formats.Cockpit;
using I76.Formats.Geo;
using I76.Formats.Imaging;
using I76.Formats.Vfs;
using I76.Game.Assets;
using I76.Game.Boot;
using I76.Game.Camera;
using I76.Game.Net;
using I76.Game.Shell;
using I76.Game.Sim;
using I76.Game.Ui;
using I76.Game.World;
using I76.Server;
using I76.Sim;
using I76.Sim.Collision;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Buffers;
using static Godot.DisplayServer;
using Vector3 = System.Numerics.Vector3;
using Engine = Godot.Engine;

namespace I76.Game.Boot;

public partial class Main : Node3D, IDevHost
{
    /// <summary>
    /// Makes one car's node from its cached parts: meshes, wheels, lights, paint and engine sound.
    /// </summary>
    private CarNode? MakeCarNode(Vehicle vehicle, string carDef, WorldGround? ground)
    {
        var t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        string tl = "";

        void tick(string what) =>
            tl += $" {what} {(System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency:0.00} ms";

        var builder = _builder!;
        var conEnv = System.Environment.GetEnvironmentVariable("I76_CAR_CONDITION");
        // Only a single-character value sets the condition; any other length, or an unset
        // variable, uses the cached parts.
        char? condition = conEnv is { Length: 1 } ? conEnv[0] : null;
        CarPartsCache.Parts parts;
        if (condition is not null)
        {
            char c = condition.Value;
            // Forcing every part to one condition bypasses the cache, so the parts are assembled
            // fresh here, once more without skips for the lamps.
            var asm = new ModelAssembler(builder.Vfs) { SkipParts = new HashSet<string>(), PartCondition = _ => c };
            var full = asm.Assemble(carDef);
            parts = builder.CarParts.Make(full, vehicle.IsHeli, CarNode.BuildLamps(builder.Meshes, full, new ModelAssembler(builder.Vfs) { SkipParts = new HashSet<string>() }.Assemble(carDef)));
        }
        else
            parts = builder.CarParts.Get(carDef, vehicle.IsHeli);
        var asmModel = parts.Model;
        tick("parts");
        var cn = new CarNode { Name = Path.GetFileNameWithoutExtension(carDef), Definition = carDef, GroundForDisplay = ground is null ? null : (x, z) => ground.BareHeight(x, z) };
        // The node is registered before the rest of its setup, so lookups by vehicle find it even
        // if a later step throws.
        _carNodes[vehicle] = cn;
        AddChild(cn);
        tick("addchild");
        cn.Init(vehicle, parts.Body);
        tick("init");
        cn.SetLamps(parts.Lamps);
        tick("setlamps");
        foreach ((int weaponIndex, Godot.Mesh mesh) in parts.Weapons)
            cn.AddWeapon(weaponIndex, mesh);
        tick("addweapons");
        foreach ((int turret, Godot.Mesh t, var aim) in parts.Turrets)
            cn.AddTurret(turret, t, aim);
        if (vehicle.IsHeli && parts.Rotors is { } hr)
            cn.AddRotors(hr, CarNode.Rotors(asmModel), Mathf.Clamp(builder.Light.Intensity * 1.5f, 0.25f, 1f), false);
        tick("meshes");
        if (parts.Wheels is { } wheels)
            foreach ((int locIndex, Godot.Mesh wm, var anchor) in wheels)
                cn.AddWheel(locIndex, wm, anchor);
        else
        {
            foreach (var wheelLoc in asmModel.Locations.Where(l => l.Tag == "WHEL"))
            {
                var t = wheelLoc.Transform.Translation;
                // A wheel location at the model origin (summed absolute offset below 1e-6) is
                // taken as unplaced and skipped.
                if (MathF.Abs(t[0]) + MathF.Abs(t[1]) + MathF.Abs(t[2]) < 0.000001f)
                    continue;
                var wm = builder.Meshes.BuildWheel(asmModel, wheelLoc.Index);
                if (wm is not null)
                    cn.AddWheel(wheelLoc.Index, wm, new Vector3(t[0], t[1], t[2]));
            }
        }
        tick("wheels");
        var played = vehicle == _sim.World.Player;
        // the lights: headlights, a siren bar, rear lamps and a light pool at night
        if (!vehicle.IsEmplacement)
        {
            cn.AddHeadlights(played, HeadlampCentres(asmModel));
            var bar = I76.Game.Sim.SirenBar.Build(builder.Meshes, asmModel, !builder.Light.IsDay);
            if (bar is not null) cn.AddSirenBar(bar);
            var rearLamps = LampCentres(asmModel, "BLGT") ?? LampCentres(asmModel, "TLGT");
            cn.AddRearLamps(rearLamps, rearLamps is null ? null : RearOverhangs(asmModel, rearLamps));
            if (!builder.Light.IsDay)
            {
                var pool = asmModel.Locations.FirstOrDefault(l => l.Tag == "VLOC" && l.Index == LightPoolVloc);
                if (pool is not null && LightPool() is (var poolMesh, var poolMat))
                    cn.AddLightPool(poolMesh, poolMat,
                        Coords.ToGodot(new Vector3(pool.Transform.Translation[0], pool.Transform.Translation[1], pool.Transform.Translation[2])));
            }
        }
        tick("lights");
        cn.Modern = !_mode1997;

        // the vehicle's own paint, else the car's paint outside a network game
        var paint = vehicle.Paint ?? (_net is null ? CarPaints.Of(builder.Vfs, carDef) : null);
        if (paint is { IsNone: false })
            builder.Meshes.Paint(cn, asmModel, paint);
        if (!vehicle.IsEmplacement)
        {
            var snd = VehicleFactory.EngineSound(builder.Vfs, vehicle.EngineNumber);
            if (snd is not null)
                cn.SetEngineSound(_audio?.Get(snd), played, VehicleFactory.EngineRevable(builder.Vfs, vehicle.EngineNumber), _audio?.Volume(snd) ?? 100);
        }
        if (!vehicle.IsEmplacement)
            Voice3D.Trace($"car {vehicle.Definition}{(played ? " (player)" : "")}: engsnd row {vehicle.EngineNumber}, engine {VehicleFactory.EngineSound(builder.Vfs, vehicle.EngineNumber) ?? "none"}{(VehicleFactory.EngineRevable(builder.Vfs, vehicle.EngineNumber) ? "" : " (not revable)")}, horn and siren {VehicleFactory.HornSound(builder.Vfs, vehicle.EngineNumber) ?? "none"}");
        _sim.Cars.Add(cn);
        tick("audio");
        // The timing line is printed only when the hitch limit is under 200 ms, that is when spawn
        // times are being watched.
        if (Hitch.LimitMs < 200)
            GD.Print($"spawn {carDef} frame {Engine.GetProcessFrames()}:{tl}");
        return cn;
    }

    /// <summary>
    /// Sets up the player's car in one go, running all its steps.
    /// </summary>
    private void SetupPlayerCar(CarNode node, Vehicle vehicle, string carDef, Combat combat, bool handguns) =>
        _ = SetupPlayerCarSteps(node, vehicle, carDef, combat, handguns, null, staged: false).Count();

    /// <summary>Whether a part is one of the cabin's rings, told apart by its last letter.</summary>
    private static bool CabRing(ModelPart p, char n) =>
        p.NodeName.Length == 8 && p.NodeName.Substring(4, 3).Equals("RTC", StringComparison.OrdinalIgnoreCase) && p.NodeName[7] == n;

    /// <summary>The hood pieces: parts with a face on a damage-zone texture.</summary>
    private static bool CabHood(ModelPart p)
    {
        return p.Mesh.Faces.Any(f => DamageTextures.Zone(f.Texture) >= 0);
    }

    /// <summary>The cabin's own parts: no low-res twin, handgun muzzle, second ring, hood or rotor.</summary>
    internal static bool CabPart(AssembledModel interior, ModelPart p) =>
        !LowResTwin(interior, p.NodeName) && !HandgunMuzzle(p.NodeName) && !CabRing(p, '6') && !CabHood(p) && !CarNode.IsRotor(p);

    /// <summary>The cabin's rotor hub and blades, low-res twins left out.</summary>
    internal static bool CabRotorPart(AssembledModel interior, ModelPart p) => !LowResTwin(interior, p.NodeName) && CarNode.IsRotor(p);

    /// <summary>
    /// The player's car parts: the exterior model, the interior at detail 5, the cockpit eye, the cabin meshes and the cockpit layout.
    /// </summary>
    private static PlayerCarParts MakePlayerCarParts(MissionBuilder builder, string carDef)
    {
        var exterior = new ModelAssembler(builder.Vfs) { SkipParts = [] }.Assemble(carDef);
        // The interior is assembled at detail '5' and with the assembler's default skip set,
        // unlike the exterior, which skips nothing.
        var interior = new ModelAssembler(builder.Vfs) { Detail = '5' }.Assemble(carDef);
        // the player's eye: VLOC 40, else the first VLOC, else a fixed fallback
        var eyeLoc = exterior.Locations.FirstOrDefault(l => l.Tag == "VLOC" && l.Index == 40)
            ?? exterior.Locations.FirstOrDefault(l => l.Tag == "VLOC");
        // Without any VLOC the eye falls back to (-0.4, 1.25, 0), the same default that
        // SetupPlayerCarSteps uses.
        var cockpitEye = eyeLoc is not null
            ? new Vector3(eyeLoc.Transform.Translation[0], eyeLoc.Transform.Translation[1], eyeLoc.Transform.Translation[2])
            : new Vector3(-0.4f, 1.25f, 0f);
        // interior parts the panel priority pulls forward are scaled about the eye
        if (interior is not null)
            for (int i = 0; i < interior.Parts.Count; i++)
                if (PanelPriority.PullForward(interior.Parts[i], cockpitEye))
                    interior.Parts[i] = interior.Parts[i] with { ToModel = interior.Parts[i].ToModel.ScaledAbout(cockpitEye, 0.6f) };
        Godot.Mesh? interiorMesh = null, cabRings = null, cabTwins = null, needleMesh = null, cabRotor = null;
        List<CarNode.RotorSpec>? cabRotorSpecs = null;
        if (interior is not null)
        {
            interiorMesh = builder.Meshes.Build(interior, false, p => CabPart(interior, p));
            // a heli cabin builds its hub and blades on their own
            if (interior.Parts.Any(I76.Game.Sim.CarNode.IsRotor))
            {
                cabRotor = builder.Meshes.Build(interior, false, p => CabRotorPart(interior, p));
                cabRotorSpecs = I76.Game.Sim.CarNode.Rotors(interior, p => CabRotorPart(interior, p));
            }
            cabRings = builder.Meshes.Build(interior, false, p => CabRing(p, '1'));
            cabTwins = builder.Meshes.Build(interior, false, p => CabRing(p, '6'));
            // the gauge needle, its flat colour taken from the palette
            var needle = builder.Assembler?.Geo("needle");
            if (needle is not null)
            {
                var asm = new AssembledModel { Definition = "needle", Kind = "sdf", ObjectCode = interior.ObjectCode };
                asm.Parts.Add(new ModelPart("needle", needle, Affine.Identity));
                needleMesh = builder.Meshes.Build(asm);
                // The needle takes the flat palette colour of its first face; with no faces or no
                // palette it keeps its built material.
                if (needleMesh is not null && builder.ActPalette is { } needlePal && needle.Faces.Length > 0)
                {
                    var nrgb = SoftwarePalette.FlatColour(needlePal, needle.Faces[0].R, needle.Faces[0].G, needle.Faces[0].B);
                    for (int s = 0; s < needleMesh.GetSurfaceCount(); s++)
                        if (needleMesh.SurfaceGetMaterial(s) is ShaderMaterial sm && builder.Materials?.StripCopy(sm) is { } nsm)
                        {
                            nsm.SetShaderParameter("albedo_color_software", Color.Color8(nrgb.r, nrgb.g, nrgb.b));
                            needleMesh.SurfaceSetMaterial(s, nsm);
                        }
                }
            }
        }
        // the cockpit layout the car's dashboard declares, vpit_1.elt otherwise
        var eltName = "vpit_1.elt";
        var vehicleFile = builder.Vfs.TryRead(carDef);
        // The dashboard's file name is read 16 bytes into the VCFC payload, and the layout name 64
        // bytes into the VDFC payload, each at most 13 characters.
        if (vehicleFile is not null && new Bwd2File(vehicleFile).First("VCFC") is { } dashRef
            && builder.Vfs.TryRead(Bin.CStr(vehicleFile, dashRef.PayloadOffset + 16, 13)) is { } partFile
            && new Bwd2File(partFile).First("VDFC") is { } dash)
        {
            var declared = Bin.CStr(partFile, dash.PayloadOffset + 64, 13);
            if (declared is { Length: > 0 })
                eltName = declared;
        }
        // An empty name falls back to vpit_1.elt; a missing file leaves the layout null.
        var eltFile = builder.Vfs.TryRead(eltName.Length > 0 ? eltName : "vpit_1.elt");
        var elts = eltFile is not null ? EltLayout.Parse(Encoding.Latin1.GetString(eltFile)) : null;
        return new PlayerCarParts(carDef, exterior, interior, cockpitEye, interiorMesh, cabRings, cabTwins, needleMesh, elts, cabRotor, cabRotorSpecs);
    }

    /// <summary>
    /// The car's own treatment, lamps and wheels and engine, the meshes done on the ring built earlier, the placeholder baseline off. One statement a frame so the node can stay alive.
    /// </summary>
#pragma warning disable CS1998
    private IEnumerable<object> SetupPlayerCarSteps(CarNode node, Vehicle vehicle, string carDef, Combat combat, bool handguns, PlayerCarParts? made, bool staged)
    {
        // MakeCarNode made the car's node; the player's own in-car view and cockpit come from
        // MakeTheCar. SetupPlayerCar forces the steps with Count().
        foreach (var step in MakeTheCar(vehicle, node, carDef, made, combat, staged, handguns))
            yield return step;
#if PLAYER_CAR_OLD // a second form of MakeTheCar, not built, which calls members that exist nowhere (see README)
        var builder = _builder!;
        var cockpitEye = made?.CockpitEye ?? new Vector3(-0.4f, 1.25f, 0f);
        node.Init(vehicle, made?.Body);
        var played = vehicle == _sim!.World.Player;
        if (made?.Interior is not null)
            node.AttachCockpit(made.Interior, made.CabRings, made.CabTwins, handguns, made.Needle, made.Elts, builder.Speedometer, made.CabRotor, made.CabRotors);
        node.SetLamps(made?.Lamps ?? I76.Game.Sim.CarNode.BuildLamps(builder.Meshes, made?.Model ?? new ModelAssembler(builder.Vfs) { SkipParts = new HashSet<string>() }.Assemble(carDef)));
        foreach ((int weaponIndex, Godot.Mesh mesh) in made?.Weapons ?? I76.Game.Sim.CarNode.BuildTurretMeshes(builder.Vfs, builder.Meshes, vehicle))
            node.AddWeapon(weaponIndex, mesh);
        foreach ((int turret, Godot.Mesh t, var aim) in made?.Turrets ?? []) node.AddTurret(turret, t, aim);
        if (vehicle.IsHeli && (made?.Rotors ?? builder.Meshes.Build(made?.Model, true)) is { } cr)
            node.AddRotors(cr, made?.RotorSpecs ?? CarNode.Rotors(made?.Model), Mathf.Clamp(builder.Light.Intensity * 1.5f, 0.25f, 1f));
        if (made?.Wheels is { } wheels)
            foreach ((int locIndex, Godot.Mesh wm, var anchor) in wheels)
                node.AddWheel(locIndex, wm, anchor);
        else
        {
            // With no parts made ahead (SetupPlayerCar passes none) the car's model is assembled here.
            var model = made?.Model ?? new ModelAssembler(builder.Vfs) { SkipParts = new HashSet<string>() }.Assemble(carDef);
            foreach (var wheelLoc in model.Locations.Where(l => l.Tag == "WHEL"))
            {
                var t = wheelLoc.Transform.Translation;
                if (MathF.Abs(t[0]) + MathF.Abs(t[1]) + MathF.Abs(t[2]) < 0.000001f)
                    continue;
                var wm = builder.Meshes.BuildWheel(model, wheelLoc.Index, vehicle.IsFlying);
                if (wm is not null)
                    node.AddWheel(wheelLoc.Index, wm, new Vector3(t[0], t[1], t[2]));
            }
        }
        node.AddHeadlights(played, subtle: false);
        // Deferred so the burst runs after this frame's setup is complete.
        CallDeferred(nameof(I76.Game.Sim.Ring.BurstIn));
        node.Modern = !_mode1997;
        // the vehicle's own paint, else the car's paint outside a network game
        var playerPaint = vehicle.Paint ?? (_net is null ? CarPaints.Of(builder.Vfs, carDef) : null);
        if (playerPaint is { IsNone: false })
            builder.Meshes.Paint(node, made?.Model, playerPaint);
        if (!vehicle.IsEmplacement)
        {
            var snd = VehicleFactory.EngineSound(builder.Vfs, vehicle.EngineNumber);
            if (snd is not null)
                node.SetEngineSound(_audio?.Get(snd), played, VehicleFactory.EngineRevable(builder.Vfs, vehicle.EngineNumber), _audio?.Volume(snd) ?? 100);
        }
        if (!vehicle.IsEmplacement)
            Voice3D.Trace($"car {vehicle.Definition}{(played ? " (player)" : "")}: engsnd row {vehicle.EngineNumber}, engine {VehicleFactory.EngineSound(builder.Vfs, vehicle.EngineNumber) ?? "none"}{(VehicleFactory.EngineRevable(builder.Vfs, vehicle.EngineNumber) ? "" : " (not revable)")}, horn and siren {VehicleFactory.HornSound(builder.Vfs, vehicle.EngineNumber) ?? "none"}");
        // the bench box may have wrecked the car before this ran, its node already damaged, so let the instruments know now
        if (node.Damaged)
            UpdateWreckInstrument();
        yield break;
#endif
    }
#pragma warning restore CS1998

    /// <summary>Adds the player's views in one go, running all their steps.</summary>
    private void AddPlayerViews(SimWorld world, Combat combat) => _ = AddPlayerViewsSteps(world, combat).Count();

    /// <summary>The gun positions: each pod is a sibling, firing flashes there. The cockpit camera is built off the node's subtree. One statement a frame.</summary>
#pragma warning disable CS1998
    private IEnumerable<object> AddPlayerViewsSteps(SimWorld world, Combat combat, bool staged = false)
    {
        // The old cockpit camera is freed before the cockpit view is added again, so two cameras
        // are never kept.
        _car!.CockpitCamera?.QueueFree();
        _pit?.AddCockpitView();
        // The outside views follow the player's car: the chase view is the one the mission opens on.
        if (_chase is null)
        {
            _chase = new ChaseCamera { Name = "Chase", Orbit = () => _car is { Wrecked: true } || _netWinOrbit, Ground = CameraGround };
            _preset = new PresetCamera { Name = "Preset", Ground = CameraGround };
            _tv = new TargetViewCamera
            {
                Name = "TargetView", PlayerNode = () => _car, RadarTarget = RadarTargetNow, CarOf = v => _carNodes.GetValueOrDefault(v),
                LatestRound = () => _latestRound, InFlight = r => combat.Rounds.Contains(r) || combat.PredictedRounds.Contains(r),
                Origin = () => _origin, Alpha = () => _sim?.Alpha ?? 1f, Ground = CameraGround, Expired = PopViewStack,
            };
            AddChild(_chase); AddChild(_preset); AddChild(_tv);
            // The mission script's own camera (pushCam and the cam* ops), current while its view is.
            _scriptCam = new Camera3D { Name = "ScriptCamera" };
            AddChild(_scriptCam);
            // The heads-up display over the views, and the target in the cockpit's mirror.
            AddChild(new Hud
            {
                Name = "Hud", Variant = DriverVariant(), Car = () => _car?.Sim, Script = _script, Combat = combat,
                Origin = () => _origin, CarOf = v => _carNodes.GetValueOrDefault(v),
                InCockpit = () => _car?.CockpitCamera?.Current == true, ExtInstruments = () => _extInstruments, Pit = () => _pit,
                Cutscene = () => _sim?.Session.Cutscene == true, Network = () => _net != null, Faithful = () => _mode1997,
                HostAllowsCrosshair = () => _net?.Client.CrosshairAllowed == true, Transmitting = () => _netHud?.CbTransmitting == true,
                Texture = n => _builder?.Resolver?.FindByStem(n) is { } f ? _builder.Textures?.Get(f)?.Texture : null,
                Palette = _builder?.ActPalette, Objectives = _objectives, Debug = () => DevOn, ReadFile = n => _builder?.Vfs.TryRead(n),
            });
            AddMirrorTarget(combat);
            // The cars' places for the shaders, the brush and the tumbleweeds, the player's cab for the cockpit clip.
            AddChild(new CabClip { Name = "CabClip", Player = () => _car, Cars = () => _carNodes.Values });
        }
        _chase.Target = _preset!.Target = _car;
        // The outside views orbit the car's collision sphere: its centre and radius.
        _chase.LocalCentre = _preset.LocalCentre = Coords.ToGodot(_playerCollider.Centre);
        _chase.Radius = _preset.Radius = _playerCollider.Radius;
        _chase.MakeCurrent();
        if (_opt.Cockpit) SelectView(14); // --cockpit: the dashboard camera
        yield break;
    }

    /// <summary>The ground's height under a point of the scene, both relative to the origin; what the outside views stay above.</summary>
    private float CameraGround(float x, float z)
        => _sim?.World.Ground is { } g ? g.BareHeight(_origin.X + x, _origin.Z + z) - _origin.Y : float.NegativeInfinity;
#pragma warning restore CS1998

    /// <summary>Adds the target indicator to the cockpit's mirror, with its 1997 look.</summary>
    private void AddMirrorTarget(Combat combat)
    {
        _pit?.AddMirrorOverlay(new TargetIndicator
        {
            Player = () => _car?.Sim,
            Combat = combat,
            Origin = () => _origin,
            CarOf = v => _carNodes.GetValueOrDefault(v),
            Name = "MirrorTarget",
            Mirror = true,
            Look1997 = new Ui.TargetIndicator1997
            {
                On = () => _mode1997,
                Combat = combat,
                Origin = () => _origin,
                CarOf = v => _carNodes.GetValueOrDefault(v),
                Texture = n => _builder?.Resolver?.FindByStem(n) is { } f ? _builder.Textures?.Get(f)?.Texture : null,
                Palette = _builder?.ActPalette,
            },
        });
    }

    /// <summary>Hands the cockpit back where it was held for a wreck a while, or puts the dead camera away for the chase.</summary>
    private void LeaveDeadCockpit()
    {
        var c = _car;
        if (c is not null && (c.Wrecked || _netWinOrbit) && (c.CockpitCamera?.Current == true || _preset?.Current == true || _tv?.Current == true) && _chase is not null)
        {
            // a network wreck watches the wreckage from outside, the cockpit hands back in the next life
            if (_net is not null && c.Wrecked && !_netWinOrbit)
                _viewBeforeDeath ??= CurrentViewCmd();
            // The order matters: the cockpit is dropped and the fixed chase target and TV mode
            // cleared before the chase camera becomes current, so no stale fixed point is shown.
            c.SetCockpit(false); _chase.Fixed = null; _tvMode = 0; _chase.MakeCurrent(); _cockpitFlag = false;
        }
        // The saved view is handed back only once the car lives again, is not an orbit after a
        // network win, and the player is not dead; it is cleared first so it applies once.
        if (_viewBeforeDeath is { } back && c is not null && !c.Wrecked && !PlayerDead && !_netWinOrbit)
        {
            _viewBeforeDeath = null;
            // the view the wreck cancelled, a back seat row falls to the first seat
            int row = back == (int)ViewRow.BackSeat ? (int)ViewRow.FirstSeat : back is 18 or 24 or 25 ? (int)ViewRow.Chase : back;
            SelectView(row);
        }
    }

    /// <summary>The low-res ring set the exterior model has for some hulls, where a twin (suffix 6..9) exists the interior belongs to it.</summary>
    private static bool LowResTwin(AssembledModel interior, string node)
    {
        // Names shorter than eight characters, names whose eighth character is already '6', and
        // non-digit endings never count as twins. For example "ABCDRTC7" looks for "ABCDRTC6"
        // among the interior parts, ignoring case.
        if (node.Length < 8 || node[7] == '6' || !char.IsDigit(node[7]))
            return false;
        var twin = node.Substring(0, 7) + "6";
        return interior.Parts.Any(p => p.NodeName.Equals(twin, StringComparison.OrdinalIgnoreCase));
    }

    private void UpdateScriptCamera()
    {
        if (_script is null || _scriptCam is null || System.Environment.GetEnvironmentVariable("I76_NO_SCRIPT_CAM") == "1")
            return;
        var view = _script.Host.View;
        // the car is seen from outside while the script's camera runs
        if (_car is not null) _car.SeenFromOutside = view.Active;
        if (!view.Active)
        {
            if (_scriptCam.Current)
            {
                var cockpit = _car?.CockpitCamera;
                // The camera restored is the one current before the script took over, in this
                // order: cockpit, preset, TV (only with a TV mode set), then chase.
                Camera3D? current = cockpit is not null && _cockpitBeforeScript ? cockpit : _presetBeforeScript ? _preset : _tvBeforeScript && _tvMode != 0 ? _tv : _chase;
                // With no camera to restore the script camera stays current; the next call tries
                // again.
                if (current is null)
                    return;
                current.MakeCurrent();
            }
            return;
        }
        if (!_scriptCam.Current)
        {
            // Binoculars are closed and the preset reset to chase so the view does not return to a
            // zoomed cockpit when the script ends.
            if (_pit?.Binoculars == true)
            {
                _pit.SetBinoculars(false);
                _cockpitFlag = false;
                _lastPreset = (int)ViewRow.Chase;
            }
            // These flags are read only on entry to the script view, so they record the camera in
            // use just before it.
            _cockpitBeforeScript = _car?.CockpitCamera?.Current == true;
            _presetBeforeScript = _preset?.Current == true;
            _tvBeforeScript = _tv?.Current == true;
            _scriptCam.MakeCurrent();
        }
        // A is the blend between the previous and current sim tick, so the script camera moves
        // smoothly between ticks; with no sim it sits at the latest position.
        float a = _sim?.Alpha ?? 1f;
        // Positions are taken relative to the rebased origin before converting to Godot axes,
        // matching the rest of the scene.
        var eye = Coords.ToGodot(Vector3.Lerp(view.PrevEye, view.Eye, a) - _origin);
        if (view.LookAt is { } look)
        {
            var at = Coords.ToGodot((view.PrevLookAt is { } pl ? Vector3.Lerp(pl, look, a) : look) - _origin);
            var toTarget = at - eye;
            // A look target closer than 0.01 units would give LookAtFromPosition no direction to
            // face, so only the position is set.
            if (toTarget.LengthSquared() > 0.0001f)
                _scriptCam.LookAtFromPosition(eye, at, Godot.Vector3.Up);
            else
                _scriptCam.Position = eye;
        }
        else if (view.Basis is { } b)
            _scriptCam.Transform = new Godot.Transform3D(Coords.ToGodot(b.ToEngine()), eye);
        else
            _scriptCam.Position = eye;
    }

    /// <summary>Waits for the next frame done drawing and stamps it, so a trace names the frame the viewer showed each step.</summary>
    private async void TraceFrames(int n)
    {
        for (int i = 0; i < n; i++)
        {
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            MissionBuilder.Trace($"frame drawn ({Engine.GetFramesDrawn()})");
        }
    }

    /// <summary>Opens the install and the mission and sets up the world's builder.</summary>
    private Load StartLoad()
    {
        var install = new GameInstall(_opt.Install);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var vfs = new AssetVfs(install);
        var path = MissionPath(install);
        var builder = new MissionBuilder(vfs)
        {
            SkipVehicles = _opt.Drive is not null,
            DeferModern = _opt.Mode1997,
            EarlyHorizon = Horizon3D,
        };
        // the editor keeps the loaded world
        if (Editor.EditorSession.Active)
            builder.WorldLoaded = w => Editor.EditorSession.World = w;
        return new Load(install, vfs, path, clock, builder);
    }

    /// <summary>The live viewer's whole load: start it, build the world, attach it.</summary>
    private void LoadMission()
    {
        var start = StartLoad();
        _builder = start.Builder;
        AttachWorld(start, _builder.Build(start.Msn));
    }

    /// <summary>Wires a finished world into the scene: the placements, the sky, the music, the camera.</summary>
    private void AttachWorld(Load start, Godot.Node3D world) => _ = AttachSteps(start, world).Count();

    /// <summary>
    /// Where the camera starts: the position the cam= fields name, the mission's centre sixty units up when none are given.
    /// </summary>
    private Vector3 StartOrigin(MissionWorld w)
    {
        // Three or more cam= values give the position directly; the fourth and fifth, if present,
        // give yaw and pitch.
        if (_opt.Cam is { Length: >= 3 } cam)
            return new Vector3(cam[0], cam[1], cam[2]);
        var c = w.Centre();
        // With no cam= values the camera starts sixty units above the mission's centre.
        return new Vector3(c.X, c.Y + 60f, c.Z);
    }

    /// <summary>The placements, the sky, the audio, the load order's pieces one statement a frame.</summary>
    private IEnumerable<object> AttachSteps(Load start, Godot.Node3D world)
    {
        var install = start.Install;
        var clock = start.Clock;
        var vfs = start.Vfs;
        // The world enters the tree first, since the steps below read and change its nodes.
        _worldRoot!.AddChild(world);
        MissionBuilder.Trace("world in tree");

        // the scenery follows the chosen look
        _builder!.Scenery.Modern = !_mode1997;
        var w = _builder.World;
        _status = $"{w.Mission.Name}: {clock.ElapsedMilliseconds} ms, {_builder.Terrain.ChunkCount} chunks, " +
                  $"{_builder.Roads.Quads} road quads ({_builder.RoadChunks} chunks painted, {_builder.RoadBakeMs} ms), " +
                  $"{_builder.Scenery.Loaded}/{w.Placements.Count + w.LinePlacements.Count} placements incl. " +
                  $"{w.LinePlacements.Count} fence links ({_builder.Scenery.Keywords} keywords, {_builder.Scenery.Failed} failed)";
        GD.Print(_status);
        // Each yield return null ends a step, so AttachWorld's Count() still runs them all in one
        // call.
        yield return null;
        // the sky, step by step
        foreach (var _ in ApplySkySteps()) yield return _;
        yield return null;
        AddSoftwareLook(install, vfs);
        MissionBuilder.Trace("sky");
        yield return null;
        if (!_opt.NoMusic)
            PlayMusic(install, _builder.Settings);
        // the first spot: the placed player when no cam= fields are given, else the cam= fields or the mission's centre
        Vehicle? p = _opt.Cam is null ? _ahead?.Setup?.World.Player : null;
        var camStart = p is not null ? p.Pos.ToVector3() : StartOrigin(w);
        // Rebase moves the origin to the start point, so the camera itself sits at zero.
        Rebase(camStart);
        _cam!.Position = Godot.Vector3.Zero;
        if (_opt.Cam is { Length: >= 3 } camOri)
            _cam.SetYawPitch(camOri.Length > 3 ? camOri[3] : 0f, camOri.Length > 4 ? camOri[4] : 0f);
        else
            _cam.SetYawPitch(0f, -15f);
        // camera diagnostic: look along the sun's direction
        if (System.Environment.GetEnvironmentVariable("I76_CAM_AT_LIGHT") == "1")
        {
            GD.Print($"camera: at the light {_lightDir}");
            // Yaw comes from atan2 of the negated light X and Z, and pitch from asin of Y clamped
            // to [-1, 1] so rounding beyond 1 cannot give NaN.
            _cam!.SetYawPitch(Mathf.RadToDeg(Mathf.Atan2(-_lightDir.X, -_lightDir.Z)), Mathf.RadToDeg(Mathf.Asin(Mathf.Clamp(_lightDir.Y, -1f, 1f))));
        }
    }
}
