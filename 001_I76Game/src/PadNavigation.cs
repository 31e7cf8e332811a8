namespace I76.Game;

using System;
using System.Diagnostics;
using I76.Formats.Input;

/// <summary>A direction the pad steps the menus' focus.</summary>
public enum NavDir { None, Up, Down, Left, Right }

/// <summary>A rectangle the pad can focus, in the shell's 640x480 pixels.</summary>
public readonly record struct NavRect(int X, int Y, int W, int H)
{
    public float CenterX => X + W / 2f;
    public float CenterY => Y + H / 2f;
}

/// <summary>
/// A standard pad's buttons as bits of <see cref="PadRaw.Buttons"/> (the engine's joypad button
/// numbers), with the menus' own names for the ones they act on.
/// </summary>
[Flags]
public enum PadButtons
{
    None = 0,
    A = 1 << 0, B = 1 << 1, X = 1 << 2, Y = 1 << 3,
    View = 1 << 4, Guide = 1 << 5, Start = 1 << 6,
    LeftStick = 1 << 7, RightStick = 1 << 8,
    LeftShoulder = 1 << 9, RightShoulder = 1 << 10,
    DpadUp = 1 << 11, DpadDown = 1 << 12, DpadLeft = 1 << 13, DpadRight = 1 << 14,
    /// <summary>Picks, as a click does.</summary>
    Accept = A,
    /// <summary>Goes back, as Escape does (except on the main menu).</summary>
    Back = B,
    /// <summary>Always Escape.</summary>
    Menu = Start,
}

/// <summary>The list pop-ups' names for the buttons they act on.</summary>
public static class PadBits
{
    public const PadButtons Select = PadButtons.A;
    public const PadButtons CloseRight = PadButtons.B;
    public const PadButtons CloseLeft = PadButtons.X;
    /// <summary>The top face button: deletes the row under the cursor.</summary>
    public const PadButtons TriC = PadButtons.Y;
}

public static class PadRawButtons
{
    /// <summary>Whether any of <paramref name="buttons"/> is down in this reading.</summary>
    public static bool Has(this PadRaw raw, PadButtons buttons) => (raw.Buttons & (ulong)buttons) != 0;
}

/// <summary>
/// A pad reading turned into menu steps: a direction from the left stick or the D-pad, once on
/// the press and then repeating while held, and the buttons pressed since the last reading.
/// </summary>
public sealed class PadRepeater
{
    /// <summary>One reading's steps.</summary>
    public readonly record struct Step(NavDir Dir, PadButtons Buttons)
    {
        public bool Any => Dir != NavDir.None || Buttons != PadButtons.None;
    }

    public const float Threshold = 0.5f;
    public const double FirstRepeat = 0.4, Repeat = 0.12;

    private NavDir _held;
    private double _wait;
    private PadButtons _down;
    private bool _settled;

    /// <summary>Whatever is held now counts as already seen: nothing fires until it is let go.</summary>
    public void Settle() => _settled = true;

    public Step Update(PadRaw raw, double dt) => Update(ref raw, dt);

    public Step Update(ref PadRaw raw, double dt)
    {
        var buttons = (PadButtons)(int)(raw.Buttons & 0x7FFF);
        var dir = DirOf(raw, buttons);
        if (_settled)
        {
            _settled = false;
            _down = buttons;
            _held = dir;
            _wait = FirstRepeat;
            return default;
        }
        var pressed = buttons & ~_down;
        _down = buttons;
        var step = NavDir.None;
        if (dir != _held)
        {
            _held = dir;
            _wait = FirstRepeat;
            step = dir;
        }
        else if (dir != NavDir.None && (_wait -= dt) <= 0)
        {
            _wait += Repeat;
            step = dir;
        }
        return new Step(step, pressed & ~(PadButtons.DpadUp | PadButtons.DpadDown | PadButtons.DpadLeft | PadButtons.DpadRight));
    }

    private static NavDir DirOf(PadRaw raw, PadButtons b)
    {
        if ((b & PadButtons.DpadUp) != 0 || raw.LeftY < -Threshold) return NavDir.Up;
        if ((b & PadButtons.DpadDown) != 0 || raw.LeftY > Threshold) return NavDir.Down;
        if ((b & PadButtons.DpadLeft) != 0 || raw.LeftX < -Threshold) return NavDir.Left;
        if ((b & PadButtons.DpadRight) != 0 || raw.LeftX > Threshold) return NavDir.Right;
        return NavDir.None;
    }
}

