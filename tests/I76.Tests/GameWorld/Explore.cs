using Godot;
using Xunit;
namespace I76.Tests.GameWorld;
[Collection("engine stand-in")]
public class Explore
{
    [Theory]
    [InlineData("--cockpit")]
    [InlineData("--chase")]
    [InlineData("--1997")]
    [InlineData("--modern")]
    public void Variant(string sw)
    {
        var err = new StringWriter(); var olderr = Console.Error; Console.SetError(err);
        int frame = 0;
        var (tree, main, frames) = MissionTests.RunX(["--install", MissionTests.TinyX, "--skip-movies", "--drive", "", "t01", "--hold-throttle", "--hold-fire", sw], 400, m =>
        {
            ++frame;
            Key k = frame switch { 100 => Key.F1, 130 => Key.F2, 160 => Key.F3, 190 => Key.F4, 220 => Key.F5, 250 => Key.F6, 280 => Key.F7, 310 => Key.F8, _ => Key.None };
            if (k != Key.None) { Input.ParseInputEvent(new InputEventKey { Keycode = k, Pressed = true }); }
            if (frame % 30 == 2 && frame > 100) foreach (var kk in new[]{Key.F1,Key.F2,Key.F3,Key.F4,Key.F5,Key.F6,Key.F7,Key.F8}) Input.ParseInputEvent(new InputEventKey { Keycode = kk, Pressed = false });
            if (frame % 30 == 3 && frame > 100) Console.WriteLine($"frame {frame} camera {m.GetViewport().GetCamera3D()?.Name}");
            return false;
        });
        Console.SetError(olderr);
        var sd = main.GetNodeOrNull<I76.Game.Sim.SimDriver>("Sim");
        Console.WriteLine($"[{sw}] frames {frames} pos {sd?.Player?.Sim.Pos} ticks {sd?.Ticks}");
        Console.WriteLine("ERR:\n" + string.Join("\n", err.ToString().Split('\n').Take(60)));
        tree._Finalize();
    }
}
