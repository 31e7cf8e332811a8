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

/// <summary>The character one key press types.</summary>
public static class TextEntry
{
    /// <summary>The printable character of a key press, or '\0' for none: a press held with
    /// Ctrl, Alt or Meta is a command, not typing. Without the engine's Unicode the key's label
    /// stands in, lower case unless Shift is down. Only Latin-1 reaches the shell's fonts.</summary>
    public static char Typed(int unicode, int keyLabel, bool shift, bool modifier)
    {
        if (modifier) return '\0';
        int c = unicode;
        if (c == 0 && keyLabel is >= 32 and < 127)
            c = keyLabel is >= 'A' and <= 'Z' && !shift ? char.ToLowerInvariant((char)keyLabel) : keyLabel;
        return c is >= 32 and < 127 or >= 160 and <= 255 ? (char)c : '\0';
    }
}
