using FentaTec.Audio;
using FentaTec.Editor.Core.Graphs;
using FentaTec.Editor.Core.Graphs.Exec;
using FentaTec.Editor.Core.Missions;
using FentaTec.Engine.Audio;
using FentaTec.Input;
using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Vocabulary;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;

namespace FentaTec.Editor.Panels;

/// <summary>The editor's visual mission scripting surface. It owns one <see cref="NodeCanvas"/> and shows either
/// the mission graph or an AI script on it.</summary>
internal sealed partial class GraphPanel : EditorElement
{
    /// <summary>Wire a new node between two existing pins, replacing what the input held.</summary>
    private void Insert(MissionGraph graph, GraphPinRef input, (GraphNodeKey Owner, string Name) owner, string text)
    {
        var inserted = graph.AddSnippet(text, owner);
        // The new snippet replaces whatever the input pin held, and the rewrite is recorded under
        // the name "Insert".
        Rewrite(graph, input, inserted, "Insert");
    }

    /// <summary>Pop open the palette of tasks to place where the cursor last was.</summary>
    private void OpenAddTask(UiVec2 at)
    {
        // An open AI script gets the first chance to handle the add. The mission palette opens
        // only when no AI script is open or the AI path declines.
        if (_ai != null && AiAdd(at)) return;
        var current = Root;
        // Without a root element, a loaded catalogue and an open document there is nothing to
        // place into, so the palette stays closed.
        if (current is null || _workspace.Logic.Catalogue is not { } catalogue || _workspace.Document is not { } document) return;

        var items = new List<PaletteEntry>();
        // Action entries come before the task definitions, so they head the palette.
        items.AddRange(ActionEntries(at));
        // Containers with no inputs are left out. Logic tasks are listed before object tasks, and
        // each group is sorted ordinally by type name so the order does not change with culture.
        items.AddRange(catalogue.Definitions.Values.Where(d => !d.IsContainer || d.Inputs.Count > 0).OrderByDescending(d => d.IsLogic).ThenBy(d => d.TypeName, StringComparer.Ordinal)
            .Select(d => new PaletteEntry(d.TypeName, () => AddTask(document, d.TypeName, at)) { Detail = d.IsLogic ? "Logic" : "Object" }));

        PaletteEntry[] entries = items.ToArray();
        CommandPalette.Open(current, entries, "Add a task");
    }

    private void AddTask(MissionDocument document, string type, UiVec2 at)
    {
        // A fresh reference number: the lowest one no task in the document uses yet.
        var used = new HashSet<int>(document.EnumerateTasks().Select(t => t.Id));
        // Ids are tried from 1 up to 0xFFF (4095) and the first one no task uses wins. With tasks
        // 1, 2 and 4 present the new task gets 3. When all 4095 are taken the -1 fallback stops
        // the add before anything is built.
        var id = Enumerable.Range(1,0xFFF).FirstOrDefault(i => !used.Contains(i), -1);
        if (id < 0) { _notify("Every task id is taken.", true); return; }

        var task = new MissionTask(type, string.Empty, id);
        // A type the level does not declare is refused here, before any position, command or
        // selection is touched, so a failed add leaves the document and layout unchanged.
        if (!document.ApplyDeclaration(task)) { _notify($"This level does not declare {type}.", true); return; }

        // Inside the container being edited, else at the top with the others.
        var container = _source?.Scope.Container is { } key && Graph?.Nodes.GetValueOrDefault(key) is TaskGraphNode node ? node.Task : document.RootTasks.FirstOrDefault();
        // The layout position is keyed "t" plus the id, so task 3 is stored under "t3". It is
        // written before the command runs so the node first appears where the user clicked rather
        // than at a default spot.
        _workspace.Logic.Layout.Positions[new GraphNodeKey($"t{id}")] = new GraphPoint(at.X, at.Y);
        _workspace.Execute(new InsertTaskCommand(document, task, new TaskLocation(container, container?.Children.Count ?? 0)));
        _workspace.Selection.Set([task]);
    }
    /// <summary>What the blueprint palette offers, in order: what flows, where it flows, then the world itself.</summary>
    private static readonly ExecNodeKind[] Addable = [ExecNodeKind.OnBecomesTrue, ExecNodeKind.Delay, ExecNodeKind.Branch, ExecNodeKind.Call, ExecNodeKind.Drive];

    /// <summary>
    /// The indexer throws if this id was never copied, so callers may pass only ids recorded in
    /// _copiedAt.
    /// </summary>
    private GraphPoint CopiedPosition(int id) => _copiedAt[id];
    /// <summary>The binary operators offered, by the names a user means.</summary>
    private static readonly (string Label, QscBinaryOperator Op)[] BinaryOperators =
    [
        ("Equal", QscBinaryOperator.Equal), ("Not Equal", QscBinaryOperator.NotEqual), ("Less", QscBinaryOperator.Less),
        ("Less or Equal", QscBinaryOperator.LessOrEqual), ("Greater", QscBinaryOperator.Greater), ("Greater or Equal", QscBinaryOperator.GreaterOrEqual),
        ("AND", QscBinaryOperator.LogicalAnd), ("OR", QscBinaryOperator.LogicalOr), ("Add", QscBinaryOperator.Add), ("Subtract", QscBinaryOperator.Subtract),
        ("Multiply", QscBinaryOperator.Multiply), ("Divide", QscBinaryOperator.Divide),
    ];

