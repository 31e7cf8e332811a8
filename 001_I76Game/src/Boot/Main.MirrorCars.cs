using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Game.Sim;
using I76.Game.Ui;
using I76.Net;
using I76.Sim.Vehicles;
using Vector3 = System.Numerics.Vector3;

namespace I76.Game.Boot;

/// The network mirror's cars and news, as SpawnNetwork hooks them to the client's world.
public partial class Main : Node3D, IDevHost
{
    /// <summary>A mirrored car's node; the own car also gets the player's cockpit and views.</summary>
    private void AddMirrorCar(MirrorCar car)
    {
        if (_netWorld is not { } mirror || MakeCarNode(car.Vehicle, car.Info.Def, mirror.Setup.Ground) is not { } node)
            return;
        if (car.Info.Serial == mirror.OwnSerial)
            SetupPlayerCar(node, car.Vehicle, car.Info.Def, mirror.Setup.Combat, false);
    }

    /// <summary>A car the server removed leaves the map before its node is freed.</summary>
    private void RemoveMirrorCar(MirrorCar car)
    {
        if (!_carNodes.Remove(car.Vehicle, out CarNode? gone))
            return;
        _sim?.Cars.Remove(gone);
        gone.QueueFree();
    }

    /// <summary>A car rebuilt with other parts or another body gets a new node.</summary>
    private void RebuildMirrorCar(MirrorCar car)
    {
        RemoveMirrorCar(car);
        AddMirrorCar(car);
    }

    /// <summary>A renewed car is shown as it was assembled: no damage, no wreck, no fire.</summary>
    private void RenewMirrorCar(MirrorCar car, bool respawn)
    {
        if (_carNodes.GetValueOrDefault(car.Vehicle) is { } node && GetNodeOrNull<DamageView>("Damage") is { } damage)
            damage.Restore(node);
    }

    /// <summary>The sounds of the server's news, played through the network view.</summary>
    private void OnMirrorNews(NetEvent e)
    {
        if (_sim?.Remote is NetView view && _audio is { } audio)
            view.Play(e, audio);
    }

    /// <summary>The news the scene itself answers: a car's siren going on or off, and the end of
    /// a round or of the game, which NetWatch times the standings from.</summary>
    private void ReactToNews(NetEvent e)
    {
        if (e is GameOverEvent over)
            (_netOverAt, _netNextRound) = (Time.GetTicksMsec() / 1000.0, (int)over.NextRoundSeconds);
        if (e is SirenEvent siren && _netWorld?.Car(siren.Car) is { } v && _carNodes.GetValueOrDefault(v) is { } node)
        {
            if (siren.On && VehicleFactory.HornSound(_builder.Vfs, v.EngineNumber) is { } horn)
                node.StartHorn(_audio?.Get(horn));
            else
                node.StopHorn();
        }
    }

    /// <summary>The flags on the cockpit's radar.</summary>
    private IEnumerable<Vector3> CtfBlips() => _netWorld?.Flags.Select(f => f.Pos) ?? [];

    /// <summary>A won round: the chase view orbits the winner's car until the next round.</summary>
    private void NetWon()
    {
        GD.Print("network: the round is won");
        _netWinOrbit = true;
    }

    /// <summary>The hosting server's state for the heads-up display; null on a client.</summary>
    private string? NetHostStatus() => _net?.Server is not { } s ? null
        : s.Fault is { } fault ? $"server fault: {fault.Message}"
        : s.AnetStatus is { } anet ? $"hosting on port {s.Port}; anet: {anet}"
        : $"hosting on port {s.Port}";
}
