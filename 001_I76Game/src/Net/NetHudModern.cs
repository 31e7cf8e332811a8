/*
 * Draws the network match HUD straight onto this control in `_Draw`, with no child widgets, from
 * the `NetHudFrame` last passed to `Show`; `Show` only stores the frame and queues a redraw. Each
 * draw takes a scale from the viewport size, finds the safe rectangle and the instrument blocks,
 * and then picks which screens to paint. When neither the board nor final results are up, those
 * screens are the death card, the status strip, the kill feed, chat and the CB panel; otherwise
 * they are the results or end banner, the board and the host prompt. They are painted in a fixed
 * order, so later ones cover earlier ones. Small helpers turn design units into pixels (`U`, `Px`)
 * and draw the shared panels, top-aligned text, sheared titles, keycaps and pad glyphs;
 * `HintWidth` repeats `Hint`'s arithmetic so a row can be measured before it is drawn. The board
 * records each driver row's rectangle in `_rows`, which is emptied at the start of every draw and
 * exposed through `BoardRows`.
 */
using System.Collections.Generic;
using System.Linq;

using Godot;

using I76.Game.Ui;
using I76.Net;
using I76.Net.Hud;
using I76.Sim.Missions;

namespace I76.Game.Net;

// The modern rendering of the net HUD screens. No widgets: everything is drawn here in _Draw, in the game's own grammar -
// parchment panels, italic titles, inset-keycap hints with a controller glyph, brown track bars.
public partial class NetHudModern : Godot.Control
{
	/// <summary>
	/// The frame being shown; null until the first `Show`, and `_Draw` paints nothing while it is
	/// null. `Hint`, `HintWidth` and `TeamCol` also read its `Pad`, `TeamPlay` and `Kind` from here
	/// rather than taking a parameter.
	/// </summary>
	private NetHudFrame? _f;
	/// <summary>
	/// Viewport size saved by `_Draw`, so that `Prompt` can cap its panel width without being
	/// passed the size.
	/// </summary>
	private Vector2 _view;

	// The driver rows drawn on the board in the last frame, in viewport pixels, with their slots - for mouse hit tests.
	public IReadOnlyList<(HudRect Bounds, int Slot)> BoardRows => _rows;

	// Real pixels per unit, set from the viewport size on every draw.
	private float _s = 1f;
	/// <summary>
	/// One style box reused for every rounded rectangle. `Box` resets its colour, radius, border
	/// colour and border width on each call, so no setting carries over from one shape to the next.
	/// </summary>
	private readonly StyleBoxFlat _box = new StyleBoxFlat { AntiAliasing = true };
	/// <summary>
	/// Refilled by `Board` on each draw; `BoardRows` reads this same list rather than a copy.
	/// </summary>
	private readonly List<(HudRect Bounds, int Slot)> _rows = new List<(HudRect Bounds, int Slot)>();

	public override void _Ready()
	{
		// Ignoring the mouse lets clicks pass through this overlay; callers that want to hit-test
		// the board use `BoardRows` instead.
		MouseFilter = MouseFilterEnum.Ignore;
		// Full-rect anchors make the control cover its parent, matching the viewport-sized
		// coordinates that `_Draw` works in.
		SetAnchorsPreset(LayoutPreset.FullRect);
	}

	/// <summary>
	/// Nothing is drawn here; the frame is picked up by the next `_Draw` that `QueueRedraw`
	/// schedules.
	/// </summary>
	public void Show(NetHudFrame f)
	{
		_f = f;
		QueueRedraw();
	}

	/// <summary>
	/// Whole-pixel size at the current scale, never below 1, used for font sizes; e.g. 13 units at
	/// scale 1.2 is 15.6, which rounds to 16.
	/// </summary>
	private int Px(float v) => System.Math.Max(1, (int)System.Math.Round(v * _s));
	/// <summary>
	/// Unrounded length at the current scale, used for positions and widths.
	/// </summary>
	private float U(float v) => v * _s;

	// One shared flat style box for every rounded rectangle.
	private void Box(Rect2 r, Color bg, float radius = 8f, Color? border = null, float borderWidth = 0f)
	{
		_box.BgColor = bg;
		_box.SetCornerRadiusAll(System.Math.Max(0, (int)System.Math.Round(U(radius))));
		_box.BorderColor = border ?? Colors.Transparent;
		_box.SetBorderWidthAll(border == null ? 0 : System.Math.Max(1, (int)System.Math.Round(U(borderWidth))));
		DrawStyleBox(_box, r);
	}

	// The parchment panel every screen-level element shares, with the amber/orange/rust stripes across its top edge.
	private void Panel(Rect2 r, bool stripe = true, float alpha = 1f)
	{
		// The caller's `alpha` multiplies the style colours' own alpha, so a faded panel keeps the
		// style's relative translucency.
		Box(r, new Color(HudStyle.Panel, HudStyle.Panel.A * alpha), 10f, new Color(HudStyle.Edge, HudStyle.Edge.A * alpha), 1f);
		if (stripe)
		{
			// Stripe width is capped at 150 units or 40% of the panel; e.g. a 200-pixel panel at
			// scale 1 gets 80-pixel stripes.
			float sw = System.Math.Min(U(150f), r.Size.X * 0.4f);
			// The three 4-unit bands start 14 units in from the left and sit on the panel's top
			// edge, filling its top 12 units.
			Stripes(new Vector2(r.Position.X + U(14f), r.Position.Y), sw, U(4f), alpha);
		}
	}

	// Three slanted bands, amber over orange over rust, each one stepped a little to the left of the one above.
	private void Stripes(Vector2 at, float w, float h, float alpha = 1f)
	{
		Color[] cols = { HudStyle.Amber, HudStyle.Orange, HudStyle.Rust };
		// Each band is a parallelogram whose top edge sits `lean` to the right of its bottom edge;
		// `lean` is 1.5 times the band height.
		float lean = h * 1.5f;
		for (int i = 0; i < 3; i++)
		{
			float y = at.Y + i * h;
			// The offset `(2 - i) * lean * 0.6` shifts the top band furthest right; e.g. with h =
			// 4 (lean 6) the offsets are 7.2, 3.6 and 0.
			float x = at.X + (2 - i) * lean * 0.6f;
			// Vertices run top-left, top-right, bottom-right, bottom-left, giving one convex
			// polygon for `DrawColoredPolygon`.
			Vector2[] band = { new Vector2(x + lean, y), new Vector2(x + w + lean, y), new Vector2(x + w, y + h), new Vector2(x, y + h) };
			DrawColoredPolygon(band, new Color(cols[i], alpha));
		}
	}

	/// <summary>
	/// A width of -1 means no wrap width, so this is the single-line size of the string at that
	/// font size.
	/// </summary>
	private Vector2 Measure(Font f, string s, int size) =>
		f.GetStringSize(s, HorizontalAlignment.Left, -1, size);

	// Draws text by its top edge. Returns the width.
	private float Text(Font f, string s, Vector2 top, int size, Color c, float outline = 0f,
		HorizontalAlignment align = HorizontalAlignment.Left, float width = -1)
	{
		// Godot places strings by their baseline, so the font's ascent is added to turn the
		// requested top edge into a baseline.
		var at = new Vector2(top.X, top.Y + f.GetAscent(size));
		if (outline > 0f)
			DrawStringOutline(f, at, s, align, width, size, System.Math.Max(1, (int)System.Math.Round(outline)), new Color(0, 0, 0, 0.75f * c.A));
		DrawString(f, at, s, align, width, size, c);
		// The returned width is the string's natural width, even when `align` and `width` place it
		// differently within a box.
		return Measure(f, s, size).X;
	}

	private float TextRight(Font f, string s, Vector2 topRight, int size, Color c, float outline = 0f)
	{
		// Measures first so the right edge lands on `topRight.X`.
		float w = Measure(f, s, size).X;
		Text(f, s, new Vector2(topRight.X - w, topRight.Y), size, c, outline);
		return w;
	}

	private float TextCentre(Font f, string s, Vector2 topCentre, int size, Color c, float outline = 0f)
	{
		// Half the measured width is taken off so the text is centred on `topCentre.X`.
		float w = Measure(f, s, size).X;
		Text(f, s, new Vector2(topCentre.X - w / 2f, topCentre.Y), size, c, outline);
		return w;
	}

	// Italic titles: the title face sheared about its baseline, over an ink drop shadow. Returns the width.
	private float Title(string s, Vector2 top, int size, Color c, bool centre = false, float shadow = 3f)
	{
		Font font = HudStyle.Title;
		float w = Measure(font, s, size).X;
		// Centring uses the unsheared width, so the lean is not counted when the title is
		// positioned.
		float x = centre ? top.X - w / 2f : top.X;
		float baseline = top.Y + font.GetAscent(size);
		// The transform maps a point (px, py) to (px − 0.18·py + 0.18·baseline, py). Points on the
		// baseline stay put, and points above it shift right; e.g. a pixel 10 pixels above the
		// baseline moves 1.8 pixels right.
		DrawSetTransformMatrix(new Transform2D(new Vector2(1f, 0f), new Vector2(-0.18f, 1f), new Vector2(0.18f * baseline, 0f)));
		// The shadow is drawn before the title so the coloured text covers it; its alpha follows
		// the title's.
		if (shadow > 0f)
			DrawString(font, new Vector2(x + U(shadow), baseline + U(shadow)), s, HorizontalAlignment.Left, -1f, size,
				new Color(HudStyle.Ink, 0.85f * c.A));
		DrawString(font, new Vector2(x, baseline), s, HorizontalAlignment.Left, -1f, size, c);
		// The transform is reset so every later draw call in this frame is unsheared.
		DrawSetTransformMatrix(Transform2D.Identity);
		return w;
	}

	// An inset keycap. Returns its width.
	private float Key(string label, Vector2 at, float h, float alpha = 1f)
	{
		// The label size is 52% of the key height, truncated to whole pixels.
		int size = (int)(h * 0.52f);
		// A key is at least square; longer labels get 0.3·h of padding on each side. E.g. h = 34
		// with a 40-pixel label gives 40 + 20.4 = 60.4.
		float w = System.Math.Max(h, Measure(HudStyle.Bold, label, size).X + h * 0.6f);
		Box(new Rect2(at, new Vector2(w, h)), new Color(HudStyle.Parchment, alpha), 5f, new Color(HudStyle.ParchmentDim, alpha), 1f);
		DrawRect(new Rect2(at.X + U(2f), at.Y + h - U(3f), w - U(4f), U(2f)), new Color(HudStyle.Brown, 0.5f * alpha));
		// The label is centred both ways and raised 1 unit to sit on the shading line.
		Text(HudStyle.Bold, label, new Vector2(at.X + (w - Measure(HudStyle.Bold, label, size).X) / 2f,
			at.Y + (h - HudStyle.Bold.GetHeight(size)) / 2f - U(1f)), size, new Color(HudStyle.Ink, alpha));
		return w;
	}

