using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using FentaTec.Core.Diagnostics;
using FentaTec.Editor.Core.Graphs;
using FentaTec.Editor.Core.Graphs.Exec;
using FentaTec.Editor.Core.Missions;
using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Qvm;
using FentaTec.Scripting.Vocabulary;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Layout;

namespace FentaTec.Editor.Panels;

internal sealed partial class GraphPanel : EditorElement
{
    private void CompileActions()
    {
        MissionDocument? document = _workspace.Document;
        MissionGraph? graph = Graph;
        // An empty action layer or a missing document or graph leaves the workspace untouched.
        if (Actions.Nodes.Count == 0 || document is null || graph is null) return;
        try
        {
            // Macros are expanded before lowering, so the lowering step never meets a macro node.
            ExecLayer expanded = ExecMacroExpander.Expand(Actions, Macros.Load());
            LoweredLayer lowered = ExecLayerCompiler.Lower(expanded, document, graph);
            _workspace.Execute(ExecLayerCompiler.ToCommand(document, Actions, lowered));
        }
        catch (ExecLayerException e)
        {
            // A compile failure is shown to the user and no command is run, so the document is
            // left unchanged.
            _notify("The action nodes were not compiled: " + e.Message, true);
        }
    }

    /// <summary>
    /// The scripts in the mission's ai folder — read, decompiled and shaped as an event graph each, with any saved layout laid over them.
    /// Listed once per mission directory.
    /// </summary>
    private void LoadAiScripts()
    {
        string? folder = _workspace.Mission?.MissionDirectory;
        // The scripts are read once per mission directory; a null directory is remembered too, so
        // a mission without one is not re-checked each time.
        if (folder == _aiListedFor) return;
        _aiListedFor = folder;
        _aiScripts.Clear();
        // Any open script belongs to the previous listing, so it is closed before the list is
        // rebuilt.
        CloseAi();
        if (folder is null) return;
        IEnumerable<string> names;
        try
        {
            // Backslashes become forward slashes so path keys and the "/settings.qvm" check match
            // however the host spells separators.
            names = [.. _host.Files.EnumerateFiles(LocalDevice + folder.TrimEnd('/', '\\') + "/ai", "*.qvm").Select(path => path.Replace('\\', '/'))];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return; // No ai folder, or one that cannot be read — the mission opens without it.
        }
        // settings.qvm is not listed as a graph.
        ReadOnlyMemory<byte> bytes = default;
        // The ordinal case-insensitive sort gives the tree a stable script order whatever order
        // the file system returns.
        foreach (string path in names.Where(path => !path.EndsWith("/settings.qvm", StringComparison.OrdinalIgnoreCase)).Order(StringComparer.OrdinalIgnoreCase))
        {
            // Files that cannot be read or lack the qvm header are skipped silently; only a
            // failure past this point is logged.
            if (!_host.TryReadFile(path, out bytes) || !QvmProgram.IsQvm(bytes.Span)) continue;
            try
            {
                QscScript read = QscDecompiler.Decompile(bytes);
                EventGraph graph = EventGraph.Read(read, _host.Vocabulary);
                var layout = ReadAiLayout(path[LocalDevice.Length..], read);
                var opened = new AiScript(path, NameOf(path), graph, EventGraphView.Scopes(graph), layout);
                // Only layout changes set IsLayoutDirty; graph edits set IsDirty through
                // AiChanged, and SaveAiScripts writes both kinds.
                layout.Changed += () =>
                {
                    opened.IsLayoutDirty = true;
                    _stale = true; // Force a repaint so a drag shows immediately.
                };
                _aiScripts[path] = opened;
            }
            catch (Exception e) when (e is QvmFormatException or QscDecompileException or ArgumentException)
            {
                _host.Logger.Warning("Editor", $"{path} is not an AI script the graph can read: {e.Message}");
            }
        }
    }

    /// <summary>
    /// The saved layout if its text hash still matches the script — otherwise an empty one, so a script edited outside the editor
    /// is not laid out by positions that no longer fit it.
    /// </summary>
    private GraphLayout ReadAiLayout(string gamePath, QscScript script)
    {
        try
        {
            byte[]? bytes = _workspace.Project.ReadGraph(gamePath);
            if (bytes is not null)
            {
                GraphLayout layout = GraphLayout.Read(bytes);
                // A layout with no hash, or a hash of different text, is ignored; both sides hash
                // the printed text, so comparing them needs no byte-exact match with the file.
                if (layout.TextHashes.TryGetValue(AiScriptHashKey, out ulong hash) && hash == GraphLayout.HashOf(QscPrinter.Print(script))) return layout;
            }
        }
        catch (Exception e) when (e is IOException or JsonException or FormatException) { _host.Logger.Warning("Editor", $"The saved layout of {gamePath} could not be read: {e.Message}"); }
        return new GraphLayout();
    }

