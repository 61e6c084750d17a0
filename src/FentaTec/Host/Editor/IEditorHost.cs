using FentaTec.Audio;
using FentaTec.Core.Configuration;
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Titles;
using FentaTec.Engine.Tasks;
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Formats.Textures;
using FentaTec.Formats.World;
using FentaTec.Game.World;
using FentaTec.Host.DevTools;
using FentaTec.Input;
using FentaTec.Presentation.Cameras;
using FentaTec.Rendering;
using FentaTec.Scripting.Vocabulary;
using Vfs = FentaTec.Engine.Vfs.VirtualFileSystem;

namespace FentaTec.Host.Editor;

/// <summary>
/// What the editor needs of the running game: its clock, its loaded world and textures, and the devices it draws
/// with. Game implements this; the editor knows the game only through it, and only when the game is present.
/// </summary>
public interface IEditorHost
{
    IGraphicsDevice Device { get; }
    IAudioDevice Audio { get; }
    InputState Input { get; }
    float Width { get; }
    float Height { get; }
    /// <summary>The window's draw scale, recorded rather than asked of the renderer: its
    /// <see cref="IGraphicsDevice.UiScale"/> is the ui toolkit's scale applied over this one, so adding the two
    /// would square it.</summary>
    float UiScale { get; }
    /// <summary>The system clipboard, for the editor's UI. Game wires it to the window's, where there is one;
    /// absent (null here), the editor falls back to an in-memory clipboard of its own.</summary>
    string ClipboardText { get; set; }
    /// <summary>
    /// Only settable: the editor asks for the lock and never reads it back.
    /// </summary>
    bool CursorLocked { set; }
    /// <summary>The title being edited — its manifest and root decide the determinism tier every load follows.</summary>
    GameTitle Title { get; }
    /// <summary>The titles installed in this copy, in the order the editor lists them — the manifest's recency is
    /// reconciled against this so a probe never adds one the user's names were not on.</summary>
    IReadOnlyList<GameTitle> InstalledTitles { get; }
    /// <summary>
    /// Begin editing <paramref name="titleId"/> — either the title launched with, which <paramref name="editorCommands"/>
    /// is appended to when given, or a game installed in this copy, which opens its most recent level.
    /// Game ends its current title exactly as quitting the game does and runs the host loop again —
    /// the devices, window and event subscription stay with it, so nothing is released and nothing is
    /// registered twice. Blocks until that run ends; <see cref="Title"/> then names the game, so the host
    /// reopens the editor against it instead of closing. The replayed script runs with the unattended
    /// stand-ins <see cref="HostScriptRunner"/> installs.
    /// </summary>
    void SwitchTitle(string titleId, IReadOnlyList<string[]>? editorCommands);
    IReadOnlyList<MissionDescriptor> Missions { get; }
    string MissionName(MissionDescriptor mission);
    MissionDescriptor Mission { get; }
    bool IsWarmingUp { get; }
    Vfs Files { get; }
    FreeCamera Camera { get; }
    /// <summary>Reads a file the editor has opened or created from anywhere on disk, going through the same reader the
    /// content browser uses but without the requirement that it lie under the installed game's mounts.</summary>
    bool TryReadFile(string path, out ReadOnlyMemory<byte> data);
    /// <summary>Reads a file the game ships rather than one the edited project added, so the content browser lists each
    /// tree once: a project's model of an art file is that file's listing under its real name, not a second copy beside
    /// it. False when the file is neither shipped nor one this project made.</summary>
    bool TryReadShippedFile(string path, out ReadOnlyMemory<byte> data);
    /// <summary>Points a root at <paramref name="root"/> as content this editor packaged for itself — the list opening
    /// a project's files and reporting what a title build collects.</summary>
    void MountContent(string id, string name, string root);
    /// <summary>Retracts a root mounted that way, so a rebuild mounts one built afresh rather than asking the browsing
    /// copy of the project to be loaded again.</summary>
    void UnmountContent(string id);
    /// <summary>The edit layer's placements — the game's through the editor's <see cref="IPlacementMotion"/>, which
    /// is what lets the owners it keeps be moved; empty when there is no project to edit on.</summary>
    IReadOnlyList<WorldPlacement> Placements { get; }
    /// <summary>Intends an object's pose, through to whatever draws the world — the renderer's motion reads it in
    /// the pass it already makes over the placements, and the renderer edits nothing.</summary>
    void SetPlacementPose(PlacementKey owner, EditorPose pose);
    /// <summary>Hides or shows one object under the editor's own visibility — composed after whatever the object
    /// designer has shut off, so a view isolation neither shows a hidden object nor dims it for good.</summary>
    void SetPlacementHidden(PlacementKey owner, bool hidden);
    /// <summary>Shows only these objects while editing; null restores everything.</summary>
    void SetPlacementIsolation(IReadOnlyCollection<PlacementKey>? owners);
    /// <summary>Drops a placed object in the loaded world beside an existing one of the same model, assigning it
    /// a placement id above every id the level uses (its property defaults are registered from the model, as the
    /// level's own are) and selecting it.</summary>
    PlacementKey? SpawnPlacementCopy(PlacementKey source);
    /// <summary>Places an object of <paramref name="model"/> at <paramref name="positionMetres"/> with
    /// <paramref name="orientation"/> — the palette's entry, where <see cref="SpawnPlacementCopy"/> duplicates one
    /// already placed. The placement belongs to no level, since no level placed it.</summary>
    PlacementKey? SpawnPlacement(string model, Vector3d positionMetres, Matrix3f orientation);
    bool TryReadModelTexture(string model, int materialSlot, out ReadOnlyMemory<byte> data);
    IModelAnimator? AnimateModel(MefModel model, string? name = null);
    /// <summary>What one of the game's planner animation files holds, for showing alongside the viewport's effect list;
    /// null when what is offered is not one of them.</summary>
    AnimationFilePreview? PreviewAnimation(ReadOnlyMemory<byte> file);
    /// <summary>Read where the script VM owns, and notified of every value a scripted write causes through it.</summary>
    /// <remarks>Scripts write their own platform-scope variables through Script_Set_Variable, so
    /// the editor's script vocabulary hands scripts this rather than its own plain one. Absent
    /// when the editor runs without a game to own it, where no script writes through it either.</remarks>
    ScriptVarRegistry? ScriptVariables { get; }
    /// <summary>The script vocabulary the game reads its scripts with.</summary>
    ScriptVocabulary Vocabulary { get; }
    /// <summary>The script names of the running game, behind the project picker's scripting panel: declared values,
    /// signals, platform variables, pending calls, the idle-callback table. Empty when nothing is running to ask.</summary>
    public IReadOnlyCollection<string> ScriptNames => [];
    /// <summary>The selected mission's text — its briefings and hints — for previewing what the In-Game Help buttons
    /// read aloud and a variable's combo entries show; "" when there is none.</summary>
    string MissionText(string key);
    /// <summary>Whether a model resolves in the selected title's file chain — null when nothing is running to ask.</summary>
    bool? HasModel(string model);
    /// <summary>The worldspace height of the surface the point falls on: floors, slabs and dynamic object
    /// footprints, not just the ground. Null when nothing is there.</summary>
    double? SurfaceBelow(Vector3d pointMetres, double reachMetres);
    /// <summary>The ground itself, knowing the full extent but only what is streamed in — the one <see cref="Terrain"/>
    /// edits. Null where no terrain is loaded.</summary>
    IGroundHeightField? Ground { get; }
    /// <summary>The mission's paged ground, for the editor's brush tools: what was painted survives the view moving,
    /// and nothing more is read from the archive than a stroke, the shape the painting runs on, or a save asks for.
    /// Null where no terrain is loaded.</summary>
    IEditableTerrain? Terrain { get; }
    /// <summary>What the viewport projects with right now — the matrix, the eye behind it, the size of the picture.</summary>
    EditorView View { get; }
    IWorldInspector Inspector { get; }
    /// <summary>The log, and the counters the stats line reports.</summary>
    IFentaTecLogger Logger { get; }
    /// <summary>
    /// Reloads without playing unless asked.
    /// </summary>
    void ReloadMission(bool play = false);
    void OpenMission(int id);
    void CloseMission();
    void RescanMissions();
    void Close();
}

