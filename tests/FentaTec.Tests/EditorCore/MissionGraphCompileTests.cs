/*
 * Builds a small action graph (an event, a delay, then a call) and lowers it with
 * ExecLayerCompiler into mission tasks placed in one container under the mission root. The change
 * is applied through an EditHistory so that it can be undone. The tests check the expressions
 * written into the generated tasks and how MissionGraph reads them back. They also check that undo
 * and recompiling leave no stray tasks or new ids, that a level lacking a needed task type is
 * refused before anything changes, and that macro expansion binds a parameter.
 */
using FentaTec.Editor.Core.Commands;
using FentaTec.Editor.Core.Graphs;
using FentaTec.Editor.Core.Graphs.Exec;
using FentaTec.Editor.Core.Missions;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Vocabulary;

namespace FentaTec.Tests.EditorCore;

/// <summary>An action graph compiled into mission tasks, as the mission editor compiles its blueprint.</summary>
public class MissionGraphCompileTests
{
    /// <summary>
    /// Declares the parameter lists of the three task types the blueprint lowers into, plus a root
    /// container with id 1. The refusal test uses a level that leaves LevelTimer out.
    /// </summary>
    private const string Level =
        """
        Task_DeclareParameters("EditVariable", "Add", "LevelExpression", "Sub", "LevelExpression");
        Task_DeclareParameters("LevelTimer", "On", "LevelExpression", "Initial run", "bool8");
        Task_DeclareParameters("ConditionalContainer", "Condition", "LevelExpression", "Run at start", "LevelExpression");
        Task_New(1, "Container", "Mission");
        """;

    /// <summary>On <c>Alarm</c>: wait 1.5 seconds, then run <c>Shout()</c>.</summary>
    private static ExecLayer Blueprint()
    {
        // Nodes are wired in order through their ExecNode.Then pins, by node name.
        ExecLayer layer = new();
        layer.Nodes.Add(new ExecNode("event", ExecNodeKind.OnBecomesTrue) { Condition = "Alarm" });
        layer.Nodes.Add(new ExecNode("wait", ExecNodeKind.Delay) { Seconds = 1.5 });
        layer.Nodes.Add(new ExecNode("call", ExecNodeKind.Call) { Call = "Shout()" });
        layer.Wires.Add(new ExecWire("event", ExecNode.Then, "wait"));
        layer.Wires.Add(new ExecWire("wait", ExecNode.Then, "call"));
        return layer;
    }

    /// <summary>
    /// The task catalogue is built from the document's own declarations, so it knows only the types
    /// the level text declares.
    /// </summary>
    private static MissionGraph Graph(MissionDocument document)
    {
        ScriptVocabulary vocabulary = new();
        return MissionGraph.Build(document, TaskCatalogue.Build(document.Declarations.Values, vocabulary), vocabulary, LevelExpressionDialect.Igi2);
    }

    /// <summary>Lowers and applies the layer as GraphPanel's Compile does.</summary>
    private static void Compile(MissionDocument document, ExecLayer layer, EditHistory history) =>
        history.Execute(ExecLayerCompiler.ToCommand(document, layer, ExecLayerCompiler.Lower(layer, document, Graph(document))));

    /// <summary>
    /// Returns the one string literal given to the parameter. It throws if the parameter is
    /// missing, has more or fewer than one argument, or that argument is not a literal.
    /// </summary>
    private static string Text(MissionTask task, string parameter) =>
        ((QscStringLiteral)task.FindParameter(parameter)!.Arguments.Single()).Value;

