/*
 * Plain mutable data classes for script definitions: scripts with fields, variables, optional Asm
 * lines, guard rules and steps, plus globals, actors, paths, sounds and threads. The classes hold
 * no logic, and each required property must be set in an object initializer or construction fails
 * to compile.
 */
namespace I76.Formats.Fsm;

public sealed class FieldDef    { public required string Name { get; set; } public string? Description { get; set; } }
public sealed class VariableDef { public required string Name { get; set; } public ScriptValue? Init { get; set; } public string? Description { get; set; } }

public sealed class ScriptDef {
    public required string Name { get; set; }
    public string? Alias { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Fields, Variables, Guards and Steps start as empty lists, while Asm, Alias and Description
    /// start null, so a null Asm marks absence rather than an empty listing.
    /// </summary>
    public List<FieldDef> Fields { get; set; } = [];
    public List<VariableDef> Variables { get; set; } = [];
    public List<string>? Asm { get; set; }
    public List<ScriptRule> Guards { get; set; } = [];
    public List<ScriptNode> Steps { get; set; } = [];
}
public sealed class GlobalDef {
    public required string Name { get; set; }
    public ScriptValue Value { get; set; }
    public string? Description { get; set; }
}
public sealed class ActorDef {
    public required string Key { get; set; }
    public required string Label { get; set; }
    /// <summary>
    /// Id is a raw byte array that is null when absent; arrays compare by reference, so equal bytes
    /// in two actors are not equal values.
    /// </summary>
    public byte[]? Id { get; set; }
    public string? Object { get; set; }
    public string? Alias { get; set; }
    public string? Description { get; set; }
}
public sealed class PathDef {
    public required string Key { get; set; }
    public required string Label { get; set; }
    public int Points { get; set; }
    public string? Description { get; set; }
}
public sealed class SoundDef {
    public required string Key { get; set; }
    public required string File { get; set; }
    public string? Description { get; set; }
}
public sealed class ThreadDef {
    public required string Name { get; set; }
    public string? Alias { get; set; }
    public string? Description { get; set; }
    public required string Script { get; set; }
    /// <summary>
    /// Named and Positional may both be null; a tuple list keeps argument order and, unlike a
    /// dictionary, allows repeated keys.
    /// </summary>
    public List<(string Key, string Val)>? Named { get; set; }
    public List<string>? Positional { get; set; }
}
