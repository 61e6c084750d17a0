/*
 * Builds the editor window around an open mission and drives it once per host frame. The
 * constructor opens or creates the title's project and mounts its files, then wires the workspace,
 * the live world link and the panels into a dock. It registers every action into one shared table,
 * and only then builds the menu, the toolbars and the screen grid, which look those actions up by
 * id. Frame drains the export folders answered on another thread and syncs the workspace and live
 * link. It then runs at most one queued step, handles a deferred pick and refreshes the caption
 * and status before handling input. Console commands from RunCommand become queued steps that
 * retry each frame until they report done, and Notify shows every result as a toast.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Editor.Core.Commands;
using FentaTec.Editor.Core.Missions;
using FentaTec.Editor.Core.Projects;
using FentaTec.Editor.Panels;
using FentaTec.Editor.Terrain;
using FentaTec.Editor.Viewport;
using FentaTec.Game.World;
using FentaTec.Host.Editor;
using FentaTec.Scripting.Qsc;
using FentaTec.Scripting.Qvm;
using FentaTec.UI;
using FentaTec.UI.Editor.Actions;
using FentaTec.UI.Editor.Docking;
using FentaTec.UI.Editor.Input;
using FentaTec.UI.Editor.Theme;
using FentaTec.UI.Editor.Widgets;
using FentaTec.UI.Kit;
using FentaTec.UI.Layout;
using FentaTec.UI.Text;
using Widgets = FentaTec.UI.Editor.Widgets;

namespace FentaTec.Editor;

/// <summary>
/// An open editor: the dock of panels, the top bar, and the notices that tell the designer what
/// happened.
/// </summary>
internal sealed partial class EditorSession : IEditorSession
{
    /// <summary>
    /// The viewport in the middle, the outliner beside it, the properties on the right, and the
    /// script, the content browser and the problems list along the bottom. The proportions left to
    /// the panels are saved as soon as the designer moves anything, from then on.
    /// </summary>
    private const string DefaultLayout =
        "H(0.2:T(outliner*),0.58:V(0.7:T(viewport*|script),0.3:T(content*|problems|terrain)),0.22:V(0.65:T(inspector*),0.35:T(history*|preview)))";

    /// <summary>
    /// Supplies the device, files, missions, clipboard, logger and mission loading that almost
    /// every operation below goes through.
    /// </summary>
    private readonly IEditorHost _host;

    /// <summary>
    /// The fonts and surfaces feed the theme and are disposed last in Dispose, after everything
    /// that draws with them.
    /// </summary>
    private readonly EditorFonts _fonts;
    private readonly UiSurfaces _surfaces;
    private readonly EditorTheme _theme;
    private readonly EditorRoot _root;

    /// <summary>
    /// Holds the open document, its selection and its undo history; nearly every action's
    /// CanExecute reads its Document or Selection.
    /// </summary>
    private readonly MissionWorkspace _workspace;
    /// <summary>
    /// Panels are registered here under string ids, and those same ids appear in layout strings, in
    /// Show and Close calls, and in the Window actions.
    /// </summary>
    private readonly DockSpace _dock;
    private readonly ViewportPanel _viewport;
    private readonly TerrainTool _terrainTool;
    private readonly TerrainPanel _terrainPanel;
    private readonly Panels.OutlinerPanel _outliner;
    private readonly Widgets.MenuBar _menu;
    private readonly StatusBar _status;
    /// <summary>
    /// Tracks how tasks appear in the running world: hidden or isolated state, which tasks are
    /// live, and LinkedCount, which Frame and the drag command use to tell that the world is up.
    /// </summary>
    private readonly LiveWorldLink _live;
    private readonly ContentPanel _content;
    private readonly ProblemsPanel _problems;
    private readonly Panels.GraphPanel _logic;
    /// <summary>
    /// Set by the first Dispose so that a second call does nothing and does not unmount or dispose
    /// twice.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// The last error notice, kept for the status bar; Frame counts _noticeSeconds down and
    /// UpdateStatus shows the notice only while it stays above zero.
    /// </summary>
    private string? _notice;
    private bool _noticeIsError;
    private float _noticeSeconds;

    /// <summary>
    /// Prefix joined to game-relative paths before host file reads; the config console command adds
    /// it to any path that has no colon of its own.
    /// </summary>
    private const string GameDevice = "LOCAL:";
    /// <summary>
    /// Model given to a new guard when no HumanSoldier in the mission has a Model string to copy;
    /// AddGuard warns if the host reports it lacks this model.
    /// </summary>
    private const string GuardModel = "003_01_1";

    /// <summary>The script a soldier runs when it has no patrol: the default handler, idle when idle.</summary>
    private const string SentryScript =
        "if (AIFunction_GetCurrentEventType() == AIEVENT_CREATE)\n{\n\tAIFunction_DefaultHandler();\n}\nelse if (AIFunction_GetCurrentEventType() == AIEVENT_IDLE)\n{\n}\nelse if (AIFunction_GetCurrentEventType() == AIEVENT_ALARMON)\n{\n}\nelse if (AIFunction_GetCurrentEventType() == AIEVENT_COMBAT)\n{\n\tAIFunction_DefaultHandler();\n}\nelse\n{\n\tAIFunction_DefaultHandler();\n}";

    /// <summary>
    /// Set by the pick console command; while it is set, Frame runs no queued step and counts ready
    /// frames in _pickReadyFrames instead.
    /// </summary>
    private bool _pendingPick;
    private int _pickReadyFrames;
    /// <summary>
    /// Holds the arranged layout while the viewport is maximized; any non-null value makes
    /// SaveLayout write nothing, so the single-tab layout is never persisted.
    /// </summary>
    private string? _maximizedLayout;

    /// <summary>
    /// Cut, Copy and Paste As Child need a selection, and both pastes need an open document, so the
    /// menu greys them out accordingly.
    /// </summary>
    private void RegisterClipboardActions(ActionTable actions)
    {
        actions.Add(new EditorAction("edit.copy", "Copy", () => CopySelection(cut: false))
        {
            Category = "Edit", Shortcut = KeyChord.Parse("Ctrl+C"),
            CanExecute = () => _workspace.Selection.Count > 0,
        });
        actions.Add(new EditorAction("edit.cut", "Cut", () => CopySelection(cut: true))
        {
            Category = "Edit", Shortcut = KeyChord.Parse("Ctrl+X"),
            CanExecute = () => _workspace.Selection.Count > 0,
        });
        actions.Add(new EditorAction("edit.paste", "Paste", () => Paste(asChild: false))
        {
            Category = "Edit", Shortcut = KeyChord.Parse("Ctrl+V"),
            CanExecute = () => _workspace.Document is not null,
        });
        actions.Add(new EditorAction("edit.paste-child", "Paste As Child", () => Paste(asChild: true))
        {
            Category = "Edit", Shortcut = KeyChord.Parse("Ctrl+Shift+V"),
            CanExecute = () => _workspace.Document is not null && _workspace.Selection.Count > 0,
        });
    }

    /// <summary>
    /// Returns quietly without a document or selection, so a shortcut pressed with nothing selected
    /// has no effect.
    /// </summary>
    private void CopySelection(bool cut)
    {
        MissionDocument? document = _workspace.Document;
        if (document is null || _workspace.Selection.Count == 0)
        {
            return;
        }

        // The selection is snapshotted into an array, so the cut's deletion below cannot change
        // the list being filtered.
        IReadOnlyList<MissionTask> selected = _workspace.Selection.Items.ToArray();
        // Keeps only selected tasks with no selected ancestor, because writing a parent already
        // carries its children. Example: selecting a group G and its child C gives roots [G], so C
        // is neither written twice nor deleted separately.
        MissionTask[] roots = selected.Where(task => !selected.Any(other =>
            !ReferenceEquals(other, task) && IsUnder(task, other))).ToArray();

        // The text goes into the host clipboard, the same store Paste reads and HostClipboard
        // exposes to the toolkit's text fields.
        _host.ClipboardText = document.WriteTasks(roots);
        if (cut)
        {
            // The cut removes only the roots, through the outliner, so their descendants go with
            // them.
            _outliner.Delete(roots);
        }

        // One root is named, as in "Copied Guard."; several are counted, as in "Cut 3 objects."
        Notify(roots.Length == 1
            ? (cut ? "Cut" : "Copied") + " " + TaskPresentation.Name(roots[0]) + "."
            : $"{(cut ? "Cut" : "Copied")} {roots.Length} objects.");
    }

    /// <summary>
    /// Reads whatever text the host clipboard holds and inserts the tasks it parses into the
    /// document as one named history transaction.
    /// </summary>
    private void Paste(bool asChild)
    {
        MissionDocument? document = _workspace.Document;
        if (document is null)
        {
            return;
        }

        PastedTasks pasted;
        try
        {
            // A null clipboard is read as an empty string, which reaches the empty-result branch
            // below rather than throwing.
            pasted = document.ReadTasks(_host.ClipboardText ?? string.Empty);
        }
        catch (QscParseException)
        {
            Notify("The clipboard does not hold objects.");
            return;
        }

        // Skipped lists the types the clipboard held that this mission does not declare. Nothing
        // parsed and nothing skipped means the text was not objects at all.
        if (pasted.Tasks.Count == 0)
        {
            Notify(pasted.Skipped.Count > 0
                ? "This mission has no " + string.Join(", ", pasted.Skipped.Distinct()) + " to paste."
                : "The clipboard does not hold objects.");
            return;
        }

        // Without a selection the paste goes to the end of the top-level statements. Paste As
        // Child appends after the selected task's last child. A plain paste goes just after the
        // selected task within its own parent.
        TaskLocation location;
        MissionTask? selected = _workspace.Selection.Primary;
        if (selected is null)
        {
            location = new TaskLocation(null, document.Statements.Count);
        }
        else if (asChild)
        {
            location = new TaskLocation(selected, selected.Children.Count);
        }
        else
        {
            TaskLocation at = document.Locate(selected);
            // Example: a selected task at index 3 of its parent sends the first pasted task to
            // index 4.
            location = at with { Index = at.Index + 1 };
        }

        // Every insert below happens inside one transaction, named after the single pasted task or
        // the count.
        using (_workspace.History.BeginTransaction(
            pasted.Tasks.Count == 1 ? "Paste " + TaskPresentation.Name(pasted.Tasks[0])
                : $"Paste {pasted.Tasks.Count} objects"))
        {
            foreach (MissionTask task in pasted.Tasks)
            {
                _workspace.Execute(new InsertTaskCommand(document, task, location));
                // Each insert moves the index on by one, so pasted tasks keep their clipboard
                // order: 4, 5, 6 and so on.
                location = location with { Index = location.Index + 1 };
            }
        }

        // The selection becomes the pasted tasks, so a following Cut or Duplicate acts on what
        // just arrived.
        _workspace.Selection.Set(pasted.Tasks);
        if (pasted.Skipped.Count > 0)
        {
            // The skipped type names are deduplicated before listing, so three skipped tasks of
            // one type name that type once.
            Notify($"Pasted {pasted.Tasks.Count}; left out {pasted.Skipped.Count} this mission does not declare ({string.Join(", ", pasted.Skipped.Distinct())}).");
        }
    }

    /// <summary>
    /// The walk starts at the task's parent, so a task is never under itself; it stops at the first
    /// match or at the top of the tree.
    /// </summary>
    private static bool IsUnder(MissionTask task, MissionTask ancestor)
    {
        for (MissionTask? at = task.Parent; at is not null; at = at.Parent)
        {
            if (ReferenceEquals(at, ancestor))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Filled by the folder dialog's continuation on a thread-pool thread and drained on the frame
    /// thread by TakePickedExports, so every access takes a lock on the queue itself.
    /// </summary>
    private readonly Queue<string> _pickedExports = new();
    /// <summary>
    /// Deferred work. Frame tests only the head, and only with a document open, a view of non-zero
    /// width and no pick pending. A step that returns false stays at the head and blocks every step
    /// behind it until a later frame.
    /// </summary>
    private readonly Queue<Func<bool>> _pendingSteps = new();

    /// <summary>
    /// Order matters throughout: the project must be mounted before the workspace reads it, and the
    /// panels must exist before the actions that refer to them.
    /// </summary>
    public EditorSession(IEditorHost host)
    {
        _host = host;
        _fonts = new EditorFonts(host.Device);
        _surfaces = RhiSurfaceExtensions.Create(host.Device);
        _theme = new EditorTheme(_fonts, _surfaces, host.UiScale);

        // The toolkit's clipboard is bridged to the host's, so text fields and object copy share
        // one store.
        _root = new EditorRoot(_theme) { Clipboard = new HostClipboard(host) };
        // Any action that throws is logged with its exception and shown as an error notice; the
        // editor keeps running.
        _root.Actions.Failed = (action, error) =>
        {
            host.Logger.Error("Editor", $"{action.Title} failed.", error);
            Notify($"{action.Title} failed: {error.Message}", isError: true);
        };

        // The project lives under the title's default project root and takes the title's display
        // name plus " project" when it is first created.
        EditorProject project = EditorProject.OpenOrCreate(
            EditorProjects.DefaultRoot(host.Title.Id), host.Title.Id,
            host.Title.DisplayName + " project");
        // Mounting the project as a content layer lets the host read the project's files.
        host.MountContent(project.LayerId, project.Name, project.FilesDirectory);

        _workspace = new MissionWorkspace(host, project);
        _live = new LiveWorldLink(host, _workspace);

        // One brush is shared by the terrain tool and the terrain panel built below, so settings
        // changed in the panel are the ones the tool sculpts with.
        TerrainBrush brush = new();
        _terrainTool = new TerrainTool(host, _workspace, brush, _live,
            message => Notify(message));

        _viewport = new ViewportPanel(_theme, host, _workspace, _live, _terrainTool);
        // The outliner's eye toggle flips one task's hidden state in the live world; it does not
        // change the mission document.
        _outliner = new Panels.OutlinerPanel(_theme, _workspace,
            task => _live.IsHidden(task), task => _live.SetHidden([task], !_live.IsHidden(task)));
        // A duplicate asked for by the viewport copies in place, while Ctrl+D sets the copy one
        // metre off along x.
        _viewport.DuplicateRequested += () => Duplicate(nudge: false);
        // The graph code is given the live link's placed frame through a static member, so graphs
        // use the same world placement as the live objects.
        MissionGraphs.PlacedFrame = _live.PlacedFrame;
        _outliner.Activated += _viewport.Frame;
        // Whatever selects a task, whether a viewport click, a paste or a console command, also
        // scrolls the outliner to it.
        _workspace.Selection.Changed += () =>
        {
            if (_workspace.Selection.Primary is { } reveal)
            {
                _outliner.Reveal(reveal);
            }
        };

        _dock = new DockSpace(_theme);
        // The viewport cannot be closed, so every layout keeps it.
        _dock.Register(new DockPanel("viewport", "Viewport", _viewport)
        { Icon = KitIcon.Viewport, CanClose = false, IsTransparent = true });
        _dock.Register(new DockPanel("outliner", "Outliner", _outliner)
        { Icon = KitIcon.List });
        _dock.Register(new DockPanel("inspector", "Inspector",
            new Panels.InspectorPanel(_theme, _workspace, host))
        { Icon = KitIcon.Settings });
        _dock.Register(new DockPanel("history", "History",
            new Panels.HistoryPanel(_theme, _workspace)) { Icon = KitIcon.History });
        // One script panel serves the content browser and the config editor; both open files into
        // it and bring it forward.
        ScriptPanel script = new(_theme, host, _workspace);
        _dock.Register(new DockPanel("script", "Script", script)
        { Icon = KitIcon.Code });
        _content = new ContentPanel(_theme, host, path =>
        {
            script.OpenFile(path);
            _dock.Show("script");
        })
        {
            // Exports made from the content browser go under the project's exports folder, and
            // writes into the project go through the workspace.
            ExportsDirectory = Path.Combine(_workspace.Project.Root, "exports"),
            WriteToProject = (path, bytes) => _workspace.WriteToProject(path, bytes),
        };
        _content.Reported += Notify;
        _dock.Register(new DockPanel("content", "Content", _content) { Icon = KitIcon.File });
        _dock.Register(new DockPanel("preview", "Preview", _content.PreviewPanel) { Icon = KitIcon.Frame });
        ConfigPanel config = new(_theme, host, _workspace, path =>
        {
            script.OpenFile(path);
            _dock.Show("script");
        });
        _dock.Register(new DockPanel("config", "Config Editor", config) { Icon = KitIcon.Cog });
        // The content browser hands config files here first; when the form cannot read one, the
        // user gets an error naming the file.
        _content.OpenConfig = path =>
        {
            if (config.Open(path))
            {
                _dock.Show("config");
                return;
            }

            Notify(Path.GetFileName(path) + " is not a config the form can edit.", isError: true);
        };
        // The problems list checks the mission against facts from the host and workspace; its
        // ErrorCount gates Export.
        _problems = new ProblemsPanel(_theme, _workspace, new EditorMissionFacts(host, _workspace));
        _problems.GoTo += task => _viewport.Frame(task);
        _dock.Register(new DockPanel("problems", "Problems", _problems) { Icon = KitIcon.Frame });
        // The logic panel reads the problem issues through a callback, so it sees the current list
        // on each call rather than a copy.
        _logic = new Panels.GraphPanel(_theme, host, _workspace, () => _problems.Issues,
            (message, isError) => Notify(message, isError));
        _dock.Register(new DockPanel("logic", "Logic", _logic) { Icon = KitIcon.Graph });
        _terrainPanel = new TerrainPanel(_theme, host, brush);
        _dock.Register(new DockPanel("terrain", "Terrain", _terrainPanel) { Icon = KitIcon.Terrain });
        _dock.Register(new DockPanel("preferences", "Preferences",
            new Panels.PreferencesPanel(_theme, _root.Actions, host, Notify))
        { Icon = KitIcon.Settings });

        // A saved layout is tried first; ReadSavedLayout returns null when there is none or it
        // cannot be read, and the default is used instead.
        string? layout = ReadSavedLayout();
        // An old saved file may not know these dockables; the layout rejects an unknown one, so a
        // file written by an older editor falls back to the default rather than to nothing at all.
        if (!_dock.LoadLayout(layout ?? DefaultLayout))
        {
            _dock.LoadLayout(DefaultLayout);
        }
        else if (layout is not null && !layout.Contains("preview", StringComparison.Ordinal))
        {
            // A layout saved before the previewer existed still has a viewport, but no Preview.
            _dock.Show("preview", beside: "history");
            // After Preview is added beside History, History is shown again.
            _dock.Show("history", null);
        }

        // Subscribed only after the initial loads, so those loads do not write the layout through
        // this handler.
        _dock.LayoutChanged += SaveLayout;

        // All actions must be registered before saved key bindings are applied and before the menu
        // and toolbars look them up by id. A missing id would fail at the indexer.
        RegisterActions();
        _root.Actions.LoadBindings(EditorCVars.KeyBindings.Value);

        _menu = BuildMenu();
        _status = new StatusBar(_theme);

        // Four rows: menu and toolbar sized to content, the dock taking all remaining height, and
        // the status bar at the bottom.
        Grid root = new();
        root.RowDefinitions.Add(GridLength.Auto);
        root.RowDefinitions.Add(GridLength.Auto);
        root.RowDefinitions.Add(GridLength.Star);
        root.RowDefinitions.Add(GridLength.Auto);
        root.ColumnDefinitions.Add(GridLength.Star);
        root.Add(_menu, 0, 0);
        root.Add(BuildToolbar(), 1, 0);
        root.Add(_dock, 2, 0);
        root.Add(_status, 3, 0);
        _root.Content = root;

        // Built last because it looks up actions from every registration above, including the
        // viewport and play actions.
        _viewport.Overlay = BuildViewportToolbar();
    }

    /// <summary>Where the mission in the viewport actually is on screen, or none while it is not shown.</summary>
    public UiRect? Viewport =>
        !IsPlaying && ReferenceEquals(_dock.GroupOf("viewport")?.ActivePanel?.Content, _viewport) && _workspace.Mission is not null
            ? _viewport.WorldRect
            : null;

    /// <summary>Whether the editor is gone and the level is running itself.</summary>
    public bool IsPlaying { get; private set; }

    /// <summary>
    /// Ends a playtest: the editor comes back over the level just run, which is reloaded from what
    /// was last saved.
    /// </summary>
    public void StopPlaying()
    {
        // Does nothing unless a playtest is running. Reloading with play false brings back the
        // level saved before Play started, since Play refuses to start on an unsaved change.
        if (!IsPlaying)
        {
            return;
        }

        IsPlaying = false;
        _host.ReloadMission(play: false);
        Notify("Back to editing.");
    }

    /// <summary>
    /// Runs once per host frame. It picks up answered export folders, refreshes theme and world
    /// state and advances deferred work. It then either handles input or, when no input came, only
    /// lays out.
    /// </summary>
    public void Frame(float elapsedSeconds, bool hasInput)
    {
        // Done first so that a folder the dialog answered since the last frame is exported on this
        // thread, before anything else reads the project.
        TakePickedExports();

        // Scale is copied each frame, so a host UI-scale change takes effect without rebuilding
        // the theme.
        _theme.Scale = _host.UiScale;

        // The light-theme setting can change from an action, preferences or the console; the theme
        // follows it here rather than at the point of change.
        if (EditorCVars.LightTheme.Value != _theme.IsLight)
        {
            if (EditorCVars.LightTheme.Value)
            {
                _theme.ApplyLight();
            }
            else
            {
                _theme.ApplyDark();
            }
        }

        // The workspace syncs before the live link updates, so the world reflects this frame's
        // document.
        _workspace.Sync();
        _live.Update();

        // At most one step runs per frame, and only the head of the queue is tried; pending steps
        // also wait while a pick is pending.
        if (!_pendingPick && _workspace.Document is not null && _host.View.Width > 0)
        {
            if (_pendingSteps.TryPeek(out Func<bool>? waiting) && waiting())
            {
                _pendingSteps.Dequeue();
            }
        }

        // Counts consecutive frames with a visible view, no warm-up and linked world objects. Any
        // frame that fails one condition resets the count to zero.
        _pickReadyFrames = _pendingPick && _host.View.Width > 0 && !_host.IsWarmingUp && _live.LinkedCount > 0
            ? _pickReadyFrames + 1
            : 0;
        // The pick fires on the 61st consecutive ready frame, giving the world time to settle
        // before picking at the view's centre.
        if (_pickReadyFrames > 60)
        {
            _pickReadyFrames = 0;
            _pendingPick = false;
            _viewport.PickAtCentre();
            MissionTask? picked = _workspace.Selection.Primary;
            Notify(picked is not null ? "Picked " + TaskPresentation.Name(picked) + "." : "Nothing under the middle of the view.");
        }

        // The notice countdown may go negative; UpdateStatus simply stops showing the notice once
        // it is no longer above zero.
        _noticeSeconds -= elapsedSeconds;

        // The caption shows the title's name with no mission open, otherwise the mission name with
        // a modified marker while history is dirty.
        _menu.Caption = _workspace.Mission is null
            ? _host.Title.DisplayName
            : _workspace.MissionName + (_workspace.History.IsDirty ? "  • modified" : string.Empty);

        UpdateStatus();

        // With input, the root handles input and layout together, and the camera and terrain tool
        // advance; the method ends here.
        if (hasInput)
        {
            _root.Frame(_host.Input, _host.Width, _host.Height, elapsedSeconds);
            _viewport.UpdateCamera(elapsedSeconds);
            _terrainTool.Tick(elapsedSeconds);
            return;
        }

        // No input reached the editor this frame: lay out so it can draw, but leave the mouse alone.
        _root.Layout(_host.Width, _host.Height);
        // Without input, the root still animates with elapsed time, so toasts and transitions keep
        // moving.
        _root.Update(elapsedSeconds);
    }

    /// <summary>
    /// While playing, only the banner is drawn, so the level shows through without the editor.
    /// </summary>
    public void Draw(UiPainter painter)
    {
        if (IsPlaying)
        {
            DrawPlayingBanner(painter);
            return;
        }

        // The painter's minimum circle step count is raised to 24 for the editor's drawing and
        // restored in finally, even if drawing throws.
        int steps = painter.MinimumCircleSteps;
        painter.MinimumCircleSteps = 24;
        try
        {
            _root.Draw(painter);
        }
        finally
        {
            painter.MinimumCircleSteps = steps;
        }
    }

    /// <summary>
    /// Persists the layout and releases what the session created; safe to call more than once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Saving runs first, while the dock still exists; SaveLayout skips the write when the
        // viewport is maximized.
        SaveLayout();
        if (!EditorCVars.PlayProject.Value)
        {
            // The project stays mounted while it is being played.
            _host.UnmountContent(_workspace.Project.LayerId);
        }
        // Fonts and surfaces are disposed after the panels release their resources, since the
        // theme and panels draw with them.
        _content.Release();
        _host.CursorLocked = false;
        _surfaces.Dispose();
        _fonts.Dispose();
    }

    // ------------------------------------------------------------------
    // The window's arrangement, kept between sessions.
    // ------------------------------------------------------------------

    private static string LayoutPath =>
        Path.Combine(SettingsPaths.GetUserDirectory(), "editor", "layout.txt");

    /// <summary>
    /// The saved text is trimmed of surrounding whitespace; an IOException while reading yields
    /// null, which sends the constructor to the default layout.
    /// </summary>
    private static string? ReadSavedLayout()
    {
        try
        {
            return File.Exists(LayoutPath) ? File.ReadAllText(LayoutPath).Trim() : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the dock's current layout, creating the settings folder first. An IOException is
    /// logged as a warning and never reaches the designer.
    /// </summary>
    private void SaveLayout()
    {
        // While maximized, the dock holds only the viewport tab; skipping the write keeps the
        // designer's real arrangement on disk.
        if (_maximizedLayout is not null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LayoutPath)!);
            File.WriteAllText(LayoutPath, _dock.SaveLayout());
        }
        catch (IOException error)
        {
            _host.Logger.Warning("Editor", $"Could not save the editor layout: {error.Message}");
        }
    }

    // ------------------------------------------------------------------
    // Actions
    // ------------------------------------------------------------------

    private void RegisterActions()
    {
        // Each action has a dotted id that the menu, toolbars, palette and the console's do
        // command look up; CanExecute decides whether it is offered.
        ActionTable actions = _root.Actions;

        actions.Add(new EditorAction("file.close", "Close Editor", () => _host.Close()) { Category = "File" });
        actions.Add(new EditorAction("file.closemission", "Close Mission", () => _host.CloseMission())
        { Category = "File", CanExecute = () => _workspace.Document is not null });
        // Save is offered only with a document open and unsaved changes in history.
        actions.Add(new EditorAction("file.save", "Save", () => Save())
        {
            Category = "File", Shortcut = KeyChord.Parse("Ctrl+S"),
            CanExecute = () => _workspace.Document is not null && _workspace.History.IsDirty,
        });
        // A clean mission reloads at once. A dirty one is saved first and reloads only when that
        // save succeeds, so a failed save never throws the edits away.
        actions.Add(new EditorAction("file.reload", "Save and Reload Level", () =>
        {
            if (!_workspace.History.IsDirty || Save())
            {
                _host.ReloadMission(play: false);
            }
        })
        {
            Category = "File", Shortcut = KeyChord.Parse("Ctrl+R"),
            CanExecute = () => _workspace.Document is not null,
        });
        actions.Add(new EditorAction("file.export", "Export for the Retail Game…", () => Export())
        {
            Category = "File", CanExecute = () => _workspace.Document is not null,
        });
        actions.Add(new EditorAction("play.start", "Play", () => Play())
        {
            Category = "Play", Shortcut = KeyChord.Parse("F5"), CanExecute = () => _workspace.Document is not null,
        });

        // Offered only while the project holds its own copy of the mission; the notice appears
        // only when the revert reports success.
        actions.Add(new EditorAction("file.revert", "Revert Mission to Game Files", () =>
        {
            if (_workspace.RevertMission())
            {
                Notify(_workspace.Project.Name + " no longer changes this mission.");
            }
        })
        {
            Category = "File",
            CanExecute = () => _workspace.MissionIsInProject,
        });

        // The title names the next undo, as in "Undo Move", and falls back to plain "Undo" when
        // history has no name for it.
        actions.Add(new EditorAction("edit.undo", "Undo", () => _workspace.History.Undo())
        {
            Category = "Edit", Shortcut = KeyChord.Parse("Ctrl+Z"), Icon = nameof(KitIcon.Undo),
            CanExecute = () => _workspace.History.CanUndo,
            DynamicTitle = () => _workspace.History.UndoName is { } name ? "Undo " + name : "Undo",
        });
        actions.Add(new EditorAction("edit.redo", "Redo", () => _workspace.History.Redo())
        {
            Category = "Edit", Shortcut = KeyChord.Parse("Ctrl+Y"),
            CanExecute = () => _workspace.History.CanRedo,
            DynamicTitle = () => _workspace.History.RedoName is { } name ? "Redo " + name : "Redo",
        });
        // A second binding for Redo on Ctrl+Shift+Z; OpenPalette leaves it out so Redo is listed
        // once.
        actions.Add(new EditorAction("edit.redo-alt", "Redo", () => _workspace.History.Redo())
        {
            Category = "Edit", Shortcut = KeyChord.Parse("Ctrl+Shift+Z"),
            CanExecute = () => _workspace.History.CanRedo,
        });

        // Deletes the whole selection through the outliner; unlike Cut, it does not first reduce
        // the selection to its roots.
        actions.Add(new EditorAction("edit.delete", "Delete", () =>
        {
            _outliner.Delete(_workspace.Selection.Items.ToArray());
        })
        {
            Category = "Edit", Shortcut = KeyChord.Parse("Delete"),
            CanExecute = () => _workspace.Selection.Count > 0,
        });
        actions.Add(new EditorAction("edit.duplicate", "Duplicate", () => Duplicate(nudge: true))
        {
            Category = "Edit", Shortcut = KeyChord.Parse("Ctrl+D"),
            CanExecute = () => _workspace.Selection.Count > 0,
        });
        actions.Add(new EditorAction("edit.deselect", "Deselect All", () => _workspace.Selection.Clear())
        {
            Category = "Edit", Shortcut = KeyChord.Parse("Ctrl+Shift+A"),
            CanExecute = () => _workspace.Selection.Count > 0,
        });

        actions.Add(new EditorAction("view.frame", "Frame Selection", () =>
        {
            MissionTask? task = _workspace.Selection.Primary;
            if (task is not null)
            {
                _viewport.Frame(task);
            }
        })
        {
            Category = "View",
            CanExecute = () => _workspace.Selection.Primary is not null,
        });

        actions.Add(new EditorAction("tool.move", "Move Tool", () => _viewport.Tool = ViewportTool.Move)
        {
            Category = "Tools", Shortcut = KeyChord.Parse("W"), IsChecked = () => _viewport.Tool == ViewportTool.Move,
        });
        actions.Add(new EditorAction("tool.rotate", "Rotate Tool", () => _viewport.Tool = ViewportTool.Rotate)
        {
            Category = "Tools", Shortcut = KeyChord.Parse("E"), IsChecked = () => _viewport.Tool == ViewportTool.Rotate,
        });
        // Choosing the terrain tool also brings the terrain panel forward. Without host terrain
        // the action is disabled, and its title says why.
        actions.Add(new EditorAction("tool.terrain", "Terrain Tool",
            () => { _viewport.Tool = ViewportTool.Terrain; _dock.Show("terrain"); })
        {
            Category = "Tools", Shortcut = KeyChord.Parse("T"),
            IsChecked = () => _viewport.Tool == ViewportTool.Terrain,
            CanExecute = () => _host.Terrain is not null,
            DynamicTitle = () => _host.Terrain is null
                ? "Terrain Tool (this mission's ground cannot be sculpted yet)"
                : "Terrain Tool",
        });

        // The brush's mode, one action per mode.
        (TerrainBrushMode mode, string name)[] brushModes =
        [
            (TerrainBrushMode.Raise, "Raise"), (TerrainBrushMode.Lower, "Lower"),
            (TerrainBrushMode.Smooth, "Smooth"), (TerrainBrushMode.Flatten, "Flatten"),
            (TerrainBrushMode.Paint, "Paint"),
        ];
        // One action per mode, with ids such as terrain.raise. Each lambda captures its own loop
        // variable, so each action sets its own mode.
        foreach ((TerrainBrushMode mode, string name) in brushModes)
        {
            actions.Add(new EditorAction("terrain." + name.ToLowerInvariant(), "Terrain Brush: " + name,
                () => { _terrainTool.Brush.Mode = mode; _viewport.Tool = ViewportTool.Terrain; })
            {
                Category = "Tools", IsChecked = () => _terrainTool.Brush.Mode == mode,
                CanExecute = () => _host.Terrain is not null,
            });
        }

        (TerrainObjectMode mode, string name, string spelled)[] objectModes =
        [
            (TerrainObjectMode.MoveWithGround, "move", "Move Objects With Ground"),
            (TerrainObjectMode.Protect, "protect", "Protect Objects"),
            (TerrainObjectMode.Ignore, "ignore", "Ignore Objects"),
        ];
        // Ids are terrain.objects.move, terrain.objects.protect and terrain.objects.ignore; each
        // sets how the brush treats objects on the ground it changes.
        foreach ((TerrainObjectMode mode, string word, string spelled) in objectModes)
        {
            actions.Add(new EditorAction("terrain.objects." + word, "Terrain Brush: " + spelled,
                () => _terrainTool.Brush.Objects = mode)
            { Category = "Tools", IsChecked = () => _terrainTool.Brush.Objects == mode });
        }
        actions.Add(new EditorAction("tool.scale", "Resize Tool", () => _viewport.Tool = ViewportTool.Scale)
        {
            Category = "Tools", Shortcut = KeyChord.Parse("R"), IsChecked = () => _viewport.Tool == ViewportTool.Scale,
        });

        // These helpers add the rest of the ids the menu needs, such as edit.rename, view.palette
        // and file.newmission, and they also wire the panels' callbacks.
        RegisterViewportActions(actions);
        RegisterVisibilityActions(actions);
        RegisterClipboardActions(actions);
        RegisterObjectActions(actions);
        RegisterTerrainActions(actions);
        RegisterNavGraphActions(actions);
        RegisterPatrolActions(actions);
        RegisterMissionActions(actions);
        RegisterShellActions(actions);
        // Only the setting is flipped; Frame sees the change and applies the light or dark
        // palette.
        actions.Add(new EditorAction("view.light", "Light Theme",
            () => EditorCVars.LightTheme.Value = !EditorCVars.LightTheme.Value)
        {
            Category = "View", IsChecked = () => _theme.IsLight,
        });
        // Loads the built-in layout and saves it at once, so the next session also opens with it.
        actions.Add(new EditorAction("view.reset-layout", "Reset Layout", () => { _dock.LoadLayout(DefaultLayout); SaveLayout(); })
        { Category = "View" });
        // Each listed panel gets a Window toggle titled from its registered panel; Preview and
        // Terrain have toggles here but no Window menu entry.
        foreach (string panel in new[] { "outliner", "inspector", "history", "preview", "script", "content", "problems", "logic", "terrain" })
        {
            actions.Add(new EditorAction("window." + panel, _dock.Panels[panel].Title, () =>
            {
                if (_dock.IsOpen(panel)) { _dock.Close(panel); } else { _dock.Show(panel); }
            })
            { Category = "Window", IsChecked = () => _dock.IsOpen(panel) });
        }
    }

    // ------------------------------------------------------------------
    // The menu and the toolbar.
    // ------------------------------------------------------------------

    private MenuBar BuildMenu()
    {
        // Builds the top menu from registered actions, looked up by id; every id named below must
        // already exist in the table.
        ActionTable actions = _root.Actions;

        // Every mission the installed game has, by its own number, opened from the File menu.
        List<MenuItem> games = _host.Missions.Select(m =>
            MenuItem.Command(FormattableString.Invariant($"{m.Id}. {_host.MissionName(m)}"), () => AfterSaving(() => _host.OpenMission(m.Id)))).ToList();

        return new MenuBar(_theme)
            .Add("File", [
                MenuItem.Submenu("Open Mission", games),
                MenuItem.Separator,
                MenuItem.For(actions["file.newmission"]),
                MenuItem.For(actions["file.missionsettings"]),
                MenuItem.Separator,
                MenuItem.For(actions["file.save"]),
                MenuItem.For(actions["file.reload"]),
                MenuItem.For(actions["file.revert"]),
                MenuItem.For(actions["file.export"]),
                MenuItem.Separator,
                MenuItem.For(actions["file.closemission"]),
                MenuItem.For(actions["file.close"])])
            .Add("Edit", [
                MenuItem.For(actions["edit.undo"]),
                MenuItem.For(actions["edit.redo"]),
                MenuItem.Separator,
                MenuItem.For(actions["edit.cut"]),
                MenuItem.For(actions["edit.copy"]),
                MenuItem.For(actions["edit.paste"]),
                MenuItem.For(actions["edit.paste-child"]),
                MenuItem.Separator,
                MenuItem.For(actions["edit.rename"]),
                MenuItem.For(actions["edit.duplicate"]),
                MenuItem.For(actions["edit.delete"]),
                MenuItem.For(actions["edit.deselect"]),
                MenuItem.Separator,
                MenuItem.For(actions["edit.hide"]),
                MenuItem.For(actions["edit.show-all"]),
                MenuItem.For(actions["edit.isolate"]),
                MenuItem.Separator,
                MenuItem.For(actions["edit.preferences"])])
            .Add("Tools", [
                MenuItem.For(actions["tool.move"]),
                MenuItem.For(actions["tool.rotate"]),
                MenuItem.For(actions["tool.scale"]),
                MenuItem.For(actions["tool.terrain"]),
            ])
            .Add("View", [
                MenuItem.For(actions["view.palette"]),
                MenuItem.For(actions["view.goto"]),
                MenuItem.Separator,
                MenuItem.For(actions["view.frame"]),
                MenuItem.For(actions["view.fullscreen"]),
                MenuItem.Separator,
                MenuItem.For(actions["view.grid-snap"]),
                MenuItem.For(actions["view.angle-snap"]),
                MenuItem.For(actions["view.local-space"]),
                MenuItem.For(actions["view.gizmos"]),
                MenuItem.For(actions["view.grid"]),
                MenuItem.Separator,
                MenuItem.For(actions["view.light"]),
                MenuItem.For(actions["view.reset-layout"]),
            ])
            .Add("Play", [MenuItem.For(actions["play.start"])])
            .Add("Window", [
                MenuItem.For(actions["window.outliner"]), MenuItem.For(actions["window.inspector"]),
                MenuItem.For(actions["window.history"]), MenuItem.For(actions["window.script"]),
                MenuItem.For(actions["window.content"]), MenuItem.For(actions["window.problems"]),
                MenuItem.For(actions["window.logic"]),
            ]);
    }

    /// <summary>
    /// The top toolbar holds file, history and edit actions; the spring pushes Close to the far
    /// end.
    /// </summary>
    private Toolbar BuildToolbar()
    {
        ActionTable actions = _root.Actions;

        Toolbar toolbar = new(_theme);
        toolbar.Add(actions["file.save"], KitIcon.Save);
        toolbar.Add(actions["file.reload"], KitIcon.History);
        toolbar.AddSeparator();
        toolbar.Add(actions["edit.undo"], KitIcon.Undo);
        toolbar.Add(actions["edit.redo"], KitIcon.Redo);
        toolbar.AddSeparator();
        toolbar.Add(actions["view.frame"], KitIcon.Frame);
        toolbar.Add(actions["edit.duplicate"], KitIcon.Duplicate);
        toolbar.Add(actions["edit.delete"], KitIcon.Trash);
        toolbar.AddSpring();
        toolbar.Add(actions["file.close"], KitIcon.Close);
        return toolbar;
    }

    // ------------------------------------------------------------------
    // Operations
    // ------------------------------------------------------------------

    private void Duplicate(bool nudge)
    {
        // Copies every selected task and inserts each copy right after its original, all inside
        // one named transaction; the copies become the new selection.
        MissionDocument? document = _workspace.Document;
        if (document is null || _workspace.Selection.Count == 0)
        {
            return;
        }

        List<MissionTask> copies = new();
        IReadOnlyList<MissionTask> selected = _workspace.Selection.Items.ToArray();
        // Named after the single task, as in "Duplicate Guard", or by count, as in "Duplicate 3
        // objects".
        using (_workspace.History.BeginTransaction(
            selected.Count == 1 ? "Duplicate " + TaskPresentation.Name(selected[0]) : $"Duplicate {selected.Count} objects"))
        {
            foreach (MissionTask original in selected)
            {
                MissionTask copy = original.Clone();
                // The nudge needs a position parameter holding exactly three numbers; any other
                // shape leaves the copy exactly where the original is.
                if (nudge && TaskPresentation.Position(copy) is { } position &&
                    position.TryGetNumbers(out double[]? v) && v.Length == 3)
                {
                    // Set the copy off along x, so it does not sit exactly on the original.
                    position.SetNumbers([v[0] + WorldUnits.MetreSize, v[1], v[2]]);
                }

                // The original is located again on each pass, after earlier copies went in, so its
                // index is current when its own copy is inserted.
                TaskLocation at = document.Locate(original);
                _workspace.Execute(new InsertTaskCommand(document, copy, at with { Index = at.Index + 1 }));
                copies.Add(copy);
            }
        }

        _workspace.Selection.Set(copies);
    }

    /// <summary>
    /// Exports the saved project for the retail game. Checks run in order: the mission's target,
    /// then problem errors, then unsaved changes, then where to write.
    /// </summary>
    private void Export()
    {
        MissionDescriptor? descriptor = _workspace.Mission;
        // An FentaTec-only mission can never be exported, whatever else holds.
        if (descriptor is not null && _workspace.Project.TargetOf(descriptor.Id) == MissionTarget.FentaTec)
        {
            Notify(_workspace.MissionName + " is FentaTec only, so the original game cannot play it. " +
                "Make it retail compatible in Mission Settings to export it.", isError: true);
            return;
        }

        // An export the retail game could not run is worth less than none at all: the point of the
        // command is that it works outside the editor.
        int broken = _problems.ErrorCount;
        // Any error in the problems list stops the export and brings the list forward, with the
        // count in the notice.
        if (broken > 0)
        {
            _dock.Show("problems");
            Notify($"Not exported: {broken} problem(s) would break the mission in the retail game. See Problems.", isError: true);
            return;
        }

        // Unsaved edits are saved first; a failed save ends the export, since the export writes
        // what is saved.
        if (_workspace.History.IsDirty && !Save())
        {
            return;
        }

        // Without a folder dialog the export goes under the user's editor folder, one per title and project.
        string fallbackFolder = Path.Combine(SettingsPaths.GetUserDirectory(), "editor", "exports",
            _host.Title.Id, Path.GetFileName(_workspace.Project.Root));

        if (PickFolder is null)
        {
            ExportTo(fallbackFolder);
            return;
        }

        // The folder the designer last exported to is offered again, and the pick is taken on a
        // later frame, once the answer lands.
        string? lastFolder = EditorCVars.ExportFolder.Value;
        // The remembered folder is offered only when it is non-empty and still exists.
        string? offeredChosen = lastFolder is { Length: > 0 } chosen && Directory.Exists(chosen) ? chosen : null;
        // The dialog answers asynchronously. The continuation runs on the default scheduler and
        // only enqueues the folder, so the export itself happens on the frame thread. A failed,
        // cancelled or empty answer is dropped without a notice.
        PickFolder("Export " + _workspace.MissionName + " for the retail game to", offeredChosen ?? fallbackFolder)
            .ContinueWith(answer =>
            {
                if (answer.IsCompletedSuccessfully && answer.Result is { Length: > 0 } folder)
                {
                    lock (_pickedExports) { _pickedExports.Enqueue(folder); }
                }
            }, System.Threading.Tasks.TaskScheduler.Default);
    }

    /// <summary>
    /// Writes the saved project out to <paramref name="folder"/> as the tree of files the game
    /// reads, and says how many files went and where, or why none did.
    /// </summary>
    private void ExportTo(string folder)
    {
        // Only IO, access and argument errors become an error notice; other exceptions pass to the
        // caller.
        try
        {
            IReadOnlyList<string> written = _workspace.Project.ExportTo(folder);
            _host.Logger.Information("Editor", $"Exported {written.Count} file(s) to {folder}.");
            Notify(FormattableString.Invariant($"Exported {written.Count} file(s) to {folder}. Copy them over the game's files to play."));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Notify("Not exported: " + error.Message, isError: true);
        }
    }

    /// <summary>
    /// Asks for the folder to export to. Null on hosts with no folder dialog, where the export goes
    /// to the editor's own exports folder.
    /// </summary>
    internal Func<string, string, System.Threading.Tasks.Task<string?>>? PickFolder { get; init; }

    /// <summary>
    /// Runs every frame. It dequeues one folder at a time under the lock, and the check and export
    /// then run outside the lock, so the continuation is never blocked behind an export.
    /// </summary>
    private void TakePickedExports()
    {
        while (true)
        {
            string? folder;
            lock (_pickedExports)
            {
                if (!_pickedExports.TryDequeue(out folder))
                {
                    return;
                }
            }

            // Never export into the game's own folder.
            if (File.Exists(Path.Combine(folder, "igi.exe")) || File.Exists(Path.Combine(folder, "IGI2.exe")) ||
                File.Exists(Path.Combine(folder, "igi2.exe")))
            {
                Notify(folder + " is the game's own folder, whose files the editor never changes. " +
                    "Pick another folder, then copy the export over the game's files yourself.", isError: true);
                continue;
            }

            // A folder is remembered only after passing the check above, so a refused folder is
            // never offered again.
            EditorCVars.ExportFolder.Value = folder;
            ExportTo(folder);
        }
    }

    /// <summary>
    /// Needs an open document, and saves first when there are unsaved changes; a failed save leaves
    /// the editor in place.
    /// </summary>
    private void Play()
    {
        if (_workspace.Document is null || (_workspace.History.IsDirty && !Save()))
        {
            return;
        }

        // Popups close and focus clears so no editor widget keeps keyboard input during play.
        // IsPlaying is set before the reload, so Draw shows only the banner from the next frame.
        _root.CloseAllPopups();
        _root.SetFocus(null);
        IsPlaying = true;
        _host.ReloadMission(play: true);
    }

    /// <summary>
    /// A line over the top of the level being played, with the way back: the only part of the
    /// editor drawn during a playtest.
    /// </summary>
    private void DrawPlayingBanner(UiPainter painter)
    {
        // Measures the text and adds 28 px, matching the 14 px inset on each side that the label
        // is drawn with.
        const string text = "Playing  •  Esc returns to the editor";
        float width = _theme.Font.MeasureWidth(text.AsSpan(), _theme.TextSize) + _theme.Px(28);
        // Centred horizontally, rounded to a whole pixel, 14 px from the top and 4 px taller than
        // a control.
        UiRect at = new(MathF.Round((_host.Width - width) * 0.5f), _theme.Px(14),
            width, _theme.ControlHeight + _theme.Px(4));

        EditorDraw.Shadow(painter, _theme, at);
        // Drawn in the popup colour at alpha 230 with an accent border.
        EditorDraw.Frame(painter, _theme, at, _theme.Popup.WithAlpha(230), _theme.Accent);
        EditorDraw.Label(painter, _theme, text, at.Deflate(new Thickness(_theme.Px(14), 0)),
            _theme.Text, fit: false);
    }

    /// <summary>
    /// Leaves the current mission for <paramref name="leave"/>, taking the question first if there
    /// are unsaved changes: saving, discarding them, or staying where the designer is.
    /// </summary>
    private void AfterSaving(Action leave)
    {
        // With no document or no unsaved change, leave runs at once and no dialog appears.
        if (_workspace.Document is null || !_workspace.History.IsDirty)
        {
            leave();
            return;
        }

        // Saving can fail, and then staying put is the only sensible answer.
        Widgets.Dialog.Ask(_root, "Unsaved Changes",
            "Save the changes to " + _workspace.MissionName + " first?",
            ("Cancel", delegate { }),
            ("Don't Save", leave),
            ("Save", () => { if (Save()) leave(); }));
    }

    /// <summary>
    /// True only when the workspace reports the save done. A false result with no exception gives
    /// no notice here. IO and access failures become an error notice and also return false.
    /// </summary>
    private bool Save()
    {
        try
        {
            if (_workspace.Save())
            {
                Notify("Saved to " + _workspace.Project.Name + ". Ctrl+R reloads the level from it.");
                return true;
            }
        }
        catch (IOException error)
        {
            Notify("Could not save: " + error.Message, isError: true);
        }
        catch (UnauthorizedAccessException error)
        {
            Notify("Could not save: " + error.Message, isError: true);
        }

        return false;
    }

    /// <summary>
    /// Every message becomes a toast; errors also stay in the status bar once the toast has gone.
    /// </summary>
    private void Notify(string message, bool isError = false)
    {
        // A toast, anchored above the status bar.
        _root.Toasts.BottomInset = _theme.StatusBarHeight;
        // The inset is set on every call, so toasts track the status bar's height at the current
        // UI scale; errors stay 8 seconds and other notices 5.
        _root.Toasts.Show(message, isError ? ToastKind.Error : ToastKind.Info, isError ? 8f : 5f);

        // The status bar keeps an error too, so it is still somewhere when the toast has gone.
        if (isError)
        {
            _notice = message;
            _noticeIsError = true;
            _noticeSeconds = 8f;
        }
    }

    /// <summary>
    /// Rebuilt every frame, with the object and selection counts shown only while a document is
    /// open.
    /// </summary>
    private void UpdateStatus()
    {
        _status.Segments.Clear();
        if (_workspace.Document is not null)
        {
            _status.Segments.Add($"{_workspace.TaskCount} objects");
            _status.Segments.Add($"{_workspace.Selection.Count} selected");
        }

        // An error notice that is still counting down wins over everything else.
        if (_notice is not null && _noticeSeconds > 0)
        {
            _status.Message = _notice;
            _status.MessageColor = _noticeIsError ? _theme.Error : _theme.Success;
            return;
        }

        // Otherwise a load error is shown in the error colour; failing that, a prompt to open a
        // mission or the camera hints, in the default colour.
        _status.Message = _workspace.LoadError is not null
            ? "Could not read the mission: " + _workspace.LoadError
            : _workspace.Mission is null
                ? "Choose a mission to open."
                : "Right mouse: look, W A S D Q E to fly, wheel for speed  •  Middle: pan  •  Alt+Left: orbit  •  Wheel: dolly  •  F: frame  •  W/E/R/T tools";
        _status.MessageColor = _workspace.LoadError is not null ? _theme.Error : null;
    }

    /// <summary>Opens the new-mission wizard, pre-filled by whoever is opening it.</summary>
    private void OpenNewMission(MissionTarget target = MissionTarget.Retail, string name = "")
    {
        // The wizard calls CreateMission when it finishes; target and name only pre-fill its
        // fields.
        Panels.NewMissionWizard.Open(_root, _host, CreateMission, target: target, name: name);
    }

    /// <summary>
    /// Changes whether the current mission is kept to what the retail game can play, from the
    /// File menu.
    /// </summary>
    private void OpenMissionSettings()
    {
        // Does nothing without a loaded mission. Otherwise it opens a one-page wizard whose two
        // cards choose the mission's target.
        MissionDescriptor? mission = _workspace.Mission;
        if (mission is null)
        {
            return;
        }

        MissionTarget now = _workspace.Project.TargetOf(mission.Id);

        // Card 0 is retail compatible and card 1 is the other target; the current target
        // preselects the matching card.
        OptionCards targets = new(_theme)
        {
            Cards =
            [
                new OptionCard("Retail compatible", "Plays in the original game as well as FentaTec; " +
                    "kept to what the retail game can load."),
                new OptionCard("FentaTec only", "May use what FentaTec adds, such as mountain areas; " +
                    "the original game cannot play it."),
            ],
            SelectedIndex = now == MissionTarget.Retail ? 0 : 1,
        };

        Wizard wizard = new(_theme, [new WizardPage("Target", _workspace.MissionName ?? string.Empty,
            "What the mission is made to run in decides what the editor lets it use.", targets)],
            "Apply", finish: () =>
        {
            // The second card is FentaTec only; the first, and anything else, is retail compatible.
            MissionTarget changed = targets.SelectedIndex == 1 ? MissionTarget.FentaTec : MissionTarget.Retail;
            // The new target is stored on the project by mission id. Export checks it, and mission
            // creation sets it for new missions.
            _workspace.Project.SetTarget(mission.Id, changed);
            Notify(changed == MissionTarget.Retail
                ? _workspace.MissionName + " is retail compatible: only what the original game loads is offered."
                : _workspace.MissionName + " is FentaTec only: the original game cannot play it.");
            return true;
        });

        // The wizard's Finished handler captures the dialog variable, not its value; by the time
        // the wizard finishes, it holds the opened dialog and can close it.
        Widgets.Dialog? dialog = null;
        wizard.Finished += () => dialog?.Close();
        dialog = Widgets.Dialog.Open(_root, "Mission Settings", wizard, width: 600, height: 360);
    }

    /// <summary>The mission's settings and a new mission, from the File menu.</summary>
    private void RegisterMissionActions(ActionTable actions)
    {
        // Mission Settings needs a loaded mission; New Mission needs at least one installed
        // mission to base the new one on.
        actions.Add(new EditorAction("file.missionsettings", "Mission Settings…", OpenMissionSettings)
        {
            Category = "File", CanExecute = () => _workspace.Mission is not null,
        });
        actions.Add(new EditorAction("file.newmission", "New Mission…", () => OpenNewMission())
        {
            Category = "File", CanExecute = () => _host.Missions.Count > 0,
        });
    }

    /// <summary>Leaves a new mission's ground the way the wizard said, once the title has it.</summary>
    private void ShapeBlankGround(int id, BlankGround ground, int seed)
    {
        // Queued as a step that returns false, and so waits, until the mission with this id is
        // open with its document loaded and the host is no longer warming up.
        _pendingSteps.Enqueue(() =>
        {
            MissionDescriptor? current = _workspace.Mission;
            if (current?.Id != id || _workspace.Document is not { } document || _host.IsWarmingUp)
            {
                return false;
            }

            string did = string.Empty;
            // The ground is reshaped only when the wizard asked for a change, host terrain exists
            // and Shape returns a command. The notice then says whether the ground was flattened
            // or generated from the seed.
            if (ground != BlankGround.Keep && _host.Terrain is { } terrain
                && BlankGroundCommand.Shape(terrain, document, ground, seed) is { } command)
            {
                _workspace.Execute(command);
                did = ground != BlankGround.Flat
                    ? FormattableString.Invariant($"Generated the ground from seed {seed}. ")
                    : "Flattened the ground. ";
            }
            else if (ground != BlankGround.Keep)
            {
                // A requested shape that could not be made is reported as an error, and the
                // level's own ground stays.
                Notify("The new mission's ground could not be shaped here; it keeps the level's own.", isError: true);
            }

            // The view looks from the player's start towards the exit.
            LookOverPlayer(document);

            // An AI graph over the play area, for the guards placed later to walk.
            MissionTask? graph = BuildNavGraph(PlayArea(document), announce: false);
            string built = graph is not null
                ? FormattableString.Invariant($"Built AI graph {graph.Id} over the play area. ")
                : string.Empty;
            // Saves through the workspace directly, so the shaped ground and the graph land in the
            // project in one save, then one notice sums up what was done.
            _workspace.Save();
            Notify(did + built + "Saved the mission.");
            return true;
        });
    }

    /// <summary>
    /// Frames the view on where the mission begins, looking towards where it is aimed: the player
    /// and the exit. Changes the view, not the mission.
    /// </summary>
    private void LookOverPlayer(MissionDocument document)
    {
        // The first HumanPlayer and the first AreaActivate labelled exactly "Exit" are used;
        // without a player position the view is left alone.
        MissionTask? player = document.EnumerateTasks().FirstOrDefault(t => t.TypeName == "HumanPlayer");
        MissionTask? exit = document.EnumerateTasks().FirstOrDefault(t => t is not null && t.TypeName == "AreaActivate" && t.Label == "Exit");
        if (player is not null && TaskPresentation.PositionMetres(player) is { } from)
        {
            _viewport.LookOver(from, exit is null ? null : TaskPresentation.PositionMetres(exit));
        }
    }

    /// <summary>
    /// The middle between the player's start and the exit, or the start alone when there is no
    /// exit: what the mission's AI graph is built around.
    /// </summary>
    private static Vector3d? PlayArea(MissionDocument document)
    {
        // Example: start (0, 0, 0) and exit (100, 40, 0) give (50, 20, 0). With no exit position
        // the start itself is used; with no player or no player position the result is null.
        MissionTask? player = document.EnumerateTasks().FirstOrDefault(t => t.TypeName == "HumanPlayer");
        MissionTask? exit = document.EnumerateTasks().FirstOrDefault(t => t is not null && t.TypeName == "AreaActivate" && t.Label == "Exit");

        return player is null || TaskPresentation.PositionMetres(player) is not { } start
            ? null
            : exit is not null && TaskPresentation.PositionMetres(exit) is { } reach
            ? (start + reach) * 0.5
            : start;
    }

    /// <summary>
    /// Makes the mission the New Mission dialog asked for: the base level's files, re-aimed at the
    /// new mission's own folder and number (and, for a blank one, stripped to the ground and the
    /// player with an exit), written into the project, then opened. False, having said why, when
    /// nothing could be made.
    /// </summary>
    private bool CreateMission(NewMissionRequest request)
    {
        // Backslashes become slashes and trailing slashes go, so "a\\b\\" becomes "a/b" before the
        // script name is appended.
        string baseDirectory = request.From.MissionDirectory.Replace('\\', '/').TrimEnd('/');
        if (!_host.TryReadFile(GameDevice + baseDirectory + "/" + NewMission.ScriptName, out ReadOnlyMemory<byte> baseScript))
        {
            Notify(_host.MissionName(request.From) + " has no " + NewMission.ScriptName + " to make a mission from.", isError: true);
            return false;
        }

        // Joining the campaign re-aims its last mission's next-mission number at the new one.
        (string Directory, ReadOnlyMemory<byte> Script)? previous = null;
        // When joining the campaign, the current last mission's script is read so it can be
        // re-aimed at the new id. If it cannot be read, previous stays null and the new mission is
        // made without joining.
        if (request.JoinCampaign && LastInCampaign() is { } last)
        {
            string lastDirectory = last.MissionDirectory.Replace('\\', '/').TrimEnd('/');
            if (_host.TryReadFile(GameDevice + lastDirectory + "/" + NewMission.ScriptName, out ReadOnlyMemory<byte> lastScript))
            {
                previous = (lastDirectory, lastScript);
            }
        }

        try
        {
            // Enumerated lazily; the files are read only at ToList below, inside this try, so read
            // errors there are caught too.
            IEnumerable<(string RelativePath, ReadOnlyMemory<byte> Bytes)> baseFiles = LevelFiles(GameDevice + baseDirectory);
            if (request.Blank)
            {
                // A blank mission keeps the level's ground and player, and none of its logic, AI or
                // graphs.
                baseFiles = baseFiles.Where(file => BlankMission.Keeps(file.RelativePath))
                    .Select(file => file.RelativePath.Equals("objects.qvm", StringComparison.OrdinalIgnoreCase)
                        ? (file.RelativePath, (ReadOnlyMemory<byte>)BlankMission.Make(file.Bytes).ToImage())
                        : file);
            }

            // Build returns every file of the new mission with its path, given the base folder,
            // the base script, the new id and name, and the previous mission when joining.
            IReadOnlyList<(string RelativePath, byte[] Bytes)> files = NewMission.Build(baseDirectory, baseScript,
                baseFiles.ToList(), request.Id, request.Name, previous);
            foreach ((string path, byte[] bytes) in files)
            {
                _workspace.Project.Write(path, bytes);
            }

            _workspace.Project.SetTarget(request.Id, request.Target);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException
            or QvmFormatException or QscDecompileException)
        {
            Notify("Could not make the mission: " + error.Message, isError: true);
            return false;
        }

        // The project is mounted again, so the game lists the new mission and reads its files.
        _host.MountContent(_workspace.Project.LayerId, _workspace.Project.Name, _workspace.Project.FilesDirectory);
        _host.RescanMissions();
        _host.Logger.Information("Editor", $"Made mission {request.Id}, {request.Name}, from {request.From.Id}.");
        // Opening goes through AfterSaving. If the designer cancels the unsaved-changes question,
        // the new mission stays written but unopened, and the ground step queued below keeps
        // waiting for it.
        AfterSaving(() => _host.OpenMission(request.Id));
        if (request.Blank)
        {
            ShapeBlankGround(request.Id, request.Ground, request.Seed);
        }

        Notify(FormattableString.Invariant($"Made mission {request.Id}, {request.Name}, in {_workspace.Project.Name}."));
        return true;
    }

    /// <summary>The last mission of the campaign, a new mission's place in the game's order.</summary>
    private MissionDescriptor? LastInCampaign()
    {
        // Follows NextMissionId from the host's first mission. Example: 1→2→3 where 3's next id is
        // not a known mission returns 3. The seen set stops a loop, so 1→2→3→1 also returns 3. An
        // empty list returns null.
        Dictionary<int, MissionDescriptor> by = _host.Missions.ToDictionary(m => m.Id);
        if (_host.Missions.Count == 0)
        {
            return null;
        }

        MissionDescriptor at = _host.Missions[0];
        HashSet<int> seen = [at.Id];
        while (by.TryGetValue(at.NextMissionId, out MissionDescriptor? next) && seen.Add(next.Id))
        {
            at = next;
        }

        return at;
    }

    /// <summary>Every file of a folder, under its path inside the folder, read from the game's shipped files.</summary>
    private IEnumerable<(string GamePath, ReadOnlyMemory<byte> Bytes)> LevelFiles(string folder)
    {
        // Walks the folder depth-first with a stack and yields files lazily. Only files the host
        // can read as shipped are yielded, so project files do not leak into a new mission.
        Stack<string> pending = new([folder]);
        while (pending.TryPop(out string? directory))
        {
            foreach (string child in _host.Files.EnumerateDirectories(directory))
            {
                pending.Push(child.Replace('\\', '/'));
            }

            foreach (string file in _host.Files.EnumerateFiles(directory, "*"))
            {
                string path = file.Replace('\\', '/');
                if (_host.TryReadShippedFile(path, out ReadOnlyMemory<byte> bytes))
                {
                    // The folder and one slash are cut off. Example: folder "X:a/b" and file
                    // "X:a/b/c/d.qvm" give "c/d.qvm".
                    yield return (path[(folder.Length + 1)..], bytes);
                }
            }
        }
    }

    private void RegisterNavGraphActions(ActionTable actions)
    {
        // Offered only when the mission declares AIGraph, host terrain exists and the title id is
        // igi1; the graph is centred on the viewport's placement point.
        actions.Add(new EditorAction("ai.buildgraph", "Build AI Graph Here",
            () => BuildNavGraph(_viewport.PlacementPoint(), announce: true))
        {
            Category = "Tools",
            CanExecute = () => (_workspace.Document?.Declarations.ContainsKey("AIGraph") ?? false)
                && _host.Terrain is not null && _host.Title.Id == "igi1",
        });
    }

    /// <summary>
    /// Builds an AI graph over the walkable ground around a point and puts it in the mission, after
    /// the player. Null when there is nowhere to build one.
    /// </summary>
    private MissionTask? BuildNavGraph(Vector3d? centreMetres, bool announce)
    {
        // Returns null without a centre, document, loaded mission or host terrain, with no notice
        // in that case.
        if (centreMetres is not { } centre || _workspace.Document is not { } document ||
            _workspace.Mission is not { } mission || _host.Terrain is not { } terrain)
        {
            return null;
        }

        // The builder gets the document, the terrain and the centre with two fixed request values;
        // a null result means nothing could be built and is always reported as an error.
        NavGraphBuilt? built = NavGraphBuild.Build(document, terrain, new NavGraphRequest(centre, 200, 256));
        if (built is null)
        {
            Notify("No AI graph could be built here: the mission does not declare AIGraph, has no free task id, or there is no walkable ground.", isError: true);
            return null;
        }

        // The graph task goes right after the first HumanPlayer, or at the end of the top level
        // when there is none.
        MissionTask? player = document.EnumerateTasks().FirstOrDefault(t => t.TypeName == "HumanPlayer");
        TaskLocation location = player is null
            ? new TaskLocation(null, document.Statements.Count)
            : document.Locate(player) with { Index = document.Locate(player).Index + 1 };
        // The graph's data is handed to the workspace's graphs before the task is inserted. The
        // insert goes through Execute so it can be undone.
        _workspace.Graphs.Adopt(mission, built.Task.Id, built.File);
        _workspace.Execute(new InsertTaskCommand(document, built.Task, location));
        if (announce)
        {
            Notify($"Built AI graph {built.Task.Id}: {built.Nodes} nodes, {built.Links} links. A soldier walks it with HumanAI \"Graph ID\" {built.Task.Id}; save to write it.");
        }

        return built.Task;
    }

    /// <summary>Adds a mountain area where the middle of the view points.</summary>
    private void AddMountainArea()
    {
        // Works only on partial terrain with a placement point. The command applies itself first;
        // history then only records it, since it has already run.
        if (_host.Terrain is not { IsPartial: true } terrain || _viewport.PlacementPoint() is not { } at)
        {
            return;
        }

        AddMountainCommand command = new(terrain, at);
        if (!command.TryApply())
        {
            Notify("The middle of the view is in a mountain area already, there is no ground under it, " +
                "or a heightmap there reaches past its square.", isError: true);
            return;
        }

        _workspace.History.Record(command);
        _viewport.Tool = ViewportTool.Terrain;
        _dock.Show("terrain");
        Notify("Added a mountain area, outlined on the ground: shape it as high as you like inside the outline. Save to keep it.");
    }

    private void AddTerrainArea()
    {
        if (_workspace.Document is not { } document || _host.Terrain is not { IsPartial: true } terrain ||
            _viewport.PlacementPoint() is not { } at)
        {
            return;
        }

        // Unlike the mountain area, the area is created on the terrain first, and the command from
        // it is then executed through the workspace.
        TerrainArea? created = terrain.AddArea(at);
        if (created is null)
        {
            Notify("The middle of the view is on sculptable ground already, or there is no ground under it.",
                isError: true);
            return;
        }

        _workspace.Execute(AddTerrainAreaCommand.For(document, terrain, created));
        _viewport.Tool = ViewportTool.Terrain;
        _dock.Show("terrain");
        Notify("Added a sculptable area (" + created.Name + "), outlined on the ground. Save to keep it with the mission.");
    }
    /// <summary>
    /// The fixed choices offered by the step menus: grid steps in metres and angle steps in
    /// degrees.
    /// </summary>
    private static readonly double[] GridSteps = [0.125, 0.25, 0.5, 1, 2, 4, 8, 16];
    private static readonly double[] AngleSteps = [5, 10, 15, 22.5, 30, 45, 90];

    /// <summary>Hiding a thing in the view, without touching whether the mission places it.</summary>
    private void RegisterVisibilityActions(ActionTable actions)
    {
        // Hide / Show shows the selection only when every selected task is hidden; otherwise it
        // hides them all. Example: two selected, one hidden, hides both.
        actions.Add(new EditorAction("edit.hide", "Hide / Show", () =>
        {
            IReadOnlyList<MissionTask> selected = _workspace.Selection.Items.ToArray();
            _live.SetHidden(selected, selected.All(_live.IsHidden) == false);
        })
        {
            Category = "Edit", Shortcut = KeyChord.Parse("H"),
            CanExecute = () => _workspace.Selection.Count > 0,
        });
        // Show All unhides every task of the document, and does nothing without a document, as the
        // empty array shows.
        actions.Add(new EditorAction("edit.show-all", "Show All", () =>
            _live.SetHidden([.. _workspace.Document?.EnumerateTasks() ?? Array.Empty<MissionTask>()], hidden: false))
        {
            Category = "Edit", Shortcut = KeyChord.Parse("Alt+H"), CanExecute = () => _workspace.Document is not null,
        });
        // While isolating, passing null ends isolation. The action stays enabled with an empty
        // selection in that state, so isolation can always be turned off.
        actions.Add(new EditorAction("edit.isolate", "Isolate Selection", () =>
            _live.Isolate(_live.IsIsolating ? null : _workspace.Selection.Items.ToArray()))
        {
            Category = "Edit", Shortcut = KeyChord.Parse("I"),
            CanExecute = () => _workspace.Selection.Count > 0 || _live.IsIsolating,
            IsChecked = () => _live.IsIsolating,
        });
    }

    /// <summary>Where the gizmo works, and the grids it snaps to.</summary>
    private void RegisterViewportActions(ActionTable actions)
    {
        // The snap and display toggles only flip settings; the viewport reads the settings. Local
        // Space's title shows "Local" or "World" for the current state.
        actions.Add(new EditorAction("view.local-space", "Local Space", () => EditorCVars.LocalSpace.Value = !EditorCVars.LocalSpace.Value)
        { Category = "View", DynamicTitle = () => EditorCVars.LocalSpace.Value ? "Local" : "World", IsChecked = () => EditorCVars.LocalSpace.Value });
        actions.Add(new EditorAction("view.grid-snap", "Grid Snap", () => EditorCVars.GridSnap.Value = !EditorCVars.GridSnap.Value)
        { Category = "View", IsChecked = () => EditorCVars.GridSnap.Value });
        // Opens a menu of GridSteps at the pointer; the chosen step is stored as a float, and the
        // action's title shows the current value, as in "0.5 m".
        actions.Add(new EditorAction("view.grid-step", "Grid Step", () =>
            OpenStepMenu(GridSteps, EditorCVars.GridStep.Value, step => EditorCVars.GridStep.Value = (float)step, Metres))
        { Category = "View", DynamicTitle = () => Metres(EditorCVars.GridStep.Value) });
        actions.Add(new EditorAction("view.angle-snap", "Angle Snap", () => EditorCVars.AngleSnap.Value = !EditorCVars.AngleSnap.Value)
        { Category = "View", IsChecked = () => EditorCVars.AngleSnap.Value });
        actions.Add(new EditorAction("view.angle-step", "Angle Step", () =>
            OpenStepMenu(AngleSteps, EditorCVars.AngleStep.Value, step => EditorCVars.AngleStep.Value = (float)step, Degrees))
        { Category = "View", DynamicTitle = () => Degrees(EditorCVars.AngleStep.Value) });
        actions.Add(new EditorAction("view.grid", "Show Grid", () => EditorCVars.ShowGrid.Value = !EditorCVars.ShowGrid.Value)
        { Category = "View", IsChecked = () => EditorCVars.ShowGrid.Value });
        actions.Add(new EditorAction("view.gizmos", "Show Gizmos", () => EditorCVars.ShowGizmos.Value = !EditorCVars.ShowGizmos.Value)
        { Category = "View", IsChecked = () => EditorCVars.ShowGizmos.Value });
        // F3 maximizes the viewport and restores the arrangement; the checkmark follows whether an
        // arrangement is being held.
        actions.Add(new EditorAction("view.fullscreen", "Maximize Viewport", ToggleMaximized)
        { Category = "View", Shortcut = KeyChord.Parse("F3"), IsChecked = () => _maximizedLayout is not null });
    }

    private Toolbar BuildViewportToolbar()
    {
        ActionTable actions = _root.Actions;
        Toolbar toolbar = new(_theme);
        toolbar.Add(actions["tool.move"], KitIcon.Move);
        toolbar.Add(actions["tool.rotate"], KitIcon.Rotate);
        toolbar.Add(actions["tool.scale"], KitIcon.Resize);
        toolbar.Add(actions["tool.terrain"], KitIcon.Terrain);
        toolbar.AddSeparator();
        toolbar.Add(actions["view.local-space"], KitIcon.Check, true);
        toolbar.AddSeparator();
        toolbar.Add(actions["view.grid-snap"], KitIcon.Grid);
        toolbar.Add(actions["view.grid-step"], KitIcon.None, true);
        toolbar.Add(actions["view.angle-snap"], KitIcon.Rotate);
        toolbar.Add(actions["view.angle-step"], KitIcon.None, true);
        toolbar.AddSeparator();
        toolbar.Add(actions["view.gizmos"], KitIcon.Visible);
        toolbar.AddSpring();
        toolbar.Add(actions["play.start"], KitIcon.Play);
        toolbar.AddSpring();
        toolbar.Add(actions["view.fullscreen"], KitIcon.Maximize);
        return toolbar;
    }

    /// <summary>One of the fixed values a snap can take, as a menu at the pointer.</summary>
    private void OpenStepMenu(double[] steps, double current, Action<double> choose, Func<double, string> name)
    {
        // Lists every step, marking the current one with a bullet and padding the others with
        // spaces to align. A step within 1e-6 of the current value counts as current, which
        // absorbs the float rounding of the stored setting.
        EditorRoot root = _root;
        UiVec2 point = _root.PointerPosition;
        List<MenuItem> items = new();
        items.AddRange(steps.Select(step => MenuItem.Command((Math.Abs(step - current) < 1e-6 ? "• " : "   ") + name(step), () => choose(step))));
        MenuPopup.OpenAt(root, point, items);
    }

    /// <summary>The viewport filling the window, and putting itself back again: the layout as it was arranged, not the default.</summary>
    private void ToggleMaximized()
    {
        // Restoring clears the field before loading, so SaveLayout is no longer held off.
        // Maximizing saves the arrangement, loads a layout of the viewport alone, then holds the
        // arrangement.
        if (_maximizedLayout is { } saved)
        {
            _maximizedLayout = null;
            _dock.LoadLayout(saved);
        }
        else
        {
            string arranged = _dock.SaveLayout();
            _dock.LoadLayout("T(viewport*)");
            _maximizedLayout = arranged;
        }
    }

    /// <summary>
    /// Invariant formatting with up to three decimals: 0.125 gives "0.125 m" and 2 gives "2 m";
    /// Degrees gives "22.5°".
    /// </summary>
    private static string Metres(double metres) => metres.ToString("0.###", CultureInfo.InvariantCulture) + " m";
    private static string Degrees(double degrees) => degrees.ToString("0.#", CultureInfo.InvariantCulture) + "°";

    /// <summary>
    /// Runs one of the editor's own console commands, queued until the mission is open where it
    /// needs one. Null when the command is not the editor's.
    /// </summary>
    public string? RunCommand(IReadOnlyList<string>? arguments)
    {
        // Matches the first word case-insensitively and returns a reply line. Most commands only
        // queue a step for when a mission is open; find, drag none, pick, brush and game act at
        // once.
        if (arguments is [var verb, var actionName] && verb is not null && actionName is not null
            && verb.Equals("do", StringComparison.OrdinalIgnoreCase))
        {
            // Action ids match case-insensitively. An unknown id is answered at once and nothing
            // is queued.
            EditorAction? action = _root.Actions.All.FirstOrDefault(
                a => a.Id.Equals(actionName, StringComparison.OrdinalIgnoreCase));
            if (action is null)
            {
                return "No editor action '" + actionName + "'.";
            }

            // The step always returns true, so it runs once whether or not the action could
            // execute, and the outcome goes to the log.
            _pendingSteps.Enqueue(() =>
            {
                _host.Logger.Information("Editor", action.TryExecute()
                    ? "Ran " + action.Id + "." : action.Id + " could not run.");
                return true;
            });
            return "Running " + action.Id + " once the mission is open.";
        }
        if (arguments is { Count: >= 2 } && arguments[0] is { } nodeVerb &&
            nodeVerb.Equals("node", StringComparison.OrdinalIgnoreCase))
        {
            // Every word after the verb forms the title, joined by single spaces, so names with
            // spaces need no quoting.
            string title = string.Join(' ', arguments.Skip(1));
            _pendingSteps.Enqueue(() =>
            {
                _host.Logger.Information("Editor", _logic.SelectNamed(title)
                    ? "Selected the " + title + " node." : "No node of the open graph is called " + title + ".");
                return true;
            });
            return "Selecting the " + title + " node once the mission is open.";
        }
        if (arguments is { Count: >= 2 } && arguments[0] is { } graphVerb &&
            graphVerb.Equals("graph", StringComparison.OrdinalIgnoreCase))
        {
            string graphName = string.Join(' ', arguments.Skip(1));
            _pendingSteps.Enqueue(() =>
            {
                _dock.Show("logic");
                _host.Logger.Information("Editor", _logic.OpenNamed(graphName)
                    ? "Opened the " + graphName + " graph." : "No graph is named " + graphName + ".");
                return true;
            });
            return "Opening the " + graphName + " graph once the mission is open.";
        }
        if (arguments is [var findVerb, ..] && findVerb is not null && findVerb.Equals("find", StringComparison.OrdinalIgnoreCase)
            && arguments.Count >= 2)
        {
            string query = string.Join(' ', arguments.Skip(1));
            // Runs at once: the content panel comes forward, and the reply carries the found
            // file's preview facts.
            _dock.Show("content");
            return _content.Find(query) ? "Found '" + query + "': " + _content.PreviewFacts : "No file name contains '" + query + "'.";
        }
        if (arguments is [var configVerb, var wanted] && configVerb is not null && wanted is not null
            && configVerb.Equals("config", StringComparison.OrdinalIgnoreCase))
        {
            // A value with a colon is taken as a full path; otherwise the game prefix is added.
            string path = wanted.Contains(':', StringComparison.Ordinal) ? wanted : GameDevice + wanted;
            _pendingSteps.Enqueue(() =>
            {
                _content.OpenConfig?.Invoke(path);
                _host.Logger.Information("Editor", "Opened " + path + " in its config editor.");
                return true;
            });
            return "Opening " + path + " in its config editor once the mission is open.";
        }
        if (arguments is { Count: >= 2 } && arguments[0] is { } dragVerb && arguments[1] is { } dragged
            && dragVerb.Equals("drag", StringComparison.OrdinalIgnoreCase))
        {
            if (dragged.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                _viewport.ScriptDrag(null, default, drop: false);
                return "Let the drag go.";
            }

            if (arguments.Count < 4 || !float.TryParse(arguments[2], CultureInfo.InvariantCulture, out float fx) ||
                !float.TryParse(arguments[3], CultureInfo.InvariantCulture, out float fy))
            {
                return "editor drag <file> <fx> <fy> [drop], fractions of the view.";
            }

            bool drop = arguments.Count > 4 && arguments[4].Equals("drop", StringComparison.OrdinalIgnoreCase);
            // The counter lives in the step's closure. It grows by one for each frame the world is
            // linked and not warming up, and resets to zero otherwise. The drag happens on the
            // 60th such call.
            int settled = 0;
            _pendingSteps.Enqueue(() =>
            {
                settled = _host.IsWarmingUp || _live.LinkedCount == 0 ? 0 : settled + 1;
                if (settled < 60)
                {
                    return false;
                }

                // A file that cannot be found ends the step with only a log line; the drag is not
                // retried.
                if (!_content.Find(dragged) || _content.Selected is not { } node)
                {
                    _host.Logger.Information("Editor", "editor drag: no file name contains '" + dragged + "'.");
                    return true;
                }

                _viewport.ScriptDrag(node, new UiVec2(fx, fy), drop);
                _host.Logger.Information("Editor", FormattableString.Invariant(
                    $"{(drop ? "Dropped" : "Dragging")} {node.Name} at {fx}, {fy} of the view."));
                return true;
            });
            return FormattableString.Invariant(
                $"{(drop ? "Dropping" : "Dragging")} '{dragged}' at {fx}, {fy} of the view once it is up.");
        }
        if (arguments is [var moveVerb, var xText, var yText, var zText] &&
            moveVerb is not null && xText is not null && yText is not null && zText is not null &&
            moveVerb.Equals("move", StringComparison.OrdinalIgnoreCase))
        {
            if (!double.TryParse(xText, NumberStyles.Float, CultureInfo.InvariantCulture, out double x) ||
                !double.TryParse(yText, NumberStyles.Float, CultureInfo.InvariantCulture, out double y) ||
                !double.TryParse(zText, NumberStyles.Float, CultureInfo.InvariantCulture, out double z))
            {
                return "editor move <dx> <dy> <dz>, in metres.";
            }

            Vector3d delta = new(x, y, z);
            // The step's result is MoveSelection's, so it stays queued until there is a selection
            // with something movable.
            _pendingSteps.Enqueue(() => MoveSelection(delta));
            return "Moving the selection once something is picked.";
        }

        if (arguments is [var turnVerb, var degreesText] &&
            turnVerb is not null && turnVerb.Equals("turn", StringComparison.OrdinalIgnoreCase) &&
            degreesText is not null &&
            double.TryParse(degreesText, NumberStyles.Float, CultureInfo.InvariantCulture, out double degrees))
        {
            _pendingSteps.Enqueue(() => TurnSelection(degrees));
            return "Turning the selection " + degrees.ToString(CultureInfo.InvariantCulture) + "° once something is selected.";
        }

        if (arguments is [var pickVerb] && pickVerb is not null &&
            pickVerb.Equals("pick", StringComparison.OrdinalIgnoreCase))
        {
            // Handled by Frame, which also holds back queued steps until the pick has fired.
            _pendingPick = true;
            return "Picking at the middle of the view once it is up.";
        }

        if (arguments is { Count: >= 1 } && arguments[0] is { } sculptVerb &&
            sculptVerb.Equals("sculpt", StringComparison.OrdinalIgnoreCase))
        {
            // "invert" may appear anywhere after the verb. The hold time comes from the second
            // word when it parses, clamped to 0–30 seconds, else 1; so "sculpt invert" holds for 1
            // second.
            bool inverted = arguments.Skip(1).Any(a => a.Equals("invert", StringComparison.OrdinalIgnoreCase));
            double holdFor = arguments.Count >= 2 && arguments[1] is { } seconds && double.TryParse(seconds, NumberStyles.Float,
                CultureInfo.InvariantCulture, out double s) ? Math.Clamp(s, 0, 30) : 1;
            _pendingSteps.Enqueue(() =>
            {
                // Waits for warm-up to end and for host terrain; the sculpt itself then runs once.
                if (_host.IsWarmingUp || _host.Terrain is null)
                {
                    return false;
                }

                _host.Logger.Information("Editor", _viewport.SculptAtCentre(holdFor, inverted)
                    ? "Sculpted at the middle of the view." : "No sculptable ground under the middle of the view.");
                return true;
            });
            return "Sculpting for " + holdFor.ToString("0.##", CultureInfo.InvariantCulture) + " s once the view is up.";
        }

        if (arguments is { Count: >= 1 } && arguments[0] is { } brushVerb &&
            brushVerb.Equals("brush", StringComparison.OrdinalIgnoreCase))
        {
            // Name and number pairs, each kept to the range the brush allows.
            for (int i = 1; i + 1 < arguments.Count; i += 2)
            {
                // Words after the verb are read as name and number pairs, with a trailing name
                // that has no number ignored. A bad number or unknown name stops the loop, keeping
                // the pairs already applied.
                if (!double.TryParse(arguments[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                {
                    return "'" + arguments[i + 1] + "' is not a number.";
                }

                switch (arguments[i].ToLowerInvariant())
                {
                    // Radius is clamped to 0.5–500 m and strength to 0.05–100; the layer is
                    // truncated toward zero, so 2.9 becomes 2.
                    case "radius": _terrainTool.Brush.RadiusMetres = Math.Clamp(number, 0.5, 500); break;
                    case "layer": _terrainTool.Brush.PaintLayer = (int)number; break;
                    case "strength": _terrainTool.Brush.Strength = Math.Clamp(number, 0.05, 100); break;
                    default: return "The brush has no '" + arguments[i] + "'; it has radius, strength and layer.";
                }
            }

            return "Brush: " + _terrainTool.Brush.RadiusMetres.ToString("0.#", CultureInfo.InvariantCulture) +
                " m, paint layer " + _terrainTool.Brush.PaintLayer.ToString(CultureInfo.InvariantCulture) + ".";
        }

        if (arguments is { Count: >= 3 } && arguments[0] is { } nearVerb && arguments[1] is { } xText2 &&
            arguments[2] is { } yText2 && nearVerb.Equals("near", StringComparison.OrdinalIgnoreCase) &&
            double.TryParse(xText2, NumberStyles.Float, CultureInfo.InvariantCulture, out double nx) &&
            double.TryParse(yText2, NumberStyles.Float, CultureInfo.InvariantCulture, out double ny))
        {
            // The radius is read only when exactly four words are given; otherwise it stays 0,
            // which makes SelectNear take the single nearest object.
            double radius = arguments.Count == 4 && arguments[3] is { } radiusText && double.TryParse(radiusText, NumberStyles.Float,
                CultureInfo.InvariantCulture, out double r) ? r : 0;
            _pendingSteps.Enqueue(() => SelectNear(nx, ny, radius));
            return FormattableString.Invariant($"Selecting near ({nx}, {ny}) once the mission is open.");
        }

        if (arguments is { Count: >= 3 } && arguments[0] is { } newVerb && arguments[1] is { } baseText &&
            newVerb.Equals("newmission", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(baseText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int baseId))
        {
            string title = string.Join(' ', arguments.Skip(2));
            _pendingSteps.Enqueue(() =>
            {
                MissionDescriptor? baseMission = _host.Missions.FirstOrDefault(m => m.Id == baseId);
                if (baseMission is null)
                {
                    _host.Logger.Warning("Editor", "No mission " + baseId + " to make a mission from.");
                    return true;
                }

                // The new id is one past the highest installed id: missions 1 to 14 give 15. The
                // request joins the campaign and targets retail.
                int id = _host.Missions.Max(m => m.Id) + 1;
                CreateMission(new NewMissionRequest(baseMission, title, id, JoinCampaign: true, MissionTarget.Retail));
                return true;
            });
            return "Making mission '" + title + "' from mission " + baseId + " once the editor is open.";
        }

        if (arguments is { Count: >= 2 } && arguments[0] is { } gameVerb && arguments[1] is { } gameTitle &&
            gameVerb.Equals("game", StringComparison.OrdinalIgnoreCase))
        {
            // Anything after the title is passed on to it.
            string[] passed = arguments.Skip(2).ToArray();
            // Runs at once; any words after the title are passed on as a single argument array,
            // and none pass an empty list.
            _host.SwitchTitle(gameTitle, passed.Length == 0 ? Array.Empty<string[]>() : [passed]);
            return "Switching to " + gameTitle + ".";
        }

        if (arguments is { Count: >= 2 } && arguments[0] is { } wizardVerb && arguments[1] is { } wizardName &&
            wizardVerb.Equals("wizard", StringComparison.OrdinalIgnoreCase) &&
            wizardName.Equals("newmission", StringComparison.OrdinalIgnoreCase))
        {
            // The third word chooses FentaTec only; anything else means retail compatible.
            MissionTarget target = arguments.Count > 2 && arguments[2].Equals("fentatec", StringComparison.OrdinalIgnoreCase)
                ? MissionTarget.FentaTec : MissionTarget.Retail;
            // Words from the fourth on name the mission, so the target word comes before the name.
            string named = string.Join(' ', arguments.Skip(3));
            _pendingSteps.Enqueue(() =>
            {
                // The wizard waits until the host has finished warming up.
                if (_host.IsWarmingUp)
                {
                    return false;
                }
                OpenNewMission(target, named);
                return true;
            });
            return "Opening the new-mission wizard.";
        }

        if (arguments is { Count: >= 2 } && arguments[0] is { } selectVerb &&
            selectVerb.Equals("select", StringComparison.OrdinalIgnoreCase))
        {
            string name = string.Join(' ', arguments.Skip(1));
            _pendingSteps.Enqueue(() => SelectNamed(name));
            return "Selecting '" + name + "' once the mission is open.";
        }

        // Null tells the caller that the words are not an editor command.
        return null;
    }

    /// <summary>
    /// Moves the selection and what it carries by a metre offset. It returns false, so a queued
    /// step retries, when there is nothing to move.
    /// </summary>
    private bool MoveSelection(Vector3d by)
    {
        MissionDocument? document = _workspace.Document;
        if (document is null || _workspace.Selection.Count == 0)
        {
            return false;
        }

        List<MissionTask> moved = _workspace.Selection.Items.ToList();
        List<IEditorCommand> commands = new();
        List<string> named = new();
        // Carried objects are moved along with the selection; tasks without a position and graph
        // tasks are left out.
        foreach (MissionTask task in moved.Concat(ObjectCarry.Carried(document, _live, moved)))
        {
            if (TaskPresentation.Position(task) is not { } position ||
                TaskPresentation.PositionMetres(task) is not { } at)
            {
                continue;
            }

            if (MissionGraphs.IsGraph(task))
            {
                // A graph is not moved from here.
                continue;
            }

            named.Add(TaskPresentation.Name(task));
            // Example: a task at (10, 5, 0) m moved by (1, 0, 0) goes to (11, 5, 0) m, converted
            // to world units for the position parameter.
            Vector3d destination = at + by;
            commands.Add(SetParameterCommand.Numbers(document, task, position.Name,
                [WorldUnits.FromMetres(destination.X), WorldUnits.FromMetres(destination.Y), WorldUnits.FromMetres(destination.Z)]));
        }

        if (commands.Count == 0)
        {
            return false;
        }

        // One move is executed alone; several become one composite named "Move", so a single undo
        // reverses them all.
        _workspace.Execute(commands.Count == 1
            ? commands[0]
            : new CompositeCommand("Move", commands));
        _host.Logger.Information("Editor", FormattableString.Invariant(
            $"Moved {commands.Count} object(s) by ({by.X}, {by.Y}, {by.Z}) m: {string.Join(", ", named)}."));
        return true;
    }

    /// <summary>
    /// Turns the selected object a number of degrees about the vertical, the way the gizmo's rotate
    /// grip does, so it lands in the orientation parameter the game reads and in the undo.
    /// </summary>
    private bool TurnSelection(double degrees)
    {
        // Needs a primary selection, a document and an orientation parameter; otherwise it returns
        // false and a queued turn waits.
        if (_workspace.Selection.Primary is not { } task ||
            _workspace.Document is not { } document ||
            TaskPresentation.Orientation(task) is not { } parameter)
        {
            return false;
        }

        // A rotation about the vertical z axis by the degrees given in radians: 90° becomes π/2.
        Matrix3f turned = Matrix3f.RotationAxis(new Vector3d(0, 0, 1), (float)(degrees * Math.PI / 180.0));
        // The current orientation is multiplied by the turn's transpose and converted to the
        // engine's Euler angles, which is the value written back.
        Matrix3f now = TaskPresentation.OrientationMatrix(task) * turned.Transposed();
        Vector3f angles = now.ToEngineEulerAngles();

        // Tasks that only turn about up store one angle, the Z component; the others store all
        // three.
        SetParameterCommand command = TaskPresentation.TurnsAboutUpOnly(task)
            ? SetParameterCommand.Numbers(document, task, parameter.Name, [angles.Z])
            : SetParameterCommand.Numbers(document, task, parameter.Name, [angles.X, angles.Y, angles.Z]);

        // What rides with the turned thing carries the same turn about it, as the gizmo's does.
        IReadOnlyList<MissionTask> carried = ObjectCarry.Carried(document, _live, [task]);
        // With carried objects and a pivot position, they turn about the task's position by the
        // same rotation, and everything runs as one composite under the command's name.
        IEditorCommand executed = carried.Count == 0 || TaskPresentation.PositionMetres(task) is not { } pivot
            ? command
            : new CompositeCommand(command.Name,
                [command, .. ObjectCarry.Turn(document, ObjectCarry.Snapshot(carried), pivot, turned)]);

        _workspace.Execute(executed);
        _host.Logger.Information("Editor", string.Create(CultureInfo.InvariantCulture, $"Turned {TaskPresentation.Name(task)} " +
            $"{degrees}° with {carried.Count} carried: {parameter.Name} now {angles.X:0.###}, {angles.Y:0.###}, {angles.Z:0.###}."));
        return true;
    }

    /// <summary>
    /// "#12" selects the task with id 12, digits only after the #. Any other name tries an exact
    /// label match ignoring case, then the first label containing it.
    /// </summary>
    private bool SelectNamed(string name)
    {
        if (_workspace.Document is not { } document)
        {
            return false;
        }

        int id = -1;
        MissionTask? task = name.StartsWith('#') && int.TryParse(name.AsSpan(1), NumberStyles.None,
            CultureInfo.InvariantCulture, out id)
            ? document.EnumerateTasks().FirstOrDefault(t => t.Id == id)
            : document.EnumerateTasks().FirstOrDefault(t => string.Equals(t.Label, name, StringComparison.OrdinalIgnoreCase))
                ?? document.EnumerateTasks().FirstOrDefault(t => t.Label.Contains(name, StringComparison.OrdinalIgnoreCase));

        // A miss is logged but returns true, so a queued select is not retried forever.
        if (task is null)
        {
            _host.Logger.Warning("Editor", "No object is called '" + name + "'.");
            return true;
        }

        // The found task is selected and framed in the viewport.
        _workspace.Selection.Set(task);
        _viewport.Frame(task);
        _host.Logger.Information("Editor", "Selected " + TaskPresentation.Name(task) + ".");
        return true;
    }

    /// <summary>
    /// Measures horizontal distance in metres, on x and y only, to every task that has a Model
    /// parameter and at least two position numbers.
    /// </summary>
    private bool SelectNear(double x, double y, double radius)
    {
        if (_workspace.Document is not { } document)
        {
            return false;
        }

        List<(MissionTask Task, double Distance)> candidates = new();
        foreach (MissionTask task in document.EnumerateTasks())
        {
            if (task.FindParameter("Model") is null)
            {
                continue;
            }

            if (TaskPresentation.Position(task) is not { } position ||
                !position.TryGetNumbers(out double[]? v) || v.Length < 2)
            {
                continue;
            }

            double dx = WorldUnits.ToMetres(v[0]) - x;
            double dy = WorldUnits.ToMetres(v[1]) - y;
            candidates.Add((task, Math.Sqrt(dx * dx + dy * dy)));
        }

        // Example: tasks at (3, 4) and (10, 0) and a query at (0, 0) give distances 5 and 10.
        // Radius 0 picks only the first, radius 6 the first, radius 12 both. No candidates leave
        // an empty selection.
        MissionTask[] chosen = radius > 0
            ? candidates.Where(p => p.Distance <= radius).Select(p => p.Task).ToArray()
            : candidates.OrderBy(p => p.Distance).Take(1).Select(p => p.Task).ToArray();
        _workspace.Selection.Set(chosen);
        _host.Logger.Information("Editor", $"Selected {chosen.Length} object(s): " +
            $"{string.Join(", ", chosen.Select(TaskPresentation.Name))}.");
        return true;
    }

    // ------------------------------------------------------------------
    // The preferences panel, and the command palette that runs any action
    // by name or goes to any object of the mission by name.
    // ------------------------------------------------------------------

    private void RegisterShellActions(ActionTable actions)
    {
        // Preferences opens beside the inspector. The palette lists actions and objects, while Go
        // to Object lists objects only and needs an open mission.
        actions.Add(new EditorAction("edit.preferences", "Preferences",
            () => _dock.Show("preferences", beside: "inspector"))
        { Category = "Edit", Icon = "Gear", Shortcut = KeyChord.Parse("Ctrl+Comma") });

        actions.Add(new EditorAction("view.palette", "Command Palette", () => OpenPalette(commands: true))
        { Category = "View", Shortcut = KeyChord.Parse("Ctrl+Shift+P") });
        actions.Add(new EditorAction("view.goto", "Go to Object", () => OpenPalette(commands: false))
        { Category = "View", Shortcut = KeyChord.Parse("Ctrl+P"), CanExecute = () => _workspace.Document is not null });
    }

    /// <summary>
    /// Opens the palette: every action of the editor when asked for commands, and every object of
    /// the mission by name.
    /// </summary>
    private void OpenPalette(bool commands)
    {
        // Builds the entries each time the palette opens, so titles and enabled states are those
        // of the moment it opened.
        List<PaletteEntry> entries = new();
        if (commands)
        {
            // The palette itself and the duplicate Redo binding are left out. The rest is sorted
            // by category, then by current title, ordinally.
            entries.AddRange(_root.Actions.All.Where(a => a.Id is not ("view.palette" or "edit.redo-alt"))
                .OrderBy(a => a.Category, StringComparer.Ordinal)
                .ThenBy(a => a.CurrentTitle, StringComparer.Ordinal)
                .Select(action =>
                new PaletteEntry(action.CurrentTitle, () => action.TryExecute())
                {
                    Detail = action.Category,
                    Shortcut = action.Shortcut?.ToString(),
                    Icon = Enum.TryParse(action.Icon, out KitIcon icon) ? icon : KitIcon.None,
                    IsEnabled = action.IsEnabled,
                }));
        }

        // Objects are listed whenever a document is open, in command mode too; choosing one goes
        // to it.
        if (_workspace.Document is { } document)
        {
            entries.AddRange(document.EnumerateTasks().Select(task =>
                new PaletteEntry(TaskPresentation.Name(task), () => GoTo(task))
                { Detail = task.TypeName, Icon = TaskPresentation.Icon(task) }));
        }

        Widgets.CommandPalette.Open(_root, entries,
            placeholder: commands ? "Type a command or an object's name" : "Type an object's name");
    }

    /// <summary>
    /// Selects, reveals in the outliner and frames, in that order.
    /// </summary>
    private void GoTo(MissionTask task)
    {
        _workspace.Selection.Set(task);
        _outliner.Reveal(task);
        _viewport.Frame(task);
    }

    // ------------------------------------------------------------------
    // Terrain areas.
    // ------------------------------------------------------------------

    private void RegisterTerrainActions(ActionTable actions)
    {
        // Both area actions need an open document and partial terrain. The action objects are also
        // handed to the terrain panel.
        EditorAction addArea = new("terrain.addarea", "Add Sculptable Area Here", AddTerrainArea)
        {
            Category = "Tools", CanExecute = () => _workspace.Document is not null && _host.Terrain is { IsPartial: true },
        };
        actions.Add(addArea);
        _terrainPanel.AddAreaAction = addArea;

        // A mountain area is FentaTec's own; the original game does not read it.
        EditorAction addMountain = new("terrain.addmountain", "Add Mountain Area Here", AddMountainArea)
        {
            Category = "Tools", CanExecute = () => _workspace.Document is not null && _host.Terrain is { IsPartial: true },
        };
        actions.Add(addMountain);
        _terrainPanel.AddMountainAction = addMountain;
    }

    // ------------------------------------------------------------------
    // Patrol routes for soldiers, and guards to give them to.
    // ------------------------------------------------------------------

    private void RegisterPatrolActions(ActionTable actions)
    {
        // The patrol tool may build a graph at a point through BuildNavGraph, without the build
        // notice.
        _viewport.Patrol = new PatrolTool(_workspace, _host, at => BuildNavGraph(at, announce: false), Notify);

        // Offered only for title igi1 with a soldier as primary selection; the title says when one
        // must be selected first.
        actions.Add(new EditorAction("tool.patrol", "Patrol Tool", StartPatrol)
        {
            Category = "Tools", Shortcut = KeyChord.Parse("P"),
            IsChecked = () => _viewport.Tool == ViewportTool.Patrol,
            CanExecute = () => _host.Title.Id == "igi1" && PatrolTool.IsSoldier(_workspace.Selection.Primary),
            DynamicTitle = () => PatrolTool.IsSoldier(_workspace.Selection.Primary)
                ? "Patrol Tool" : "Patrol Tool (select a soldier first)",
        });
        actions.Add(new EditorAction("ai.addguard", "Add Guard Here", AddGuard)
        {
            Category = "Tools",
            CanExecute = () => _host.Title.Id == "igi1" && _workspace.Document is { } document
                && document.Declarations.ContainsKey("HumanSoldier") && _host.Terrain is not null,
        });

        // While the patrol tool is active, selecting another soldier restarts the route on it.
        // Selecting anything else ends the patrol and returns to the Move tool.
        _workspace.Selection.Changed += () =>
        {
            if (_viewport.Tool == ViewportTool.Patrol && _viewport.Patrol is { } patrol)
            {
                if (PatrolTool.IsSoldier(_workspace.Selection.Primary))
                {
                    if (!ReferenceEquals(patrol.Soldier, _workspace.Selection.Primary))
                    {
                        patrol.Begin(_workspace.Selection.Primary!);
                    }
                }
                else
                {
                    patrol.End();
                    _viewport.Tool = ViewportTool.Move;
                }
            }
        };
        // Soldier AI scripts are written just before each save, so they match the routes being
        // saved.
        _workspace.BeforeSave += WriteSoldierScripts;
    }

    /// <summary>
    /// The tool switches to Patrol, and the viewport comes forward, only when the patrol tool
    /// accepts the soldier.
    /// </summary>
    private void StartPatrol()
    {
        if (_viewport.Patrol is { } patrol && _workspace.Selection.Primary is { } soldier && patrol.Begin(soldier))
        {
            _viewport.Tool = ViewportTool.Patrol;
            _dock.Show("viewport");
        }
    }

    /// <summary>
    /// Puts a guard where the middle of the viewport points: a HumanSoldier with a rifle and a
    /// grenade, and a guard's HumanAI on the nearest AI graph, or on a new one built there.
    /// </summary>
    private void AddGuard()
    {
        // Needs a document, a placement point and host terrain. If the ground height cannot be
        // read, the point keeps its own height.
        if (_workspace.Document is not { } document || _viewport.PlacementPoint() is not { } spot ||
            _host.Terrain is not { } terrain)
        {
            return;
        }

        // Stand the guard on the ground under the point.
        if (terrain.TryGetHeight(spot.X, spot.Y, out double ground))
        {
            spot = new Vector3d(spot.X, spot.Y, ground);
        }

        // All three types must be declared, or the notice lists the missing ones and nothing is
        // added.
        string[] missing = new[] { "HumanSoldier", "HumanAI", "Gun" }
            .Where(t => !document.Declarations.ContainsKey(t)).ToArray();
        if (missing.Length > 0)
        {
            Notify("This level does not declare " + string.Join(", ", missing) + ", which a guard needs.", isError: true);
            return;
        }

        // An existing graph close enough is reused, and otherwise one is built at the spot; if
        // neither works the brain gets Graph ID -1.
        MissionTask? graph = NearestGraph(document, spot) ?? BuildNavGraph(spot, announce: false);
        HashSet<int> used = new(document.EnumerateTasks().Select(t => t.Id));
        // Returns the lowest id from 1 to 4095 not yet used, and marks it used. Example: used {1,
        // 2, 4} gives 3, then 5.
        int free() => Enumerable.Range(1, 4095).First(id => used.Add(id));

        // The model is copied from the first HumanSoldier whose Model holds a string, so a guard
        // looks like the level's other soldiers; otherwise GuardModel is used.
        string mesh = document.EnumerateTasks().FirstOrDefault(t => t.TypeName == "HumanSoldier")
            ?.FindParameter("Model") is { Arguments.Count: > 0 } sampled &&
            ScriptValues.TryGetString(sampled.Arguments[0], out string? text) ? text : GuardModel;

        MissionTask guard = New(document, "HumanSoldier", "Guard", free());
        // The position is converted from metres to world units by multiplying each axis by the
        // metre size.
        guard.FindParameter("Position")?.SetNumbers([spot.X * WorldUnits.MetreSize, spot.Y * WorldUnits.MetreSize, spot.Z * WorldUnits.MetreSize]);
        Text(guard, "Model", mesh);
        guard.FindParameter("Team")?.SetNumbers([1]);
        guard.FindParameter("Bone Heirachy")?.SetNumbers([1]);
        guard.FindParameter("Stand Animation")?.SetNumbers([-1]);

        // Each gun gets id -1 and an empty label, and its first declared parameter is set to the
        // weapon name.
        foreach (string model in new[] { "WEAPON_ID_AK47", "WEAPON_ID_GRENADE" })
        {
            MissionTask gun = New(document, "Gun", string.Empty, -1);
            Text(gun, gun.Parameters.FirstOrDefault()?.Name ?? string.Empty, model);
            guard.AddChild(gun);
        }

        MissionTask brain = New(document, "HumanAI", string.Empty, free());
        Text(brain, "AI Type", "AITYPE_GUARD_AK");
        brain.FindParameter("Graph ID")?.SetNumbers([graph?.Id ?? -1]);
        guard.AddChild(brain);

        MissionTask? player = document.EnumerateTasks().FirstOrDefault(t => t.TypeName == "HumanPlayer");
        // The guard goes right after the first HumanPlayer, or at the end of the top level.
        TaskLocation at = player is null
            ? new TaskLocation(null, document.Statements.Count)
            : document.Locate(player) with { Index = document.Locate(player).Index + 1 };
        _workspace.Execute(new InsertTaskCommand(document, guard, at));
        _workspace.Selection.Set(guard);

        // Warns only when the fallback model was used and the host answers false; an unknown
        // answer gives no warning.
        if (mesh == GuardModel && _host.HasModel(mesh) is false)
        {
            Notify("Added a guard, but this level has no model " + mesh + "; give it one of the level's in the Inspector.", isError: true);
        }

        // The guard is now selected, so starting the patrol puts the tool on it at once.
        StartPatrol();
        Notify("Added a guard. Click the ground to give it a patrol, or leave it to stand guard.");
    }

    /// <summary>The graph a placed point is nearest to, within reach; building a new one is the fallback.</summary>
    private MissionTask? NearestGraph(MissionDocument document, Vector3d at)
    {
        // Measures each graph's gap as its centre distance minus its radius, floored at zero. Only
        // gaps under 100 count, and on a tie the earlier graph is kept. Example: a centre 50 away
        // with radius 30 gives a gap of 20.
        if (_workspace.Mission is not { } mission)
        {
            return null;
        }

        (MissionTask? Task, double Gap) best = (null, 100);
        foreach (MissionTask graph in document.EnumerateTasks().Where(MissionGraphs.IsGraph))
        {
            if (_workspace.Graphs.Get(mission, graph) is not { } view ||
                MissionGraphs.BoundsMetres(graph, view) is not { } bounds)
            {
                continue;
            }

            double gap = Math.Max(0, Vector3d.Distance(bounds.Item1, at) - bounds.Item2);
            if (gap < best.Gap)
            {
                best = (graph, gap);
            }
        }

        return best.Task;
    }

    /// <summary>A new object of a declared type, with the declaration's parameters.</summary>
    private static MissionTask New(MissionDocument document, string type, string label, int id)
    {
        // The declaration fills in the type's parameters with their defaults, so the setters that
        // follow find their parameters.
        MissionTask task = new(type, label, id);
        document.ApplyDeclaration(task);
        return task;
    }

    /// <summary>Sets a parameter to a single string.</summary>
    private static void Text(MissionTask task, string parameter, string text)
    {
        // Replaces every argument with one string literal; a parameter the task lacks is left
        // unset without error.
        if (task.FindParameter(parameter) is { } found)
        {
            found.Arguments.Clear();
            found.Arguments.Add(new QscStringLiteral(text));
        }
    }

    /// <summary>
    /// Before a save, writes each soldier's AI script: a patrol when it has a route, the default
    /// handler otherwise. A script of the level's own is left alone.
    /// </summary>
    private void WriteSoldierScripts()
    {
        // Runs only for title igi1 with a loaded mission. Each soldier with a brain id gets a
        // patrol script when its route has waypoints, and the default handler otherwise.
        if (_workspace.Document is not { } document || _workspace.Mission is not { } mission || _host.Title.Id != "igi1")
        {
            return;
        }

        foreach (MissionTask soldier in document.EnumerateTasks().Where(PatrolTool.IsSoldier))
        {
            MissionTask brain = soldier.Children.First(c => c.TypeName == "HumanAI");
            // A brain with no id has no script file of its own.
            if (brain.Id < 0)
            {
                // A brain with a negative id is skipped.
                continue;
            }

            MissionTask? route = soldier.Children.FirstOrDefault(c => c.TypeName == "PatrolPath");
            // A route counts only with a non-negative id and at least one waypoint.
            bool patrols = route is { Id: >= 0 } && PatrolRoute.Read(route!).Waypoints.Count > 0;
            byte[] compiled = SoldierScripts.Compile(patrols ? SoldierScripts.Patroller(route!.Id) : SentryScript);

            // The script's game path is ai/<brain id>.qvm inside the mission's folder, with the id
            // formatted invariantly.
            string gamePath = MissionWorkspace.GamePath(mission, FormattableString.Invariant($"ai/{brain.Id}.qvm"));
            // A script that is neither this one nor one the editor writes is the level's own, and stays.
            if (_host.TryReadFile(GameDevice + gamePath, out ReadOnlyMemory<byte> existing))
            {
                // Unchanged: nothing to write.
                if (existing.Span.SequenceEqual(compiled))
                {
                    continue;
                }

                // A script that matches neither the compiled sentry script nor this route's
                // patroller is treated as the level's own.
                bool hasOwnScript =
                    !existing.Span.SequenceEqual(SoldierScripts.Compile(SentryScript)) &&
                    !(route is not null && existing.Span.SequenceEqual(SoldierScripts.Compile(SoldierScripts.Patroller(route.Id))));

                if (hasOwnScript)
                {
                    if (patrols && !QscPrinter.Print(QscDecompiler.Decompile(existing)).Contains("AIAction_Patrol", StringComparison.Ordinal))
                    {
                        Notify(TaskPresentation.Name(soldier) + " runs the level's own AI script, which never starts a patrol: its patrol will not run.", isError: true);
                    }

                    continue;
                }
            }

            // Written into the project, never into the game's files, whether new or replacing an
            // editor-written script.
            _workspace.WriteToProject(gamePath, compiled);
        }
    }

    // Edit > Rename: one History entry per committed change, like a typed parameter.

    private void RegisterObjectActions(ActionTable actions)
    {
        // Rename needs exactly one selected object. Each committed label runs as one command that
        // keeps the task's id.
        actions.Add(new EditorAction("edit.rename", "Rename", () =>
        {
            if (_workspace.Document is { } document && _workspace.Selection.Primary is { } task)
            {
                _outliner.BeginRename(task, label => _workspace.Execute(new SetIdentityCommand(document, task, label, task.Id)));
            }
        })
        { Category = "Edit", Shortcut = KeyChord.Parse("F2"), CanExecute = () => _workspace.Selection.Count == 1 });

        // The outliner's create menu and the viewport's model drops are wired here, to CreateMenu
        // and PlaceModel.
        _outliner.CreateMenu = CreateMenu;
        _viewport.ModelDropped += PlaceModel;
    }

    /// <summary>
    /// Puts a model dragged out of the content browser down in the world: an object of the type
    /// the mission already places most, carrying the dropped file's name.
    /// </summary>
    private void PlaceModel(ContentNode file, Vector3d at)
    {
        // Does nothing without a document. Otherwise it copies the kind of object from the most
        // common placed type.
        MissionDocument? document = _workspace.Document;
        if (document is null)
        {
            return;
        }

        // The type placed most often, copied from its last placement.
        MissionTask? sample = document.EnumerateTasks()
            .Where(t => t.FindParameter("Model") is not null && TaskPresentation.Position(t) is not null)
            .GroupBy(t => t.TypeName).OrderByDescending(g => g.Count()).Select(g => g.Last()).FirstOrDefault();
        // Example: 12 placed objects of one type and 3 of another pick the last of the 12. On a
        // tie, the type seen first wins, since the sort is stable.
        if (sample is null || !document.Declarations.ContainsKey(sample.TypeName))
        {
            Notify("This mission places no models to copy the kind of object from.", isError: true);
            return;
        }

        // The file name without its extension becomes both the label and the Model string:
        // "barrel.ext" gives "barrel".
        string name = Path.GetFileNameWithoutExtension(file.Name);
        MissionTask task = new(sample.TypeName, name, -1);
        document.ApplyDeclaration(task);
        task.FindParameter("Model")?.Arguments.Clear();
        task.FindParameter("Model")?.Arguments.Add(new QscStringLiteral(name));

        // The sample type had a position, so the new task of that declared type is expected to
        // have one; it is set from the drop point in metres.
        TaskPresentation.Position(task)!.SetNumbers([
            WorldUnits.FromMetres(at.X), WorldUnits.FromMetres(at.Y), WorldUnits.FromMetres(at.Z),
        ]);

        // The new object goes under the sample's parent, after its last child, or at the end of
        // the top level.
        MissionTask? parent = sample.Parent;
        TaskLocation location = parent is null
            ? new TaskLocation(null, document.Statements.Count)
            : new TaskLocation(parent, parent.Children.Count);

        _workspace.Execute(new InsertTaskCommand(document, task, location));
        _workspace.Selection.Set(task);
        _outliner.Reveal(task);
        // A task the live world does not show yet gets a hint to save and reload.
        if (!_live.IsLive(task))
        {
            Notify("Placed " + name + ". Nothing in this level draws it yet: Save and Reload (Ctrl+R) to see it.");
        }
    }

    /// <summary>
    /// Lists every declared type, sorted ignoring case; a mission with no declarations gets one
    /// item that does nothing.
    /// </summary>
    private IEnumerable<MenuItem> CreateMenu(MissionTask? parent)
    {
        if (_workspace.Document is not { } document || document.Declarations.Count == 0)
        {
            return [MenuItem.Command("(this mission declares no types)", delegate { })];
        }

        return document.Declarations.Keys.Order(StringComparer.OrdinalIgnoreCase)
            .Select(type => MenuItem.Command(type, () => Create(type, parent)));
    }

    private void Create(string type, MissionTask? parent)
    {
        MissionDocument? document = _workspace.Document;
        if (document is null)
        {
            return;
        }

        // The label is the type name and the id is -1. A position, when the type has one, is set
        // from the viewport's placement point.
        MissionTask task = new(type, type, -1);
        document.ApplyDeclaration(task);
        // Where the middle of the viewport points.
        if (TaskPresentation.Position(task) is { } position && _viewport.PlacementPoint() is { } at)
        {
            position.SetNumbers([
                WorldUnits.FromMetres(at.X), WorldUnits.FromMetres(at.Y), WorldUnits.FromMetres(at.Z),
            ]);
        }

        // Created as the last child of the given parent, or at the end of the top level when there
        // is none.
        TaskLocation location = parent is null
            ? new TaskLocation(null, document.Statements.Count)
            : new TaskLocation(parent, parent.Children.Count);

        _workspace.Execute(new InsertTaskCommand(document, task, location));
        _workspace.Selection.Set(task);
        _outliner.Reveal(task);
        // The hint appears only for objects with a position that the live world does not draw yet.
        if (!_live.IsLive(task) && TaskPresentation.Position(task) is not null)
        {
            Notify("Made " + type + ". Give it a model, then Save and Reload (Ctrl+R) to see it in the world.");
        }
    }

    /// <summary>The toolkit's clipboard, kept in the host's.</summary>
    private sealed class HostClipboard : IUiClipboard
    {
        /// <summary>
        /// Both get and set go straight to the host's clipboard text, so the toolkit's text fields
        /// and the editor's Copy and Paste share one clipboard.
        /// </summary>
        private readonly IEditorHost _host;

        public HostClipboard(IEditorHost host)
        {
            _host = host;
        }

        public string? Text
        {
            get => _host.ClipboardText;
            set => _host.ClipboardText = value;
        }
    }
}
