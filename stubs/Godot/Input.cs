// Stand-in for the Godot 4 engine (not the engine's code): input events and the Input singleton. Input
// holds the state the host feeds it through Input.ParseInputEvent; the SceneTree hands the queued events
// to the root viewport each frame. Key codes keep the engine's values.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

/// <summary>
/// Engine-valued enums, event classes and a fixed table of ui_* actions feed a static Input that
/// keeps pressed keys, mouse buttons, pad buttons, axes and pad names under one lock;
/// ParseInputEvent changes that state at once and queues the event, and Flush later drains the
/// queue into the root viewport's PushInput, one event at a time.
/// </summary>
public enum Key : long
{
    None = 0, Special = 4194304, Escape = 4194305, Tab = 4194306, Backtab = 4194307, Backspace = 4194308, Enter = 4194309,
    KpEnter = 4194310, Insert = 4194311, Delete = 4194312, Pause = 4194313, Print = 4194314, Sysreq = 4194315, Clear = 4194316,
    Home = 4194317, End = 4194318, Left = 4194319, Up = 4194320, Right = 4194321, Down = 4194322, Pageup = 4194323, Pagedown = 4194324,
    Shift = 4194325, Ctrl = 4194326, Meta = 4194327, Alt = 4194328, Capslock = 4194329, Numlock = 4194330, Scrolllock = 4194331,
    F1 = 4194332, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15, F16,
    KpMultiply = 4194433, KpDivide = 4194434, KpSubtract = 4194435, KpPeriod = 4194436, KpAdd = 4194437,
    Kp0 = 4194438, Kp1, Kp2, Kp3, Kp4, Kp5, Kp6, Kp7, Kp8, Kp9, Menu = 4194370, Unknown = 8388607,
    Space = 32, Exclam = 33, Quotedbl = 34, Numbersign = 35, Dollar = 36, Percent = 37, Ampersand = 38, Apostrophe = 39,
    Parenleft = 40, Parenright = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
    Key0 = 48, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9, Colon = 58, Semicolon = 59, Less = 60, Equal = 61,
    Greater = 62, Question = 63, At = 64, A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Bracketleft = 91, Backslash = 92, Bracketright = 93, Asciicircum = 94, Underscore = 95, Quoteleft = 96,
    Braceleft = 123, Bar = 124, Braceright = 125, Asciitilde = 126,
}

[Flags]
public enum KeyModifierMask : long { CodeMask = 8388607, ModifierMask = 2130706432, MaskCmdOrCtrl = 16777216, MaskShift = 33554432, MaskAlt = 67108864, MaskMeta = 134217728, MaskCtrl = 268435456, MaskKpad = 536870912, MaskGroupSwitch = 1073741824 }

public enum MouseButton : long { None, Left, Right, Middle, WheelUp, WheelDown, WheelLeft, WheelRight, Xbutton1, Xbutton2 }

[Flags]
public enum MouseButtonMask : long { Left = 1, Right = 2, Middle = 4, MbXbutton1 = 128, MbXbutton2 = 256 }

public enum JoyButton : long
{
    Invalid = -1, A = 0, B, X, Y, Back, Guide, Start, LeftStick, RightStick, LeftShoulder, RightShoulder,
    DpadUp, DpadDown, DpadLeft, DpadRight, Misc1, Paddle1, Paddle2, Paddle3, Paddle4, Touchpad, SdlMax, Max = 128,
}

public enum JoyAxis : long { Invalid = -1, LeftX = 0, LeftY, RightX, RightY, TriggerLeft, TriggerRight, SdlMax, Max = 10 }

public partial class InputEvent : Resource
{
    public int Device { get; set; }
    public virtual bool IsPressed() => false;
    internal virtual bool IsEcho() => false;
    internal bool IsAction(StringName action, bool exactMatch = false) => InputMap.Matches(action, this);
    public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false)
        => IsPressed() && (allowEcho || !IsEcho()) && InputMap.Matches(action, this);
}

