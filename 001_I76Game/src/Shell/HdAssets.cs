using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using I76.Formats.Shell;
using I76.Game.Assets;
using Environment = System.Environment;

namespace I76.Game.Shell;

/// <summary>The HD menu overlay: reads HD pack files by relative path.</summary>
public static class HdAssets
{
    /// <summary>The engine revision this build is, compared against the pack's <c>MinEngine</c>.</summary>
    public const string EngineVersion = "1.1";

    static HdSource _source;
    static bool _probed;

    /// <summary>The pack, however it was reached, or null when there is none.</summary>
    public static HdSource Source { get { Probe(); return _source; } }

    /// <summary>True when HD menu art will show.</summary>
    public static bool Installed => Source is not null;

    /// <summary>What the notice under the title says: the pack's label, else "folder"; null when there is no pack.</summary>
    public static string? Label { get { HdSource s = Source; return s is null ? null : s.Info?.ToString() ?? "folder"; } }

    /// <summary>Looks for the pack once: the I76_TEX_DIR folder first, then a found tex-menu pack.</summary>
    static void Probe()
    {
        // Runs once per process; a pack added or an environment variable changed later is not seen
        // until restart.
        if (_probed) return;
        _probed = true;
        string? env = Environment.GetEnvironmentVariable("I76_TEX_DIR");
        if (env is { Length: > 0 } && Directory.Exists(env))
        {
            _source = new HdDirSource(env);
        }
        else if (HdPacks.Found.Get("tex-menu") is { } pack)
        {
            // A broken or unreadable archive only warns and leaves the overlay off instead of
            // failing startup.
            try { _source = pack.Open(); }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
            { GD.PushWarning("HD menu pack: " + pack.Path + ": " + e.Message); }
        }

        if (_source is null) { GD.Print("HD menu art: none (no I76_TEX_DIR, and no tex-menu folder or I26-HD-*.zip / i76-hd-*.zip holding one in the user folder or beside the program)"); return; }
        GD.Print($"HD menu art: {_source.Origin} ({_source.Count} files" + (_source.Info is { } k ? $", {k}, {k.Date}" : "") + ")");
        if (_source.Info is not { } info) return;
        // A pack newer than this engine is still used; the mismatch is only warned about.
        if (!string.IsNullOrEmpty(info.MinEngine) && HdPackInfo.Compare(info.MinEngine, EngineVersion) > 0)
            GD.PushWarning("HD menu pack needs engine " + info.MinEngine + ", this is " + EngineVersion);
    }

    /// <summary>
    /// Enabled turns the overlay off for art without dropping the probed source; fonts read the
    /// source directly and ignore it.
    /// </summary>
    public static bool Exists(string rel)
        => Enabled && (Source?.Exists(rel) ?? false);

    public static byte[]? Read(string rel)
        => Enabled ? Source?.Read(rel) : null;

    /// <summary>The first of stem + ".webp", ".png", ".jpg" that exists in the pack.</summary>
    public static string? Find(string stem)
        => new[] { ".webp", ".png", ".jpg" }.Select(e => stem + e).FirstOrDefault(Exists);

    public static Image? LoadImage(string? rel)
    {
        if (rel is null) return null;
        if (Read(rel) is not { } buf) return null;
        var img = new Image();
        // The extension is lowercased before matching, so "X.PNG" decodes as PNG; any other
        // extension yields null.
        var err = rel.ToLowerInvariant() switch
        {
            var l when l.EndsWith(".webp", StringComparison.Ordinal) => img.LoadWebpFromBuffer(buf),
            var l when l.EndsWith(".png", StringComparison.Ordinal) => img.LoadPngFromBuffer(buf),
            var l when l.EndsWith(".jpg", StringComparison.Ordinal) || l.EndsWith(".jpeg", StringComparison.Ordinal) => img.LoadJpgFromBuffer(buf),
            _ => Error.FileUnrecognized,
        };
        // A decoder can report Ok yet leave an empty image, so both are checked; callers get null
        // rather than a blank texture.
        return err != Error.Ok || img.IsEmpty() ? null : img;
    }

    static bool NoSystemFonts => Environment.GetEnvironmentVariable("I76_NO_SYSTEM_FONTS") == "1";

