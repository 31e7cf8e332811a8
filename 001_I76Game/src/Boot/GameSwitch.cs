namespace I76.Game.Boot;

using I76.Formats.Input;
using Godot;
using I76.Formats.Installers;
using I76.Formats.Shell;
using I76.Formats.Vfs;
using I76.Game;
using I76.Game.Shell;
using I76.Game.Sim;
using I76.Game.Ui;

/// Every static in the game, back at first-run values.
/// There is no restart, so the switch has to be a reset this complete.
public static class GameSwitch
{
    /// How many times this process has been back to the chooser.
    public static int Count { get; private set; }

    /// Back to first run, for every assembly.
    public static void ResetStatics()
    {
        Main.ResetForGameSwitch();
        EscapeMenu.ResetForGameSwitch();
        MainMenu.ResetForGameSwitch();
        // I76.Game.Shell
        Shell.ResetForGameSwitch();
        // I76.Game.Sim
        CarNode.ResetForGameSwitch();
        Controls.ResetForGameSwitch();
        GameKeys.ResetForGameSwitch();
        BootSplash.ResetForGameSwitch();
        AssetVfs.Addon.Clear();
        SimClock.Ticks = null;
        LaunchOptions.Extracted = null;
        LaunchOptions.Switched = true;
        GameChooser.SwitchAvailable = true;
        // Only ever counts up; the reset never clears it.
        Count++;
    }

    /// From the game back to the chooser, in this process.
    public static void ToChooser(SceneTree tree)
    {
        GD.Print("switch game: back to the chooser (same process)");
        // Reset first, so that nothing freed or reloaded below can read state left over from the
        // game.
        ResetStatics();
        // The carried music node, if one is alive, was added to root and outlives
        // the scene - it must not outlive the game either.
        Node carried = tree.Root.GetNodeOrNull("CarriedMusic");
        if (carried != null)
        {
            tree.Root.RemoveChild(carried);
            // Free rather than QueueFree: the scene reload follows at once, and the node must be
            // gone before it.
            carried.Free();
        }
        // A game left paused would otherwise carry the pause into the reloaded chooser.
        tree.Paused = false;
        // Reloading rebuilds the scene from scratch, so the statics must already be back at
        // first-run values before it runs.
        tree.ReloadCurrentScene();
    }
}
