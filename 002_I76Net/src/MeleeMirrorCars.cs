using I76.Sim.Missions;
using I76.Sim.Vehicles;

namespace I76.Net;

/// <summary>Mirror cars built and rebuilt by the melee game.</summary>
public sealed class MeleeMirrorCars(MeleeGame game) : IMirrorCars
{
    /// <summary>
    /// The serial is not passed on; the game builds from the definition and the human flag alone.
    /// </summary>
    public Vehicle Build(int serial, string def, bool human) =>
        game.Build(def, human);

    public void Rebuild(Vehicle v, Vehicle fresh, bool human) =>
        MeleeGame.Rebuild(v, fresh, game.Rand, human, game.Rules.Network);
}