/// <summary>Which focusable rectangle a step moves to.</summary>
public static class PadNav
{
    /// <summary>The nearest rectangle from <paramref name="from"/> in <paramref name="dir"/>,
    /// sideways distance counting double; with no focus yet, the first one met going that way.
    /// Stays at <paramref name="from"/> when nothing lies that way.</summary>
    public static int Pick(NavRect[] rects, int from, NavDir dir)
    {
        if (rects.Length == 0 || dir == NavDir.None) return from;
        if (from < 0 || from >= rects.Length)
        {
            int first = 0;
            for (int i = 1; i < rects.Length; i++)
                if (Along(rects[i], dir) < Along(rects[first], dir)
                    || (Along(rects[i], dir) == Along(rects[first], dir) && Across(rects[i], dir) < Across(rects[first], dir)))
                    first = i;
            return first;
        }
        var at = rects[from];
        int best = from;
        float bestScore = float.MaxValue;
        for (int i = 0; i < rects.Length; i++)
        {
            if (i == from) continue;
            float ahead = Along(rects[i], dir) - Along(at, dir);
            if (ahead <= 0) continue;
            float score = ahead + 2 * Math.Abs(Across(rects[i], dir) - Across(at, dir));
            if (score < bestScore) { bestScore = score; best = i; }
        }
        return best;
    }

    // How far the centre lies in the direction, and across it.
    private static float Along(NavRect r, NavDir d) => d switch
    {
        NavDir.Up => -r.CenterY, NavDir.Down => r.CenterY, NavDir.Left => -r.CenterX, _ => r.CenterX,
    };
    private static float Across(NavRect r, NavDir d) => d is NavDir.Up or NavDir.Down ? r.CenterX : r.CenterY;
}

/// <summary>The pad on a settings page: the four directions repeating while held, and the
/// page's buttons on their press.</summary>
public sealed class PadMenu
{
    [Flags]
    public enum Act
    {
        None = 0,
        Up = 1, Down = 2, Left = 4, Right = 8,
        /// <summary>A: take the row.</summary>
        Confirm = 16, Activate = Confirm,
        /// <summary>B: leave, undoing.</summary>
        Cancel = 32, Back = Cancel, Close = Cancel,
        /// <summary>Start: leave, keeping.</summary>
        Aux = 64, Done = Aux, Save = Aux,
    }

    private readonly PadRepeater _repeater = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private double _last;

    public void Settle() => _repeater.Settle();

    public Act Update(ref PadRaw raw)
    {
        double now = _clock.Elapsed.TotalSeconds;
        var step = _repeater.Update(ref raw, now - _last);
        _last = now;
        var act = step.Dir switch
        {
            NavDir.Up => Act.Up, NavDir.Down => Act.Down, NavDir.Left => Act.Left, NavDir.Right => Act.Right,
            _ => Act.None,
        };
        if ((step.Buttons & PadButtons.A) != 0) act |= Act.Confirm;
        if ((step.Buttons & PadButtons.B) != 0) act |= Act.Cancel;
        if ((step.Buttons & PadButtons.Start) != 0) act |= Act.Aux;
        return act;
    }
}

/// <summary>A standard pad's dead zones: each stick's (radial) and the triggers', as parts of
/// full travel, on a grid of 0.05 from 0 to 0.5.</summary>
public readonly record struct PadDeadZones(float Left, float Right, float Trigger)
{
    public const float Step = 0.05f, Max = 0.5f;

    public static readonly PadDeadZones Default = new(GenericStick.DefaultDeadZone, GenericStick.DefaultDeadZone, 0.05f);

    /// <summary>On the grid and in range.</summary>
    public static float Snap(float v) => Math.Clamp(MathF.Round(v / Step) * Step, 0f, Max);

    /// <summary>The grid's next value up or down; past an end it stays, or wraps round when asked.</summary>
    public static float Next(float v, int dir, bool wrap = false)
    {
        float n = Snap(v) + dir * Step;
        if (n > Max + 1e-4f) return wrap ? 0f : Max;
        if (n < -1e-4f) return wrap ? Max : 0f;
        return Snap(n);
    }

    /// <summary>From the settings' keys (left_dead, right_dead, trigger_dead); a missing key
    /// keeps the default.</summary>
    public static PadDeadZones Load(Func<string, double?> read) => new(
        Snap((float)(read("left_dead") ?? Default.Left)),
        Snap((float)(read("right_dead") ?? Default.Right)),
        Snap((float)(read("trigger_dead") ?? Default.Trigger)));

    /// <summary>A stick's reading through a radial zone: inside it nothing, outside it the rest
    /// of the travel stretched back to the full range, the direction kept.</summary>
    public static (float X, float Y) Stick(float x, float y, float zone)
    {
        float m = MathF.Sqrt(x * x + y * y);
        if (m <= zone || m == 0) return (0f, 0f);
        float scaled = MathF.Min(1f, (m - zone) / (1f - zone));
        return (x / m * scaled, y / m * scaled);
    }

    /// <summary>The reading with the zones applied to both sticks and both triggers.</summary>
    public PadRaw Apply(ref PadRaw raw)
    {
        var (lx, ly) = Stick(raw.LeftX, raw.LeftY, Left);
        var (rx, ry) = Stick(raw.RightX, raw.RightY, Right);
        return raw with
        {
            LeftX = lx, LeftY = ly, RightX = rx, RightY = ry,
            TriggerLeft = GenericStick.Dead(raw.TriggerLeft, Trigger),
            TriggerRight = GenericStick.Dead(raw.TriggerRight, Trigger),
        };
    }
}