	// A round controller face button in its usual colour. Returns its width.
	private float PadButton(char b, Vector2 at, float h, float alpha = 1f)
	{
		// A, B and X get their own face colours; any other letter, such as Y or V, falls back to
		// amber.
		Color face = b switch
		{
			'A' => new Color(0.42f, 0.74f, 0.26f),
			'B' => new Color(0.86f, 0.28f, 0.2f),
			'X' => new Color(0.25f, 0.5f, 0.86f),
			_ => HudStyle.Amber,
		};
		Vector2 c = at + new Vector2(h / 2f, h / 2f);
		// A full ink disc under a face disc 2 units smaller leaves a dark ring around the button.
		DrawCircle(c, h / 2f, new Color(HudStyle.Ink, alpha), true, -1f, true);
		DrawCircle(c, h / 2f - U(2f), new Color(face, alpha), true, -1f, true);
		int size = (int)(h * 0.55f);
		TextCentre(HudStyle.Bold, b.ToString(), new Vector2(c.X, c.Y - HudStyle.Bold.GetHeight(size) / 2f), size, new Color(HudStyle.Ink, alpha));
		// The button is an h-by-h square, so its width is h.
		return h;
	}

	// Keycaps, then the pad button when a controller is in use, then the action. Returns the width.
	private float Hint(Vector2 at, float h, string[] keys, char? pad, string action, Color c, float alpha = 1f)
	{
		// Layout runs left to right: each keycap plus 4 units, the optional pad glyph, then a
		// 6-unit gap and the action word at 60% of h. The returned width is measured from `at.X`.
		float x = at.X;
		foreach (string key in keys)
			x += Key(key, new Vector2(x, at.Y), h, alpha) + U(4f);

		// The pad glyph is drawn only when a pad letter is given and the current frame's `Pad`
		// flag is set.
		if (pad is { } button && (_f?.Pad ?? false))
		{
			// The "/" separator and its 14 units appear only between keycaps and the glyph, never
			// in front of a lone glyph.
			if (keys.Length != 0)
			{
				Text(HudStyle.Regular, "/", new Vector2(x + U(2f), at.Y + (h - HudStyle.Regular.GetHeight(Px(16f))) / 2f), Px(16f),
					new Color(HudStyle.ParchmentDim, alpha));
				x += U(14f);
			}

			x += PadButton(button, new Vector2(x, at.Y), h, alpha) + U(4f);
		}

		x += U(6f);
		int size = (int)(h * 0.6f);
		x += Text(HudStyle.Bold, action, new Vector2(x, at.Y + (h - HudStyle.Bold.GetHeight(size)) / 2f), size, new Color(c, alpha));
		return x - at.X;
	}

	/// <summary>
	/// Gives 'V' only when `Controls.PadButtonBound(JoyButton.Back)` is false, and null otherwise;
	/// a null leaves the standings hint without a pad glyph.
	/// </summary>
	private static char? PadV => !Controls.PadButtonBound(JoyButton.Back) ? 'V' : null;

	/// <summary>
	/// Repeats `Hint`'s spacing exactly (key width formula, 4-unit gaps, 14-unit separator, h-wide
	/// glyph, 6-unit gap, action at 0.6·h) without drawing. If `Hint` changes, this must change
	/// too, or the pre-centred rows on the death card and the board footer drift.
	/// </summary>
	private float HintWidth(float h, string[] keys, char? pad, string action)
	{
		float w = 0f;
		int size = (int)(h * 0.52f);
		foreach (string key in keys)
			w += System.Math.Max(h, Measure(HudStyle.Bold, key, size).X + h * 0.6f) + U(4f);
		if (pad != null && (_f?.Pad ?? false))
			w += (keys.Length != 0 ? U(14f) : 0f) + h + U(4f);
		return w + U(6f) + Measure(HudStyle.Bold, action, (int)(h * 0.6f)).X;
	}

	private static string Ordinal(int n)
	{
		// The 11–13 check comes first so 11, 12 and 113 read "th"; otherwise the last digit
		// decides, e.g. 22 → "22nd" and 103 → "103rd".
		string suffix = n % 100 is >= 11 and <= 13
			? "th"
			: (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
		return n + suffix;
	}

	private static string Clock(double seconds)
	{
		// Rounding up means 59.2 seconds shows 1:00 until a full second has gone, and negative
		// time shows 0:00; e.g. 125.3 → 126 → "2:06".
		int s = (int)System.Math.Max(0d, System.Math.Ceiling(seconds));
		if (s < 3600)
			return $"{s / 60}:{s % 60:00}";
		// From an hour on, hours are added, e.g. 3725 → "1:02:05".
		return $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}";
	}

	private Color TeamCol(int team, bool me = false)
	{
		NetHudFrame? f = _f;
		// Team colours apply only in team play or capture and only for team numbers above 0.
		// Otherwise the player's own name is amber and everyone else is parchment, which is also
		// the result before any frame arrives.
		if (f == null || (!f.TeamPlay && f.Kind != MeleeKind.Capture) || team <= 0)
			return me ? HudStyle.Amber : HudStyle.Parchment;
		return HudStyle.Team(f.Kind, team);
	}

	// Word wrap; a word wider than the line is broken by characters.
	private List<string> Wrap(Font f, string s, int size, float max)
	{
		var lines = new List<string>();
		string line = "";
		foreach (string part in s.Split(' '))
		{
			string word = part;
			string joined = line.Length == 0 ? word : line + " " + word;
			if (Measure(f, joined, size).X <= max)
			{
				line = joined;
				continue;
			}

			// The line built so far is flushed before the overflowing word is handled, so the word
			// starts on a line of its own.
			if (line.Length > 0)
			{
				lines.Add(line);
				line = "";
			}

			while (word.Length > 0 && Measure(f, word, size).X > max)
			{
				// Each run holds at least one character even if that character alone is wider than
				// `max`, so the loop always shortens the word and ends.
				int n = 1;
				while (n < word.Length && Measure(f, word[..(n + 1)], size).X <= max) n++;
				lines.Add(word[..n]);
				word = word[n..];
			}

			// The remainder, which now fits, starts the next line and may have later words joined
			// to it.
			line = word;
		}

		if (line.Length > 0) lines.Add(line);
		return lines;
	}

	private string Fit(Font f, string s, int size, float max)
	{
		// A string that fits comes back unchanged, without an ellipsis.
		if (Measure(f, s, size).X <= max) return s;
		while (s.Length > 1 && Measure(f, s + "…", size).X > max) s = s[..^1];
		return s + "…";
	}

	public override void _Draw()
	{
		// Cleared before the null check, so `BoardRows` is empty whenever the board was not drawn
		// in this frame.
		_rows.Clear();
		NetHudFrame? f = _f;
		if (f == null) return;

		Vector2 v = GetViewportRect().Size;
		_view = v;
		// The scale must be set before any `U` or `Px` call in this draw, because every helper
		// reads `_s`.
		_s = HudLayout.ModernScale(v.X, v.Y);

		// The safe area, clear of the display's cut-outs and of the instrument blocks.
		Rect2I safeArea = DisplayServer.GetDisplaySafeArea();
		Vector2I window = DisplayServer.WindowGetPosition();
		HudRect safe = HudLayout.Safe(v.X, v.Y, HudLayout.PlatformSafe(
			new HudRect(safeArea.Position.X, safeArea.Position.Y, safeArea.Size.X, safeArea.Size.Y), window.X, window.Y, v.X, v.Y));
		var sr = new Rect2(safe.X, safe.Y, safe.W, safe.H);
		// Instrument block rectangles; the columns below take their tops from these so they do not
		// overlap them.
		HudRect[] blocks = ExtInstruments.Blocks(v.X, v.Y, false);
		float gap = U(12f);
		float feedW = U(400f);
		// A measuring pass only (`draw` is false); a width of 0 means the strip has nothing to
		// show and is skipped below.
		float stripW = Strip(f, Vector2.Zero, false);
		// The strip and the kill feed each get a top over their own horizontal span, because they
		// differ in width and may clear different blocks.
		float stripTop = HudLayout.ColumnTop(blocks, sr.Position.X, sr.Position.X + stripW, sr.Position.Y, gap);
		float feedTop = HudLayout.ColumnTop(blocks, sr.Position.X, sr.Position.X + feedW, sr.Position.Y, gap);
		// When a strip is shown, the feed starts below it: the strip's 38-unit height plus an
		// 8-unit gap.
		if (stripW > 0f) feedTop = System.Math.Max(feedTop, stripTop + U(38f) + U(8f));
		float underAll = HudLayout.UnderAll(blocks, sr.Position.Y, gap);

		bool board = f.Board != null;
		// The death card is painted first so every other layer covers it; it is not drawn once
		// final results exist.
		if (f.Death is { } death && f.Final == null)
			DeathCard(f, death, v);

		// The in-play layers appear only while neither the board nor the results screen is up,
		// since those take over the screen.
		if (!board && f.Final == null)
		{
			if (stripW > 0f)
			{
				Panel(new Rect2(sr.Position.X, stripTop, stripW, U(38f)), false);
				Strip(f, new Vector2(sr.Position.X, stripTop), true);
			}

			KillFeed(f, new Vector2(sr.Position.X, feedTop), v.Y * 0.8f - U(360f), System.Math.Min(U(620f), sr.Size.X));
			Chat(f, sr, v);
			CbPanel(f, sr, v);
		}

		// Results win over the end banner, and the banner is held back while the death card is
		// showing.
		if (f.Final is { } fin)
			Results(f, fin, v);
		else if (f.End is { } end && f.Death == null)
			EndBanner(f, end, v);

		// The board is drawn after the results, so it lies on top if a frame carries both.
		if (f.Board is { } scores)
			Board(f, scores, v, sr);

		// The host prompt is drawn last, centred horizontally, with its top at the line below all
		// instrument blocks.
		if (f.Prompt is { } prompt)
			Prompt(prompt, new Vector2(v.X / 2f, underAll));
	}

