using System;
using System.Collections.Generic;
using System.Text;
using Godot;
using I76.Formats.Input;
using I76.Formats.Shell;
using FileAccess = Godot.FileAccess;

namespace I76.Game.Shell;


/// <summary>"user://internet.lst": <c>ddrcom.c</c>'s LOADADDRBOOK (ref-138 pins the literal string
/// into InternetAddress.exe). The game opens it in binary mode, seeds "BZ911", "Iondriver" and
/// "Interstate76.com" if the file does not exist, and sorts alphabetically with group 0. Fixed-size
/// little-endian records: int32 count, then name[32] + address[64] per entry (96 bytes).</summary>
public sealed class AddressBook
{
    private const string Path = "user://internet.lst";

    /// <summary>Names the art shows, with the second name's spelling taken from INTERNETADDRESS.1UP's
    /// own binary option-0 pack ("Glenrio"). Inserted through the same alphabetical store so the
    /// file is byte-identical to one the Nitro game would have written. Marker-guarded so a user who
    /// deletes either one keeps the deletion - a changed surface never resurrects entries uninvited.</summary>
    private const string AddedMarker = "user://internet_i76com.done";

    /// <summary>ref-46's screen is plainly not empty; the built-ins are what a fresh install's file
    /// holds (ddrcom.c); "Interstate76.com" is desc.fil FN 235
    /// ("alink.bz911.net" / "alink.iondriver.com"), every other installed game's address book
    /// (systems-inventory.md). sharedata.py's spelling seed shared the generic Unix file name.</summary>
    private static readonly (string Name, string Address)[] Added =
        [("Glenrio", "glenrio.interstate76.com"), ("Interstate76.com", "play.interstate76.com")];

    public static readonly (string Name, string Address)[] Defaults =
        [("BZ911", "alink.bz911.net"), ("Glenrio", "glenrio.interstate76.com"),
         ("Interstate76.com", "play.interstate76.com"), ("Iondriver", "alink.iondriver.com")];

    public static AddressBook Load()
    {
        var book = new AddressBook();
        // With no file, the defaults are only held in memory; the first Save writes them.
        if (!FileAccess.FileExists(Path))
        {
            foreach ((string n, string a) in Defaults)
                book.Entries.Add(new Entry { Name = n, Address = a });
            return book;
        }
        byte[] d = FileAccess.GetFileAsBytes(Path);
        if (d.Length >= 4)
        {
            int count = BitConverter.ToInt32(d, 0);
            // Stops at the stored count or at the first record the byte length cannot hold, so a
            // truncated or overstated file loads only whole records.
            for (int i = 0; i < count && 4 + (i + 1) * 96 <= d.Length; i++)
                book.Entries.Add(new Entry { Name = CStr(d, 4 + i * 96, 32), Address = CStr(d, 4 + i * 96 + 32, 64) });
        }
        // Insert the art's service rows once, in alphabetical place, and save the book. The marker
        // is what makes the addition a one-time offer.
        if (!FileAccess.FileExists(AddedMarker))
        {
            foreach ((string n, string a) in Added)
                if (!book.Entries.Exists(x => x.Address.Equals(a, StringComparison.OrdinalIgnoreCase)))
                    book.Insert(new Entry { Name = n, Address = a });
            book.Save();
            // The marker is written after Save, so a failure before it makes the insert repeat
            // next start, which the address check keeps from duplicating.
            using var m = FileAccess.Open(AddedMarker, FileAccess.ModeFlags.Write);
            m?.StoreString("1");
        }
        return book;
    }

    private static string CStr(byte[] d, int at, int len)
    {
        // A field with no zero byte is read at full length (32 or 64 bytes).
        int n = Array.IndexOf<byte>(d, 0, at, len);
        return Encoding.Latin1.GetString(d, at, n < 0 ? len : n - at);
    }

