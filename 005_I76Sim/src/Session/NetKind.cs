/*
 * One-byte kind tag; a default zero value reads as None.
 */
namespace I76.Sim.Session
{
    public enum NetKind : byte
    {
        None = 0,
        Vehicle = 1,
        Round = 2,
        Structure = 3
    }
}
