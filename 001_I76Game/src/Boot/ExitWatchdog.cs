namespace I76.Game.Boot
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Threading;
    using Godot;
    using Environment = System.Environment;

    /// <summary>
    /// Keeps a quit from leaving the process running: after 1.5 seconds the
    /// Wayland events thread is signalled every 250 ms so that a driver call
    /// waiting on it can return, and after 15 seconds the process ends here.
    /// </summary>
    /// <remarks>
    /// Hung off the scene tree's root so that it stays for every scene
    /// change. It also turns SIGTERM and the window's close request into the
    /// game's own quit, which waits for the game's threads first.
    /// </remarks>
    public partial class ExitWatchdog : Node
    {
        private const int NudgeAfterMs = 1500;
        private const int NudgeEveryMs = 250;
        private const int ExitAfterMs = 15000;
        /// <summary>
        /// The Linux number for the signal; tgkill takes the raw number.
        /// </summary>
        private const int SIGWINCH = 28;

        private static bool _added;
        private static PosixSignalRegistration? _winch;
        private static PosixSignalRegistration? _term;
        private static volatile bool _wayland;
        private static volatile bool _termRequested;
        private static int _watching;
        /// <summary>
        /// When the I76_EXIT_WATCHDOG variable is "0", no signal handlers are installed and the
        /// watch is not started at exit.
        /// </summary>
        private static bool _off;

        /// <summary>
        /// Per instance, so the SIGTERM quit is started only once from _Process.
        /// </summary>
        private bool _quitting;
        private static volatile int _exitCode;

        public static int ExitCode { get => _exitCode; set => _exitCode = value; }

        /// <summary>Hangs the watchdog on the scene tree; later calls do nothing.</summary>
        public static void Install(SceneTree tree)
        {
            if (_added)
            {
                return;
            }

            _added = true;
            _off = Environment.GetEnvironmentVariable("I76_EXIT_WATCHDOG") == "0";
            // Deferred, because the root may still be setting up its children when this is called.
            tree.Root.CallDeferred(
                Node.MethodName.AddChild,
                new ExitWatchdog { Name = "ExitWatchdog" });
        }

        public override void _Ready()
        {
            // Runs through a terminating quit, which pauses the tree.
            ProcessMode = ProcessModeEnum.Always;

            // The close request is handled in _Notification rather than
            // quitting straight away.
            GetTree().AutoAcceptQuit = false;

            if (_off)
            {
                return;
            }

            // A signal is only delivered to the Wayland events thread without
            // the process's default action once a handler exists for it.
            if (OperatingSystem.IsLinux() && DisplayServer.GetName() == "Wayland")
            {
                try
                {
                    _winch = PosixSignalRegistration.Create(
                        PosixSignal.SIGWINCH,
                        static _ => { });
                    _wayland = true;
                }
                catch (Exception e)
                {
                    GD.PushWarning("exit watchdog: no SIGWINCH handler (" + e.Message + ")");
                }
            }

            // SIGTERM only requests the quit: the request is looked for
            // between frames rather than acted on inside the handler.
            try
            {
                _term = PosixSignalRegistration.Create(
                    PosixSignal.SIGTERM,
                    ctx =>
                    {
                        ctx.Cancel = true; // the default action is the exit
                        if (_termRequested)
                        {
                            return; // a second one changes nothing
                        }

                        _termRequested = true;
                        // Set before StartWatch so that the watch thread ends the process with
                        // this code.
                        ExitCode = 143;
                        // 128 + SIGTERM. The watch starts with the request
                        // rather than when the quit is acted on, so the
                        // process still ends if no frame comes around for it.
                        StartWatch();
                    });
            }
            catch (Exception e)
            {
                GD.PushWarning("exit watchdog: no SIGTERM handler (" + e.Message + ")");
            }
        }

        public override void _Process(double delta)
        {
            // The handler runs on a thread of its own, so the quit is started here on the main
            // thread.
            if (_termRequested && !_quitting)
            {
                _quitting = true;
                GD.Print("exit watchdog: SIGTERM, quitting");
                EngineThreads.QuitWhenDone(GetTree(), 143);
            }
        }

        public override void _Notification(int what)
        {
            // QuitWhenDone rather than quitting straight away, so that the
            // game's own threads are waited for.
            if (what == (int)NotificationWMCloseRequest)
            {
                EngineThreads.QuitWhenDone(GetTree());
            }
        }

        public override void _ExitTree()
        {
            // The game's own threads are waited for before the engine tears
            // the rendering server down underneath them.
            EngineThreads.DrainAtExit(ExitCode);

            if (!_off)
            {
                StartWatch();
            }
        }

        /// <summary>
        /// Starts the watch thread, once; never on macOS.
        /// </summary>
        private static void StartWatch()
        {
            if (OperatingSystem.IsMacOS())
            {
                return;
            }

            // SIGTERM and _ExitTree can both arrive here; the exchange lets only the first start
            // the thread.
            if (Interlocked.Exchange(ref _watching, 1) != 0)
            {
                return;
            }

            // A background thread, so it does not hold the process open itself.
            new Thread(Watch) { IsBackground = true, Name = "I76 exit watchdog" }.Start();
        }

        private static void Watch()
        {
            var sw = Stopwatch.StartNew();
            Thread.Sleep(NudgeAfterMs);
            bool nudging = false;
            // The whole budget counts from the start of the watch, so the first sleep uses part of
            // the 15000 ms too.
            while (sw.ElapsedMilliseconds < ExitAfterMs)
            {
                if (_wayland)
                {
                    // Looked up every pass: if the thread has gone, no signal
                    // is sent.
                    int? thread = FindThread("Wayland Events");
                    if (thread is int id)
                    {
                        if (!nudging)
                        {
                            Console.Error.WriteLine($"exit watchdog: the exit is held up {sw.ElapsedMilliseconds} ms; waking the Wayland events thread");
                        }

                        nudging = true;
                        // Sent to that one thread only; the handler registered in _Ready is what
                        // stops SIGWINCH from doing its default action.
                        tgkill(Environment.ProcessId, id, SIGWINCH);
                    }
                }

                Thread.Sleep(NudgeEveryMs);
            }

            Console.Error.WriteLine($"exit watchdog: still not out after {ExitAfterMs} ms; ending the process (exit code {ExitCode})");
            // Only ever reached on Linux, since StartWatch returns on macOS and the /proc and
            // tgkill calls are Linux-only.
            ExitLinux(ExitCode);
        }

        /// <summary>
        /// The native thread named <paramref name="name"/> in this process,
        /// read from each thread's comm.
        /// </summary>
        private static int? FindThread(string name)
        {
            try
            {
                foreach (var dir in Directory.EnumerateDirectories("/proc/self/task"))
                {
                    // comm ends with a newline, which is stripped before the comparison; the
                    // directory name is the native thread id.
                    if (File.ReadAllText(Path.Combine(dir, "comm")).TrimEnd('\n') == name
                        && int.TryParse(Path.GetFileName(dir), out int id))
                    {
                        return id;
                    }
                }
            }
            catch (Exception)
            {
                // /proc unavailable: no signal, and the end in Watch still holds
            }

            return null;
        }

        [DllImport("libc.so.6", EntryPoint = "tgkill", SetLastError = true)]
        private static extern int tgkill(int tgid, int tid, int sig);

        [DllImport("libc.so.6", EntryPoint = "_exit")]
        private static extern void ExitLinux(int status);
    }
}
