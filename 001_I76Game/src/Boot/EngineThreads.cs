namespace I76.Game.Boot
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using Godot;

    /// <summary>
    /// The game's own threads, and how the quit waits for them.
    /// </summary>
    /// <remarks>
    /// QuitWhenDone quits once the kept threads are done, waiting at most
    /// <see cref="QuitWaitMs"/>. DrainAtExit runs as the tree is torn down:
    /// it joins the threads that are still alive while serving the rendering
    /// server, and if any are still alive after its limit it ends the process
    /// before the engine's teardown.
    /// </remarks>
    public static class EngineThreads
    {
        /// <summary>How long a quit waits for the game's threads.</summary>
        public const int QuitWaitMs = 20000;

        /// <summary>
        /// Also used as the lock for itself; entries are pruned only when a thread is started.
        /// </summary>
        private static readonly List<Thread> Running = new();
        /// <summary>
        /// Volatile because it is read from the game's threads, while it is set on the main thread.
        /// </summary>
        private static volatile bool _quitting;
        /// <summary>
        /// Touched only by QuitWhenDone, which runs on the main thread.
        /// </summary>
        private static bool _quitPending;

        public static bool Quitting => _quitting;

        /// <summary>
        /// Starts a thread of the game's, kept so that <see cref="Busy"/> can
        /// say whether any of them is still running.
        /// </summary>
        public static void Start(Thread thread)
        {
            lock (Running)
            {
                // Dead threads are dropped here so that the list does not grow with each thread
                // started.
                Running.RemoveAll(t => !t.IsAlive);
                Running.Add(thread);
            }

            // Started outside the lock, yet already in the list, so Busy counts it from the start.
            thread.Start();
        }

        /// <summary>Whether any kept thread is still alive.</summary>
        public static bool Busy
        {
            get
            {
                lock (Running)
                {
                    return Running.Any(t => t.IsAlive);
                }
            }
        }

        /// <summary>
        /// Quits once the game's own threads are done, waiting frame by frame
        /// on <paramref name="tree"/> for at most <see cref="QuitWaitMs"/>.
        /// Only the first call starts the wait; later ones do nothing.
        /// </summary>
        public static async void QuitWhenDone(SceneTree tree, int code = 0)
        {
            // Set before the early return, so every call marks the quit even when the wait is
            // already under way.
            _quitting = true;
            if (_quitPending)
            {
                return;
            }

            _quitPending = true;
            var sw = Stopwatch.StartNew();
            bool waited = false;
            // Waits frame by frame and never blocks the main thread; after QuitWaitMs the quit
            // goes ahead even while threads are still running.
            while (Busy && sw.ElapsedMilliseconds < QuitWaitMs)
            {
                waited = true;
                await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            }

            if (waited)
            {
                GD.Print($"quit: waited {sw.ElapsedMilliseconds} ms for the threads making engine resources");
            }

            // Stored for the watchdog, which ends the process with this code if the teardown
            // hangs.
            ExitWatchdog.ExitCode = code;
            tree.Quit(code);
        }

        /// <summary>
        /// Waits, for at most <paramref name="limitMs"/>, for the game's
        /// threads that are still alive, and ends the process if any of them
        /// outlasts that.
        /// </summary>
        /// <remarks>
        /// <paramref name="code"/> is the status the process ends with then.
        /// </remarks>
        public static void DrainAtExit(int code, int limitMs = 3000)
        {
            // Joins happen on this thread, so no frames come while they run.
            _quitting = true; // the tree is being torn down; nothing waiting on its frames
            Thread[] waiting;
            lock (Running)
            {
                var running = new List<Thread>();
                foreach (Thread thread in Running.Where(static t => t.IsAlive))
                {
                    running.Add(thread);
                }

                // A snapshot taken under the lock, so that the joins below run without holding it.
                waiting = running.ToArray();
            }

            if (waiting.Length == 0)
            {
                return; // nothing of the game's holds anything back
            }

            var sw = Stopwatch.StartNew();

            // A thread still making a resource may wait for the rendering
            // server; syncing it while waiting lets such a thread finish,
            // within the budget.
            foreach (var thread in waiting)
            {
                // The budget covers all the threads together: once it is spent, each remaining
                // thread gets a single 5 ms join.
                while (!thread.Join(5) && sw.ElapsedMilliseconds < limitMs)
                {
                    // Lets a thread blocked on the rendering server move on while this thread
                    // waits.
                    RenderingServer.ForceSync();
                }
            }

            var stuck = waiting.Where(static t => t.IsAlive).Select(static t => t.Name).ToList();
            if (stuck.Count == 0)
            {
                return;
            }

            var error = Console.Error;
            // The output is flushed by hand because End skips the runtime's shutdown, and anything
            // still buffered would be lost.
            error.WriteLine($"quit: {string.Join(", ", stuck)} still making engine resources after {sw.ElapsedMilliseconds} ms; ending the process before the engine's teardown (exit code {code})");
            error.Flush();
            Console.Out.Flush();
            End(code);
        }

        /// <summary>
        /// Ends the process without the teardown the engine would do next.
        /// </summary>
        /// <remarks>
        /// On Windows the current process is terminated with the code; on
        /// macOS the system library's <c>_exit</c> is used; everywhere else
        /// libc's.
        /// </remarks>
        private static void End(int code)
        {
            if (OperatingSystem.IsWindows())
            {
                // The return stops execution here, so the POSIX exit below is never reached on
                // Windows.
                TerminateProcess(GetCurrentProcess(), (uint)code);
                return;
            }

            if (OperatingSystem.IsMacOS())
            {
                ExitMac(code);
                return;
            }

            // Any platform other than Windows and macOS lands here, and assumes libc.so.6 exists.
            ExitLinux(code);
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll")]
        private static extern bool TerminateProcess(IntPtr process, uint code);

        [DllImport("libc.so.6", EntryPoint = "_exit")]
        private static extern void ExitLinux(int status);

        [DllImport("/usr/lib/libSystem.B.dylib", EntryPoint = "_exit")]
        private static extern void ExitMac(int status);
    }
}
