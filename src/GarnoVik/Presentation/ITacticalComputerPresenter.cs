using GarnoVik.Core.Graphics;
using GarnoVik.Core.Numerics;
using GarnoVik.Game.Weapons;
using GarnoVik.Game.World;
using GarnoVik.Input;
using GarnoVik.Presentation.Cameras;
using GarnoVik.Rendering;

namespace GarnoVik.Presentation;

/// <summary>
/// The mission intel map: the retail computer screen with the prerender
/// and the player's position, the live objectives, and guard markers on it.
/// </summary>
public interface ITacticalComputerPresenter : IDisposable
{
    /// <summary>
    /// True when the tile grid and terrain library decoded; the HUD degrades to
    /// nothing rather than drawing a broken map when they did not.
    /// </summary>
    bool IsReady { get; }

    /// <summary>
    /// The field of view the open screen is graded in, 0 while it is shut.
    /// </summary>
    /// <remarks>
    /// The scope's nested quad and the missile warning hang off this, so both
    /// have to know when the screen is actually in reach rather than walking
    /// through the prop assignment that stages its authored pose ahead of the
    /// transition.
    /// </remarks>
    float FieldOfView { get; }

    /// <summary>
    /// Whether the player has asked for the map this visit and the world
    /// behind it is truthful enough to map. The prerender outlives a mission,
    /// so it reports nothing on its own.
    /// </summary>
    bool MapAvailable { get; set; }

    /// <summary>
    /// Decodes the prerender and references the retail tile scale.
    /// </summary>
    bool Load();

    /// <summary>
    /// Starts the power-on, the screen already carrying its state from the last
    /// time it was used.
    /// </summary>
    void Open(Vector3d playerUnits);

    /// <summary>
    /// Advances the drag and the transition one tick.
    /// </summary>
    void Update(InputState input, float elapsedSeconds, Vector3d playerUnits, int screenWidth, int screenHeight);

    /// <summary>
    /// The map's mesh and pan composed into the pose the scene draws with, which
    /// the nested player handling pipeline has to agree with.
    /// </summary>
    MapSceneView SceneView(Vector3d playerUnits, int screenWidth, int screenHeight);

    /// <summary>
    /// Where the dolly cut brings the scene down from: the upper-left third the
    /// retail screen reads, north up, at the player and looking at the padded
    /// quad. The only framing the cut has a target for; drag, snap, and double
    /// tap leave it where it is.
    /// </summary>
    CameraPose Vantage();

    /// <summary>
    /// The map flattened up and panned so the print reads on the player's
    /// cell, and the cells the player has his crosshair over.
    /// </summary>
    void Draw(SpriteBatch batch, IComputerObjectives runtime, Vector3d player,
        IReadOnlyList<Vector3d> guards, IEnumerable<ComputerMapHighlight> highlights,
        int screenWidth, int screenHeight, float opacity);

    /// <summary>Flashes MissionFailed.PCX over the map after a failed destroy.</summary>
    void DrawMissionFailed(SpriteBatch batch, int screenWidth, int screenHeight);
}
