using System.Numerics;

namespace I76.Formats.Input;

/// <summary>One poll of a gamepad.</summary>
/// <remarks>
/// The deadzone is not applied here. <see cref="Generic"/> marks a generic HID
/// stick; for it <c>Buttons</c> are the device's own raw bits and the presets
/// do not apply. <see cref="Axes"/> holds a device's raw axes when the source
/// reads them.
/// </remarks>
public readonly record struct PadRaw(
    float LeftX,
    float LeftY,
    float RightX,
    float RightY,
    float TriggerLeft,
    float TriggerRight,
    ulong Buttons,
    float[]? Axes = null,
    bool Generic = false,
    bool HatIsButtons = false)
{
    public bool Has(int button) => ((Buttons >> button) & 1) != 0;

    /// <summary>A <see cref="Generic"/> reading from a device's raw axes and buttons.</summary>
    public static PadRaw OfGeneric(float[] axes, ulong buttons, bool hatIsButtons = false)
    {
        // Axes past the end of the array read as 0, so an empty array gives a centred stick.
        float A(int i) => i < axes.Length ? axes[i] : 0;
        return new PadRaw(A(0), A(1), 0, 0, 0, 0, buttons, axes, Generic: true,
            HatIsButtons: hatIsButtons);
    }
}

/// The D-pad and extra-button slots a generic stick's raw buttons port to.
public static class GenericStick
{
    public const int MaxAxes = 10;
    public const int MaxButtons = 36;
    public const int HatFirst = 11;
    public const int HatLast = 14;
    public const float DefaultDeadZone = 0.10f;

    /// Raw button -> logical slot: raw 11..14 are the D-pad and take no slot;
    /// the buttons past them move down to close the gap.
    public static int ButtonSlot(int raw, bool hatIsButtons) => hatIsButtons
        ? (raw is >= 0 and < 32 ? raw : -1)
        : ButtonSlot(raw);

    /// <summary>
    /// Raw 11..14 give -1. Later buttons move down four, e.g. raw 15 -&gt; slot 11 and raw 35 -&gt;
    /// slot 31, so the 36 raw buttons fill exactly 32 slots.
    /// </summary>
    public static int ButtonSlot(int raw) =>
        raw is >= 0 and < MaxButtons && raw is < HatFirst or > HatLast
            ? (raw >= HatFirst ? raw - (HatLast - HatFirst + 1) : raw)
            : -1;

    /// A raw D-pad button's direction: 0 Up, 1 Right, 2 Down, 3 Left.
    public static int HatDirection(int raw) => raw switch
    {
        11 => 0,
        14 => 1,
        12 => 2,
        13 => 3,
        _ => -1,
    };

    /// The deadzone rescale of one axis.
    public static float Dead(float v, float zone)
    {
        var m = Math.Abs(v);
        if (zone <= 0) return Math.Clamp(v, -1f, 1f);
        // Outside the zone the remaining range is stretched back to 0..1. With zone 0.10, an input
        // of 0.55 gives (0.55-0.10)/0.90 = 0.5.
        return m <= zone ? 0f : MathF.Sign(v) * MathF.Min(1f, (m - zone) / (1f - zone));
    }

    /// 1..MaxAxes, or 0 for an unknown name.
    public static int AxisNumber(string channel)
    {
        if (channel.Equals("Left/Right", StringComparison.OrdinalIgnoreCase)) return 1;
        if (channel.Equals("Down/Up", StringComparison.OrdinalIgnoreCase)) return 2;
        return channel.StartsWith("Axis", StringComparison.OrdinalIgnoreCase)
               && int.TryParse(channel.AsSpan(4), out var n) && n is >= 1 and <= MaxAxes
            ? n : 0;
    }

    public static string AxisName(int n) => n switch { 1 => "Left/Right", 2 => "Down/Up", _ => $"Axis{n}" };

    /// The next coarser dead zone, wrapping.
    public static float NextDeadZone(float zone)
    {
        // The 0.001 tolerance lets a stored zone that is slightly off, such as 0.0999, still step
        // to the next entry. Any zone at or above 0.30 wraps to 0.
        var i = Array.FindIndex(DeadZones, z => z > zone + 0.001f);
        return i >= 0 ? DeadZones[i] : DeadZones[0];
    }

    public static readonly float[] DeadZones = [0f, 0.05f, 0.10f, 0.15f, 0.20f, 0.30f];
}

/// <summary>
/// The virtual stick the game builds from a pad: analog axes by channel,
/// discrete state as bits. The arrays carry room to spare, zeroed.
/// </summary>
public sealed class VirtualStick
{
    public readonly float[] Axes = new float[16];

    /// The analog channel names in the game's order: the six named axes, then
    /// the raw axes Axis1..Axis10.
    public static readonly string[] AnalogNames =
    [
        "Down/Up", "Left/Right", "Throttle", "Rudder", "5thAxis", "6thAxis",
        .. Enumerable.Range(1, 10).Select(n => $"Axis{n}"),
    ];