public partial class InputEventWithModifiers : InputEvent
{
    public bool ShiftPressed { get; set; }
    public bool CtrlPressed { get; set; }
    public bool AltPressed { get; set; }
    public bool MetaPressed { get; set; }
    internal Key Mods => (ShiftPressed ? (Key)KeyModifierMask.MaskShift : 0) | (CtrlPressed ? (Key)KeyModifierMask.MaskCtrl : 0)
        | (AltPressed ? (Key)KeyModifierMask.MaskAlt : 0) | (MetaPressed ? (Key)KeyModifierMask.MaskMeta : 0);
}

public partial class InputEventKey : InputEventWithModifiers
{
    public bool Pressed { get; set; }
    public bool Echo { get; set; }
    public Key Keycode { get; set; }
    public Key PhysicalKeycode { get; set; }
    public Key KeyLabel { get; set; }
    public long Unicode { get; set; }
    public override bool IsPressed() => Pressed;
    internal override bool IsEcho() => Echo;
}

public partial class InputEventMouse : InputEventWithModifiers
{
    public MouseButtonMask ButtonMask { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 GlobalPosition { get; set; }
}

public partial class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
    public bool DoubleClick { get; set; }
    public float Factor { get; set; } = 1;
    public bool Canceled { get; set; }
    public override bool IsPressed() => Pressed;
}

public partial class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Relative { get; set; }
    public Vector2 Velocity { get; set; }
}

public partial class InputEventJoypadButton : InputEvent
{
    public JoyButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
    public override bool IsPressed() => Pressed;
}

public partial class InputEventJoypadMotion : InputEvent
{
    public JoyAxis Axis { get; set; }
    public float AxisValue { get; set; }
}

/// <summary>The engine's built-in ui_* actions, mapped to their default keys and pad buttons.</summary>
public static partial class InputMap
{
    static readonly Dictionary<string, (Key[] keys, JoyButton[] pads)> _a = new()
    {
        ["ui_accept"] = (new[] { Key.Enter, Key.KpEnter, Key.Space }, new[] { JoyButton.A }),
        ["ui_select"] = (new[] { Key.Space }, new[] { JoyButton.Y }),
        ["ui_cancel"] = (new[] { Key.Escape }, new[] { JoyButton.B }),
        ["ui_focus_next"] = (new[] { Key.Tab }, Array.Empty<JoyButton>()),
        ["ui_left"] = (new[] { Key.Left }, new[] { JoyButton.DpadLeft }),
        ["ui_right"] = (new[] { Key.Right }, new[] { JoyButton.DpadRight }),
        ["ui_up"] = (new[] { Key.Up }, new[] { JoyButton.DpadUp }),
        ["ui_down"] = (new[] { Key.Down }, new[] { JoyButton.DpadDown }),
    };
    /// <summary>
    /// Only the eight ui_* actions in this table ever match, exactMatch is ignored, and mouse and
    /// joypad-motion events never match, whereas Godot's InputMap also holds the project's own
    /// actions and can map mouse buttons.
    /// </summary>
    internal static bool Matches(string action, InputEvent e) => _a.TryGetValue(action, out var m) && e switch
    {
        InputEventKey k => m.keys.Contains(k.Keycode) || m.keys.Contains(k.PhysicalKeycode),
        InputEventJoypadButton j => m.pads.Contains(j.ButtonIndex),
        _ => false,
    };
}

public static partial class Input
{
    public enum MouseModeEnum : long { Visible, Hidden, Captured, Confined, ConfinedHidden, Max }
    public enum CursorShape : long { Arrow, Ibeam, PointingHand, Cross, Wait, Busy, Drag, CanDrop, Forbidden, Vsize, Hsize, Bdiagsize, Fdiagsize, Move, Vsplit, Hsplit, Help }

    public class SignalName { public static readonly StringName JoyConnectionChanged = "joy_connection_changed"; }

    sealed class Hub : GodotObject { }
    static readonly Hub _hub = new();
    static readonly HashSet<Key> _keys = new(), _physical = new();
    static readonly HashSet<MouseButton> _mouse = new();
    static readonly Dictionary<int, HashSet<JoyButton>> _pads = new();
    static readonly Dictionary<(int, JoyAxis), float> _axes = new();
    static readonly Dictionary<int, string> _joyNames = new();
    static readonly Queue<InputEvent> _queue = new();
    static Vector2 _mousePos;

