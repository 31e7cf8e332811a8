namespace I76.Game.Editor.RoadTools;

using Godot;
using I76.Editor.Roads;
using I76.Game.Net;

/// <summary>
/// Road editor tool — the settings panel and its periodic refresh.
/// </summary>
public sealed partial class RoadTool : Node
{
    /// <summary>Bring the settings panel in line with the static settings. Safe to call before the
    /// panel exists.</summary>
    public void SyncPanel()
    {
        if (_panel == null || !GodotObject.IsInstanceValid(_panel)) return;
        _syncing = true;   // programmatic writes to the sliders must not fire our callbacks
        _panel.Visible = Active;
        if (_brushPanel != null && GodotObject.IsInstanceValid(_brushPanel)) _brushPanel.Visible = !Active;

        foreach (var (m, b) in _modeButtons) b.SetPressedNoSignal(Active && m == Mode);
        foreach (var (k, b) in _kindButtons) b.SetPressedNoSignal(k == Kind);
        // Buttons match by width class rather than exact value, so any width in the same wide or
        // narrow class as Width stays lit.
        foreach (var (w, b) in _widthButtons)
            b.SetPressedNoSignal(RoadBuilder.IsWideWidth(w) == RoadBuilder.IsWideWidth(Width));

        SyncBuild();
        _angleB?.SetPressedNoSignal(Snap.Angle);
        _gridB?.SetPressedNoSignal(Snap.Grid);
        _roadsB?.SetPressedNoSignal(Snap.Roads);
        _structB?.SetPressedNoSignal(Snap.Structures);
        _chainB?.SetPressedNoSignal(Chain);
        _conformB?.SetPressedNoSignal(Conform);
        if (_gradeS != null)
        {
            _gradeS.SetValueNoSignal(MaxGrade * 100f);
            _gradeL.Text = $"MAX GRADE   {MaxGrade * 100f:0}%";
        }
        if (_shoulderS != null)
        {
            _shoulderS.SetValueNoSignal(Shoulder);
            _shoulderL.Text = $"SHOULDER   {Shoulder:0} m";
        }
        // The guard is cleared before SyncEnds so that call runs as a normal sync rather than a
        // suppressed slider write.
        _syncing = false;
        SyncEnds(force: true);
    }

    /// <summary>Every fourth call while active, refresh the end section, the readout and the hint;
    /// while inactive, hide the end section.</summary>
    public void UpdateUi()
    {
        // The increment sits after the Active and readout checks, so the counter only advances
        // while a live readout exists; with a valid readout, 4, 8, 12... refresh, so three of
        // every four calls skip the text and colour work.
        if (Active && _readout != null && GodotObject.IsInstanceValid(_readout) && ++_uiFrame % 4 == 0)
        {
            SyncEnds(force: false);
            _readout.Text = Readout();
            _hintL.Text = Hint;
            _hintL.AddThemeColorOverride("font_color", HintIsProblem ? HudStyle.Danger : HudStyle.Amber);
            // Returning here skips hiding the end section, which only applies while inactive.
            return;
        }
        if (!Active && _endBox != null && GodotObject.IsInstanceValid(_endBox))
            _endBox.Visible = false;
    }
}