    public void Save()
    {
        // The buffer is zero-filled, which gives each name and address its terminator.
        byte[] d = new byte[4 + Entries.Count * 96];
        BitConverter.GetBytes(Entries.Count).CopyTo(d, 0);
        for (int i = 0; i < Entries.Count; i++)
        {
            byte[] nm = Encoding.Latin1.GetBytes(Entries[i].Name), ad = Encoding.Latin1.GetBytes(Entries[i].Address);
            // Copies at most 31 and 63 bytes so a zero byte is always left; longer text is cut on
            // save, and Latin-1 turns characters it lacks into '?'.
            Array.Copy(nm, 0, d, 4 + i * 96, Math.Min(nm.Length, 31));
            Array.Copy(ad, 0, d, 4 + i * 96 + 32, Math.Min(ad.Length, 63));
        }
        using var f = FileAccess.Open(Path, FileAccess.ModeFlags.Write);
        f?.StoreBuffer(d);
    }

    public List<Entry> Entries { get; } = [];

    /// <summary>NCompareNameStrings: orders by the upper-cased first two letters of the names.
    /// Returns the index in <see cref="Entries"/> the entry was inserted at.</summary>
    public int Insert(Entry e)
    {
        // Only the first two letters are compared, ordinally after upper-casing; an empty name has
        // the empty key and sorts first.
        static string Key(Entry x) =>
            (x.Name.Length > 2 ? x.Name[..2] : x.Name).ToUpperInvariant();
        // Inserts before the first entry whose key sorts after the new one, so equal keys keep
        // their insertion order; "Bob" and "Bo" share the key "BO".
        int at = Entries.FindIndex(x => string.CompareOrdinal(Key(x), Key(e)) > 0);
        if (at < 0) at = Entries.Count;
        Entries.Insert(at, e);
        return at;
    }

    public sealed class Entry { public string Name = "", Address = ""; }
}

/// <summary>"Internet > Address Book": internetaddress.c's Screen 514, run on REAL-628 from
/// INTERNETADDRESS.1UP - a readable list panel (bank 38 shape-4 frame, faces `72`+slot) with the
/// column-content selection bar (MSN pack header 143/2, palette pick 136), the two detail fields as
/// CURSORED text boxes, SCROLL UP/DOWN spinners and an ADD/REMOVE/CANCEL/DONE modal row; selection is
/// armed only by a click (AddressBookClickCallback), Enter/Space still works, and hover plus the
/// InternetAddress.exe Screen-514 caption are wired. FR/FN private uid maps are not confirmed.
/// Picking an entry hands it to the caller so "Who To Contact" can <c>strcpy</c> the address in.</summary>
public sealed class AddressBookPopup : ShellScreen
{
    /// <summary>PanelView origin inside internetadd.MN: ref-46 is its 622 x 264 composite.</summary>
    private const int X = 184, Y = 38;
    private const int Pitch = 57, ButtonW = 57;
    public required ShellFont Font { get; init; }
    public required System.Action<AddressBook.Entry?> Picked { get; init; }
    public override bool EscapeOpensOptions => false;
    private bool Nitro => Shell.Install.IsNitro;

    // The ADDRESSBOOK.MN(16) panel is 272x404 with every click area written out: the selection bar,
    // the content fields, the Scroll spinners, the resize icon, and the Done/New/Delete/Cancel row.
    private int W = 272, H = 404;
    private int Visible = 3;
    private int NameY = 105, ListY = 185;

    private AddressBook _book;
    private int _scroll;
    private Field _edit;
    private bool _new;
    private int _sel = -1;

    private enum Field { None, Name, Address }

    /// <summary>rcClickRect is [52,68] x [167,353] (the first row); rcRect/rcContentRect [57,340]
    /// (rows step 14); ButtonWidth 57, Left 9; N_Screen514's button bands sit at 374-384.</summary>
    private static readonly Dictionary<int, (int, int, int, int)> BaseHot = new()
    {
        [0] = (52, 68, 167, 181),
        [1] = (52, 68, 340, 353),
        [2] = (48, 220, 183, 338),
        [4] = (54, 227, 104, 123),
        [5] = (54, 227, 125, 144),
        [7] = (8, 64, 371, 387),
        [6] = (74, 130, 371, 387),
        [8] = (140, 196, 371, 387),
        [3] = (206, 262, 371, 387),
    };
    private static readonly Dictionary<string, (int, int, int, int)> ArtWords = new()
    {
        ["DONE"] = (9, 78, 371, 387),
        ["NEW"] = (101, 169, 371, 387),
        ["CANCEL"] = (193, 262, 371, 387)
    };
    private static readonly (string Text, int Button)[] BaseButtons =
    [
        ("DONE", 8), ("NEW", 74), ("DELETE", 140), ("CANCEL", 206)
    ];