	// The status strip: a connection warning and the standings hint. Only measures unless draw; returns the width, 0 when empty.
	private float Strip(NetHudFrame f, Vector2 at, bool draw)
	{
		float sh = U(38f);
		float pad = U(14f);
		float sep = U(18f);
		float x = at.X + pad;
		int size = Px(13f);
		bool first = true;

		float Width(string s, int textSize, Font? font = null)
		{
			return Measure(font ?? HudStyle.Bold, s, textSize).X;
		}

		void Separate()
		{
			if (!first)
			{
				x = x + sep;
			}

			first = false;
		}

		void Item(string s, int textSize, Color c, Font? font = null, float dy = 0f)
		{
			font ??= HudStyle.Bold;
			if (draw)
			{
				Text(font, s, new Vector2(x, at.Y + (sh - font.GetHeight(textSize)) / 2f + dy), textSize, c);
			}

			x = x + Width(s, textSize, font);
		}

		if (f.Connection is { } connection)
		{
			Separate();
			// Connection messages longer than 44 characters are cut to 43 characters plus "…".
			Item(connection.Length > 44 ? connection[..43] + "…" : connection, size, HudStyle.Danger);
		}

		// An empty scores key gives no keycaps rather than one blank cap.
		string[] keys = f.ScoresKey.Length > 0 ? new[] { f.ScoresKey } : System.Array.Empty<string>();
		// The standings hint needs something to press: either a scores key, or a pad glyph while
		// the frame's `Pad` flag is set.
		if (f.ScoresHint && (keys.Length > 0 || (PadV != null && (_f?.Pad ?? false))))
		{
			Separate();
			float keyH = U(22f);
			if (draw)
				Hint(new Vector2(x, at.Y + (sh - keyH) / 2f), keyH, keys, PadV, "STANDINGS", HudStyle.ParchmentDim);
			x += HintWidth(keyH, keys, PadV, "STANDINGS");
		}

		// Width is both 14-unit pads plus the items; e.g. a lone hint 120 units wide at scale 1
		// gives 148. With no items the result is 0.
		return first ? 0f : x + pad - at.X;
	}

	private float StatusHeight(NetHudFrame f) =>
		U(58f) + (f.Flags.Count > 0 && f.Kind == MeleeKind.Capture ? U(8f) + FlagRows(f) * U(30f) : 0f) + StatusLines(f) * U(22f) + U(6f);

	/// <summary>
	/// Counts the three optional lines `Status` prints; it must stay in step with that loop.
	/// </summary>
	private static int StatusLines(NetHudFrame f) => (f.Connection != null ? 1 : 0) + (f.HostStatus != null ? 1 : 0) + (f.Debug != null ? 1 : 0);

	/// <summary>
	/// Flags sit two to a row, so 3 flags need 2 rows.
	/// </summary>
	private static int FlagRows(NetHudFrame f) => (f.Flags.Count + 1) / 2;

	private void DeathCard(NetHudFrame f, NetHudFrame.DeathInfo d, Vector2 v)
	{
		// A reddish dimming plus stacked dark rims - a vignette.
		DrawRect(new Rect2(Vector2.Zero, v), new Color(0.12f, 0.03f, 0f, 0.3f));
		// Six nested outlines, each 40 units in from the last and 5% black, stack so the dimming
		// deepens toward the screen edges.
		for (int i = 0; i < 6; i++)
		{
			float m = U(40f) * i;
			DrawRect(new Rect2(m, m, v.X - 2f * m, v.Y - 2f * m), new Color(0, 0, 0, 0.05f),
				false, U(40f));
		}

		var keyH = U(34f);
		// Co-op deaths get the same vignette but their own card, with no respawn or reconfigure
		// choice.
		if (f.Coop)
		{
			CoopDeathCard(d, v);
			return;
		}

		// The countdown rounds up to whole seconds, so 0.3 seconds left still reads "RESPAWN IN
		// 1".
		string countdown = d.Left > 0 ? $"RESPAWN IN {System.Math.Ceiling(d.Left):0}" : "RESPAWN";
		// Both action widths are measured first so the action row can be centred as a whole.
		float raiseW = HintWidth(keyH, new[] { d.RaiseKey }, 'A', countdown);
		float actionsW = raiseW
			+ HintWidth(keyH, new[] { "Enter" }, 'Y', "RECONFIGURE");
		// The card is at least 620 units wide, or wider to fit the actions plus their 40-unit gap
		// and 32 units of margin on each side.
		var w = System.Math.Max(U(620f), actionsW + U(40f) + U(64f));
		float cx = v.X / 2f;
		// The card's top is at mid-screen, so the card hangs below the centre.
		float y = v.Y * 0.5f;
		// 30 extra units when there is a next-car line to show.
		var h = U(214f) + (d.NextCar != null ? U(30f) : 0f);
		var box = new Rect2(cx - w / 2f, y, w, h);
		Panel(box);
		y += U(18f);

		Title("DESTROYED", new Vector2(cx, y), Px(64f), HudStyle.Danger, true, 4f);
		y += U(80f);

		if (d.Self)
		{
			TextCentre(HudStyle.Bold, "by your own hand", new Vector2(cx, y), Px(24f), HudStyle.ParchmentDim);
		}
		else if (d.Killer is { } k)
		{
			// "by " and the killer's name are measured together and centred as one run; the name
			// alone takes the killer's team colour.
			float prefix = Measure(HudStyle.Regular, "by ", Px(24f)).X;
			float name = Measure(HudStyle.Bold, k, Px(24f)).X;
			float x = cx - (prefix + name) / 2f;
			Text(HudStyle.Regular, "by ", new Vector2(x, y), Px(24f), HudStyle.ParchmentDim);
			Text(HudStyle.Bold, k, new Vector2(x + prefix, y), Px(24f), TeamCol(d.KillerTeam));
		}
		else
		{
			TextCentre(HudStyle.Bold, "wrecked", new Vector2(cx, y), Px(24f), HudStyle.ParchmentDim);
		}

		// The countdown bar, under the name.
		y += U(44f);
		var barW = System.Math.Min(w - U(80f), U(540f));
		var bar = new Rect2(cx - barW / 2f, y, barW, U(8f));
		Box(bar, new Color(HudStyle.Brown, 0.9f), 4f);
		// The bar fills as time runs out; e.g. Delay 5 with 2 left gives 0.6. A zero delay shows
		// it full. The fill is never narrower than 8 units, so its rounded ends stay visible.
		float frac = d.Delay > 0 ? (float)System.Math.Clamp(1 - d.Left / d.Delay, 0, 1) : 1f;
		Box(new Rect2(bar.Position, new Vector2(System.Math.Max(U(8f), barW * frac), bar.Size.Y)),
			d.Left > 0 ? HudStyle.Orange : HudStyle.Amber, 4f);

		y += U(24f);
		float actionRowY = y;
		float actionGap = U(40f);
		// The start is set so the two hints plus their 40-unit gap are centred on the card.
		float actionX = cx - (actionsW + actionGap) / 2f;
		// The respawn hint is at 60% alpha while counting down, and turns amber at full alpha once
		// it can be used.
		Hint(new Vector2(actionX, actionRowY), keyH, new[] { d.RaiseKey }, 'A', countdown,
			d.Left > 0 ? HudStyle.ParchmentDim : HudStyle.Amber, d.Left > 0 ? 0.6f : 1f);
		Hint(new Vector2(actionX + raiseW + actionGap, actionRowY), keyH, new[] { "Enter" }, 'Y', "RECONFIGURE", HudStyle.Parchment);

		y = actionRowY + keyH + U(14f);
		if (d.NextCar != null)
		{
			TextCentre(HudStyle.Regular, $"Next car: {d.NextCar}", new Vector2(cx, y), Px(17f),
				HudStyle.ParchmentDim);
		}
	}

	// A co-op death offers no respawn choice: the player comes back beside a living teammate.
	private void CoopDeathCard(NetHudFrame.DeathInfo d, Vector2 v)
	{
		float w = U(560f), cx = v.X / 2f, y = v.Y * 0.5f;
		Panel(new Rect2(cx - w / 2, y, w, U(190f)));
		y += U(18f);
		Title("DESTROYED", new Vector2(cx, y), Px(64f), HudStyle.Danger, true, 4f);
		y += U(80f);
		// Unlike the normal card, the killer's name is not team-coloured here; a self-kill or no
		// killer reads "wrecked".
		TextCentre(HudStyle.Bold, d.Killer != null && !d.Self ? "by " + d.Killer : "wrecked", new Vector2(cx, y), Px(24f),
			HudStyle.ParchmentDim);
		y += U(44f);
		float barW = w - U(80f);
		var bar = new Rect2(cx - barW / 2, y, barW, U(8f));
		Box(bar, new Color(HudStyle.Brown, 0.9f), 4f);
		// Same fill rule as the normal card: full when there is no delay, never under 8 units.
		float frac = d.Delay > 0 ? (float)System.Math.Clamp(1 - d.Left / d.Delay, 0, 1) : 1f;
		Box(new Rect2(bar.Position, new Vector2(System.Math.Max(U(8f), barW * frac), bar.Size.Y)),
			d.Left > 0 ? HudStyle.Orange : HudStyle.Amber, 4f);
		y += U(20f);
		TextCentre(HudStyle.Regular, d.Left > 0
			? $"Back beside a teammate in {System.Math.Ceiling(d.Left):0} s"
			: "Waiting for a living teammate", new Vector2(cx, y), Px(18f), HudStyle.Parchment);
	}

	private void EndBanner(NetHudFrame f, NetHudFrame.EndInfo e, Vector2 v)
	{
		// Time-up outranks win or lose for both the title and its colour.
		string title = e.TimeUp ? "TIME LIMIT HAS ELAPSED" : e.Won ? "YOU WIN!" : "YOU LOSE, CHUMP!";
		var colour = e.TimeUp ? HudStyle.Parchment : e.Won ? HudStyle.Amber : HudStyle.Danger;
		float y = v.Y * 0.3f;
		float cx = v.X / 2f;
		// The time-up title is longer, so it gets the smaller 64-unit size.
		int size = e.TimeUp ? Px(64) : Px(96);

		// A translucent panel behind the stamp.
		string line = e.TimeUp ? "Everybody's a winner." : (e.Line ?? "").TrimStart('*', ' ');
		line = Fit(HudStyle.Bold, line, Px(22f), v.X - U(160f));
		// The backing panel takes the wider of the title and the line, capped at the viewport
		// width minus 120, plus 48 units on each side.
		float pw = System.Math.Min(System.Math.Max(Measure(HudStyle.Title, title, size).X,
			Measure(HudStyle.Bold, line, Px(22f)).X), v.X - U(120f));
		// The panel starts 10 units above the title and is 70 units taller than it, leaving room
		// for the stripes and the line.
		Box(new Rect2(cx - pw / 2f - U(48f), y - U(10f), pw + U(96f), HudStyle.Title.GetHeight(size) + U(70f)),
			new Color(HudStyle.Panel, 0.55f), 12f);

		Title(title, new Vector2(cx, y), size, colour, true, 5f);
		y += HudStyle.Title.GetHeight(size) + U(4f);
		Stripes(new Vector2(cx - U(120f), y), U(240f), U(5f), 1f);
		y += U(22f);
		TextCentre(HudStyle.Bold, line, new Vector2(cx, y), Px(22f), HudStyle.Parchment, U(3f));
	}

