using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Computer;

namespace FentaTec.Presentation;

/// <summary>Presentation contract for the ingame tactical map tablet.</summary>
public interface ITacticalComputerPresenter : IDisposable {
    /// <summary>Whether the computer has loaded successfully.</summary>
    bool IsReady { get; }
    /// <summary>Player field of view used by the computer map entry.</summary>
    float FieldOfView { get; }
    /// <summary>Whether the mission map is available.</summary>
    bool MapAvailable { get; set; }
    /// <summary>Loads the computer's resources.</summary>
    bool Load();
    /// <summary>Opens the map from the player's current world position.</summary>
    void Open(Vector3d playerUnits);
    /// <summary>Advances the computer state for the current frame.</summary>
    void Update(FentaTec.Input.InputState input, float elapsedSeconds, Vector3d playerUnits, int screenWidth, int screenHeight);
    /// <summary>Returns the scene view for the current vantage.</summary>
    MapSceneView SceneView(Vector3d playerUnits, int screenWidth, int screenHeight);
    /// <summary>Returns the retained vantage.</summary>
    Cameras.CameraPose Vantage();
    /// <summary>Draws the computer map.</summary>
    void Draw(FentaTec.Rendering.SpriteBatch batch, FentaTec.Game.World.IComputerObjectives runtime, Vector3d player, IReadOnlyList<Vector3d> guards, IEnumerable<FentaTec.Game.World.ComputerMapHighlight> highlights, in ComputerFrame frame);
    /// <summary>Draws the mission failed screen.</summary>
    void DrawMissionFailed(FentaTec.Rendering.SpriteBatch batch, int screenWidth, int screenHeight);
    /// <summary>Gets or sets the computer save port.</summary>
    IComputerSaves? Saves { get => null; set { } }
    /// <summary>Gets or sets sound playback.</summary>
    Action<string>? PlaySound { get => null; set { } }
}
/// <summary>
/// Per-frame drawing settings for the map. Draw takes the frame by in, and because the struct is
/// readonly no defensive copy is made. CloseKey defaults to empty and PixelDensity to 1 only when
/// the positional constructor runs. A default(ComputerFrame) or a zeroed array element leaves
/// CloseKey null and PixelDensity 0, so any scale multiplied by it comes out as 0. As a record
/// struct it compares by value, so two frames with the same numbers count as equal.
/// </summary>
public readonly record struct ComputerFrame(int Width, int Height, int RequestedScale, float Opacity, FentaTec.Rendering.MapFeedSettings Feed, float HeadingRadians) {
    /// <summary>Optional close key.</summary>
    public string CloseKey { get; init; } = string.Empty;
    /// <summary>Whether this renderer requires on-screen close controls.</summary>
    public bool Touch { get; init; }
    /// <summary>Device pixel density scale.</summary>
    public float PixelDensity { get; init; } = 1f;
}
/// <summary>Service context supplied by the runtime mission organizer.</summary>
public readonly record struct MapComputerPresentationRequest(FentaTec.Rendering.IGraphicsDevice Device, FentaTec.Engine.Resources.ResourceRegistry Resources, FentaTec.Core.Diagnostics.IFentaTecLogger Logger, Func<string, string> ResolveText, FentaTec.Game.World.IMissionGameplay? Gameplay = null);

/// <summary>Optional live scene markers recomputed by the hosting computer.</summary>
public readonly record struct ComputerHighlightRequest(FentaTec.Engine.Tasks.GameTask LevelRoot, FentaTec.Engine.Tasks.ScriptVarRegistry Variables, FentaTec.Game.World.LevelExpressionRuntime? Expressions = null);
/// <summary>Viewport and camera for the map scene.</summary>
public readonly record struct MapSceneView(Core.Graphics.Camera3D Camera, float FieldOfView, Core.Graphics.Viewport Viewport);
/// <summary>
/// Pointer state held by value. Record equality compares X, Y, Dragging and Width, so an unchanged
/// pointer compares equal from one frame to the next. default gives (0, 0, false, 0).
/// </summary>
public readonly record struct ComputerPointer(float X, float Y, bool Dragging, float Width);
