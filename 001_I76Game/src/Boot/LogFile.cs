using System;
using System.IO;
using System.Linq;
using Godot;

namespace I76.Game.Boot;

/// <summary>
/// The forced godot.log writer: --log, or I76_LOG in the environment, when the
/// engine's own file logging is off.
/// </summary>
public static partial class LogFile
{
    /// <summary>The log folder under Godot's user data directory.</summary>
    public const string LogDir = "user://logs";

    /// <summary>--log, or a non-empty I76_LOG other than "0" in the environment.</summary>
    public static bool Forced =>
        OS.GetCmdlineUserArgs().Contains("--log")
        || System.Environment.GetEnvironmentVariable("I76_LOG") is { Length: > 0 } v && v != "0";

    /// <summary>The project's file-logging setting: the engine already writes its own log.</summary>
    public static bool NativeOn =>
        (bool)ProjectSettings.GetSetting("debug/file_logging/enable_file_logging", false);

    /// <summary>Install the forced log writer unless the engine's own one is on.</summary>
    public static void InstallForced()
    {
        // Nothing is installed when the engine's own file logging is on, so two writers never hold
        // godot.log.
        if (!Forced || NativeOn) return;
        try { OS.AddLogger(new ForcedLogger()); }
        catch (Exception e) { GD.PrintErr($"--log: {e.Message}"); }
    }

    /// <summary>Writes every engine message to godot.log, keeping the two newest
    /// earlier logs; writes nothing when the file cannot be opened.</summary>
    public partial class ForcedLogger : Logger
    {
        private readonly StreamWriter _w;
        private readonly object _lock = new();

        public ForcedLogger()
        {
            string dir = ProjectSettings.GlobalizePath(LogDir);
            try
            {
                Directory.CreateDirectory(dir);
                string godot = Path.Combine(dir, "godot.log");
                // rotate the previous run before truncating this one
                if (File.Exists(godot))
                    File.Move(godot, Path.Combine(dir,
                        $"godot{DateTime.Now:yyyy-MM-ddTHH.mm.ss}.log"), overwrite: true);
                // The names carry a sortable timestamp, so descending name order is newest first;
                // after skipping two, older rotated logs are deleted, and the fresh godot.log
                // opens after this step.
                foreach (var old in new DirectoryInfo(dir).GetFiles("godot*.log")
                                        .OrderByDescending(f => f.Name).Skip(2))
                    old.Delete();
                // AutoFlush keeps everything written so far on disk if the process dies without
                // closing the writer.
                _w = new StreamWriter(godot, false) { AutoFlush = true };
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { _w = null; }
        }

        /// <summary>
        /// A null writer means the file could not be opened; messages are then dropped silently.
        /// </summary>
        public override void _LogMessage(string message, bool error)
        {
            if (_w == null) return;
            // Engine messages can come from several threads; the lock keeps lines whole, and a
            // missing newline is added.
            lock (_lock) _w.Write(message.EndsWith('\n') ? message : message + "\n");
        }

        public override void _LogError(string function, string file, int line, string code,
            string rationale, bool editorNotify, int errorType, Godot.Collections.Array<ScriptBacktrace> scriptBacktraces)
        {
            if (_w == null) return;
            // errorType 1 is a warning
            lock (_lock) _w.Write($"{(errorType == 1 ? "WARNING" : "ERROR")}: {(rationale.Length > 0 ? rationale : code)}\n" +
                                  $"   at: {function} ({file}:{line})\n");
        }
    }
}
