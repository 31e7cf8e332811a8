namespace I76.Game;

using System;
using System.Linq;
using I76.Formats.Input;

/// <summary>
/// One binding's chord: every term must be in its state (down for a plus term, up otherwise).
/// A pad term for a pad that isn't there, or for a control that pad lacks, is dead: it neither
/// helps nor hinders the chord.
/// </summary>
public static class InputChord
{
    /// <summary>An axis bound as a button is down past half its travel.</summary>
    private const int AxisDown = 32768;

    public static bool IsDead(InputTerm t, JoystickBank pads)
    {
        int dev = JoystickBank.DeviceOf(t.Device);
        return dev >= 0 && !pads.HasDiscrete(dev, t.Channel) && !pads.HasAnalog(dev, t.Channel);
    }

    /// <summary>Whether a term is down: a pad term from the polled pads, any other through
    /// <paramref name="down"/>.</summary>
    public static bool Held(InputTerm t, JoystickBank pads, Func<InputTerm, bool> down)
    {
        int dev = JoystickBank.DeviceOf(t.Device);
        if (dev < 0) return down(t);
        return pads.HasDiscrete(dev, t.Channel)
            ? pads.Held(dev, t.Channel)
            : Math.Abs(pads.Analog(dev, t.Channel)) > AxisDown;
    }

    /// <summary>Whether the chord holds: its live terms all in their states, one of them down.</summary>
    public static bool Holds(InputTerm[] terms, JoystickBank pads, Func<InputTerm, bool> down)
    {
        bool any = false;
        foreach (var t in terms)
        {
            if (IsDead(t, pads)) continue;
            if (Held(t, pads, down) != t.Plus) return false;
            any |= t.Plus;
        }
        return any;
    }
}

/// <summary>
/// Modifier keys whose release the engine lost (the window was away when they came up): the
/// engine still holds them down while a fresh event says they are up.
/// </summary>
public static class StaleModifiers
{
    [Flags]
    public enum Mods { None = 0, Shift = 1, Ctrl = 2, Alt = 4 }

    /// <summary>The modifiers held by <paramref name="engine"/> that the event's own
    /// <paramref name="claim"/> says are up; none for a modifier key's own event, whose flags
    /// may not show its change yet.</summary>
    public static Mods Stale(Mods engine, Mods claim, bool isModifierPress)
        => isModifierPress ? Mods.None : engine & ~claim;
}
