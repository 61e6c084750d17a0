using FentaTec.Core.Numerics;
using FentaTec.Game.Player;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.Weapons;

/// <summary>
/// Resolves where a hitscan shot comes to rest, so the gun can be aimed at a
/// point instead of along the view.
///
/// The nearest of the world hit, the terrain hit and the first human along
/// the aiming line wins; all positions are in world units.
/// </summary>
public static class AimConvergence
{
    /// <summary>
    /// Where a shot along <paramref name="direction"/> from
    /// <paramref name="originUnits"/> comes to rest, in world units.
    ///
    /// Falls back to the point on the ray's own reach when nothing stands in
    /// its way, so a caller never has to special-case an unobstructed shot.
    /// </summary>
    public static Vector3d Resolve(
        Vector3d originUnits,
        Vector3f direction,
        double reachInUnits,
        WorldTraceCast? world,
        WorldTraceCast? terrain,
        HumanRayCast? humans)
    {
        // The fallback point at full reach, returned when nothing is hit.
        var end = new Vector3d(
            originUnits.X + direction.X * reachInUnits,
            originUnits.Y + direction.Y * reachInUnits,
            originUnits.Z + direction.Z * reachInUnits);

        Vector3d point = end;
        double nearest = double.PositiveInfinity;

        // The world trace uses the broad mask and the terrain trace the world mask; either may be
        // absent.
        Consider(world, WorldTraceMask.All, originUnits, end, ref point, ref nearest);
        Consider(terrain, WorldTraceMask.World, originUnits, end, ref point, ref nearest);

        // A human only wins when strictly nearer than any surface hit; non-finite or negative
        // distances are ignored.
        if (humans is not null && humans(originUnits, end, out HumanHit human)
            && double.IsFinite(human.Distance)
            && human.Distance >= 0.0
            && human.Distance < nearest)
        {
            point = human.Position;
        }

        return point;
    }

    private static void Consider(
        WorldTraceCast? cast,
        WorldTraceMask mask,
        Vector3d origin,
        Vector3d end,
        ref Vector3d point,
        ref double nearest)
    {
        WorldTraceHit hit = default;

        if (cast is null)
            return;

        var request = new WorldTraceRequest(origin, end, mask);

        if (!cast(in request, out hit))
            return;

        // Ties keep the earlier hit, so the world trace beats terrain at equal distance.
        if (!double.IsFinite(hit.Distance) || hit.Distance < 0.0 || hit.Distance >= nearest)
            return;

        nearest = hit.Distance;
        point = hit.RayHit.Position;
    }
}