	// -----------------------------------------------------------------------------------------------------------------
	// The results screen: curtain, banner, then a big standings table with YOUR row burnt in.
	private void Results(NetHudFrame f, NetHudFrame.FinalInfo fin, Vector2 v)
	{
		DrawRect(new Rect2(Vector2.Zero, v), new Color(0.06f, 0.03f, 0.01f, 0.45f));
		// Only the top ten get regular rows, but the player's own standing is looked up in the
		// full list.
		var rows = fin.Standings.Take(10).ToList();
		var mine = fin.Standings.FirstOrDefault(s => s.Me);
		// When the player is outside the first ten rows, one extra row follows a dotted break.
		bool orphaned = mine != null && !rows.Contains(mine);

		float w = U(820f);
		float rowH = U(36f);
		float cx = v.X / 2f;
		// Height covers 190 units of header and winner, one row per standing, 36 for the column
		// heads, and 110 for the summary and key foot. E.g. 8 rows, none orphaned, at scale 1 give
		// 624.
		float h = U(190f) + (rows.Count + (orphaned ? 1 : 0)) * rowH + U(36f) + U(110f);
		// Centred vertically, but the top is never less than 20 units from the screen's top.
		var box = new Rect2(cx - w / 2f, System.Math.Max(U(20f), (v.Y - h) / 2f), w, h);
		Panel(box);

		float pad = U(28f);
		float l = box.Position.X + pad;
		float y = box.Position.Y + U(22f);
		Title("RESULTS", new Vector2(l, y), Px(44f), HudStyle.Amber, false);
		if (f.End is { } e)
		{
			// Same priority as the end banner, with a shorter time-up word to fit beside the
			// title.
			string banner = e.TimeUp ? "TIME'S UP" : e.Won ? "YOU WIN!" : "YOU LOSE, CHUMP!";
			var colour = e.TimeUp ? HudStyle.Parchment : e.Won ? HudStyle.Amber : HudStyle.Danger;
			float tw = Measure(HudStyle.Title, banner, Px(30f)).X;
			Title(banner, new Vector2(box.End.X - pad - tw - U(6f), y + U(10f)), Px(30f), colour, false);
		}

		y += U(66f);

		// The winner, stamped: who they are, their colours, and the figure that did it for them.
		var top = fin.Standings.FirstOrDefault();
		if (top != null)
		{
			// "WINNING TEAM" appears only in team play when the end info names a winner.
			Text(HudStyle.Bold, f is { TeamPlay: true, End.Winner: not null } ? "WINNING TEAM" : "WINNER",
				new Vector2(l, y), Px(15f), HudStyle.ParchmentDim);
			y += U(20f);
			// In team play the winner's name replaces the top driver's name; the team colour needs
			// only the end info, not a named winner.
			string name = f is { TeamPlay: true, End.Winner: { } winner } ? winner : top.Name;
			var colour = f is { TeamPlay: true, End: { } winEnd } ? TeamCol(winEnd.WinnerTeam) : HudStyle.Parchment;
			float nw = Text(HudStyle.Bold, name, new Vector2(l, y), Px(34f), colour);
			// The unit follows the mode first, and only combat looks at the goal to choose between
			// kills and points.
			string unit = f.Kind switch { MeleeKind.Race => "laps", MeleeKind.Capture => "captures", _ => f.Goal == MeleeGoal.Kills ? "kills" : "points" };
			Text(HudStyle.Regular, $"{top.Score} {unit}", new Vector2(l + nw + U(14f), y + U(12f)), Px(20f),
				HudStyle.ParchmentDim);
			y += U(56f);
		}

		// The score column is right-aligned to the panel's inner edge; deaths sit 130 units to its
		// left and kills 100 further.
		float colScore = box.End.X - pad;
		float colDeaths = colScore - U(130f);
		float colKills = colDeaths - U(100f);

		// `Row` advances the shared `y` by one row height, so rows stack in the order they are
		// called.
		void Row(NetHudFrame.Standing s)
		{
			var rect = new Rect2(box.Position.X + U(12f), y, w - U(24f), rowH - U(4f));
			if (s.Me)
			{
				Box(rect, HudStyle.MeRow, 6f);
				DrawRect(new Rect2(rect.Position.X, rect.Position.Y + U(4f), U(4f), rect.Size.Y - U(8f)), HudStyle.Amber);
			}

			int size = Px(20f);
			// Despite the name, this is the top edge that centres the text vertically in the row's
			// 4-unit-shorter band.
			float baseline = y + (rowH - U(4f) - HudStyle.Bold.GetHeight(size)) / 2f;
			var rankColour = s.Rank == 1 ? HudStyle.Amber : HudStyle.Parchment;
			Text(HudStyle.Bold, Ordinal(s.Rank), new Vector2(l, baseline), size, rankColour);
			// The team stripe shows only in modes where teams mean something, and only for a real
			// team number.
			if (s.Team > 0 && (f.TeamPlay || f.Kind == MeleeKind.Capture))
				DrawRect(new Rect2(l + U(46f), y + U(6f), U(4f), rowH - U(16f)), HudStyle.Team(f.Kind, s.Team));

			Text(HudStyle.Bold, s.Name, new Vector2(l + U(56f), baseline), size, s.Me ? HudStyle.Amber : HudStyle.Parchment);

			TextRight(HudStyle.Regular, $"{s.Kills}", new Vector2(colKills, baseline), size, HudStyle.Parchment);
			TextRight(HudStyle.Regular, $"{s.Deaths}", new Vector2(colDeaths, baseline), size, HudStyle.Parchment);
			TextRight(HudStyle.Bold, $"{s.Score}", new Vector2(colScore, baseline), size, rankColour);

			y += rowH;
		}

		string scoreHead = f.Kind switch { MeleeKind.Race => "LAPS", MeleeKind.Capture => "CAPTURES", _ => "SCORE" };
		Text(HudStyle.Bold, "#", new Vector2(l, y), Px(14f), HudStyle.ParchmentDim);
		Text(HudStyle.Bold, "DRIVER", new Vector2(l + U(56f), y), Px(14f), HudStyle.ParchmentDim);
		TextRight(HudStyle.Bold, "KILLS", new Vector2(colKills, y), Px(14f), HudStyle.ParchmentDim);
		TextRight(HudStyle.Bold, "DEATHS", new Vector2(colDeaths, y), Px(14f), HudStyle.ParchmentDim);
		TextRight(HudStyle.Bold, scoreHead, new Vector2(colScore, y), Px(14f), HudStyle.ParchmentDim);
		y += U(24f);

		foreach (var s in rows) Row(s);
		if (orphaned)
		{
			// The dots sit in the 8 units just above the extra row, which `y` then skips.
			TextCentre(HudStyle.Bold, "· · ·", new Vector2(cx, y - U(8f)), Px(14f), HudStyle.ParchmentDim);
			y += U(8f);
			Row(mine!);
		}

		y += U(12f);
		if (mine != null)
		{
			string line = $"You placed {Ordinal(mine.Rank)} of {fin.Standings.Count}   ·   {mine.Kills} kills   ·   {mine.Deaths} deaths";
			Box(new Rect2(box.Position.X + U(12f), y, w - U(24f), U(40f)), new Color(HudStyle.Brown, 0.55f), 6f);
			TextCentre(HudStyle.Bold, line, new Vector2(cx, y + U(9f)), Px(18f), HudStyle.Parchment);
			y += U(56f);
		}

		// The key foot: the next-round countdown, LEAVE, and for the host START NOW.
		float keyH = U(30f);
		float actionY = y;
		// A null `NextRound` means no further round; a negative countdown is shown as 0.
		string nextLine = fin.NextRound is { } secs ? $"Next round in {System.Math.Max(0, (int)System.Math.Ceiling(secs))} s" : "The melee is over";
		Text(HudStyle.Bold, nextLine, new Vector2(l, actionY + U(4f)), Px(18f), HudStyle.ParchmentDim);
		// `default` for the `char?` parameter is null, so these hints never show a pad glyph.
		float leaveW = HintWidth(keyH, new[] { "Ctrl", "F10" }, default, "LEAVE");
		float leaveX = box.End.X - pad - leaveW;
		Hint(new Vector2(leaveX, actionY), keyH, new[] { "Ctrl", "F10" }, default, "LEAVE", HudStyle.Parchment);
		// START NOW only appears for the host while a next round is pending, 28 units to the left
		// of LEAVE.
		if (f.Host && fin.NextRound != null)
		{
			float startW = HintWidth(keyH, new[] { "Enter" }, default, "START NOW");
			Hint(new Vector2(leaveX - startW - U(28f), actionY), keyH, new[] { "Enter" },
				default, "START NOW", HudStyle.Amber);
		}
	}

