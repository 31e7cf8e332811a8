/*
 * Builds the Audio Control overlay from a snapshot of the settings, taken in Build before any row
 * exists. Each level row has a value button that steps its byte in Settings.Audio and boxes that
 * set it directly, and every change goes through Apply. The microphone row cycles through
 * PlayOptionsScreen's helpers, and the HiFi row appears only when HiFiAudio.Installed is true.
 * Done saves the settings, while Cancel restores the snapshot before returning to Options.
 */
using Godot;
using I76.Formats.Shell;
using I76.Game.Assets;
using System;
using System.Collections.Generic;
using System.Linq;

namespace I76.Game.Shell;

/// <summary>Audio Control's extra rows: the microphone row always, HiFi Audio
/// only while the pack provides it.</summary>
public static class AudioControlRows
{
    public const string Mic = "CB Microphone";
    public const string HiFiAudio = "HiFi Audio";

    /// <summary>
    /// The microphone label always comes first, and HiFi Audio is added after it only when pack is
    /// true.
    /// </summary>
    public static IReadOnlyList<string> Labels(bool pack) =>
        pack ? [Mic, HiFiAudio] : [Mic];
}

/// <summary>The Audio Control menu (record 7): Music/SFX/Voice levels with
/// ten boxes each, the CB microphone, and HiFi Audio when installed. Done
/// saves; Cancel rolls back the snapshot.</summary>
public sealed class AudioScreen : OverlayScreen
{
    public AudioScreen()
    {
    }

    protected override int Record => 7;

    private static readonly (int Y, string Label, int Boxes)[] Rows = [(140, "Music Level", 10), (209, "Sfx Level", 10), (278, "Voice Level", 10)];
    private byte[] _saved = [];
    private string _savedMic = "";
    private bool _savedHiFi;

    protected override void Build()
    {
        var s = Shell.Settings;
        // Cloning keeps the snapshot apart from the live array that the rows edit, so Cancel has
        // untouched values to copy back.
        _saved = (byte[])s.Audio.Clone();
        _savedMic = s.CbMic;
        _savedHiFi = s.HiFiAudio;
        for (int r = 0; r < Rows.Length; r++)
        {
            int row = r;                // captured: Apply needs the row, not the loop
            var (Y, label, boxes) = Rows[r];
            Add(204, Y, label);
            // Levels 0 and 1 both read "Off", and 5 reads "5.00". Clicking at 10 wraps to 0.
            Add(400, Y, () => s.Audio[row] < 2 ? "Off" : $"{s.Audio[row]}.00", () =>
            {
                // past the top it wraps round to off
                s.Audio[row] = (byte)(s.Audio[row] >= boxes ? 0 : s.Audio[row] + 1);
                Apply(row);
            });
            for (int b = 1; b <= boxes; b++)
            {
                // Box n shows checked when the level is at least n, so level 4 checks boxes 1–4.
                // Box 10 sits at x = 355.
                int n = b;
                Add(202 + 17 * (b - 1), Y + 24, () => Check(s.Audio[row] >= n), () => { s.Audio[row] = (byte)n; Apply(row); }, Small, 12, 15);
            }
        }
        // The CB microphone selector.
        Frame.CopyBackground(200, 324, 150, 18, 200, 371);
        var visible = AudioControlRows.Labels(HiFiAudio.Installed);
        Add(204, 347, "CB Microphone");
        Add(204, 371, () => PlayOptionsScreen.MicLabel(s.CbMic),
            () => s.CbMic = PlayOptionsScreen.NextMic(s.CbMic), null, 300, 18);
        if (visible.Contains(AudioControlRows.HiFiAudio))
        {
            Frame.CopyBackground(240, 405, 14, 16, 206, 405);
            Frame.CopyBackground(240, 405, 14, 16, 332, 405);
            Add(204, 400, "HiFi Audio");
            // ApplyHiFi sets both the saved setting and the live asset flag, so the two never
            // disagree.
            Add(400, 400, () => s.HiFiAudio ? "On" : "Off", () => ApplyHiFi(!s.HiFiAudio));
            Add(204, 420, () => Game.Assets.HiFiAudio.Label ?? "", null, Small);
        }
        Add(350, 438, "Done", () => { s.Save(); Shell.Overlay(new OptionsScreen()); }, Small);
        Add(402, 438, "Cancel", () =>
        {
            Array.Copy(_saved, s.Audio, 4);
            s.CbMic = _savedMic;
            ApplyHiFi(_savedHiFi);
            Apply(0);
            Shell.Overlay(new OptionsScreen());
        }, Small);
    }

    private void ApplyHiFi(bool on)
    {
        Shell.Settings.HiFiAudio = on;
        Game.Assets.HiFiAudio.Enabled = on;
    }

    private void Apply(int row)
    {
        // Row 0 only re-applies the music level. Rows 1 and 2 push the whole audio settings and
        // play a preview for that row.
        if (row == 0) Shell.ApplyMusicLevel();
        else { Boot.Main.ApplyAudio(Shell.Settings); Ui.LevelPreview.Play(Shell, Shell.Vfs, row); }
    }
}
