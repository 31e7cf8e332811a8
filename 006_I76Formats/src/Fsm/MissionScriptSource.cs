/*
 * A plain data holder for one mission script in authoring form; its list properties start empty
 * and, having no setters, are filled in place rather than replaced.
 */
namespace I76.Formats.Fsm;

/// <summary>A mission script in its readable, authoring form.</summary>
public sealed class MissionScriptSource
{
    public string? Mission { get; set; }

    public List<string>? Prototypes { get; set; }

    public List<ActorDef> Actors { get; } = new();

    public List<PathDef> Paths { get; } = new();

    public List<SoundDef> Sounds { get; } = new();

    public List<GlobalDef> Globals { get; } = new();

    public List<ScriptDef> Scripts { get; } = new();

    public List<ThreadDef> Threads { get; } = new();
}
