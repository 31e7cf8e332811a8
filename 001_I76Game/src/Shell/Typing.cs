using System.Linq;
using Godot;

namespace I76.Game.Shell;

/// <summary>Typed letters and the click, together. Shell/Typing.cs.</summary>
internal static class Typing
{
    /// <summary>Up to <paramref name="max"/> letters typed in, backspace taking
    /// one away, enter or escape ending it: <c>true</c> on the end.
    /// Shell/Typing.cs.</summary>
    public static bool Edit(Shell sh, ref string s, int max)
    {
        // Characters past max are dropped, not wrapped or queued.
        foreach (char c in sh.Typed)
        {
            if (s.Length < max)
            {
                s += c;
            }
        }

        // Removes one character per tick at most, after that tick's typed characters are added.
        if (sh.Keys.Contains(Key.Backspace) && s.Length > 0)
        {
            s = s[..^1];
        }

        // A click also ends editing; Escape keeps the text like Enter does.
        return sh.Keys.Contains(Key.Enter)
            || sh.Keys.Contains(Key.KpEnter)
            || sh.Keys.Contains(Key.Escape)
            || sh.Clicked;
    }
}