/// <summary>The editor's settings as console variables — the values the editor remembers between sessions, which
/// include the camera and grid settings the viewport toolbar edits. Defaults mirror the editor's own.</summary>
[CVarContainer]
public static class EditorCVars
{
    /// <summary>
    /// 0 is a value of its own rather than a scale, since it picks a size from the screen; any
    /// other value up to 4 multiplies the normal size.
    /// </summary>
    public static readonly NumericCVar<float> UiScale = CVar.Float("ed_ui_scale", 0f, minimum: 0, maximum: 4, help:
        "How large the editor draws: 0 picks a size from the screen, otherwise a multiple of its normal size.");
    public static readonly BoolCVar LightTheme = CVar.Bool("ed_light_theme", false, help:
        "Whether the editor uses its light theme rather than its dark one.");
    /// <summary>
    /// An empty string means no shortcut differs from its default; within an entry, an empty keys
    /// part leaves that action with no shortcut.
    /// </summary>
    public static readonly StringCVar KeyBindings = CVar.Text("ed_keybinds", string.Empty, help:
        "Editor shortcuts changed from their defaults, as action=keys separated by semicolons (keys empty for none).");
    /// <summary>
    /// Empty when nothing has been exported yet.
    /// </summary>
    public static readonly StringCVar ExportFolder = CVar.Text("ed_export_folder", string.Empty, help:
        "The folder the last export for the retail game went to; the next export asks starting there.");
    /// <summary>
    /// A trailing / is what marks a favourite as a folder rather than a file, so it has to be kept
    /// when entries are written back.
    /// </summary>
    public static readonly StringCVar ContentFavourites = CVar.Text("ed_content_favourites", string.Empty, help:
        "The content browser's favourite files and folders, as game paths separated by semicolons (folders end in /).");
    public static readonly NumericCVar<float> MouseSensitivity = CVar.Float("ed_mouse_sensitivity", 1, minimum: 0.1f, maximum: 5, help:
        "How fast the mouse turns the viewport camera, as a multiple of the normal rate.");
    /// <summary>
    /// 0 moves the camera at once; the ceiling of 0.5 keeps the catch-up under half a second.
    /// </summary>
    public static readonly NumericCVar<float> CameraSmoothing = CVar.Float("ed_camera_smoothing", 0.06f, minimum: 0, maximum: 0.5f, help:
        "How long the viewport camera takes to catch up when flying, in seconds; 0 moves it at once.");
    public static readonly BoolCVar InvertPan = CVar.Bool("ed_invert_pan", false, help:
        "Whether panning with the middle button moves the view the way the mouse goes, rather than dragging the world.");
    public static readonly NumericCVar<float> GizmoScale = CVar.Float("ed_gizmo_size", 1, minimum: 0.5f, maximum: 3, help:
        "How large the viewport's gizmos are drawn, as a multiple of their normal size.");
    public static readonly BoolCVar GridSnap = CVar.Bool("ed_grid_snap", false, help:
        "Whether the move gizmo snaps to the grid; Ctrl while dragging does the opposite.");
    /// <summary>The grid step the move gizmo snaps to and the viewport grid is drawn at, in metres.</summary>
    public static readonly NumericCVar<float> GridStep = CVar.Float("ed_grid_step", 0.5f, minimum: 0.0625f, maximum: 64, help:
        "The grid step the move gizmo snaps to and the viewport grid is drawn at, in metres.");
    public static readonly BoolCVar AngleSnap = CVar.Bool("ed_angle_snap", true, help:
        "Whether the rotate gizmo turns in steps.");
    /// <summary>
    /// In degrees; the default of 15 gives 24 steps in a full turn, and 90 gives four.
    /// </summary>
    public static readonly NumericCVar<float> AngleStep = CVar.Float("ed_angle_step", 15, minimum: 1, maximum: 90, help:
        "The step the rotate gizmo turns in, in degrees.");
    public static readonly BoolCVar LocalSpace = CVar.Bool("ed_local_space", false, help:
        "Whether the move and rotate gizmos use the object's own axes rather than the world's.");
    public static readonly BoolCVar ShowGrid = CVar.Bool("ed_show_grid", true, help:
        "Whether the viewport draws a grid at the height of the selection, or of what is in front of the camera.");
    public static readonly BoolCVar ShowGizmos = CVar.Bool("ed_show_gizmos", true, help:
        "Whether the viewport draws gizmos, outlines and graph overlays.");
    public static readonly BoolCVar MoveContents = CVar.Bool("ed_move_contents", true, help:
        "Whether moving or turning an object also moves its children and the loose objects inside it or standing on it.");
    public static readonly BoolCVar PlayProject = CVar.Bool("ed_play_project", true, help:
        "Whether the game plays the editor's project (its edited levels and new missions) outside the editor too.");
}
