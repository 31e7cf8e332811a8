using System;
using System.Collections.Generic;

namespace I76.Game.Shell;

/// <summary>
/// The rows of a menu's scrolling middle: each row sits on a list slot (plus its own offset),
/// <see cref="Shown"/> slots show from <see cref="Top"/> down, one <see cref="LineH"/> apart,
/// and the scroll says which slot is on the first line.
/// </summary>
public sealed class ScrollRows<T> where T : class
{
    private readonly List<(T Row, int Slot, int Dy)> _rows = [];
    private int _scroll;

    /// <summary>The y of the first shown line.</summary>
    public int Top { get; set; }
    /// <summary>How many lines show.</summary>
    public int Shown { get; set; }
    public int LineH { get; set; } = 23;

    /// <summary>How many slots the rows take.</summary>
    public int Slots { get; private set; }

    public T Add(T row, int slot, int dy = 0)
    {
        _rows.Add((row, slot, dy));
        Slots = Math.Max(Slots, slot + 1);
        return row;
    }

    /// <summary>Each row's y for the current scroll, and whether its slot is on a shown line.</summary>
    public IEnumerable<(T Row, int Y, bool Shown)> Layout()
    {
        foreach (var (row, slot, dy) in _rows)
            yield return (row, Top + (slot - _scroll) * LineH + dy, slot >= _scroll && slot < _scroll + Shown);
    }

    /// <summary>Scrolls by that many slots, kept inside the list; whether it moved.</summary>
    public bool ScrollBy(int by)
    {
        int was = _scroll;
        _scroll = Math.Clamp(_scroll + by, 0, Math.Max(0, Slots - Shown));
        return _scroll != was;
    }

    /// <summary>The scroll the keys ask for: a line for Up and Down, a page for Page Up and Down.</summary>
    public int KeyStep(bool up, bool down, bool pageUp, bool pageDown)
        => up ? -1 : down ? 1 : pageUp ? -Shown : pageDown ? Shown : 0;

    /// <summary>The slot of a listed row; -1 for a row not on the list.</summary>
    public int SlotOf(T row)
    {
        foreach (var r in _rows)
            if (ReferenceEquals(r.Row, row)) return r.Slot;
        return -1;
    }

    /// <summary>The slot on shown line <paramref name="line"/>.</summary>
    public int SlotOn(int line) => _scroll + line;

    /// <summary>The scroll a pad step past the list's edge asks for: up from the first shown
    /// line, down from the last; 0 anywhere else.</summary>
    public int EdgeStep(T row, NavDir dir)
    {
        int slot = SlotOf(row);
        if (slot < 0) return 0;
        if (dir == NavDir.Up && slot == _scroll) return -1;
        if (dir == NavDir.Down && slot == _scroll + Shown - 1) return 1;
        return 0;
    }

    /// <summary>The scroll marker: the column beside the shown lines, the part of it the shown
    /// lines are of the whole list, and whether the list goes on above and below. Null when the
    /// whole list shows.</summary>
    public (int MarkY, int MarkH, int ScanY, int ScanH, bool Above, bool Below)? Mark()
    {
        if (Slots <= Shown || Shown <= 0) return null;
        int markH = Shown * LineH;
        int scanH = Math.Max(2, markH * Shown / Slots);
        int scanY = Top + markH * _scroll / Slots;
        return (Top, markH, scanY, scanH, _scroll > 0, _scroll + Shown < Slots);
    }
}
