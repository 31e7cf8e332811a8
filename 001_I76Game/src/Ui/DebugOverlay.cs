/*
 * Draws a white, black-outlined label in the top-left corner that shows the frame rate, rounded to
 * a whole number, and below it whatever the Text callback returns.
 */
using System;
using Godot;

namespace I76.Game.Ui;

/// <summary>Dev-only line: FPS + a caller-supplied status string.</summary>
public partial class DebugOverlay : CanvasLayer
{
    public Func<string>? Text { get; set; }
    private Label? _label;

    public override void _Ready()
    {
        _label = new Label { Position = new Vector2(8, 8) };
        _label.AddThemeColorOverride("font_color", Colors.White);
        _label.AddThemeColorOverride("font_outline_color", Colors.Black);
        _label.AddThemeConstantOverride("outline_size", 4);
        AddChild(_label);
    }

    /// <summary>
    /// Rebuilt every frame after _Ready has created the label; with no Text callback set, the
    /// second line is empty.
    /// </summary>
    public override void _Process(double delta) =>
        _label!.Text = $"{Engine.GetFramesPerSecond():0} fps\n{Text?.Invoke()}";
}
