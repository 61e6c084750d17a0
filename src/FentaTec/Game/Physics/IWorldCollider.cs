/*
 * Declares what a world collider exposes to line traces, plus a contact-point record.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.Physics;

public interface IWorldCollider
{
    object Owner { get; }
    void NextZ(WorldLineTrace trace);
    object Handler => null;
}

public readonly record struct PhysicsContactPointType(int MagicVertex, int Type, int Material, float Bounce, float FrictionX, float FrictionY);
