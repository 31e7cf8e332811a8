// Stand-in for the Godot 4 engine (not the engine's code): audio streams, players and buses. Players
// keep their streams and play nothing; a stream with a known length (WAV) runs out with the frames and
// fires Finished, others play on until stopped. Buses keep names, volumes, mutes and effects.
using System;
using System.Collections.Generic;

namespace Godot;

public partial class AudioStream : Resource
{
    public virtual double GetLength() => 0;
}

public partial class AudioStreamWav : AudioStream
{
    public enum FormatEnum : long { Format8Bits, Format16Bits, ImaAdpcm, Qoa }
    public enum LoopModeEnum : long { Disabled, Forward, PingPong, Backward }
    public byte[] Data { get; set; } = Array.Empty<byte>();
    public FormatEnum Format { get; set; }
    public LoopModeEnum LoopMode { get; set; }
    public int LoopBegin { get; set; }
    public int LoopEnd { get; set; }
    public int MixRate { get; set; } = 44100;
    public bool Stereo { get; set; }
    /// <summary>
    /// Counts two bytes per channel for Format16Bits and one for every other format, ImaAdpcm and
    /// Qoa included. Godot measures those compressed formats by their own encoding, so their
    /// lengths differ here. For example, 88200 bytes of 16-bit stereo at 44100 give 0.5 s.
    /// </summary>
    public override double GetLength()
    {
        int bytesPer = (Format == FormatEnum.Format16Bits ? 2 : 1) * (Stereo ? 2 : 1);
        return MixRate <= 0 ? 0 : Data.Length / (double)bytesPer / MixRate;
    }
}

public partial class AudioStreamMP3 : AudioStream
{
    /// <summary>
    /// MP3 and Ogg streams keep GetLength at 0 in this stub, so they play until stopped and never
    /// fire Finished; Godot reports their decoded length.
    /// </summary>
    public byte[] Data { get; set; } = Array.Empty<byte>();
    public bool Loop { get; set; }
    public double LoopOffset { get; set; }
}

public partial class AudioStreamOggVorbis : AudioStream
{
    public bool Loop { get; set; }
    public double LoopOffset { get; set; }
    internal byte[] Data = Array.Empty<byte>();
    public static AudioStreamOggVorbis LoadFromBuffer(byte[] streamData) => new() { Data = streamData ?? Array.Empty<byte>() };
    public static AudioStreamOggVorbis LoadFromFile(string path)
    {
        var p = ProjectSettings.GlobalizePath(path);
        return System.IO.File.Exists(p) ? LoadFromBuffer(System.IO.File.ReadAllBytes(p)) : null;
    }
}

public partial class AudioStreamMicrophone : AudioStream { }

public partial class AudioStreamGenerator : AudioStream
{
    public float MixRate { get; set; } = 44100;
    public float BufferLength { get; set; } = 0.5f;
}

public partial class AudioStreamPlayback : RefCounted { }

/// <summary>Takes frames up to its buffer's length; they drain as time passes.</summary>
public partial class AudioStreamGeneratorPlayback : AudioStreamPlayback
{
    internal readonly AudioStreamGenerator Gen;
    internal double Queued;
    internal AudioStreamGeneratorPlayback(AudioStreamGenerator gen) { Gen = gen; }
    int Capacity => (int)(Gen.MixRate * Gen.BufferLength);
    public int GetFramesAvailable() => Math.Max(0, Capacity - (int)Queued);
    public bool PushBuffer(Vector2[] frames) { if (GetFramesAvailable() < frames.Length) return false; Queued += frames.Length; return true; }
    public void ClearBuffer() => Queued = 0;
    internal void Drain(double delta) => Queued = Math.Max(0, Queued - delta * Gen.MixRate);
}

