/*
 * ScriptStep holds rules and optional WhileWaiting actions, and ScriptRepeat nests further nodes,
 * so steps form a recursive tree.
 */
namespace I76.Formats.Fsm;

public abstract class ScriptNode { }

public sealed class ScriptStep : ScriptNode {
    public string? Id { get; set; }
    public string? Description { get; set; }
    public StepKind Kind { get; set; }
    public List<ScriptRule> Rules { get; set; } = [];
    public List<ScriptAction>? WhileWaiting { get; set; }
}

public sealed class ScriptRepeat : ScriptNode {
    public List<ScriptNode> Steps { get; set; } = [];
}
