using System.Collections.Generic;
using I76.Sim.Collision;
using I76.Sim.Weapons;

namespace I76.Sim.Damage
{
    public sealed partial class DamageModel
    {
        /// <summary>A packet on a structure: on a node, the node's hit points, and its subtree falls with it;
        /// on the whole object (node &lt; 0), the object's.</summary>
        public void StructureSlot(StaticObject o, int node, DamagePacket p)
        {
            if (o.Destroyed || p.Total <= 0) return;
            var booms = new List<int>();
            if (node < 0)
            {
                o.Hp -= p.Total;
                if (o.Hp > 0) return;
                Destroy(o, -1, booms);
            }
            else
            {
                var n = o.Nodes[node];
                if (n.Destroyed || !n.Damageable) return;
                n.Hp -= p.Total;
                if (n.Hp > 0) return;
                Destroy(o, node, booms);
            }
            if (booms.Count > 0) Events.Add(new StructureDestroyed(o, booms));
        }

        /// <summary>A packet on a gate: gates stand whatever hits them.</summary>
        public void GateSlot(StaticObject o, int node, DamagePacket p) { }
    }
}
