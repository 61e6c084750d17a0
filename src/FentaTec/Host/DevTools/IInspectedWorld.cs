using FentaTec.Core.Graphics;
using FentaTec.Game.Ai;
using FentaTec.Game.Player;
using FentaTec.Game.World;
using FentaTec.Presentation;
using FentaTec.Presentation.Cameras;

namespace FentaTec.Host.DevTools;

/// <summary>
/// What the developer console inspects, handed in when the game opens.
/// </summary>
internal interface IInspectedWorld
{
    ITitlePlayer Player { get; }

    /// <summary>The eye follows the actor's own ground-eye pose instead of the dev tools.</summary>
    bool PlayerViewOrbits { get; }

    /// <summary>The third-person view over the living actor, the only eye then moved.</summary>
    bool PlayerMode { get; }
    /// <summary>
    /// Whether the player's actor is dead.
    /// </summary>
    bool PlayerDead { get; }
    FreeCamera Camera { get; }
    WorldScene Scene { get; }

    /// <summary>Every presented world draw, a vehicle's body and turret and a door included.</summary>
    IWorldPresenter World { get; }
    ITerrainPresenter Terrain { get; }
    /// <summary>
    /// Null when there is no ground height field.
    /// </summary>
    IGroundHeightField? Ground { get; }
    ISoldierBodies? Soldiers { get; }
    /// <summary>
    /// Null when no mission can be inspected.
    /// </summary>
    IInspectableMission? Mission { get; }

    /// <summary>The projection the current view draws and picks under, mode by mode.</summary>
    Camera3D InspectorEye { get; }
    /// <summary>
    /// The view's aspect and tangent, used alongside InspectorEye.
    /// </summary>
    float InspectorAspect { get; }
    float InspectorTangent { get; }
    int WindowWidth { get; }
    int WindowHeight { get; }
}
