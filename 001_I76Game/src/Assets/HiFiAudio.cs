using System.Collections.Generic;
using System.Diagnostics;
using I76.Formats.Audio;
using I76.Formats.Installers;
using Godot;

namespace I76.Game.Assets
{
    /// <summary>
    /// Hi-fi audio, read from an audio pack the HD Pack Installer downloaded -
    /// an `i76-hifi-audio*.zip` next to the game, or an extracted folder.
    ///
    /// The pack is opened once, the first time it is needed.
    /// </summary>
    public static partial class HiFiAudio
    {
        static readonly object Gate = new();

        static AudioPack? _pack;
        /// <summary>
        /// Volatile so the unlocked read in Probe sees the flag another thread set under the lock.
        /// </summary>
        static volatile bool _probed;

        /// <summary>
        /// Running totals for the trace line only; updated without the lock, so concurrent loads
        /// may miscount.
        /// </summary>
        static int     _loaded;
        static long    _bytes;
        static long    _ticks;

        // `I76_SND_TRACE=1` adds one line per look-up.
        static readonly bool Tracing = System.Environment.GetEnvironmentVariable("I76_SND_TRACE") == "1";

        /// <summary>The pack the game would use; opens it the first time asked.</summary>
        public static AudioPack? Pack
        {
            get
            {
                Probe();
                return _pack;
            }
        }

        /// <summary>Whether a pack is there to be used.</summary>
        public static bool Installed => Pack != null;

        /// <summary>What the options screen says: the pack's own label, or what it is.</summary>
        public static string? Label
        {
            get
            {
                var pack = Pack;
                return pack == null ? null : pack.Info?.ToString() ?? "folder";
            }
        }

        /// <summary>
        /// Whether the pack is to be used at all.
        /// </summary>
        public static bool Enabled { get; set; } = true;

        // =====================================================================
        //  THE PACK
        // =====================================================================

        /// <summary>
        /// Opens the pack once, the first time it is needed.
        /// </summary>
        public static void Probe()
        {
            // Fast path with no lock once probed; the check is repeated under the lock so
            // ProbeOnce runs at most once.
            if (_probed)
            {
                return;
            }

            lock (Gate)
            {
                if (_probed)
                {
                    return;
                }

                ProbeOnce();
                // Set only after ProbeOnce returns; if it throws something other than an I/O or
                // access error, the flag stays false and the next call probes again.
                _probed = true;
            }
        }

        static void ProbeOnce()
        {
            var timer = Stopwatch.StartNew();

            string? fromEnv = System.Environment.GetEnvironmentVariable("I76_SND_DIR");
            string toUser = ProjectSettings.GlobalizePath("user://snd/");
            try
            {
                // The pack env var first, for a test to aim at a pack wherever it
                // is - and then user://snd/, left over from when the pack arrived
                // already extracted.
                if (fromEnv != null && fromEnv.Length > 0 && System.IO.Directory.Exists(fromEnv))
                {
                    _pack = AudioPack.FromFolder(fromEnv);
                }
                else if (System.IO.Directory.Exists(toUser)
                    && System.Linq.Enumerable.Any(System.IO.Directory.EnumerateFileSystemEntries(toUser)))
                {
                    _pack = AudioPack.FromFolder(toUser);
                }
                else
                {
                    string above = ExtractionPlaces.AppFolder(OS.GetExecutablePath());
                    _pack = AudioPackFinder.Newest(
                        new[] { above, ProjectSettings.GlobalizePath("user://") },
                        w => GD.PushWarning("HiFi Audio: " + w));
                }
            }
            catch (System.Exception ex) when (
                ex is System.IO.IOException || ex is System.UnauthorizedAccessException)
            {
                GD.PushWarning("HiFi Audio: " + ex.Message);
                _pack = null;
            }

            // A pack with no entries is no pack: nothing it would ever answer.
            if (_pack is { Count: 0 })
            {
                _pack.Dispose();
                _pack = null;
            }

            if (_pack == null)
            {
                GD.Print("HiFi Audio: none (no I76_SND_DIR, user://snd/ or i76-hifi-audio*.zip)");
                return;
            }

            var info = _pack.Info;
            GD.Print($"HiFi Audio: {_pack.Origin} "
                + $"({(info is null ? "no pack.json" : $"{info}, engine {info.Engine}, count {info.Count}")}; "
                + $"{_pack.Count} files, {_pack.MovieCount} of them movies, {timer.ElapsedMilliseconds} ms)");
            // Compares version strings through AudioPack.Compare, so for example a pack asking for
            // "1.2" warns here; it is still used.
            if (info != null && info.Engine is { Length: > 0 } engine
                && AudioPack.Compare(info.Engine, "1.1") > 0)
            {
                GD.PushWarning("HiFi Audio: the pack needs engine " + info.Engine + ", this is 1.1");
            }
        }