internal sealed class PlayerCore
{
    public AudioStream Stream;
    public bool Playing, Paused;
    public double Position;
    public AudioStreamPlayback Playback;
    public void Play(double from) { Playing = true; Position = from; Playback = Stream is AudioStreamGenerator g ? new AudioStreamGeneratorPlayback(g) : Playback ?? new AudioStreamPlayback(); }
    /// <summary>Advances; true when a stream with a length ran out.</summary>
    public bool Advance(double delta, float pitch)
    {
        if (!Playing || Paused) return false;
        Position += delta * pitch;
        (Playback as AudioStreamGeneratorPlayback)?.Drain(delta);
        double len = Stream?.GetLength() ?? 0;
        bool loops = Stream is AudioStreamWav { LoopMode: not AudioStreamWav.LoopModeEnum.Disabled };
        if (len <= 0 || Position < len) return false;
        // A looping WAV wraps to its start here. LoopBegin and LoopEnd go unused, and PingPong and
        // Backward act as Forward; Godot loops between LoopBegin and LoopEnd in the chosen
        // direction.
        if (loops) { Position %= len; return false; }
        Playing = false; Position = 0;
        return true;
    }
}

public partial class AudioStreamPlayer : Node
{
    public new class SignalName : Node.SignalName { public static readonly StringName Finished = "finished"; }
    internal readonly PlayerCore Core = new();
    public AudioStream Stream { get => Core.Stream; set { Core.Stream = value; Core.Playing = false; } }
    public float VolumeDb { get; set; }
    public float PitchScale { get; set; } = 1;
    public bool Autoplay { get; set; }
    public StringName Bus { get; set; } = "Master";
    public bool Playing { get => Core.Playing; set { if (value) Play(); else Stop(); } }
    public bool StreamPaused { get => Core.Paused; set => Core.Paused = value; }
    public event Action Finished { add => On(SignalName.Finished, value); remove => Off(SignalName.Finished, value); }
    public void Play(float fromPosition = 0) => Core.Play(fromPosition);
    public void Stop() => Core.Playing = false;
    public double GetPlaybackPosition() => Core.Position;
    public void Seek(float toPosition) => Core.Position = toPosition;
    public AudioStreamPlayback GetStreamPlayback() => Core.Playback;
    internal override void InternalProcess(double delta) { if (Core.Advance(delta, PitchScale)) EmitSignal(SignalName.Finished); }
    internal override void InternalReady() { if (Autoplay) Play(); }
}

public partial class AudioStreamPlayer3D : Node3D
{
    public new class SignalName : Node.SignalName { public static readonly StringName Finished = "finished"; }
    public enum AttenuationModelEnum : long { InverseDistance, InverseSquareDistance, Logarithmic, Disabled }
    public enum DopplerTrackingEnum : long { Disabled, IdleStep, PhysicsStep }
    internal readonly PlayerCore Core = new();
    public AudioStream Stream { get => Core.Stream; set { Core.Stream = value; Core.Playing = false; } }
    public float VolumeDb { get; set; }
    public float PitchScale { get; set; } = 1;
    public float UnitSize { get; set; } = 10;
    public float MaxDb { get; set; } = 3;
    public float MaxDistance { get; set; }
    public AttenuationModelEnum AttenuationModel { get; set; }
    public float AttenuationFilterCutoffHz { get; set; } = 5000;
    public float AttenuationFilterDb { get; set; } = -24;
    public float PanningStrength { get; set; } = 1;
    public DopplerTrackingEnum DopplerTracking { get; set; }
    public bool Autoplay { get; set; }
    public StringName Bus { get; set; } = "Master";
    public bool Playing { get => Core.Playing; set { if (value) Play(); else Stop(); } }
    public bool StreamPaused { get => Core.Paused; set => Core.Paused = value; }
    public event Action Finished { add => On(SignalName.Finished, value); remove => Off(SignalName.Finished, value); }
    public void Play(float fromPosition = 0) => Core.Play(fromPosition);
    public void Stop() => Core.Playing = false;
    public double GetPlaybackPosition() => Core.Position;
    public void Seek(float toPosition) => Core.Position = toPosition;
    public AudioStreamPlayback GetStreamPlayback() => Core.Playback;
    internal override void InternalProcess(double delta) { if (Core.Advance(delta, PitchScale)) EmitSignal(SignalName.Finished); }
    internal override void InternalReady() { if (Autoplay) Play(); }
}

