/*
 * Two callbacks, ShootDown and Crash, each given the Vehicle concerned.
 */
namespace I76.Sim.Vehicles
{
    public interface IHeliDamage
    {
        void ShootDown(Vehicle v);
        void Crash(Vehicle v);
    }
}
