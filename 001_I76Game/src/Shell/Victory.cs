using Godot;

namespace I76.Game.Shell;

/// <summary>The lightest finisher per scenario; only a lighter finish
/// replaces the held record.</summary>
public static class Victory
{
    const string Path = "user://victory.cfg";

    /// <summary>The held record: (model, mass kg).</summary>
    public static (int Model, int Mass)? Lightest(string scenario)
    {
        var cf = new ConfigFile();
        // A missing file, a missing section or a missing model key reads as no record.
        return cf.Load(Path) == Error.Ok && cf.HasSectionKey(scenario, "model")
            ? ((int)cf.GetValue(scenario, "model"), (int)cf.GetValue(scenario, "mass"))
            : null;
    }

    /// <param name="mass">Kilograms, as the screens weigh them.</param>
    public static void Record(string scenario, int model, float mass)
    {
        if (model < 0)
            return;                         // no mech fought
        // The mass is truncated, so 1234.9 kg is stored and compared as 1234.
        int m = (int)mass;
        // An equal mass keeps the earlier holder; only a strictly lighter finish replaces it.
        if (Lightest(scenario) is (_, int held) && held <= m)
            return;
        var cf = new ConfigFile();
        // The file is reloaded so records for other scenarios survive the save.
        cf.Load(Path);                      // absent is an empty record
        cf.SetValue(scenario, "model", model);
        cf.SetValue(scenario, "mass", m);
        cf.Save(Path);
    }
}
