/*
 * Drives the car sounds each frame from the simulation state. The player's horn and the wind loop
 * are held voices that start and stop with a condition. Horns from other cars, honks and drive-ons
 * reported by the world step, and non-looping sirens are one-shots, and a vehicle gets a new one
 * only when its previous one has stopped. Looping sirens are started and stopped only when an
 * entity's siren state changes. Every voice is a child of its car's node, so it follows the car in
 * 3D.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using I76.Formats.Audio;
using I76.Sim.Missions;
using I76.Sim.Vehicles;
using Godot;

namespace I76.Game.Sim;

public sealed class CarVoices
{
    private SimDriver _driver;

    private Voice3D _horn;

    private Voice3D _wind;

    private readonly Dictionary<Vehicle, Voice3D> _others = new Dictionary<Vehicle, Voice3D>();

    private readonly Dictionary<Vehicle, Voice3D> _sirens = new Dictionary<Vehicle, Voice3D>();

    private readonly Dictionary<Vehicle, Voice3D> _bumps = new Dictionary<Vehicle, Voice3D>();

    private readonly Dictionary<Entity, bool> _sirenWas = new Dictionary<Entity, bool>();

    /// <summary>
    /// Horn file names per engine number, so the lookup runs once per engine; a null result is
    /// cached too.
    /// </summary>
    private readonly Dictionary<int, string> _hornNames = new Dictionary<int, string>();

    /// <summary>
    /// Whether the siren file loops, found on first use and reused afterwards.
    /// </summary>
    private bool? _sirenLoops;

    public CarVoices(SimDriver d)
    {
        _driver = d;
    }

    /// <summary>
    /// Returns null when there is no audio system; otherwise resolves and memoises the engine's
    /// horn file.
    /// </summary>
    public string HornName(Vehicle v)
    {
        if (_driver.Audio == null)
        {
            return null;
        }
        if (!_hornNames.TryGetValue(v.EngineNumber, out var value))
        {
            _hornNames[v.EngineNumber] = (value = VehicleFactory.HornSound(_driver.Audio.Vfs, v.EngineNumber));
        }
        return value;
    }

    /// <summary>
    /// False for null and for objects Godot has already freed, so stale references after QueueFree
    /// count as absent.
    /// </summary>
    private static bool Live(Voice3D v)
    {
        if (v != null)
        {
            return GodotObject.IsInstanceValid(v);
        }
        return false;
    }

    /// <summary>
    /// A live voice is stopped and freed when it is no longer wanted or is attached to a different
    /// car than the current one, for example after the player changes cars. A looping voice is then
    /// started only if wanted, with a car and a file, and none is live.
    /// </summary>
    private void Held(ref Voice3D slot, bool want, CarNode car, string name, string file)
    {
        if (Live(slot) && (!want || slot.GetParent() != car))
        {
            slot.Stop();
            slot.QueueFree();
            Voice3D.Trace("stop " + name);
            slot = null;
        }
        if (want && car != null && !Live(slot) && file != null)
        {
            AudioStream audioStream = _driver.Audio?.Get(file, loop: true);
            if (audioStream != null)
            {
                slot = new Voice3D
                {
                    Name = name,
                    Stream = audioStream,
                    Autoplay = true
                };
                car.AddChild(slot);
                Voice3D.Trace($"start {name} ({file}, loop) on the player");
            }
        }
    }

    /// <summary>
    /// Skips the vehicle while its recorded voice in this dictionary is still live and playing, so
    /// one dictionary allows one sound at a time per vehicle. Nothing is recorded when the vehicle
    /// has no car node.
    /// </summary>
    private void Once(Dictionary<Vehicle, Voice3D> voices, Vehicle v, string file, string name)
    {
        if (file == null)
        {
            return;
        }
        AudioStream audioStream = _driver.Audio?.Get(file);
        if (audioStream != null && (!voices.TryGetValue(v, out var current) || !Live(current) || !current.Playing))
        {
            CarNode carNode = _driver.Cars.FirstOrDefault((CarNode c) => c.Sim == v);
            if (carNode != null)
            {
                Voice3D voice3D = Voice3D.OneShot(audioStream, 10f);
                voice3D.Name = name;
                carNode.AddChild(voice3D);
                voice3D.Start();
                voices[v] = voice3D;
                Voice3D.Trace($"start {name} ({file}) on {((carNode == _driver.Player) ? "the player" : "car " + v.NetId)}");
            }
        }
    }

    public void Frame()
    {
        CarNode player = _driver.Player;
        Vehicle sim = player?.Sim;
        // Requires flag bit 0x20 clear, controls not suspended, no held-input override, and either
        // a remote session or no cutscene, plus the honk key held.
        bool horn = sim != null && ((uint)sim.Flags & 0x20u) == 0 && !Controls.Suspended && _driver.InputHeld?.Invoke() != true && (_driver.Remote != null || !_driver.Session.Cutscene) && Controls.Down("HONK_HORN");
        Held(ref _horn, horn, player, "Horn", (horn && sim != null) ? HornName(sim) : null);
        bool wind = player != null && _driver.InCockpit?.Invoke() != true;
        Held(ref _wind, wind, player, "Wind", "adwind.wav");
        // Cars with flag 0x200000 set and 0x20 clear sound their horn; these share _others with AI
        // honks, so the two never overlap on one vehicle.
        foreach (CarNode car in _driver.Cars)
        {
            if (car != player && ((uint)car.Sim.Flags & 0x200020u) == 0x200000u)
            {
                Once(_others, car.Sim, HornName(car.Sim), "RemoteHorn");
            }
        }
        foreach (Vehicle honk in _driver.World.Step.Honks)
        {
            Once(_others, honk, HornName(honk), "AiHorn");
        }
        foreach (Vehicle driveOn in _driver.World.Step.DriveOns)
        {
            Once(_bumps, driveOn, "vvbo1.wav", "RampThump");
        }
        Sirens();
    }

    private void Sirens()
    {
        // Needs both the script entity list and the audio system; without either, no siren changes
        // are processed.
        if (!(_driver.Script?.Host.Entities is IReadOnlyList<Entity> readOnlyList) || _driver.Audio == null)
        {
            return;
        }
        bool sirenLoops = (_sirenLoops ?? (_sirenLoops = SoundFiles.Loops(_driver.Audio.Vfs, "aps2.wav"))) == true;
        foreach (Entity item in readOnlyList)
        {
            if (!(item.Vehicle is Vehicle v))
            {
                continue;
            }
            // A wrecked vehicle counts as siren off, so its siren stops when it is wrecked.
            bool flag = item.Siren && !v.Wreck;
            // Only transitions act; an entity not seen before counts as previously off, so a siren
            // that starts off does nothing.
            if (flag == _sirenWas.GetValueOrDefault(item))
            {
                continue;
            }
            // Recorded before the stream and car lookups, so if either fails the start is not
            // retried until the state flips off and on again.
            _sirenWas[item] = flag;
            if (!flag)
            {
                if (_sirens.Remove(v, out var value) && Live(value))
                {
                    value.Stop();
                    value.QueueFree();
                    Voice3D.Trace("stop Siren on " + item.Name);
                }
                continue;
            }
            // A non-looping siren file is played as a one-shot and is not repeated.
            if (!sirenLoops)
            {
                Once(_sirens, v, "aps2.wav", "Siren");
                continue;
            }
            AudioStream audioStream = _driver.Audio.Get("aps2.wav", loop: true);
            if (audioStream == null)
            {
                continue;
            }
            CarNode carNode = _driver.Cars.FirstOrDefault((CarNode c) => c.Sim == v);
            if (carNode != null)
            {
                // Any earlier siren voice for the vehicle is freed before the looping one replaces
                // it.
                if (_sirens.Remove(v, out var value2) && Live(value2))
                {
                    value2.Stop();
                    value2.QueueFree();
                }
                Voice3D voice3D = Voice3D.OneShot(audioStream, "aps2.wav", _driver.Audio.Limits("aps2.wav"), 10f);
                voice3D.Name = "Siren";
                carNode.AddChild(voice3D);
                Voice3D.Trace("start Siren (aps2.wav, loop) on " + item.Name);
                voice3D.Start();
                _sirens[v] = voice3D;
            }
        }
    }
}
