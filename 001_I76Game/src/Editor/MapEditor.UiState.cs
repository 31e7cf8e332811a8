/*
 * Holds state shared by the editor's UI code: the toast deadline, SyncUi's re-entry guard, the
 * brush table that feeds the tool buttons and status line, and cached panel, frame count and stock
 * map list.
 */
using System.Collections.Generic;
using Godot;
using I76.Editor;
using I76.Formats.Mission;
using I76.Formats.Vfs;

namespace I76.Game.Editor;

public partial class MapEditor
{
    private double _toastUntil;
    private bool _syncing;

    /// <summary>
    /// Row order is button order; Tag is the number key shown, empty for Surface.
    /// </summary>
    private static readonly (BrushKind Kind, string Tag, string Label, string Tip)[] Tools =
    {
        (BrushKind.Raise, "1", "RAISE", "Lift the ground"),
        (BrushKind.Lower, "2", "LOWER", "Dig it down"),
        (BrushKind.Smooth, "3", "SMOOTH", "Even bumps out"),
        (BrushKind.Flatten, "4", "FLATTEN", "To the height under the first click"),
        (BrushKind.Level, "5", "LEVEL", "To a typed or picked height"),
        (BrushKind.Rough, "6", "ROUGHEN", "Add noise"),
        (BrushKind.Surface, "", "SURFACE", "Paint the ground's surface type: tyre grip and sounds, plants"),
    };

    private MapLookPanel? _style;
    private int _statusFrame;
    private List<MapListing>? _stock;
    private Control? _picker;
}