    static FontFile? PackFont(string file, TextServer.FontAntialiasing aa, TextServer.Hinting hinting)
    {
        // Fonts live under "fonts/" in the pack and are read whether or not Enabled is set.
        if (Source?.Read("fonts/" + file) is not { } buf) return null;
        return new FontFile { Data = buf, Antialiasing = aa, Hinting = hinting };
    }

    /// <summary>Impact from the pack, else the system's Impact, else null.</summary>
    public static Font? Impact(TextServer.FontAntialiasing aa, TextServer.Hinting hinting = TextServer.Hinting.Light)
    {
        if (PackFont("impact.ttf", aa, hinting) is { } packed) return packed;
        if (NoSystemFonts) return null;
        var fn = new SystemFont { FontNames = new[] { "Impact" }, Antialiasing = aa, Hinting = hinting };
        // SystemFont falls back to some other face when Impact is absent, so the resolved name is
        // compared to tell a real match from a substitute.
        return fn.GetFontName().Equals("Impact", StringComparison.OrdinalIgnoreCase) ? fn : null;
    }

    /// <summary>Arial from the pack, else a system font from a list of look-alikes.</summary>
    public static Font? Arial(bool bold, TextServer.FontAntialiasing aa, TextServer.Hinting hinting = TextServer.Hinting.Light)
    {
        if (PackFont(bold ? "arialbd.ttf" : "arial.ttf", aa, hinting) is { } packed) return packed;
        if (NoSystemFonts) return null;
        // Unlike Impact, the resolved name is not checked: any face from the look-alike list, or
        // the generic sans-serif, is accepted.
        return new SystemFont { FontNames = new[] { "Arial", "Liberation Sans", "Arimo", "Helvetica", "sans-serif" }, FontWeight = bold ? 700 : 400, Antialiasing = aa, Hinting = hinting };
    }

    /// <summary>The menu fonts found neither in the pack nor on the system.</summary>
    public static List<string> MissingFonts()
    {
        // QA hook: pretend both/one is missing without touching the font setup, so the warning's own driver can be driven.
        if (Environment.GetEnvironmentVariable("I76_FONTS_MISSING") is { Length: > 0 } forced)
        {
            var fake = new List<string>();
            // "1" and "both" fake both fonts, a single name fakes just that one, and any other
            // non-empty value fakes none.
            if (forced is "1" or "both" or "Impact") fake.Add("Impact");
            if (forced is "1" or "both" or "Arial") fake.Add("Arial");
            return fake;
        }

        var missing = new List<string>();
        foreach (var pair in new[] { ("Impact", "impact.ttf"), ("Arial", "arial.ttf") })
        {
            // Only the regular Arial file counts here, so a pack with arialbd.ttf alone still
            // reports Arial missing when the system lacks it.
            if (Source?.Read("fonts/" + pair.Item2) is not null) continue;
            if (NoSystemFonts) { missing.Add(pair.Item1); continue; }
            var fn = new SystemFont { FontNames = new[] { pair.Item1 } };
            // Same substitute check as Impact: a differing resolved name means the family is not
            // installed.
            if (!fn.GetFontName().Equals(pair.Item1, StringComparison.OrdinalIgnoreCase)) missing.Add(pair.Item1);
        }
        return missing;
    }

    /// <summary>
    /// Expects one or two entries; an empty list throws on missing[0].
    /// </summary>
    public static string FontsNotice(IReadOnlyList<string> missing)
        => (missing.Count == 2 ? "ARIAL AND IMPACT ARE" : missing[0].ToUpperInvariant() + " IS") + " MISSING. INSTALL THE MS CORE FONTS.";

    public static string FontsAdvice(IReadOnlyList<string> missing)
        => string.Join(" and ", missing) + " not installed (menus use a stand-in font): "
           + (OS.GetName() == "Linux" ? "install the Microsoft core fonts (ttf-mscorefonts-installer on Debian/Ubuntu, msttcore-fonts-installer on Fedora, ttf-ms-fonts on Arch)" : "install the Microsoft core fonts");

    /// <summary>A key that changes when the pack or the file's size changes.</summary>
    public static string Stamp(string rel) => $"{Source?.Origin}|{Source?.Info?.Version}|{Read(rel)?.Length}";

    public static bool Enabled { get; set; } = true;
}