	// The host's question about a driver: boot them, or let a newcomer in.
	private void Prompt(NetHudFrame.PromptInfo p, Vector2 topCentre)
	{
		// Boot prompts offer two actions; join prompts add a third, LATER.
		bool boot = p.Kind == NetHudFrame.PromptKind.Boot;
		string before = boot ? "Boot " : "Let ";
		string after = boot ? " from the game?" : " join the game?";
		int size = Px(24f);
		// The sentence is measured as the three runs it is drawn in: regular text, the bold name,
		// regular text.
		float textW = Measure(HudStyle.Regular, before, size).X + Measure(HudStyle.Bold, p.Name, size).X
			+ Measure(HudStyle.Regular, after, size).X;
		float keyH = U(32f);
		(string[] Keys, string Action, Color Colour)[] actions = boot
			? new (string[], string, Color)[]
			{
				(new[] { "Ctrl", "Y" }, "BOOT", HudStyle.Danger),
				(new[] { "Ctrl", "N" }, "CANCEL", HudStyle.Parchment),
			}
			: new (string[], string, Color)[]
			{
				(new[] { "Ctrl", "Y" }, "LET IN", HudStyle.Amber),
				(new[] { "Ctrl", "N" }, "TURN AWAY", HudStyle.Parchment),
				(new[] { "Ctrl", "H" }, "LATER", HudStyle.ParchmentDim),
			};
		// The total of all hint widths plus 26 units between each pair.
		float actionsW = actions.Sum(a => HintWidth(keyH, a.Keys, null, a.Action)) + (actions.Length - 1) * U(26f);
		// Width is the wider of the sentence and the action row, plus 120 units for the HOST tag
		// column and margins, capped 24 units short of the viewport.
		float w = System.Math.Min(System.Math.Max(textW, actionsW) + U(120f), _view.X - U(24f));
		var box = new Rect2(topCentre.X - w / 2f, topCentre.Y, w, U(124f));
		Panel(box);

		var tag = new Rect2(box.Position.X + U(16f), box.Position.Y + U(18f), U(70f), U(26f));
		Box(tag, HudStyle.Orange, 5f);
		TextCentre(HudStyle.Title, "HOST", new Vector2(tag.GetCenter().X, tag.Position.Y + (tag.Size.Y - HudStyle.Title.GetHeight(Px(18f))) / 2f), Px(18f), HudStyle.Ink);

		float x = box.Position.X + U(100f);
		float y = box.Position.Y + U(16f);
		x += Text(HudStyle.Regular, before, new Vector2(x, y), size, HudStyle.Parchment);
		// The name gets the room left after "before" and "after" and a 16-unit margin, with at
		// least 80 units, and is shortened with "…" if needed.
		string name = Fit(HudStyle.Bold, p.Name, size, System.Math.Max(U(80f), box.End.X - U(16f) - x - Measure(HudStyle.Regular, after, size).X));
		x += Text(HudStyle.Bold, name, new Vector2(x, y), size, HudStyle.Amber);
		Text(HudStyle.Regular, after, new Vector2(x, y), size, HudStyle.Parchment);

		float hx = box.Position.X + U(100f);
		foreach (var (keys, action, colour) in actions)
			hx += Hint(new Vector2(hx, y + U(52f)), keyH, keys, null, action, colour) + U(26f);
	}

	// The standings board: title, match status, the driver columns, key hints and the page/boot footer.
	private void Board(NetHudFrame f, ScoreView b, Vector2 v, Rect2 sr)
	{
		IReadOnlyList<ScoreLine> lines = b.Lines;
		int perColumn = 16;
		// `HudLayout.Columns` gives the row count of each column; its length is the number of
		// columns drawn.
		int[] columns = HudLayout.Columns(lines.Count, perColumn, 2);
		float colGap = U(28f);
		float rowH = U(34f);
		// Columns share the safe width after 24-unit margins and the gaps between them, each
		// capped at 720 units.
		float colW = System.Math.Min(U(720f), (sr.Size.X - U(48f) - (columns.Length - 1) * colGap) / columns.Length);
		float w = columns.Length * colW + (columns.Length - 1) * colGap + U(48f);
		int tallest = columns.Max();
		// A footer is needed for paging, for host boot keys, or when the board is locked.
		bool footer = b.Pages > 1 || (f.Host && b.Numbered.Count > 0) || f.BoardLocked;

		var hints = new List<(string[] Keys, string Action)>();
		// Key strings are split on '+' so that a combination becomes one keycap per part.
		if (f.ChatHint) hints.Add((f.ChatKey.Split('+'), "CHAT"));
		if (f.NewCarHint) hints.Add((f.NewCarKey.Split('+'), "SELF-DESTRUCT"));
		if (f.CbHint) hints.Add((f.CbKey.Split('+'), "TALK ON THE CB"));

		float statusH = StatusHeight(f);
		// Height is 96 for the title, the status block, 28 for the column heads, the tallest
		// column, 64 or 20 at the bottom depending on the footer, and 44 more for a hint row.
		float h = U(96f) + statusH + U(28f) + tallest * rowH + (footer ? U(64f) : U(20f)) + (hints.Count > 0 ? U(44f) : 0f);
		// Centred vertically but never above the safe area's top.
		var box = new Rect2((v.X - w) / 2f, System.Math.Max(sr.Position.Y, (v.Y - h) / 2f), w, h);
		DrawRect(new Rect2(Vector2.Zero, v), new Color(0.06f, 0.03f, 0.01f, 0.35f));
		Panel(box);

		float l = box.Position.X + U(24f);
		float y = box.Position.Y + U(22f);
		Title("STANDINGS", new Vector2(l, y), Px(40f), HudStyle.Amber);
		string mode = f.Kind switch
		{
			MeleeKind.Race => "Race",
			MeleeKind.Capture => "Capture the flag",
			_ => f.TeamPlay ? "Team combat" : "Combat",
		};
		float titleW = Measure(HudStyle.Title, "STANDINGS", Px(40f)).X;
		Text(HudStyle.Bold, mode, new Vector2(l + titleW + U(24f), y + U(16f)), Px(18f), HudStyle.ParchmentDim);
		// The header adds one while hosting, and the footer calls the same `Total` "other
		// drivers", so the host is counted here but not there.
		TextRight(HudStyle.Bold, $"{b.Total + (f.Host ? 1 : 0)} drivers", new Vector2(box.End.X - U(24f), y + U(16f)), Px(18f), HudStyle.ParchmentDim);
		y += U(70f);

		Status(f, l, y, box.Size.X - U(48f));
		y += statusH;

		// `next` carries over between columns, so each column continues where the previous one
		// stopped.
		int next = 0;
		for (int col = 0; col < columns.Length; col++)
		{
			float cx = l + col * (colW + colGap);
			float cy = y;
			BoardHead(f, cx, cy, colW);
			cy += U(28f);

			// A column that opens in the middle of a team repeats that team's row on top.
			if (next < lines.Count && lines[next].Kind == ScoreLineKind.Driver && f.TeamPlay && col > 0)
			{
				for (int back = next - 1; back >= 0; back--)
				{
					if (lines[back].Kind == ScoreLineKind.Team)
					{
						BoardRow(f, lines[back], cx, cy, colW, rowH);
						cy += rowH;
						break;
					}
				}
			}

			for (int row = 0; row < columns[col] && next < lines.Count; row++, next++)
			{
				// Pinned lines get a faint rule along their top edge.
				if (lines[next].Pinned)
					DrawRect(new Rect2(cx, cy + U(1f), colW, U(1f)), new Color(HudStyle.ParchmentDim, 0.4f));
				BoardRow(f, lines[next], cx, cy, colW, rowH);
				// Only driver rows are recorded for hit tests, in viewport pixels with their slot;
				// team rows cannot be clicked.
				if (lines[next].Kind == ScoreLineKind.Driver)
					_rows.Add((new HudRect(cx, cy, colW, rowH), lines[next].Slot));
				cy += rowH;
			}
		}

		if (hints.Count > 0)
		{
			// The hint row sits just above the footer, or above the 20-unit bottom margin when
			// there is no footer.
			float hy = box.End.Y - (footer ? U(48f) : U(20f)) - U(40f);
			float hx = l;
			float keyH = U(28f);
			DrawRect(new Rect2(l, hy - U(8f), box.Size.X - U(48f), U(1f)), new Color(HudStyle.ParchmentDim, 0.25f));
			foreach (var (keys, action) in hints)
			{
				// Stops at the first hint that would cross the right margin, so later hints are
				// dropped rather than overlapped.
				if (hx + HintWidth(keyH, keys, null, action) > box.End.X - U(24f)) break;
				hx += Hint(new Vector2(hx, hy), keyH, keys, null, action, HudStyle.ParchmentDim) + U(28f);
			}
		}

		if (!footer) return;

		float fy = box.End.Y - U(48f);
		float footKeyH = U(28f);
		// One page reads e.g. "3 other drivers" for the host. Several pages read e.g. "Page 2 of 3
		// · 17–32 of 40", with the page number shown one-based.
		string pages = b.Pages <= 1
			? $"{b.Total} {(f.Host ? "other " : "")}driver{(b.Total == 1 ? "" : "s")}"
			: $"Page {b.Page + 1} of {b.Pages}  ·  {b.First}–{b.Last} of {b.Total}";
		string info = (f.BoardLocked ? "Locked  ·  " : "") + pages;
		Text(HudStyle.Bold, info, new Vector2(l, fy + U(4f)), Px(17f), HudStyle.ParchmentDim);
		float right = box.End.X - U(24f);
		// Hints are packed from the right and must not reach this left limit, which leaves 28
		// units after the info text.
		float left = l + Measure(HudStyle.Bold, info, Px(17f)).X + U(28f);

		if (f.BoardLocked)
		{
			var locked = new List<(string[] Keys, string Action)>
			{
				(new[] { f.ScoresKey.Length > 0 ? f.ScoresKey : "Esc" }, "CLOSE"),
			};
			if (f.Host && b.Numbered.Count > 0) locked.Add((new[] { "Click" }, "BOOT"));
			if (b.Pages > 1) locked.Add((new[] { "Wheel" }, "PAGE"));
			// Hints are placed right to left in list order. The first that would cross `left` ends
			// the row, so CLOSE has the best chance of showing.
			foreach (var (keys, action) in locked)
			{
				float hw = HintWidth(footKeyH, keys, null, action);
				if (right - hw < left) break;
				right -= hw;
				Hint(new Vector2(right, fy), footKeyH, keys, null, action, HudStyle.Parchment);
				right -= U(28f);
			}

			return;
		}

		// On an unlocked board the page hint takes the rightmost place, and the boot hint goes to
		// its left.
		if (b.Pages > 1)
		{
			string[] pageKeys = { "Ctrl", "PgUp", "PgDn" };
			right -= HintWidth(footKeyH, pageKeys, null, "PAGE");
			Hint(new Vector2(right, fy), footKeyH, pageKeys, null, "PAGE", HudStyle.Parchment);
			right -= U(28f);
		}

		if (f.Host && b.Numbered.Count > 0)
		{
			string count = $"{b.Numbered.Count}";
			// Several numbered drivers show a range, e.g. "1–4"; a single driver shows just "1".
			string[] bootKeys = { "Ctrl", b.Numbered.Count > 1 ? "1–" + count : "1" };
			// The long label is used only when it fits between `left` and `right`; otherwise the
			// short BOOT label is used.
			string bootAction = HintWidth(footKeyH, bootKeys, null, "BOOT A DRIVER") <= right - left ? "BOOT A DRIVER" : "BOOT";
			float bootW = HintWidth(footKeyH, bootKeys, null, bootAction);
			Hint(new Vector2(right - bootW, fy), footKeyH, bootKeys, null, bootAction, HudStyle.ParchmentDim);
		}
	}

