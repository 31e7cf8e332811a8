using System;
using System.Linq;
using Godot;
using I76.Formats.Shell;

namespace I76.Game.Shell;

/// <summary>One-line text box with a title, OK/Cancel and a caret.</summary>
public sealed class PasswordPopup : ShellScreen
{
    const int X = 179, Y = 194;

    public required ShellFont Font { get; init; }
    /// <summary>The game the password belongs to, shown in the title.</summary>
    public string Game { get; init; }
    /// <summary>Draw the text as asterisks behind the caret.</summary>
    public bool Mask { get; init; }
    static readonly Rect2I Ok = new(119, 61, 42, 16);
    public string Text { get; set; } = "";
    public required Action<string> Closed { get; init; }

    public override bool EscapeOpensOptions => false;
    /// <summary>Typing goes to the field.</summary>
    public override bool TextEditing => true;

    public override void Enter()
    {
        Draw();
    }

    public override void Tick()
    {
        // Typing edits the field; '~' is the font's centring mark and is never taken.
        bool changed = false;
        foreach (char c in Shell.Typed)
            if (Text.Length < 32 && c != '~' && Font.Glyph(c) != null) { Text += c; changed = true; }
        if (Shell.Keys.Contains(Key.Backspace) && Text.Length > 0) { Text = Text[..^1]; changed = true; }
        if (changed) Draw();
        // Escape cancels with no password; Enter or a click on OK hands the text over.
        if (Shell.Keys.Contains(Key.Escape)) { Close(null); return; }
        if (Shell.Keys.Contains(Key.Enter) || Shell.Keys.Contains(Key.KpEnter)
            || (Shell.Clicked && new Rect2I(X + Ok.Position.X, Y + Ok.Position.Y, Ok.Size).HasPoint(Shell.Mouse)))
            Close(Text);
    }

    void Draw()
    {
        Sprite art = Shell.Db.Bank(36)[17];
        // The 300 by 110 area covers the box plus its shadow, so redrawing after each key leaves
        // no trace of the old caret.
        Frame.Restore(X, Y, 300, 110);
        Frame.Blit(art, X, Y);

        // Without art the box is taken as 282 by 93; the two strips to its right and below form a
        // 6-pixel drop shadow.
        int w = art?.Width ?? 282, h = art?.Height ?? 93;
        Frame.Fill(X + 6, Y + h, w, 6, 15);
        Frame.Fill(X + w, Y + 6, 6, h, 15);

        string title = Game != null ? "Password for " + Game : "Game password";
        Frame.Text(Font, X + w / 2, Y + 14, "~" + AddressBookPopup.Fit(Font, title, w - 24));
        // Masking keeps the length, so a typed password shows one asterisk per character; the
        // trailing underscore is the caret.
        string entry = (Mask ? new string('*', Text.Length) : Text) + "_";
        // The tail is kept when the entry is too wide, so the caret stays in view while typing.
        Frame.Text(Font, X + w / 2, Y + 36, "~" + AddressBookPopup.FitTail(Font, entry, w - 40));
    }

    void Close(string pw)
    {
        Shell.Sound(Sfx.Select);
        // Restores the same area Draw painted before the callback runs.
        Frame.Restore(X, Y, 300, 110);
        Shell.Modal(null);
        Closed(pw);
    }
}
