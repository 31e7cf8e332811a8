using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using I76.Formats.Input;

namespace I76.Game;

/// <summary>The connected game controllers, as the one reader every binding reads them through.</summary>
public sealed partial class GodotPads : IPadSource
{
    /// <summary>Where the joystick settings live.</summary>
    const string SettingsPath = "user://joystick.cfg";

    /// <summary>One entry per physical controller, in the order bindings name them: the
    /// standard pads first, then the generic devices. Read at most once per frame.</summary>
    private static List<int> Devices()
    {
        // Engine.GetProcessFrames is used as a cache key so every binding read in one frame shares
        // one listing and one IsJoyKnown pass; the starting value of ulong.MaxValue makes the
        // first call always enumerate.
        ulong frame = Engine.GetProcessFrames();
        if (frame != _devicesAt)
        {
            _devicesAt = frame;
            using Hitch.Scope hitch = Hitch.Time(Hitch.Phase.PadEnum);
            // Standard pads first, as Godot lists them; the devices its mapping database
            // does not know come after.
            List<int> connected = Input.GetConnectedJoypads().Select(d => d).ToList();
            // Known pads keep Godot's relative order, and generic devices follow in their own
            // order, so a binding's index stays stable while the same set of devices is connected.
            List<int> known = connected.Where(Input.IsJoyKnown).ToList();
            _standard = known.Count;
            // _standard is set together with the listing; IsStandard relies on the first _standard
            // entries being exactly the known pads.
            _devices = [.. known, .. connected.Where(d => !known.Contains(d))];
        }
        return _devices;
    }

    /// <summary>The index the device listing gives <paramref name="device"/>, or -1 for a
    /// device that is not connected.</summary>
    public static int IndexOf(int device) => Devices().IndexOf(device);

    /// <summary>Whether <paramref name="device"/> is one Godot's mapping database recognises.</summary>
    public static bool IsStandard(int device)
    {
        int i = Devices().IndexOf(device);
        // A device missing from the listing gives -1, which the lower bound turns into false
        // rather than counting it as standard.
        return i >= 0 && i < _standard;
    }

    /// <summary>Whether <paramref name="device"/> is connected but not a standard pad.</summary>
    public static bool IsGeneric(int device) =>
        Devices().Contains(device) && !IsStandard(device);

    /// <summary>The radius the generic axes are dead-zoned at, loaded once from the joystick
    /// settings and saved back when set.</summary>
    public static float DeadZone
    {
        get
        {
            // A negative _dead means not loaded yet, since every stored value is clamped to
            // 0..0.5; a missing or unreadable file falls back to 0.1.
            if (_dead < 0f)
            {
                ConfigFile f = new();
                _dead = f.Load(SettingsPath) == Error.Ok
                    ? Math.Clamp((float)f.GetValue("generic", "dead_zone", 0.1f).AsDouble(), 0f, .5f)
                    : 0.1f;
            }
            return _dead;
        }
        set
        {
            _dead = Math.Clamp(value, 0f, .5f);
            ConfigFile f = new();
            // The load result is ignored so that a missing file still gets created, and any other
            // keys already in the file are kept when it is saved back.
            f.Load(SettingsPath);
            f.SetValue("generic", "dead_zone", _dead);
            f.Save(SettingsPath);
        }
    }

    /// <summary>The standard pads' dead zones, loaded once from the joystick settings and
    /// saved back when set.</summary>
    public static PadDeadZones Zones
    {
        get
        {
            if (_zones is null)
            {
                ConfigFile f = new();
                bool ok = f.Load(SettingsPath) == Error.Ok;
                // Keys are only read when the file loaded and holds them; otherwise
                // PadDeadZones.Load gets null for that key.
                _zones = PadDeadZones.Load(k => ok && f.HasSectionKey("pad", k)
                    ? f.GetValue("pad", k).AsDouble()
                    : null);
            }
            return _zones.Value;
        }
        set
        {
            // Snapped to the readout grid so `Zones` reports what the screen offers.
            _zones = new PadDeadZones(PadDeadZones.Snap(value.Left), PadDeadZones.Snap(value.Right),
                PadDeadZones.Snap(value.Trigger));
            ConfigFile f = new();
            f.Load(SettingsPath);
            // The snapped values are what get saved, so a later load gives back exactly what the
            // screen showed.
            f.SetValue("pad", "left_dead", _zones.Value.Left);
            f.SetValue("pad", "right_dead", _zones.Value.Right);
            f.SetValue("pad", "trigger_dead", _zones.Value.Trigger);
            f.Save(SettingsPath);
        }
    }

    /// <summary>The first controller's reading without dead zones — the fake controller when
    /// one is set — or null with no controller at all.</summary>
    public static PadRaw? FirstUnfiltered() => Fake ?? (Devices().Count > 0 ? Raw(Devices()[0], filtered: false) : null);

