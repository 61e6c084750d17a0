/*
 * Declares the calls a mission makes on its host for blast effects: playing a named definition at
 * a position, shattering glass and an optional bomb blast.
 */
using FentaTec.Core.Diagnostics;
using FentaTec.Core.Numerics;
using FentaTec.Engine.Flow;
using FentaTec.Game.Physics;
using FentaTec.Game.World;

namespace FentaTec.Game.Hosting;

public interface IBlastEffectsHost
{
    IFentaTecLogger Logger { get; }
    GameLoop Game { get; }

    void PlayDefinition(string name, Vector3d positionInUnits, int priority);

    void GlassShatter(WorldPlacement placement, Vector3d atUnits);

    /// <summary>
    /// Returns false unless a host overrides it.
    /// </summary>
    bool BombBlast(Vector3d atUnits, float radiusUnits, RagdollWorld debrisWorld) => false;
}