public partial class AudioListener3D : Node3D
{
    bool _current;
    public void MakeCurrent() => _current = true;
    public bool IsCurrent() => _current;
}

public partial class AudioEffect : Resource { }
public partial class AudioEffectCapture : AudioEffect
{
    public float BufferLength { get; set; } = 0.1f;
    /// <summary>
    /// Capture never has frames here, while Godot returns the audio recorded on the bus.
    /// </summary>
    public int GetFramesAvailable() => 0;
    public Vector2[] GetBuffer(int frames) => Array.Empty<Vector2>();
    public void ClearBuffer() { }
}
public partial class AudioEffectHardLimiter : AudioEffect
{
    public float CeilingDb { get; set; } = -0.3f;
    public float PreGainDb { get; set; }
    public float Release { get; set; } = 0.1f;
}
public partial class AudioEffectFilter : AudioEffect
{
    public float CutoffHz { get; set; } = 2000;
    public float Gain { get; set; } = 1;
}
public partial class AudioEffectLowPassFilter : AudioEffectFilter { }
public partial class AudioEffectHighPassFilter : AudioEffectFilter { }
public partial class AudioEffectReverb : AudioEffect
{
    public float RoomSize { get; set; } = 0.8f;
    public float Damping { get; set; } = 0.5f;
    public float Spread { get; set; } = 1;
    public float Hipass { get; set; }
    public float Dry { get; set; } = 1;
    public float Wet { get; set; } = 0.5f;
    public float PredelayMsec { get; set; } = 150;
}

public static partial class AudioServer
{
    sealed class Bus
    {
        public string Name;
        public float Db;
        public bool Mute;
        public string Send = "Master";
        public readonly List<AudioEffect> Effects = new();
    }
    static readonly List<Bus> _buses = new() { new Bus { Name = "Master", Send = "" } };
    public static int BusCount { get => _buses.Count; set { while (_buses.Count < value) _buses.Add(new Bus { Name = "New Bus" }); while (_buses.Count > Math.Max(1, value)) _buses.RemoveAt(_buses.Count - 1); } }
    public static string InputDevice { get; set; } = "Default";
    public static void AddBus(int atPosition = -1) { var b = new Bus { Name = "New Bus" }; if (atPosition < 0 || atPosition >= _buses.Count) _buses.Add(b); else _buses.Insert(atPosition, b); }
    public static int GetBusIndex(StringName busName) => _buses.FindIndex(b => b.Name == busName);
    public static void SetBusName(int busIdx, string name) => _buses[busIdx].Name = name;
    public static void SetBusVolumeDb(int busIdx, float volumeDb) => _buses[busIdx].Db = volumeDb;
    public static float GetBusVolumeDb(int busIdx) => _buses[busIdx].Db;
    public static void SetBusMute(int busIdx, bool enable) => _buses[busIdx].Mute = enable;
    public static bool IsBusMute(int busIdx) => _buses[busIdx].Mute;
    public static void SetBusSend(int busIdx, StringName send) => _buses[busIdx].Send = send;
    public static void AddBusEffect(int busIdx, AudioEffect effect, int atPosition = -1)
    {
        var l = _buses[busIdx].Effects; if (atPosition < 0 || atPosition >= l.Count) l.Add(effect); else l.Insert(atPosition, effect);
    }
    public static AudioEffect GetBusEffect(int busIdx, int effectIdx) => _buses[busIdx].Effects[effectIdx];
    public static int GetBusEffectCount(int busIdx) => _buses[busIdx].Effects.Count;
    /// <summary>
    /// Always -200 dB here, while Godot reports the bus's measured peak.
    /// </summary>
    public static float GetBusPeakVolumeLeftDb(int busIdx, int channel) => -200;
    public static float GetBusPeakVolumeRightDb(int busIdx, int channel) => -200;
    /// <summary>
    /// Fixed values in this stub; Godot reports the real output mix rate, latency and time since
    /// the last mix.
    /// </summary>
    public static float GetMixRate() => 44100;
    public static double GetOutputLatency() => 0;
    public static double GetTimeSinceLastMix() => 0;
    public static string[] GetInputDeviceList() => new[] { "Default" };
}
