/*
 * Holds fixed screen data for the host form and for the menu labels. HostFormArt gives the title,
 * label words with boxes, panel value rows, a highlight, button corners, and arrow and plus/minus
 * points as pixel values. ImpactLabels holds two tables of Spec records keyed by sprite index, Lit
 * and NitroMain. The lookups Of and OfNitro in the partner partial read these tables, and for most
 * words an odd sprite is served by the even entry below it.
 */
using Godot;

namespace I76.Game.Shell;

public static partial class HostFormArt
{
	public const string Title = "NET MELEE·HOST EVENT FORM";

	public const int L0 = 8, L1 = 217, R1 = 631, RTop = 37, RFoot = 442, ListRule0 = 169, ListRules = 6, UpY = 152, DownY = 261, ArrowX = 14;

	/// <summary>
	/// This is false only when both flags are set. For example, Drawn(true, true) is false, while
	/// Drawn(true, false) and Drawn(false, true) are both true.
	/// </summary>
	public static bool Drawn(bool nitro, bool look1997) => !nitro || !look1997;

	/// <summary>
	/// Rect2I takes a position and then a size, so the title covers x 255 to 605 and y 10 to 28.
	/// </summary>
	public static readonly Rect2I TitleBox = new(255, 10, 351, 19);

	/// <summary>
	/// Each text is paired with a position-and-size box. RENAME appears twice at y 48 and y 401, so
	/// a lookup by text alone cannot tell the two apart.
	/// </summary>
	public static readonly (string Text, Rect2I Box)[] Words =
	[
		("LOCAL DRIVER", new Rect2I(60, 29, 103, 11)), ("GAME TYPE", new(16, 73, 82, 11)),
		("AREA OF PLAY", new(64, 100, 102, 11)), ("OPTIONS", new(83, 288, 62, 11)),
		("GAME NAME", new(67, 382, 86, 11)), ("NO. DRIVERS", new(37, 424, 90, 11)),
		("RENAME", new(177, 48, 34, 7)), ("RENAME", new(177, 401, 34, 7)),
		("WEAPON RESTRICTIONS", new(52, 315, 122, 7)), ("GAME OPTIONS", new(74, 334, 77, 8)),
		("PASSWORD", new(84, 356, 58, 7)), ("DRIVER:", new(227, 64, 48, 9)),
		("WEAPONS", new(509, 44, 62, 10)), ("PARTS", new(521, 163, 40, 10)),
		("MAKE / MODEL:", new(229, 405, 92, 10)), ("VARIANT:", new(230, 425, 54, 9)),
		("CONFIGURE CHASSIS", new(479, 424, 117, 10)),
		("BROADCAST GAME", new(238, 457, 125, 10)), ("CANCEL", new(536, 457, 54, 10)),
	];

	/// <summary>
	/// In every entry X1 is X0 plus one and the values rise, as in 26, 27, 41, 43, 60. Y1 is -1 in
	/// two entries, while the other entries hold a value between Y0 and I, so any reader has to
	/// allow for -1.
	/// </summary>
	public static readonly (int X0, int X1, int Y0, int Y1, int I)[] Panels =
	[
		(26, 27, 41, 43, 60), (69, 70, 85, -1, 87), (97, 98, 112, 114, 276),
		(285, 286, 300, 302, 372), (379, 380, 394, 396, 413), (420, 421, 436, -1, 438),
	];

	/// <summary>
	/// Read as position plus size, this covers x 16 to 209 and y 126 to 147.
	/// </summary>
	public static readonly Rect2I Highlight = new(16, 126, 194, 22);

	/// <summary>
	/// These are corner pairs, not position and size. Each one encloses one box from Words: for
	/// example, the first runs from (173,46) to (213,57) around the RENAME box at (177,48), which
	/// is 34 by 7. L is 1 for the first six entries and 2 for the last two, which enclose BROADCAST
	/// GAME and CANCEL.
	/// </summary>
	public static readonly (int X0, int Y0, int X1, int Y1, int L)[] Buttons =
	[
		(173, 46, 213, 57, 1), (173, 399, 213, 410, 1), (33, 310, 193, 325, 1),
		(57, 330, 169, 345, 1), (66, 351, 160, 366, 1), (457, 421, 617, 436, 1),
		(229, 452, 370, 471, 2), (490, 452, 631, 471, 2),
	];

