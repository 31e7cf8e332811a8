using I76.Formats.Fsm;
using Xunit;

namespace I76.Tests.Formats;

public class ScriptTests
{
    /// <summary>
    /// One global, one script with a counter n that is incremented and then waited on until it
    /// passes 2, when the script reports success and goes to stop, and one thread running it.
    /// </summary>
    const string Yaml = """
        mission: t01
        globals:
          score: 3
        scripts:
          main:
            variables:
              n: 0
            steps:
              - id: start
                do: [inc(n)]
              - id: check
                wait_until: isGreater(n, 2)
                then: [success(1)]
                goto: stop
        threads:
          one:
            script: main
        """;

    [Fact] // F6
    public void YamlCompilesToFsmAndDecompilesBack()
    {
        var doc = MissionScriptYaml.Read(Yaml);
        // Compiled with empty extra lists, so only names defined in the YAML are used.
        byte[] fsm = MissionScriptCompiler.Compile(doc, [], []).ToBytes();
        var back = MissionScriptDecompiler.Decompile(fsm, "t01").Script;
        string yaml2 = MissionScriptYaml.Write(back);
        byte[] again = MissionScriptCompiler.Compile(MissionScriptYaml.Read(yaml2), [], []).ToBytes();
        Assert.Equal(fsm, again);
        Assert.Contains("success(1)", yaml2);
    }

    [Fact]
    public void AStepHasExactlyOneShape()
    {
        // A step that has both do and wait is rejected with a message that lists the allowed
        // shapes.
        var e = Assert.Throws<ScriptError>(() => MissionScriptYaml.Read("scripts:\n  s:\n    steps:\n      - do: [inc(n)]\n        wait: []\n"));
        Assert.Contains("one of do, wait_until, wait, repeat", e.Message);
        // A script with no steps is rejected as well.
        Assert.Throws<ScriptError>(() => MissionScriptYaml.Read("scripts:\n  s:\n    description: no steps\n"));
    }
}
