/*
 * Lets a car body query the world through ray casts between start and end points and upward probes
 * of a given length from points. Results go into caller-supplied spans, and a single contact can
 * be vetoed.
 */
using FentaTec.Core.Numerics;

namespace FentaTec.Game.World;

public interface IRetailCarWorld
{
    void CastRays(
        RetailRigidBody car,
        ReadOnlySpan<Vector3d> starts,
        ReadOnlySpan<Vector3d> ends,
        Span<RetailRayResult> results);

    void ProbeUp(
        RetailRigidBody car,
        ReadOnlySpan<Vector3d> points,
        double length,
        Span<RetailRayResult> results);

    bool VetoContact(RetailRigidBody car, in RetailRayResult result);
}
