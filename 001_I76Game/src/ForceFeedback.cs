namespace I76.Game;

using System;
using System.IO;
using System.Linq;
using Godot;
using I76.Formats.Input;
using I76.Game.Ui;
using I76.Sim.Vehicles;
using I76.Sim.Weapons;

/// <summary>
/// The game loop's end of the pad's force feedback: damage the sim reports and the player
/// vehicle's state go through the install's force files' model. Live while the <see cref="Enabled"/>
/// toggle is on, the tree isn't paused, nothing else holds the input and a pad (or the overlay)
/// is there.
/// </summary>
public partial class ForceFeedback : Node
{
    private static ForceFeedback _instance;

    /// <summary>The options screen's toggle. Off: the pads stop at once and <see cref="InPlay"/> stays false.</summary>
    public static bool Enabled
    {
        get => _enabled;
        set
        {
            // Only a change from off to on resets the stall guard; setting on while already on
            // leaves a trip in place.
            if (value && !_enabled)
                GodotRumble.ResetGuard();
            _enabled = value;
            if (!value)
                _instance?.Silence();
        }
    }

    /// <summary>What the pad does: the force file's rings, an enhanced layer on top of them, or rumble
    /// off. Hot-switchable; switching out of enhanced clears its layer.</summary>
    public static RumbleMode Mode
    {
        get => _mode;
        set
        {
            // A change to any mode other than Off counts as the player asking for rumble again, so
            // it clears a trip.
            if (value != _mode && value != RumbleMode.Off)
                GodotRumble.ResetGuard();
            _mode = value;
            if (value != RumbleMode.Enhanced)
            {
                var f = _instance;
                f?._enhanced.Reset();
                f?._mix?.SetExtra(0f, 0f);
            }
            if (value == RumbleMode.Off)
                _instance?.Silence();
        }
    }

    /// <summary>Whole-rumble output level; <see cref="RumbleStrength"/>.</summary>
    public static int Strength
    {
        get => _strength;
        set
        {
            _strength = RumbleStrength.Clamp(value);
            var f = _instance;
            if (f != null)
                f._mix.Strength = RumbleStrength.Factor(_strength);
        }
    }

    /// <summary>Another consumer of the game's input holds this frame.</summary>
    public static System.Func<bool> Held { get; set; }

    public System.Func<Vehicle> Player { get; set; }

    /// <summary>
    /// The model is set only in _Ready, so a null model means the node is not ready yet and nothing
    /// counts as live.
    /// </summary>
    private static bool Live
        => _instance is { _model: not null } f && Enabled && !f.GetTree().Paused && !(Held?.Invoke() == true) && Device;

    /// <summary>Force feedback is <see cref="Live"/> and the game window is focused.</summary>
    public static bool InPlay => Live && Controls.Focused();

    /// <summary>A pad is connected, or the overlay's signals are recording, and rumble isn't off.</summary>
    private static bool Device => (Controls.HasPad || DevSignals.Watching) && Mode != RumbleMode.Off;

    public override void _Ready()
    {
        ProcessMode = ProcessModeEnum.Always;
        _instance = this;
        // The throttle's clock is Godot's engine tick time in seconds; it is kept so _Process can
        // pump it every frame.
        _mix = new RumbleMix(_throttle = new ThrottledRumble(new GodotRumble(), () => (double)Time.GetTicksMsec() / 1000)) { Strength = RumbleStrength.Factor(Strength) };
        _engine = new RumbleEngine(_mix);
        _model = new ForceModel(FrcLibrary.Load(Read), _engine);
    }

    public override void _ExitTree()
    {
        Silence();
        // Another instance may already have replaced this one; only clear the static if it still
        // points here.
        if (_instance == this)
            _instance = null;
    }

    /// <summary>Off: nothing left buzzing after this system goes dead.</summary>
    private void Silence()
    {
        _model?.StopAll();
        _hits.Clear();
        _enhanced.Reset();
        _mix?.SetExtra(0f, 0f);
        GodotRumble.StopNow();
    }

    private static byte[] Read(string name)
    {
        string root = Controls.InstallDir;
        if (root == null)
            return null;
        // The force folder and the .frc file are matched without regard to case; a missing
        // install, folder or file gives null.
        var d = Directory.Exists(root) ? Directory.EnumerateDirectories(root).FirstOrDefault(p => Path.GetFileName(p).Equals("force", StringComparison.OrdinalIgnoreCase)) : null;
        var file = d == null
            ? null
            : Directory.EnumerateFiles(d).FirstOrDefault(p => Path.GetFileNameWithoutExtension(p).Equals(name, StringComparison.OrdinalIgnoreCase) && p.EndsWith(".frc", StringComparison.OrdinalIgnoreCase));
        return file == null ? null : File.ReadAllBytes(file);
    }

