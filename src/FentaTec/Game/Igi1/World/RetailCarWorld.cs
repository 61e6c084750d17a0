using System;
using System.Collections.Generic;
using FentaTec.Core.Numerics;
using FentaTec.Game.World;

namespace FentaTec.Game.Igi1.World; /// <summary>Retail car-world composite: the placed/destructible object plates
/// (crates/gates/cars/boats/doors) unioned with the terrain ray
/// batcher. We own this wrapper rather than mutating
/// <c>RetailTerrainRay</c>; the pane-glass invariant is resolved by a
/// caller-supplied callback.
/// <para>Hit ownership in the one shared ray list: terrain results carry no
/// <c>Struck</c> (empty-space/ground shot), prop results carry the owning
/// <c>RetailPlacement</c>.</para>
/// </summary>
public sealed class RetailCarWorld : IRetailCarWorld, ILevelReset
{
    private readonly Func<IReadOnlyList<RetailRayModel>> _vehicles;
    private readonly Func<object, bool> _present;
    private readonly Func<RetailGlassPane, Vector3d, bool> _touchGlass;
    private readonly RetailTerrainRay _terrain;

    public RetailCarWorld(
        RetailTerrainRay terrain,
        RetailWorldObjects objects = null,
        Func<IReadOnlyList<RetailRayModel>> vehicles = null,
        Func<object, bool> present = null,
        Func<RetailGlassPane, Vector3d, bool> touchGlass = null)
    {
        _terrain = terrain ?? throw new ArgumentNullException(nameof(terrain));
        Objects = objects;
        _vehicles = vehicles;
        _present = present;
        _touchGlass = touchGlass;
    }

    public RetailWorldObjects Objects { get; }

    /// <summary>
    /// Without objects, the level start and reset calls do nothing.
    /// </summary>
    public void MarkLevelStart() => Objects?.MarkLevelStart();

    public void ResetToLevelStart(ObjectCollisionIndex solids) => Objects?.ResetToLevelStart(solids);

    public void CastRays(RetailRigidBody car,
        ReadOnlySpan<Vector3d> starts, ReadOnlySpan<Vector3d> ends,
        Span<RetailRayResult> results)
    {
        // Every slot starts as a miss ending at the ray's end point; the casts below only
        // overwrite a slot with a nearer hit, so results must be no longer than starts and ends.
        for (var i = 0; i < results.Length; i++)
            results[i] = new RetailRayResult { Point = ends[i] };
        // Props are cast before terrain, and both write into the same result list. A ground hit
        // leaves Struck empty, so the result's owner shows which object won.
        Objects?.Cast(starts, ends, results, car?.Owner, _vehicles?.Invoke(), _present);
        _terrain.Cast(starts, ends, results);
    }

    /// <summary>
    /// Casts straight up from each of <paramref name="points"/> by <paramref name="length"/> units,
    /// through the same props and terrain as <see cref="CastRays"/>.
    /// </summary>
    public void ProbeUp(RetailRigidBody car, ReadOnlySpan<Vector3d> points, double length, Span<RetailRayResult> results)
    {
        Span<Vector3d> ends = points.Length <= 64 ? stackalloc Vector3d[points.Length] : new Vector3d[points.Length];
        for (var i = 0; i < points.Length; i++)
            ends[i] = new Vector3d(points[i].X, points[i].Y, points[i].Z + length);
        CastRays(car, points, ends, results);
    }

    /// <summary>
    /// Only an intact pane can veto a contact. With no touchGlass callback the contact always
    /// stands. The test uses the car's position, or the hit point when there is no car.
    /// </summary>
    public bool VetoContact(RetailRigidBody car, in RetailRayResult result)
        => result.Struck is RetailGlassPane pane && !pane.IsBroken
           && (_touchGlass?.Invoke(pane, car == null
               ? result.Point
               : new Vector3d(car.Position[0], car.Position[1], car.Position[2])) ?? false);

    bool IRetailCarWorld.VetoContact(RetailRigidBody car, in RetailRayResult result)
        => VetoContact(car, in result);
}