    /// The named axes a stick reports: five, though <see cref="AnalogNames"/> has
    /// six; 6thAxis is never filled and <see cref="AnalogId"/> does not name it.
    public const int PresentAnalog = 5;
    /// <summary>The index in <see cref="Axes"/> of the first raw axis.</summary>
    public const int RawFirst = 6;

    public const int ButtonCount = 32;

    /// The discrete state, bit n = button n + 1.
    public uint Buttons;

    /// <summary>
    /// The D-pad direction held on its own, as one bit: 1 Up, 2 Right, 4 Down,
    /// 8 Left; 0 for none or for several at once.
    /// </summary>
    public byte Hat;

    /// <summary>The device's reading in analog channel terms, in game units.</summary>
    public static VirtualStick From(in PadRaw p)
    {
        var vs = new VirtualStick();
        // Raw axes fill slots 6..15 for both kinds of device; anything past ten is ignored.
        if (p.Axes is { } raw)
            for (var i = 0; i < raw.Length && i < GenericStick.MaxAxes; i++)
                vs.Axes[RawFirst + i] = raw[i];
        if (p.Generic)
        {
            vs.Axes[0] = p.LeftY;
            vs.Axes[1] = p.LeftX;
            // every raw button, not a preset's; 11..14 are the D-pad
            for (var r = 0; r < GenericStick.MaxButtons; r++)
            {
                if (!p.Has(r)) continue;
                var slot = GenericStick.ButtonSlot(r, p.HatIsButtons);
                if (slot >= 0) vs.Buttons |= 1u << slot;
            }
            // The D-pad is derived only when raw 11..14 really are hat buttons; otherwise those
            // bits are already plain button slots.
            if (!p.HatIsButtons)
                vs.Hat = HatOf(p.Has(11), p.Has(14), p.Has(12), p.Has(13));
            return vs;
        }
        vs.Axes[0] = p.LeftY;
        vs.Axes[1] = p.LeftX;
        // Left trigger minus right trigger: both fully pressed cancel out to 0, and the result
        // lies in -1..1.
        vs.Axes[2] = p.TriggerLeft - p.TriggerRight;    // Throttle, 6thAxis is never set here
        vs.Axes[3] = p.RightX;
        vs.Axes[4] = p.RightY;                          // 5thAxis

        // The preset order sets which pad button becomes which bit, e.g. pad 9 is bit 4. Pad
        // buttons 11..14 are absent because they form the D-pad.
        for (var b = 0; b < ButtonOrder.Length; b++)
            if (p.Has(ButtonOrder[b])) vs.Buttons |= 1u << b;
        vs.Hat = HatOf(p.Has(11), p.Has(14), p.Has(12), p.Has(13));
        return vs;
    }

    /// Up right down left, one at a time; anything else is no direction.
    public static byte HatOf(bool up, bool right, bool down, bool left) =>
        (up ? 1 : 0) + (right ? 1 : 0) + (down ? 1 : 0) + (left ? 1 : 0) == 1
            ? (byte)((up ? 1 : 0) | (right ? 2 : 0) | (down ? 4 : 0) | (left ? 8 : 0))
            : (byte)0;

    /// <summary>The discrete id a binding token names: a button or a hat direction.</summary>
    public static int DiscreteId(string token)
    {
        if (token.Length > 0 && char.IsAsciiDigit(token[0]))
        {
            var n = new string(token.TakeWhile(char.IsAsciiDigit).ToArray());
            // Leading digits are read as a raw id, e.g. "7x" gives 7. Values 32..35 fall in the
            // hat ids, so "33" names HatRight.
            return int.TryParse(n, out var v) && v < GenericStick.MaxButtons ? v : -1;
        }
        if (token.StartsWith("Button", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(token.AsSpan(6), out var b) && b is >= 1 and <= ButtonCount)
            return b - 1;
        for (var i = 0; i < HatNames.Length; i++)
            if (HatNames[i].Equals(token, StringComparison.OrdinalIgnoreCase))
                return ButtonCount + i;
        return -1;
    }

    /// <summary>The analog id a binding token names: <see cref="AnalogNames"/> order.</summary>
    public static int AnalogId(string token)
    {
        for (var i = 0; i < AnalogNames.Length; i++)
            if (i != PresentAnalog && AnalogNames[i].Equals(token, StringComparison.OrdinalIgnoreCase))
                return i;
        if (token.Length > 0 && char.IsAsciiDigit(token[0]))
        {
            var n = new string(token.TakeWhile(char.IsAsciiDigit).ToArray());
            // A bare number names only the first five analog slots, 0..4.
            return int.TryParse(n, out var v) && v < PresentAnalog ? v : -1;
        }
        return -1;
    }

    /// A pad button's index into the discrete table, or -1 when it has none.
    public static int DiscreteIdOfPadButton(int padButton, in PadRaw now)
    {
        if (now.Generic)
        {
            var slot = GenericStick.ButtonSlot(padButton, now.HatIsButtons);
            if (slot >= 0) return slot;
            var d = now.HatIsButtons ? -1 : GenericStick.HatDirection(padButton);
            var dpad = HatOf(now.Has(11), now.Has(14), now.Has(12), now.Has(13));
            // A D-pad button maps to its hat id only while it is the single direction held,
            // matching what Poll stores in Hat; a diagonal gives -1.
            return d >= 0 && (dpad & (1 << d)) != 0 ? ButtonCount + d : -1;
        }

        var i = Array.IndexOf(ButtonOrder, padButton);
        if (i >= 0) return i;

        var dir = HatOf(now.Has(11), now.Has(14), now.Has(12), now.Has(13));
        var h = padButton switch { 11 => 0, 14 => 1, 12 => 2, 13 => 3, _ => -1 };
        return h >= 0 && (dir & (1 << h)) != 0 ? ButtonCount + h : -1;
    }

    public static string DiscreteName(int id) =>
        id < ButtonCount ? $"Button{id + 1}" : HatNames[id - ButtonCount];

    public static IEnumerable<string> DiscreteNames => Enumerable.Range(0, GenericStick.MaxButtons).Select(DiscreteName);
    public static IEnumerable<string> AnalogChoices => AnalogNames.Take(PresentAnalog);
    public static readonly string[] HatNames = ["HatUp", "HatRight", "HatDown", "HatLeft"];

    /// The pad buttons in discrete-id order.
    public static readonly int[] ButtonOrder =
        [0, 1, 2, 3, 9, 10, 4, 6, 7, 8, 5, 15, 16, 17, 18, 19, 20];
}

/// A point-in-time view of every pad, as the game reads them: once a frame.
public sealed class JoystickBank(IPadSource source)
{
    public int Count => _analog.Length;