    public override void _Process(double delta)
    {
        // The throttle is pumped before the silence check, so pending output is still flushed on
        // frames that go silent.
        _throttle.Pump();
        // Unlike Live, this does not require the model, so it must stay after _Ready has set
        // _model, _mix and the rest.
        bool silent = !Enabled || GetTree().Paused || !Device || (Held?.Invoke() ?? false);
        if (DevSignals.Watching && !GetTree().Paused)
            DevSignals.Sample(Time.GetTicksUsec() / 1e6);
        if (silent)
        {
            _model.StopAll();
            _hits.Clear();
            _enhanced.Reset();
            _mix.SetExtra(0f, 0f);
        }
    }

    /// <summary>The damage event the sim raised, by which vehicle it landed on (only the player's counts).</summary>
    public static void Damaging(Vehicle v, DamagePacket p)
    {
        // Damage to any vehicle other than the player's is dropped; hits are buffered until the
        // next Tick.
        if (!Live || v != _instance.Player?.Invoke())
            return;
        // Only the first four damage channels are read; zero channels add no hit.
        for (int i = 0; i < 4; i++)
            if (p.Ch[i] != 0)
                _instance._hits.Add((i, p.Ch[i]));
    }

    /// <summary>The player's vehicle's facts for this frame, after the sim step.</summary>
    public static void Tick(System.Collections.Generic.IReadOnlyList<CombatEvent> events, int from, double dt)
    {
        if (!Live)
            return;
        using var _ = Hitch.Time(Hitch.Phase.Force);
        var f = _instance;
        var frame = f._frame;
        // The frame object is reused, so it is cleared before use; buffered hits move into it and
        // the buffer empties.
        frame.Clear();
        frame.Hits.AddRange(f._hits);
        f._hits.Clear();
        var v = f.Player?.Invoke();
        if (v != null)
        {
            var fl = v.Flags;
            frame.EngineOn = (fl & VehicleFlags.EngineOn) != 0;
            frame.Cranking = (fl & VehicleFlags.StarterCranking) != 0;
            frame.Airborne = (fl & VehicleFlags.Airborne) != 0;
            frame.Rpm = v.Engine.Rpm;
            float mph = v.Engine.Speedo;
            // Speed is capped at 165 mph; the surface is 0 when stationary or reversing, otherwise
            // the vehicle's surface plus one.
            frame.Mph = MathF.Min(mph, 165f);
            frame.Surface = mph > 0 ? v.Surface + 1 : 0;
            frame.FlatFrontRight = v.FrontRight.Blown;
            frame.FlatFrontLeft = v.FrontLeft.Blown;
            frame.FlatRearRight = v.RearRight.Blown;
            frame.FlatRearLeft = v.RearLeft.Blown;
            var arm = v.Armory;
            if (arm != null)
            {
                // Weapon changes are only judged against the same armory, so the first frame or a
                // vehicle switch gives no cycle or link pulse.
                if (arm == f._arm)
                {
                    frame.Cycle = arm.Selected != f._selected && arm.Selected >= 0;
                    // Link fires when the group grows; unlink only when it empties from a
                    // non-empty group.
                    frame.Link = arm.Group.Count > f._group;
                    frame.Unlink = arm.Group.Count == 0 && f._group > 0;
                }
                f._arm = arm;
                f._selected = arm.Selected;
                f._group = arm.Group.Count;
                if (events != null)
                    for (int i = System.Math.Max(from, 0); i < events.Count; i++)
                        if (events[i] is ShotFired s && s.Shooter == v)
                        {
                            int slot = arm.Weapons.IndexOf(s.Weapon);
                            if (slot >= 0)
                                frame.Shots.Add(new WeaponShot(System.Math.Min(slot, 5), s.Weapon.Def.Class, s.Weapon.Def.Tier, s.Weapon.Def.Rate));
                        }
            }
        }
        f._model.Frame(frame, dt);

        // The enhanced layer runs after the force model so it reads the same frame, including its
        // shots.
        if (Mode == RumbleMode.Enhanced)
            f.StepEnhanced(frame, dt);
    }

    /// <summary>
    /// The enhanced layer's frame: engine, nitro, handbrake, gear and the shots, from the same
    /// frame facts plus the player's vehicle.
    /// </summary>
    private void StepEnhanced(ForceFrame f, double dt)
    {
        var e = _events;
        e.Clear();
        var v = Player?.Invoke();
        if (v != null)
        {
            e.EngineOn = f.EngineOn;
            e.Cranking = f.Cranking;
            e.Nitro = (v.Flags & VehicleFlags.Nitro) != 0;
            e.Handbrake = v.Handbrake > 0;
            e.Gear = v.Engine.Gear;
            e.Rpm = f.Rpm;
            e.Shots.AddRange(f.Shots);
        }
        var (hum, focus) = _enhanced.Step(e, dt);
        _mix.SetExtra(hum, focus);
    }
    private readonly EnhancedRumble _enhanced = new();
    private readonly RumbleEvents _events = new();

    private readonly ForceFrame _frame = new();
    private readonly System.Collections.Generic.List<(int Part, int Damage)> _hits = new();
    private RumbleEngine _engine;
    private ThrottledRumble _throttle;
    private RumbleMix _mix;
    private ForceModel _model;
    private Armory _arm;
    private int _selected = -1, _group;
    private static bool _enabled = true;
    private static RumbleMode _mode = RumbleMode.Force;
    private static int _strength = 100;
}
