/*
 * Extends ICollisionWorld with line traces, line-of-sight tests, a single trace that reports its
 * hit through an out parameter, and adding or removing line colliders.
 */
using FentaTec.Game.Physics;

namespace FentaTec.Game.World;

public interface IHostCollisionWorld : ICollisionWorld
{
    void TraceLines(WorldLineTrace trace);
    bool LineOfSight(WorldLineOfSight sight);
    bool Trace(in WorldTraceRequest request, out WorldTraceHit hit);
    void AddCollider(IWorldLineCollider collider);
    void RemoveCollider(IWorldLineCollider collider);
}