	// The match status above the board: time left, laps and place or the goal bar, ping, flags and status lines.
	private void Status(NetHudFrame f, float x, float y, float w)
	{
		float cx = x;
		if (f.TimeLimit > 0f && f.HasScores)
		{
			// Time left is clamped at zero and turns to the danger colour under one minute.
			float left = System.Math.Max(0f, f.TimeLimit - f.Clock);
			Text(HudStyle.Bold, "TIME LEFT", new Vector2(cx, y), Px(13f), HudStyle.ParchmentDim);
			float tw = Text(HudStyle.Bold, Clock(left), new Vector2(cx, y + U(14f)), Px(36f), left < 60f ? HudStyle.Danger : HudStyle.Parchment);
			// Each block takes at least 90 units plus a 40-unit gap, so the next block's position
			// does not jump as the digits change.
			cx += System.Math.Max(tw, U(90f)) + U(40f);
		}

		if (f.Kind == MeleeKind.Race)
		{
			int laps = f.GoalValue;
			// The lap is `Mine` + 1, capped at the lap count when one is set; e.g. with 3 laps and
			// `Mine` 3 it shows 3, not 4.
			int lap = laps > 0 ? System.Math.Min(f.Mine + 1, laps) : f.Mine + 1;
			Text(HudStyle.Bold, "LAP", new Vector2(cx, y), Px(13f), HudStyle.ParchmentDim);
			float lw = Text(HudStyle.Bold, $"{lap}", new Vector2(cx, y + U(14f)), Px(36f), HudStyle.Parchment);
			if (laps > 0)
				lw += U(6f) + Text(HudStyle.Bold, $"/ {laps}", new Vector2(cx + lw + U(6f), y + U(26f)), Px(18f), HudStyle.ParchmentDim);
			cx += System.Math.Max(lw, U(70f)) + U(36f);

			Text(HudStyle.Bold, "PLACE", new Vector2(cx, y), Px(13f), HudStyle.ParchmentDim);
			float pw = Text(HudStyle.Bold, Ordinal(f.Place), new Vector2(cx, y + U(14f)), Px(36f), f.Place == 1 ? HudStyle.Amber : HudStyle.Parchment);
			pw += U(6f) + Text(HudStyle.Bold, $"/ {f.Field}", new Vector2(cx + pw + U(6f), y + U(26f)), Px(18f), HudStyle.ParchmentDim);
			cx += pw + U(40f);
		}
		else if (f.GoalValue > 0 && f.HasScores)
		{
			string unit = f.Goal switch { MeleeGoal.Captures => "CAPTURES", MeleeGoal.Kills => "KILLS", _ => "POINTS" };
			// The goal bar takes the room left after the earlier blocks, less 260 units, kept
			// between 180 and 300 units.
			float barW = System.Math.Min(U(300f), System.Math.Max(U(180f), w - (cx - x) - U(260f)));
			Text(HudStyle.Bold, $"FIRST TO {f.GoalValue} {unit}", new Vector2(cx, y), Px(13f), HudStyle.ParchmentDim);
			var bar = new Rect2(cx, y + U(22f), barW, U(10f));
			Box(bar, new Color(HudStyle.Brown, 0.9f), 5f);
			// `GoalValue` is above 0 in this branch, so the divisions are defined; both fractions
			// are clamped to 0..1.
			float leader = System.Math.Clamp((float)f.Leader / f.GoalValue, 0f, 1f);
			float mine = System.Math.Clamp((float)f.Mine / f.GoalValue, 0f, 1f);
			if (leader > 0f)
				Box(new Rect2(bar.Position, new Vector2(System.Math.Max(U(10f), barW * leader), U(10f))), HudStyle.Amber, 5f);
			// The player's orange fill is drawn over the leader's amber only while behind, so both
			// lengths show; when level or ahead, only amber is drawn.
			if (mine > 0f && f.Mine < f.Leader)
				Box(new Rect2(bar.Position, new Vector2(System.Math.Max(U(10f), barW * mine), U(10f))), HudStyle.Orange, 5f);
			Text(HudStyle.Bold, $"LEADER  {f.Leader}", new Vector2(cx, y + U(36f)), Px(16f), HudStyle.Amber);
			TextRight(HudStyle.Bold, $"{(f.TeamPlay ? "TEAM" : "YOU")}  {f.Mine}", new Vector2(cx + barW, y + U(36f)), Px(16f),
				f.Mine >= f.Leader ? HudStyle.Amber : HudStyle.Orange);
			cx += barW + U(40f);
		}

		// Ping under 90 ms is green, under 180 ms amber, and anything higher the danger colour.
		Color pingCol = f.Ping < 90 ? new Color(0.55f, 0.85f, 0.35f) : f.Ping < 180 ? HudStyle.Amber : HudStyle.Danger;
		float right = x + w;
		// While hosting, HOSTING takes the far right, and the ping moves left by its width plus 22
		// units.
		if (f.Host)
			right -= U(8f) + TextRight(HudStyle.Bold, "HOSTING", new Vector2(right, y + U(8f)), Px(16f), HudStyle.Orange) + U(14f);
		string ping = $"{f.Ping} ms";
		float pingW = Measure(HudStyle.Bold, ping, Px(16f)).X;
		TextRight(HudStyle.Bold, ping, new Vector2(right, y + U(8f)), Px(16f), HudStyle.ParchmentDim);
		// The ping dot sits 12 units to the left of the ping text, vertically level with it.
		DrawCircle(new Vector2(right - pingW - U(12f), y + U(18f)), U(5f), pingCol, true, -1f, true);
		y += U(58f);

		if (f.Kind == MeleeKind.Capture && f.Flags.Count > 0)
		{
			float half = w / 2f;
			for (int i = 0; i < f.Flags.Count; i++)
			{
				var (team, state, carrier, score) = f.Flags[i];
				// `i % 2` picks the column and `i / 2` the row; e.g. flag 3 goes in the right
				// column, second row.
				float fx = x + i % 2 * half;
				float fy = y + i / 2 * U(30f);
				Color teamCol = HudStyle.Team(MeleeKind.Capture, team);
				// State 4 draws the pennant hollow; states 1, 2 and 4 have labels below, and any
				// other state gets no text.
				Pennant(new Vector2(fx, fy + U(2f)), U(22f), teamCol, state == 4);
				float nw = Text(HudStyle.Bold, f.TeamName(team), new Vector2(fx + U(26f), fy), Px(17f), teamCol);
				string flagState = state switch
				{
					1 => "AT BASE",
					2 => "DROPPED",
					4 => carrier == null ? "TAKEN" : "TAKEN · " + carrier,
					_ => "",
				};
				Color stateCol = state == 4 ? HudStyle.Danger : state == 2 ? HudStyle.Amber : HudStyle.ParchmentDim;
				int size = Px(13f);
				// Room for the state is half the width less the pennant, the team name and 60
				// units kept for the score.
				float room = half - U(26f) - nw - U(60f);
				// Each pass drops two characters and adds "…", a net loss of one character after
				// the first pass. Trimming stops at 4 characters.
				while (flagState.Length > 4 && Measure(HudStyle.Bold, flagState, size).X > room)
					flagState = flagState[..^2] + "…";
				Text(HudStyle.Bold, flagState, new Vector2(fx + U(26f) + nw + U(8f), fy + U(4f)), size, stateCol);
				TextRight(HudStyle.Bold, $"{score}", new Vector2(fx + half - U(16f), fy - U(1f)), Px(20f), HudStyle.Parchment);
			}

			y += FlagRows(f) * U(30f) + U(8f);
		}

		// The order and the 22-unit step must match `StatusLines` and `StatusHeight`; null lines
		// take no space.
		foreach (var (line, lineCol) in new[] { (f.Connection, HudStyle.Danger), (f.HostStatus, HudStyle.ParchmentDim), (f.Debug, HudStyle.ParchmentDim) })
		{
			if (line == null) continue;
			Text(HudStyle.Regular, Fit(HudStyle.Regular, line, Px(14f), w), new Vector2(x, y), Px(14f), lineCol);
			y += U(22f);
		}

		// The closing rule sits 1 unit below the last line, where `StatusHeight` ends the block.
		DrawRect(new Rect2(x, y + U(1f), w, U(1f)), new Color(HudStyle.ParchmentDim, 0.25f));
	}

	private void BoardHead(NetHudFrame f, float x, float y, float w)
	{
		// `ScoreTable.Heads` names the three stat columns for this mode; an empty second name
		// leaves that column without a heading.
		var (first, second, third) = ScoreTable.Heads(f.Kind);
		int size = Px(14f);
		Color c = HudStyle.ParchmentDim;
		Text(HudStyle.Bold, "#", new Vector2(x + U(8f), y), size, c);
		Text(HudStyle.Bold, "DRIVER", new Vector2(x + U(64f), y), size, c);
		// The right edges 228, 156, 80 and 10 units in from the column's right side are shared
		// with `BoardRow`, so headings and figures line up.
		TextRight(HudStyle.Bold, first.ToUpperInvariant(), new Vector2(x + w - U(228f), y), size, c);
		if (second.Length > 0)
			TextRight(HudStyle.Bold, second.ToUpperInvariant(), new Vector2(x + w - U(156f), y), size, c);
		TextRight(HudStyle.Bold, third.ToUpperInvariant(), new Vector2(x + w - U(80f), y), size, c);
		TextRight(HudStyle.Bold, "PING", new Vector2(x + w - U(10f), y), size, c);
		DrawRect(new Rect2(x, y + U(22f), w, U(1f)), new Color(HudStyle.ParchmentDim, 0.3f));
	}