    [Fact]
    public void BlueprintCompilesToLatchTimerAndCallAndUndoes()
    {
        MissionDocument document = EditorCommandTests.Mission(Level);
        ExecLayer layer = Blueprint();
        EditHistory history = new();

        Compile(document, layer, history);

        // All generated tasks sit in a single container, the only child of the mission root.
        MissionTask blueprint = document.RootTasks.Single().Children.Single();
        Assert.Equal(ExecLayerCompiler.ContainerLabel, blueprint.Label);
        MissionTask latch = blueprint.Children.Single(t => t.TypeName == "EditVariable");
        MissionTask timer = blueprint.Children.Single(t => t.TypeName == "LevelTimer");
        MissionTask run = blueprint.Children.Single(t => t.TypeName == "ConditionalContainer");
        // The latch adds only while its own nValue is 0 and the event holds, so it fires once.
        Assert.Equal($"EditVariable_{latch.Id}.nValue == 0 && (Alarm)", Text(latch, "Add"));
        // The timer runs once the latch is set.
        Assert.Equal($"EditVariable_{latch.Id}.nValue", Text(timer, "On"));
        // 45 ticks is the 1.5-second delay at 30 ticks per second.
        Assert.Equal($"LevelTimer_{timer.Id}.nTick > 45", Text(run, "Condition"));
        Assert.Equal("Shout()", Text(run, "Run at start"));

        // Read back as a graph, the timer's tick drives the call's condition and the latch shows its event.
        MissionGraph graph = Graph(document);
        Assert.True(graph.TryGetNode(run, out TaskGraphNode? runNode));
        Assert.True(graph.TryGetNode(timer, out TaskGraphNode? timerNode));
        // Links into the call's condition enter the nodes keyed under "<run key>/Condition/". The
        // first of them must come from the timer's nTick pin.
        Assert.Equal(new GraphPinRef(timerNode.Key, "nTick"),
            graph.Links.Where(l => l.To.Node.Value.StartsWith(runNode.Key.Value + "/Condition/", StringComparison.Ordinal)).Select(l => l.From).First());
        Assert.True(graph.TryGetNode(latch, out TaskGraphNode? latchNode));
        Assert.Equal("(Alarm)", latchNode.LatchCondition);

        // Undo removes the container and also empties the layer's Generated record that the
        // compile filled.
        history.Undo();
        Assert.Empty(document.RootTasks.Single().Children);
        Assert.Empty(layer.Generated);
    }

    [Fact]
    public void RecompileReplacesTheContainerAndKeepsTheIds()
    {
        MissionDocument document = EditorCommandTests.Mission(Level);
        ExecLayer layer = Blueprint();
        EditHistory history = new();

        Compile(document, layer, history);
        // Records the ids of all tasks in the document after the first compile.
        int[] first = document.EnumerateTasks().Select(t => t.Id).ToArray();
        Compile(document, layer, history);

        Assert.Single(document.RootTasks.Single().Children);
        // The second compile replaces the container rather than adding one, and gives the same
        // tasks the same ids in the same order.
        Assert.Equal(first, document.EnumerateTasks().Select(t => t.Id).ToArray());
    }

    [Fact]
    public void LevelWithoutTheTaskTypeIsRefusedUnchanged()
    {
        MissionDocument document = EditorCommandTests.Mission(
            """
            Task_DeclareParameters("EditVariable", "Add", "LevelExpression", "Sub", "LevelExpression");
            Task_New(1, "Container", "Mission");
            """);

        // Lower throws before any command exists. The message names the missing type, and the
        // document keeps its empty root.
        ExecLayerException error = Assert.Throws<ExecLayerException>(() => ExecLayerCompiler.Lower(Blueprint(), document, Graph(document)));

        Assert.Contains("LevelTimer", error.Message);
        Assert.Empty(document.RootTasks.Single().Children);
    }

    [Fact]
    public void AMacroBindsItsParameterInTheArgumentsOfANodeInItsBody()
    {
        ExecLayer body = new();
        body.Nodes.Add(new ExecNode("entry", ExecNodeKind.MacroEntry));
        // "$line" in the call's argument refers to the macro's parameter named line.
        body.Nodes.Add(new ExecNode("call", ExecNodeKind.Call) { Call = "Shout()", Arguments = new Dictionary<string, string> { ["text"] = "$line" } });
        body.Wires.Add(new ExecWire("entry", ExecNode.Then, "call"));
        ExecLayer layer = new();
        layer.Nodes.Add(new ExecNode("use", ExecNodeKind.Macro) { Macro = "greet", Arguments = new Dictionary<string, string> { ["line"] = "\"hi\"" } });

        // Expansion substitutes the use's argument "\"hi\"" for $line. Only the call node
        // survives: neither the macro entry nor the macro use appears in the expanded layer.
        ExecLayer expanded = ExecMacroExpander.Expand(layer, new Dictionary<string, ExecMacro> { ["greet"] = new("greet", ["line"], body) });

        Assert.Equal("\"hi\"", Assert.Single(expanded.Nodes).Arguments["text"]);
    }
}
