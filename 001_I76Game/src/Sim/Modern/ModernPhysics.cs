namespace I76.Game.Sim.Modern;

using System.Collections.Generic;
using Godot;
using I76.Sim.Math;
using I76.Sim.Terrain;
using I76.Sim.Vehicles;

/// <summary>
/// The modern driving mode: the player's vehicle driven by the engine's rigid body
/// (<see cref="ModernCar"/>) on a patch of the mission's ground, built as a height map around
/// the car in game coordinates relative to <see cref="Origin"/> and moved along as the car
/// leaves it. While enabled, the car node takes its pose from here.
/// </summary>
public partial class ModernPhysics : Node3D {
    /// <summary>Samples a side of the ground patch and their spacing in metres.</summary>
    public const int PatchSamples = 129;
    public const float PatchStep = 1f;
    /// <summary>How far the car may drift from the patch's centre before it is rebuilt there.</summary>
    const float Recentre = 32f;

    public ModernCar Car { get; private set; } = null!;
    public IGround Ground { get; private set; } = null!;
    /// <summary>Game position of the physics frame's origin (the patch's centre).</summary>
    public Double3 Origin { get; private set; }
    public ulong TerrainId => _terrain.GetInstanceId();

    StaticBody3D _terrain = null!;
    CollisionShape3D _patch = null!;
    readonly Dictionary<ulong, object> _statics = new();
    bool _enabled;
    bool _moving;

    public static ModernPhysics Create(Vehicle player, IGround ground) {
        var p = new ModernPhysics { Name = "ModernPhysics", Ground = ground };
        p._terrain = new StaticBody3D { Name = "Ground", CollisionLayer = 1, CollisionMask = 0 };
        p._patch = new CollisionShape3D { Shape = new HeightMapShape3D() };
        p._terrain.AddChild(p._patch);
        p.AddChild(p._terrain);
        var car = p.Car = new ModernCar { Name = "ModernCar", Host = p, Ground = ground };
        if (System.Environment.GetEnvironmentVariable("I76_MODERN_TUNE") is { } tune) ModernCar.ApplyOverrides(car.T, tune);
        car.Setup(player);
        p.AddChild(car);
        p.Build(player.Pos);
        car.TakeOver();
        p.Enabled = false;
        return p;
    }

    /// <summary>Switches the mode: off, the body is frozen and the sim drives the car again.</summary>
    public bool Enabled {
        get => _enabled;
        set {
            _enabled = value;
            Car.Freeze = !value;
            if (value) { Build(Car.V.Pos); Car.TakeOver(); }
        }
    }

    /// <summary>Whether a script holds the wheel of the car; set by the owner.</summary>
    public System.Func<bool>? ScriptDrives { get; set; }

    /// <summary>The mode is on and the player drives (no script holds the wheel).</summary>
    public bool Active => _enabled && ScriptDrives?.Invoke() != true;

    /// <summary>The car's pose while the mode is on, else null (the sim's pose is drawn).</summary>
    public (Rows Rows, Double3 Origin)? LivePose() => _enabled ? (Car.V.Rot, Car.V.Pos) : null;

    /// <summary>The sim object a static body stands for; null for anything else.</summary>
    public object? StaticOf(ulong id) => _statics.GetValueOrDefault(id);

    public void AddStatic(object owner, CollisionObject3D body) {
        _statics[body.GetInstanceId()] = owner;
        AddChild(body);
    }

    /// <summary>Called by the car each physics step: once it has left the patch's middle, the patch
    /// is built again around it (after the step, since the body state is only valid inside it).</summary>
    public void Control(float dt) {
        var p = Car.V.Pos;
        if (!_moving && (System.Math.Abs(p.X - Origin.X) > Recentre || System.Math.Abs(p.Z - Origin.Z) > Recentre)) {
            _moving = true;
            Callable.From(() => { Build(Car.V.Pos); Car.TakeOver(); _moving = false; }).CallDeferred();
        }
    }

    /// <summary>The ground patch around a game position: heights from the mission's ground on a
    /// <see cref="PatchStep"/> grid, centred on the origin.</summary>
    void Build(Double3 at) {
        Origin = new Double3(System.Math.Round(at.X), 0, System.Math.Round(at.Z));
        int n = PatchSamples, half = n / 2;
        var data = new float[n * n];
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++) {
                double x = Origin.X + (i - half) * PatchStep, z = Origin.Z + (j - half) * PatchStep;
                data[j * n + i] = Ground.Query(x, at.Y, z).Height;
            }
        _patch.Shape = new HeightMapShape3D { MapWidth = n, MapDepth = n, MapData = data };
        _patch.Scale = new Vector3(PatchStep, 1f, PatchStep);
    }
}
