/*
 * Shows a mission picture letterboxed into a 640x480 frame over black and, in the notepad view
 * when a font is set, draws the objectives over it. _Ready makes the control fill its parent, keep
 * running while the tree is paused, stop mouse input and redraw on resize. _Input accepts the
 * first fresh key press, or a pad button turned into a key, and passes it to Closed once. _Draw
 * uses Wrap to split each objective by its measured width.
 */
namespace I76.Game.Ui;
using System.Collections.Generic;
using Godot;

/// <summary>
/// A mission picture over black, any key backs out. In the notepad view the
/// objectives ride along, finished ones struck through.
/// </summary>
public partial class MissionPicture : Control {
	public enum Kind {
		Map = 0,
		Notepad = 1,
	}

	/// <summary>The notepad body, in pixels of the 640x480 frame.</summary>
	private const float Left = 82, Top = 102, Width = 448, Pitch = 16;
	private const float CellEm = 11.532125f;
	/// <summary>The text's ink and strikethrough colours.</summary>
	private static readonly Color Ink = Color.Color8(16, 16, 16, 255), Strike = Color.Color8(50, 50, 50, 255);

	public required Kind What { get; init; }
	public required Texture2D Picture { get; init; }
	public IReadOnlyList<(string Text, int Flags)> Objectives { get; init; } = [];
	public Font? Lee { get; init; }
	/// <summary>The key that backed out.</summary>
	public required System.Action<InputEventKey> Closed { get; init; }

	public override void _Ready()
	{
		ProcessMode = ProcessModeEnum.Always;
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		MouseFilter = MouseFilterEnum.Stop;
		Resized += QueueRedraw;
	}

	private bool _done;

	public override void _Input(InputEvent e)
	{
		if (_done)
			return;
		var key = e as InputEventKey;
		// A or B always counts on a pad GodotPads.IsStandard accepts; Start or Back counts only
		// when Controls has no binding for it. Start becomes Escape and the others a key with no
		// keycode.
		if (e is InputEventJoypadButton { Pressed: true, ButtonIndex: JoyButton.A or JoyButton.B or JoyButton.Start or JoyButton.Back }
			and { } jb && GodotPads.IsStandard(jb.Device) && (jb.ButtonIndex is JoyButton.A or JoyButton.B || !Controls.PadButtonBound(jb.ButtonIndex)))
			key = new InputEventKey { Pressed = true, Keycode = jb.ButtonIndex == JoyButton.Start ? Key.Escape : Key.None };
		if (key is not { Pressed: true, Echo: false })
			return;
		GetViewport().SetInputAsHandled();
		// Latches so that Closed runs once, even if more input arrives before the control goes
		// away.
		_done = true;
		Closed(key);
	}

	public override void _Draw()
	{
		base.DrawRect(new Rect2(Vector2.Zero, Size), Colors.Black);
		// Letterbox the 640x480 frame.
		var scale = Mathf.Min(Size.X / 640, Size.Y / 480);
		var origin = (Size - new Vector2(640, 480) * scale) / 2;
		base.DrawTextureRect(Picture, new Rect2(origin, new Vector2(640, 480) * scale), false);
		if (What != Kind.Notepad || Lee == null)
			return;
		// At scale 1.5 this gives round(17.30) = 17, with 1 as the floor.
		var size = Mathf.Max(1, Mathf.RoundToInt(CellEm * scale));
		var asc = Lee.GetAscent(size);
		float y = Top;
		foreach (var (text, flags) in Objectives)
		{
			// Labels are not drawn.
			if ((flags & 1) != 0)
				continue;
			foreach (var line in Wrap(text, Width * scale, size))
			{
				var at = origin + new Vector2(Left, y) * scale;
				DrawString(Lee, at + new Vector2(0, asc), line, fontSize: size, modulate: Ink);
				if ((flags & 2) != 0)
				{
					var w = Lee.GetStringSize(line, HorizontalAlignment.Left, -1, size).X;
					DrawLine(at + new Vector2(0, 7 * scale), at + new Vector2(w, 7 * scale), Strike, Mathf.Max(1, scale));
				}
				// y stays in frame units and is scaled at each line; the extra Pitch below leaves
				// a blank line between objectives.
				y += Pitch;
			}
			y += Pitch;
		}
	}

	private List<string> Wrap(string text, float width, int size)
	{
		var lines = new List<string>();
		var line = "";
		foreach (var word in text.Split(' '))
		{
			var t = line.Length == 0 ? word : line + " " + word;
			// A line is only broken when it already holds text, so a word wider than the width
			// sits alone on its own line.
			if (line.Length > 0 && Lee!.GetStringSize(t, HorizontalAlignment.Left, -1, size).X > width)
			{
				lines.Add(line);
				line = word;
			}
			else
				line = t;
		}
		if (line.Length > 0)
			lines.Add(line);
		return lines;
	}
}
