using System;
using System.Collections.Generic;
using System.Linq;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Collections;
using FentaTec.Editor.Core.Commands;
using FentaTec.Editor.Core.Graphs;
using FentaTec.Editor.Core.Missions;
using FentaTec.Editor.Core.Projects;
using FentaTec.Game.World;
using FentaTec.Host.Editor;
using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Qvm;
using FentaTec.UI.Editor.Widgets;

namespace FentaTec.Editor;

/// <summary>Everything that is out of game while the editor is open: the project, the content, the mission.</summary>
internal sealed class MissionWorkspace
{
    private readonly IEditorHost _host;
    private MissionDescriptor? _loadedFor;
    /// <summary>The mission the document was read for; unlike <see cref="_loadedFor"/>, a reload leaves it set.</summary>
    private MissionDescriptor? _readFor;
    private int? _taskCount;
    private string _missionName = string.Empty;

    /// <summary>The mission as it was last saved.</summary>
    public MissionBaseline Baseline { get; } = new();

    /// <summary>The undo and redo stacks of this sitting.</summary>
    public EditHistory History { get; } = new();

    /// <summary>Which tasks are selected, shared by every view of the mission.</summary>
    public Selection<MissionTask> Selection { get; } = new();

    public MissionWorkspace(IEditorHost host, EditorProject project)
    {
        _host = host;
        Project = project;
        Graphs = new MissionGraphs(host);
        Values = new ValueCatalog(host);
        Logic = new MissionLogic(host);

        // Every undo, redo or new command is reported as a change to the mission.
        History.Changed += () => Changed?.Invoke();
    }

    /// <summary>Where the edits go until they are saved.</summary>
    public EditorProject Project { get; }

    /// <summary>Whether the loaded mission is in that project, so whether saving it writes anything.</summary>
    public bool MissionIsInProject
        => Mission is { } mission && Project.Has(ObjectsGamePath(mission));

    /// <summary>Raised after the loaded mission changes.</summary>
    public event Action? Changed;

    /// <summary>The subject of the detail panel, and the panel it builds.</summary>
    public NodeDetails? Details { get; private set; }

    /// <summary>Shows a subject's panel, or clears with <see langword="null"/>.</summary>
    public void ShowDetails(NodeDetails? details) => Details = details;

    /// <summary>
    /// Raised before a save writes anything, so each view can commit its own work in flight to the document, and the
    /// save covers edits that never reached a command.
    /// </summary>
    public event Action? BeforeSave;

    /// <summary>Raised after a save has written everything, so each view can mark its own state as saved.</summary>
    public event Action? Saving;

    /// <summary>The mission being edited, or <see langword="null"/> before one is loaded.</summary>
    public MissionDocument? Document { get; private set; }

    /// <summary>The mission behind the document.</summary>
    public MissionDescriptor? Mission => Document is null ? null : _loadedFor;

    /// <summary>The mission's name.</summary>
    public string MissionName => Mission is null ? string.Empty : _missionName;

    /// <summary>The tasks in it, the main's included.</summary>
    public int TaskCount => Document is null ? 0 : _taskCount ??= Document.EnumerateTasks().Count();

    /// <summary>The mission's navigation graphs.</summary>
    public MissionGraphs Graphs { get; }

    /// <summary>
    /// Every value the mission could be reading. It is what turns a parameter's raw number into a name.
    /// </summary>
    public ValueCatalog Values { get; }

    /// <summary>The logic graph, over the loaded mission's task tree.</summary>
    public MissionLogic Logic { get; }

    /// <summary>Why the loaded mission could not be read, or null when it could.</summary>
    public string? LoadError { get; private set; }

    private static int[] PathOf(MissionDocument document, MissionTask task)
    {
        var path = new List<int>();
        MissionTask current = task;
        // This walks from the task up to its root, recording the task's index within each parent.
        // The list is then reversed, so the path runs root first.
        for (; current.Parent is { } parent; current = parent)
        {
            path.Add(parent.Children.IndexOf(current));
        }

        // The first index is the root task's position among the document's statements, not among
        // any parent's children.
        path.Add(document.Locate(current).Index);
        path.Reverse();
        return path.ToArray();
    }

    private static MissionTask? AtPath(MissionDocument document, int[] path)
    {
        // Any index out of range, or a statement that is not a task, gives null rather than
        // throwing. A path taken before an edit may no longer lead anywhere.
        if (path.Length == 0 || path[0] < 0 || path[0] >= document.Statements.Count
            || document.Statements[path[0]] is not MissionTaskStatement { Task: var root })
        {
            return null;
        }

        foreach (var index in path.Skip(1))
        {
            if (index < 0 || index >= root.Children.Count)
            {
                return null;
            }

            root = root.Children[index];
        }

        return root;
    }

    /// <summary>
    /// Serialises the document and writes it to the project, then reports the change, so the mission shows the
    /// save. Returns whether there was anything to write.
    /// </summary>
    public bool Save()
    {
        if (Document is not { } document || Mission is not { } mission)
        {
            return false;
        }

        // Views commit their in-flight edits first, so the image written next includes them.
        BeforeSave?.Invoke();
        // The task tree, navigation graphs, logic layout and terrain are written in that order.
        // Only after all of them do the views, history and baseline mark the state as saved.
        WriteToProject(ObjectsGamePath(mission), document.ToImage());
        Graphs.Save(this);
        Logic.Save(Project, ObjectsGamePath(mission));
        SaveTerrain(mission);
        Saving?.Invoke();
        History.MarkSaved();
        Baseline.Capture(document);
        return true;
    }

