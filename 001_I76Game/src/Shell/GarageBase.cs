/*
 * Shared base for garage screens. `Setup` must run first: it loads the two fonts and the three
 * stroke banks, and fixes one random stroke per severity. The helpers rank a part's damage and
 * read its class and number from its code.
 */
using System.Linq;
using I76.Formats.Shell;
using I76.Sim.Trip;
using Godot;

namespace I76.Game.Shell;

public abstract class GarageBase : TripScreen
{
    protected const int P = 17;
    protected ShellFont F45 = null!, F47 = null!;
    protected TripInventory Inv = null!;
    protected void Setup(TripInventory? inv = null)
    {
        F45 = Shell.Db.Font(69);
        F47 = Shell.Db.Font(71);
        for (int i = 0; i < 3; i++)
        {
            _strokes[i] = Shell.Db.Bank(33 + i);
            _stroke[i] = Shell.Rand() % 5;
        }

        Inv = inv ?? Shell.Trip.Inventory(Shell);
    }

    protected int Text(ShellFont f, int x, int y, string s)
        => Frame.Text(f, x, y, s, ShellFrame.DefaultInk);

    private readonly SpriteBank?[] _strokes = new SpriteBank?[3];   // 33/34/35
    private readonly int[] _stroke = new int[3];

    protected void Stroke(PartNode n, int x, int y)
    {
        int max = n.Part.MaxHp, hp = n.Health;
        if (max <= 0 || hp >= max)
        {
            return;
        }

        // For example, max 90 and hp 40: 40 is not below 30 but is below 60, so bank index 1.
        // Undamaged parts, and parts with no positive max, get no stroke.
        int f = hp < (double)max / 3 ? 0 : hp < max * 2.0 / 3 ? 1 : 2;
        Frame.BlitAt(_strokes[f]?[_stroke[f]], x, y);
    }

    protected static string Legend(PartNode n)
        => n.State switch { PartState.Car => "{ ", PartState.Van => "| ", PartState.Repair => "} ", _ => "" };

    protected static int Damage(PartNode n)
    {
        int max = n.Part.MaxHp, hp = n.Health;
        // Ranks run the other way from `Stroke`: 0 for intact, 1 at two thirds or more, 2 at one
        // third or more, 3 below.
        return max <= 0 || hp >= max ? 0 : hp >= max * 2.0 / 3 ? 1 : hp >= max / 3.0 ? 2 : 3;
    }

    protected static int CodeNumber(PartDef p)
        => p.Code.Length > 3 && int.TryParse(new string(p.Code.Skip(3).TakeWhile(char.IsDigit).ToArray()), out int n) ? n : 0;

    protected static int WeaponClass(PartDef p) => p.Code.Length >= 3 ? p.Code[..3] switch
    {
        "slg" => 0, "spp" => 1, "flm" => 2, "mor" => 3, _ => 4,
    } : 4;

    public static int ClassOf(PartDef p) => WeaponClass(p);

    public static int NumberOf(PartDef p) => CodeNumber(p);

    /// <summary>
    /// Strict on every side, unlike the popup's half-open test, so edge pixels do not count.
    /// </summary>
    protected static bool In(Vector2I m, (int, int, int, int) r)
        => m.X > r.Item1 && m.X < r.Item2 && m.Y > r.Item3 && m.Y < r.Item4;

    protected void Notice(int sprite, System.Action? then = null)
        => Shell.Modal(new NoticePopup { Sprite = sprite, Ok = new Rect2I(119, 61, 42, 16), Closed = then });
}
