using System;
using FentaTec.Engine.Resources;
using FentaTec.Engine.Vfs;
using FentaTec.Game.World;
using FentaTec.Rendering;

namespace FentaTec.Presentation;

/// <summary>
/// The <c>MAP</c> overlay — the handheld map device.
///
/// Everything device-shaped — the body, its gates, the playfield inside — lives behind this
/// interface, because none of that detail is the runtime's business.
/// </summary>
public interface IMapComputerPresenter : IDisposable
{
    /// <summary>True once <see cref="Load"/> has succeeded; false means a native device file was absent or unusable.</summary>
    bool IsReady { get; }

    /// <summary>
    /// True while the map itself is showing: the body has landed and its playfield slide-in has run.
    /// The morph in and the retract out play while this is false.
    /// </summary>
    bool ShowsMap { get; }

    /// <summary>
    /// Hands the presenter the world to draw, right this beat.
    /// Optional: unset, the strip draws as before, frame by frame.
    /// </summary>
    WorldScene? Scene { get; set; }

    /// <summary>Where the map's 3D view sits on screen <b>now</b>.</summary>
    MapSceneView SceneView(int screenWidth, int screenHeight);

    /// <summary>Loads the native device-body sprites. Raw file bytes stop here; shells receive only a SpriteBatch-drawable view.</summary>
    bool Load(VirtualFileSystem fileSystem);

    /// <summary>True while the device body itself is showing — the morph in/out, or open.</summary>
    bool ShowsDevice { get; }

    /// <summary>
    /// True when the native map body has enough source data to display. This is not a claim that the 3D level
    /// viewport has loaded; a pure-2D body can be available while its 3D data is corrupt.
    /// </summary>
    bool MapAvailable { get; set; }

    /// <summary>The native map pointer cue, or null when there is none.</summary>
    ComputerPointer? Pointer => null;

    /// <summary>Draws the device body under the offscreen 3D view, around the PDA while it
    /// grows or shrinks. Draws nothing when there is no body to show.</summary>
    void DrawBehindDevice(SpriteBatch batch, int screenWidth, int screenHeight);

    /// <summary>Draws the device body over the 3D view, at rest.</summary>
    void DrawInFrontOfDevice(SpriteBatch batch, int screenWidth, int screenHeight);

    /// <summary>Draws the mission-failed screen on the device.</summary>
    void DrawMissionFailed(SpriteBatch batch, int screenWidth, int screenHeight);
}
