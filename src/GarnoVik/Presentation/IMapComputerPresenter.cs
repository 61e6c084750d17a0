using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Engine.Vfs;
using GarnoVik.Game.World;
using GarnoVik.Rendering;

namespace GarnoVik.Presentation;

/// <summary>
/// A translated or final-image computer screen. It draws itself the
/// way it is needed (SpriteBatch for vector surfaces, OpenGL for the
/// baked 3D map) and tells the renderer when to step back to world colour.
/// </summary>
public interface IMapComputerPresenter : IDisposable
{
    /// <summary>
    /// True once the presenter has what it needs to draw; a host should not call the draw methods
    /// before then.
    /// </summary>
    public bool IsReady { get; }

    /// <summary>
    /// Whether this presenter shows the map itself, as distinct from the device overlay that
    /// ShowsDevice controls.
    /// </summary>
    public bool ShowsMap { get; }

    /// <summary>Whether the player owns the map. The host decides; the
    /// presenter just gates its own draw on it.</summary>
    public bool MapAvailable { get; set; }

    /// <summary>Loads the map package from the virtual filesystem.</summary>
    public bool Load(VirtualFileSystem fileSystem);

    /// <summary>Whether the device overlay or tint should be drawn. False when
    /// the final image only translucently covers the normal reconstructed
    /// screen (observed in screen_map90).</summary>
    public bool ShowsDevice { get; }

    /// <summary>The world scene whose geometry, markers and area name the
    /// map computer is showing. Mirrors the map between uses, so the player
    /// always sees the level they are actually playing.</summary>
    public WorldScene Scene { get; set; }

    /// <summary>Camera set-up for the baked 3D map (the address mode's
    /// buffer-0 camera).</summary>
    public MapSceneView SceneView(int screenWidth, int screenHeight);

    /// <summary>
    /// Drawn before the device reconstruction, so anything it paints ends up underneath the device
    /// overlay.
    /// </summary>
    public void DrawBehindDevice(SpriteBatch batch, int screenWidth, int screenHeight);

    /// <summary>Draws the 3D map, or the flat fallback, over the device
    /// reconstruction, using its own blend and depth state.</summary>
    public void DrawInFrontOfDevice(SpriteBatch batch, int screenWidth, int screenHeight);

    /// <summary>The "MISSION FAILED" lettering the GAME scheme shows right
    /// below the device on a failed mission.</summary>
    public void DrawMissionFailed(SpriteBatch batch, int screenWidth, int screenHeight);

    /// <summary>The pointer in the computer's own units (320x200 in the
    /// v1 captures), centred on the panel when it is drawn on a screen of
    /// another proportion. A presenter whose interactive element beside the
    /// panel has no place here — the controlled gate buttons observed in
    /// game_view — reports none and is drawn on screen instead.</summary>
    public ComputerPointer? Pointer
        => null;
}
