using Godot;
using GAudio = I76.Formats.Audio;

namespace I76.Game.Assets;

/// <summary>A game's sounds as Godot streams: one install, one stream per name
/// (and per looping and audio path), converted once and kept. Also the per-sound
/// limits and volumes.</summary>
public sealed class AudioBank
{
	/// <summary>
	/// Null entries are cached too, so a missing or unconvertible sound is not read again on every
	/// request.
	/// </summary>
	private readonly Dictionary<string, AudioStream?> _cache;
	private readonly Dictionary<string, (int Pre, int Post)> _limits;

	public AudioBank(global::I76.Formats.Vfs.AssetVfs vfs)
	{
		Vfs = vfs;
		_cache = new Dictionary<string, AudioStream?>(System.StringComparer.OrdinalIgnoreCase);
		_limits = new Dictionary<string, (int, int)>(System.StringComparer.OrdinalIgnoreCase);
	}

	public global::I76.Formats.Vfs.AssetVfs Vfs { get; }

	public AudioStream? Get(string name, bool loop = false)
	{
		// The audio path is part of the key: flipping the setting between sessions in one process may not reuse another path's stream.
		var hifi = HiFiAudio.Enabled && HiFiAudio.Installed;
		// Example: "engine" looped with hi-fi on is stored as "engine#loop#hifi"; the lookup
		// ignores case.
		var key = name + (loop ? "#loop" : "") + (hifi ? "#hifi" : "");
		if (_cache.TryGetValue(key, out var s))
			return s;
		// The original PCM is always read first, so a sound missing from the game yields null even
		// when a hi-fi file exists.
		var pcm = GAudio.SoundFiles.Read(Vfs, name);
		if (pcm is null)
			s = null;
		else
		{
			// The hi-fi version of the sound when there is one, else the game's own PCM.
			s = hifi ? HiFiAudio.Load(name, Vfs.Install.IsNitro, loop, pcm.Seconds) : null;
			// Falls back when hi-fi is off or its Load returned null.
			s ??= ToStream(pcm, loop);
		}
		return _cache[key] = s;
	}

	/// <summary>Whether a stream replays itself.</summary>
	public static bool Loops(AudioStream s) => s switch
	{
		AudioStreamWav w => w.LoopMode != AudioStreamWav.LoopModeEnum.Disabled,
		AudioStreamOggVorbis v => v.Loop,
		_ => false,
	};

	/// <summary>(pre, post) limits for a sound, read once and kept.</summary>
	public (int Pre, int Post) Limits(string name)
		=> _limits.TryGetValue(name, out var l) ? l : _limits[name] = GAudio.SoundFiles.Limits(Vfs, name);

	/// <summary>Relative output level for one sound.</summary>
	public int Volume(string name) => GAudio.SoundFiles.Volume(Vfs, name);

	/// <summary>8- or 16-bit PCM to a Godot stream; <c>null</c> for any other width.
	/// <para>8-bit samples are unsigned in the files and signed in Godot, so a copy
	/// is flipped around the middle. A looping stream loops the whole sound; the
	/// loop end counts frames.</para></summary>
	public static AudioStreamWav? ToStream(GAudio.Pcm pcm, bool loop = false)
	{
		if (pcm.Bits is not (8 or 16))
			return null;
		var data = pcm.Data;
		if (pcm.Bits == 8)
		{
			// Cloned so the cached PCM buffer keeps its unsigned samples for any other caller.
			data = (byte[])data.Clone();
			for (var i = 0; i < data.Length; i++)
				data[i] ^= 128;
		}
		var stream = new AudioStreamWav
		{
			Data = data,
			Format = pcm.Bits == 8
				? AudioStreamWav.FormatEnum.Format8Bits
				: AudioStreamWav.FormatEnum.Format16Bits,
			MixRate = pcm.Rate,
			Stereo = pcm.Channels == 2,
		};
		if (loop)
		{
			stream.LoopMode = AudioStreamWav.LoopModeEnum.Forward;
			stream.LoopBegin = 0;
			// Frames, not bytes: 8000 bytes of 16-bit stereo is 8000 / 2 / 2 = 2000 frames.
			stream.LoopEnd = data.Length / (pcm.Bits / 8) / pcm.Channels;
		}
		return stream;
	}
}
