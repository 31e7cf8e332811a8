/*
 * Runs a push-to-talk voice channel inside a Godot node. Each frame, _Process combines the key
 * state, the host's permission, the chosen microphone and an optional test wav to decide whether
 * to start, continue or stop a transmission. While it transmits, microphone capture is mixed down
 * to mono, or test samples are paced out, resampled to 8000 Hz and handed to VoiceSender, which
 * emits packets through Client.SendVoice. Incoming packets are filtered by the static mute list
 * and pushed into a VoiceReceiver. Playback then pulls 8 kHz frames per slot, applies radio
 * processing, upsamples them and feeds one generator player per talker. Chat commands edit the
 * same mute list that TellIgnored reports to the server.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using I76.Net;
using I76.Game.Shell;

namespace I76.Game.Net;

/// <summary>
/// The online CB voice channel. Hold the key to transmit the microphone to the other players; what they send is
/// played through radio-voice processing.
///
/// Release tail: a transmission closes shortly after the key comes up. While the key is up the capture is
/// cleared, so nothing is sent between transmissions. The microphone's input is opened only at the first
/// transmission, so a connection that never talks never touches the audio input, and after a longer idle
/// while it is closed again; the next transmission reopens it.
///
/// /cb on or off for this game; /mute NAME and /unmute NAME (or the host's /cbmute NAME and /cbunmute NAME, for
/// everyone) keep the talker off your ears entirely: their packets are never decoded, mixed or recorded.
///
/// Whether the CB is allowed at all comes from MeleeClient.CbAllowed; the host's mute works by player name.
/// </summary>
public partial class CbVoice : Node
{
    /// <summary>
    /// After this many seconds without a transmission, measured from _lastTx, the idle branch of
    /// _Process closes the microphone.
    /// </summary>
    public const double IdleCloseSeconds = 30;
    /// <summary>
    /// Each frame that wants to talk pushes _releaseAt this far ahead, so a transmission outlives
    /// the key by about 0.12 s.
    /// </summary>
    public const double ReleaseTail = 0.12;
    /// <summary>
    /// A transmission that runs past this length is stopped and _capped is set; _capped clears only
    /// while the key is up, so keeping the key held does not restart it.
    /// </summary>
    public const double MaxTalkSeconds = 28;
    const string MicBus = "CbMic";

    /// <summary>
    /// Static, so it is shared by every CbVoice instance and outlives any one of them. Names match
    /// case-insensitively; Receive checks it by NameOf(slot), and TellIgnored turns it into slot
    /// numbers.
    /// </summary>
    static readonly HashSet<string> Muted = new(StringComparer.OrdinalIgnoreCase);

    string? _micDevice; // Audio Control's "CB Microphone" pick; "" is None
    bool _held, _padHeld;
    bool _deniedSaid;
    /// <summary>
    /// TellIgnored re-evaluates the list at most every half second (_ignoreAt) and sends only when
    /// the computed key differs from _ignoreSent.
    /// </summary>
    double _ignoreAt;
    bool _ignoreAll;
    string? _ignoreSent;

    /// <summary>the voice test harness: a wav fed as the talker instead of the microphone, and a wav recording
    /// what is heard</summary>
    readonly string? _inputFile;
    readonly string? _recordFile;
    /// <summary>
    /// Test samples already resampled to 8000 Hz; _filePos is the next one to send.
    /// </summary>
    float[]? _fileSamples;
    int _filePos;
    /// <summary>
    /// -1 until the test is first ready; then it holds the _t of that frame, and _fileDelay is
    /// counted from there.
    /// </summary>
    double _fileStart = -1;
    /// <summary>
    /// Wall-clock seconds up to which file samples have been sent; 0 means pacing has not started.
    /// </summary>
    double _fileAcc;
    readonly double _fileDelay;
    readonly bool _pressHook;
    readonly bool _quitWhenDone;
    double _quitAt = -1;
    /// <summary>
    /// Mix-rate samples heard from remote talkers; _recordedAt holds the count at the last write,
    /// so unchanged recordings are not rewritten.
    /// </summary>
    readonly List<float> _record = new();
    int _recordedAt;

    readonly VoiceSender _sender = new();
    AudioStreamPlayer? _mic;
    AudioEffectCapture? _capture;
    VoiceResampler? _down;
    /// <summary>
    /// Reused output buffer for each PumpMic pass; it is cleared before each resample.
    /// </summary>
    readonly List<float> _pcm = new();
    /// <summary>
    /// Used by the MaxTalkSeconds cap and the screenshot delay, while _lastTx drives the idle
    /// close.
    /// </summary>
    double _txStart;
    double _lastTx;
    double _releaseAt;
    bool _capped;
    /// <summary>
    /// _noMicSaid is per instance; _noMicChosenSaid is static, so the "choose a microphone" notice
    /// appears once per process.
    /// </summary>
    bool _noMicSaid;
    static bool _noMicChosenSaid;

    readonly VoiceReceiver _rx = new();
    /// <summary>
    /// Playback state per remote slot, added by Receive at the first accepted packet from that
    /// slot.
    /// </summary>
    readonly Dictionary<int, Talker> _talkers = new();
    /// <summary>
    /// Slot -1 talker that plays this client's own squelch sounds; it is kept outside _talkers, so
    /// Talking never lists it.
    /// </summary>
    Talker? _local;
    float _mixRate;
    /// <summary>
    /// Accumulated process time; every timer except FeedFile's pacing runs on it.
    /// </summary>
    double _t;
    double _shotAt = -1;

    public required MeleeClient Client { get; init; }
    public required Func<int, string> NameOf { get; init; }
    public required Func<int, int> TeamOf { get; init; }
    /// <summary>
    /// Slot and name pairs, used to resolve typed names and to turn muted names into slots.
    /// </summary>
    public required Func<IEnumerable<(int Slot, string Name)>> Players { get; init; }
    public required Action<string> Say { get; init; }
    /// <summary>when set (the host's UI), /cbmute and /cbunmute drive it</summary>
    public Func<bool>? IsHost { get; init; }
    /// <summary>
    /// Takes a name and a mute flag (true mutes, false unmutes) and returns a message to show, or
    /// null.
    /// </summary>
    public Func<string, bool, string?>? HostMute { get; init; }
    /// <summary>the host's current mute list, for a bare /cbmute</summary>
    public Func<IReadOnlyList<string>>? HostMutedList { get; init; }
    /// <summary>gates talking. Missing = allowed.</summary>
    public Func<bool>? CanTalk { get; init; }

    /// <summary>
    /// Set in _Ready and cleared in _ExitTree only while it still points at this instance.
    /// </summary>
    public static CbVoice? Active { get; private set; }

    /// <summary>the CB is on for this game (toggled by the chat command)</summary>
    public bool Enabled { get; set; }
    public bool Transmitting { get; private set; }
    /// <summary>did this client ever press the key to talk</summary>
    public bool Used { get; private set; }
    /// <summary>the shared CB is off: nothing is sent or played</summary>
    public bool Off => !Client.CbAllowed;

    /// <summary>the audio input was opened at some point</summary>
    public static bool InputOpened { get; private set; }

    /// <summary>Somebody this client chose not to hear</summary>
    public bool IsMuted(string name) => Muted.Contains(name);

    /// <summary>the room displays: who is talking right now</summary>
    public IEnumerable<(string Name, int Team)> Talking =>
        _talkers.Values.Where(t => t.Slot >= 0 && _t - t.LastHeard < 0.5)
            .Select(t => (NameOf(t.Slot), TeamOf(t.Slot)));

    public CbVoice()
    {
        // The microphone and whether the CB starts on come from the settings; the voice test harness
        // from the environment: I76_CB_INPUT (wav to send), I76_CB_RECORD (wav of what is heard),
        // I76_CB_DELAY (seconds), I76_CB_PRESS=1 (hold the key), I76_CB_QUIT=1 (quit when done).
        var s = ShellSettings.Load();
        _micDevice = s.CbMic;
        Enabled = s.CbVoice;
        // Treats an empty environment variable the same as an unset one.
        string? Env(string name) => System.Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : null;
        _inputFile = Env("I76_CB_INPUT");
        _recordFile = Env("I76_CB_RECORD");
        // Parsed with the invariant culture, so "1.5" reads the same in every locale; a missing or
        // unparsable value gives 3 seconds.
        _fileDelay = double.TryParse(Env("I76_CB_DELAY"), System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 3;
        _pressHook = Env("I76_CB_PRESS") == "1";
        _quitWhenDone = Env("I76_CB_QUIT") == "1";
    }

    public override void _Ready()
    {
        Active = this;
        // Only reports whether the input would open; nothing is opened here.
        GD.Print(MicNames.OpensInput(_micDevice)
            ? "[cb] microphone: " + _micDevice + " (the audio input opens at the first talk)"
            : "[cb] microphone: none (the audio input is not opened)");
        _mixRate = AudioServer.GetMixRate();
        // Always keeps capture, sending and playback running while the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        if (_inputFile != null)
        {
            try
            {
                var (samples, rate) = WavIo.Read(File.ReadAllBytes(_inputFile));
                var down = new List<float>();
                // Converts the wav at its own rate down to the 8000 Hz rate the sender expects,
                // once at startup.
                new VoiceResampler(rate, 8000).Process(samples, down);
                _fileSamples = down.ToArray();
                GD.Print($"[cb] test input {_inputFile}: {_fileSamples.Length / 8000.0:0.0} s, sent {_fileDelay:0.#} s after joining");
            }
            catch (Exception e)
            {
                // On failure _fileSamples stays null, so testReady never becomes true.
                GD.PrintErr("[cb] test input " + _inputFile + ": " + e.Message);
            }
        }
    }

    public override void _ExitTree()
    {
        if (Active == this) Active = null;
        // Closes the microphone and flushes any recording that has not been written yet.
        StopMic();
        WriteRecord();
    }

    public override void _Input(InputEvent e)
    {
        // Only the Misc1 button of a standard pad counts, and a press is ignored while
        // Controls.Suspended is set.
        if (e is InputEventJoypadButton button && button.ButtonIndex == JoyButton.Misc1
            && GodotPads.IsStandard(button.Device))
            _padHeld = button.Pressed && !Controls.Suspended;
    }

    public override void _Notification(int what)
    {
        if (what == NotificationApplicationFocusOut)
        {
            // A key release missed while the window has no focus would otherwise leave _padHeld
            // set and keep the channel open.
            _held = false;
            _padHeld = false;
        }
    }

    public override void _Process(double delta)
    {
        _t += delta;
        bool joined = Client.State == ClientState.Joined;
        // The test input waits until the client has joined and the scoreboard lists at least two
        // players.
        bool testReady = _fileSamples != null && joined && (Client.Scores?.Players.Count ?? 0) >= 2;
        if (testReady && _fileStart < 0) _fileStart = _t;
        bool fileTalk = testReady && _t - _fileStart >= _fileDelay && _filePos < _fileSamples!.Length;
        // The press hook works in process time, not from the join: with the default delay of 3,
        // the key is held from 3 to 15 seconds of _t.
        _held = Controls.Down("POETRY") || _pressHook && joined && _t >= _fileDelay && _t < _fileDelay + 12;

        // A missing CanTalk counts as allowed.
        bool keyDown = (_held || _padHeld) && (CanTalk?.Invoke() ?? true);
        if (!keyDown) _capped = false;
        bool allowed = !Off && !Client.CbMuted;
        // The denial notice re-arms once neither the key nor the file is talking, so each new
        // press can announce it again.
        if (!keyDown && !fileTalk) _deniedSaid = false;
        else if (!allowed && Enabled && joined && !_deniedSaid)
        {
            _deniedSaid = true;
            Say(Off ? "CB is off in this game" : "CB: you are muted by the host");
        }

        // A source is either a chosen microphone (a non-empty name) or a ready test input.
        bool hasSource = _micDevice!.Length > 0 || testReady;
        if (keyDown && !hasSource && Enabled && allowed && joined && !_noMicChosenSaid)
        {
            _noMicChosenSaid = true;
            Say("CB: choose a CB Microphone in Audio Control to talk");
            GD.Print("[cb] key pressed with CB Microphone on None: notice shown, nothing opened");
        }

        bool talk = Enabled && allowed && joined && !_capped && hasSource && (keyDown || fileTalk);
        // Example: the key comes up at _t = 10.00, so _releaseAt is 10.12; frames up to 10.12 keep
        // talking unless permission, the join or the source is lost.
        if (talk) _releaseAt = _t + ReleaseTail;
        else if (Transmitting && _t < _releaseAt && Enabled && allowed && joined && hasSource) talk = true;

        if (keyDown && allowed && hasSource) Used = true;

        // The device list is queried only when a transmission is attempted, and the notice appears
        // once per instance.
        if (keyDown && hasSource && Enabled && allowed && joined && !testReady && !_noMicSaid && !HasMic())
        {
            _noMicSaid = true;
            Say("CB: no microphone found (check the system's input device, or CB Microphone in Audio Control)");
        }

        if (talk && !Transmitting) StartTalk(fileTalk);
        else if (!talk && Transmitting) StopTalk();

        if (Transmitting)
        {
            if (fileTalk) FeedFile();
            else PumpMic();
            // The cap is checked after the samples are fed, so the final chunk is still sent
            // before StopTalk flushes.
            if (_t - _txStart > MaxTalkSeconds)
            {
                _capped = true;
                Say("CB: you have been on the air a long time; let go of the key and press it again to go on");
                StopTalk();
            }
        }
        else if (_capture != null)
        {
            // Between transmissions the capture is emptied every frame, so stale audio cannot leak
            // into the next StartTalk.
            _capture.ClearBuffer();
            if (_t - _lastTx > IdleCloseSeconds) StopMic();
        }

        // Incoming packets are queued before the ignore list is sent and before playback pulls
        // frames.
        Receive();
        TellIgnored(joined);
        Playback();

        if (_quitAt >= 0 && _t > _quitAt)
        {
            _quitAt = -1;
            GetTree().Quit();
        }

        // Debug screenshot: taken once per instance, 1.5 s into a transmission, when I76_CB_SHOT
        // names a file.
        if (Transmitting && _shotAt < 0)
        {
            var shot = System.Environment.GetEnvironmentVariable("I76_CB_SHOT");
            if (!string.IsNullOrEmpty(shot) && _t - _txStart > 1.5)
            {
                _shotAt = _t;
                GetViewport().GetTexture().GetImage().SavePng(shot);
                GD.Print("[cb] saved " + shot);
            }
        }
    }

    /// <summary>
    /// With the CB disabled, it sends "ignore all" with no slots; otherwise it sends the sorted
    /// muted slots. Sorting makes the same set give the same key, such as "*" or "2,5", so an
    /// unchanged list is not resent.
    /// </summary>
    void TellIgnored(bool joined)
    {
        if (!joined || _t < _ignoreAt) return;
        _ignoreAt = _t + 0.5;
        bool all = !Enabled;
        var slots = all ? new List<int>()
            : Players().Where(p => Muted.Contains(p.Name)).Select(p => p.Slot).Order().ToList();
        var key = (all ? "*" : "") + string.Join(",", slots);
        if (key == _ignoreSent) return;
        _ignoreSent = key;
        Client.SendVoiceIgnore(all, slots);
    }

    /// <summary>
    /// Any exception from the audio server counts as no input device.
    /// </summary>
    static bool HasMic()
    {
        try
        {
            return AudioServer.GetInputDeviceList().Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Starts a transmission: the file path skips opening the microphone. Any capture buffered
    /// before the press is dropped, and a fresh mix-rate to 8000 Hz resampler carries no state from
    /// the last transmission. Local(true) plays the squelch-open sound.
    /// </summary>
    void StartTalk(bool fromFile)
    {
        Transmitting = true;
        _txStart = _t;
        _pcm.Clear();
        if (!fromFile) OpenMic();
        _capture?.ClearBuffer();
        _down = new VoiceResampler((int)_mixRate, 8000);
        Local(true);
        GD.Print("[cb] transmitting");
    }

    /// <summary>
    /// VoiceSender.End flushes what is left as packets; _lastTx starts the idle-close timer.
    /// </summary>
    void StopTalk()
    {
        Transmitting = false;
        _lastTx = _t;
        _sender.End(p => Client.SendVoice(ref p));
        Local(false);
        GD.Print("[cb] stopped transmitting");
    }

    /// <summary>
    /// Returns at once when the microphone is already open or the chosen device should not open the
    /// input. The bus is created once and muted, so the microphone is not heard locally; its
    /// capture effect holds 0.5 s and is read back as effect 0. Errors from setting enable_input
    /// are ignored.
    /// </summary>
    void OpenMic()
    {
        if (_mic != null || !MicNames.OpensInput(_micDevice)) return;
        InputOpened = true;
        try
        {
            ProjectSettings.SetSetting("audio/driver/enable_input", true);
        }
        catch
        {
        }
        GD.Print("[cb] opening the audio input: " + _micDevice);
        int bus = AudioServer.GetBusIndex(MicBus);
        if (bus < 0)
        {
            AudioServer.AddBus();
            bus = AudioServer.BusCount - 1;
            AudioServer.SetBusName(bus, MicBus);
            AudioServer.SetBusMute(bus, true);
            AudioServer.AddBusEffect(bus, new AudioEffectCapture { BufferLength = 0.5f });
        }
        _capture = AudioServer.GetBusEffect(bus, 0) as AudioEffectCapture;
        AudioServer.InputDevice = _micDevice;
        _mic = new AudioStreamPlayer
        {
            Name = MicBus,
            Stream = new AudioStreamMicrophone(),
            Bus = MicBus,
            ProcessMode = ProcessModeEnum.Always,
        };
        AddChild(_mic);
        _mic.Play();
    }

    /// <summary>
    /// Applies a new device choice: an empty name closes the input, and the same name does nothing.
    /// With the microphone closed only the stored name changes, and OpenMic uses it later; with it
    /// open, the player restarts and the capture is cleared, so audio from the old device is
    /// dropped.
    /// </summary>
    public void ApplyMic(string device)
    {
        if (device == _micDevice) return;
        _micDevice = device;
        if (device.Length == 0)
        {
            StopMic();
            GD.Print("[cb] audio input closed (CB Microphone: None)");
            return;
        }
        try
        {
            AudioServer.InputDevice = device;
        }
        catch
        {
        }
        if (_mic == null) return;
        _mic.Stop();
        _capture?.ClearBuffer();
        _mic.Play();
    }

    /// <summary>
    /// Releases the player node and the capture reference, so the next OpenMic builds them anew
    /// while reusing the existing bus.
    /// </summary>
    void StopMic()
    {
        if (_mic == null) return;
        _mic.Stop();
        _mic.QueueFree();
        _mic = null;
        _capture?.ClearBuffer();
        _capture = null;
    }

    /// <summary>
    /// Averages the two channels of each captured frame, so (0.4, 0.2) becomes 0.3. It then
    /// resamples to 8000 Hz and feeds the sender, which sends each finished packet through the
    /// callback.
    /// </summary>
    void PumpMic()
    {
        if (_capture == null || _down == null) return;
        int frames = _capture.GetFramesAvailable();
        if (frames <= 0) return;
        var stereo = _capture.GetBuffer(frames);
        var mono = new float[stereo.Length];
        for (int i = 0; i < mono.Length; i++)
            mono[i] = (stereo[i].X + stereo[i].Y) * 0.5f;
        _pcm.Clear();
        _down.Process(mono, _pcm);
        _sender.Feed(CollectionsMarshal.AsSpan(_pcm), p => Client.SendVoice(ref p));
    }

    /// <summary>
    /// Paced by the wall clock at 8000 samples per second. Example: 0.05 s after _fileAcc, 400
    /// samples are due, and _fileAcc moves by 400/8000 = 0.05. Because _fileAcc advances only by
    /// what was sent, truncated fractions carry into later frames; the count is capped at the
    /// samples left. After the last sample, a quit is scheduled 8 s later if requested.
    /// </summary>
    void FeedFile()
    {
        double now = Time.GetTicksMsec() / 1000.0;
        if (_fileAcc == 0) _fileAcc = now;
        int n = Math.Min((int)((now - _fileAcc) * 8000), _fileSamples!.Length - _filePos);
        if (n <= 0) return;
        _fileAcc += n / 8000.0;
        _sender.Feed(_fileSamples.AsSpan(_filePos, n), p => Client.SendVoice(ref p));
        _filePos += n;
        if (_filePos >= _fileSamples.Length)
        {
            GD.Print("[cb] test input sent");
            if (_quitWhenDone) _quitAt = _t + 8;
        }
    }

    void Receive()
    {
        // Drains the whole queue each frame. Packets that are disabled, off or muted are dropped
        // here, so they are never decoded or recorded.
        while (Client.VoiceIn.Count > 0)
        {
            var packet = Client.VoiceIn.Dequeue();
            if (Enabled && !Off && !Muted.Contains(NameOf(packet.Slot)))
            {
                _rx.Push(ref packet);
                if (!_talkers.ContainsKey(packet.Slot))
                    _talkers[packet.Slot] = MakeTalker(packet.Slot);
            }
        }
    }

    /// <summary>
    /// Each talker gets a 0.4 s generator on the "Voice" bus. The free frame count right after Play
    /// is stored as Capacity, so Playback can work out how many frames are still queued.
    /// </summary>
    Talker MakeTalker(int slot)
    {
        var talker = new Talker
        {
            Slot = slot,
            Up = new VoiceResampler(8000, (int)_mixRate),
            Radio = new RadioVoice(8000f),
        };
        var stream = new AudioStreamGenerator { MixRate = _mixRate, BufferLength = 0.4f };
        talker.Player = new AudioStreamPlayer
        {
            Name = slot >= 0 ? $"CbTalker{slot}" : "CbLocal",
            Stream = stream,
            Bus = "Voice",
            ProcessMode = ProcessModeEnum.Always,
        };
        AddChild(talker.Player);
        talker.Player.Play();
        talker.Playback = (AudioStreamGeneratorPlayback)talker.Player.GetStreamPlayback();
        talker.Capacity = talker.Playback.GetFramesAvailable();
        return talker;
    }

    void Enqueue(Talker t, ReadOnlySpan<float> s8, bool record)
    {
        // Capacity is a guess of six output samples per input sample, the ratio for a 48000 Hz mix
        // rate.
        var up = new List<float>(s8.Length * 6);
        t.Up.Process(s8, up);
        foreach (var s in up) t.Pending.Enqueue(s);
        // Only remote audio is recorded; the local squelch passes false.
        if (record && _recordFile != null) _record.AddRange(up);
    }

    /// <summary>
    /// Plays the local squelch-open or squelch-close sound, but only while the CB is enabled; the
    /// slot -1 talker is created on first use.
    /// </summary>
    void Local(bool open)
    {
        if (!Enabled) return;
        _local ??= MakeTalker(-1);
        Enqueue(_local, _local.Radio.Squelch(open), false);
    }

    void Playback()
    {
        bool started = false;
        var frame = new float[160];
        // Keeps about 90 ms queued in each generator, for example 4320 frames at 48000 Hz; queued
        // frames are Capacity minus the frames still free.
        int ahead = (int)(_mixRate * 0.09);
        // Iterates over a snapshot that includes the local talker when one exists.
        foreach (var t in _talkers.Values.Append(_local).OfType<Talker>().ToList())
        {
            while (t.Capacity - t.Playback.GetFramesAvailable() < ahead)
            {
                // A new 160-sample frame, 20 ms at 8 kHz, is pulled only once the talker's pending
                // samples have all been pushed.
                if (t.Pending.Count == 0 && t.Slot >= 0 && Enabled)
                {
                    switch (_rx.Pull((byte)t.Slot, frame, ref started))
                    {
                        case VoiceReceiver.PullKind.Frame:
                            t.LastHeard = _t;
                            // When the receiver reports the start of a transmission, the
                            // squelch-open burst is queued before the first voice frame.
                            if (started) Enqueue(t, t.Radio.Squelch(true), true);
                            t.Radio.Process(frame);
                            Enqueue(t, frame, true);
                            break;
                        case VoiceReceiver.PullKind.Ended:
                            Enqueue(t, t.Radio.Squelch(false), true);
                            // Each ended transmission rewrites the recording file, so it stays
                            // current during a test.
                            WriteRecord();
                            break;
                    }
                }
                if (t.Pending.Count == 0) break;
                // Samples are clamped to [-1, 1], duplicated to both channels and pushed in chunks
                // of up to 512.
                int n = Math.Min(t.Pending.Count, 512);
                var buffer = new Vector2[n];
                for (int i = 0; i < n; i++)
                {
                    float s = Math.Clamp(t.Pending.Dequeue(), -1f, 1f);
                    buffer[i] = new Vector2(s, s);
                }
                t.Playback.PushBuffer(buffer);
            }
        }
    }

    void WriteRecord()
    {
        // The whole recording is rewritten at the mix rate each time. With quit-when-done set, a
        // quit follows 2 s after more than 2 s of audio has been saved.
        if (_recordFile == null || _record.Count == _recordedAt) return;
        _recordedAt = _record.Count;
        try
        {
            File.WriteAllBytes(_recordFile, WavIo.Write(CollectionsMarshal.AsSpan(_record), (int)_mixRate));
            GD.Print($"[cb] recorded {_record.Count / _mixRate:0.0} s to {_recordFile}");
            if (_quitWhenDone && _record.Count > _mixRate * 2 && _quitAt < 0) _quitAt = _t + 2;
        }
        catch (Exception e)
        {
            GD.PrintErr("[cb] record: " + e.Message);
        }
    }

    /// <summary>
    /// "/cb on", "/cb off", "/mute NAME", "/unmute NAME", and on the host's client: "/cbmute NAME", "/cbunmute
    /// NAME" and a lone "/cbmute". True = consumed; a mute may still fail to find its player, which says so.
    /// </summary>
    public bool Command(string text)
    {
        // Splits off the command word only once, so "/mute  Big Joe" gives "/mute" and an argument
        // trimmed to "Big Joe".
        var parts = text.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        // Text without a leading slash is left for ordinary chat.
        if (parts.Length == 0 || !parts[0].StartsWith('/')) return false;
        var arg = parts.Length > 1 ? parts[1].Trim() : "";
        switch (parts[0].ToLowerInvariant())
        {
            // Any argument other than on or off only shows the status and help text; it changes
            // nothing.
            case "/cb":
                if (arg.Equals("on", StringComparison.OrdinalIgnoreCase)) Enabled = true;
                else if (arg.Equals("off", StringComparison.OrdinalIgnoreCase)) Enabled = false;
                else
                {
                    Say("CB voice is " + (Enabled ? "on" : "off") + " (/cb on, /cb off; "
                        + "/mute NAME, /unmute NAME; the host: /cbmute NAME, /cbunmute NAME)");
                    return true;
                }
                Say("CB voice " + (Enabled ? "on" : "off") + " for this game");
                return true;

            case "/cbmute":
            case "/cbunmute":
            {
                // True for /cbmute and false for /cbunmute, and passed to HostMute as its mute
                // flag.
                var everyone = parts[0].Equals("/cbmute", StringComparison.OrdinalIgnoreCase);
                if (IsHost?.Invoke() != true || HostMute == null)
                {
                    Say("CB: only the host can mute a player for everyone (/mute NAME mutes them for you)");
                    return true;
                }
                // Only a bare /cbmute lists the host's mutes; a bare /cbunmute passes an empty
                // name to HostMute.
                if (arg.Length == 0 && everyone)
                {
                    var list = HostMutedList?.Invoke() ?? [];
                    Say(list.Count == 0 ? "CB: nobody is muted for everyone (/cbmute NAME)"
                        : "CB: muted for everyone: " + string.Join(", ", list));
                    return true;
                }
                var err = HostMute(arg, everyone);
                if (err != null) Say(err);
                return true;
            }

            case "/mute":
            case "/unmute":
            {
                var on = parts[0].Equals("/mute", StringComparison.OrdinalIgnoreCase);
                // A bare /mute or /unmute lists this client's own mutes.
                if (arg.Length == 0)
                {
                    Say(Muted.Count == 0 ? "Nobody is muted (/mute NAME)"
                        : "Muted: " + string.Join(", ", Muted));
                    return true;
                }
                // The stored entry is the matched player name rather than the typed text; a null
                // result covers both no match and more than one.
                var hit = PickPlayer(arg);
                if (hit == null) Say("CB: no one called \"" + arg + "\" (or more than one)");
                else
                {
                    if (on) Muted.Add(hit);
                    else Muted.Remove(hit);
                    Say("CB: " + hit + (on ? " is muted" : " is not muted"));
                }
                return true;
            }
        }
        // Unknown slash commands are not consumed.
        return false;
    }

    string? PickPlayer(string typed) =>
        VoiceNames.Match(Players().Select(p => p.Name), typed);

    /// <summary>
    /// Playback state for one slot. Pending holds mix-rate samples waiting to be pushed; LastHeard
    /// starts at negative infinity, so a new talker does not show in Talking until a frame arrives.
    /// </summary>
    sealed class Talker
    {
        public AudioStreamPlayer Player = null!;
        public AudioStreamGeneratorPlayback Playback = null!;
        public int Capacity;
        public VoiceResampler Up = null!;
        public RadioVoice Radio = null!;
        public int Slot;
        public readonly Queue<float> Pending = new();
        public double LastHeard = double.NegativeInfinity;
    }
}
