using Godot;
using I76.Formats.Vfs;
using I76.Game.Assets;

namespace I76.Game.Ui;

/// <summary>
/// Plays a short cue when a level row changes, so the player hears what they picked.
/// </summary>
public static class LevelPreview
{
    /// <summary>Row 1's cue.</summary>
    private const string Cammo = "cammo.wav";

    /// <summary>Row 2's cue.</summary>
    private const string Croger = "croger.wav";

    /// <summary>The line's name, so a repeat and a stray one are findable in the tree.</summary>
    public const string NodeName = "LevelPreview";


    /// <summary>
    /// The cue to play for a row, or <see langword="null"/> for a row
    /// that has none.
    /// </summary>
    public static string? SoundFor(int row) => row switch
    {
        1 => Cammo,
        2 => Croger,
        _ => null,
    };


    /// <summary>Each level's own bus.</summary>
    public static string BusFor(int row)
        => row == 2 ? "Voice" : "SFX";


    /// <summary>Plays the level row's cue, leaving at most one preview alive.</summary>
    public static void Play(Node host, AssetVfs vfs, int row)
    {
        string? path = SoundFor(row);
        if (path == null)
            return;

        // Renaming the old preview frees its name at once, since QueueFree removes it only at
        // frame end; the new player can then take the name.
        if (host.GetNodeOrNull(NodeName) is { } old)
        {
            old.Name = NodeName + "Old";
            old.QueueFree();
        }

        // With no clip the old preview is already stopping, so the row plays silence.
        if (new AudioBank(vfs).Get(path, false) is not { } clip)
            return;

        var player = new AudioStreamPlayer
        {
            Name = NodeName,
            Stream = clip,
            Bus = BusFor(row),
            ProcessMode = Node.ProcessModeEnum.Always,
        };

        host.AddChild(player);
        // The player frees itself when done, so finished previews do not pile up under the host.
        player.Finished += player.QueueFree;
        player.Play();

        GD.Print($"[audio] slider preview {path} on {player.Bus}");
    }
}