    /// <summary>NITROCTR_END.MN(AC): directory top/screen +38; table/Scroll/resize from
    /// UptDirectoryTypeButton (+10), content rows DirContentRect[1] (169), detail/Options[1]
    /// (214,214,66,87), and LeftButtonWidth 73 slots at 9/219.</summary>
    private static readonly Dictionary<int, (int, int, int, int)> NitroHot = new()
    {
        [0] = (52, 68, 111, 126),
        [1] = (52, 68, 340, 353),
        [2] = (48, 220, 126, 340),
        [3] = (147, 218, 393, 409),
        [4] = (54, 227, 45, 66),
        [5] = (54, 227, 67, 87),
        [6] = (55, 126, 369, 385),
        [7] = (147, 218, 369, 385),
        [8] = (55, 126, 393, 409),
    };

    public static string Fit(ShellFont f, string s, int w)
    {
        while (s.Length > 0 && f.Measure(s) > w) s = s[..^1];
        return s;
    }
    /// <summary>Tail of a too-long line, the way the cursored boxes show what is being typed.</summary>
    public static string FitTail(ShellFont f, string s, int w)
    {
        while (s.Length > 0 && f.Measure(s) > w) s = s[1..];
        return s;
    }

    private readonly HoldRepeat _hold = new();

    public override void Enter()
    {
        _book = AddressBook.Load();
        var art = Shell.Db.Bank(36)[29];
        if (Nitro && art is not null)
        {
            // ShellPlat windows the fill-only artwork at the composite's natural size and uses
            // the address directory's native top edge, not the classic MSN offset.
            W = art.Width;
            H = art.Height;
            Visible = 4;
            NameY = 46;
            ListY = 129;
        }
        Draw();
    }

    private void DrawBaseButtons(Sprite art)
    {
        var p = Frame.Palette;
        // Match the Search Servers base BTN palette ([82,97]) for every picture-space word hole.
        ArtButtons.ArtLabel? Words(string text, (int A, int B, int C, int D) r) =>
            ArtButtons.Label((x, y) => art.Pixels[
                    Math.Clamp(y - Y, 0, art.Height - 1) * art.Width + Math.Clamp(x - X, 0, art.Width - 1)],
                p, new(X + r.A - 4, Y + r.C - 4, r.B - r.A + 8, r.D - r.C + 8));
        var labels = new Dictionary<string, (Godot.Rect2I Hole, ArtButtons.ArtLabel Label)>();
        foreach (var (word, area) in ArtWords)
        {
            var label = Words(word, area);
            if (label is null) continue;
            var inset = ArtButtons.Label((x, y) => art.Pixels[
                    Math.Clamp(y - Y, 0, art.Height - 1) * art.Width + Math.Clamp(x - X, 0, art.Width - 1)],
                p, label.Box.Grow(-3));
            if (inset is not null) labels[word] = (label.Box, inset);
        }
        // Without a DONE hole found in the art, the button row is left exactly as the art draws
        // it.
        if (!labels.TryGetValue("DONE", out var done)) return;
        // Copy the Base BTN bevel rows ([82,97]) across this address directory's exact widths. Word
        // masks never rewrite anything, so unsupported systems keep the complete empty button artwork.
        int bevelY = done.Hole.Position.Y - Y - 2;
        for (int yy = bevelY; yy < done.Hole.End.Y - Y + 2; yy++)
            for (int xx = 4; xx < W - 4; xx++)
                Frame.Fill(X + xx, Y + yy, 1, 1,
                    art.Pixels[Math.Clamp(yy, 0, art.Height - 1) * art.Width + 82 + ((xx - 4) % 16)]);
        foreach (var (word, slot) in BaseButtons)
        {
            var target = new Godot.Rect2I(X + slot, done.Hole.Position.Y, ButtonW, done.Hole.Size.Y);
            ArtButtons.Face(Frame, (x, y) => art.Pixels[
                    Math.Clamp(y - Y, 0, art.Height - 1) * art.Width + Math.Clamp(x - X, 0, art.Width - 1)],
                done.Hole, done.Label.Box.Position.X, target, 3);
            if (labels.TryGetValue(word, out var text))
                ArtButtons.Word(Frame, (x, y) => art.Pixels[
                        Math.Clamp(y - Y, 0, art.Height - 1) * art.Width + Math.Clamp(x - X, 0, art.Width - 1)],
                    text.Label.Box, target);
            else ArtButtons.Letter(Frame, Shell.Db.Font(71), word, done.Label, "DONE", target);
        }
    }

