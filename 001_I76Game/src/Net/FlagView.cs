/*
 * Draws a pole-and-pennant marker for each flag in the client world every frame, adding marker
 * nodes whenever the snapshot lists more flags than exist. For each flag it reports home/away
 * changes through ShowHome and hides flags that stand at home. A carried flag rides above its
 * carrier's visible car node. Any other flag is placed relative to the Origin offset, blended
 * between the previous and current snapshot by World.Alpha.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Game.Sim;
using I76.Net;
using I76.Sim.Missions;

namespace I76.Game.Net;

/// <summary>CTF flags: one Pole + Pennant per flag, lerped between snapshots.</summary>
public partial class FlagView : Node3D
{
    public required ClientWorld World { get; init; }
    public required Func<System.Numerics.Vector3> Origin { get; init; }
    public required Func<int, Node3D?> CarNode { get; init; }

    /// <summary>Invoked on transitions with (flag, atHome).</summary>
    public Action<int, bool>? ShowHome { get; init; }

    private readonly List<Node3D> _nodes = new();
    private readonly List<bool?> _home = new();

    /// <summary>Flag state of a carried flag.</summary>
    private const int CarriedState = 4;

    /// <summary>Above the carrying car.</summary>
    private static readonly Vector3 CarriedAt = Vector3.Up * 1.5f;

    /// <summary>
    /// Godot processes lower priority values first, so this node runs after nodes with a lower
    /// process priority.
    /// </summary>
    public FlagView() => ProcessPriority = 1001;
    public override void _Process(double delta)
    {
        var flags = World.Flags;
        // Nodes are only ever added; if the flag count shrinks, the extra nodes stay and are
        // hidden below because their index counts as at home.
        while (_nodes.Count < flags.Count) { var n = Make(); _nodes.Add(n); AddChild(n); }
        var origin = Origin();
        for (int i = 0; i < _nodes.Count; i++)
        {
            // Hidden while at home or without a snapshot entry
            bool atHome = i >= flags.Count || CtfFlag.StandsAtHome(flags[i].State);
            while (_home.Count <= i) _home.Add(null);
            // Entries start as null, so the first frame reports every flag once.
            if (_home[i] != atHome)
            {
                _home[i] = atHome;
                ShowHome?.Invoke(i, atHome);
            }
            _nodes[i].Visible = !atHome;
            if (i >= flags.Count) continue;
            var fs = flags[i];
            // A carried flag whose car node is missing or hidden falls to the else branch, sitting
            // at its snapshot position raised 1.5 without blending.
            if (fs.State == CarriedState && CarNode(fs.Carrier) is { Visible: true } carNode)
            {
                // Ride the carrier's node
                _nodes[i].GlobalTransform = new Transform3D(carNode.GlobalTransform.Basis,
                    carNode.GlobalTransform * CarriedAt);
            }
            else
            {
                System.Numerics.Vector3 pos = fs.Pos;
                if (i < World.PreviousFlags.Count)
                {
                    var ps = World.PreviousFlags[i];
                    // Blend only when state and team are unchanged; e.g. previous x 0, current x
                    // 8, Alpha 0.25 gives x 2.
                    if (ps.State == fs.State && ps.State != CarriedState && ps.Team == fs.Team)
                        pos = System.Numerics.Vector3.Lerp(ps.Pos, fs.Pos, World.Alpha);
                }
                _nodes[i].Basis = Basis.Identity; // keep it upright
                _nodes[i].Position = (pos - origin).ToGodot() + Vector3.Up * (fs.State == CarriedState ? 1.5f : 0f);
            }
            var tint = NetHud.TeamColour(fs.Team);
            // The cast relies on Make giving each mesh its own StandardMaterial3D override.
            foreach (var m in _nodes[i].GetChildren().OfType<MeshInstance3D>())
                ((StandardMaterial3D)m.MaterialOverride!).AlbedoColor = m.Name == "Pennant"
                    ? tint : new Color(0.2f, 0.2f, 0.2f);
        }
    }

    private static Node3D Make()
    {
        var n = new Node3D();
        // The 5-unit cylinder is centred at 2.5, so its base sits at the node origin.
        var pole = new MeshInstance3D { Name = "Pole", Mesh = new CylinderMesh { TopRadius = 0.08f, BottomRadius = 0.08f, Height = 5 }, Position = new Vector3(0, 2.5f, 0) };
        pole.MaterialOverride = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded };
        n.AddChild(pole);
        var pen = new MeshInstance3D { Name = "Pennant", Mesh = new BoxMesh { Size = new Vector3(0.05f, 1.2f, 2.0f) }, Position = new Vector3(0, 4.3f, 1.0f) };
        pen.MaterialOverride = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded };
        n.AddChild(pen);
        return n;
    }
}