    /// <summary>
    /// Colours are 0xRRGGBB values with no alpha byte.
    /// </summary>
    private static readonly (string Label, uint Colour)[] CommentColours =
    [
        ("Blue", 0x4A6FA5), ("Teal", 0x2F8A8A), ("Green", 0x4E8A3C), ("Yellow", 0xA8902E), ("Orange", 0xB86A2C), ("Red", 0xA84040), ("Purple", 0x7A4FA0), ("Grey", 0x6A6A72),
    ];

    /// <summary>The few NVSL operators a level actually writes, each with a sample its parser accepts untouched.</summary>
    private static readonly (string Label, string Sample, ScriptTypeKind Result)[] Operators =
    [
        ("And (&&)", "0 && 0", ScriptTypeKind.Bool), ("Or (||)", "0 || 0", ScriptTypeKind.Bool), ("Not (!)", "!0", ScriptTypeKind.Bool),
        ("Equals (==)", "0 == 0", ScriptTypeKind.Bool), ("Not equal (!=)", "0 != 0", ScriptTypeKind.Bool), ("Greater (>)", "0 > 0", ScriptTypeKind.Bool),
        ("Less (<)", "0 < 0", ScriptTypeKind.Bool), ("Add (+)", "0 + 0", ScriptTypeKind.Real), ("Subtract (-)", "0 - 0", ScriptTypeKind.Real),
        ("Multiply (*)", "0 * 0", ScriptTypeKind.Real), ("Seconds (n * GAME_FREQUENCY)", "1 * GAME_FREQUENCY", ScriptTypeKind.Int),
        ("Then (,)", "0, 0", ScriptTypeKind.Any),
    ];

    /// <summary>Whether <paramref name="inner"/> lies wholly within <paramref name="outer"/>.</summary>
    internal static bool Encloses(UiRect outer, UiRect inner) =>
        inner.X >= outer.X && inner.Y >= outer.Y && inner.Right <= outer.Right && inner.Bottom <= outer.Bottom;

    private bool IsSelected(CanvasNode n) => _canvas.Selected.Contains(n.Id);

    /// <summary>One open AI script: its graph as loaded, and whether it or its layout has changed since.</summary>
    private sealed class AiScript(string path, string name, EventGraph graph, IReadOnlyList<EventScope> scopes, GraphLayout layout)
    {
        public string Path { get; } = path;
        public string Name { get; } = name;
        public EventGraph Graph { get; } = graph;
        /// <summary>
        /// Scopes is the one member that can be replaced after load. Path, graph and layout stay
        /// fixed for the life of the open script.
        /// </summary>
        public IReadOnlyList<EventScope> Scopes { get; set; } = scopes;
        public GraphLayout Layout { get; } = layout;
        /// <summary>
        /// Layout changes are tracked apart from graph changes, so moving nodes around does not
        /// mark the script itself as edited.
        /// </summary>
        public bool IsLayoutDirty { get; set; }
        public bool IsDirty { get; set; }
    }

    /// <summary>A row in the outline: a tree node or a named scope, and what it links to.</summary>
    private sealed class GraphRow(string key)
    {
        public string Key { get; } = key;
        public string Title { get; set; } = string.Empty;
        public GraphScope? Scope { get; set; }
        public string? AiPath { get; init; }
        /// <summary>The scope on <see cref="AiPath"/>'s graph that this row stands for, opened by selecting it.</summary>
        public EventScope? AiScope { get; init; }
        public GraphRow? Parent { get; set; }
        public List<GraphRow> Children { get; } = [];
    }

    /// <summary>What was on screen, kept when the viewer changes so the next change can be recognised and rebuilt.</summary>
    private readonly record struct GraphPlace(string ScopeKey, string? AiPath, string AiScopeKey);
    
    /// <summary>A canvas with nothing on it, for a scope the graph does not contain.</summary>
    private sealed class EmptySource : FentaTec.UI.Editor.Widgets.INodeCanvasSource
    {
        public IReadOnlyList<FentaTec.UI.Editor.Widgets.CanvasNode> Nodes => Array.Empty<FentaTec.UI.Editor.Widgets.CanvasNode>();
        public IReadOnlyList<FentaTec.UI.Editor.Widgets.CanvasWire> Wires => Array.Empty<FentaTec.UI.Editor.Widgets.CanvasWire>();
        public IReadOnlyList<FentaTec.UI.Editor.Widgets.CanvasFrame> Frames => Array.Empty<FentaTec.UI.Editor.Widgets.CanvasFrame>();
    }
}
