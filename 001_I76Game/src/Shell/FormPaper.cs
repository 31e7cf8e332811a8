/*
 * Builds one paper sheet per palette array, cached by array identity, and copies its clipped
 * pixels into a frame panel with offset edge bands. PopupInk sends popup drawing straight into the
 * frame in faithful mode, or else into a vector layer over it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using I76.Formats.Shell;

namespace I76.Game.Shell;

/// <summary>
/// Form paper: one 640x480 paper sheet per palette, which form panels are filled from.
/// </summary>
public static class FormPaper
{
	/// <summary>
	/// The keys are compared by reference, so an equal palette held in a different array makes a
	/// second sheet.
	/// </summary>
	private static readonly Dictionary<byte[], Pcx> Made = new(ReferenceEqualityComparer.Instance);

	public static Pcx For(byte[] palette)
	{
		return Made.TryGetValue(palette, out var paint) ? paint : Made[palette] = PaperSheet.Make(Pcx.Create(640, 480, new byte[640 * 480], palette), false);
	}

	public static void Panel(ShellFrame f, int x, int y, int w, int h)
	{
		var paint = For(f.Palette);
		for (var y0 = Math.Max(0, y); y0 < Math.Min(480, y + h); y0++)
		for (var x0 = Math.Max(0, x); x0 < Math.Min(640, x + w); x0++)
			f.Fill(x0, y0, 1, 1, paint.Pixels[(y0 * 640) + x0]);
		// These bands use colour index 15 and sit 6 pixels in from the corner, below the panel and
		// to its right.
		f.Fill(x + 6, y + h, w, 6, 15);
		f.Fill(x + w, y + 6, 6, h, 15);
	}
}

/// <summary>
/// The ink that sits over the shell's own frame.
/// </summary>
public sealed class PopupInk
{
	private InkLayer _layer;

	public InkPen Begin(Shell shell)
	{
		if (shell.Faithful)
		{
			Drop();
			return InkPen.Into(shell.Frame);
		}
		var shapes = new List<InkShape>();
		if (_layer == null)
		{
			_layer = new InkLayer { Shown = () => !shell.OverlayOpen };
			shell.AddLayerOverFrame(_layer);
		}
		// Each Begin gives the layer a fresh list, so shapes from the previous pass are dropped.
		_layer.Shapes = shapes;
		return InkPen.Vectors(shapes);
	}

	public void Drop() { _layer?.QueueFree(); _layer = null; }
}