        // =====================================================================
        //  READING THEM
        // =====================================================================

        /// <summary>
        /// The pack's music track, as a stream Godot can play, or null when the
        /// pack is off, missing, or has no entry for this track (the caller then
        /// plays the original, unchanged).
        /// </summary>
        public static AudioStream? Load(string name, bool nitro, bool loop, double? originalSeconds)
        {
            // Pack triggers the one-time probe, so the first music load can pay the cost of
            // opening the pack.
            if (!Enabled || Pack is not { } pack || pack.Entry(name, nitro) is not { } entry)
            {
                return null;
            }

            long start = Stopwatch.GetTimestamp();
            var opened = Open(pack, entry);
            if (opened is not { } result)
            {
                return null;
            }

            var (stream, info, bytes) = result;
            stream.Loop = loop;
            // The loop restarts from the very beginning of the hi-fi track, not from any offset
            // the original used.
            stream.LoopOffset = 0;

            if (originalSeconds is { } original
                && AudioPack.LengthDiffers(original, info.Seconds))
            {
                // Keyed by pack entry, not by track name, so two names sharing one entry warn only
                // once.
                string now = entry;

                // Every start re-reads the track: told once a session is enough.
                Tell(now, $"HiFi Audio: {entry} lasts {info.Seconds * 1000:0.#} ms, "
                    + $"the original {original * 1000:0.#} ms (used anyway)");
            }

            ++_loaded;
            _bytes += bytes;
            _ticks += Stopwatch.GetTimestamp() - start;

            if (Tracing)
            {
                GD.Print($"HiFi Audio: {name} <- {entry} ({info.Channels} ch, {info.Rate} Hz, "
                    + $"{info.Seconds:0.000} s{(loop ? ", loop" : "")}; {_loaded} loaded, "
                    + $"{_bytes / 1024} KB, {Stopwatch.GetElapsedTime(0, _ticks).TotalMilliseconds:0.0} ms)");
            }
            return stream;
        }

        /// <summary>A movie's own track, from the pack's movie entry, or null
        /// when the pack is off, missing, or has no such track.</summary>
        public static (AudioStreamOggVorbis, OggVorbisInfo, string)? LoadMovie(
            string file, bool nitro, double originalSeconds)
        {
            // Movies are not counted in the load totals and warn on every mismatch, not once per
            // run.
            if (!Enabled || Pack is not { } pack || pack.MovieEntry(file, nitro) is not { } entry)
            {
                return null;
            }

            if (Open(pack, entry) is not { } result)
            {
                return null;
            }

            var (stream, info, _) = result;
            // A movie track never loops, whatever it is paired with.
            stream.Loop = false;
            if (AudioPack.LengthDiffers(originalSeconds, info.Seconds))
            {
                GD.PushWarning($"HiFi Audio: {entry} lasts {info.Seconds * 1000:0.#} ms, "
                    + $"the movie's own track {originalSeconds * 1000:0.#} ms (used anyway)");
            }

            // The entry name is returned so the caller can report which file replaced the
            // soundtrack.
            return (stream, info, entry);
        }

        /// <summary>A pack entry as a playable stream, with its header facts and size; null when
        /// the entry can't be read or is no mono or stereo Ogg Vorbis stream.</summary>
        static (AudioStreamOggVorbis Stream, OggVorbisInfo Info, long Bytes)? Open(AudioPack pack, string entry)
        {
            var data = pack.ReadEntry(entry);
            if (data is null || OggVorbisInfo.Read(data) is not { } info)
            {
                GD.PushWarning($"HiFi Audio: {entry} is no Ogg Vorbis track the game can play");
                return null;
            }
            var stream = AudioStreamOggVorbis.LoadFromBuffer(data);
            return stream is null ? null : (stream, info, data.LongLength);
        }

        // Every entry told about, so each is said once per run.
        static readonly HashSet<string> _told = new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Once per entry per run.</summary>
        static void Tell(string entry, string line)
        {
            // Only the set access is locked; the warning is printed outside it so a slow log does
            // not hold the gate.
            lock (Gate)
            {
                if (!_told.Add(entry))
                {
                    return;
                }
            }
            GD.PushWarning(line);
        }
    }
}
