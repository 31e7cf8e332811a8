/*
 * Sorts the trip's parts into twelve lists and lets the player click parts between each list and
 * its twin. Lists 0–5 are fixed robot rows and lists 6–11 are scrolling salvage lists, all drawn
 * from the `Regions` table. `Enter` runs `Build` before any drawing, because `Draw` reads `_lists`
 * and `_scroll`. `Tick` then handles held arrows, the mouse wheel and clicks. `Move` changes a
 * part's state and records in `_moved` that something changed. `AcceptSalvage` reads that flag
 * before handing over to the garage screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using I76.Formats.Input;
using I76.Sim.Trip;

namespace I76.Game.Shell;

/// <summary>
/// Field salvage. The trip's parts are listed in the robot's rows and in the
/// scrollable salvage rows; clicking a part moves it between a row and its twin.
/// </summary>
public sealed partial class FieldSalvageScreen : GarageBase
{
    /// <summary>
    /// One list per entry of `Regions`, with the same index, and each list's order is the order its
    /// rows are drawn in.
    /// </summary>
    private readonly List<PartNode>[] _lists = Enumerable.Range(0, 12).Select(_ => new List<PartNode>()).ToArray();
    /// <summary>
    /// The first visible entry of each list; only the salvage lists (6–11) ever move it away from
    /// zero.
    /// </summary>
    private readonly int[] _scroll = new int[12];
    /// <summary>
    /// Tracks the held scroll arrow by an id of 2 × region for up and 2 × region + 1 for down, as
    /// `ArrowAt` and `ArrowStep` encode it.
    /// </summary>
    private readonly HoldRepeat _hold = new HoldRepeat();

    /// <summary>
    /// Fields are row count, then inclusive X0..X1 and Y0..Y1 bounds, then optional up and down
    /// arrow boxes. Only regions with arrows scroll.
    /// </summary>
    private static readonly Region[] Regions =
    {
        new(3, 25, 172, 34, 85),    // 0 robot row top
        new(9, 25, 172, 103, 255),  // 1 robot row bottom
        new(11, 173, 318, 51, 238), // 2 salvage row: left pane
        new(11, 320, 465, 50, 238), // 3 salvage row: right pane
        new(5, 464, 613, 34, 118),  // 4 armor row top
        new(4, 469, 613, 136, 203), // 5 armor row bottom
        new(2, 10, 154, 275, 338, (10, 28, 275, 291), (10, 28, 326, 338)), // 6 weapons L
        new(9, 167, 312, 275, 463, (167, 185, 275, 291), (167, 185, 447, 463)), // 7 weapons R
        new(5, 10, 154, 344, 457, (9, 28, 344, 360), (9, 28, 441, 457)),   // 8 chassis L
        new(8, 325, 470, 275, 446, (325, 344, 275, 291), (325, 344, 430, 446)), // 9 chassis R
        new(4, 484, 629, 275, 377, (484, 501, 275, 291), (484, 501, 361, 377)), // 10 options L
        new(2, 484, 629, 378, 443, (483, 501, 378, 393), (483, 501, 430, 443)), // 11 options R
    };

    private static readonly (int X0, int X1, int Y0, int Y1) Accept = (331, 471, 452, 467);
    private static readonly (int X0, int X1, int Y0, int Y1) Bookmark = (490, 631, 450, 469);
    /// <summary>
    /// `Twin` is its own inverse: Twin[2] = 7 and Twin[7] = 2, so a part clicked twice returns to
    /// the kind of list it came from.
    /// </summary>
    private static readonly int[] Twin = { 6, 8, 7, 9, 10, 11, 0, 2, 1, 3, 4, 5 };
    /// <summary>
    /// The first six entries of `Twin`, indexed by robot row, give the salvage list for that row's
    /// parts.
    /// </summary>
    private static readonly int[] SalvageOf = { 6, 8, 7, 9, 10, 11 };

    /// <summary>
    /// Set by any successful `Move` and read by `AcceptSalvage` to decide whether to ask before
    /// leaving.
    /// </summary>
    private bool _moved;

    /// <summary>The robot row list a part type belongs to, or -1.</summary>
    private static int ListOf(int type) => type switch
    {
        2 => 0,
        5 => 3,
        1 or 4 => 4,
        3 => 5,
        >= 6 and <= 11 => 2,
        12 or 13 => 1,
        _ => -1,
    };

    public override void Enter()
    {
        // `Build` must run after `Setup` and before `Repaint`, since drawing walks the lists it
        // fills.
        Setup();
        Build();
        Repaint();
        // The flag is read before it is set, so the voice and notice below play only on the first
        // visit of a trip.
        bool first = !Shell.Trip.SalvageVisited;
        Shell.Trip.SalvageVisited = true;
        if (first && Shell.Trip.Mission == 2 && !Shell.Trip.FromBookmark)
        {
            Shell.Voice(73);
        }
        if (first && Shell.Trip.Mission == 5)
        {
            Notice(33);
        }
    }

    public override void Repaint()
    {
        Frame.LoadBackground(Shell.Db, Shell.Trip.Mission == 5 ? 30 : 3);
        for (int i = 0; i < Regions.Length; i++)
        {
            Draw(i);
        }
    }

    /// <summary>Sorts the trip's parts into the lists: salvaged ones into the
    /// salvage list of their type, the others into the robot rows.</summary>
    private void Build()
    {
        // Iterates a copy of the nodes while changing their state and slot.
        foreach (var n in Inv.Nodes.ToList())
        {
            if (n.Part.IsEmpty)
            {
                continue;
            }
            int list = ListOf(n.Part.Type);
            if (list < 0)
            {
                continue;
            }
            // Parts already in the field go to their salvage list, sorted. Parts of robot row 1
            // (types 12 and 13) are restored to full health first.
            if (n.State == PartState.Field)
            {
                if (list == 1)
                {
                    n.Health = n.Part.MaxHp;
                }
                SortIn(SalvageOf[list], n);
            }
            else if (list == 2 && _lists[2].Count > 10)
            {
                // Row 2 holds 11 entries, so once it has more than 10 weapons each further weapon
                // is turned into salvage in list 7.
                n.State = PartState.Field;
                n.Slot = -1;
                SortIn(7, n);
            }
            else if (list != 1 || n.State != PartState.Car || n.Health >= n.Part.MaxHp)
            {
                // A part reaches this point unless it belongs to row 1, is on the car and is below
                // full health. Such a part is placed in no list and cannot be clicked here.
                if (list == 2)
                {
                    SortIn(2, n);
                }
                else
                {
                    // Car parts are kept ahead of the others. With [car A, van B], a new car part
                    // C is inserted at index 1, giving [A, C, B].
                    int idle = _lists[list].FindIndex(x => x.State != PartState.Car);
                    if (n.State == PartState.Car && idle >= 0)
                    {
                        _lists[list].Insert(idle, n);
                    }
                    else
                    {
                        _lists[list].Add(n);
                    }
                }
            }
        }
    }

    /// <summary>Lists 2 and 7 sort by weapon class first; all lists then sort by
    /// code number, then health.</summary>
    private void SortIn(int list, PartNode n)
    {
        var l = _lists[list];
        // Finds the first entry that the new part sorts strictly before, so equal parts keep their
        // arrival order.
        int at = l.FindIndex(x => Compare(list, n, x) < 0);
        if (at < 0)
        {
            l.Add(n);
        }
        else
        {
            l.Insert(at, n);
        }
    }

    private static int Compare(int list, PartNode a, PartNode b)
    {
        // Only the two weapon lists compare weapon class. Every other list starts at code number
        // and breaks ties by health.
        int r = list == 2 || list == 7 ? WeaponClass(a.Part).CompareTo(WeaponClass(b.Part)) : 0;
        if (r == 0)
        {
            r = CodeNumber(a.Part).CompareTo(CodeNumber(b.Part));
        }
        if (r == 0)
        {
            return a.Health.CompareTo(b.Health);
        }
        return r;
    }

    private void Draw(int id)
    {
        var r = Regions[id];
        // Clears the region back to the background. Bounds are inclusive, hence the +1 on width
        // and height.
        Frame.Restore(r.X0, r.Y0, r.X1 - r.X0 + 1, r.Y1 - r.Y0 + 1);
        int x = r.X0 + 2;
        var list = _lists[id];
        if (!r.Salvage)
        {
            for (int i = 0; i < list.Count; i++)
            {
                // Fixed rows are 17 pixels high, starting one pixel below the region top.
                int y = r.Y0 + 1 + i * 17;
                Stroke(list[i], x, y);
                Text(F45, x, y, Legend(list[i]) + list[i].Part.Id);
            }
            return;
        }

        // Salvage rows start one row lower, because the top row holds the up arrow. Drawing stops
        // at the row count or at the end of the list.
        for (int row = 0; row < r.Rows && _scroll[id] + row < list.Count; row++)
        {
            var n = list[_scroll[id] + row];
            int y = r.Y0 + 1 + (row + 1) * 17;
            Stroke(n, x, y);
            Text(F45, x, y, n.Part.Id);
        }
    }

    private bool ScrollList(int id, int by)
    {
        // The highest first index is Count − Rows, so the last page stays full. With 5 entries and
        // 2 rows, scrolling stops at 3. Returns whether the position changed.
        int to = Math.Clamp(_scroll[id] + by, 0, Math.Max(0, _lists[id].Count - Regions[id].Rows));
        if (to == _scroll[id])
        {
            return false;
        }
        _scroll[id] = to;
        Draw(id);
        return true;
    }

    public override IReadOnlyList<PadRegion> PadRegions
    {
        get
        {
            // Accept and Bookmark come first and have no direction handler.
            var list = new List<PadRegion> { PadRegion.Of(Accept, null), PadRegion.Of(Bookmark, null) };
            for (int i = 0; i < Regions.Length; i++)
            {
                var r = Regions[i];
                // Counts only the rows actually drawn, so a short list gets no empty pad cells.
                int rows = r.Salvage ? Math.Min(r.Rows, _lists[i].Count - _scroll[i]) : Math.Min(r.Rows, _lists[i].Count);
                int skip = r.Salvage ? 1 : 0;
                for (int row = 0; row < rows; row++)
                {
                    // Copies of the loop variables, so each handler keeps its own row and region
                    // rather than the loop's final values.
                    int k = row, id = i;
                    // Up on the first visible salvage row and Down on the last one scroll the
                    // list. The result tells whether scrolling happened.
                    list.Add(PadRegion.Of(
                        r.X0 + 1, r.Y0 + 17 * (row + skip), r.X1 - r.X0 - 2, 17,
                        r.Salvage
                            ? d => d == NavDir.Up && k == 0 && ScrollList(id, -1)
                              || d == NavDir.Down && k == rows - 1 && ScrollList(id, 1)
                            : null));
                }
            }
            return list;
        }
    }

    private int ArrowAt(Godot.Vector2I m)
    {
        for (int i = 6; i < 12; i++)
        {
            var r = Regions[i];
            if (r.Salvage && In(m, (r.X0, r.X1, r.Y0, r.Y1)))
            {
                // The first salvage region that contains the point decides the result. A point
                // inside the region but off both arrows gives −1.
                if (In(m, r.Up!.Value)) return 2 * i;
                if (In(m, r.Down!.Value)) return 2 * i + 1;
                return -1;
            }
        }
        return -1;
    }

    private void ArrowStep(int hot)
    {
        // Decodes the hold id: region = id / 2, and an even id means up.
        int id = hot / 2;
        var r = Regions[id];
        if (hot % 2 == 0)
        {
            if (_scroll[id] > 0)
            {
                _scroll[id]--;
                Shell.Sound(82);
                Draw(id);
            }
        }
        else if (_lists[id].Count - (_scroll[id] + 1) >= r.Rows)
        {
            _scroll[id]++;
            Shell.Sound(82);
            Draw(id);
        }
    }

    public override void Tick()
    {
        // The held id is taken before `Update`. Each repeat step that `Update` reports is then
        // applied to that id.
        int hot = _hold.Id;
        for (int n = _hold.Update(Shell.MouseHeld, ArrowAt(Shell.Mouse), Shell.Delta); n > 0; n--)
        {
            ArrowStep(hot);
        }

        // The wheel scrolls whichever salvage list lies under the cursor, using the same limit as
        // `ScrollList`.
        if (Shell.Wheel != 0)
        {
            for (int i = 6; i < 12; i++)
            {
                var r = Regions[i];
                if (In(Shell.Mouse, (r.X0, r.X1, r.Y0, r.Y1)))
                {
                    int max = Math.Max(0, _lists[i].Count - r.Rows);
                    int to = Math.Clamp(_scroll[i] + Shell.WheelRows, 0, max);
                    if (to != _scroll[i])
                    {
                        _scroll[i] = to;
                        Draw(i);
                    }
                }
            }
        }

        if (!Shell.Clicked)
        {
            return;
        }
        var m = Shell.Mouse;
        if (In(m, Accept))
        {
            Shell.Sound(82);
            AcceptSalvage();
            return;
        }
        if (In(m, Bookmark))
        {
            Shell.Sound(82);
            SaveBookmark();
            return;
        }

        // The first region containing the click handles it, and `Tick` ends there.
        for (int i = 0; i < Regions.Length; i++)
        {
            var r = Regions[i];
            if (!In(m, (r.X0, r.X1, r.Y0, r.Y1)))
            {
                continue;
            }
            var list = _lists[i];
            if (r.Salvage)
            {
                if (In(m, r.Up!.Value))
                {
                    _hold.Begin(2 * i);
                    ArrowStep(2 * i);
                    return;
                }
                if (In(m, r.Down!.Value))
                {
                    _hold.Begin(2 * i + 1);
                    ArrowStep(2 * i + 1);
                    return;
                }
                // Clicks in the arrow bands at the top and bottom, even beside the arrows, select
                // nothing.
                if (m.Y <= r.Up!.Value.Y1 || m.Y >= r.Down!.Value.Y0)
                {
                    return;
                }
                // Subtracts the arrow row and adds the scroll. In region 6 (Y0 275) with scroll 0,
                // a click at y 310 gives 35 / 17 − 1 = 1.
                int row = (m.Y - r.Y0) / 17 - 1 + _scroll[i];
                if (row >= 0 && row < list.Count)
                {
                    Move(i, row);
                }
            }
            else
            {
                int row = (m.Y - r.Y0) / 17;
                if (row >= 0 && row < list.Count)
                {
                    Move(i, row);
                }
            }
            return;
        }
    }

    /// <summary>
    /// Moves a part to the twin list. A salvaged part becomes usable again; any
    /// other part is salvaged and leaves its slot. A full robot row takes no more.
    /// </summary>
    private void Move(int from, int k)
    {
        int to = Twin[from];
        // A fixed robot row that is already full refuses the part, and nothing changes.
        if (!Regions[to].Salvage && _lists[to].Count >= Regions[to].Rows)
        {
            return;
        }
        var n = _lists[from][k];
        _lists[from].RemoveAt(k);
        // A field part becomes a van part. Any other part becomes salvage, loses its slot and, if
        // it was queued for repair, leaves the queue.
        if (n.State == PartState.Field)
        {
            n.State = PartState.Van;
        }
        else
        {
            if (n.State == PartState.Repair)
            {
                Inv.Unqueue(n);
            }
            n.State = PartState.Field;
            n.Slot = -1;
        }
        // Salvage lists stay sorted, while robot rows simply append.
        if (Regions[to].Salvage)
        {
            SortIn(to, n);
        }
        else
        {
            _lists[to].Add(n);
        }
        if (Regions[from].Salvage)
        {
            // Pulls the scroll back after a removal. With 12 entries, 11 rows and scroll 1,
            // removing one gives min(1, 0) = 0.
            _scroll[from] = Math.Max(0, Math.Min(_scroll[from], _lists[from].Count - Regions[from].Rows));
        }
        _moved = true;
        Shell.Sound(82);
        Draw(from);
        Draw(to);
    }

    private void AcceptSalvage()
    {
        Shell.StopVoice();
        // On mission 2, if nothing was moved and neither a bookmark nor a garage visit came first,
        // the player is asked before leaving.
        if (Shell.Trip.Mission == 2
            && !Shell.Trip.FromBookmark
            && !Shell.Trip.GarageVisited
            && !_moved)
        {
            Shell.Voice(74);
            Shell.Modal(new ConfirmPopup
            {
                Lines = new[] { "Leave without taking salvage?" },
                Answer = yes =>
                {
                    if (yes)
                    {
                        Shell.Voice(75);
                        ToGarage();
                    }
                    else
                    {
                        Shell.StopVoice();
                        Shell.Voice(76);
                        // Answering no stays on this screen and redraws it.
                        Repaint();
                    }
                },
            });
            return;
        }
        Shell.Sound(77);
        ToGarage();
    }

    private void ToGarage()
    {
        // On mission 3, before the first garage visit, a notice is shown and the garage opens only
        // from its callback.
        if (Shell.Trip.Mission == 3 && !Shell.Trip.GarageVisited)
        {
            Notice(32, () => Shell.Go(new GarageScreen()));
            return;
        }
        Shell.Go(new GarageScreen());
    }

    private sealed partial record Region(
        int Rows,
        int X0,
        int X1,
        int Y0,
        int Y1,
        (int X0, int X1, int Y0, int Y1)? Up = null,
        (int X0, int X1, int Y0, int Y1)? Down = null)
    {
        /// <summary>Salvage lists scroll, so only they have arrows.</summary>
        public bool Salvage => Up is not null;
    }
}
