using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Godot;
using I76.Formats.Audio;
using I76.Formats.Vfs;
using I76.Game.Assets;
using I76.Game.Boot;
using I76.Game.Shell;

namespace I76.Game.Editor;

// The level editor's music: the install's own CD music tracks, played on one AudioStreamPlayer
// in shuffled order. It stops outright when the music setting is off, fades out when the
// playtest opens, and comes back when it closes.
public sealed partial class EditorMusic : Node
{
    // Static, so a fresh editor session opens on the track the last one left off at.
    private static bool _pausedForPlaytest;
    private static readonly Random Rand = new();
    private static int _lastTrack = -1;

    public required GameInstall Install { get; init; }
    public bool Available => _tracks.Count > 0;
    public bool Playing => _player is {Playing: true};
    public int Track { get; private set; }

    private readonly List<(string Path, int Track)> _tracks = [];
    private AudioStreamPlayer _player;
    private int _last = -1;
    private bool _fadedOut;

    // --- scene tree ---

    public override void _Ready()
    {
        // Tracks whose file can't be found are skipped. If none are left, Available is false and
        // Apply stays silent.
        for (var t = 2; t <= CdMusic.LastTrack(Install); t++)
            if (CdMusic.Path(Install, t) is { } path)
                _tracks.Add((path, t));
        // -1 when nothing was played yet or that track is gone. The shuffle then has no track to
        // avoid.
        _last = _tracks.FindIndex(x => x.Track == _lastTrack);
        // The editor's playlist goes first: any music carried over from the game is dropped.
        Shell.Shell.DropCarriedMusic(GetTree());
        // ProcessMode Always keeps the music playing while the tree is paused.
        _player = new AudioStreamPlayer {Name = "Music", Bus = "Music", VolumeDb = -8f,
            ProcessMode = ProcessModeEnum.Always};
        AddChild(_player);
        _player.Finished += Next;
        Apply();
    }

    // The editor-music setting off means silence until it's on again.
    public void Apply()
    {
        var s = ShellSettings.Load();
        Main.ApplyAudio(s);
        if (s.EditorMusic && s.Audio[0] >= 2 && _tracks.Count > 0)
            {if (!_player.Playing) Next();}
        else
        {
            if (_player.Playing) GD.Print("editor music: off");
            _player.Stop();
        }
    }

    // Shuffled, never the same track twice running. The stream reads the whole file up front.
    private void Next()
    {
        if (_player is null || !IsInsideTree() || _tracks.Count == 0) return;
        // _last moves even if the file then fails to load. The next pick then avoids that index
        // too.
        var i = _last = TrackShuffle.Next(_tracks.Count, _last, Rand);
        var (path, track) = _tracks[i];
        try
        {
            _player.Stream = new AudioStreamMP3 {Data = File.ReadAllBytes(path), Loop = false};
            _player.VolumeDb = -8f;                  // after fades: back from the playtest, the
                                                     // volume they left at is all wrong
            _player.Play(float.TryParse(OS.GetEnvironment("I76_EDITOR_MUSIC_SEEK"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var seek) ? seek : 0f);
            // Set only after Play, so a failed read keeps the previous track as the one to resume.
            Track = _lastTrack = track;
            GD.Print($"editor music: {(Install.IsNitro ? "nitro" : "i76")} track {track}"
                + (_pausedForPlaytest ? " (back from the playtest)" : "") + $" ({_tracks.Count} tracks)");
            // Cleared here, so the "back from the playtest" note prints once.
            _pausedForPlaytest = false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            GD.PrintErr($"editor music: {path}: {e.Message}");
        }
    }

    public bool FadeOut(double seconds)
    {
        var p = _player;
        if (p is null || !p.Playing) return false;
        _pausedForPlaytest = true;
        GD.Print($"editor music: fading out for the playtest (track {Track})");
        // Unhooked so a track that ends mid-fade can't start the next one. Resume re-hooks it only
        // after a fade, so Next is never subscribed twice.
        p.Finished -= Next;
        _fadedOut = true;
        // The tween keeps running while the tree is paused.
        var t = CreateTween().SetPauseMode(Tween.TweenPauseMode.Process);
        t.TweenProperty(p, "volume_db", -60.0, seconds);
        t.TweenCallback(Callable.From(p.Stop));
        return true;
    }

    public void Resume()
    {
        if (_player is null) return;                 // not ready yet: _Ready runs Apply itself
        // Before a fade, Resume just reapplies the setting.
        if (_fadedOut) { _player.Finished += Next; _fadedOut = false; }
        Apply();
    }

    public override void _ExitTree() => _player?.Stop();
}
