/*
 * Host calls made when the player is harmed: logging, the game loop, playing named definitions,
 * and starting or ending a death camera.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Flow;
using FentaTec.Game.World;

namespace FentaTec.Game.Hosting;

public interface IPlayerHarmHost
{
    IFentaTecLogger Logger { get; }
    GameLoop Game { get; }

    /// <summary>
    /// Unlike the blast host's version, position is nullable and both trailing arguments are
    /// optional, so this is a separate overload.
    /// </summary>
    void PlayDefinition(
        string name,
        Vector3d? positionInUnits = null,
        int priority = 0);

    void BeginDeathCamera(
        Vector3d position,
        float facing,
        WorldRayCast? walls);

    /// <summary>
    /// Does nothing unless overridden.
    /// </summary>
    void EndDeathCamera()
    {
    }
}