    /// Whether a device is a generic HID stick, whose buttons do follow their
    /// raw index. A device with no report yet counts as the known pad.
    public bool IsGeneric(int device) =>
        device >= 0 && device < _generic.Length && _generic[device];

    /// <summary>
    /// Squares the magnitude and keeps the sign, for finer control near centre: 0.5 -&gt; 16384, -1
    /// -&gt; -65536.
    /// </summary>
    public static int Response(float n)
    {
        var v = Math.Clamp((double)n, -1, 1);
        var x = v * v * 65536;
        if (v < 0) x = -x;
        return (int)Math.Clamp(Math.Truncate(x), -65536, 65536);
    }

    public void Poll(bool focused)
    {
        var raw = source.Read();
        // The per-device arrays are reallocated only when the device count changes; otherwise they
        // are reused and cleared below.
        if (_analog.Length != raw.Count)
        {
            // Rows span every slot of `VirtualStick.Axes`, raw axes included.
            _analog = new int[raw.Count][];
            for (var d = 0; d < raw.Count; d++) _analog[d] = new int[16];
            _buttons = new uint[raw.Count];
            _hat = new byte[raw.Count];
        }
        // Rebuilt on every poll, so IsGeneric follows the latest read even when the count is
        // unchanged.
        _generic = [.. raw.Select(p => p.Generic)];
        for (var d = 0; d < raw.Count; d++)
        {
            // Without focus every device reads centred and released.
            Array.Clear(_analog[d]);
            _buttons[d] = 0;
            _hat[d] = 0;
            if (!focused) continue;
            var vs = VirtualStick.From(raw[d]);
            for (var i = 0; i < RawEnd; i++) _analog[d][i] = Response(vs.Axes[i]);
            _buttons[d] = vs.Buttons;
            _hat[d] = vs.Hat;
        }
    }

    public int Analog(int device, string channel)
    {
        if (device < 0 || device >= Count) return 0;
        var id = VirtualStick.AnalogId(channel);
        // The lookup ids run 0..4, so raw-axis slots 6..15 are filled here but never returned by
        // Analog.
        return id < 0 ? 0 : _analog[device][id];
    }

    /// Whether the name is something a pad has axes for, rather than a signal.
    public bool HasAnalog(int device, string channel) =>
        device >= 0 && device < Count && VirtualStick.AnalogId(channel) >= 0;

    /// Whether the name is something a pad has buttons or hat directions for.
    public bool HasDiscrete(int device, string channel) =>
        device >= 0 && device < Count && VirtualStick.DiscreteId(channel) >= 0;

    public bool Held(int device, string channel)
    {
        int id;
        return device >= 0 && device < Count && (id = VirtualStick.DiscreteId(channel)) >= 0
               && (id < VirtualStick.ButtonCount ? ((_buttons[device] >> id) & 1) != 0
                                                 : ((_hat[device] >> (id - VirtualStick.ButtonCount)) & 1) != 0);
    }

    /// <summary>
    /// The bank's device for a <c>joystickN</c> name: the 1-based number to
    /// the 0-based index.
    /// </summary>
    public static int DeviceOf(string device) =>
        device.StartsWith("joystick", StringComparison.OrdinalIgnoreCase)
        && int.TryParse(device.AsSpan(8), out var n) && n >= 1 ? n - 1 : -1;

    private int[][] _analog = [];
    private uint[] _buttons = [];
    private byte[] _hat = [];
    private bool[] _generic = [];

    /// <see cref="VirtualStick.Axes"/>'s full slot count, the width `_analog`'s
    /// rows are allocated to.
    private const int RawEnd = 16;
}