    /// <summary>
    /// Setting the mouse mode here only stores the value; Godot also hides, captures or confines
    /// the OS cursor.
    /// </summary>
    public static MouseModeEnum MouseMode { get; set; }
    public static event Action<long, bool> JoyConnectionChanged
    {
        add => _hub.On(SignalName.JoyConnectionChanged, value);
        remove => _hub.Off(SignalName.JoyConnectionChanged, value);
    }

    public static bool IsKeyPressed(Key keycode) { lock (_queue) return _keys.Contains(keycode); }
    public static bool IsPhysicalKeyPressed(Key keycode) { lock (_queue) return _physical.Contains(keycode); }
    public static bool IsMouseButtonPressed(MouseButton button) { lock (_queue) return _mouse.Contains(button); }
    public static bool IsJoyButtonPressed(int device, JoyButton button) { lock (_queue) return _pads.TryGetValue(device, out var b) && b.Contains(button); }
    public static float GetJoyAxis(int device, JoyAxis axis) { lock (_queue) return _axes.TryGetValue((device, axis), out var v) ? v : 0; }
    /// <summary>
    /// Only held keys are checked, by logical keycode, so a held pad button never makes an action
    /// pressed here, unlike Godot, which checks every event mapped to the action.
    /// </summary>
    public static bool IsActionPressed(StringName action, bool exactMatch = false)
        => _keys.Any(k => InputMap.Matches(action, new InputEventKey { Keycode = k }));
    public static Godot.Collections.Array<int> GetConnectedJoypads() { lock (_queue) return new(_joyNames.Keys.OrderBy(k => k)); }
    public static bool IsJoyKnown(int device) { lock (_queue) return _joyNames.ContainsKey(device); }
    public static Godot.Collections.Dictionary GetJoyInfo(int device) => new();
    /// <summary>
    /// Vibration does nothing in this stub; Godot starts and stops the pad's rumble.
    /// </summary>
    public static void StartJoyVibration(int device, float weakMagnitude, float strongMagnitude, float duration = 0) { }
    public static void StopJoyVibration(int device) { }

    /// <summary>Takes the event into the held state now and queues it for the tree's next frame.</summary>
    public static void ParseInputEvent(InputEvent @event)
    {
        lock (_queue)
        {
            switch (@event)
            {
                case InputEventKey k:
                    // A key with no physical keycode is held here under its logical keycode in the
                    // physical set too; Godot records a physical key only when the event gives
                    // one.
                    if (k.Pressed) { _keys.Add(k.Keycode); _physical.Add(k.PhysicalKeycode != Key.None ? k.PhysicalKeycode : k.Keycode); }
                    else { _keys.Remove(k.Keycode); _physical.Remove(k.PhysicalKeycode != Key.None ? k.PhysicalKeycode : k.Keycode); }
                    break;
                case InputEventMouseButton b:
                    if (b.Pressed) _mouse.Add(b.ButtonIndex); else _mouse.Remove(b.ButtonIndex);
                    _mousePos = b.Position;
                    break;
                case InputEventMouseMotion m: _mousePos = m.Position; break;
                case InputEventJoypadButton j:
                    if (!_pads.TryGetValue(j.Device, out var set)) _pads[j.Device] = set = new();
                    if (j.Pressed) set.Add(j.ButtonIndex); else set.Remove(j.ButtonIndex);
                    break;
                case InputEventJoypadMotion a: _axes[(a.Device, a.Axis)] = a.AxisValue; break;
            }
            _queue.Enqueue(@event);
        }
    }

    internal static void JoyConnection(int device, bool connected, string name = "Stand-in pad")
    {
        lock (_queue) { if (connected) _joyNames[device] = name; else _joyNames.Remove(device); }
        _hub.EmitSignal(SignalName.JoyConnectionChanged, (long)device, connected);
    }

    internal static void Flush(Viewport root)
    {
        while (true)
        {
            InputEvent e; lock (_queue) { if (_queue.Count == 0) return; e = _queue.Dequeue(); }
            root.PushInput(e);
        }
    }
}
