using Godot;
using I76.Game.Shell;
using I76.Sim.Missions;

namespace I76.Game.Net;

/// <summary>HD HUD palette: dark translucent ground under parchment/amber/orange chrome,
/// plus team tints and the HD interface fonts.</summary>
public static class HudStyle
{
    public static readonly Color Ink = new(0.105f, 0.063f, 0.040f, 1f);
    /// <summary>Panel fill — the Ink ground, translucent so the frame shows.</summary>
    public static readonly Color Panel = new(0.105f, 0.063f, 0.040f, 0.86f);
    public static readonly Color PanelSoft = new(0.105f, 0.063f, 0.040f, 0.62f);
    public static readonly Color Edge = new(0.95f, 0.87f, 0.72f, 0.12f);
    public static readonly Color Parchment = new(0.949f, 0.886f, 0.745f, 1f);    // #f2e2be text
    public static readonly Color ParchmentDim = new(0.79f, 0.70f, 0.55f, 1f);    // secondary caption
    public static readonly Color Amber = new(1f, 0.71f, 0.18f, 1f);              // #ffb52e warning edge
    public static readonly Color Orange = new(0.94f, 0.48f, 0.12f, 1f);          // #f07a1e accent rule
    public static readonly Color Rust = new(0.72f, 0.25f, 0.11f, 1f);
    public static readonly Color Brown = new(0.43f, 0.23f, 0.10f, 1f);           // #6d3a1a shadow rule
    public static readonly Color Danger = new(0.90f, 0.27f, 0.17f, 1f);
    /// <summary>
    /// Amber at 16% alpha, light enough to sit under parchment text.
    /// </summary>
    public static readonly Color MeRow = new(1f, 0.71f, 0.18f, 0.16f);           // amber row wash

    /// <summary>Team tints over near-black fills; Spanky melees use the network team colours
    /// with a grey team 4.</summary>
    public static Color Team(MeleeKind kind, int team) => team switch
    {
        <= 0 => Parchment,
        4 when kind == MeleeKind.Spanky => new Color(0.62f, 0.62f, 0.66f, 1f),
        _ when kind == MeleeKind.Spanky => NetHud.TeamColour(team),
        1 => new Color(0.66f, 0.68f, 0.72f, 1f),   // silver
        2 => new Color(0.86f, 0.52f, 0.62f, 1f),   // Heather
        3 => new Color(0.92f, 0.22f, 0.24f, 1f),   // red
        4 => new Color(1f, 0.84f, 0.22f, 1f),      // Yello
        5 => new Color(0.25f, 0.85f, 0.82f, 1f),   // teal
        6 => new Color(0.74f, 0.52f, 0.86f, 1f),   // periwinkle
        7 => new Color(0.72f, 0.48f, 0.26f, 1f),   // Tan
        8 => new Color(0.5f, 0.5f, 0.56f, 1f),     // Gray
        _ => Parchment,
    };

    // HD faces — file-backed, else generic system faces.
    // Resolved at first use, not at static init.

    private static Font? _impact, _bold, _regular;

    /// <summary>Display face; falls back to Bold.</summary>
    public static Font Title => _impact ??= HdAssets.Impact(TextServer.FontAntialiasing.Gray) ?? Bold;

    /// <summary>Interface sans, bold.</summary>
    public static Font Bold => _bold ??= HdAssets.Arial(true, TextServer.FontAntialiasing.Gray)
                             ?? ThemeDB.FallbackFont;

    /// <summary>Interface sans, regular.</summary>
    public static Font Regular => _regular ??= HdAssets.Arial(false, TextServer.FontAntialiasing.Gray)
                                ?? ThemeDB.FallbackFont;
}