    /// <summary>Whether a generic stick's hat is taken from its buttons rather than its axes.
    /// Loaded once from the joystick settings and saved back when set.</summary>
    public static bool HatOnButtons
    {
        get
        {
            if (_hat < 0)
            {
                ConfigFile f = new();
                // The hat defaults to buttons: only a loaded file with hat=false gives 0. The int
                // uses -1 for not loaded, because a bool has no third state.
                _hat = f.Load(SettingsPath) == Error.Ok
                    && !f.GetValue("generic", "hat", true).AsBool() ? 0 : 1;
            }
            return _hat == 1;
        }
        set
        {
            _hat = value ? 1 : 0;
            ConfigFile f = new();
            f.Load(SettingsPath);
            f.SetValue("generic", "hat", value);
            f.Save(SettingsPath);
        }
    }

    /// <summary>Whether every connected generic stick has a known hat. With no generic device
    /// connected at all this is false.</summary>
    public static bool HatsKnown()
    {
        List<int> generic = Devices().Where(IsGeneric).ToList();
        // The Count check keeps All from returning true on an empty list.
        return generic.Count > 0 && generic.All(HatKnown);
    }

    /// <summary>Whether a generic stick's hat is told apart from its buttons: true where the
    /// device's own reading could be opened, which reports the hat by itself.</summary>
    static bool HatKnown(int device) => NativeSticks.Read(device) is not null;

    /// <summary>Turn what Godot's mapping reported as a button into what the device's own
    /// reading says, for a generic device that has one.</summary>
    ///
    /// <param name="device">The controller the binding read came from.</param>
    /// <param name="godotButton">What Godot's mapping reported.</param>
    public static int Translate(int device, int godotButton)
    {
        // Without a native reading there is nothing to translate, so Godot's button passes through
        // unchanged.
        if (!IsGeneric(device) || NativeSticks.Read(device) is not { } read)
            return godotButton;
        return HatSplit.Translate(godotButton, ref read.Stick, ref read.Previous);
    }

    /// <summary>One device's state as the bindings read it.</summary>
    ///
    /// <param name="d">The controller.</param>
    /// <param name="filtered">Whether the standard pads' dead zones apply.</param>
    public static PadRaw Raw(int d, bool filtered = true)
    {
        if (IsGeneric(d))
        {
            float dead = DeadZone;
            // Ten axes are always read for generic devices; the indices are cast straight to
            // JoyAxis.
            float[] axes = new float[10];
            for (int i = 0; i < axes.Length; i++)
                axes[i] = GenericStick.Dead(Input.GetJoyAxis(d, (JoyAxis)i), dead);
            // The device's own reading, where one could be opened, gives the buttons and hat.
            if (NativeSticks.Read(d) is { } read)
                return PadRaw.OfGeneric(axes, HatSplit.RawBits(ref read.Stick), hatIsButtons: true);
            ulong states = 0;
            // Generic devices get buttons 0..35, which fits in the 64-bit mask; standard pads get
            // only 0..20.
            for (int b = 0; b <= 35; b++)
                if (Input.IsJoyButtonPressed(d, (JoyButton)b))
                    states |= 1UL << b;
            return PadRaw.OfGeneric(axes, states, hatIsButtons: HatOnButtons);
        }
        ulong buttons = 0;
        for (int b = 0; b <= 20; b++)
            if (Input.IsJoyButtonPressed(d, (JoyButton)b))
                buttons |= 1UL << b;
        var raw = new PadRaw(
            Input.GetJoyAxis(d, JoyAxis.LeftX),
            Input.GetJoyAxis(d, JoyAxis.LeftY),
            Input.GetJoyAxis(d, JoyAxis.RightX),
            Input.GetJoyAxis(d, JoyAxis.RightY),
            Input.GetJoyAxis(d, JoyAxis.TriggerLeft),
            Input.GetJoyAxis(d, JoyAxis.TriggerRight), buttons);
        // Unfiltered reads skip Zones entirely, so the settings screen can show raw stick travel.
        return filtered ? Zones.Apply(ref raw) : raw;
    }

    /// <summary>The connected game controllers, in index order.</summary>
    public IReadOnlyList<PadRaw> Read() => [.. Devices().Select(d => Raw(d))];

    /// <summary>A fake controller's six axes, parsed from a comma-separated list; null unless
    /// exactly six values are given.</summary>
    static PadRaw? FakeFrom(string? s)
    {
        float[]? a;
        // Any value that does not parse becomes 0 and still counts, so "a,b,c,d,e,f" gives six
        // zeros; five or seven entries give null.
        return s != null && (a = [.. s.Split(',').Select(t =>
            float.TryParse(t, System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : 0f)])
            is { Length: 6 }
            ? new PadRaw(a[0], a[1], a[2], a[3], a[4], a[5], 0) : null;
    }

    /// <summary>
    /// Read once at type initialisation, so a change to the environment variable later in the run
    /// has no effect.
    /// </summary>
    static readonly PadRaw? Fake = FakeFrom(System.Environment.GetEnvironmentVariable("I76_PAD_AXES"));

    static List<int> _devices = [];
    /// <summary>How many of the listing's front entries are standard pads.</summary>
    static int _standard;
    static float _dead = -1f;
    /// <summary>The frame the cached listing was read on.</summary>
    static ulong _devicesAt = ulong.MaxValue;
    static PadDeadZones? _zones;

    /// <summary>-1 until first read; thereafter 0/1.</summary>
    static int _hat = -1;
}
