/*
 * Reads generic controllers' buttons and hat through the operating system's own joystick
 * interface, beside what Godot reports. Read opens a native source the first time it sees a
 * device, polls it at most once per process frame, and hands back that frame's reading with the
 * one before it. Open pairs a Godot device with a native device by vendor, product and position
 * among same-id generic devices. Winmm and Joydev are the two Source kinds. Reset drops both
 * caches, so the next Read opens sources afresh.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Godot;
using I76.Formats.Input;

namespace I76.Game;

/// <summary>The devices' own reading of their buttons and hat, through WinMM on Windows and
/// joydev on Linux, alongside what SDL reports through Godot.</summary>
public static class NativeSticks
{
    /// <summary>
    /// A null value records an open that failed or found nothing; since the key is present, Read
    /// does not try that device again until Reset.
    /// </summary>
    static readonly Dictionary<int, Source?> Sources = [];
    /// <summary>
    /// The frame each device was last polled on, with that reading and the one it replaced.
    /// </summary>
    static readonly Dictionary<int, (ulong Frame, NativeStick Stick, NativeStick Previous)> Last = [];

    /// <summary>The device's reading this frame and the one before it, or null where no native
    /// source could be opened or polled.</summary>
    public static (NativeStick Stick, NativeStick Previous)? Read(int device)
    {
        // Setting the variable to "1" turns native reading off, so every caller falls back to
        // Godot's own buttons.
        if (System.Environment.GetEnvironmentVariable("I76_NO_NATIVE_STICK") == "1") return null;
        ulong frame = Engine.GetProcessFrames();
        // A second Read in the same frame returns the cached pair instead of polling again, so
        // Previous stays the prior frame's reading rather than becoming this frame's.
        if (Last.TryGetValue(device, out var cached) && cached.Frame == frame)
            return (cached.Stick, cached.Previous);
        if (!Sources.TryGetValue(device, out Source? source))
        {
            // An exception while opening is logged and cached as null, like a device with no
            // match.
            try { source = Open(device); }
            catch (System.Exception e) { GD.Print("native stick: " + e.Message); source = null; }
            Sources[device] = source;
        }
        if (source is null) return null;
        NativeStick? polled;
        try { polled = source.Poll(); }
        catch
        {
            // A source that fails is not asked again.
            Sources[device] = null;
            return null;
        }
        // A poll that returns null keeps the source and leaves Last alone, so the next frame polls
        // again.
        if (polled is not NativeStick value) return null;
        // On a device's first good poll the previous reading is the default, all buttons up.
        NativeStick previous = Last.TryGetValue(device, out var prior) ? prior.Stick : default;
        Last[device] = (frame, value, previous);
        return (value, previous);
    }

    /// <summary>Empties both caches.</summary>
    public static void Reset()
    {
        Sources.Clear();
        Last.Clear();
    }

    /// <summary>Open the native source for a Godot device: matched by vendor and product, and
    /// by how many generic devices with the same ids come before it.</summary>
    static Source? Open(int device)
    {
        Godot.Collections.Dictionary info = Input.GetJoyInfo(device);
        // Ids that are absent or do not parse become 0, and a vendor of 0 lets the native Open
        // take any stick.
        uint vid = info.TryGetValue("vendor_id", out Variant vendor) && uint.TryParse(vendor.AsString(), out uint v) ? v : 0;
        uint pid = info.TryGetValue("product_id", out Variant product) && uint.TryParse(product.AsString(), out uint p) ? p : 0;
        // Counts earlier generic devices with the same ids, so identical sticks map in order: with
        // a known pad at 0 and two same-id generic devices at 1 and 2, device 2 gets nth 1 and
        // opens the second native match.
        int nth = 0;
        foreach (int other in Input.GetConnectedJoypads())
        {
            if (other == device) break;
            if (Input.IsJoyKnown(other)) continue;
            Godot.Collections.Dictionary o = Input.GetJoyInfo(other);
            if (o.TryGetValue("vendor_id", out Variant ov) && o.TryGetValue("product_id", out Variant op)
                && ov.AsString() == vendor.AsString() && op.AsString() == product.AsString())
                nth++;
        }
        if (OperatingSystem.IsWindows()) return Winmm.Open(vid, pid, nth);
        if (OperatingSystem.IsLinux()) return Joydev.Open(vid, pid, nth);
        // Other platforms have no native source; Read caches this null.
        return null;
    }

    abstract class Source
    {
        /// <summary>The device's current reading, or null when the poll failed.</summary>
        public abstract NativeStick? Poll();
    }

    /// <summary>Windows joystick API via WinMM.dll.</summary>
    sealed class Winmm : Source
    {
        /// <summary>
        /// The WinMM joystick id that joyGetPosEx is polled with.
        /// </summary>
        readonly uint _id;
        private Winmm(uint id) => _id = id;

        /// <summary>
        /// Laid out field by field for joyGetDevCapsW, which fills it as raw memory; order and
        /// string sizes decide where each value lands.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct JoyCaps
        {
            public ushort Mid, Pid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Name;
            public uint Xmin, Xmax, Ymin, Ymax, Zmin, Zmax, NumButtons, PeriodMin, PeriodMax,
                Rmin, Rmax, Umin, Umax, Vmin, Vmax, Caps, MaxAxes, NumAxes, MaxButtons;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string RegKey;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string OemVxD;
        }

        /// <summary>
        /// Size has to be set to this struct's marshalled size before each joyGetPosEx call.
        /// </summary>
        private struct JoyInfoEx
        {
            public uint Size, Flags, X, Y, Z, R, U, V, Buttons, ButtonNumber, Pov, Reserved1, Reserved2;
        }

        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern uint joyGetNumDevs();
        [System.Runtime.InteropServices.DllImport("winmm.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint joyGetDevCapsW(nuint id, ref JoyCaps caps, uint size);
        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern uint joyGetPosEx(uint id, ref JoyInfoEx info);

        // The nth answering stick with the given vendor and product; 0/0 takes any stick.
        public static Source? Open(uint vid, uint pid, int nth)
        {
            // Looks at no more than 16 ids, however many the driver reports.
            uint n = System.Math.Min(joyGetNumDevs(), 16u);
            System.Collections.Generic.List<uint> ids = [];
            for (uint id = 0; id < n; id++)
            {
                JoyCaps caps = new();
                if (joyGetDevCapsW(id, ref caps, (uint)System.Runtime.InteropServices.Marshal.SizeOf<JoyCaps>()) != 0)
                    continue;
                JoyInfoEx probe = new()
                {
                    Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf<JoyInfoEx>(),
                    Flags = 255 // JOY_RETURNALL
                };
                // Skips ids whose capabilities read but which do not answer a position poll now.
                if (joyGetPosEx(id, ref probe) != 0) continue;
                if (vid != 0 && (caps.Mid != vid || caps.Pid != pid)) continue;
                ids.Add(id);
            }
            // An nth past the matching sticks gives null.
            return nth < ids.Count ? new Winmm(ids[nth]) : null;
        }

        public override NativeStick? Poll()
        {
            JoyInfoEx info = new()
            {
                Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf<JoyInfoEx>(),
                Flags = 255 // JOY_RETURNALL
            };
            if (joyGetPosEx(_id, ref info) != 0) return null;
            // The POV value is turned into a hat by HatSplit; the button bits pass through as
            // WinMM reports them.
            return new NativeStick(HatSplit.HatOfPov(info.Pov), info.Buttons);
        }
    }

    /// <summary>Linux joydev, the kernel's joystick interface, read without blocking.</summary>
    sealed class Joydev : Source
    {
        const int ONonblock = 2048; // O_NONBLOCK
        const uint GetAxes = 0x80016a11; // JSIOCGAXES
        const uint GetAxMap = 0x80406a32; // JSIOCGAXMAP
        const int HatX = 0x10;    // ABS_HAT0X

        readonly int _fd;
        /// <summary>
        /// Kept between polls, since joydev reports only changes and an unchanged button sends
        /// nothing.
        /// </summary>
        uint _buttons;

        [DllImport("libc", EntryPoint = "open", SetLastError = true)]
        private static extern int open([MarshalAs(UnmanagedType.LPStr)] string path, int flags);
        [DllImport("libc", EntryPoint = "close", SetLastError = true)]
        private static extern int close(int fd);
        [DllImport("libc", EntryPoint = "read", SetLastError = true)]
        private static extern nint read(int fd, byte[] buf, nuint count);
        [DllImport("libc", EntryPoint = "ioctl", SetLastError = true)]
        private static extern int ioctl(int fd, uint req, byte[] arg);

        /// <summary>
        /// -1 means the axis map named no hat axis.
        /// </summary>
        readonly int _hatX = -1, _hatY = -1;
        /// <summary>
        /// The latest value of each axis, indexed by joydev axis number.
        /// </summary>
        readonly short[] _axes = new short[64];
        readonly byte[] _buf = new byte[512];

        Joydev(int fd)
        {
            _fd = fd;
            byte[] count = new byte[1];
            byte[] map = new byte[64];
            // If either ioctl fails, both hat indexes stay -1 and Poll reports no hat.
            if (ioctl(fd, GetAxes, count) >= 0 && ioctl(fd, GetAxMap, map) >= 0)
            {
                // The hat's Y axis is the code just after its X axis.
                for (int i = 0; i < count[0] && i < 64; i++)
                    if (map[i] == HatX) _hatX = i;
                    else if (map[i] == HatX + 1) _hatY = i;
            }
        }

        /// <summary>
        /// Any read or parse failure gives uint.MaxValue, so the device fails the vendor and
        /// product match.
        /// </summary>
        static uint Hex(string path)
        {
            try { return System.Convert.ToUInt32(System.IO.File.ReadAllText(path).Trim(), 16); }
            catch { return uint.MaxValue; }
        }

        public static Source? Open(uint vid, uint pid, int nth)
        {
            // js0..js31 from /sys/class/input, in the kernel's own order; 0/0 takes any stick.
            int seen = 0;
            for (int dev = 0; dev < 32; dev++)
            {
                string id = $"/sys/class/input/js{dev}/device/id/";
                if (!System.IO.Directory.Exists(id)) continue;
                if (vid != 0 && (Hex(id + "vendor") != vid || Hex(id + "product") != pid)) continue;
                // Skips the first nth matching sticks: with nth 1 the first match is passed over
                // and the second opened.
                if (seen++ < nth) continue;
                int fd = open($"/dev/input/js{dev}", ONonblock); // non-blocking
                // A failed open returns null at once rather than trying later devices.
                return fd >= 0 ? new Joydev(fd) : null;
            }
            return null;
        }

        public override NativeStick? Poll()
        {
            // Drain every queued event: eight bytes each, the value at +4, the type at +6
            // (with the init flag masked off) and the number at +7.
            while (true)
            {
                // Without blocking, read returns zero or less once the queue is empty, which ends
                // the drain.
                long n = read(_fd, _buf, (nuint)_buf.Length);
                if (n <= 0) break;
                // A partial event at the end of a read is dropped.
                for (int o = 0; o + 8 <= n; o += 8)
                {
                    short v = System.BitConverter.ToInt16(_buf, o + 4);
                    int type = _buf[o + 6] & 0x7F;
                    int num = _buf[o + 7];
                    // Buttons from 32 up and axes from 64 up are ignored; the init flag is masked
                    // off, so the initial state events set buttons and axes too.
                    if (type == 1 && num < 32) _buttons = v != 0 ? _buttons | (1u << num) : _buttons & ~(1u << num);
                    else if (type == 2 && num < _axes.Length) _axes[num] = v;
                }
            }
            // With no hat axes the hat reads as 0 and only the buttons are reported.
            if (_hatX < 0 && _hatY < 0) return new NativeStick(0, _buttons);
            int x = _hatX < 0 ? 0 : _axes[_hatX];
            int y = _hatY < 0 ? 0 : _axes[_hatY];
            return new NativeStick(HatSplit.HatOfAxes(x, y), _buttons);
        }
    }
}
