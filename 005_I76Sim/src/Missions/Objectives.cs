/*
 * Keeps one int of bit flags per objective, indexed from 1 by the script's numbers. The
 * constructor hides objectives whose second item is true. Success and Fail give a verdict only
 * once: after either bit is set, both just log. A hidden objective may still get a verdict, with a
 * logged warning.
 */
using I76.Formats.Mission;

namespace I76.Sim.Missions;

/// <summary>
/// A mission's objective flags as the script sets them: succeeded, failed or
/// revealed. A verdict once given holds; success and revealing play the note
/// sound.
/// </summary>
public sealed class Objectives
{
    public const int Hidden = 1, Succeeded = 2, Failed = 4;
    public const string NoteSound = "cnote.wav";

    public ObjectiveText Text { get; }
    public int[] Flags { get; }
    public event Action<string>? Sound;
    public Action<string> Log { get; set; } = _ => { };

    public Objectives(ObjectiveText text)
    {
        Text = text;
        // Objectives whose second item is true start hidden. All others start at 0, which Describe
        // reads as "open".
        Flags = text.Objectives.Select(o => o.Item2 ? Hidden : 0).ToArray();
    }

    bool Valid(int n, string what)
    {
        // Objective 1 maps to Flags[0]. Zero, negatives or numbers past the count are only logged.
        if (n >= 1 && n <= Flags.Length) return true;
        Log($"{what}: objective {n} does not exist");
        return false;
    }

    public void Success(int n)
    {
        if (!Valid(n, "success")) return;
        // The ref lets the OR below change the stored flag, not a copy.
        ref var f = ref Flags[n - 1];
        if ((f & (Succeeded | Failed)) != 0) { Log($"success: objective {n} is already {Describe(f)}"); return; }
        if ((f & Hidden) != 0) Log($"success: objective {n} is hidden");
        f |= Succeeded;
        Sound?.Invoke(NoteSound);
    }

    public void Fail(int n)
    {
        if (!Valid(n, "fail")) return;
        ref var f = ref Flags[n - 1];
        if ((f & (Succeeded | Failed)) != 0) { Log($"fail: objective {n} is already {Describe(f)}"); return; }
        if ((f & Hidden) != 0) Log($"fail: objective {n} is hidden");
        f |= Failed;
    }

    public void Reveal(int n)
    {
        if (!Valid(n, "reveal")) return;
        // Clears only Hidden and keeps any verdict. The sound plays even when the objective was
        // already shown.
        Flags[n - 1] &= ~Hidden;
        Sound?.Invoke(NoteSound);
    }

    public static string Describe(int f) =>
        (f & Failed) != 0 ? "failed" : (f & Succeeded) != 0 ? "succeeded"
        : (f & Hidden) != 0 ? "hidden" : "open";
}
