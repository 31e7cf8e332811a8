using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using I76.Formats.Audio;
using I76.Formats.Vfs;
using I76.Game.Assets;
using Godot;
using Environment = System.Environment;

namespace I76.Game.Shell.Garage3D;

/// <summary>The garage's radio: the installs' CD music tracks, shuffled, out of a 3D boombox
/// on the bench. A high-pass and low-pass filter on its own bus gives the thin little-speaker
/// sound; a reverb gives the garage a touch of echo and air. Below level 2 the bus is muted.</summary>
public sealed partial class GarageRadio : Node3D
{
    public required IReadOnlyList<GameInstall> Installs { get; init; }
    public required int Level { get; init; }

    private readonly List<(string Path, int Track, string Game)> _tracks = [];
    private readonly Random _rand = new();
    private int _last = -1;

    private AudioStreamPlayer3D _player = null!;
    /// <summary>Name of the bus the music plays through: "GarageRadio".</summary>
    public const string BusName = "GarageRadio";
    /// <summary>Number of tracks found in the installs.</summary>
    public int TrackCount => _tracks.Count;
    public string? Playing { get; private set; }

    // The garage's music bus: a thin high-pass cutting the low end, a low-pass
    // taking the harsh top, and a touch of reverb for the garage's air.
    /// <summary>High-pass cutoff (Hz): the thin speaker's low end rolls off here, cutting the
    /// warmth along with the boom.</summary>
    public const float HighPassHz = 150f;
    /// <summary>Low-pass cutoff (Hz): the harsh compressed top goes above here.</summary>
    public const float LowPassHz = 6500f;
    /// <summary>Reverb room size (0..1): small — a desk and a car, not an arena.</summary>
    public const float RoomSize = 0.55f;
    /// <summary>Reverb high-frequency damping (0..1): how fast the echo's treble rolls off.</summary>
    public const float Damping = 0.4f;
    /// <summary>Reverb send level (0..1): enough tail for the garage's air and air only.</summary>
    public const float Wet = 0.3f;
    /// <summary>Direct send level (0..1): the radio itself stays upfront.</summary>
    public const float Dry = 0.85f;
    public override void _Ready()
    {
        foreach (GameInstall install in Installs)
            for (int t = 2; t <= CdMusic.LastTrack(install); t++)
            {
                string? path = CdMusic.Path(install, t);
                // Track numbering starts at 2 in the loop above, so track 1 is never added.
                if (path != null) _tracks.Add((path, t, install.IsNitro ? "nitro" : "i76"));
            }
        // With no tracks, no bus or player is created, so _player stays null and Pause, _Process
        // and _ExitTree must keep their null checks.
        if (_tracks.Count == 0) return;

        EnsureBus();
        _player = new AudioStreamPlayer3D
        {
            Name = "Boombox", Bus = BusName, VolumeDb = 0,
            // Close range on the desk: 3D falloff so moving around the bench pans the sound,
            // but a small cell so the whole bench reads as one source.
            UnitSize = 8f, MaxDistance = 40f,
            AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.InverseDistance,
            PanningStrength = 0.8f, MaxDb = 0,
            ProcessMode = ProcessModeEnum.Always
        };
        AddChild(_player);
        // Hooking Finished before the first Next makes each finished track start the next, giving
        // endless shuffled play.
        _player.Finished += Next;
        Next();
    }