	private void BoardRow(NetHudFrame f, ScoreLine l, float x, float y, float w, float rowH)
	{
		int size = Px(19f);
		float ty = y + (rowH - HudStyle.Bold.GetHeight(size)) / 2f;
		// Only combat fills the middle column. There, the first column holds the score and the
		// second the kills; in other modes the first column holds kills and the second stays
		// empty.
		bool scored = f.Kind == MeleeKind.Combat;

		// A team's own row: tinted band, rank, name and member count, team totals.
		if (l.Kind == ScoreLineKind.Team)
		{
			Color team = HudStyle.Team(f.Kind, l.Team);
			// A team row is an 18%-tinted band with a solid 5-unit edge, its name in the sheared
			// title face, and its member count beside it.
			Box(new Rect2(x, y + U(3f), w, rowH - U(6f)), new Color(team, 0.18f), 5f);
			DrawRect(new Rect2(x, y + U(3f), U(5f), rowH - U(6f)), team);
			Text(HudStyle.Bold, Ordinal(l.Rank), new Vector2(x + U(12f), ty), size, team);
			string teamName = l.Name.ToUpperInvariant();
			Title(teamName, new Vector2(x + U(64f), y + (rowH - HudStyle.Title.GetHeight(Px(21f))) / 2f), Px(21f), team, false, 1.5f);
			float teamW = Measure(HudStyle.Title, teamName, Px(21f)).X;
			Text(HudStyle.Regular, $"{l.Members}", new Vector2(x + U(64f) + teamW + U(14f), ty + U(2f)), Px(15f), HudStyle.ParchmentDim);
			TextRight(HudStyle.Bold, $"{(scored ? l.Score : l.Kills)}", new Vector2(x + w - U(228f), ty), size, HudStyle.Parchment);
			if (scored)
				TextRight(HudStyle.Bold, $"{l.Kills}", new Vector2(x + w - U(156f), ty), size, HudStyle.Parchment);
			TextRight(HudStyle.Bold, $"{l.Deaths}", new Vector2(x + w - U(80f), ty), size, HudStyle.Parchment);
			return;
		}

		// Dead drivers are drawn at 55% alpha throughout their row.
		float alpha = l.Alive ? 1f : 0.55f;
		if (l.Me)
		{
			Box(new Rect2(x, y + U(2f), w, rowH - U(4f)), HudStyle.MeRow, 5f);
			DrawRect(new Rect2(x, y + U(6f), U(3f), rowH - U(12f)), HudStyle.Amber);
		}

		// On a locked board the cursor row is outlined. The outline is orange when the host is on
		// another driver, and parchment otherwise.
		if (f.BoardLocked && l.Slot == f.BoardCursor)
			Box(new Rect2(x, y + U(2f), w, rowH - U(4f)), new Color(HudStyle.Parchment, 0.08f), 5f,
				f.Host && !l.Me ? HudStyle.Orange : HudStyle.Parchment, 2f);

		// The host sees a mark tag in place of the rank, unless the mark is null, empty or "H".
		if (f.Host && l.Mark is { Length: > 0 } mark && mark != "H")
		{
			var tag = new Rect2(x + U(8f), y + U(6f), U(26f), rowH - U(12f));
			Box(tag, HudStyle.Orange, 4f);
			TextCentre(HudStyle.Bold, mark, new Vector2(tag.GetCenter().X, tag.Position.Y + (tag.Size.Y - HudStyle.Bold.GetHeight(Px(16f))) / 2f),
				Px(16f), HudStyle.Ink);
		}
		else
		{
			Text(HudStyle.Bold, $"{l.Rank}", new Vector2(x + U(12f), ty), size,
				new Color(l.Rank == 1 ? HudStyle.Amber : HudStyle.ParchmentDim, alpha));
		}

		if (l.Team > 0 && (f.TeamPlay || f.Kind == MeleeKind.Capture))
			DrawRect(new Rect2(x + U(54f), y + U(8f), U(4f), rowH - U(16f)), new Color(HudStyle.Team(f.Kind, l.Team), alpha));

		float nx = x + U(64f);
		// A dead driver gets a death star before the name, which moves the name 22 units right.
		if (!l.Alive)
		{
			Burst(new Vector2(nx + U(8f), y + rowH / 2f), U(7f), new Color(HudStyle.Danger, 0.9f));
			nx += U(22f);
		}

		string name = l.Name;
		// The name's room is the column width less 300 units for the stat columns, its own offset,
		// and 64 units when it carries a HOST badge.
		float room = w - U(300f) - (nx - x) - (l.IsHost ? U(64f) : 0f);
		// Each pass drops two characters and adds "…"; names of 3 characters or fewer are left
		// alone.
		while (name.Length > 3 && Measure(HudStyle.Bold, name, size).X > room)
			name = name[..^2] + "…";
		float nw = Text(HudStyle.Bold, name, new Vector2(nx, ty), size, new Color(l.Me ? HudStyle.Amber : HudStyle.Parchment, alpha));

		if (l.IsHost)
		{
			var badge = new Rect2(nx + nw + U(10f), y + U(9f), U(50f), rowH - U(18f));
			// The badge fill alpha is 0.2·alpha + 0.1, so it stays faintly visible on a dimmed
			// row.
			Box(badge, new Color(HudStyle.Orange, 0.2f * alpha + 0.1f), 4f, new Color(HudStyle.Orange, alpha), 1f);
			TextCentre(HudStyle.Bold, "HOST", new Vector2(badge.GetCenter().X, badge.Position.Y + (badge.Size.Y - HudStyle.Bold.GetHeight(Px(12f))) / 2f),
				Px(12f), new Color(HudStyle.Orange, alpha));
		}

		var ink = new Color(HudStyle.Parchment, alpha);
		TextRight(HudStyle.Bold, $"{(scored ? l.Score : l.Kills)}", new Vector2(x + w - U(228f), ty), size, ink);
		if (scored)
			TextRight(HudStyle.Regular, $"{l.Kills}", new Vector2(x + w - U(156f), ty), size, ink);
		TextRight(HudStyle.Regular, $"{l.Deaths}", new Vector2(x + w - U(80f), ty), size, ink);

		Color pingCol = l.Ping < 90 ? new Color(0.55f, 0.85f, 0.35f, alpha)
			: l.Ping < 180 ? new Color(HudStyle.Amber, alpha) : new Color(HudStyle.Danger, alpha);
		TextRight(HudStyle.Regular, $"{l.Ping}", new Vector2(x + w - U(10f), ty + U(2f)), Px(16f), pingCol);
	}

	private void Chat(NetHudFrame f, Rect2 sr, Vector2 v)
	{
		float l = sr.Position.X;
		float w = System.Math.Min(U(640f), sr.Size.X);
		// Chat stacks upward from 80% of the viewport height and may use up to 350 units above
		// that.
		float bottom = v.Y * 0.8f;
		float top = bottom - U(350f);
		int size = Px(19f);
		float lh = U(28f);

		float y = bottom;
		if (f.ChatOpen)
		{
			float boxH = U(46f);
			y -= boxH;
			var box = new Rect2(l, y, w, boxH);
			Box(box, HudStyle.Panel, 8f, HudStyle.Orange, 2f);

			var tag = new Rect2(l + U(8f), y + U(8f), U(56f), boxH - U(16f));
			Box(tag, HudStyle.Orange, 5f);
			TextCentre(HudStyle.Title, "SAY", new Vector2(tag.GetCenter().X, tag.Position.Y + (tag.Size.Y - HudStyle.Title.GetHeight(Px(18f))) / 2f), Px(18f), HudStyle.Ink);

			string hint = "Enter send · Esc cancel";
			float hintW = Measure(HudStyle.Regular, hint, Px(14f)).X;

			// The message, trimmed from the front so the caret stays in view.
			float left = tag.End.X + U(12f);
			// The room for typing leaves out the SAY tag, the key hint on the right and 24 units
			// of margin.
			float room = w - (left - l) - hintW - U(24f);
			string typed = f.ChatText;
			while (typed.Length > 0 && Measure(HudStyle.Regular, typed, size).X > room) typed = typed[1..];
			float tw = Text(HudStyle.Regular, typed, new Vector2(left, y + (boxH - HudStyle.Regular.GetHeight(size)) / 2f), size, HudStyle.Parchment);
			// `floor(T × 2)` flips every half second, so the caret is on for half a second and off
			// for half a second.
			if (System.Math.Floor(f.T * 2) % 2 == 0)
				DrawRect(new Rect2(left + tw + U(2f), y + U(11f), U(2f), boxH - U(22f)), HudStyle.Amber);

			Text(HudStyle.Regular, hint, new Vector2(l + w - hintW - U(12f), y + (boxH - HudStyle.Regular.GetHeight(Px(14f))) / 2f), Px(14f), HudStyle.ParchmentDim);
			y -= U(8f);
		}

		// While chat is open the age limit passed is `double.MaxValue` and the count 20; while
		// closed, 30 seconds and 8. Only chat entries pass the filter.
		var lines = f.ChatOpen ? f.Feed.Recent(f.T, double.MaxValue, 20, c => c.Kind == FeedKind.Chat)
			: f.Feed.Recent(f.T, 30d, 8, c => c.Kind == FeedKind.Chat);
		// The list is walked from its end, stacking each entry above the one before. The first
		// entry that would rise past `top` stops the walk, so entries earlier in the list are the
		// ones dropped.
		for (int i = lines.Count - 1; i >= 0; i--)
		{
			var c = lines[i];
			// Closed chat fades entries using their age; open chat shows everything at full
			// strength.
			float alpha = f.ChatOpen ? 1f : HudFeed.Alpha(f.T - c.At, 30f, 2f);

			// The sender's name is capped at 200 units before the colon, and a null sender shows
			// as just ":".
			string who = Fit(HudStyle.Bold, c.Who ?? "", size, U(200f)) + ":";
			// Messages from "Server" are amber; other senders are coloured by team, or amber for
			// the player's own.
			var whoCol = c.Who == "Server" ? HudStyle.Amber : TeamCol(c.WhoTeam, c.ByMe);
			float gap = Measure(HudStyle.Bold, who, size).X + U(8f);
			// The message wraps in the room after the name, but never narrower than 120 units.
			var wrapped = Wrap(HudStyle.Regular, c.What ?? "", size, System.Math.Max(U(120f), w - U(24f) - gap));

			// An empty message still takes one line, because the line count is at least 1.
			float rowH = System.Math.Max(1, wrapped.Count) * lh + U(6f);
			if (y - rowH < top) break;
			y -= rowH;

			// The backing panel shrinks to the widest wrapped line, capped at the chat width.
			var panel = new Rect2(l, y, System.Math.Min(w, U(24f) + gap + (wrapped.Select(s => Measure(HudStyle.Regular, s, size).X).DefaultIfEmpty(0).Max())), rowH);
			Box(panel, new Color(HudStyle.Panel, (f.ChatOpen ? 0.8f : 0.62f) * alpha), 6f);

			float ty = y + U(3f) + (lh - HudStyle.Bold.GetHeight(size)) / 2f;
			Text(HudStyle.Bold, who, new Vector2(l + U(12f), ty), size, new Color(whoCol, alpha));
			foreach (var s in wrapped)
			{
				Text(HudStyle.Regular, s, new Vector2(l + U(12f) + gap, ty), size, new Color(HudStyle.Parchment, alpha));
				ty += lh;
			}

			y -= U(4f);
		}
	}

