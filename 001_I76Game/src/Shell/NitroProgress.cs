using System.Text;
using Godot;
using I76.Formats.Shell;
using I76.Formats.Vfs;
using FileAccess = Godot.FileAccess;

namespace I76.Game.Shell;

/// <summary>
/// The mission-pack scenario record (<see cref="ScenarioDat"/>): the copy saved under
/// <c>user://</c>, else the addon's SCENARIO.DAT, copied there on first load. A campaign
/// writes its finish marks into it.
/// </summary>
public sealed class NitroProgress
{
    public const string Path = "user://saves/nitro/scenario.dat";
    string _text = "";

    public ScenarioDat Data { get; private set; } = new();
    public bool AllDoneExceptLast => Data.AllDoneExceptLast;

    public static NitroProgress Load(GameInstall install)
    {
        NitroProgress p = new();
        // A saved copy always wins over the addon file, so finish marks persist.
        if (FileAccess.FileExists(Path)) p._text = FileAccess.GetFileAsString(Path);
        else if (install.Resolve("addon", "SCENARIO.DAT") is { } src)
        {
            // Read as Latin-1 so every byte maps to one character and a later write keeps the text
            // the same.
            p._text = System.IO.File.ReadAllText(src, Encoding.Latin1);
            // Copying on first load means later marks edit the user copy, never the install.
            p.Write();
        }

        p.Data = ScenarioDat.Parse(p._text);
        return p;
    }

    /// <summary>Set a finish mark and save; a mark already set costs nothing.</summary>
    public void MarkDone(string mission)
    {
        string next = ScenarioDat.MarkDone(_text, mission);
        // Null means the mark was already set, so nothing is written.
        if (next == null) return;
        _text = next;
        Write();
        Data = ScenarioDat.Parse(_text);
    }

    void Write()
    {
        DirAccess.MakeDirRecursiveAbsolute("user://saves/nitro");
        using FileAccess f = FileAccess.Open(Path, FileAccess.ModeFlags.Write);
        // A failed open leaves the file unchanged without raising an error; the marks still stay
        // in memory.
        if (f != null) f.StoreString(_text);
    }
}

/// <summary>
/// The mission-pack launcher's profile file, nituser.mel: the copy saved under
/// <c>user://</c>, else the one in the install, else a blank one.
/// </summary>
public static class NitroUser
{
    const string Path = "user://nitro/nituser.mel";

    public static NitUserMel Load(GameInstall install)
    {
        if (FileAccess.FileExists(Path)) return NitUserMel.Parse(FileAccess.GetFileAsBytes(Path));
        string src = install.FindFile("nituser.mel");
        return src != null ? NitUserMel.Parse(System.IO.File.ReadAllBytes(src)) : new();
    }

    public static void Save(NitUserMel u)
    {
        DirAccess.MakeDirRecursiveAbsolute("user://nitro");
        using FileAccess f = FileAccess.Open(Path, FileAccess.ModeFlags.Write);
        if (f != null) f.StoreBuffer(u.ToBytes());
    }
}
