using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Game.Shell;
using I76.Game.Sim;
using I76.Net;
using I76.Sim.Missions;
using I76.Sim.Vehicles;

namespace I76.Game.Net;

/// <summary>Each other player's name above his car, in his team's colour. None over the own car or a
/// computer-driven one, none while the game can't be played, and none with the names setting off.</summary>
public partial class NetNames : Node3D
{
    public required ClientWorld World { get; init; }
    public required Dictionary<Vehicle, CarNode> Nodes { get; init; }
    public MeleeKind Kind { get; init; }
    public Func<bool>? Modern { get; init; }
    public Func<bool>? CanAct { get; init; }

    /// <summary>Above the car's origin.</summary>
    static readonly Vector3 Above = Vector3.Up * 2.5f;

    readonly Dictionary<int, Label3D> _labels = new();
    bool _on = true;

    public override void _Ready() => _on = ShellSettings.Load().NetNames;

    public override void _Process(double delta)
    {
        bool show = _on && (CanAct?.Invoke() ?? true);
        bool modern = Modern?.Invoke() ?? true;
        foreach (var (serial, car) in World.Cars)
        {
            if (serial == World.OwnSerial || !car.IsPlayer) continue;
            if (!_labels.TryGetValue(serial, out var label))
                AddChild(_labels[serial] = label = new Label3D
                {
                    Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, NoDepthTest = true, FixedSize = true,
                    PixelSize = 0.0015f, FontSize = 24, OutlineSize = 6,
                });
            // A car without a shown node (not built, or hidden) goes without its name.
            var node = Nodes.GetValueOrDefault(car.Vehicle);
            label.Visible = show && node is { Visible: true };
            if (!label.Visible) continue;
            label.Text = car.Info.Name;
            label.Modulate = modern ? HudStyle.Team(Kind, car.Info.Team) : NetHud.TeamColour(car.Info.Team);
            label.GlobalPosition = node!.GlobalPosition + Above;
        }
        // The labels of cars that left the game go with them.
        foreach (var gone in _labels.Keys.Where(k => !World.Cars.ContainsKey(k)).ToList())
        {
            _labels[gone].QueueFree();
            _labels.Remove(gone);
        }
    }
}