	private void CbPanel(NetHudFrame f, Rect2 sr, Vector2 v)
	{
		var lines = new List<(string Text, Color Col, bool Hot)>();
		// The muted and transmitting lines come first, then at most four talkers.
		if (f.CbMuted) lines.Add(($"MUTED BY HOST", HudStyle.ParchmentDim, false));
		if (f.CbTx) lines.Add(($"TRANSMITTING", HudStyle.Parchment, true));
		foreach (var (name, team) in f.CbTalking.Take(4)) lines.Add(($"{name}", TeamCol(team), false));
		if (lines.Count == 0) return;

		int size = Px(17f);
		float x = sr.Position.X;
		// The CB panel stacks downward from just below the line where chat begins stacking upward.
		float y = v.Y * 0.8f + U(10f);
		float rowH = U(30f);

		foreach (var (text, col, hot) in lines)
		{
			float tw = Measure(hot ? HudStyle.Bold : HudStyle.Regular, text, size).X;
			// Panel width adds up the CB tag, its gaps, the lamp and the text; it is capped at the
			// safe width.
			float pw = U(12f) + U(40f) + U(12f) + U(18f) + tw + U(14f);
			var pr = new Rect2(x, y, System.Math.Min(pw, sr.Size.X), rowH);
			Box(pr, HudStyle.Panel, 6f, hot ? HudStyle.Orange : null, hot ? 2 : 0);

			var key = new Rect2(x + U(6f), y + U(5f), U(40f), rowH - U(10f));
			Box(key, hot ? HudStyle.Orange : HudStyle.Rust, 4f);
			TextCentre(HudStyle.Title, "CB", new Vector2(key.GetCenter().X, key.Position.Y + (key.Size.Y - HudStyle.Title.GetHeight(Px(15f))) / 2f), Px(15f), HudStyle.Ink);

			float tx = key.End.X + U(12f);
			// The transmitting lamp flips every third of a second; talker lamps stay lit amber.
			bool lit = !hot || System.Math.Floor(f.T * 3) % 2 == 0;
			DrawCircle(new Vector2(tx + U(5f), y + rowH / 2f), U(5f), lit ? (hot ? HudStyle.Danger : HudStyle.Amber) : new Color(HudStyle.Brown, 0.8f));
			tx += U(18f);
			Text(hot ? HudStyle.Bold : HudStyle.Regular, text, new Vector2(tx, y + (rowH - HudStyle.Bold.GetHeight(size)) / 2f), size, col);
			y += rowH + U(5f);
		}
	}

	private void KillFeed(NetHudFrame f, Vector2 topLeft, float maxBottom, float maxW)
	{
		int size = Px(18f);
		float lh = U(34f);
		// How many rows fit in the room, less one; e.g. 400 units of room at scale 1 gives 400 /
		// 40 = 10, minus 1 = 9. This is then capped at 6, and a negative room gives 0.
		int maxRows = System.Math.Max(0, (int)((maxBottom - topLeft.Y) / (lh + U(6f))) - 1);
		// Chat entries are left out, and so are entries with neither text nor a sender.
		var lines = f.Feed.Recent(f.T, 10f, System.Math.Min(6, maxRows), l => l.Kind != FeedKind.Chat && l.Text.Length + (l.Who?.Length ?? 0) > 0);
		float y = topLeft.Y;
		float lineH = U(34f);
		float gap = U(6f);

		foreach (var c in lines)
		{
			float alpha = HudFeed.Alpha(f.T - c.At, 10f, 1.5f);

			var segments = new List<(string Text, Color Col, Godot.Font Font)>();
			bool hero = false;
			var panel = new Color(HudStyle.Panel, 0.78f * alpha);
			var border = HudStyle.Parchment;

			switch (c.Kind)
			{
				case FeedKind.Kill:
					// The player's own kill of someone else gets an orange panel with ink text;
					// the player's own death gets a rust panel.
					if (c.ByMe && !c.OnMe) { panel = new Color(HudStyle.Orange, 0.92f * alpha); border = HudStyle.Ink; }
					else if (c.OnMe) panel = new Color(HudStyle.Rust, 0.92f * alpha);

					bool inv = c.ByMe && !c.OnMe;
					// The killer is left out when unknown or the same as the victim, so a
					// self-kill shows the victim alone.
					if (c.Who != null && c.Who != c.What)
						segments.Add((c.Who, inv ? border : TeamCol(c.WhoTeam, c.ByMe), HudStyle.Bold));
					// Kill rows get a death star in front of the victim, which is always the last
					// segment.
					hero = true;
					segments.Add(((c.What ?? "?"), inv ? border : c.OnMe ? HudStyle.Parchment : TeamCol(c.WhatTeam), HudStyle.Bold));
					break;
				case FeedKind.Join:
					segments.Add(("+", HudStyle.ParchmentDim, HudStyle.Bold));
					segments.Add((c.Who ?? "", TeamCol(c.WhoTeam), HudStyle.Bold));
					segments.Add(("joined", HudStyle.ParchmentDim, HudStyle.Regular));
					break;
				case FeedKind.Leave:
					segments.Add(("−", HudStyle.ParchmentDim, HudStyle.Bold));
					segments.Add((c.Who ?? "", TeamCol(c.WhoTeam), HudStyle.Bold));
					segments.Add(("left", HudStyle.ParchmentDim, HudStyle.Regular));
					break;
				default:
					segments.Add((c.Text.TrimStart('*', ' '), HudStyle.Amber, HudStyle.Bold));
					break;
			}

			// Room for text is the width less 14 units of padding on each side, 28 units for the
			// star on kill rows, and 8 units between segments.
			float avail = maxW - U(14f) * 2f - (hero ? U(28f) : 0f) - (segments.Count - 1) * U(8f);
			int extra = 0;
			List<string>? wrapped = null;
			// Only plain single-segment messages that overflow are wrapped; kill, join and leave
			// rows are shortened instead.
			if (c.Kind is not (FeedKind.Kill or FeedKind.Join or FeedKind.Leave) && segments.Count == 1
				&& Measure(segments[0].Font, segments[0].Text, size).X > avail)
			{
				wrapped = Wrap(segments[0].Font, segments[0].Text, size, avail);
				// At most three lines are kept. The third gets "…" added and is then fitted, so it
				// still ends in an ellipsis after trimming.
				if (wrapped.Count > 3) { wrapped = wrapped.Take(3).ToList(); wrapped[2] = Fit(segments[0].Font, wrapped[2] + "…", size, avail); }
				extra = wrapped.Count - 1;
			}
			else
			{
				for (int i = 0; i < segments.Count; i++)
					segments[i] = (Fit(segments[i].Font, segments[i].Text, size,
						System.Math.Max(U(60f), avail / segments.Count)), segments[i].Col, segments[i].Font);
			}

			// Each extra wrapped line adds 26 units to the row.
			float rowH = lineH + extra * U(26f);
			// Wrapped rows take the full feed width; other rows shrink to their content.
			float rowW = wrapped != null ? maxW : U(14f) * 2f + segments.Sum(p => Measure(p.Font, p.Text, size).X)
				+ (segments.Count - 1) * U(8f) + (hero ? U(28f) : 0f);
			var box = new Rect2(topLeft.X, y, rowW, rowH);
			Box(box, panel, 6f);
			// An amber edge marks rows about the player: their death, or a kill they made.
			if (c.OnMe || (c.ByMe && c.Kind == FeedKind.Kill))
				DrawRect(new Rect2(box.Position.X, box.Position.Y + U(6f), U(3f), lineH - U(12f)),
					new Color(HudStyle.Amber, alpha));

			float x = box.Position.X + U(14f);
			// Text is centred in the first line's height; wrapped lines then step down 26 units
			// each.
			float ty = y + (lineH - HudStyle.Bold.GetHeight(size)) / 2f;
			if (wrapped != null)
			{
				foreach (string part in wrapped)
				{
					Text(segments[0].Font, part, new Vector2(x, ty), size, new Color(segments[0].Col, alpha));
					ty += U(26f);
				}

				y += rowH + gap;
				continue;
			}

			for (int i = 0; i < segments.Count; i++)
			{
				if (hero && i == segments.Count - 1)
				{
					// The star is ink on the player's orange kill panel and amber elsewhere.
					Burst(new Vector2(x + U(10f), y + lineH / 2f), U(10f),
						new Color(c.ByMe && !c.OnMe ? HudStyle.Ink : HudStyle.Amber, alpha));
					x += U(28f);
				}

				var (text, col, font) = segments[i];
				x += Text(font, text, new Vector2(x, ty), size, new Color(col, alpha)) + U(8f);
			}

			y += rowH + gap;
		}

		// When the feed has more entries than it shows, a tail says how many more.
		if (f.Feed.More > 0)
		{
			string more = $"… and {f.Feed.More} more";
			float mw = Measure(HudStyle.Regular, more, Px(16f)).X + U(28f);
			Box(new Rect2(topLeft.X, y, mw, U(28f)), new Color(HudStyle.Panel, 0.6f), 6f);
			Text(HudStyle.Regular, more, new Vector2(topLeft.X + U(14f), y + U(4f)), Px(16f), HudStyle.ParchmentDim);
		}
	}

	// -----------------------------------------------------------------------------------------------------------------
	// An eight-point star marking a death: the vertices alternate between the radius and 0.45 of it, starting straight up.
	private void Burst(Vector2 c, float r, Color col)
	{
		// Sixteen vertices: eight at radius r for the points and eight at 0.45·r between them;
		// e.g. r = 10 gives inner vertices at 4.5.
		var points = new Vector2[16];
		for (int i = 0; i < 16; i++)
		{
			// Steps of π/8 (22.5°) from −π/2; screen y grows downward, so the first point is
			// straight up.
			float angle = i * Mathf.Pi / 8f - Mathf.Pi / 2f;
			float radius = i % 2 == 0 ? r : r * 0.45f;
			points[i] = c + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
		}

		DrawColoredPolygon(points, col);
	}

	// A flag on a pole; hollow while the flag is taken.
	private void Pennant(Vector2 at, float h, Color col, bool hollow = false)
	{
		// The pole is 2.5 units wide and the full height.
		DrawRect(new Rect2(at.X, at.Y, U(2.5f), h), HudStyle.ParchmentDim);
		// The flag is a triangle 0.8·h wide and 0.56·h tall at the top of the pole.
		var flag = new[] { new Vector2(at.X + U(2.5f), at.Y), new Vector2(at.X + U(2.5f) + h * 0.8f, at.Y + h * 0.28f), new Vector2(at.X + U(2.5f), at.Y + h * 0.56f) };
		// The outline is closed by repeating its first point at the end.
		if (hollow) DrawPolyline(flag.Append(flag[0]).ToArray(), col, U(2f), true);
		else DrawColoredPolygon(flag, col);
	}
}
