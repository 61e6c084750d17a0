/*
 * Tests segments given as matching start and end spans and marks hits in a caller-supplied span.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World.Particles;

public interface IParticleCollider
{
    void Collide(ReadOnlySpan<Vector3d> starts, ReadOnlySpan<Vector3d> ends, Span<bool> struck);
}
