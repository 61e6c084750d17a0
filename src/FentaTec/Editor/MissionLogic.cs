using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Titles;
using FentaTec.Editor.Core.Graphs;
using FentaTec.Editor.Core.Missions;
using FentaTec.Editor.Core.Projects;
using FentaTec.Host.Editor;
using FentaTec.Scripting.Expressions;
using FentaTec.Scripting.Qsc;

namespace FentaTec.Editor;

/// <summary>The mission logic graph, one per loaded workspace.</summary>
internal sealed class MissionLogic
{
    private IEditorHost _host;

    private MissionDocument? _document;
    private MissionGraph? _graph;
    private TaskCatalogue? _catalogue;
    private IReadOnlyList<GraphScope> _scopes;

    public MissionLogic(IEditorHost host)
    {
        _host = host;
        _scopes = [];
        Layout = new GraphLayout();
    }

    /// <summary>Raised after the graph changes or its layout loads — a text edit, an undo, a load.</summary>
    public event Action? Changed;

    /// <summary>Where each node is, and which pins are exposed, as the project holds it. Read at load, written at save.</summary>
    public GraphLayout Layout { get; private set; }

    /// <summary>The dialect a level's expressions are written in, which follows the game the editor is set up for.</summary>
    public LevelExpressionDialect Dialect
        => Equals(_host.Title, GameTitle.Igi2) ? LevelExpressionDialect.Igi2 : LevelExpressionDialect.Igi1;

    /// <summary>The scopes of the loaded graph, each with its two functions — or none while none is loaded.</summary>
    public IReadOnlyList<GraphScope> Scopes => Graph is null ? [] : _scopes;

    /// <summary>The catalogue of the tasks and sources the graph refers to.</summary>
    public TaskCatalogue? Catalogue => _catalogue;

    /// <summary>
    /// The graph, built over the loaded document and layout. Built on first use, after the layout has loaded: a graph built
    /// before the layout knows nothing of which pins are exposed, and an exposed pin with no edge behind it is a comparison
    /// or arithmetic pin, the one deletion silently destroys.
    /// </summary>
    public MissionGraph? Graph
    {
        get
        {
            // The graph is built only while a document is loaded, and the catalogue survives a
            // rebuild unless Load, Clear or Invalidate cleared it. The scopes are rebuilt with the
            // graph, keyed by what the current layout has positioned.
            if (_graph is null && _document is { } document)
            {
                _catalogue ??= TaskCatalogue.Build(document.Declarations.Values, _host.Vocabulary);
                _graph = MissionGraph.Build(document, _catalogue, _host.Vocabulary, Dialect);
                _scopes = GraphScopes.Build(_graph, Layout.Positions.ContainsKey);
            }

            return _graph;
        }
    }

    /// <summary>Reads the layout beside the mission's file and reports every change.</summary>
    public void Load(EditorProject project, string gamePath, MissionDocument document)
    {
        _document = document;
        _graph = null;
        _catalogue = null;

        // The layout is read before the graph is first built, so the build sees which pins are
        // exposed.
        Layout = Read(project, gamePath, _host);
        // The handler goes on the new layout only. The old layout's handler stays attached to an
        // object that is no longer held.
        Layout.Changed += () => Changed?.Invoke();
        if (Graph is { } built)
        {
            // Reading Graph here builds it. The layout is then handed the current literal text so
            // it can drop entries that no longer match what was saved.
            Layout.Forget(built, CurrentText(built));
        }

        // Raised once, after both the layout and the graph are in place.
        Changed?.Invoke();
    }

    /// <summary>Forgets the mission.</summary>
    public void Clear()
    {
        _document = null;
        _graph = null;
        _catalogue = null;
        Layout = new GraphLayout();
        Changed?.Invoke();
    }

    /// <summary>Rebuilds the graph over the document's current text.</summary>
    public void Invalidate()
    {
        // The next read of Graph builds it again from the document's current text. The layout is
        // kept, so positions survive the rebuild.
        _graph = null;
        _catalogue = null;
        Changed?.Invoke();
    }

    /// <summary>Writes the layout beside the mission's file, with a hash of every literal it lays out.</summary>
    public void Save(EditorProject project, string gamePath)
    {
        // Without a loaded document there is no graph, and nothing is written.
        if (Graph is not { } graph)
        {
            return;
        }

        // The hashes are cleared first, so a literal that has since been removed leaves no stale
        // hash behind.
        Layout.TextHashes.Clear();
        foreach (var (reference, text) in CurrentText(graph))
        {
            Layout.TextHashes[reference] = GraphLayout.HashOf(text);
        }

        project.WriteGraph(gamePath, Layout.Write());
    }

    private static GraphLayout Read(EditorProject project, string gamePath, IEditorHost host)
    {
        var bytes = project.ReadGraph(gamePath);
        if (bytes is null)
        {
            // A mission with no saved layout starts with an empty one.
            return new GraphLayout();
        }

        try
        {
            return GraphLayout.Read(bytes);
        }
        catch (Exception error) when (error is InvalidDataException or JsonException or KeyNotFoundException)
        {
            // Only these three kinds of read failure fall back to a fresh layout. Any other
            // exception reaches the caller.
            host.Logger.Warning("Editor", $"The graph layout for {gamePath} could not be read, so it is laid out afresh: {error.Message}");
            return new GraphLayout();
        }
    }

    private static Dictionary<string, string> CurrentText(MissionGraph graph)
    {
        var text = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var ((owner, parameter), _) in graph.ExpressionRoots)
        {
            // Only a task parameter whose sole argument is a string literal has text to hash.
            // Anything else is skipped.
            if (graph.Nodes[owner] is not TaskGraphNode { Task: var task }
                || task.FindParameter(parameter) is not { Arguments: [QscStringLiteral { Value: var value }] })
            {
                continue;
            }

            // The key is the owner's value and the parameter name joined by a slash, such as
            // "12/Condition".
            text[owner.Value + "/" + parameter] = value;
        }

        return text;
    }
}
