using I76.Formats.Assembly;
using I76.Formats.Vfs;
using I76.Sim.Damage;
using I76.Sim.Missions;
using I76.Sim.Rng;
using I76.Sim.Session;
using I76.Sim.Vehicles;

namespace I76.Net;

/// <summary>A co-op <see cref="IMirrorCars"/>: the mission's own vehicles are set aside
/// and reused when a mirror names the same serial and definition.</summary>
public sealed class CoopMirrorCars : IMirrorCars
{
    private readonly AssetVfs _vfs;
    private readonly Dictionary<int, Vehicle> _built = [];
    private readonly CrtRand _rand = new(1);

    public CoopMirrorCars(AssetVfs vfs) => _vfs = vfs;

    /// <summary>Set aside the mission's own map vehicles before the snapshot lands, so
    /// only the host's cars render.</summary>
    public void Prepare(SimSession session)
    {
        foreach (var stale in session.World.Vehicles)
            _built[stale.NetId & 0xFFFFFF] = stale;
        // Clearing these after setting cars aside leaves nothing but the host's mirrored cars in
        // the world.
        session.World.Vehicles.Clear();
        session.World.Humans.Clear();
        session.World.Player = null;
    }

    public Vehicle Build(int serial, string def, bool human)
    {
        // A kept vehicle is reused only when its definition matches case-insensitively; otherwise
        // a fresh one is built.
        if (_built.TryGetValue(serial, out var kept)
            && string.Equals(kept.Definition, def, StringComparison.OrdinalIgnoreCase))
            return kept;
        var v = VehicleFactory.Create(_vfs, def, false, human, true);
        // Object class 9 takes the helicopter setup instead of per-part damage.
        if (v.ObjectClass == 9)
            HeliStep.Setup(v, human, false);
        else if (v.Build is { } build)
            v.Health = VehicleDamage.Create(v, build, human, _rand, false);
        return v;
    }

    public void Rebuild(Vehicle v, Vehicle fresh, bool human)
        => MeleeGame.Rebuild(v, fresh, new CrtRand(1), human, false);
}

/// <summary>A co-op campaign map: builds the mission with the co-op setup and arms the
/// first seat's car with its driver handguns.</summary>
public static class CoopMission
{
    public static MissionSetup Build(AssetVfs vfs, MissionWorld world, ModelAssembler asm,
        CoopSetup coop, CrtRand rand, int seed, bool script = true)
    {
        var setup = MissionSetup.Build(vfs, world, asm, rand: rand, script: script, seed: seed, coop: coop);
        // Only seat 0's car gets driver handguns, and only when the script has a co-op group.
        if (setup.Script?.Host.Coop is { } group)
            VehicleFactory.AddDriverHandguns(vfs, group.Seats[0].CarFile, group.Seats[0].Car);
        return setup;
    }
}

/// <summary>One connected driver: name, car, team, and cosmetic model.</summary>
public sealed record SessionDriver(string Name, string Car, byte Team, string Model = "");
