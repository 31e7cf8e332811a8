using System.Linq;
using I76.Formats.Mission.Edit;

namespace I76.Formats.Fsm;

/// <summary>
/// A mission file's embedded script, through the shared <see cref="BwdTree"/>: the FSM chunk
/// lives in an <c>ADEF</c> container, and its script payload is the bare verb stream.
/// </summary>
public static class MissionScriptFile
{
    /// <summary>The FSM script payload of a mission file, or empty when the mission has none.</summary>
    public static byte[] Payload(byte[] file)
        => BwdTree.Parse(file).Subs("ADEF", "FSM\0").Select(s => s.Sub.Payload).FirstOrDefault()
           ?? [];

    /// <summary>Decompile the mission file's script into verbs and threads.</summary>
    public static MissionScriptDecompiler.Result Decompile(byte[] file, string mission,
                                                           ScriptNames? names = null)
        => MissionScriptDecompiler.Decompile(Payload(file), mission, names);

    /// <summary>The same, rendered as the readable YAML source the compiler rebuilds the script from.</summary>
    public static string ToYaml(byte[] file, string mission, ScriptNames? names = null)
        => MissionScriptYaml.Write(Decompile(file, mission, names).Script);

    /// <summary>
    /// Compile a script source back into a mission file (its BWD). An edited script replaces
    /// the FSM chunk bytes in the same ADEF container; an unscripted mission gets a fresh
    /// chunk inserted there; a mission with neither ADEF nor script is given back untouched.
    /// Every other chunk survives - the rewrite walks the same generic tree the reader does.
    /// </summary>
    public static byte[] Compile(MissionScriptSource doc, byte[] file)
    {
        // The tree is parsed once and both edited and re-serialised, so every chunk the script
        // does not touch is written back from the same nodes.
        var tree = BwdTree.Parse(file);
        var fsm = tree.Subs("ADEF", "FSM\0").Select(s => s.Sub).FirstOrDefault();
        // Each object definition's first 8 bytes go to the compiler; payloads shorter than that
        // are skipped, so the list can be shorter than the object count.
        var inits = tree.Subs("ODEF", "OBJ\0").Select(s => s.Sub.Payload)
                        .Where(p => p.Length >= 8).Select(p => p[..8]).ToList();
        var payload = MissionScriptCompiler.Compile(doc, fsm?.Payload ?? [], inits).ToBytes();
        if (fsm is not null)
        {
            // An unchanged script returns the caller's own array, not a re-serialised copy, so a
            // no-op compile keeps the file byte for byte.
            if (payload.AsSpan().SequenceEqual(fsm.Payload))
                return file;
            fsm.Payload = payload;
        }
        else
        {
            // With no FSM chunk and an empty compiled script there is nothing to insert, so a
            // mission without ADEF is only rejected when it actually gains a script.
            if (payload.Length == 0)
                return file;
            var adef = tree.Chunks.FirstOrDefault(c => c.Tag == "ADEF" && c.Children is not null)
                       ?? throw new ScriptError("the mission has no ADEF chunk to hold a script");
            // The new chunk goes before EXIT when there is one, otherwise at the end of the ADEF
            // children.
            var exitAt = adef.Children!.FindIndex(c => c.Tag == "EXIT");
            adef.Children.Insert(exitAt < 0 ? adef.Children.Count : exitAt,
                new BwdNode("FSM\0", payload));
        }
        return tree.ToBytes();
    }

    /// <summary>Compile a YAML script back into a mission file; see the other overload.</summary>
    public static byte[] Compile(string yaml, byte[] file)
        => Compile(MissionScriptYaml.Read(yaml), file);
}
