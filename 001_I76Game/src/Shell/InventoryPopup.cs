/*
 * Shows every part that isn't blown in six columns and toggles repair queueing when a row is
 * clicked. Each toggle is written to a log, so Cancel can play the log backwards and restore the
 * owner's repair queue, while Done keeps it. Columns are rebuilt from the owner's inventory on
 * every draw, hit test and pad query, so rows always match the current queue. Close restores the
 * area under the panel, clears the modal and repaints the owner.
 */
using Godot;
using I76.Formats.Input;
using I76.Sim.Trip;

namespace I76.Game.Shell;

/// <summary>
/// The CONSOLE2 overlay: the inventory in six columns. Clicking a damaged part
/// queues its repair, clicking a queued part unqueues it. Done keeps the
/// changes, Cancel undoes them.
/// </summary>
public sealed class InventoryPopup : ShellScreen
{
    /// <summary>
    /// Panel origin on screen; every rectangle below is relative to it.
    /// </summary>
    private const int X = 16, Y = 96;
    /// <summary>
    /// Each column is a local rectangle plus the inventory list number that TripInventory.ListOf
    /// gives its parts; list 4 holds the wheels.
    /// </summary>
    private static readonly (int L, int R, int T, int B, int List)[] Columns =
    {
        (10,156, 31, 81, 0),
        (10,156, 99,251, 5),
        (157, 303, 49, 234, 4),
        (305, 451, 49, 234, 3),
        (448, 597, 31, 115, 2),
        (451, 597,134,200, 1),
    };
    private static readonly (int L, int R, int T, int B) DoneR = (298, 438, 262, 278);
    private static readonly (int L, int R, int T, int B) CancelR = (459, 598, 262, 278);

    /// <summary>
    /// One entry per successful toggle: the node and whether it was queued before that click.
    /// </summary>
    private readonly List<(PartNode N, bool Queued)> _touched = new();
    public required GarageScreen Owner { get; init; }
    public override bool EscapeOpensOptions => false;

    private List<PartNode> Column(int list)
    {
        var l = Owner.Inventory.Nodes
            .Where(n => n.State != PartState.Blown && TripInventory.ListOf(n.Part.Type) == list);
        // Wheels sort by size class, then number, then health; other lists put reserved parts
        // first and otherwise keep inventory order.
        return list == 4    //wheels
            ? l.OrderBy(n => GarageBase.ClassOf(n.Part))   //group by size first
               .ThenBy(n => GarageBase.NumberOf(n.Part)).ThenBy(n => n.Health).ToList()
            : l.OrderBy(n => n.State == PartState.Reserved ? 0 : 1).ToList();
    }

    public override void Enter()
    {
        //Drop shadow below and to the right of the panel.
        Frame.Fill(28, 384, 608, 12, 15);
        // The shadow strips sit 12 px off the 608x288 panel's bottom and right edges, and Close's
        // 624x304 restore covers them too.
        Frame.Fill(624, 108, 12, 288, 15);
        Draw();
    }
    private void Draw()
    {
        Frame.BlitAt(Shell.Db.Bank(36)[6], X, Y);  //CONSOLE2 sprite
        foreach (var (l, r, t, _, list) in Columns)
            for (var i = 0; i < Column(list).Count; i++)
                Owner.Entry(Column(list)[i], X + l + 3, Y + t + 2 + i * 17, true);
    }

    private static bool In((int L, int R, int T, int B) r, Vector2I p)
        => r.L < p.X - X && p.X - X < r.R && r.T < p.Y - Y && p.Y - Y < r.B;

    public override IReadOnlyList<PadRegion> PadRegions
    {
        get
        {
            var r = new List<PadRegion>();
            foreach (var (l, rr, t, _, list) in Columns)
                for (var i = 0; i < Column(list).Count; i++)
                    r.Add(PadRegion.Of(X + l + 1, Y + t + 2 + 17 * i, rr - l - 2, 17));
            r.Add(PadRegion.Of((X + DoneR.L, X + DoneR.R, Y + DoneR.T, Y + DoneR.B)));
            r.Add(PadRegion.Of((X + CancelR.L, X + CancelR.R, Y + CancelR.T, Y + CancelR.B)));
            return r;
        }
    }

    public override void Tick()
    {
        //Escape acts as a click on Cancel.
        bool esc = Shell.Keys.Contains(Key.Escape);
        if (!Shell.Clicked && !esc) return;
        // Escape becomes a point at the centre of Cancel, so it takes Cancel's path below.
        var m = esc ? new Vector2I(X + (CancelR.L + CancelR.R) / 2, Y + (CancelR.T + CancelR.B) / 2) : Shell.Mouse;
        var inv = Owner.Inventory;
        if (In(DoneR, m)) { Shell.StopVoice(); Close(); return; }
        if (In(CancelR, m))
        {
            // Example: a part that starts unqueued and is clicked twice logs (n,false) then
            // (n,true); backwards, the second entry requeues it and the first unqueues it, leaving
            // it unqueued as before.
            for (var i = _touched.Count - 1; i >= 0; i--)
            {
                var (n, was) = _touched[i];
                if (inv.Repairs.Contains(n) && !was) inv.Unqueue(n);
                else if (!inv.Repairs.Contains(n) && was) inv.QueueRepair(n);
            }
            Close();
            return;
        }
        foreach (var (l, rr, t, b, list) in Columns)
        {
            if (!In((l, rr, t, b), m)) continue;
            var col = Column(list);
            // Rows are 17 px high from t+2, so in the column with t=99 a click 40 px below that
            // start gives row 2.
            int i = (m.Y - Y - t - 2) / 17;
            if (i < 0 || i >= col.Count) return;
            var n = col[i];
            bool dequeue = inv.Repairs.Contains(n);
            if (dequeue) inv.Unqueue(n);
            else
            {
                // A part at full health has nothing to repair, so the click does nothing.
                if (n.Health >= n.Part.MaxHp) return;
                if (!inv.QueueRepair(n))
                {
                    //"... can only have one part of a class undergoing repair"
                    Shell.StopVoice(); Shell.Voice((int)Voice.OnlyOneRepair);
                    return;
                }
            }
            _touched.Add((n, dequeue));
            Shell.Sound(Sfx.Select);
            Draw();
            return;
        }
    }

    /// <summary>
    /// Restores 624x304 from the panel origin, which covers the panel and its shadow.
    /// </summary>
    private void Close() { Frame.Restore(X, Y, 624, 304); Shell.Modal(null); Owner.Repaint(); }

}
