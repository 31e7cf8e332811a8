/*
 * Declares the calls a developer panel makes into the running game: mission and car listings with
 * DevStart, DevGod, DevRepair, DevBring, hardpoint mounts and DevSwap, DevStore and DevRestore,
 * freezing, DevScale and DevStep by ticks, and teleporting to and keeping named points. Most
 * actions answer with a string, and DevHere's result is nullable.
 */
using System.Collections.Generic;
using I76.Game.Shell;
using I76.Sim.Session;

namespace I76.Game.Ui;

/// <summary>
/// What the developer panel reaches the running world through; Main is the host.
/// </summary>
public interface IDevHost
{
    string DevStatus();
    string DevMission { get; }
    IReadOnlyList<(string Id, string Label)> DevMissions();
    string DevCurrentCar { get; }
    IReadOnlyList<string> DevCars();
    string DevStart(string mission, string car);
    bool DevGodOn { get; }
    string DevGod(bool on);
    string DevRepair();
    string DevBring();
    IReadOnlyList<DevMount> DevMounts();
    string DevSwap(uint hardpoint, string file);
    string DevRefill();
    string DevStore();
    string DevRestore();
    string DevStored { get; }
    bool DevFrozen { get; set; }
    double DevScale { get; set; }
    string DevStep(int ticks);
    bool DevSignalsShown { get; set; }
    void DevSettingChanged(ShellSettings settings);
    void DevClose();
    string DevTeleport(double x, double z, float heading);
    (double X, double Z, float Heading)? DevHere();
    IReadOnlyList<DevPoint> DevPoints();
    string DevKeep(string name);
    string DevForget(string pointName);
}