    /// <summary>Creates the GarageRadio bus with its filters and reverb if it is missing, then
    /// sets its volume from the level; below level 2 the bus is muted.</summary>
    private void EnsureBus()
    {
        int idx = AudioServer.GetBusIndex(BusName);
        if (idx < 0)
        {
            // AddBus appends, so the new bus is the last index; the name and effects must be set
            // on that index before anything routes to it.
            AudioServer.AddBus();                            // freshly created bus comes last
            idx = AudioServer.BusCount - 1;
            AudioServer.SetBusName(idx, BusName);
            // Filters run in insertion order: high-pass, then low-pass, then reverb, so the reverb
            // tail is built from the already thinned signal.
            AudioServer.SetBusSend(idx, "Master");
            // The garage radio's thin speaker: high-pass above the low end, low-pass below the
            // harsh top. A little reverb rounds it off without turning the garage into a gymnasium.
            AudioServer.AddBusEffect(idx, new AudioEffectHighPassFilter { CutoffHz = HighPassHz });
            AudioServer.AddBusEffect(idx, new AudioEffectLowPassFilter { CutoffHz = LowPassHz });
            AudioServer.AddBusEffect(idx, new AudioEffectReverb
            {
                RoomSize = RoomSize, Damping = Damping, Wet = Wet, Dry = Dry, Spread = 1f,
                PredelayMsec = 20f, Hipass = 0f
            });
        }
        AudioServer.SetBusMute(idx, Level < 2);
        // Maps level to gain at 2 dB per step around level 8: level 8 gives 0 dB, level 10 gives
        // +4 dB, level 2 gives -12 dB. Levels 0 and 1 are muted by the line above whatever this
        // value is.
        AudioServer.SetBusVolumeDb(idx, (Level - 8) * 2f);     // level 10 = 4 dB; mute wins below 2
    }
    private void Next()
    {
        // Finished can fire after the node leaves the tree; returning here keeps a removed radio
        // from loading another file.
        if (_tracks.Count == 0 || !IsInsideTree()) return;
        // _last is updated with the pick so the next shuffle call can avoid or weigh against the
        // track just played.
        int pick = _last = TrackShuffle.Next(_tracks.Count, _last, _rand);
        (string path, int track, string game) = _tracks[pick];
        try
        {
            _player.Stream = new AudioStreamMP3 { Data = File.ReadAllBytes(path), Loop = false };
            float seek = 0f;
            // A missing or unparsable seek variable leaves seek at 0, so playback starts at the
            // top; the invariant culture keeps "12.5" parsing the same on every locale.
            _ = float.TryParse(Environment.GetEnvironmentVariable("I76_GARAGE_MUSIC_SEEK"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out seek);
            _player.Play(seek);
            Playing = $"{game} track {track}";
            GD.Print(FormattableString.Invariant(
                $"garage radio: {Playing} ({_tracks.Count} tracks; bus {BusName}: high-pass {HighPassHz:0} Hz, low-pass {LowPassHz:0} Hz, reverb room {RoomSize} damping {Damping} wet {Wet})"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { GD.PrintErr($"garage radio: {path}: {e.Message}"); Playing = null; }
    }
    /// <summary>Opt-in via <c>I76_AUDIO_LOG=1</c>: every 30 frames, the GarageRadio bus's peak
    /// and volume, whether it is muted, and where the track is.</summary>
    public override void _Process(double delta)
    {
        // The variable is read every frame, so logging can be switched on while running; the
        // counter only advances when logging is on.
        if (_player is null || Environment.GetEnvironmentVariable("I76_AUDIO_LOG") != "1" || (++_frames % 30) != 0) return;
        int idx = AudioServer.GetBusIndex(BusName);
        GD.Print(FormattableString.Invariant(
            $"[audio] garage radio: bus peak {AudioServer.GetBusPeakVolumeLeftDb(idx, 0):0.0} / {AudioServer.GetBusPeakVolumeRightDb(idx, 0):0.0} dB, volume {AudioServer.GetBusVolumeDb(idx):0.0} dB, muted {AudioServer.IsBusMute(idx)}, playing {_player.Playing} at {_player.GetPlaybackPosition():0.0} s"));
    }
    private int _frames;
    /// <summary>Pause control: pauses or resumes the music stream.</summary>
    public void Pause(bool on) { if (_player is not null) _player.StreamPaused = on; }
    public override void _ExitTree() => _player?.Stop();
}