    private void Draw()
    {
        Frame.Restore(X, Y, W + 6, H + 6);
        var panel = Shell.Db.Bank(36)[29];
        Frame.Blit(panel, X, Y);
        if (!Nitro && panel is not null) DrawBaseButtons(panel);
        // ref-46 slabs
        Frame.Fill(190, Y + H, W, 6, 15);
        Frame.Fill(X + W, 44, 6, H, 15);
        // The selected entry's content: a CURSORED box, not a prompt (EditAddress markers ride them;
        // the strings are not in any IDB, they are the packed .exe UI's literals). The box shows the
        // END of what is being typed (AddActiveContent keeps the cursor at 238 as it fills).
        if (_sel >= 0 && _sel < _book.Entries.Count)
        {
            var e = _book.Entries[_sel];
            Frame.Text(Font, X + 60, Y + NameY,
                _edit == Field.Name ? FitTail(Font, e.Name + "_", 165) : Fit(Font, e.Name, 165));
            Frame.Text(Font, X + 60, Y + NameY + 21,
                _edit == Field.Address ? FitTail(Font, e.Address + "_", 160) : Fit(Font, e.Address, 160));
        }
        // The list (UpdateAddressList): NAME across, ADDRESS underneath, same selection bar
        for (int i = 0; i < Visible && _scroll + i < _book.Entries.Count; i++)
        {
            var e = _book.Entries[_scroll + i];
            int ry = Y + ListY + Pitch * i;
            Frame.Text(Font, X + 50, ry, Fit(Font, e.Name, 165));
            Frame.Text(Font, X + 50, ry + 21, Fit(Font, e.Address, 160));
        }
    }

    private Dictionary<int, (int, int, int, int)> Hot => Nitro ? NitroHot : BaseHot;

    private int HitId(Godot.Vector2I p)
    {
        foreach (var (id, (l, r, t, b)) in Hot)
            if (l < p.X - X && p.X - X < r && t < p.Y - Y && p.Y - Y < b) return id;
        return -1;
    }

    private void Scroll(int by)
    {
        // Bounded to the last full view; DELETE calls this with 0 to pull the scroll back after
        // the list shrinks.
        _scroll = Math.Clamp(_scroll + by, 0, Math.Max(0, _book.Entries.Count - Visible));
    }

    /// <summary>One notch (or repeat) – false at a limit, so the held repeat stops with the list.</summary>
    private bool ScrollBy(int by)
    {
        int before = _scroll;
        Scroll(by);
        if (_scroll == before) return false;
        Draw();
        return true;
    }

    public override bool TextEditing => _edit != Field.None;
    public override void StopEditing()
    {
        _edit = Field.None;
        _new = false;
        Draw();
    }

    public override IReadOnlyList<PadRegion> PadRegions
    {
        get
        {
            var regions = new List<PadRegion>();
            // Content rows become one region each, with Up/Down on the first and last visible
            // rows scrolling the list for D-pad clamping.
            foreach (var (id, (l, r, t, b)) in Hot)
            {
                if (id == 2)
                {
                    // ListY(Y block) is the selection bar's top ([168], records.c left col
                    // offset 5). The standalone Save directory uses the MSN block; the game field passes
                    // game offset 0, so its ASM literal 37 reaches the script as 38.
                    int visible = Math.Min(Visible, _book.Entries.Count - _scroll);
                    for (int row = 0; row < visible; row++)
                    {
                        int kk = row;
                        regions.Add(PadRegion.Of(X + l + 1, Y + ListY - 5 + Pitch * row, r - l - 2, Y, d => d switch
                        {
                            NavDir.Up when kk == 0 => ScrollBy(-1),
                            NavDir.Down when kk == visible - 1 => ScrollBy(1),
                            _ => false,
                        }));
                    }
                }
                else if ((id is not (4 or 5) || _sel >= 0) && (id != 8 || _sel >= 0))
                    regions.Add(PadRegion.Of((X + l, X + r, Y + t, Y + b)));
            }
            return regions;
        }
    }

