using System.Runtime.InteropServices;

namespace I76.Formats.Input;

/// <summary>
/// One joystick's state: the hat byte (bits 1=up, 2=right, 4=down, 8=left; combinations are
/// diagonals) and the button mask.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public readonly record struct NativeStick(byte Hat, uint Buttons);

/// <summary>
/// Splits the raw indexes 11..14, which a stick can report both as hat directions and as buttons,
/// into separate hat and button numbers.
/// </summary>
public static class HatSplit
{
    /// <summary>
    /// Button and hat bits in one mask: buttons 0..10 keep their bit, buttons from 11 on move up
    /// by 4, and the hat's up, down, left and right land at bits 11..14. Only the low 32 button
    /// bits are read.
    /// </summary>
    public static ulong RawBits(in NativeStick s)
    {
        ulong raw = 0;
        for (int b = 0; b < 32; b++)
            if ((s.Buttons >> b & 1) != 0) raw |= 1UL << (b < 11 ? b : b + 4);
        // The mask order is up, down, left, right, which differs from the hat byte's 1, 2, 4, 8
        // order of up, right, down, left.
        if ((s.Hat & 1) != 0) raw |= 1UL << 11;
        if ((s.Hat & 4) != 0) raw |= 1UL << 12;
        if ((s.Hat & 8) != 0) raw |= 1UL << 13;
        if ((s.Hat & 2) != 0) raw |= 1UL << 14;
        return raw;
    }

    /// <summary>
    /// Axis signs → hat byte: 1/2/4/8 cardinals (up, right, down, left), 3/6/12/9 diagonals, 0 center.
    /// </summary>
    public static byte HatOfAxes(int x, int y)
        => (byte)((y < 0 ? 1 : 0) | (x > 0 ? 2 : 0) | (y > 0 ? 4 : 0) | (x < 0 ? 8 : 0));

    /// <summary>The hat byte bit of a raw hat index, 0 when the index is no hat direction.</summary>
    private static int HatBit(int godotRaw) => GenericStick.HatDirection(godotRaw) is >= 0 and var d ? 1 << d : 0;

    /// <summary>
    /// A raw button index → the numbering of <see cref="RawBits"/>. Indexes below 11 stay, those
    /// above 14 move up by 4. Indexes 11..14 move up by 4 only when the press is judged to come
    /// from the button rather than the hat: when just one of them is down now, that one decides;
    /// otherwise the previous state decides.
    /// </summary>
    public static int Translate(int godotRaw, in NativeStick now, in NativeStick before)
    {
        if (godotRaw < 11) return godotRaw;
        // Indexes above 14 are always buttons and take the same +4 shift as RawBits.
        if (godotRaw > 14) return godotRaw + 4;
        int bit = HatBit(godotRaw);
        bool nowHat = (now.Hat & bit) != 0, nowBtn = (now.Buttons >> godotRaw & 1) != 0;
        bool beforeHat = (before.Hat & bit) != 0, beforeBtn = (before.Buttons >> godotRaw & 1) != 0;
        // When only one source is down now, it is the button if the button bit is set; ties fall
        // back to the previous frame.
        bool prevEdge = nowHat != nowBtn ? nowBtn
            : nowHat ? !beforeBtn && beforeHat     // both down: the button was the one newly pressed
            : beforeBtn && !beforeHat;             // both up: the button was the one held before
        return prevEdge ? godotRaw + 4 : godotRaw;
    }

    /// <summary>
    /// Win32 POV (hundredths of a degree, above 35999 = centred) → hat byte, rounded to the
    /// nearest of eight directions.
    /// </summary>
    public static byte HatOfPov(uint pov) => pov > 35999
        ? (byte)0
        : (((int)((pov + 2250) / 4500)) % 8) switch
        {
            0 => (byte)1,   // up
            1 => (byte)3,   // up-right
            2 => (byte)2,   // right
            3 => (byte)6,   // right-down
            4 => (byte)4,   // down
            5 => (byte)12,  // down-left
            6 => (byte)8,   // left
            _ => (byte)9,   // left-up
        };
}