    /// <summary>
    /// Adds the AI Scripts folder to the tree: a row per script and, under it, a row per scope that the current search matches.
    /// </summary>
    private void AppendAiRows()
    {
        LoadAiScripts();
        if (_aiScripts.Count == 0) return;
        var folder = new GraphRow("ai") { Title = "AI Scripts" };
        foreach (AiScript script in _aiScripts.Values)
        {
            var scriptRow = new GraphRow("ai:" + script.Path) { Title = script.Name, Parent = folder, AiPath = script.Path };
            bool scriptMatches = _query.Length == 0 || script.Name.Contains(_query, StringComparison.OrdinalIgnoreCase);
            // When the script name matches, every scope is listed; otherwise only scopes whose own
            // title or node text matches.
            foreach (EventScope scope in script.Scopes.Where(s => scriptMatches || Matches(script, s)))
                scriptRow.Children.Add(new GraphRow("ai:" + script.Path + "|" + scope.Key) { Title = scope.Title, Parent = scriptRow, AiPath = script.Path, AiScope = scope });
            // A script with no matching scope is left out, and the folder itself is added only
            // when some script remains.
            if (scriptRow.Children.Count > 0) folder.Children.Add(scriptRow);
        }
        if (folder.Children.Count > 0) _roots.Add(folder);
    }