    public override void Tick()
    {
        if (_edit != Field.None) { EditField(); return; }
        // The shell's own help popup dismisses on Escape; these stacked modal dialogs each also ARM
        // a help key on the Options menu (measured in shell videos), and the Escape click that closed
        // the popup fell through to the still open Options window right behind it.
        if (Shell.Keys.Contains(Key.Escape)) { Close(null); return; }
        // Hold-repeat (InternetAddress.exe's own HM_UPDATE_TIMER 2 / HM_CONT_TIMER[1] 4
        // / REPEAT[2] 5 triple, ref-202) on the SCROLL UP/DOWN spinners.
        int hot = _hold.Id;
        int n = _hold.Update(Shell.MouseHeld, HitId(Shell.Mouse), Shell.Delta);
        if (n > 0)
        {
            // Hot id 0 is SCROLL UP; any other held id scrolls down.
            for (int i = 0; i < n; i++) Scroll(hot == 0 ? -1 : 1);
            Draw();
        }
        if (Shell.Wheel != 0) { Scroll(Shell.WheelRows); Draw(); }
        if (!Shell.Clicked) return;
        int id = HitId(Shell.Mouse);
        if (id < 0) return;
        Shell.Sound(82);
        switch (id)
        {
            case 0 or 1: Scroll(id == 0 ? -1 : 1); _hold.Begin(id); break;
            case 2: // PtrInGlobalButtonArea selects by ((mouseX - 9) / 228) * (17*14 + 5) + mouseY,
                    // accepted only from the MSN y=37 directory origin. AC's start remains field y=38.
                int rel = Shell.Mouse.Y - Y - (ListY - 5), row = _scroll + rel / Pitch;
                if (rel >= 0 && rel % Pitch < 38 && row < _book.Entries.Count) _sel = row;
                break;
            case 3: Close(null); return;                                 // CANCEL
            case 4: if (_sel >= 0) _edit = Field.Name; break;            // NAME CURSORED box
            case 5: if (_sel >= 0) _edit = Field.Address; break;         // ADDRESS CURSORED box
            case 6:                                                      // NEW
                // A new entry has an empty name, so it sorts first and is placed before every
                // entry.
                _sel = _book.Insert(new AddressBook.Entry());
                // Scrolls just far enough to show the new row as the last visible one, clamped to
                // the list.
                _scroll = Math.Clamp(_sel - Visible + 1, 0, Math.Max(0, _book.Entries.Count - Visible));
                _edit = Field.Name; _new = true;
                break;
            case 8:                                                      // DELETE
                // Clearing the selection also keeps the name/address boxes and DELETE from acting
                // on a moved index.
                if (_sel >= 0 && _sel < _book.Entries.Count) { _book.Entries.RemoveAt(_sel); _sel = -1; Scroll(0); }
                break;
            case 7: Close(_sel >= 0 && _sel < _book.Entries.Count ? _book.Entries[_sel] : null); return; // DONE
        }
        Draw();
    }

    private void EditField()
    {
        var e = _book.Entries[_sel];
        // Names are edited up to 24 characters and addresses up to 60, inside the 31 and 63 bytes
        // Save keeps.
        bool done = _edit == Field.Name ? Typing.Edit(Shell, ref e.Name, 24) : Typing.Edit(Shell, ref e.Address, 60);
        if (done)
        {
            // a brand-new entry walks NAME -> ADDRESS -> done (UpdateAddressField's NAME branch
            // falls through to the address field, measured on the built madlib)
            if (_edit == Field.Name && _new) _edit = Field.Address;
            else { _edit = Field.None; _new = false; }
        }
        Draw();
    }

    /// <summary>The caller re-draws the underlying screen, which covers these 4 px too.</summary>
    private void Close(AddressBook.Entry? e)
    {
        // Every close saves, CANCEL and Escape included, so adds, deletes and edits are kept
        // either way.
        _book.Save();
        Frame.Restore(X, Y, W + 6, H + 6);
        Shell.Modal(null);
        Picked(e);
    }
}
