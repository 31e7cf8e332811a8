namespace I76.Formats.Input;

/// <summary>Where the pads are read from: every connected controller, once a frame.</summary>
public interface IPadSource
{
    IReadOnlyList<PadRaw> Read();
}

/// <summary>Where rumble goes: the two motors' levels, 0 to 1, or stop.</summary>
public interface IRumbleSink
{
    void Rumble(float weak, float strong);
    void Stop();
}

/// <summary>One shot a car fired this frame: its hardpoint slot and the weapon's class, tier and rate.</summary>
public readonly record struct WeaponShot(int Slot, uint Class, uint Tier, float Rate);

/// <summary>
/// The analog controls a pad axis can drive (<see cref="Rows"/>), each read from the first pad
/// axis its bindings name, as -65536..65536 (see <see cref="JoystickBank.Response"/>). A minus
/// term turns the axis over. With no pad axis bound, the row's _plus/_minus (or _up/_down,
/// _left/_right) keys step it to full.
/// </summary>
public sealed class AxisControls
{
    public static readonly string[] Rows = ["throttle", "steer", "track_yaw_delta", "track_pitch_delta"];

    private readonly InputTerm?[] _axis = new InputTerm?[4];
    private readonly InputTerm[][] _less = new InputTerm[4][], _more = new InputTerm[4][];
    private readonly int[] _value = new int[4];

    public AxisControls(IEnumerable<InputBlock> blocks)
    {
        var list = blocks.ToList();
        for (int r = 0; r < Rows.Length; r++)
        {
            string row = Rows[r];
            _axis[r] = list.Where(b => b.Command.Equals(row, StringComparison.OrdinalIgnoreCase) && b.Terms.Length == 1
                    && JoystickBank.DeviceOf(b.Terms[0].Device) >= 0 && VirtualStick.AnalogId(b.Terms[0].Channel) >= 0)
                .Select(b => b.Terms[0]).FirstOrDefault();
            string stem = row.EndsWith("_delta") ? row[..^6] : row;
            InputTerm[] Keys(params string[] names) => [.. list.Where(b => names.Any(n => b.Command.Equals(stem + n, StringComparison.OrdinalIgnoreCase)))
                .Where(b => b.Terms.Length == 1).Select(b => b.Terms[0])];
            _less[r] = Keys("_minus", "_down", "_left");
            _more[r] = Keys("_plus", "_up", "_right");
        }
    }

    public int Throttle => _value[0];
    public int Steer => _value[1];
    public int Yaw => _value[2];
    public int Pitch => _value[3];

    /// <summary>Reads every row from the pads, or from its keys when no pad axis drives it.</summary>
    public void Update(JoystickBank pads, Func<InputTerm, bool> down)
    {
        for (int r = 0; r < Rows.Length; r++)
        {
            if (_axis[r] is { } t && JoystickBank.DeviceOf(t.Device) is int d && d < pads.Count)
            {
                int v = pads.Analog(d, t.Channel);
                _value[r] = t.Plus ? v : -v;
                continue;
            }
            _value[r] = (_more[r].Any(down) ? 65536 : 0) - (_less[r].Any(down) ? 65536 : 0);
        }
    }

    /// <summary>Whether any row's pad axis is on a connected pad.</summary>
    public bool Active(JoystickBank pads) =>
        _axis.Any(t => t is { } a && JoystickBank.DeviceOf(a.Device) is int d && d >= 0 && d < pads.Count);

    /// <summary>A value in the wire's 16-bit range: 65536 gives 32767.</summary>
    public static short Wire(int v) => (short)Math.Clamp(v / 2, -32767, 32767);

    /// <summary>A value as a deflection from -1 to 1.</summary>
    public static float Deflection(int v) => Math.Clamp(v / 65536f, -1f, 1f);
}