    /// <summary>
    /// Whether <paramref name="scope"/>'s title or the text of any of its statement or value nodes matches the current search.
    /// </summary>
    private bool Matches(AiScript script, EventScope scope) =>
        scope.Title.Contains(_query, StringComparison.OrdinalIgnoreCase)
        || scope.Members.Any(key => script.Graph.Nodes[key] is EventStatementNode { Text: var text } ? text.Contains(_query, StringComparison.OrdinalIgnoreCase)
            : script.Graph.Nodes[key] is EventValueNode { Text: var valueText } && valueText.Contains(_query, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The file name, prefixed with the mission task's name when the file name is a task id — the bare file name for anything else.
    /// </summary>
    private string NameOf(string path)
    {
        string file = Path.GetFileNameWithoutExtension(path);
        // Only an integer file name that is the id of one of the document's tasks gets the task
        // prefix; any other number stays a bare file name.
        if (int.TryParse(file, NumberStyles.Integer, CultureInfo.InvariantCulture, out int taskId) && _workspace.Document?.EnumerateTasks().FirstOrDefault(t => t.Id == taskId) is { } task)
            return TaskPresentation.Name(task) + " · " + file + ".qvm";
        return file + ".qvm";
    }

    private bool OpenAiNamed(string name)
    {
        LoadAiScripts();
        foreach (AiScript script in _aiScripts.Values)
            foreach (EventScope scope in script.Scopes)
                if ((script.Name + " " + scope.Title).Contains(name, StringComparison.OrdinalIgnoreCase)) { OpenAi(script.Path, scope); return true; }
        return false;
    }

    private void OpenAi(string path, EventScope scope)
    {
        // Reopening the scope already shown does nothing, so no extra place is recorded by Arrive.
        if (!_aiScripts.TryGetValue(path, out AiScript? script) || (ReferenceEquals(_aiOpen, script) && _aiScope == scope)) return;
        Arrive(new GraphPlace(null, path, scope.Key));
        _aiOpen = script;
        _aiScope = scope;
        _stale = true; // Force the canvas to rebuild this frame rather than waiting for something else in the graph to change.
        _frameWanted = true;
        _list.Invalidate();
    }

    /// <summary>Nothing open now — no AI script, scope or canvas source.</summary>
    private void CloseAi()
    {
        _aiOpen = null;
        _aiScope = null;
        _ai = null;
    }

    /// <summary>
    /// Rebuilds the AI graph's canvas source for the scope it is showing.
    /// </summary>
    private bool RefreshAi()
    {
        if (_aiOpen is not { } script || _aiScope is not { } scope) { _ai = null; return false; }

        // The scope survives a re-read by its key, not as the object — falling back to the script's first scope.
        scope = script.Scopes.FirstOrDefault(s => s.Key == scope.Key) ?? script.Scopes[0];
        _aiScope = scope;
        EventGraphView.Place(script.Graph, scope, script.Layout);
        _ai = new EventCanvasSource(script.Graph, scope, script.Layout, Theme);
        _canvas.Source = _ai;
        return true;
    }

    private string AiBreadcrumb() =>
        _aiOpen is { } script && _aiScope is { } scope ? "AI Scripts  ›  " + script.Name + "  ›  " + scope.Title : string.Empty;

    private bool AiLink(string fromNode, string fromPin, string toNode, string toPin)
    {
        if (_aiOpen is not { } script) return false;
        var from = new GraphPinRef(new GraphNodeKey(fromNode), fromPin);
        var to = new GraphPinRef(new GraphNodeKey(toNode), toPin);
        EventGraphEditCommand? edit = EventGraphEdits.Link(script.Graph, from, to, () => AiChanged(script));
        // A null edit means the pins are of different kinds; true is still returned because the
        // gesture has been handled.
        if (edit is null) { _notify("An exec pin wires only to an exec pin, and a value only to a value.", true); return true; }
        _workspace.Execute(edit);
        return true;
    }

    private bool AiUnlink(string nodeId, string pinId)
    {
        if (_aiOpen is { } script)
            if (EventGraphEdits.Unlink(script.Graph, new GraphPinRef(new GraphNodeKey(nodeId), pinId), () => AiChanged(script)) is { } command) _workspace.Execute(command);
        return true;
    }

    private bool AiDelete(IReadOnlyCollection<string> ids)
    {
        if (_aiOpen is { } script)
            if (EventGraphEdits.Delete(script.Graph, ids.Select(id => new GraphNodeKey(id)), () => AiChanged(script)) is { } command) _workspace.Execute(command);
        return true;
    }

    /// <summary>
    /// The add-node palette for an AI scope: Branch, While and NOT, the binary operators, then every native usable in an action graph,
    /// as an action or a query.
    /// </summary>
    private bool AiAdd(UiVec2 at)
    {
        if (_aiOpen is not { } script || _aiScope is not { } scope || Root is not { } root) return true;
        // Every palette entry shares this callback so any node it adds marks the same script
        // changed.
        Action changed = () => AiChanged(script);
        var entries = new List<PaletteEntry>(3)
        {
            new("Branch", () => { AddAiNode(script, scope, new EventStatementNode(default, EventStatementKind.Branch, "if"), changed)?.Position = at; }) { Detail = "Flow · if, else" },
            new("While", () => { AddAiNode(script, scope, new EventStatementNode(default, EventStatementKind.Loop, "while"), changed)?.Position = at; }) { Detail = "Flow · loop while a condition holds" },
            new("NOT", () => { AddAiValue(script, scope, new EventValueNode(default, EventValueKind.Unary, 1) { Unary = QscUnaryOperator.LogicalNot }, changed)?.Position = at; }) { Detail = "Logic · !value" },
        };
        foreach (var (name, op) in BinaryOperators)
        {
            // The node is built once per operator, outside the entry's action, so each palette
            // entry holds one node instance.
            EventValueNode value = new(default, EventValueKind.Binary, 2) { Binary = op };
            entries.Add(new PaletteEntry(name, () => { AddAiValue(script, scope, value, changed)?.Position = at; }) { Detail = "Operator" });
        }

        // Every native usable in an action graph, as an action or a query.
        foreach (NativeSignature native in _host.Vocabulary.Natives.Values.Where(n => n.Contexts.HasFlag(ScriptContexts.Ai)).OrderBy(n => n.Name, StringComparer.Ordinal))
        {
            string label = ExpressionNodeText.Humanise(native.Name).Text;
            // Natives whose effect is Action become statement nodes; all others become value nodes
            // as queries.
            entries.Add(native.Effect is NativeEffect.Action
                ? new PaletteEntry(label, () => AddAiNode(script, scope, new EventStatementNode(default, EventStatementKind.Call, native.Name) { Native = native }, changed)?.Position = at) { Detail = "Action · " + native.Name }
                : new PaletteEntry(label, () => AddAiValue(script, scope, new EventValueNode(default, EventValueKind.Call, 0) { Native = native }, changed)?.Position = at) { Detail = "Query · " + native.Name });
        }

        CommandPalette.Open(root, entries, "Add to the AI graph: Branch, While, an action, a query or an operator");
        return true;
    }

    /// <summary>
    /// Opens a palette for the value argument nearest the click's height on the node — its constants when the pin's type names a known
    /// family, TRUE and FALSE otherwise, with a typed value accepted too.
    /// </summary>
    private void AiEditValue(string nodeId, UiVec2 at)
    {
        if (_aiOpen is not { } script || _ai is null || Root is not { } root) return;
        if (_ai.Nodes.FirstOrDefault(n => n.Id == nodeId) is not { } node) return;
        // Only value pins are candidates; the pin whose height is closest to the click is chosen.
        CanvasPin? argument = node.Inputs.Where(p => !p.IsExec).MinBy(p => MathF.Abs(NodeCanvas.PinAt(node, p.Id, false).Y - at.Y));
        // A click more than 24 units above or below the nearest value pin opens nothing.
        if (argument is null || MathF.Abs(NodeCanvas.PinAt(node, argument.Id, false).Y - at.Y) > 24f) return;
        var input = new GraphPinRef(new GraphNodeKey(nodeId), argument.Id);
        ScriptType type = PinType(script.Graph, input);
        // A pin with no family, or with one the vocabulary does not know, is offered only TRUE and
        // FALSE.
        var constants = type.Family is { } family && _host.Vocabulary.Families.TryGetValue(family, out ConstantFamily? resolved)
            ? resolved.Values.Select(v => v.Key) : new[] { "TRUE", "FALSE" };
        PaletteEntry[] entries = constants.Select(value => new PaletteEntry(value, () => AiCommitValue(script, input, value))).ToArray();
        CommandPalette entry = CommandPalette.Open(root, entries, "Value for " + argument.Label + ": a number, \"text\" or a name");
        entry.Typed = query => new PaletteEntry(query, () => AiValueTyped(script, input, query));
        entry.Query = argument.Value ?? string.Empty; // What's already there.
    }

    /// <summary>What's statically known about an argument pin's type — the resolved pack's parameter table for a native call's.</summary>
    private static ScriptType PinType(EventGraph graph, GraphPinRef input) =>
        graph.Nodes.GetValueOrDefault(input.Node) is EventStatementNode { Native: { } n } s && int.TryParse(input.Pin, out int index) && index < n.Parameters.Count ? n.Parameters[index].Type
        : graph.Nodes.GetValueOrDefault(input.Node) is EventValueNode { Native: { } v } e && int.TryParse(input.Pin, out int valuePin) && valuePin < v.Parameters.Count ? v.Parameters[valuePin].Type
        : ScriptType.Any;

    /// <summary>
    /// Adds a statement to an AI scope as one undoable edit — an action call when it carries its
    /// native, otherwise the branch or loop of its kind — and hands back where it goes on the canvas.
    /// </summary>
    private AiPlaced AddAiNode(AiScript script, EventScope scope, EventStatementNode node, Action changed)
    {
        (EventGraphEditCommand command, GraphNodeKey key) = node is { Kind: EventStatementKind.Call, Native: { } native }
            ? EventGraphEdits.AddCall(script.Graph, native, scope, changed)
            : EventGraphEdits.AddFlow(script.Graph, node.Kind, scope, changed);
        _workspace.Execute(command);
        return new AiPlaced(script, key);
    }

    /// <summary>
    /// Adds a value — an operator or a query — to an AI scope as one undoable edit, its inputs
    /// filled with zeros, and hands back where it goes on the canvas.
    /// </summary>
    private AiPlaced AddAiValue(AiScript script, EventScope scope, EventValueNode value, Action changed)
    {
        (EventGraphEditCommand command, GraphNodeKey key) = EventGraphEdits.AddValue(script.Graph, value, scope, changed);
        _workspace.Execute(command);
        return new AiPlaced(script, key);
    }

    /// <summary>Feeds an argument pin the value picked for it, as one undoable edit.</summary>
    private void AiCommitValue(AiScript script, GraphPinRef input, string value)
    {
        if (EventGraphEdits.SetValue(script.Graph, input, value, () => AiChanged(script)) is { } command)
        {
            _workspace.Execute(command);
        }
    }

    /// <summary>Feeds an argument pin the value typed for it, or says why the text is none.</summary>
    private void AiValueTyped(AiScript script, GraphPinRef input, string text)
    {
        if (!EventGraphEdits.IsValue(text))
        {
            _notify("\"" + text.Trim() + "\" is not a value: type a number, \"text\" in quotes, or a name.", true);
            return;
        }

        AiCommitValue(script, input, text);
    }

    /// <summary>Where a node just added to an AI script goes: setting <see cref="Position"/> lays it
    /// there on the script's canvas.</summary>
    private sealed class AiPlaced(AiScript script, GraphNodeKey key)
    {
        public UiVec2 Position
        {
            set
            {
                script.Layout.Positions[key] = new GraphPoint(value.X, value.Y);
                script.IsLayoutDirty = true;
            }
        }
    }

    /// <summary>Marks the script changed, re-reads its scopes and has the tree and the canvas rebuilt.</summary>
    private void AiChanged(AiScript script)
    {
        script.IsDirty = true;
        // Scopes are rebuilt from the graph and the cached scope list is cleared so the tree shows
        // scopes that were added or removed.
        script.Scopes = EventGraphView.Scopes(script.Graph); // A node added or removed can add or remove a scope.
        _listedScopes = null;
        _stale = true;
    }

    /// <summary>
    /// Writes every changed AI script back through the project: the compiled script when its graph changed, and its layout with the
    /// text hash that pairs it to the script.
    /// </summary>
    private void SaveAiScripts()
    {
        foreach (AiScript script in _aiScripts.Values.Where(s => s.IsDirty || s.IsLayoutDirty))
        {
            // Script paths always begin with LocalDevice (LoadAiScripts enumerates under it), so
            // slicing it off gives the game-relative path the project stores files under.
            string gamePath = script.Path[LocalDevice.Length..];
            try
            {
                QscScript text = EventGraphWriter.Write(script.Graph);
                // The graph in memory keeps the keys it was edited under, so every save, a layout-only one too,
                // lays the layout on the keys the saved script reads back with.
                byte[] compiled = QscCompiler.Compile(text);
                EventGraph reread = EventGraph.Read(QscDecompiler.Decompile(compiled), _host.Vocabulary);
                (GraphLayout layout, int discarded) = Remapped(script, reread);
                if (script.IsDirty)
                {
                    _workspace.WriteToProject(gamePath, compiled);
                    if (discarded > 0) _notify($"{script.Name}: {discarded} node{(discarded == 1 ? string.Empty : "s")} nothing runs (not wired into an event) were left out.", false);
                    // Dirty flags are cleared only after each write succeeds, so a failed save
                    // leaves the script marked for the next attempt.
                    script.IsDirty = false;
                }
                // Clearing first leaves this one key as the layout's only hash.
                layout.TextHashes.Clear();
                layout.TextHashes[AiScriptHashKey] = GraphLayout.HashOf(QscPrinter.Print(text));
                _workspace.Project.WriteGraph(gamePath, layout.Write());
                script.IsLayoutDirty = false;
            }
            catch (EventGraphWriteException writeException) { _notify(script.Name + " was not saved: " + writeException.Message, true); }
            catch (IOException ioException) { _notify(script.Name + " could not be written: " + ioException.Message, true); }
        }
    }

    /// <summary>
    /// Carries the layout's positions, collapsed nodes and comment scopes across the read-back's new node keys by
    /// <see cref="EventGraphKeys.Map"/>, and counts the nodes that are not inlined and did not survive the read-back.
    /// </summary>
    private static (GraphLayout Layout, int Discarded) Remapped(AiScript script, EventGraph read)
    {
        // Keys absent from the map belong to nodes with no counterpart after the read-back; their
        // positions and collapsed state are not carried over.
        IReadOnlyDictionary<GraphNodeKey, GraphNodeKey> map = EventGraphKeys.Map(script.Graph, read);
        var layout = new GraphLayout();
        foreach ((GraphNodeKey key, GraphPoint point) in script.Layout.Positions)
            if (map.TryGetValue(key, out GraphNodeKey renamed)) layout.Positions[renamed] = point;
        foreach (GraphNodeKey key in script.Layout.Collapsed.Where(map.ContainsKey))
            layout.Collapsed.Add(map[key]);
        foreach (GraphComment comment in script.Layout.Comments)
            layout.Comments.Add(comment with { Scope = comment.Scope is { } scoped && map.TryGetValue(new(scoped), out GraphNodeKey renamed) ? renamed.Value : comment.Scope });
        // Inlined nodes are left out of the count, since their missing keys are not reported as
        // discarded nodes.
        int discarded = script.Graph.Nodes.Keys.Count(k => !map.ContainsKey(k) && !EventGraphView.IsInlined(script.Graph.Nodes[k]));
        return (layout, discarded);
    }
}
