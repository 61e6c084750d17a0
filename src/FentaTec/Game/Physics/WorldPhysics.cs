/*
 * Declares line and ground colliders, material transparency, scene lighting and a ground-height
 * delegate for ragdolls.
 */
using FentaTec.Core.Graphics;
using FentaTec.Core.Numerics;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Physics;

public interface IWorldLineCollider : IWorldCollider
{
    uint Group { get; }

    void TraceLines(WorldLineTrace trace);

    void LineOfSight(WorldLineOfSight sight);
}

/// <summary>
/// Declares the same TraceLines as IWorldLineCollider, so a class implementing both can satisfy
/// both with one public method.
/// </summary>
public interface IWorldGroundCollider : IWorldCollider
{
    void TraceLines(WorldLineTrace trace);
}

public interface IWorldMaterialTransparency
{
    float TransparencyOf(int material);
}

public interface IWorldSceneLighting
{
    Vector3f Ambient { get; }

    bool TryGetSun(out Vector3f direction, out Vector3f colour);
}

public delegate bool RagdollGround(double x, double y, double z, out double groundZ);
