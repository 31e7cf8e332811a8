using Godot;
using I76.Formats.Audio;
using I76.Formats.Installers;
using I76.Formats.Shell;

namespace I76.Game.Assets;

/// <summary>
/// The HD packs the downloader put next to the game: 3D models and textures,
/// hi-fi audio.
///
/// They are discovered from both places the installer can write one: the game's
/// own user:// folder, and the one beside the executable.
/// </summary>
public static class HdPacks
{
    static readonly object Gate = new();
    static HdPackDiscovery? _found;

    /// <summary>
    /// The packs found by scanning the disk. Looked for the first time the game
    /// needs one, and scanned once - the zips are not listed again afterwards.
    /// </summary>
    public static HdPackDiscovery Found
    {
        get
        {
            // Read outside the lock first: once a scan is stored, later callers return it without
            // taking the gate.
            var found = _found;
            if (found != null)
            {
                return found;
            }

            lock (Gate)
            {
                // Checked again under the lock, so two callers arriving together scan the disk
                // only once.
                if (_found != null)
                {
                    return _found;
                }

                var watch = System.Diagnostics.Stopwatch.StartNew();
                string userDir = ProjectSettings.GlobalizePath("user://");
                string appFolder = ExtractionPlaces.AppFolder(OS.GetExecutablePath());
                var scan = HdPackDiscovery.Scan(userDir, appFolder, userMounted: null);

                GD.Print($"HD packs: {scan.Summary()} [{watch.Elapsed.TotalMilliseconds:0} ms]");
                // Stored only after the scan returns; if the scan throws, nothing is kept and the
                // next call scans again.
                return _found = scan;
            }
        }
    }
}