	public static readonly Vector2I[] Arrows = [new(204, 72), new(611, 400), new(438, 420)];
	/// <summary>
	/// Minus and Plus share y 425 and lie 46 pixels apart, on the row of the NO. DRIVERS box that
	/// starts at y 424.
	/// </summary>
	public static readonly Vector2I Minus = new(155, 425), Plus = new(201, 425);
}

public static partial class ImpactLabels
{
	/// <summary>
	/// Keys are the even indexes 0 to 32 and then every index from 34 to 45. Arguments fill Spec in
	/// order: text, size, track, x, baseline, word space, underline, slant, strike, centre and dim.
	/// For example, entry 39 underlines "COMPUTER BRAINS" within its text. Every entry here uses
	/// dim 0x6d6d6d.
	/// </summary>
	public static readonly System.Collections.Generic.Dictionary<int, Spec> Lit = new()
	{
		[0] = new Spec("OPTIONS", 24.125f, .969f, 24.479f, 33.375f, 0, null, Slant, false, false, 0x6d6d6d),
		[2] = new Spec("AUTO MELEE", 15.0f, 0.0f, 8.693f, 16.880f, 0.25f, null, Slant, false, false, 0x6d6d6d),
		[4] = new Spec("MELEE", 40.25f, 0.0f, 6.875f, 40.883f, 0, null, Slant, false, false, 0x6d6d6d),
		[6] = new Spec("HOST", 15.0f, 0.0f, 7.402f, 16.973f, 0, null, Slant, false, false, 0x6d6d6d),
		[8] = new Spec("INSTANT MELEE", 15.0f, 0.0f, 7.389f, 16.880f, 0.25f, null, Slant, false, false, 0x6d6d6d),
		[10] = new Spec("JOIN", 15.0f, 0.0f, 8.199f, 17.106f, 0, null, Slant, false, false, 0x6d6d6d),
		[12] = new Spec("MODEM", 15.0f, 0.0f, 8.010f, 17.005f, 0, null, Slant, false, false, 0x6d6d6d),
		[14] = new Spec("IPX", 14.750f, 0.5f, 6.025f, 16.880f, 0, null, Slant, false, false, 0x6d6d6d),
		[16] = new Spec("NULLMODEM", 15.0f, 0.0f, 6.203f, 16.880f, 0, null, Slant, false, false, 0x6d6d6d),
		[18] = new Spec("SCENARIO", 14.938f, 0.0f, 6.873f, 17.122f, 0, null, Slant, false, false, 0x6d6d6d),
		[20] = new Spec("LOAD BOOKMARK", 15.0f, 0.0f, 9.521f, 16.966f, 0, null, Slant, false, false, 0x6d6d6d),
		[22] = new Spec("NEW TRIP", 15.0f, 0.0f, 5.906f, 17.122f, 0.125f, null, Slant, false, false, 0x6d6d6d),
		[24] = new Spec("TRIP", 40.125f, -.062f, 9.209f, 40.883f, 0, null, Slant, false, false, 0x6d6d6d),
		[26] = new Spec("INTERNET", 15.0f, 0.0f, 4.631f, 16.880f, 0, null, Slant, false, false, 0x6d6d6d),
		[28] = new Spec("MULTI MELEE", 15.0f, 0.0f, 10.748f, 16.880f, 0.75f, null, Slant, false, false, 0x6d6d6d),
		[30] = new Spec("EXIT", 24.000f, 1.0f, 1.949f, 32.953f, 0, null, Slant, false, false, 0x6d6d6d),
		[32] = new Spec("TRAINING", 14.875f, 0.5f, 8.994f, 16.919f, 0, null, Slant, false, false, 0x6d6d6d),
		[34] = new Spec("FUNKY SINGLE-PLAYER UNMITIGATED VENGEANCE QUEST", 13f, 0.5f, 49.941f, 14.623f, .008f, null, Slant, false, false, 0x6d6d6d),
		[35] = new Spec("START A NEW TRIP", 12f, 1.0f, 147.484f, 14.123f, -.062f, null, Slant, false, false, 0x6d6d6d),
		[36] = new Spec("LOAD A SAVED TRIP", 12f, 1.0f, 146.670f, 14.123f, -.062f, null, Slant, false, false, 0x6d6d6d),
		[37] = new Spec("OTHER STUFF THAT’S NOT THE TRIP", 12f, 1.0f, 103.820f, 14.123f, -.078f, null, Slant, false, false, 0x6d6d6d),
		[38] = new Spec("SINGLE PLAYER FESTIVALS OF AUTO COMBAT AND JOY", 12f, 1.0f, 63.539f, 14.123f, -.227f, null, Slant, false, false, 0x6d6d6d),
		[39] = new Spec("AUTO BRAWL VS. CARS EQUIPPED WITH COMPUTER BRAINS", 12f, 1.0f, 44.123f, 14.123f, -.078f, "COMPUTER BRAINS", Slant, false, false, 0x6d6d6d),
		[40] = new Spec("DON’T TRY THIS AT HOME", 12f, 1.0f, 132.084f, 13.881f, 0, null, Slant, false, false, 0x6d6d6d),
		[41] = new Spec("MULTI-PLAYER CELEBRATION OF RETRIBUTION AND HUMILIATION", 12f, 1.0f, 27.385f, 14.123f, -.250f, null, Slant, false, false, 0x6d6d6d),
		[42] = new Spec("GRAPHIC, AUDIO, GAME SETTINGS AND MORE...", 12f, 1.0f, 79.816f, 14.123f, -.195f, null, Slant, false, false, 0x6d6d6d),
		[43] = new Spec("LEAVING SO SOON?", 12f, 1.0f, 137.941f, 13.967f, -.250f, null, Slant, false, false, 0x6d6d6d),
		[44] = new Spec("HELPING YOU TO HELP YOURSELF", 12f, 1.0f, 110.889f, 14.123f, -.125f, null, Slant, false, false, 0x6d6d6d),
		[45] = new Spec("OTHER", 14.625f, 0.5f, 8.125f, 16.880f, 0, null, Slant, false, false, 0x6d6d6d),
	};
	/// <summary>
	/// Keys are numbered separately from Lit: HOST is 6 in Lit but 4 here, although its numbers
	/// match. Words use the even keys 0 to 20 and 28 to 40, and the banners at 22 to 27, 42 to 44
	/// and 47 to 49 are read directly. Dim varies by entry, for example 0x454545 for keys 30 to 40.
	/// </summary>
	public static readonly System.Collections.Generic.Dictionary<int, Spec> NitroMain = new()
	{
		[0] = new Spec("OPTIONS", 24.125f, .969f, 24.479f, 33.375f, 0, null, Slant, false, false, 0x777370),
		[2] = new Spec("MELEE", 40.25f, 0, 6.875f, 40.883f, 0, null, Slant, false, false, 0x6a6a6c),
		[4] = new Spec("HOST", 15f, 0, 7.402f, 16.973f, 0, null, Slant, false, false, 0x777370),
		[6] = new Spec("INSTANT MELEE", 15f, 0, 7.389f, 16.880f, .25f, null, Slant, false, false, 0x6d6d6d),
		[8] = new Spec("JOIN", 15f, 0, 8.199f, 17.106f, 0, null, Slant, false, false, 0x777370),
		[10] = new Spec("MODEM", 15f, 0, 8.010f, 17.005f, 0, null, Slant, false, false, 0x6d6d6d),
		[12] = new Spec("IPX", 14.750f, .5f, 6.025f, 16.880f, 0, null, Slant, false, false, 0x777370),
		[14] = new Spec("NULLMODEM", 15f, 0, 6.203f, 16.880f, 0, null, Slant, false, false, 0x6d6d6d),
		[16] = new Spec("INTERNET", 15f, 0, 4.631f, 16.880f, 0, null, Slant, false, false, 0x6d6d6d),
		[18] = new Spec("MULTI MELEE", 15f, 0, 10.748f, 16.880f, .75f, null, Slant, false, false, 0x6d6d6d),
		[20] = new Spec("EXIT", 24f, 1, 1.949f, 32.953f, 0, null, Slant, false, false, 0x777370),
		[22] = new Spec("MUST BE AT LEAST 52\" TALL TO RIDE", 12f, 0, 52.867f, 14.100f, .031f, null, Slant, false, false, 0x6d6d6d),
		[23] = new Spec("BAD MOFO RISING", 12f, 0, 93.855f, 13.881f, .062f, null, Slant, false, false, 0x6d6d6d),
		[24] = new Spec("DAISY WHO?", 12f, 0, 104.008f, 13.506f, 0, null, Slant, false, false, 0x6d6d6d),
		[25] = new Spec("SHOULD BE MEDICATED...BUT ISN’T", 12f, 0, 55.926f, 13.881f, .375f, null, Slant, false, false, 0x6d6d6d),
		[26] = new Spec("COME BACK AFTER YOU FINISH THE OTHER MISSIONS", 12f, 0, 14.793f, 14.123f, .125f, null, Slant, false, false, 0x6d6d6d),
		[27] = new Spec("KICK SOME VIGILANTE ASS", 12f, 0, 74.332f, 14.123f, -.203f, null, Slant, false, false, 0x6d6d6d),
		[28] = new Spec("SCENARIOS", 40.25f, 0, 7.484f, 40.883f, 0, null, Slant, false, false, 0x6a6a6c),
		[30] = new Spec("TAURUS", 14f, 0, 6.328f, 16.880f, 0, null, Slant, false, false, 0x454545),
		[32] = new Spec("JADE", 14f, 0, 7.350f, 16.880f, 0, null, Slant, false, false, 0x454545),
		[34] = new Spec("SKEETER", 13.938f, 0, 5.496f, 17.075f, 0, null, Slant, false, false, 0x454545),
		[36] = new Spec("?", 14.5f, -0.5f, 38.695f, 17.169f, 0, null, Slant, false, false, 0x454545),
		[38] = new Spec("NATTY DREAD", 14f, 0, 6.459f, 17.380f, .25f, null, Slant, false, false, 0x454545),
		[40] = new Spec("TRAINING", 15f, .008f, 5.119f, 17.364f, 0, null, Slant, false, false, 0x454545),
		[42] = new Spec("GRAPHIC, AUDIO, GAME SETTINGS AND MORE...", 12f, 1, 79.816f, 14.123f, -0.195f, null, Slant, false, false, 0x6d6d6d),
		[43] = new Spec("LEAVING SO SOON?", 12f, 1, 137.941f, 13.967f, -0.25f, null, Slant, false, false, 0x6d6d6d),
		[44] = new Spec("HELPING YOU TO HELP YOURSELF", 12f, 1, 110.889f, 14.123f, -0.125f, null, Slant, false, false, 0x6d6d6d),
		[47] = new Spec("HOW TO KILL FRIENDS AND IMMOLATE ENEMIES", 12f, 0, 26.250f, 13.983f, 0.125f, null, Slant, false, false, 0x6d6d6d),
		[48] = new Spec("AUTO BRAWL VS. CARS EQUIPPED WITH COMPUTER BRAINS", 12f, 0, -0.010f, 13.881f, 0.258f, "COMPUTER BRAINS", Slant, false, false, 0x6d6d6d),
		[49] = new Spec("MULTI-PLAYER FESTIVAL OF RETRIBUTION & HUMILIATION", 12f, 0, 5.908f, 13.889f, 0.062f, null, Slant, false, false, 0x6d6d6d),
	};
	/// <summary>
	/// Every entry in both tables passes this value, and Spec also uses it as a default, so
	/// changing it restyles every label.
	/// </summary>
	public const float Slant = 18f;
}
