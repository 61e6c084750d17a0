using GarnoVik.Core.Numerics;
using GarnoVik.Game.World;

namespace GarnoVik.Game.Igi1.World;

/// <summary>
/// The retail query context a level's rigid bodies cast and are gated through: the scene's
/// objects and vehicles are cast first, then the terrain.
/// </summary>
public sealed class RetailCarWorld : IRetailCarWorld
{
    /// <summary>The loaded <c>.oct</c> scenery, or <c>null</c> for a level without any.</summary>
    private RetailWorldObjects? _objects;

    /// <summary>The car sweep's registered vehicles, in spawn order.</summary>
    private Func<IReadOnlyList<RetailRayModel>>? _vehicles;

    /// <summary>Whether a presenter is still joined.</summary>
    private Func<object, bool>? _present;

    /// <summary>How a retail glass face answers a traced ray (see
    /// <see cref="RetailGlassPane.TryBreak"/>). The caller observes whether the crossing
    /// happened rather than re-reading the flag after the fact.</summary>
    private Func<RetailGlassPane, Vector3d, bool>? _touchGlass;

    private readonly RetailTerrainRay _terrain;

    /// <param name="objects">The level's retail object cores, or <c>null</c> — casts then
    /// trace only terrain.</param>
    /// <param name="vehicles">Live accessor for the whole car store (spawn order) —
    /// a snapshot would miss a car registered after this world was built.</param>
    /// <param name="present">Whether a presenter is joined.</param>
    /// <param name="touchGlass">The break answer the game runs when a ray struck a
    /// live glass face (see <see cref="RetailGlassPane.TryBreak"/>).</param>
    public RetailCarWorld(
        RetailTerrainRay terrain,
        RetailWorldObjects? objects = null,
        Func<IReadOnlyList<RetailRayModel>>? vehicles = null,
        Func<object, bool>? present = null,
        Func<RetailGlassPane, Vector3d, bool>? touchGlass = null)
    {
        _objects = objects;
        _vehicles = vehicles;
        _present = present;
        _touchGlass = touchGlass;
        _terrain = terrain ?? throw new ArgumentNullException(nameof(terrain));
    }

    public void CastRays(
        RetailRigidBody car,
        ReadOnlySpan<Vector3d> starts,
        ReadOnlySpan<Vector3d> ends,
        Span<RetailRayResult> results)
    {
        for (int i = 0; i < results.Length; i++)
        {
            // Each result starts as an unstruck ray ending at its end point. The object and
            // terrain casts then only shorten or mark the rays they hit.
            results[i] = new RetailRayResult { Point = ends[i] };
        }

        // The objects first, filtered by the querying vehicle's owner, then the static terrain.
        _objects?.Cast(starts, ends, results, car?.Owner, _vehicles?.Invoke(), _present);
        // Terrain runs after objects on the same results, so whichever surface is nearer can end
        // up in each ray.
        _terrain.Cast(starts, ends, results);
    }

    /// <summary>The wheel probes' own query: answers no contact for any probe.</summary>
    public void ProbeUp(
        RetailRigidBody car,
        ReadOnlySpan<Vector3d> points,
        double length,
        Span<RetailRayResult> results)
    {
        for (int i = 0; i < results.Length; i++)
        {
            // Every probe is reset to default, so the result span holds no contact whatever the
            // points and length are.
            results[i] = default;
        }
    }

    public bool VetoContact(RetailRigidBody car, in RetailRayResult result)
    {
        // A ray striking an intact glass pane runs the game's break answer; the contact is
        // declined only when that answer says so.
        if (result.Struck is RetailGlassPane pane && !pane.IsBroken)
        {
            // The break position is the car's centre when a car is given, and otherwise the ray's
            // contact point.
            Vector3d at = car is null
                ? result.Point
                : new Vector3d(car.Position[0], car.Position[1], car.Position[2]);
            // With no break answer installed, contact with glass is never vetoed.
            return _touchGlass?.Invoke(pane, at) == true;
        }

        return false;
    }

    bool IRetailCarWorld.VetoContact(RetailRigidBody car, in RetailRayResult result)
    {
        return VetoContact(car, result);
    }
}
