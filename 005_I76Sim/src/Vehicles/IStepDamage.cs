/*
 * Per-vehicle callbacks: Timer and Rough take a time step dt, impact and landing calls take
 * vectors, StaticContact takes the object and contact record.
 */
using System.Numerics;
using I76.Sim.Collision;

namespace I76.Sim.Vehicles
{
    public interface IStepDamage
    {
        void Timer(Vehicle v, float dt);
        void TerrainImpact(Vehicle v, Vector3 relVel, Vector3 n, Vector3 cLocal);
        void Landing(Vehicle v, Vector3 impactVel, Vector3 n);
        void FallKill(Vehicle v);
        void Rough(Vehicle v, float dt);
        void StaticContact(Vehicle v, StaticObject o, Contact rec);
    }
}
