using Godot;

namespace I76.Game.Shell.Garage3D;

/// <summary>
/// OPT022's <c>vform</c> control. The form sits at <c>img</c> 8,352.
///
/// <c>lbs_y</c> = 68 and <c>recsize.height</c> = 88.
///
/// Rows are 17 tall, every item 10x10, the boxes at x 100/145/201/246.
/// </summary>
public static class DefenseLayout
{
    public const int FormX = 8, FormY = 352, W = 260, H = 88;
    public const int RowH = 17, Zones = 4;
    public const int LbsY = 68;
    public const int LabelCol = 19, ZoneCol = 63, ArmorCol = 97, PairCol = 157, ChassisCol = 198, Border = 2;
    public const int BoxSize = 10, BoxY = 4;
    public static readonly int[] BoxX = { 100, 145, 201, 246 };
    /// <summary>
    /// Row labels, top to bottom.
    /// </summary>
    public static readonly string[] ZoneNames = { "FRONT", "RIGHT", "LEFT", "REAR" };
    public static readonly Rect2I Balance = new(177, 71, 62, 13);
    public const int ArmorValueX = 116, ChassisValueX = 216, ValueY = 5;
    public const int ZoneX = 24, ArmorLabelX = 67, ChassisLabelX = 161;
    public const int UnderlineX0 = 120, UnderlineX1 = 171, UnderlineY = 82;
    public const int LbsLabelX = 24, LbsValueX = 124, LbsValueY = 72;

    /// <summary>
    /// Each zone has two cells, armor then chassis, so the 8 cells fill rows 0 to 7 and the lbs and
    /// balance rows follow as 8 and 9.
    /// </summary>
    public const int Cells = Zones * 2, LbsRow = 8, BalanceRow = 9, Rows = 10;
    /// <summary>
    /// Hit boxes grow by this on every side, so a click on a separator band between two
    /// boxes still lands on one.
    /// </summary>
    public const int Slop = 2;

    public static Rect2I Box(int cell, bool plus)
    { var (zone, chassis) = ZoneOf(cell);
        // BoxX is laid out as armor minus, armor plus, chassis minus, chassis plus; cell 3 plus
        // gives x 246, y 1*17+4 = 21.
        return new Rect2I(BoxX[(chassis ? 2 : 0) + (plus ? 1 : 0)], zone * RowH + BoxY, BoxSize, BoxSize);
    }

    /// <summary>
    /// The clickable region of a box, widened by <see cref="Slop"/>.
    /// </summary>
    public static Rect2I Hit(int cell, bool plus) => Box(cell, plus).Grow(Slop);

    /// <summary>
    /// CellOf and ZoneOf must stay inverse: zone 2 chassis is cell 5, and 5 splits back into zone 2
    /// and chassis.
    /// </summary>
    public static int CellOf(int zone, bool chassis) => zone * 2 + (chassis ? 1 : 0);
    public static (int Zone, bool Chassis) ZoneOf(int cell) => (cell / 2, cell % 2 == 1);

    /// <summary>
    /// Left edge of a cell's value text: the armor column or the chassis column.
    /// </summary>
    public static int ValueLeft(int cell) => ZoneOf(cell).Chassis ? ChassisValueX : ArmorValueX;

    /// <summary>
    /// One decimal always - 8.0, 1.5 and 13.0, never 8 or 1 or 13.
    /// </summary>
    public static string Value(int tenths) => (tenths / 10.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
}