    /// <summary>
    /// Writes every file the terrain has changed under the mission's folder, then marks the terrain as saved.
    /// </summary>
    private void SaveTerrain(MissionDescriptor mission)
    {
        if (_host.Terrain is not { } terrain)
        {
            return;
        }

        // The mission's current local file is passed to the terrain, which returns only the files
        // whose bytes have changed. The callback gets null when the file cannot be read.
        foreach (var (path, bytes) in terrain.ChangedFiles(path => _host.TryReadFile("LOCAL:" + GamePath(mission, path), out var bytes) ? bytes : null))
        {
            WriteToProject(GamePath(mission, path), bytes);
        }

        // Terrain is marked saved only after every changed file has been written.
        terrain.MarkSaved();
    }

    /// <summary>Writes <paramref name="bytes"/> to <paramref name="gamePath"/> in the project, mounts it, and says so.</summary>
    public void WriteToProject(string gamePath, ReadOnlySpan<byte> bytes)
    {
        Project.Write(gamePath, bytes);
        // The project is mounted again after each write, so the game reads the new file.
        _host.MountContent(Project.LayerId, Project.Name, Project.FilesDirectory);
        _host.Logger.Information("Editor", $"Saved {Project.PathFor(gamePath)}.");
    }

    /// <summary>
    /// Catches up with the mission the game has open: reads its task tree when the game opened
    /// another one, or the same one again after <see cref="Reload"/>, and forgets everything when
    /// none is open. A mission read again keeps its selection, found by where each task stood.
    /// </summary>
    public void Sync()
    {
        MissionDescriptor? mission = _host.Mission;
        if (Equals(mission, _loadedFor))
        {
            return;
        }

        // Paths rather than tasks: the tasks of the document about to be dropped are not those of
        // the one read next.
        int[][] kept = Document is { } previous && mission is not null && _readFor?.Id == mission.Id
            ? [.. Selection.Items.Select(task => PathOf(previous, task))]
            : [];
        if (Document is { } old)
        {
            old.Changed -= OnDocumentChanged;
        }

        _loadedFor = mission;
        _readFor = mission;
        Document = null;
        LoadError = null;
        _taskCount = null;
        Details = null;
        Graphs.Clear();
        History.Clear();

        if (mission is not null)
        {
            _missionName = _host.MissionName(mission);
            string gamePath = ObjectsGamePath(mission);
            if (!_host.TryReadFile("LOCAL:" + gamePath, out ReadOnlyMemory<byte> image))
            {
                LoadError = gamePath + " is not in the game's files.";
            }
            else
            {
                try
                {
                    Document = MissionDocument.Read(image);
                }
                catch (Exception error) when (error is QvmFormatException or QscDecompileException
                    or InvalidDataException or ArgumentException)
                {
                    LoadError = error.Message;
                }
            }

            if (LoadError is not null)
            {
                _host.Logger.Warning("Editor", $"Could not read {gamePath}: {LoadError}");
            }
        }

        if (Document is { } document)
        {
            document.Changed += OnDocumentChanged;
            Logic.Load(Project, ObjectsGamePath(mission!), document);
            Baseline.Capture(document);
            Selection.Set([.. kept.Select(path => AtPath(document, path)).OfType<MissionTask>()]);
        }
        else
        {
            Logic.Clear();
            Baseline.Capture(null);
            Selection.Clear();
        }

        Changed?.Invoke();
    }

    /// <summary>Forgets the loaded mission, so the editor loads the mission over again.</summary>
    public void Reload() => _loadedFor = null;

    /// <summary>Throws the save away and loads the mission again.</summary>
    /// <returns>Whether the save was there to be thrown away.</returns>
    public bool RevertMission()
    {
        // Nothing happens unless the mission is loaded and the project actually held a saved copy
        // to revert.
        if (Mission is not { } mission || !Project.Revert(ObjectsGamePath(mission)))
        {
            return false;
        }

        _host.MountContent(Project.LayerId, Project.Name, Project.FilesDirectory);
        // Clearing _loadedFor before the reload makes the mission load afresh, not count as
        // already loaded.
        Reload();
        _host.ReloadMission(play: false);
        return true;
    }

    /// <summary>Where a mission's task tree is written, in the game's path syntax.</summary>
    public static string ObjectsGamePath(MissionDescriptor mission) => GamePath(mission, "objects.qvm");

    /// <summary>Where one of a mission's files is, in the game's path syntax.</summary>
    public static string GamePath(MissionDescriptor mission, string missionPath)
        => mission.MissionDirectory.TrimEnd('/', '\\') + "/" + missionPath;

    /// <summary>Runs a command through the history, which keeps its undo and redo stacks.</summary>
    public void Execute(IEditorCommand command) => History.Execute(command);

    private void OnDocumentChanged(MissionChange change)
    {
        // The task count is recounted lazily the next time it is read.
        _taskCount = null;
        Logic.Invalidate();

        if (change.Kind == MissionChangeKind.Removed)
        {
            // Only removals can leave selected tasks that are gone from the document, so the
            // selection is pruned only then.
            Selection.Prune(task => Document?.Contains(task) ?? false);
        }

        Changed?.Invoke();
    }
}
